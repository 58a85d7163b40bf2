/*
 * Hosts the app's pages in one window. Sidebar buttons tagged with page ids drive ShowPage.
 * ShowPage builds each page on first use through Build and a cache keyed by page id, swaps it into
 * PageHost at background priority, and refreshes pages that are already built on each visit. After
 * construction, an idle-priority pass builds and lays out the other pages offscreen. The window
 * also mirrors account, plan and review-badge state, relays page requests outward as events,
 * forwards document-job results to the document page, keeps the capture toggle in step with an
 * app-level getter and setter, and cross-fades theme changes under a bitmap snapshot.
 */
using System.Windows;
using System.Windows.Controls;
using FastTranslation.App.Pages;
using FastTranslation.Core;
using FastTranslation.Core.Account;
using FastTranslation.Core.Documents;
using FastTranslation.Core.Notes;
using FastTranslation.Platform.Windows;

namespace FastTranslation.App;

/// <summary>Shell window: sidebar + content, no modal chrome.</summary>
public partial class MainWindow : Window
{
    private readonly TranslationService _translation;
    private readonly AccountCoordinator _account;
    private readonly Func<AppSettings> _settings;
    private readonly SettingsService _settingsService;
    private readonly ISecretStore _secrets;
    private readonly HotkeyService _hotkey;
    /// <summary>
    /// Optional; it is only handed on to the settings page.
    /// </summary>
    private readonly Func<Task>? _checkUpdates;
    /// <summary>
    /// Capture on/off lives outside the window; the toggle only reads it through the getter and
    /// writes it through the setter.
    /// </summary>
    private readonly Action<bool> _setCaptureEnabled;
    private readonly Func<bool> _isCaptureEnabled;
    private readonly DocumentTranslationCoordinator _documents;

    /// <summary>
    /// Each page field stays null until its builder runs, so the forwarding calls below do nothing
    /// for a page that has not been built yet.
    /// </summary>
    private MainPage? _home;
    private AccountPage? _accountPage;
    private PlanPage? _plan;
    private SettingsPage? _settingsPage;
    private ReviewPage? _reviewPage;
    private DocumentPage? _documentPage;
    private FastTranslation.App.Pages.SpeechPage? _speechPage;
    /// <summary>
    /// Kept even while no speech page exists, so Speech() can replay the latest state when it
    /// builds one.
    /// </summary>
    private string? _speechState;
    private bool _speechStateIsError;
    /// <summary>
    /// Starts at default(MainPageId). The null PageHost.Content check in ShowPage keeps the first
    /// navigation from being taken as a repeat visit.
    /// </summary>
    private MainPageId _current;

    public event Action? SettingsRequested;
    public event Action? ScreenshotRequested;
    public event Action? SpeechRequested;

    public MainPage PageHome => (Build(MainPageId.Home) as MainPage)
        ?? throw new InvalidOperationException("Home is a MainPage.");

    /// <summary>
    /// Unlike the state, the quota text is not stored, so a call made before the speech page exists
    /// is lost.
    /// </summary>
    public void SetSpeechQuota(string text) => _speechPage?.SetQuota(text);

    public void SetSpeechState(string text, bool failed = false)
    {
        _speechState = text;
        _speechStateIsError = failed;
        _speechPage?.SetState(text, failed);
    }

    /// <summary>
    /// Set while ApplyCaptureState writes IsChecked, so that programmatic change does not call back
    /// into the setter.
    /// </summary>
    private bool _suppressCaptureToggle;
    /// <summary>
    /// Guards toggle events raised before the constructor has assigned the delegates, for example
    /// during InitializeComponent.
    /// </summary>
    private bool _ready;

    public MainWindow(
        TranslationService translation,
        AccountCoordinator account,
        Func<AppSettings> settings,
        SettingsService settingsService,
        ISecretStore secrets,
        HotkeyService hotkey,
        DocumentTranslationCoordinator documents,
        Action<bool> setCaptureEnabled,
        Func<bool> isCaptureEnabled,
        Func<Task>? checkUpdates = null)
    {
        InitializeComponent();
        WindowChrome.Apply(this);
        var workArea = SystemParameters.WorkArea;
        // Shrinks the XAML size to the work area minus 24 px, but never below the minimum.
        // Example: work area 1366, Width 1400, MinWidth 800 gives min(1400, max(800, 1342)) =
        // 1342.
        Width = Math.Min(Width, Math.Max(MinWidth, workArea.Width - 24));
        Height = Math.Min(Height, Math.Max(MinHeight, workArea.Height - 24));
        _translation = translation;
        _account = account;
        _settings = settings;
        _settingsService = settingsService;
        _secrets = secrets;
        _hotkey = hotkey;
        _documents = documents;
        _checkUpdates = checkUpdates;
        _setCaptureEnabled = setCaptureEnabled;
        _isCaptureEnabled = isCaptureEnabled;
        // Set before ApplyCaptureState; that call is still kept from echoing by the suppression
        // flag.
        _ready = true;
        ApplyCaptureState();
        // Home is shown first so that _current is Home when PrebuildPages runs and skips it.
        ShowPage(MainPageId.Home);
        // Runs at ApplicationIdle priority, after the first layout pass, so PageHost
        // normally has a real size by then.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, PrebuildPages);
    }

    /// <summary>Prebuilds and lays out the other pages offscreen during idle, so the first click
    /// doesn't also pay for window-sized measurement.</summary>
    private void PrebuildPages()
    {
        var size = new Size(PageHost.ActualWidth, PageHost.ActualHeight);
        // Before layout the host can still be zero-sized. The method queues itself again at idle
        // priority until a real size appears.
        if (size.Width < 1 || size.Height < 1)
        {
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, PrebuildPages);
            return;
        }
        foreach (var page in Enum.GetValues<MainPageId>())
        {
            // The current page is laid out by PageHost itself.
            if (page == _current)
            {
                continue;
            }
            // Build caches the control, so a later navigation reuses this measured instance.
            var control = Build(page);
            control.Measure(size);
            control.Arrange(new Rect(size));
        }
    }

    /// <summary>Signed out, the shell stays up but nothing in it can be used until sign-in unlocks it.</summary>
    public void SetLoginLocked(bool locked)
    {
        // Only the sidebar, the page area and the capture switch are disabled; the status labels
        // stay visible.
        SidebarItems.IsEnabled = !locked;
        PageHost.IsEnabled = !locked;
        CaptureToggle.IsEnabled = !locked;
    }

    public void RefreshAccountStatus(string? email, string planDisplay)
    {
        // A null email means signed out.
        AccountStatus.Text = email is null ? "账号：未登录" : $"账号：{email}";
        // The plan is account state: the plan page is its canonical home; the window only mirrors it.
        PlanLabel.Text = email is null || string.IsNullOrEmpty(planDisplay) ? string.Empty : planDisplay;
    }

    /// <summary>Refresh the review sidebar's due-count badge: shown while at least one note is due,
    /// hidden at 0. Signed out or an unsuccessful request hides it; an exception leaves it as it is.</summary>
    public async Task RefreshReviewBadgeAsync()
    {
        // Signed out, the badge is hidden without any request.
        if (_account.Session is null)
        {
            SetBadge(ReviewBadge, ReviewBadgeText, 0);
            return;
        }
        AccountApiResult<ReviewQueue> result;
        try
        {
            long today = ReviewSchedule.StartOfLocalDay(DateTimeOffset.Now);
            // The start of the local day comes from ReviewSchedule; the two counts are passed
            // through as they stand.
            result = await _account.ReviewQueueAsync(today, 20, 50, CancellationToken.None);
        }
        catch (Exception)
        {
            return;
        }
        // An unsuccessful result maps to 0, which hides the badge. A successful result is expected
        // to carry a value.
        SetBadge(ReviewBadge, ReviewBadgeText, result.Succeeded ? result.Value!.Count : 0);
    }

    private static void SetBadge(Border badge, TextBlock text, int count)
    {
        // Zero or a negative count collapses the badge. Example: 150 shows the badge with "99+".
        badge.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
        text.Text = count > 99 ? "99+" : count.ToString();
    }

    /// <summary>Pages are lazily built, reused, and kept resident to avoid rebuild flicker.</summary>
    private readonly Dictionary<MainPageId, UserControl> _pages = new();

    /// <summary>Notes shelves, one per kind, built on first use and reused across navigations.</summary>
    private readonly Dictionary<NoteKind, NotesPage> _shelves = new();

    private UserControl Build(MainPageId page)
    {
        if (_pages.TryGetValue(page, out var existing))
        {
            return existing;
        }
        var created = CreatePage(page);
        // Notes shelves are also held in _shelves, so both dictionaries point at the same
        // instance.
        _pages[page] = created;
        return created;
    }

    /// <summary>
    /// The default arm covers any page id without its own builder.
    /// </summary>
    private UserControl CreatePage(MainPageId page) => page switch
    {
        MainPageId.Home => Home(),
        MainPageId.Word => Notes(NoteKind.Word),
        MainPageId.Phrase => Notes(NoteKind.Phrase),
        MainPageId.Sentence => Notes(NoteKind.Sentence),
        MainPageId.Review => Review(),
        MainPageId.Document => Document(),
        MainPageId.Speech => Speech(),
        MainPageId.Account => Account(),
        MainPageId.Plan => Plan(),
        MainPageId.Settings => Settings(),
        _ => Placeholder(page)
    };

    private NotesPage Notes(NoteKind kind)
    {
        // RefreshPage finds shelves through this dictionary, keyed by note kind.
        if (_shelves.TryGetValue(kind, out var existing))
        {
            return existing;
        }
        var page = new NotesPage(_account, kind);
        // Every shelf sends its review request to the single review page.
        page.ReviewRequested += () => ShowPage(MainPageId.Review);
        _shelves[kind] = page;
        return page;
    }

    private ReviewPage Review()
    {
        if (_reviewPage is not null)
        {
            return _reviewPage;
        }
        var page = new ReviewPage(_account);
        // Asking for notes from review always opens the Word shelf.
        page.NotesRequested += () => ShowPage(MainPageId.Word);
        // The task is discarded. RefreshReviewBadgeAsync catches exceptions from its own request,
        // so a failed refresh only leaves the badge unchanged.
        page.QueueSettled += () => _ = RefreshReviewBadgeAsync();
        _reviewPage = page;
        return page;
    }

    private DocumentPage Document()
    {
        if (_documentPage is not null)
        {
            return _documentPage;
        }
        // No events are wired here; job progress, results and errors reach the page through the
        // shell's forwarding methods below.
        _documentPage = new DocumentPage(_documents, _account, _settings, _settingsService);
        return _documentPage;
    }

    private FastTranslation.App.Pages.SpeechPage Speech()
    {
        if (_speechPage is not null)
        {
            return _speechPage;
        }
        var page = new FastTranslation.App.Pages.SpeechPage(_settings, _settingsService);
        // Starting speech is not handled here; the request is raised as the window's
        // SpeechRequested event.
        page.SpeechStartRequested += () => SpeechRequested?.Invoke();
        if (_speechState is not null)
        {
            // A transition can arrive before the page materializes; replay the latest snapshot.
            page.SetState(_speechState, _speechStateIsError);
        }
        _speechPage = page;
        return page;
    }

    /// <summary>
    /// Results that arrive before the document page is built are dropped, because of the
    /// null-conditional call.
    /// </summary>
    public void PresentDocument(DocumentJobResult result) => _documentPage?.Present(result);

    public void ReportDocumentError(string message) => _documentPage?.ReportError(message);

    public void ReportDocumentProgress(double fraction, int done, int total) =>
        _documentPage?.ReportProgress(fraction, done, total);

    public void CancelDocumentRun() => _documentPage?.CancelRun();

    private UserControl Placeholder(MainPageId page)
    {
        var text = new TextBlock
        {
            Text = $"{page} (建设中)",
            FontSize = 14,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Resource references are dynamic, so the placeholder recolours when the theme changes.
        text.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
        var placeholder = new UserControl { Content = text };
        placeholder.SetResourceReference(Control.BackgroundProperty, "WindowBgBrush");
        return placeholder;
    }

    /// <summary>
    /// While the settings page is loaded, its unsaved preview theme and accent win over the saved
    /// ones.
    /// </summary>
    internal (string Theme, string Accent) ActiveAppearanceSettings(AppSettings saved) =>
        _settingsPage is { IsLoaded: true } settingsPage
            ? (settingsPage.PreviewThemeSetting, settingsPage.PreviewAccentSetting)
            : (saved.Theme, saved.Accent);

    internal void RefreshSettingsAppearance() => _settingsPage?.RefreshAccentChips();

    /// <summary>
    /// Each transition bumps this counter, so the fade of an older transition cannot hide the
    /// overlay of a newer one.
    /// </summary>
    private int _themeTransitionVersion;

    /// <summary>Applies a theme change under a frozen snapshot of the window content, then fades the
    /// snapshot out. A failed update must not leave the overlay behind.</summary>
    internal void RunThemeTransition(Action applyTheme)
    {
        // With no usable snapshot (hidden, minimized, software rendering or a zero-sized host),
        // the theme is applied directly with no fade.
        if (!IsVisible
            || WindowState == WindowState.Minimized
            || System.Windows.Media.RenderOptions.ProcessRenderMode == System.Windows.Interop.RenderMode.SoftwareOnly
            || TransitionHost.ActualWidth < 1
            || TransitionHost.ActualHeight < 1)
        {
            applyTheme();
            return;
        }
        var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this);
        // The bitmap is sized in device pixels. Example: 1000 DIPs at 150% scaling gives 1500 px,
        // never less than 1.
        int width = Math.Max(1, (int)Math.Round(TransitionHost.ActualWidth * dpi.DpiScaleX));
        int height = Math.Max(1, (int)Math.Round(TransitionHost.ActualHeight * dpi.DpiScaleY));
        var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(
            width, height, dpi.PixelsPerInchX, dpi.PixelsPerInchY,
            System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(TransitionHost);
        // Freezing makes the snapshot immutable before it is used as the overlay source.
        bitmap.Freeze();
        var version = ++_themeTransitionVersion;
        // Removing any running fade first matters, because an active animation overrides a local
        // value and would otherwise hide the Opacity = 1 set below.
        ThemeTransitionOverlay.BeginAnimation(UIElement.OpacityProperty, null);
        ThemeTransitionOverlay.Source = bitmap;
        ThemeTransitionOverlay.Opacity = 1;
        ThemeTransitionOverlay.Visibility = Visibility.Visible;
        try
        {
            // The new theme is applied under the opaque snapshot, so the restyle happens out of
            // sight.
            applyTheme();
        }
        catch
        {
            // The overlay is removed before rethrowing, so a failed theme update leaves the live
            // content uncovered.
            ThemeTransitionOverlay.BeginAnimation(UIElement.OpacityProperty, null);
            ThemeTransitionOverlay.Source = null;
            ThemeTransitionOverlay.Visibility = Visibility.Collapsed;
            throw;
        }
        // A 220 ms ease-out fade from 1 to 0 reveals the newly themed content.
        var fade = new System.Windows.Media.Animation.DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(220))
        {
            EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
        };
        fade.Completed += (_, _) =>
        {
            // A newer transition has taken over the overlay; this completion must not collapse it.
            if (version != _themeTransitionVersion)
            {
                return;
            }
            // The animation is cleared and the bitmap released, so the hidden overlay keeps no
            // snapshot.
            ThemeTransitionOverlay.BeginAnimation(UIElement.OpacityProperty, null);
            ThemeTransitionOverlay.Source = null;
            ThemeTransitionOverlay.Visibility = Visibility.Collapsed;
        };
        ThemeTransitionOverlay.BeginAnimation(UIElement.OpacityProperty, fade);
    }

    private UserControl Home()
    {
        if (_home is not null)
        {
            return _home;
        }
        _home = new MainPage(_translation, _account, _settings, _settingsService, _secrets);
        // Home's settings and screenshot requests are handled outside the window, so they are
        // re-raised as window events.
        _home.SettingsRequested += () => SettingsRequested?.Invoke();
        _home.ScreenshotRequested += () => ScreenshotRequested?.Invoke();
        _home.PlanRequested += () => ShowPage(MainPageId.Plan);
        return _home;
    }

    private AccountPage Account()
    {
        if (_accountPage is not null)
        {
            return _accountPage;
        }
        _accountPage = new AccountPage(_account);
        _accountPage.PlanRequested += () => ShowPage(MainPageId.Plan);
        return _accountPage;
    }

    private PlanPage Plan()
    {
        if (_plan is not null)
        {
            return _plan;
        }
        _plan = new PlanPage(_account);
        return _plan;
    }

    private SettingsPage Settings()
    {
        if (_settingsPage is not null)
        {
            return _settingsPage;
        }
        // The page starts from a settings snapshot taken when it is built; later visits resync
        // through ReloadFromSettings.
        _settingsPage = new SettingsPage(_settings(), _settingsService, _secrets, _hotkey, _checkUpdates);
        // Closing settings always returns to Home.
        _settingsPage.Closed += () => ShowPage(MainPageId.Home);
        return _settingsPage;
    }

    /// <summary>Demo entry: seeds the note on the shelf of its kind, then shows that shelf.</summary>
    internal void ShowNoteDemo(Note note)
    {
        // Any note kind other than Word or Phrase lands on the Sentence shelf.
        var page = note.Kind switch
        {
            NoteKind.Word => MainPageId.Word,
            NoteKind.Phrase => MainPageId.Phrase,
            _ => MainPageId.Sentence
        };
        // Build returns the cached shelf or creates it, so the demo note goes onto the same
        // instance that ShowPage displays.
        if (Build(page) is NotesPage shelf)
        {
            shelf.ShowDemo(note);
        }
        ShowPage(page);
    }

    public void ShowPage(MainPageId page)
    {
        // A repeat visit only refreshes the page. The null-content check makes the very first call
        // go through the full path.
        if (_current == page && PageHost.Content is not null)
        {
            RefreshPage(page);
            return;
        }
        // _current changes at once, so the sidebar highlight and the deferred swap both see the
        // latest target.
        _current = page;
        var content = Build(page);
        SyncSidebar();
        // The swap is deferred to Background priority. If another navigation changes _current
        // first, the stale swap is skipped. Example: Word and then Review clicked quickly, so
        // Word's callback sees Review and does nothing.
        Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Background,
            () =>
            {
                if (_current == page)
                {
                    PageHost.Content = content;
                }
            });
        // The refresh starts before the content swap, so a reused page begins reloading before it
        // appears.
        RefreshPage(page);
    }

    /// <summary>Bring an already-built page up to date on every navigation: the account and plan pages
    /// re-read their display, the settings page resyncs with the saved settings, Home re-reads key
    /// status. First builds already load themselves.</summary>
    private void RefreshPage(MainPageId page)
    {
        // Pages that are not yet built are skipped by the null-conditional calls.
        switch (page)
        {
            case MainPageId.Account: _accountPage?.Reload(); break;
            case MainPageId.Plan: _plan?.Reload(); break;
            case MainPageId.Settings: _settingsPage?.ReloadFromSettings(); break;
            case MainPageId.Word: _shelves.GetValueOrDefault(NoteKind.Word)?.Reload(); break;
            case MainPageId.Phrase: _shelves.GetValueOrDefault(NoteKind.Phrase)?.Reload(); break;
            case MainPageId.Sentence: _shelves.GetValueOrDefault(NoteKind.Sentence)?.Reload(); break;
            case MainPageId.Review: _reviewPage?.Reload(); break;
            case MainPageId.Document: _documentPage?.Reload(); break;
            case MainPageId.Speech: break; // state is fed by the shell (SetSpeechState), not polled here
            case MainPageId.Home: _home?.RefreshKeyStatus(); break;
        }
    }

    private void SyncSidebar()
    {
        foreach (var button in SidebarItems.Children.OfType<Button>())
        {
            // Tags are parsed case-insensitively; a missing, non-string or unknown tag leaves the
            // button inactive.
            var tagActive = Enum.TryParse<MainPageId>(button.Tag as string, true, out var id) && id == _current;
            SidebarState.SetIsActive(button, tagActive);
        }
    }

    private void Nav_Click(object sender, RoutedEventArgs e)
    {
        // Only buttons whose Tag is a string can navigate.
        if (sender is not Button { Tag: string tag })
        {
            return;
        }
        if (!Enum.TryParse<MainPageId>(tag, ignoreCase: true, out var page))
        {
            return;
        }
        ShowPage(page);
    }

    private void CaptureToggle_Changed(object sender, RoutedEventArgs e)
    {
        if (!_ready || _suppressCaptureToggle)
        {
            return;
        }
        // An indeterminate (null) IsChecked is ignored.
        if (CaptureToggle.IsChecked is { } enabled)
        {
            // The label is updated here too, because ApplyCaptureState runs only for changes made
            // in code.
            CaptureToggle.Content = enabled ? "取词已开启" : "取词已暂停";
            _setCaptureEnabled(enabled);
        }
    }

    /// <summary>The tray menu can toggle capture while this window is already built; bring the shell
    /// switch back to the single app-level source of truth every time it is shown.</summary>
    public void RefreshCaptureState()
    {
        var enabled = _isCaptureEnabled();
        // A null IsChecked counts as off. If the toggle already matches, nothing is rewritten.
        if (enabled == (CaptureToggle.IsChecked ?? false))
        {
            return;
        }
        ApplyCaptureState();
    }

    private void ApplyCaptureState()
    {
        var enabled = _isCaptureEnabled();
        // The finally block clears the flag even if setting the toggle throws, so later user
        // clicks are not silently ignored.
        _suppressCaptureToggle = true;
        try
        {
            CaptureToggle.IsChecked = enabled;
            CaptureToggle.Content = enabled ? "取词已开启" : "取词已暂停";
        }
        finally
        {
            _suppressCaptureToggle = false;
        }
    }

}
