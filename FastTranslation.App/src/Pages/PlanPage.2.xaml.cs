/*
 * Drives the plan page: it shows the signed-in plan, a usage ring and bars, a redeem-code box, and
 * tier and cycle cards that lead to a payment order. Render builds the plan and selection state
 * from the current session, and LoadUsageAsync separately fetches and draws usage. Both run on
 * load, on Reload and after each account Changed event. Programmatic card selection is fenced by
 * _selecting so that the Checked handlers ignore it. _busy disables the redeem and subscribe
 * buttons while an account call is in flight.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Threading.Tasks;
using FastTranslation.App;
using FastTranslation.Core.Account;

namespace FastTranslation.App.Pages;

public partial class PlanPage : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Arc radius of the usage ring, drawn around the centre (59, 59) used by RingPoint.
    /// </summary>
    private const double RingRadius = 47;

    private readonly AccountCoordinator _account;
    private bool _busy;
    private bool _redeemHintIsError;
    /// <summary>
    /// Setting IsChecked in Select raises the cards' Checked events, which would re-enter
    /// Tier_Checked and Cycle_Checked; while this flag is set those handlers return at once.
    /// </summary>
    private bool _selecting;
    /// <summary>
    /// Loaded can fire more than once when the page is re-added to the tree, so this flag keeps
    /// Changed from being subscribed twice and lets OnUnloaded detach only what was attached.
    /// </summary>
    private bool _subscribed;
    private string _tier = "standard";
    private string _cycle = "monthly";
    /// <summary>
    /// Set by UpdateSubscribeState and read by SetBusy and Subscribe_Click, so the subscribe button
    /// stays off when the chosen tier is blocked even after busy ends.
    /// </summary>
    private bool _canSubscribe = true;

    public PlanPage(AccountCoordinator account)
    {
        InitializeComponent();
        _account = account;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        // Renders once before Loaded so the controls already show signed-in or signed-out state
        // when first displayed.
        Render();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (!_subscribed)
        {
            _account.Changed += OnAccountChanged;
            _subscribed = true;
        }

        Render();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (!_subscribed)
        {
            return;
        }

        _account.Changed -= OnAccountChanged;
        _subscribed = false;
    }

    public void Reload()
    {
        Render();
        if (_account.Session is not null)
        {
            _ = LoadUsageAsync();
        }
    }

    private void OnAccountChanged()
    {
        // Queues the refresh on the page's dispatcher, so the controls are touched on the UI
        // thread whichever thread raises Changed.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            Render();
            if (_account.Session is not null)
            {
                _ = LoadUsageAsync();
            }
        }));
    }

    /// <summary>
    /// Sets plan text and card selection only; usage numbers come from LoadUsageAsync. SelectTier
    /// runs last because it ends in UpdateSubscribeState, which needs the cycle and tier already
    /// settled.
    /// </summary>
    private void Render()
    {
        var session = _account.Session;
        var signedIn = session is not null;

        SignedOutHint.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
        DailyRow.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;

        if (!signedIn)
        {
            MonthlyText.Text = "登录后显示";
            MonthlyLeftText.Text = string.Empty;
            MonthlyBar.Value = 0;
            DailyText.Text = string.Empty;
            DailyLeftText.Text = string.Empty;
            DailyBar.Value = 0;
            PlanPillText.Text = "未登录";
            PlanNameText.Text = "未登录";
            PlanTermText.Text = string.Empty;
            SelectCycle();
            SelectTier("standard");
            return;
        }

        // Any plan other than "free", compared case-insensitively, counts as paid, including
        // values PlanRank does not know.
        var paid = !string.Equals(session!.Profile.Plan, "free", StringComparison.OrdinalIgnoreCase);
        var term = session.Profile.PlanDisplay;
        PlanPillText.Text = term;
        PlanNameText.Text = term;
        PlanTermText.Text = paid ? "已订阅" : "长期有效";

        SelectCycle();
        // Plans outside the three tiers, such as "free", preselect the standard card.
        SelectTier(session.Profile.Plan is "light" or "standard" or "max" ? session.Profile.Plan : "standard");
    }

    private void MonthlyBar_ValueChanged(
        object sender,
        RoutedPropertyChangedEventArgs<double> e)
    {
        UpdateRing(e.NewValue);
    }

    private void UpdateRing(double fraction)
    {
        // The ValueChanged handler can run while InitializeComponent is still connecting named
        // elements, when these are still null.
        if (RingPercent is null || RingProgress is null)
        {
            return;
        }

        fraction = Math.Clamp(fraction, 0, 1);
        RingPercent.Text = (fraction * 100).ToString("0", CultureInfo.InvariantCulture) + "%";
        // Below 0.2% no arc is drawn; such fractions already show "0%" because the "0" format
        // rounds them down.
        if (fraction < 0.002)
        {
            RingProgress.Data = null;
            return;
        }

        var figure = new PathFigure
        {
            StartPoint = RingPoint(-90),
            IsClosed = false,
            IsFilled = false,
        };
        // The large-arc flag must turn on past half a turn, or WPF takes the short way to the end
        // point. Example: 0.75 sweeps from -90° to 180°, which is 270°, so isLargeArc is true. A
        // full ring ends just short of its start, since an arc back to its own start draws nothing.
        figure.Segments.Add(new ArcSegment(
            RingPoint(-90 + 360 * Math.Min(fraction, 0.9999)),
            new Size(RingRadius, RingRadius),
            0,
            fraction > 0.5,
            SweepDirection.Clockwise,
            true));
        RingProgress.Data = new PathGeometry(new[] { figure });
    }

    /// <summary>
    /// Angles are measured clockwise from the right because screen y grows downward, so -90 is the
    /// top: -90 gives (59 + 0, 59 − 47) = (59, 12).
    /// </summary>
    private static Point RingPoint(double degrees)
    {
        var radians = degrees * Math.PI / 180;
        return new Point(
            59 + RingRadius * Math.Cos(radians),
            59 + RingRadius * Math.Sin(radians));
    }

    private void ShowReading()
    {
        MonthlyText.Text = "读取中…";
        MonthlyLeftText.Text = string.Empty;
        MonthlyBar.Value = 0;
        DailyText.Text = "读取中…";
        DailyLeftText.Text = string.Empty;
        DailyBar.Value = 0;
        RingProgress.Data = null;
        RingPercent.Text = "…";
    }

    /// <summary>
    /// LoadUsageAsync catches its own read failures, so this async void handler only starts the
    /// refresh.
    /// </summary>
    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        await LoadUsageAsync();
    }

    private async Task LoadUsageAsync()
    {
        if (_account.Session is null)
        {
            return;
        }

        // Clears any earlier error before the new read; ShowUsageFailure shows it again if this
        // read fails.
        UsageError.Visibility = Visibility.Collapsed;
        ShowReading();
        AccountApiResult<AccountUsage> result;
        try
        {
            result = await _account.ReadUsageAsync(System.Threading.CancellationToken.None);
        }
        catch (Exception)
        {
            ShowUsageFailure("读取失败，请稍后再试。");
            return;
        }

        if (!result.Succeeded)
        {
            ShowUsageFailure(result.Error.Display);
            return;
        }

        var usage = result.Value;
        MonthlyText.Text = usage.MonthlyLine;
        // "N0" groups digits using the current culture, e.g. 12345 becomes "12,345" in many
        // cultures.
        MonthlyLeftText.Text = "还剩 " + usage.RemainingMonthlyChars.ToString("N0") + " 字符";
        MonthlyBar.Value = usage.MonthlyFraction;
        // ShowReading left the bar at 0, so a reading of 0 raises no ValueChanged; the ring is drawn here.
        UpdateRing(usage.MonthlyFraction);

        // The daily row is hidden when the usage carries no daily limit; the daily fields are only
        // filled when it does.
        DailyRow.Visibility = usage.HasDaily ? Visibility.Visible : Visibility.Collapsed;
        if (usage.HasDaily)
        {
            DailyText.Text = usage.DailyLine;
            // A missing daily remainder shows as 0.
            DailyLeftText.Text = "还剩 " + usage.RemainingDailyChars.GetValueOrDefault().ToString("N0") + " 字符";
            DailyBar.Value = usage.DailyFraction;
        }
    }

    /// <summary>
    /// Leaves both bars at the 0 set by ShowReading and clears the ring so no stale reading
    /// remains.
    /// </summary>
    private void ShowUsageFailure(string message)
    {
        MonthlyText.Text = "读取失败";
        MonthlyLeftText.Text = string.Empty;
        DailyText.Text = string.Empty;
        DailyLeftText.Text = string.Empty;
        RingProgress.Data = null;
        RingPercent.Text = "—";
        UsageError.Text = message;
        UsageError.Visibility = Visibility.Visible;
    }

    private async void Redeem_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        // Surrounding whitespace is trimmed, so a code of only spaces counts as empty.
        var code = RedeemBox.Text.Trim();
        if (code.Length == 0)
        {
            SetRedeemHint("先把激活码填进来。", isError: true);
            return;
        }

        // Disables both buttons so neither a second redeem nor a subscribe can start until finally
        // runs.
        SetBusy(true);
        try
        {
            var result = await _account.RedeemAsync(code, System.Threading.CancellationToken.None);
            if (!result.Succeeded)
            {
                SetRedeemHint(result.Error.Display, isError: true);
                return;
            }

            // Clearing the box raises TextChanged, which may reset the hint in Input_Changed; the
            // success hint is set afterwards so it is what stays shown.
            RedeemBox.Text = string.Empty;
            SetRedeemHint("已开通 " + result.Value.Profile.PlanDisplay + "。");
            // Fetches usage again so the new plan's limits appear.
            await LoadUsageAsync();
        }
        catch (Exception)
        {
            SetRedeemHint("兑换没成功，请稍后再试。", isError: true);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Also records whether the hint is an error, which Input_Changed uses to decide whether typing
    /// should clear it.
    /// </summary>
    private void SetRedeemHint(string text, bool isError = false)
    {
        RedeemHint.Text = text;
        _redeemHintIsError = isError;
        RedeemHint.Foreground = (System.Windows.Media.Brush)FindResource(
            isError ? "DangerBrush" : "TextMutedBrush");
    }

    private void Tier_Checked(object sender, RoutedEventArgs e)
    {
        // Each tier card's Tag holds its tier id ("light", "standard" or "max").
        if (_selecting || sender is not System.Windows.Controls.RadioButton { Tag: string tier })
        {
            return;
        }

        SelectTier(tier);
    }

    /// <summary>
    /// _tier is stored before the cards are checked, so UpdateSubscribeState reads the new choice.
    /// An id that matches no card leaves all three unchecked while TierName shows it as Pro.
    /// </summary>
    private void SelectTier(string tier)
    {
        _tier = tier;
        _selecting = true;
        try
        {
            Select(LiteCard, tier == "light");
            Select(ProCard, tier == "standard");
            Select(MaxCard, tier == "max");
        }
        finally
        {
            _selecting = false;
        }

        UpdateSubscribeState();
    }

    private void Cycle_Checked(object sender, RoutedEventArgs e)
    {
        if (_selecting || sender is not System.Windows.Controls.RadioButton { Tag: string cycle })
        {
            return;
        }

        // The cycle is stored first because SelectCycle reprices from _cycle before it moves the
        // card selection.
        _cycle = cycle;
        SelectCycle();
        UpdateSubscribeState();
    }

    /// <summary>
    /// Any cycle other than "quarterly" shows monthly prices.
    /// </summary>
    private void SelectCycle()
    {
        UpdatePrices();
        _selecting = true;
        try
        {
            Select(MonthlyCycleCard, _cycle == "monthly");
            Select(QuarterlyCycleCard, _cycle == "quarterly");
        }
        finally
        {
            _selecting = false;
        }
    }

    private void UpdatePrices()
    {
        ApplyPrice(LitePriceText, LiteUnitText, LiteAltText, LitePrice);
        ApplyPrice(ProPriceText, ProUnitText, ProAltText, ProPrice);
        ApplyPrice(MaxPriceText, MaxUnitText, MaxAltText, MaxPrice);
    }

    /// <summary>
    /// Writes the chosen cycle's price and unit, then an alternate line with the other cycle's
    /// price and its struck-through list price. Example: Pro in quarterly gives "¥35.7" "/季" and an
    /// alt line of monthly ¥11.9 plus a struck "¥21.4". Inlines are cleared first so repeated calls
    /// do not pile up runs.
    /// </summary>
    private void ApplyPrice(
        System.Windows.Controls.TextBlock price,
        System.Windows.Controls.TextBlock unit,
        System.Windows.Controls.TextBlock alt,
        PriceCopy copy)
    {
        var quarterly = _cycle == "quarterly";
        price.Text = "¥" + (quarterly ? copy.Quarterly : copy.Monthly);
        unit.Text = quarterly ? "/季" : "/月";
        alt.Inlines.Clear();
        alt.Inlines.Add(new System.Windows.Documents.Run(
            quarterly
                ? "月付 ¥" + copy.Monthly + " · 标价 "
                : "季付 ¥" + copy.Quarterly + " · 标价 "));
        alt.Inlines.Add(new System.Windows.Documents.Run(
            "¥" + (quarterly ? copy.MonthlyAnchor : copy.QuarterlyAnchor))
        {
            TextDecorations = System.Windows.TextDecorations.Strikethrough,
        });
    }

    /// <summary>
    /// Prices are display strings, concatenated as they are with no arithmetic; in the shown values
    /// each quarterly price is three times the monthly one.
    /// </summary>
    private readonly record struct PriceCopy(
        string Monthly,
        string Quarterly,
        string MonthlyAnchor,
        string QuarterlyAnchor);

    private static readonly PriceCopy LitePrice = new("6.9", "20.7", "10", "30");
    private static readonly PriceCopy ProPrice = new("11.9", "35.7", "21.4", "64.1");
    private static readonly PriceCopy MaxPrice = new("19.9", "59.7", "44.1", "132.3");

    /// <summary>
    /// Every tier other than "light" and "max", including "standard", is labelled Pro.
    /// </summary>
    private static string TierName(string tier) => tier switch
    {
        "light" => "Lite",
        "max" => "Max",
        _ => "Pro",
    };

    /// <summary>
    /// Rank 0 means no paid tier is held ("free" or unknown), which puts UpdateSubscribeState in
    /// the plain subscribe case.
    /// </summary>
    private static int PlanRank(string plan) => plan switch
    {
        "light" => 1,
        "standard" => 2,
        "max" => 3,
        _ => 0,
    };

    /// <summary>
    /// Compares the owned and chosen ranks. Example: owning max (3) and choosing light (1) blocks a
    /// downgrade; owning light (1) and choosing max (3) blocks the upgrade with a contact hint;
    /// equal ranks offer renewal; rank 0 allows any tier.
    /// </summary>
    private void UpdateSubscribeState()
    {
        var session = _account.Session;
        if (session is null)
        {
            // Signed out, the button stays enabled so a click can show the sign-in hint in
            // Subscribe_Click.
            _canSubscribe = true;
            SubscribeButton.Content = "订阅 " + TierName(_tier);
            SubscribeButton.IsEnabled = !_busy;
            SubscribeHint.Text = "先到「账号」页登录，登录后才能下单。";
            return;
        }

        var owned = PlanRank(session.Profile.Plan);
        var chosen = PlanRank(_tier);
        if (owned > 0 && chosen < owned)
        {
            _canSubscribe = false;
            SubscribeButton.Content = "订阅 " + TierName(_tier);
            SubscribeHint.Text = "当前套餐高于所选套餐，不能购买低档。";
        }
        else if (owned > 0 && chosen > owned)
        {
            _canSubscribe = false;
            SubscribeButton.Content = "升级 " + TierName(_tier);
            SubscribeHint.Text = "升级套餐需要补差价，请联系 support@contact.example。";
        }
        else
        {
            _canSubscribe = true;
            SubscribeButton.Content = (owned > 0 ? "续订 " : "订阅 ") + TierName(_tier);
            SubscribeHint.Text = owned > 0
                ? "续订会从当前到期日往后顺延；点按钮后显示微信 / 支付宝收款码。"
                : "点按钮后会创建订单并显示微信 / 支付宝收款码。";
        }

        SubscribeButton.IsEnabled = !_busy && _canSubscribe;
    }

    private static void Select(System.Windows.Controls.RadioButton card, bool selected)
    {
        card.IsChecked = selected;
    }

    /// <summary>
    /// Reuses any current order before creating one; only BillingOrderNotFound leads to creation.
    /// If creation reports BillingActiveOrderExists, the current order is fetched again and shown.
    /// When that fetch fails, the creation error is displayed instead.
    /// </summary>
    private async void Subscribe_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || !_canSubscribe)
        {
            return;
        }

        if (_account.Session is null)
        {
            SubscribeHint.Text = "先到「账号」页登录，登录后才能下单。";
            return;
        }

        SetBusy(true);
        try
        {
            var current = await _account.GetCurrentOrderAsync(System.Threading.CancellationToken.None);
            if (current.Succeeded)
            {
                ShowOrder(current.Value);
                return;
            }

            if (current.Error.Code != AccountErrorCode.BillingOrderNotFound)
            {
                SubscribeHint.Text = current.Error.Display;
                return;
            }

            var created = await _account.CreateOrderAsync(
                _tier,
                _cycle,
                System.Threading.CancellationToken.None);
            if (created.Succeeded)
            {
                ShowOrder(created.Value);
                return;
            }

            if (created.Error.Code == AccountErrorCode.BillingActiveOrderExists)
            {
                var existing = await _account.GetCurrentOrderAsync(System.Threading.CancellationToken.None);
                if (existing.Succeeded)
                {
                    ShowOrder(existing.Value);
                    return;
                }
            }

            SubscribeHint.Text = created.Error.Display;
        }
        catch (Exception)
        {
            SubscribeHint.Text = "创建订单失败，请稍后重试。";
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// WPF refuses a window that has never been shown as an Owner, so the owner is set only when
    /// visible. ShowDialog blocks until the order window closes, and then Render refreshes the
    /// plan.
    /// </summary>
    private void ShowOrder(AccountOrder order)
    {
        var window = new OrderWindow(_account, order);
        var owner = System.Windows.Window.GetWindow(this);
        if (owner is not null && owner.IsVisible)
        {
            window.Owner = owner;
        }

        window.ShowDialog();
        Render();
    }

    /// <summary>
    /// Busy stays set while a modal order window is open, since Subscribe_Click releases it only
    /// after ShowOrder returns.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _busy = busy;
        RedeemButton.IsEnabled = !busy;
        SubscribeButton.IsEnabled = !busy && _canSubscribe;
    }

    /// <summary>
    /// Typing clears an error hint or the empty-code prompt back to the default guidance, but
    /// leaves a success hint in place.
    /// </summary>
    private void Input_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (_redeemHintIsError || RedeemHint.Text.StartsWith("先把激活码", StringComparison.Ordinal))
        {
            SetRedeemHint("买到激活码后填在这里，兑换后套餐立刻生效。");
        }
    }
}
