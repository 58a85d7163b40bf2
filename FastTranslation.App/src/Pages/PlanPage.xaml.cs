/*
 * Runs a WPF pane that shows the account's plan, its monthly and daily character usage, an
 * activation-code redemption box and a tier and billing-cycle picker for subscribing. The page
 * listens to the coordinator's change events only while it is visible. Each change is queued on
 * the dispatcher and redraws everything through Render, which also resets the tier and cycle
 * choice whenever the session generation moves on. Checks made by code are fenced by _selecting so
 * they don't count as clicks, and _busy locks the inputs while a redemption or order call is
 * awaited. Subscribing first looks for a pending order and creates one only when none exists,
 * dropping results whose session has since changed.
 */
using FastTranslation.Core.Account;
using FastTranslation.Platform.Windows;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace FastTranslation.App.Pages;

/// <summary>The plan, usage, subscription and redemption pane.</summary>
public partial class PlanPage : UserControl
{
    private readonly AccountCoordinator _account;
    /// <summary>
    /// Set by SetBusy around the redemption and subscription awaits; every click handler returns
    /// early while it is true, so those operations never overlap.
    /// </summary>
    private bool _busy;

    // The monthly-character ring.
    private const double RingRadius = 47;

    // Why the redemption hint currently reads red, so the placeholder callouts
    // can tell an error message from their own callout.
    private bool _redeemHintIsError;

    // Set while the cards are checked programmatically, so those Checked events
    // are not taken for a user's click. Single-threaded; no lock.
    private bool _selecting;
    /// <summary>
    /// Tracks whether the two handlers are attached, so Activate and Deactivate can each run any
    /// number of times.
    /// </summary>
    private bool _subscribed;
    /// <summary>
    /// Becomes true only when the user clicks a tier card; until then Render preselects a tier from
    /// the profile's plan.
    /// </summary>
    private bool _hasTierChoice;

    /// <summary>
    /// These hold the same strings that Tier_Checked and Cycle_Checked read from the cards' Tag,
    /// and they are passed unchanged to CreateOrderAsync.
    /// </summary>
    private string _tier = "standard";
    private string _cycle = "monthly";
    /// <summary>
    /// False when the chosen tier is above or below the current plan; SetBusy reads it too, so the
    /// button stays disabled after an operation finishes.
    /// </summary>
    private bool _canSubscribe = true;

    // The session generation the current tier and cycle choice belongs to;
    // a new session resets that choice to the page defaults.
    private long _selectionSession = -1;

    /// <summary>
    /// Arguments are monthly price, quarterly price, then the struck-through list prices for a
    /// month and a quarter; ApplyPrice shows them verbatim after a currency sign.
    /// </summary>
    private static readonly PriceCopy LitePrice = new("6.9", "20.7", "10", "30");
    private static readonly PriceCopy ProPrice = new("11.9", "35.7", "21.4", "64.1");
    private static readonly PriceCopy MaxPrice = new("19.9", "59.7", "44.1", "132.3");

    /// <summary>Binds the tab to the coordinator that owns the session.</summary>
    public PlanPage(AccountCoordinator account)
    {
        InitializeComponent();
        _account = account;
        // A hidden page detaches its handlers, so account changes don't redraw it until it is
        // shown again.
        IsVisibleChanged += (_, e) =>
        {
            if (e.NewValue is bool shown && shown) Activate();
            else Deactivate();
        };
        // A page removed from the visual tree stops listening as well.
        Unloaded += (_, _) => Deactivate();
        // Draws once before any handler is attached, so the page has content as soon as it is
        // built.
        Render();
    }

    private void Activate()
    {
        // Idempotent: subscribing twice would run every handler twice.
        if (!_subscribed)
        {
            _account.Changed += OnAccountChanged;
            _account.UsageRefresh.Changed += RenderUsage;
            _subscribed = true;
        }
        // Redraws on every activation to pick up changes that were missed while the page was
        // hidden.
        Render();
    }

    private void Deactivate()
    {
        if (!_subscribed) return;
        _account.Changed -= OnAccountChanged;
        _account.UsageRefresh.Changed -= RenderUsage;
        _subscribed = false;
    }

    /// <summary>Re-renders the page and forces a usage refresh.</summary>
    public void Reload()
    {
        Render();
        // The refresh isn't awaited, so the RenderUsage that follows shows whatever state the
        // refresh object reports at that moment; later updates arrive through UsageRefresh.Changed
        // while the page is active.
        _account.UsageRefresh.RefreshAsync();
        RenderUsage();
    }

    internal void RevealPricing()
    {
        // Loaded priority defers the work until after layout, so the pricing card has a real
        // position to scroll to.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded,
            new System.Action(() =>
            {
                if (!IsVisible) return;
                PlanScroll.UpdateLayout();
                // The card's offset is measured from the viewport's top, so adding it to the
                // current offset brings the card's top to the top of the view: offset 200 and card
                // 350 lower gives 550.
                System.Windows.Point point = PricingCard.TranslatePoint(new System.Windows.Point(), PlanScroll);
                SubscribeTitle.Focus();
                PlanScroll.ScrollToVerticalOffset(PlanScroll.VerticalOffset + point.Y);
            }));
    }

    private void OnAccountChanged()
    {
        // BeginInvoke queues the redraw on the page's dispatcher, so controls are only touched on
        // the UI thread whichever thread raised Changed.
        Dispatcher.BeginInvoke(new System.Action(() =>
        {
            // The page may have been hidden between the event and this queued call.
            if (!IsVisible) return;
            Render();
            _account.UsageRefresh.EnsureLoaded();
        }));
    }

    // --- rendering ---------------------------------------------------------

    private void Render()
    {
        AccountProfile? profile = _account.Session?.Profile;
        // The initial -1 makes the first Render take this branch unless the generation is itself
        // -1; the tier is reset through _hasTierChoice and SelectTier below.
        if (_selectionSession != _account.SessionGeneration)
        {
            _selectionSession = _account.SessionGeneration;
            _hasTierChoice = false;
            _cycle = "monthly";
        }
        string shown = profile?.PlanDisplay ?? "未登录";
        PlanPillText.Text = shown;
        PlanNameText.Text = shown;
        // Left blank when nobody is signed in.
        PlanTermText.Text = profile is null ? "" : profile.Plan == "free" ? "长期有效" : "已订阅";
        // SelectCycle also rewrites the price text for the current cycle.
        SelectCycle();

        // Any plan other than light or max, including free and the signed-out case, preselects
        // standard; once the user has chosen, only the button state is updated.
        if (!_hasTierChoice) SelectTier(profile?.Plan is "light" or "max" ? profile.Plan : "standard");
        else UpdateSubscribeState();
        RenderUsage();
    }

    private void MonthlyBar_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) => UpdateRing(e.NewValue);

    private void UpdateRing(double fraction)
    {
        if (RingPercent is null || RingProgress is null) return;
        // Clamping keeps a bad fraction from drawing more than one turn or a negative arc.
        fraction = System.Math.Clamp(fraction, 0, 1);
        RingPercent.Text = (fraction * 100).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "%";
        // A near-zero arc draws nothing useful, so only the track is left.
        if (fraction < 0.002) { RingProgress.Data = null; return; }
        var figure = new PathFigure
        {
            StartPoint = RingPoint(-90),
            IsClosed = false,
            IsFilled = false,
        };
        // Past half the circle the large arc is needed. For example, 0.75 ends at RingPoint(180) =
        // (12, 59). A full ring ends just short of its start, since an arc back to its own start
        // point draws nothing.
        figure.Segments.Add(new ArcSegment(
            RingPoint(-90 + 360 * System.Math.Min(fraction, 0.9999)),
            new System.Windows.Size(RingRadius, RingRadius),
            0, fraction > 0.5, SweepDirection.Clockwise, isStroked: true));
        RingProgress.Data = new PathGeometry(new[] { figure });
    }

    /// <summary>
    /// Centre is (59, 59) with radius 47; since WPF's y axis points down, angles grow clockwise and
    /// -90 degrees is the top, (59, 12).
    /// </summary>
    private static System.Windows.Point RingPoint(double degrees)
    {
        double radians = degrees * System.Math.PI / 180;
        return new System.Windows.Point(59 + RingRadius * System.Math.Cos(radians), 59 + RingRadius * System.Math.Sin(radians));
    }

    /// <summary>Forces a usage refresh.</summary>
    private void Refresh_Click(object sender, RoutedEventArgs e) => _account.UsageRefresh.RefreshAsync();

    private void RenderUsage()
    {
        AccountUsageRefresh usage = _account.UsageRefresh;
        AccountUsage? data = usage.Result?.Value;
        AccountError? error = usage.Result?.Error;

        UsageRefreshButton.Visibility = _account.IsSignedIn ? Visibility.Visible : Visibility.Collapsed;
        UsageRefreshButton.IsEnabled = !usage.IsLoading; // keeps a usable button for a failed fetch
        UsageRefreshButton.Content = usage.ButtonText;
        // When signed in, an error message wins over the loading text, which wins over nothing;
        // when signed out only the sign-in reminder shows.
        UsageStatus.Text = _account.IsSignedIn ? error?.Display ?? (usage.IsLoading ? "正在读取用量…" : "") : "登录后才能查看用量。";
        UsageStatus.Visibility = UsageStatus.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        UsageStatus.Foreground = (Brush)FindResource(error is null ? "TextMutedBrush" : "DangerBrush");

        // One assignment hides or shows both the ring and the monthly block together.
        UsageRing.Visibility = MonthlyUsage.Visibility = data is null ? Visibility.Collapsed : Visibility.Visible;
        MonthlyText.Text = data?.MonthlyLine ?? "";
        MonthlyLeftText.Text = data is null ? "" : $"还剩 {data.RemainingMonthlyChars:N0} 字符";
        MonthlyBar.Value = data?.MonthlyFraction ?? 0;
        // An unchanged value raises no ValueChanged, so a first reading of 0 still draws the ring.
        UpdateRing(MonthlyBar.Value);

        DailyRow.Visibility = data?.HasDaily == true ? Visibility.Visible : Visibility.Collapsed;
        DailyText.Text = data?.HasDaily == true ? data.DailyLine : "";
        // A missing remaining count shows as 0.
        DailyLeftText.Text = data?.HasDaily == true ? $"还剩 {data.RemainingDailyChars.GetValueOrDefault():N0} 字符" : "";
        // The daily bar has no ring, so it needs no manual redraw.
        DailyBar.Value = data?.DailyFraction ?? 0;
    }

    // --- redemption --------------------------------------------------------

    private async void Redeem_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        string code = RedeemBox.Text.Trim();
        // This reminder is recognised by its prefix in Input_Changed, which replaces it once the
        // user types.
        if (code.Length == 0) { SetRedeemHint("先把激活码填进来。", true); return; }

        SetBusy(true);
        try
        {
            var result = await _account.RedeemAsync(code, CancellationToken.None);
            // Returning here still runs the finally block, so the inputs unlock.
            if (!result.Succeeded) { SetRedeemHint(result.Error.Display, true); return; }

            RedeemBox.Text = "";
            SetRedeemHint($"已开通 {result.Value.Profile.PlanDisplay}。");
            // Awaited, so the inputs stay locked until the usage refresh ends as well.
            await _account.UsageRefresh.RefreshAsync();
        }
        catch (System.Exception)
        {
            // Any exception from redeeming or refreshing ends up as this one generic message.
            SetRedeemHint("兑换没成功，请稍后再试。", true);
        }
        finally { SetBusy(false); }
    }

    private void SetRedeemHint(string text, bool isError = false)
    {
        RedeemHint.Text = text;
        // Recorded so Input_Changed can tell an error from the placeholder.
        _redeemHintIsError = isError;
        RedeemHint.Foreground = (Brush)FindResource(isError ? "DangerBrush" : "TextMutedBrush");
    }

    // --- subscription --------------------------------------------------------

    private void Tier_Checked(object sender, RoutedEventArgs e)
    {
        // Ignores Checked events raised by Select and any click made while an operation is
        // running.
        if (_selecting || _busy || sender is not RadioButton { Tag: string tier }) return;
        _hasTierChoice = true;
        SelectTier(tier);
    }

    private void SelectTier(string tier)
    {
        _tier = tier;
        SyncTierCards();
        UpdateSubscribeState();
    }

    private void SyncTierCards()
    {
        // Select sets IsChecked, which raises Checked; the flag makes Tier_Checked and
        // Cycle_Checked ignore those, and the finally resets it even if a setter throws.
        _selecting = true;
        try
        {
            Select(LiteCard, _tier == "light");
            Select(ProCard, _tier == "standard");
            Select(MaxCard, _tier == "max");
        }
        finally { _selecting = false; }
    }

    private void Cycle_Checked(object sender, RoutedEventArgs e)
    {
        // Same guard as Tier_Checked, reading the cycle from the card's Tag.
        if (_selecting || _busy || sender is not RadioButton { Tag: string c }) return;
        _cycle = c;
        SelectCycle();
        UpdateSubscribeState();
    }

    private void SelectCycle()
    {
        // Prices are rewritten before the cards are checked, so the text is already correct when a
        // card shows as selected.
        UpdatePrices();
        _selecting = true;
        try
        {
            Select(MonthlyCycleCard, _cycle == "monthly");
            Select(QuarterlyCycleCard, _cycle == "quarterly");
        }
        finally { _selecting = false; }
    }

    private void UpdatePrices()
    {
        ApplyPrice(LitePriceText, LiteUnitText, LiteAltText, LitePrice);
        ApplyPrice(ProPriceText, ProUnitText, ProAltText, ProPrice);
        ApplyPrice(MaxPriceText, MaxUnitText, MaxAltText, MaxPrice);
    }

    /// <summary>
    /// For Lite on a monthly cycle this shows ¥6.9 per month with the quarterly price ¥20.7 and a
    /// struck ¥30; on a quarterly cycle it shows ¥20.7 per quarter with ¥6.9 monthly and a struck
    /// ¥10.
    /// </summary>
    private void ApplyPrice(TextBlock price, TextBlock unit, TextBlock alt, PriceCopy copy)
    {
        bool quarterly = _cycle == "quarterly";
        price.Text = "¥" + (quarterly ? copy.Quarterly : copy.Monthly);
        unit.Text = quarterly ? "/季" : "/月";
        alt.Inlines.Clear();
        alt.Inlines.Add(new Run(quarterly ? "月付 ¥" + copy.Monthly + " · 标价 " : "季付 ¥" + copy.Quarterly + " · 标价 "));
        alt.Inlines.Add(new Run("¥" + (quarterly ? copy.MonthlyAnchor : copy.QuarterlyAnchor)) { TextDecorations = TextDecorations.Strikethrough });
    }

    /// <summary>
    /// Any tier other than light or max is named Pro.
    /// </summary>
    private static string TierName(string tier) => tier switch { "light" => "Lite", "max" => "Max", _ => "Pro" };

    // 等级大小用于判断订阅/升级/降级。
    private static int PlanRank(string plan) => plan switch { "light" => 1, "standard" => 2, "max" => 3, _ => 0 };

    // 更新订阅/升级按钮的文案、是否可点，以及下方那行说明。
    private void UpdateSubscribeState()
    {
        AccountSession? s = _account.Session;
        if (s is null)
        {
            // Signed out, the button stays clickable so a click can show the sign-in reminder.
            _canSubscribe = true;
            SubscribeButton.Content = "订阅 " + TierName(_tier);
            SubscribeButton.IsEnabled = !_busy;
            SubscribeHint.Text = "先到「账号」页登录，登录后才能下单。";
            return;
        }
        // Holding max (3) and choosing light (1) falls in the first branch; a free or unknown plan
        // ranks 0, so every tier counts as a fresh subscription.
        int have = PlanRank(s.Profile.Plan), want = PlanRank(_tier);
        if (have > 0 && want < have)
        {
            _canSubscribe = false;
            SubscribeButton.Content = "订阅 " + TierName(_tier);
            SubscribeHint.Text = "当前套餐高于所选套餐，不能购买低档。";
        }
        else if (have > 0 && want > have)
        {
            _canSubscribe = false;
            SubscribeButton.Content = "升级 " + TierName(_tier);
            SubscribeHint.Text = "升级套餐需要补差价，请联系 billing@support.example。";
        }
        else
        {
            _canSubscribe = true;
            SubscribeButton.Content = (have > 0 ? "续订 " : "订阅 ") + TierName(_tier);
            SubscribeHint.Text = have > 0 ? "续订会从当前到期日往后顺延；点按钮后显示微信 / 支付宝收款码。" : "点按钮后会创建订单并显示微信 / 支付宝收款码。";
        }
        // Applied for all three signed-in branches; the signed-out branch set its own state above.
        SubscribeButton.IsEnabled = !_busy && _canSubscribe;
    }

    private static void Select(RadioButton card, bool selected) => card.IsChecked = selected;

    // Reuses an order that is still awaiting payment rather than opening a
    // second one; a new order is created only when none is pending.
    private async void Subscribe_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || !_canSubscribe) return;
        if (_account.Session is null)
        {
            SubscribeHint.Text = "先到「账号」页登录，登录后才能下单。";
            return;
        }
        // The generation, tier and cycle are captured before any await; each later generation
        // check drops a result that belongs to an older session.
        long selectionSession = _account.SessionGeneration;
        string tier = _tier, cycle = _cycle;
        SetBusy(true);

        try
        {
            SubscribeHint.Text = "正在检查待处理订单…";
            AccountApiResult<AccountOrder> existing = await _account.GetCurrentOrderAsync(CancellationToken.None);
            // An early return still runs the finally, which clears busy.
            if (_account.SessionGeneration != selectionSession) return;
            if (existing.Succeeded)
            {
                ShowOrder(existing.Value);
                return;
            }
            // Only a missing order leads on to creating one; any other error is shown and the
            // attempt stops.
            if (existing.Error.Code != AccountErrorCode.OrderMissing)
            {
                SubscribeHint.Text = existing.Error.Display;
                return;
            }

            SubscribeHint.Text = "正在创建订单…";
            AccountApiResult<AccountOrder> created =
                await _account.CreateOrderAsync(tier, cycle, CancellationToken.None);
            if (_account.SessionGeneration != selectionSession) return;
            if (created.Succeeded)
            {
                ShowOrder(created.Value);
                return;
            }
            // When creation is refused because an order is pending, that order is fetched once
            // more and shown if the fetch succeeds.
            if (created.Error.Code == AccountErrorCode.OrderPending)
            {
                AccountApiResult<AccountOrder> stored =
                    await _account.GetCurrentOrderAsync(CancellationToken.None);
                if (_account.SessionGeneration != selectionSession) return;
                if (stored.Succeeded)
                {
                    ShowOrder(stored.Value);
                    return;
                }
            }
            // Reached when creation failed for another reason or the second fetch failed too; the
            // creation error is shown in both cases.
            SubscribeHint.Text = created.Error.Display;
        }
        catch (System.Exception)
        {
            SubscribeHint.Text = "创建订单失败，请稍后重试。";
        }
        finally
        {
            SetBusy(false);
            // The cards are checked again from _tier and _cycle so they match the stored choice;
            // this is skipped when the session has moved on, since that choice is then reset by
            // Render.
            if (_account.SessionGeneration == selectionSession)
            {
                SelectCycle();
                SyncTierCards();
            }
        }
    }

    private void ShowOrder(AccountOrder order)
    {
        // ShowDialog blocks until the order window closes, and the Render that follows picks up
        // any plan change made meanwhile.
        var window = new OrderWindow(_account, order);
        Window? host = Window.GetWindow(this);
        // The window gets an owner only when the page's window is visible.
        if (host is not null && host.IsVisible) window.Owner = host;
        window.ShowDialog();
        Render();
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        RedeemButton.IsEnabled = !busy;
        TierOptions.IsEnabled = !busy;
        CycleOptions.IsEnabled = !busy;
        // Unlocking respects _canSubscribe, so a blocked tier keeps its button disabled.
        SubscribeButton.IsEnabled = !busy && _canSubscribe;
    }

    /// <summary>
    /// Typing resets the hint only when it is an error or the empty-box reminder; a success message
    /// stays.
    /// </summary>
    private void Input_Changed(object sender, TextChangedEventArgs e)
    {
        // A stale error message, or the empty-box reminder, would keep saying
        // something that is no longer true; both give way to the placeholder.
        if (_redeemHintIsError || RedeemHint.Text.StartsWith("先把激活码", System.StringComparison.Ordinal))
            SetRedeemHint("买到激活码后填在这里，兑换后套餐立刻生效。");
    }

    /// <summary>
    /// Plain string copy for one tier's price card; no arithmetic is done on these values.
    /// </summary>
    private readonly record struct PriceCopy(string Monthly, string Quarterly, string MonthlyAnchor, string QuarterlyAnchor);
}
