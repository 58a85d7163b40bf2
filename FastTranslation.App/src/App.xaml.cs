/*
 * Runs the tray-resident translation app: it keeps a single instance alive, loads settings and
 * wires the account, gateway and own-key translation providers, global selection capture, hotkeys,
 * the tray icon and the image and speech coordinators, then routes results to the toolbar, result
 * card and other windows. OnStartup builds everything once and then either restores the saved
 * account or, under FT_UITEST, poses a screen for inspection. Until the startup restore resolves,
 * hotkey, tray and page requests are ignored or deferred; afterwards ApplyLoginGate swaps between
 * the auth window and the main window on every account change. Gateway calls return null when the
 * gateway is not to be used, failures mark it down, and a background probe marks it usable again.
 * Speech sessions are tracked by a generation counter plus reference checks, so callbacks from a
 * replaced session do nothing, and each teardown is chained into _speechEnding so the next start
 * waits for it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using FastTranslation.App;
using Microsoft.Win32;
using FastTranslation.Core;
using FastTranslation.Core.Account;
using FastTranslation.App.Pages;
using FastTranslation.App.Speech;
using FastTranslation.Core.Audio;
using FastTranslation.Core.Documents;
using FastTranslation.Core.Lexicon;
using FastTranslation.Core.Notes;
using FastTranslation.Core.Speech;
using FastTranslation.Platform.Windows;
using FastTranslation.Providers.QwenMt;

namespace FastTranslation.App;

public partial class App : Application, IResultPresenter
{
    /// <summary>
    /// Named mutex whose creator keeps running; a later launch sees isFirst false, signals the
    /// running copy and shuts down.
    /// </summary>
    private const string SingleInstanceMutexName = "FastTranslation.SingleInstance";
    /// <summary>
    /// Auto-reset event that a second launch sets to ask the first instance to bring its main
    /// window forward.
    /// </summary>
    private const string ActivateEventName = @"Local/FastTranslation.Activate";
    private Mutex? _mutex;
    private MainWindow? _mainWindow;
    private AuthWindow? _authWindow;
    /// <summary>
    /// Set first thing in ExitApp; it ends the activation listener loop, lets the main window
    /// really close instead of hiding, and makes late dispatcher callbacks return early.
    /// </summary>
    private bool _reallyExiting;
    /// <summary>
    /// True only while StartInitialAuthFlowAsync restores the saved session, so OnAccountChanged
    /// skips the login gate and that flow's finally block decides which window to show.
    /// </summary>
    private bool _startupRestoring;
    /// <summary>
    /// Becomes true when the startup restore finishes or a UI-test mode starts; before that hotkeys
    /// and screenshot requests are dropped and window requests are remembered in
    /// _activateAfterRestore.
    /// </summary>
    private bool _startupResolved;
    /// <summary>
    /// Whether EnterSignedInWindow has already run for the current sign-in; ApplyLoginGate then
    /// only unlocks the main window instead of rebuilding its state, and clears this on sign-out.
    /// </summary>
    private bool _hasEnteredSignedInWindow;
    /// <summary>
    /// Remembers a show-window or page request that arrived before startup resolved, so
    /// EnterSignedInWindow activates the main window once the restore succeeds.
    /// </summary>
    private bool _activateAfterRestore;
    private TrayIconService? _tray;
    private HotkeyService? _hotkey;
    private HotkeyService? _imageHotkey;
    private HotkeyService? _speechHotkey;
    private SpeechTranslationCoordinator? _speechCoordinator;
    private GatewaySpeechTransport? _speechTransport;
    private SpeechTranscriptService? _speechSubtitles;
    private WasapiLoopbackCapture? _speechCapture;
    private AudioResampler? _speechResampler;
    private SpeechWindow? _speechWindow;
    /// <summary>
    /// Set only when HideSpeechWindowForCapture actually hid a visible speech window, so
    /// RestoreSpeechWindowAfterCapture reshows it just in that case.
    /// </summary>
    private bool _speechHiddenForCapture;
    private WindowsSelectionCapture? _capture;
    private SelectionCoordinator? _coordinator;
    private SelectionToolbar? _toolbar;
    private ResultCardWindow? _card;
    private ImageResultWindow? _imageWindow;
    private ImageTranslationCoordinator? _imageCoordinator;
    private IImageTranslationProvider? _imageProvider;
    private IImageOcrProvider? _ocrProvider;
    private WriteBackService? _writeBack;
    private TranslationService? _translation;
    private SettingsService _settingsService = new();
    private AppSettings _settings = new();
    private bool _appearanceApplied;
    private bool _systemEventsSubscribed;
    private bool _settingsLoaded;
    /// <summary>
    /// Rate-limits the "no selected text" toast; ShowCaptureEmptyHint asks it before showing
    /// anything.
    /// </summary>
    private readonly CaptureEmptyHintThrottle _captureEmptyHint = new();
    private readonly DpapiSecretStore _secrets = new();
    private UpdateCoordinator? _updates;
    /// <summary>
    /// Shared by the tray toggle and the main-window toggle; while false the selection toolbar and
    /// the translate hotkey do nothing and the clipboard fallback is reported as off to the
    /// capture.
    /// </summary>
    private bool _captureEnabled = true;

    private AccountCoordinator? _account;
    private HttpClient? _accountHttp;
    private AccountApiClient? _accountClient;
    private NotesApiClient? _notesClient;
    private HttpClient? _gatewayHttp;
    /// <summary>
    /// Shared gateway usability state: the gateway delegates skip while it is not usable,
    /// NoteGatewayFailure marks it down, and RunGatewayProbeLoopAsync marks it back after a
    /// successful probe.
    /// </summary>
    private readonly GatewayHealth _gatewayHealth = new();
    /// <summary>
    /// Cancelled in ExitApp to stop the probe loop's delay and end the loop.
    /// </summary>
    private readonly CancellationTokenSource _gatewayProbeCts = new();
    private DocumentTranslationCoordinator? _documents;
    private GatewayTranslationProvider? _documentProvider;
    /// <summary>
    /// The selection that produced the card currently shown; Save and write-back use it, and
    /// OnSaveRequested compares references to tell whether the card changed meanwhile.
    /// </summary>
    private CapturedSelection _lastSelection = CapturedSelection.Empty(default);
    /// <summary>
    /// Result currently on the card, or null while a translation is loading; copy, save and
    /// write-back act only when it Succeeded.
    /// </summary>
    private TranslationResult? _lastResult;
    /// <summary>
    /// Non-null while StartSpeechSessionAsync runs; EndSpeechSession cancels it, and
    /// RunSpeechTranslation and RequestSpeechSession treat it as a session already being prepared.
    /// </summary>
    private CancellationTokenSource? _speechStarting;
    /// <summary>
    /// Tail of the cleanup chain for ended sessions; a new start awaits it so the old capture and
    /// coordinator are stopped and disposed first.
    /// </summary>
    private Task _speechEnding = Task.CompletedTask;
    /// <summary>
    /// Connect task of the running coordinator, handed to StopThenDisposeAsync so stopping waits
    /// for an in-flight connect to finish or cancel.
    /// </summary>
    private Task? _speechConnecting;
    /// <summary>
    /// Incremented on every speech start and every end; async work captures its value and, on
    /// mismatch, knows a newer start or end superseded it.
    /// </summary>
    private long _speechGeneration;
    /// <summary>
    /// 0 or 1 flag flipped with Interlocked so overlapping device-invalidated events start only one
    /// capture restart.
    /// </summary>
    private int _speechCaptureRestarting;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // With initiallyOwned set, isFirst tells whether this process created the mutex; false
        // means another instance already holds it.
        _mutex = new Mutex(initiallyOwned: true, SingleInstanceMutexName, out var isFirst);
        if (!isFirst)
        {
            try
            {
                // Wakes the running instance; failure to open or set the event is ignored and this
                // process shuts down regardless.
                using var existing = EventWaitHandle.OpenExisting(ActivateEventName);
                existing.Set();
            }
            catch { }

            Shutdown();
            return;
        }

        // Created only by the first instance, after the mutex check, so exactly the process that
        // keeps running listens for activation.
        var activateEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ActivateEventName);
        var activateThread = new Thread(() =>
        {
            // Waits in 500 ms slices instead of blocking forever so this background thread notices
            // _reallyExiting; each signal posts ShowMainWindow to the UI thread, which applies the
            // login and startup gates.
            while (!_reallyExiting)
            {
                if (activateEvent.WaitOne(TimeSpan.FromMilliseconds(500)))
                    Dispatcher.BeginInvoke(ShowMainWindow);
            }
        })
        { IsBackground = true, Name = "FT.ActivateListener" };
        activateThread.Start();

        // Marks every unhandled UI-thread exception handled so the tray app keeps running; under
        // FT_UITEST the exception is first appended to the temp log.
        DispatcherUnhandledException += (_, args) =>
        {
            if (Environment.GetEnvironmentVariable("FT_UITEST") != null)
            {
                try { File.AppendAllText(Path.GetTempPath() + "ft-uitest-errors.log",
                    $"{DateTime.Now:HH:mm:ss.fff} {args.Exception}\n"); }
                catch { }
            }
            args.Handled = true;
        };

        // Settings are loaded before anything reads them; _settingsLoaded lets OnExit save only
        // when this load actually happened.
        _settings = _settingsService.Load();
        _settingsLoaded = true;
        // Render mode is process-wide, so it is chosen before the first window is created.
        System.Windows.Media.RenderOptions.ProcessRenderMode = _settings.SoftwareRendering
            ? System.Windows.Interop.RenderMode.SoftwareOnly
            : System.Windows.Interop.RenderMode.Default;
        ApplyAppearance(_settings.Theme, _settings.Accent);
        // Unsubscribed in OnExit, guarded by _systemEventsSubscribed so a shutdown before this
        // point does not try to remove it.
        SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
        _systemEventsSubscribed = true;
        // A blank AccountBaseUrl falls back to the built-in service address; GatewayBaseUrl
        // applies the same default so account and gateway stay on one host.
        var accountBase = string.IsNullOrWhiteSpace(_settings.AccountBaseUrl)
            ? "https://service.example"
            : _settings.AccountBaseUrl;
        var accountTimeout = TimeSpan.FromSeconds(20);
        // Loopback account hosts get the plain sockets client with the proxy off; any other host
        // goes through WindowsAccountHttpHandler. Both use a 20-second overall timeout.
        _accountHttp = IsLocalAddress(accountBase)
            ? CreateApiHttpClient(accountTimeout, accountBase)
            : new HttpClient(new WindowsAccountHttpHandler()) { Timeout = accountTimeout };
        _accountClient = new AccountApiClient(_accountHttp, accountBase, Trace);
        // The notes client gets its own HttpClient built from the same base address and timeout.
        _notesClient = new NotesApiClient(CreateApiHttpClient(TimeSpan.FromSeconds(20), accountBase), accountBase);
        _account = new AccountCoordinator(_accountClient, _secrets, notesClient: _notesClient);
        // Changed can be raised off the UI thread; OnAccountChanged re-posts itself to the
        // dispatcher before touching windows.
        _account.Changed += OnAccountChanged;

        // OverrideBaseUrl replaces the own-key provider's default address only when set; a fresh
        // QwenMtOptions supplies the default otherwise.
        var providerOptions = new QwenMtOptions
        {
            // The gateway carries signed-in traffic; a self-configured address only applies while signed out.
            BaseUrl = string.IsNullOrWhiteSpace(_settings.OverrideBaseUrl)
                ? new QwenMtOptions().BaseUrl
                : _settings.OverrideBaseUrl
        };
        // The own-key provider reads the stored key through a lambda on each use, so a key saved
        // in settings takes effect without rebuilding the provider.
        var provider = new QwenMtProvider(() => _secrets.LoadSecret("qwenmt-api-key"), providerOptions);
        // One 45-second client shared by all gateway translate, image, OCR and speech calls;
        // ExitApp disposes it and sets the field to null, which the gateway delegates check.
        _gatewayHttp = CreateApiHttpClient(TimeSpan.FromSeconds(45), GatewayBaseUrl());
        // Pairs the gateway delegate, which yields null whenever the gateway is not to be used,
        // with the own-key provider.
        var gateway = new GatewayTranslationProvider(
            (request, ct) => GatewayTranslateAsync(request, ct), provider);
        // TryLoad returns null when the dictionary file is absent; translation still works, and
        // single words then go to online translation, as the trace says.
        ILexicon? lexicon = EcdictLexicon.TryLoad(
            Path.Combine(AppContext.BaseDirectory, "dictionary", "ecdict.ftd"));
        if (lexicon is null)
            Trace("dictionary: ecdict.ftd not found, word lookup falls back to online translation");
        // The sign-in check is a lambda so TranslationService reads the live account state on each
        // call rather than a startup snapshot.
        _translation = new TranslationService(gateway, lexicon, () => _account is { IsSignedIn: true });
        // A second gateway-backed provider, separate from _translation, used for document segments
        // and speech batches; ExitApp clears it.
        _documentProvider = new GatewayTranslationProvider(
            (request, ct) => GatewayTranslateAsync(request, ct), provider);
        // The factory builds DocxDocumentTranslator for Docx and a TextDocumentTranslator for any
        // other format; UI callbacks use null-conditionals so they do nothing until the main
        // window exists.
        _documents = new DocumentTranslationCoordinator(
            format => format == DocumentFormat.Docx
                ? new DocxDocumentTranslator()
                : new TextDocumentTranslator(format),
            TranslateDocumentSegmentsAsync,
            () => null,
            result => _mainWindow?.PresentDocument(result),
            message => _mainWindow?.ReportDocumentError(message),
            (fraction, done, total) => _mainWindow?.ReportDocumentProgress(fraction, done, total),
            logPath: null,
            trace: Trace);
        _toolbar = new SelectionToolbar();
        _toolbar.CopyClicked += captured => OnToolbarCopy(captured);
        _toolbar.TranslateClicked += captured => OnToolbarTranslate(captured);
        _toolbar.ScreenshotClicked += RunScreenshotTranslation;
        _toolbar.SpeechClicked += RunSpeechTranslation;
        // Toolbar Save stores the raw selection as a note with an empty translation and auto
        // languages.
        _toolbar.SaveClicked += captured => _ = SaveSpeechSelectionAsync(captured.Text);
        _card = new ResultCardWindow();
        _card.CopyRequested += OnCopyRequested;
        _card.ReplaceRequested += OnReplaceRequested;
        _card.InsertRequested += OnInsertRequested;
        _card.SaveRequested += OnSaveRequested;

        // The capture reads settings and the capture toggle through lambdas on each event,
        // compares excluded process names case-insensitively, and treats the speech window as our
        // own; the hwnd != 0 guard keeps a missing speech window, whose handle is 0, from
        // matching.
        _capture = new WindowsSelectionCapture(
            Dispatcher,
            clipboardFallbackEnabled: () => _settings.ClipboardFallbackEnabled && _captureEnabled,
            diagnostics: _ => { },
            isExcludedProcess: processName => _settings.ExcludedProcesses.Any(
                name => string.Equals(name, processName, StringComparison.OrdinalIgnoreCase)),
            foregroundIsOurOwnWindow: hwnd => hwnd != 0 && hwnd == SpeechWindowHandle());
        // Write-back reuses the capture's reader to reach the source control.
        _writeBack = new WriteBackService(_capture.Reader);
        // SelectionCoordinator gets this App as its IResultPresenter, so it drives ShowLoading,
        // ShowCard, ShowTransientError and HideCard at the end of this class.
        _coordinator = new SelectionCoordinator(
            _capture,
            this,
            _translation,
            () => _settings,
            Trace,
            ShowCaptureEmptyHint);
        _capture.SelectionToolbarRequested += captured =>
        {
            // The toolbar appears only while capture is enabled and the user is signed in; the
            // card is hidden first so the two overlays do not both show.
            if (!_captureEnabled || _account is not { IsSignedIn: true })
                return;

            _card?.Hide();
            _toolbar?.ShowAt(captured);
        };
        // Any mouse press outside the toolbar and card dismisses both, via OnRawMouseDown.
        _capture.RawMouseDown += OnRawMouseDown;
        // Start throwing InvalidOperationException is taken as a hook failure; the app keeps
        // running without word capture and the tray shows a balloon below.
        var hookInstalled = true;
        try
        {
            _capture.Start();
            WindowsSelectionCapture.Diag("hook started");
        }
        catch (InvalidOperationException)
        {
            hookInstalled = false;
        }

        _hotkey = new HotkeyService();
        _hotkey.Pressed += OnHotkey;
        // When the configured hotkey cannot be registered, Ctrl+Alt+T is written into the settings
        // and registered instead; OnExit later saves that value.
        if (!_hotkey.Register(_settings.Hotkey))
        {
            _settings.Hotkey = "Ctrl+Alt+T";
            _hotkey.Register(_settings.Hotkey);
        }

        _tray = new TrayIconService(LoadIconBytes());
        _tray.SettingsRequested += ShowSettings;
        // Mirrors the main-window toggle: records the state, hides open overlays when turned off,
        // and updates the tooltip and the main window's switch.
        _tray.CaptureToggled += enabled =>
        {
            _captureEnabled = enabled;
            if (!enabled)
            {
                _toolbar?.Hide();
                _card?.Hide();
            }
            _tray.SetTooltip(enabled ? "Fast Translation — 取词已开启" : "Fast Translation — 已暂停");
            _mainWindow?.RefreshCaptureState();
        };
        _tray.MainWindowRequested += ShowMainWindow;
        _tray.UpdateRequested += () => _updates?.CheckAsync(userInitiated: true);
        _tray.AccountRequested += ShowAccount;
        _tray.NotesRequested += ShowNotes;
        _tray.ExitRequested += ExitApp;
        _tray.Show("Fast Translation — 取词已开启");
        if (!hookInstalled)
            _tray.ShowBalloon("Fast Translation", "全局鼠标钩子安装失败，取词不可用。");

        // Image translation and OCR each pair a gateway delegate with a direct client that uses
        // the stored own key.
        var imageTranslator = new QwenMtImageTranslator(() => _secrets.LoadSecret("qwenmt-api-key"));
        _imageProvider = new GatewayImageTranslationProvider(GatewayTranslateImageAsync, imageTranslator);
        var ocrClient = new QwenOcrClient(() => _secrets.LoadSecret("qwenmt-api-key"));
        _ocrProvider = new GatewayOcrProvider(GatewayRecognizeImageAsync, ocrClient);
        _imageWindow = new ImageResultWindow();
        _imageWindow.SaveRequested += draft => SaveScreenshotText(draft);
        // Coordinator callbacks can arrive on background threads, so each goes through OnUiThread;
        // the last callback reshows a speech window hidden for the capture.
        _imageCoordinator = new ImageTranslationCoordinator(
            _imageProvider,
            _ocrProvider,
            _translation,
            () => _settings,
            result => OnUiThread(() =>
            {
                // A capture that finishes after sign-out is not shown.
                if (_account is not { IsSignedIn: true })
                    return;

                _imageWindow?.ShowResult(
                    result.JpegBytes,
                    CaptureCaption(result),
                    result.SourceText.Length > 0 ? result.SourceText : null,
                    result.JpegBytes is not null,
                    new ImageNoteContext(result.TargetText ?? string.Empty, result.SourceLanguage, result.TargetLanguage, result.Model),
                    result.PicturePending);
            }),
            message => OnUiThread(() =>
            {
                // Errors starting with the network-error prefix get an extra line telling the user
                // to check proxy or network; other messages are shown unchanged.
                var text = message.StartsWith("网络错误:", StringComparison.Ordinal)
                    ? $"网络连接失败，请检查代理或网络后重试。{Environment.NewLine}{message}"
                    : message;
                _imageWindow?.ShowError(text);
            }),
            () => OnUiThread(() => _imageWindow?.ShowLoading("截图翻译 · 正在翻译")),
            () => OnUiThread(RestoreSpeechWindowAfterCapture));
        _tray.ScreenshotTranslateRequested += RunScreenshotTranslation;
        _tray.SpeechRequested += RunSpeechTranslation;
        _imageHotkey = new HotkeyService();
        _imageHotkey.Pressed += RunScreenshotTranslation;
        // The image and speech hotkeys have no fallback; a registration failure only shows a
        // balloon naming the taken key.
        if (!_imageHotkey.Register(_settings.ImageHotkey))
            _tray.ShowBalloon("Fast Translation", $"截图翻译热键 {_settings.ImageHotkey} 被占用，请到设置里换一个");
        _speechHotkey = new HotkeyService();
        _speechHotkey.Pressed += RunSpeechTranslation;
        if (!_speechHotkey.Register(_settings.SpeechHotkey))
            _tray.ShowBalloon("Fast Translation", $"语音翻译热键 {_settings.SpeechHotkey} 被占用，请到设置里换一个");

        // Probe loop runs on the thread pool for the app's lifetime until _gatewayProbeCts is
        // cancelled in ExitApp.
        _ = Task.Run(RunGatewayProbeLoopAsync);

        // UpdateCoordinator receives callbacks to show a found update, show a notice, and ExitApp.
        _updates = new UpdateCoordinator(
            Dispatcher,
            PresentUpdate,
            ShowNotice,
            ExitApp);
        _updates.Start();

        // Warms the UI Automation selection reader off the UI thread; any failure is ignored.
        _ = Task.Run(() =>
        {
            try
            {
                FastTranslation.Platform.Windows.UiaSelectionReader.Warmup();
            }
            catch { }
        });

        // Warm the popup windows so the first selection appears without a WPF first-use stall.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                _toolbar?.Prewarm();
                _card?.Prewarm();
            }
            catch { }
        }), DispatcherPriority.ApplicationIdle);

        // FT_UITEST picks the startup path: the three auth values show only the auth window, any
        // other value shows the main window, restores the account in the background and arms a
        // pose, and no value runs the normal auth flow.
        var uitest = Environment.GetEnvironmentVariable("FT_UITEST");
        if (uitest == "auth-dialog" || uitest == "auth-register" || uitest == "auth-reset")
        {
            // Startup counts as resolved immediately here because no restore gates these poses.
            _startupResolved = true;
            ShowAuthWindow(uitest switch
            {
                "auth-register" => AuthPanelMode.Register,
                "auth-reset" => AuthPanelMode.Reset,
                _ => AuthPanelMode.Login,
            });
            return;
        }

        if (uitest is not null)
        {
            _startupResolved = true;
            EnsureMainWindow().Show();
            _ = RestoreAccountAsync();
            ApplyUiTestHook(uitest);
        }
        else
        {
            _ = StartInitialAuthFlowAsync();
        }
    }

    /// <summary>
    /// Each recognised FT_UITEST value arms a one-shot DispatcherTimer, stopped on its first tick,
    /// that poses a screen after the window has had time to load, usually 1.8 s; unknown values arm
    /// nothing, and findings go to the temp log.
    /// </summary>
    private void ApplyUiTestHook(string uitest)
    {
        if (uitest == "caret")
        {
            var uiTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1800) };
            uiTimer.Tick += (_, _) =>
            {
                uiTimer.Stop();
                try
                {
                    var box = _mainWindow?.PageHome.InputBox;
                    if (box is null)
                        return;

                    box.Focus();
                    System.Windows.Input.Keyboard.Focus(box);
                    // Logs the caret rectangle at index 0 next to the placeholder hint's screen
                    // position, font size and margin so caret and hint alignment can be compared.
                    var caret = box.GetRectFromCharacterIndex(0);
                    var hint = _mainWindow?.PageHome.FindName("InputHint") as System.Windows.Controls.TextBlock;
                    var hintX = hint is null ? -1 : hint.PointToScreen(new System.Windows.Point(0, 0)).X;
                    var hintY = hint is null ? -1 : hint.PointToScreen(new System.Windows.Point(0, 0)).Y;
                    var boxAbs = box.PointToScreen(new System.Windows.Point(0, 0));
                    File.AppendAllText(Path.GetTempPath() + "ft-uitest-errors.log",
                        $"caret idx0: x={caret.X:F1} y={caret.Y:F1} h={caret.Height:F1} "
                        + $"fontsize={box.FontSize} padding={box.Padding} "
                        + $"| boxAbs={boxAbs.X:F0},{boxAbs.Y:F0} "
                        + $"| hintAbs={hintX:F0},{hintY:F0} hintFs={hint?.FontSize ?? -1} margin={hint?.Margin.ToString() ?? "null"}");
                }
                catch (Exception) { }
            };
            uiTimer.Start();
        }

        if (uitest == "hittest")
        {
            var uiTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1800) };
            uiTimer.Tick += (_, _) =>
            {
                uiTimer.Stop();
                try
                {
                    var combo = _mainWindow?.PageHome.TargetCombo;
                    if (combo is null)
                        return;

                    combo.UpdateLayout();
                    // Hit-tests the combo's centre and walks up to six visual parents, building a
                    // chain that shows which element actually receives the click.
                    var p = new System.Windows.Point(combo.ActualWidth * 0.5, combo.ActualHeight * 0.5);
                    var hit = combo.InputHitTest(p) as System.Windows.Media.Visual;
                    var chain = hit?.ToString() ?? "(null)";
                    for (var depth = 0; hit is not null && depth < 6; depth++)
                    {
                        chain += " <- " + hit.GetType().Name;
                        hit = System.Windows.Media.VisualTreeHelper.GetParent(hit) as System.Windows.Media.Visual;
                    }
                    File.AppendAllText(Path.GetTempPath() + "ft-uitest-errors.log",
                        $"InputHitTest({p}): {chain}\n");
                    // Looks up PART_Toggle in the combo's template and, if its parent is a Grid,
                    // logs every sibling's size and hit-test visibility.
                    var toggle = combo.Template?.FindName("PART_Toggle", combo) as System.Windows.Controls.Primitives.ToggleButton;
                    File.AppendAllText(Path.GetTempPath() + "ft-uitest-errors.log",
                        (toggle is null ? "toggle NOT FOUND in template" : $"toggle size={toggle.ActualWidth}x{toggle.ActualHeight} visible={toggle.IsVisible} hittest={toggle.IsHitTestVisible}") + "\n");
                    if (toggle?.Parent is System.Windows.Controls.Grid g)
                    {
                        // dynamic allows ActualWidth, ActualHeight and IsHitTestVisible to be read
                        // late-bound from each child whatever its type.
                        foreach (dynamic child in g.Children)
                        {
                            File.AppendAllText(Path.GetTempPath() + "ft-uitest-errors.log",
                                $"  gridchild {child.GetType().Name}: {child.ActualWidth}x{child.ActualHeight} hit={child.IsHitTestVisible}\n");
                        }
                    }
                }
                catch (Exception) { }
            };
            uiTimer.Start();
        }

        if (uitest == "dropdown")
        {
            var uiTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1800) };
            uiTimer.Tick += (_, _) =>
            {
                uiTimer.Stop();
                try
                {
                    var window = _mainWindow;
                    if (window is null)
                        return;

                    window.PageHome.TargetCombo.IsDropDownOpen = true;
                }
                catch (Exception) { }
            };
            uiTimer.Start();
        }

        if (uitest == "overlays")
        {
            var uiTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1800) };
            uiTimer.Tick += (_, _) =>
            {
                uiTimer.Stop();
                try
                {
                    // Raise the overlays directly so the styling can be checked.
                    _toolbar?.ShowAt(CapturedSelection.Empty(new ScreenPoint(200, 180)));
                    ShowCard(new TranslationResult(
                        "the quick brown fox jumps over the lazy dog and keeps running",
                        "那只敏捷的棕色狐狸跳过了那只懒惰的狗，然后继续在草地上奔跑。",
                        "auto", "Chinese", "qwen-mt-flash", 531, false), CapturedSelection.Empty(new ScreenPoint(200, 260)));
                }
                catch (Exception) { }
            };
            uiTimer.Start();
        }

        if (uitest == "overlays-fallback")
        {
            // A translation after the monthly grant is used carries a notice; this is the
            // result card that notice hangs off.
            var uiTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1800) };
            uiTimer.Tick += (_, _) =>
            {
                uiTimer.Stop();
                try
                {
                    ShowCard(new TranslationResult(
                        "the quick brown fox jumps over the lazy dog",
                        "那只敏捷的棕色狐狸跳过了那只懒惰的狗。",
                        "auto", "Chinese", "qwen-mt-flash", 486, false)
                    {
                        Usage = new TokenUsage(InputTokens: 56, OutputTokens: 9),
                        Notice = "本月额度已用完，这次用了你自己的 Key",
                    }, CapturedSelection.Empty(new ScreenPoint(200, 260)));
                }
                catch (Exception) { }
            };
            uiTimer.Start();
        }

        if (uitest == "notice-confirm")
        {
            var uiTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1800) };
            uiTimer.Tick += (_, _) =>
            {
                uiTimer.Stop();
                // NoticeWindow.Confirm returns bool, hence the Func<bool> cast for BeginInvoke;
                // the answer is discarded.
                _ = Dispatcher.BeginInvoke((Func<bool>)(() => NoticeWindow.Confirm(
                    _mainWindow, "确认操作",
                    "这是一个带「取消」与「继续」的提示窗口，只用来核对按钮形态与归属窗口。")));
            };
            uiTimer.Start();
        }

        if (uitest == "notice-settings")
        {
            // The longer 2.6 s delay lets the settings page, opened by the BeginInvoke below,
            // render before the notice appears over it.
            var uiTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(2600) };
            uiTimer.Tick += (_, _) =>
            {
                uiTimer.Stop();
                var upToDate = FastTranslation.Core.UpdateCheckNotice.UpToDate(
                    new ReleaseVersion(1, 2, 0, 0));
                _ = Dispatcher.BeginInvoke(new Action(() =>
                {
                    try { ShowNotice(upToDate); }
                    catch (Exception ex) { Trace($"notice show: {ex}"); }
                }));
            };
            uiTimer.Start();
            _ = Dispatcher.BeginInvoke(new Action(ShowSettings));
        }

        if (uitest == "notice" || uitest == "notice-link")
        {
            var uiTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1800) };
            uiTimer.Tick += (_, _) =>
            {
                uiTimer.Stop();
                try
                {
                    var notice = uitest == "notice"
                        ? FastTranslation.Core.UpdateCheckNotice.UpToDate(new ReleaseVersion(1, 2, 0, 0))
                        : FastTranslation.Core.UpdateCheckNotice.Failed(UpdateChannel.ReleasesPageUrl);
                    _ = Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try { ShowNotice(notice); }
                        catch (Exception ex) { Trace($"notice show: {ex}"); }
                    }));
                }
                catch (Exception ex)
                {
                    Trace($"notice branch: {ex}");
                }
            };
            uiTimer.Start();
        }

        if (uitest == "live-dark")
        {
            // Switches to the dark theme while running, which goes through RunThemeTransition
            // because appearance was already applied at startup.
            var switchTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(2600) };
            switchTimer.Tick += (_, _) =>
            {
                switchTimer.Stop();
                ApplyAppearance("dark", "electro");
            };
            switchTimer.Start();
        }

        if (uitest == "wordcard")
        {
            var uiTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1500) };
            uiTimer.Tick += async (_, _) =>
            {
                uiTimer.Stop();
                try
                {
                    var translation = _translation;
                    if (translation is null) return;
                    var captured = CapturedSelection.Empty(FastTranslation.Platform.Windows.WindowsSelectionCapture.CurrentCursorPoint());
                    ShowLoading("charge", captured);
                    // Translates a single word with the live settings and logs whether a
                    // dictionary entry came back, to check the word-card path.
                    var result = await translation.TranslateAsync("charge", _settings, default);
                    Trace($"wordcard: ok={result.Succeeded} model={result.Model} dictionary={result.Dictionary != null}");
                    ShowCard(result, captured);
                }
                catch (Exception ex) { Trace($"wordcard: {ex}"); }
            };
            uiTimer.Start();
        }

        if (uitest == "translate")
        {
            // FT_UITEST_DELAY overrides the 1800 ms wait when it parses to a positive integer:
            // "5000" waits five seconds, while "0" or "abc" keeps 1800.
            var uiTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(int.TryParse(Environment.GetEnvironmentVariable("FT_UITEST_DELAY"), out var d) && d > 0 ? d : 1800) };
            uiTimer.Tick += async (_, _) =>
            {
                uiTimer.Stop();
                // Translate three in a row: the first call pays for the network and TLS handshake,
                // the rest reveal what the user actually feels.
                string[] samples =
                {
                    "The quick brown fox jumps over the lazy dog.",
                    "Translation latency is what this probe measures.",
                    "Warm connections are why the second call is quicker.",
                };

                for (var i = 0; i < samples.Length; i++)
                {
                    var captured = CapturedSelection.Empty(FastTranslation.Platform.Windows.WindowsSelectionCapture.CurrentCursorPoint());
                    var stopwatch = System.Diagnostics.Stopwatch.StartNew();
                    try
                    {
                        var translation = _translation;
                        if (translation is null) return;
                        // t0, t1 and t2 split the time into showing the loading card, the
                        // translate call and, after the stopwatch stops, showing the result card.
                        var t0 = stopwatch.ElapsedMilliseconds;
                        ShowLoading(samples[i], captured);
                        var t1 = stopwatch.ElapsedMilliseconds;
                        var result = await translation.TranslateAsync(samples[i], _settings, default);
                        var t2 = stopwatch.ElapsedMilliseconds;
                        Trace($"translate hook [{i}]: loading={t1 - t0}ms call={t2 - t1}ms provider={result.ElapsedMs}ms ok={result.Succeeded} cache={result.FromCache} err={result.Error?.Code}/{result.Error?.Message}");
                        ShowCard(result, captured);
                        stopwatch.Stop();
                        Trace($"translate hook [{i}]: card={stopwatch.ElapsedMilliseconds - t2}ms total={stopwatch.ElapsedMilliseconds}ms");
                    }
                    catch (Exception ex) { stopwatch.Stop(); Trace($"translate hook [{i}] threw after {stopwatch.ElapsedMilliseconds}ms: {ex}"); }
                }
            };
            uiTimer.Start();
        }

        if (uitest == "nav")
        {
            var navTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(2500) };
            navTimer.Tick += async (_, _) =>
            {
                navTimer.Stop();
                // Two full passes over every page, so the second pass shows what already-loaded
                // content costs when re-selected. FT_UITEST_SIZE resizes the window first.
                var size = Environment.GetEnvironmentVariable("FT_UITEST_SIZE");
                if (!string.IsNullOrEmpty(size))
                {
                    // FT_UITEST_SIZE such as "1280x800" restores the window to 1280 by 800; any
                    // other shape skips the resize, and the ApplicationIdle no-op lets layout
                    // settle first.
                    var parts = size.Split('x');
                    if (parts.Length == 2
                        && double.TryParse(parts[0], out var w)
                        && double.TryParse(parts[1], out var h))
                    {
                        _mainWindow!.WindowState = WindowState.Normal;
                        _mainWindow.Width = w;
                        _mainWindow.Height = h;
                        await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                    }
                }
                var pages = new[]
                {
                    MainPageId.Home, MainPageId.Word, MainPageId.Phrase, MainPageId.Sentence,
                    MainPageId.Review, MainPageId.Document, MainPageId.Speech, MainPageId.Plan,
                    MainPageId.Account, MainPageId.Settings,
                };
                for (var pass = 0; pass < 2; pass++)
                {
                    foreach (var page in pages)
                    {
                        var sw = System.Diagnostics.Stopwatch.StartNew();
                        _mainWindow!.ShowPage(page);
                        var callMs = sw.ElapsedMilliseconds;
                        // Awaiting a no-op at ApplicationIdle returns once the page has been laid
                        // out and rendered, so frame time is the cost after ShowPage returned.
                        await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                        Trace($"nav pass={pass} page={page} call={callMs}ms frame={sw.ElapsedMilliseconds - callMs}ms");
                        await Task.Delay(150);
                    }
                }
            };
            navTimer.Start();
        }

        if (uitest == "image-result")
        {
            var uiTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1800) };
            uiTimer.Tick += (_, _) =>
            {
                uiTimer.Stop();
                try
                {
                    _imageWindow?.ShowResult(
                        BuildSampleCapture(),
                        "截图翻译 · 3 行 · qwen-mt-image",
                        "快速的棕色狐狸跳过了懒狗。\nThe quick brown fox jumps over the lazy dog.\n请把这句话翻译成英文，谢谢。",
                        true,
                        new ImageNoteContext("The quick brown fox jumped over the lazy dog.", "Chinese", "English", "qwen-mt-flash"),
                        false);
                }
                catch (Exception ex) { Trace($"image-result: {ex}"); }
            };
            uiTimer.Start();
        }

        if (uitest == "image-saved")
        {
            var uiTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1800) };
            uiTimer.Tick += (_, _) =>
            {
                uiTimer.Stop();
                try
                {
                    _imageWindow?.ShowResult(
                        BuildSampleCapture(),
                        "截图翻译 · 3 行 · qwen-mt-image",
                        "快速的棕色狐狸跳过了懒狗。\nThe quick brown fox jumps over the lazy dog.\n请把这句话翻译成英文，谢谢。",
                        true,
                        new ImageNoteContext("The quick brown fox jumped over the lazy dog.", "Chinese", "English", "qwen-mt-flash"),
                        false);
                    _imageWindow?.MarkSaved();
                    ToastWindow.ShowNoteSaved(NoteKind.Word);
                }
                catch (Exception ex) { Trace($"image-saved: {ex}"); }
            };
            uiTimer.Start();
        }

        if (uitest == "image-loading")
        {
            var uiTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1800) };
            uiTimer.Tick += (_, _) =>
            {
                uiTimer.Stop();
                try { _imageWindow?.ShowLoading("截图翻译 · 正在翻译"); }
                catch (Exception ex) { Trace($"image-loading: {ex}"); }
            };
            uiTimer.Start();
        }

        if (uitest == "image-partial")
        {
            // Text already on screen while the picture is still rendering is easy to miss.
            var uiTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1800) };
            uiTimer.Tick += (_, _) =>
            {
                uiTimer.Stop();
                try
                {
                    _imageWindow?.ShowResult(
                        null,
                        "截图翻译 · 正在生成译图",
                        "快速的棕色狐狸跳过了懒狗。\nThe quick brown fox jumps over the lazy dog.",
                        false,
                        new ImageNoteContext("The quick brown fox jumped over the lazy dog.", "Chinese", "English", "qwen-mt-flash"),
                        true);
                }
                catch (Exception ex) { Trace($"image-partial: {ex}"); }
            };
            uiTimer.Start();
        }

        if (uitest == "notice-then-result")
        {
            var uiTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1800) };
            uiTimer.Tick += (_, _) =>
            {
                uiTimer.Stop();
                try
                {
                    var origin = CapturedSelection.Empty(FastTranslation.Platform.Windows.WindowsSelectionCapture.CurrentCursorPoint());
                    _card!.ShowNotice("已复制");
                    // Shows a card notice, then 300 ms later a result, to check the result
                    // replaces the notice rather than being lost behind it.
                    var second = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
                    second.Tick += (_, _) =>
                    {
                        second.Stop();
                        ShowCard(new TranslationResult("notice-probe", "result-card-still-visible", "en", "zh", "qwen-mt-flash", 0, true), origin);
                    };
                    second.Start();
                }
                catch (Exception ex) { Trace($"notice-then-result: {ex}"); }
            };
            uiTimer.Start();
        }

        if (uitest is "document" or "document-progress" or "document-done" or "document-failed")
        {
            var uiTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1800) };
            uiTimer.Tick += (_, _) =>
            {
                uiTimer.Stop();
                try
                {
                    ShowDocument();
                    if (uitest == "document")
                        return;
                    _mainWindow?.ReportDocumentProgress(0.35, 42, 120);
                    if (uitest == "document-progress")
                        return;
                    // Only document-failed gets failed segments; document-done presents all 120
                    // segments as translated.
                    var failed = uitest == "document-failed"
                        ? new List<DocumentSegment>
                        {
                            new(17, "/word/document.xml#p18", "这一段里有 ⟦1⟧ 之类的受保护片段，模型没能原样还回来。", null, SegmentStatus.Failed),
                            new(64, "/word/document.xml#p65", "To be translated — the gateway refused this segment three times.", null, SegmentStatus.Failed),
                        }
                        : new List<DocumentSegment>();
                    // Translated is 120 minus the failed count, for example 118 when two segments
                    // failed.
                    _mainWindow?.PresentDocument(new DocumentJobResult(
                        @"C:\Users\Public\Documents\季度报告.en.docx", 120,
                        Translated: 120 - failed.Count, Characters: 8432) { Failed = failed });
                }
                catch (Exception ex) { Trace($"uitest document: {ex}"); }
            };
            uiTimer.Start();
        }

        if (uitest is "speech" or "speech-window" or "speech-window-failed"
            or "speech-window-paused" or "speech-window-untranslated")
        {
            var uiTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1800) };
            uiTimer.Tick += (_, _) =>
            {
                uiTimer.Stop();
                try
                {
                    if (uitest == "speech")
                    {
                        ShowPage(MainPageId.Speech);
                        return;
                    }

                    // Each speech pose starts a session on the floating window, then either ends
                    // it with a failure, shows lines lacking translation, or shows three lines
                    // with usage and optionally pauses.
                    var window = GetOrCreateSpeechWindow();
                    window.BeginSession();
                    if (uitest == "speech-window-failed")
                    {
                        window.EndSession("无法连接语音服务，请稍后再试", 0);
                        return;
                    }

                    if (uitest == "speech-window-untranslated")
                    {
                        window.ShowLine(new SpeechTranscriptLine(1,
                            "Revenue is up twelve percent year over year.",
                            "营收同比增长了百分之十二。", true, DateTimeOffset.Now), true, _settings.SpeechMaxSentences);
                        window.ShowLine(new SpeechTranscriptLine(2,
                            "We're seeing strong demand in the enterprise segment.",
                            "", true, DateTimeOffset.Now), true, _settings.SpeechMaxSentences);
                        window.ShowLine(new SpeechTranscriptLine(3,
                            "Margins held steady through the quarter.",
                            "", false, DateTimeOffset.Now), true, _settings.SpeechMaxSentences);
                        window.SetUsage(240);
                        return;
                    }

                    var show = _settings.SpeechShowSource;
                    var max = _settings.SpeechMaxSentences;
                    window.ShowLine(new SpeechTranscriptLine(1,
                        "And that brings us to the quarterly numbers.",
                        "这就把我们带到了本季度的数字。", true, DateTimeOffset.Now), show, max);
                    window.ShowLine(new SpeechTranscriptLine(2,
                        "Revenue is up twelve percent year over year.",
                        "营收同比增长了百分之十二。", true, DateTimeOffset.Now), show, max);
                    window.ShowLine(new SpeechTranscriptLine(3,
                        "We're seeing strong demand in the enterprise segment.",
                        "企业级市场的需求非常强劲。", false, DateTimeOffset.Now), show, max);
                    window.SetUsage(840);

                    if (uitest == "speech-window-paused")
                        window.PauseSession();
                }
                catch (Exception ex)
                {
                    Trace($"uitest speech: {ex}");
                }
            };
            uiTimer.Start();
        }

        if (uitest == "notes-demo")
        {
            var uiTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1800) };
            uiTimer.Tick += (_, _) =>
            {
                uiTimer.Stop();
                try
                {
                    var note = new Note(
                        Guid.NewGuid(), NoteKind.Word, "charge", "指控", "en", "zh", "ECDICT",
                        "chrome", string.Empty, 1761700000, 1761700000, 0, 0, string.Empty, 0, 0, 0,
                        new DictionaryEntry("charge", "/tʃɑːdʒ/",
                            new DictionarySense[] { new("n.", new[] { "指控", "费用", "冲锋", "电荷" }), new("v.", new[] { "控诉", "收费", "使充电" }) },
                            new[] { "charges", "charged", "charging" },
                            new[] { "高考", "四级", "六级", "考研" }));
                    ShowMainWindow();
                    _mainWindow?.ShowNoteDemo(note);
                }
                catch (Exception ex)
                {
                    Trace($"uitest notes-demo: {ex}");
                }
            };
            uiTimer.Start();
        }

        // A "page-" prefix followed by a MainPageId name, matched case-insensitively, opens that
        // page: "page-review" becomes MainPageId.Review; an unparsable suffix arms nothing.
        if (uitest != null && uitest.StartsWith("page-", StringComparison.OrdinalIgnoreCase)
            && Enum.TryParse(uitest[5..], true, out MainPageId target))
        {
            var uiTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1800) };
            uiTimer.Tick += (_, _) =>
            {
                uiTimer.Stop();
                ShowPage(target);
            };
            uiTimer.Start();
        }

        if (uitest is "toast" or "toast-action")
        {
            var uiTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1800) };
            uiTimer.Tick += (_, _) =>
            {
                uiTimer.Stop();
                try
                {
                    if (uitest == "toast")
                    {
                        ToastWindow.ShowSuccess("注册成功，已自动登录，免费额度立刻可用。");
                        return;
                    }

                    ToastWindow.Show("未登录：翻译、单词本同步与语音翻译都用不了。", "去登录", () => ShowPage(MainPageId.Account));
                }
                catch (Exception ex) { Trace($"uitest toast: {ex}"); }
            };
            uiTimer.Start();
        }
    }

    /// <summary>
    /// Renders a 760 by 300 white panel of sample text off-screen at 96 DPI and returns it as PNG
    /// bytes for the image-window poses; Measure and Arrange are needed because the panel has no
    /// parent to lay it out.
    /// </summary>
    private static byte[] BuildSampleCapture()
    {
        var panel = new System.Windows.Controls.Border
        {
            Width = 760,
            Height = 300,
            Background = System.Windows.Media.Brushes.White,
            Padding = new System.Windows.Thickness(26),
            Child = new System.Windows.Controls.TextBlock
            {
                Text = "快速的棕色狐狸跳过了懒狗。\nThe quick brown fox jumps over the lazy dog.\n请把这句话翻译成英文，谢谢。",
                FontSize = 20,
                LineHeight = 44,
                Foreground = System.Windows.Media.Brushes.Black,
                TextWrapping = TextWrapping.Wrap,
            },
        };
        var render = new System.Windows.Media.Imaging.RenderTargetBitmap(760, 300, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        panel.Measure(new System.Windows.Size(760, 300));
        panel.Arrange(new System.Windows.Rect(0, 0, 760, 300));
        render.Render(panel);
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(render));
        using var stream = new System.IO.MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Runs the action inline when already on the dispatcher thread, otherwise posts it; an
    /// exception from the inline call or the post is logged instead of escaping into the background
    /// caller.
    /// </summary>
    private void OnUiThread(Action action)
    {
        // A callback from a background thread must never throw.
        try
        {
            if (Dispatcher.CheckAccess())
                action();
            else
                Dispatcher.BeginInvoke(action);
        }
        catch (Exception ex)
        {
            Trace($"ui dispatch failed: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Appends a timestamped line to the temp log in every run, not only UI tests; IO failures are
    /// swallowed so logging cannot break a caller.
    /// </summary>
    internal static void Trace(string message)
    {
        try
        {
            File.AppendAllText(Path.Combine(Path.GetTempPath(), "ft-uitest-errors.log"),
                $"{DateTime.Now:HH:mm:ss.fff} {message}{Environment.NewLine}");
        }
        catch { }
    }

    /// <summary>
    /// ContainsPhysical tests the raw physical-pixel point; a press inside either overlay leaves
    /// both visible.
    /// </summary>
    private void OnRawMouseDown(ScreenPoint point)
    {
        if (_toolbar?.ContainsPhysical(point) == true)
            return;
        if (_card?.ContainsPhysical(point) == true)
            return;

        _toolbar?.Hide();
        _card?.Hide();
    }

    /// <summary>
    /// Returns 0 when no speech window exists or its native handle has not been created yet.
    /// </summary>
    private long SpeechWindowHandle()
    {
        var window = _speechWindow;
        return window is null
            ? 0
            : new WindowInteropHelper(window).Handle.ToInt64();
    }

    /// <summary>
    /// Text selected in the subtitles goes straight to the toolbar, skipping the capture pipeline;
    /// any pending hook-driven toolbar request is discarded first so it cannot replace this one.
    /// </summary>
    private void OnSpeechSelectionRequested(string text, ScreenPoint point)
    {
        if (!_captureEnabled || _account is not { IsSignedIn: true })
            return;

        _capture?.DiscardPendingToolbarRequest();
        _card?.Hide();
        // The selection is labelled as a word selection from the speech window's own handle, with
        // no rectangles and the point reported by the window.
        _toolbar?.ShowAt(new CapturedSelection(
            text,
            Array.Empty<ScreenRect>(),
            point,
            CaptureMethod.WordSelection,
            "FastTranslation",
            SpeechWindowHandle()));
    }

    private void OnToolbarCopy(CapturedSelection capture) => _ = RunToolbarActionAsync(capture, copy: true);

    private void OnToolbarTranslate(CapturedSelection capture) => _ = RunToolbarActionAsync(capture, copy: false);

    /// <summary>
    /// Tries three ways to get text: the hover-time snapshot, a fresh read at click time, then the
    /// clipboard fallback; copy puts the text on the clipboard, translate hands it to
    /// SelectionCoordinator or explains why nothing was read.
    /// </summary>
    private async Task RunToolbarActionAsync(CapturedSelection capture, bool copy)
    {
        WindowsSelectionCapture.Diag($"click action copy={copy} capturedLen={capture.Text.Length} hwnd=0x{capture.SourceWindowHandle:X} method={capture.Method}");
        if (string.IsNullOrEmpty(capture.Text))
        {
            // Re-read at click time when the hover-time snapshot came up empty.
            var anchor = capture.Anchor;
            // The fresh read runs on the thread pool, and its result replaces the snapshot only
            // when it found text.
            var fresh = await Task.Run(() => _capture!.ReadSelectionAsync(anchor, CancellationToken.None));
            if (!string.IsNullOrEmpty(fresh.Text))
                capture = fresh;
        }
        // The clipboard route needs the fallback enabled, a known source window and a process not
        // on SelectionCoordinator's risky list.
        if (string.IsNullOrEmpty(capture.Text) && _settings.ClipboardFallbackEnabled
            && capture.SourceWindowHandle != 0 && !SelectionCoordinator.IsClipboardRisky(ProcessNameOf(capture.SourceWindowHandle)))
        {
            // Returns focus to the source window and waits 250 ms before ReadViaClipboardAsync
            // reads from it.
            WindowsSelectionCapture.SwitchSourceToForeground(capture.SourceWindowHandle);
            await Task.Delay(250);
            var viaClipboard = await _capture!.ReadViaClipboardAsync(
                capture.SourceWindowHandle, capture.Anchor, CancellationToken.None);
            if (!string.IsNullOrEmpty(viaClipboard.Text))
                capture = viaClipboard;
        }
        // Copy with still-empty text returns silently; it never shows the empty-capture hint.
        if (copy)
        {
            if (!string.IsNullOrEmpty(capture.Text))
            {
                try
                {
                    // A COMException here means another process holds the clipboard, reported as a
                    // retry toast.
                    ClipboardService.SetText(capture.Text);
                }
                catch (System.Runtime.InteropServices.COMException)
                {
                    ToastWindow.Show("剪贴板被占用，请再试一次");
                }
            }
            return;
        }

        if (string.IsNullOrEmpty(capture.Text))
        {
            // Fallback off gives ClipboardFallbackDisabled; no source window or a risky process
            // gives ClipboardRisky; otherwise ClipboardEmpty. With the fallback on and hwnd 0, the
            // reason is ClipboardRisky.
            var reason = !_settings.ClipboardFallbackEnabled
                ? CaptureEmptyReason.ClipboardFallbackDisabled
                : (capture.SourceWindowHandle == 0 || SelectionCoordinator.IsClipboardRisky(ProcessNameOf(capture.SourceWindowHandle))
                    ? CaptureEmptyReason.ClipboardRisky
                    : CaptureEmptyReason.ClipboardEmpty);
            ShowCaptureEmptyHint(reason);
            return;
        }
        await _coordinator!.TranslateCapturedAsync(capture);

    }

    /// <summary>
    /// Saves subtitle text as a note with no translation; the account reference and session
    /// generation captured before the await drop the outcome if the user signed out or switched
    /// account meanwhile.
    /// </summary>
    private async Task SaveSpeechSelectionAsync(string text)
    {
        var account = _account;
        if (account?.IsSignedIn != true)
            return;
        var generation = account.SessionGeneration;
        try
        {
            var result = await account.SaveNoteAsync(NoteClassifier.Classify(text), text,
                string.Empty, "auto", "auto", string.Empty, "FastTranslation");
            if (!ReferenceEquals(account, _account) || account.SessionGeneration != generation)
                return;
            if (result.Succeeded)
                ToastWindow.ShowNoteSaved(result.Value!.Kind);
            else if (result.Error.Code == AccountErrorCode.DeviceLimit)
                ToastWindow.Show(result.Error.Display, "查看套餐", () => ShowPage(MainPageId.Plan));
            else
                ToastWindow.Show(result.Error.Display);
        }
        catch (Exception ex)
        {
            Trace($"save speech note: {ex}");
            if (ReferenceEquals(account, _account) && account.SessionGeneration == generation)
                ToastWindow.Show("保存没成功，稍后再试一次");
        }
    }

    /// <summary>
    /// The throttle suppresses repeated hints; each reason gets its own message and a button to
    /// settings or to screenshot translation.
    /// </summary>
    private void ShowCaptureEmptyHint(CaptureEmptyReason reason)
    {
        if (!_captureEmptyHint.ShouldShow())
            return;

        switch (reason)
        {
            case CaptureEmptyReason.ClipboardFallbackDisabled:
                ToastWindow.Show("没读到选中的文字。设置里的「取词」剪贴板兜底是关着的，打开后再试。", "打开设置", ShowSettings);
                break;
            case CaptureEmptyReason.ClipboardRisky:
                ToastWindow.Show("没读到选中的文字。这个应用不能自动复制，可以选中后点工具条上的「截图翻译」。", "截图翻译", RunScreenshotTranslation);
                break;
            default:
                ToastWindow.Show("没读到选中的文字。这个应用可能不支持复制，可以选中后点工具条上的「截图翻译」。", "截图翻译", RunScreenshotTranslation);
                break;
        }
    }

    /// <summary>
    /// Returns an empty string for a zero handle, a zero process id, or any failure such as the
    /// process having exited.
    /// </summary>
    private static string ProcessNameOf(long hwnd)
    {
        try
        {
            if (hwnd == 0)
                return string.Empty;
            Win32Process.GetWindowThreadProcessId(new IntPtr(hwnd), out var pid);
            return pid == 0 ? string.Empty : System.Diagnostics.Process.GetProcessById((int)pid).ProcessName;
        }
        catch
        {
            return string.Empty;
        }
    }

    internal static class Win32Process
    {
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);
    }

    /// <summary>
    /// Gates the translate hotkey: capture on and startup resolved, signed in, no screenshot being
    /// picked, a foreground window that exists and belongs to another process.
    /// </summary>
    private void OnHotkey()
    {
        if (!_captureEnabled || !_startupResolved)
            return;

        if (_account is not { IsSignedIn: true })
        {
            // A signed-out press opens the auth window and also shows a toast with a sign-in
            // button.
            ShowAuthWindow();
            ToastWindow.Show("未登录：先登录后再使用。", "去登录", ShowAuthWindow);
            return;
        }

        if (_imageCoordinator?.IsPicking == true)
            return;

        var hwnd = FastTranslation.Platform.Windows.Win32Facade.GetForegroundWindowHandle();
        if (hwnd == 0)
            return;

        Win32Process.GetWindowThreadProcessId(new IntPtr(hwnd), out var sourcePid);
        // A hotkey pressed while one of this app's own windows is in front is ignored.
        if ((int)sourcePid == Environment.ProcessId)
            return;
        var processName = ProcessNameOf(hwnd);
        // A hotkey has no mouse position, so the primary screen's centre serves as the trigger
        // point.
        var triggerPoint = FastTranslation.Platform.Windows.Win32Facade.PrimaryScreenCenter();
        _ = _coordinator!.HandleTriggerAsync(new TriggerEvent(
            TriggerKind.ManualHotkey,
            triggerPoint,
            hwnd,
            processName,
            Environment.TickCount64));
    }

    /// <summary>
    /// Allows one screenshot translation at a time; toolbar, card, image window and speech window
    /// are hidden first so they do not appear in the capture, and RunAsync reports back through the
    /// coordinator's callbacks.
    /// </summary>
    private void RunScreenshotTranslation()
    {
        if (!_startupResolved)
            return;

        if (_account is not { IsSignedIn: true })
        {
            _tray?.ShowBalloon("截图翻译", "先登录账号再翻译");
            ToastWindow.Show("未登录：先登录后再翻译。", "去登录", ShowAuthWindow);
            return;
        }

        FastTranslation.Platform.Windows.WindowsSelectionCapture.Diag(
            "screenshot: requested, coordinator=" + (_imageCoordinator is not null ? "set" : "NULL"));
        var coordinator = _imageCoordinator;
        if (coordinator.IsBusy)
        {
            ToastWindow.Show("上一张截图还在翻译，请稍候。");
            return;
        }

        _toolbar?.Hide();
        _card?.Hide();
        _imageWindow?.Hide();
        HideSpeechWindowForCapture();
        coordinator.RunAsync();
    }


    /// <summary>
    /// Copies the translated text of a successful result; clipboard errors are ignored and the card
    /// hides either way.
    /// </summary>
    private void OnCopyRequested()
    {
        if (_lastResult is { Succeeded: true })
        {
            try { Clipboard.SetText(_lastResult.TranslatedText); } catch { }
        }
        _card?.Hide();
    }

    /// <summary>
    /// Returns null, meaning the gateway is not used, when signed out, the gateway is marked down,
    /// no token is available, or the shared client is gone; otherwise translates through the
    /// gateway and marks it down on gateway errors.
    /// </summary>
    private async Task<TranslationResult?> GatewayTranslateAsync(TranslationRequest request, CancellationToken cancellationToken)
        => await GuardGatewayAsync("translate", async () =>
        {
            // The bundled model is reachable only through the gateway while signed
            // in, so only then is it offered; otherwise the user's own Key drives it.
            if (_account is not { IsSignedIn: true } || !_gatewayHealth.IsUsable)
                return null;

            var token = await _account.GetAccessTokenAsync(cancellationToken);
            if (string.IsNullOrWhiteSpace(token) || _gatewayHttp is null)
                return null;

            var options = new QwenMtOptions
            {
                BaseUrl = GatewayBaseUrl(),
                TimeoutSeconds = 45,
                ExtraHeaders = GatewayHeaders(_account.DeviceFingerprint, request.GatewayOperationId),
            };
            // A provider is built per call over the shared client and disposed by the using; the
            // token lambda returns the token read for this call.
            using var provider = new QwenMtProvider(() => token, options, _gatewayHttp);
            var result = await provider.TranslateAsync(request, cancellationToken);
            NoteGatewayFailure(result.Error);
            return result;
        });

    /// <summary>
    /// Same gate and flow as GatewayTranslateAsync, aimed at the gateway's /v1/image path with a
    /// 60-second timeout and a new request id on every call.
    /// </summary>
    private async Task<ImageTranslationResult?> GatewayTranslateImageAsync(
        ImageTranslationRequest request, CancellationToken cancellationToken)
        => await GuardGatewayAsync("image", async () =>
        {
            if (_account is not { IsSignedIn: true } || !_gatewayHealth.IsUsable)
                return null;

            var token = await _account.GetAccessTokenAsync(cancellationToken);
            if (string.IsNullOrWhiteSpace(token) || _gatewayHttp is null)
                return null;

            var options = new QwenMtImageOptions
            {
                BaseUrl = GatewayBaseUrl() + "/image",
                TimeoutSeconds = 60,
                ExtraHeaders = GatewayHeaders(_account.DeviceFingerprint),
            };
            using var translator = new QwenMtImageTranslator(() => token, options, _gatewayHttp);
            var result = await translator.TranslateImageAsync(request, cancellationToken);
            NoteGatewayFailure(result.Error);
            return result;
        });

    /// <summary>
    /// Same gate and flow again for OCR at /v1/ocr, 60-second timeout.
    /// </summary>
    private async Task<ImageOcrResult?> GatewayRecognizeImageAsync(
        ImageOcrRequest request, CancellationToken cancellationToken)
        => await GuardGatewayAsync("ocr", async () =>
        {
            if (_account is not { IsSignedIn: true } || !_gatewayHealth.IsUsable)
                return null;

            var token = await _account.GetAccessTokenAsync(cancellationToken);
            if (string.IsNullOrWhiteSpace(token) || _gatewayHttp is null)
                return null;

            var options = new QwenOcrOptions
            {
                BaseUrl = GatewayBaseUrl() + "/ocr",
                TimeoutSeconds = 60,
                ExtraHeaders = GatewayHeaders(_account.DeviceFingerprint),
            };
            using var client = new QwenOcrClient(() => token, options, _gatewayHttp);
            var result = await client.RecognizeAsync(request, cancellationToken);
            NoteGatewayFailure(result.Error);
            return result;
        });

    /// <summary>
    /// Translates one document segment from auto-detected source into the page's target language,
    /// turning failures into exceptions the document coordinator can tell apart: quota exhausted,
    /// gateway result unavailable, or a general failure.
    /// </summary>
    private async Task<string> TranslateDocumentSegmentsAsync(
        string text, string targetLanguage, Guid operationId, CancellationToken cancellationToken)
    {
        // The operation id goes into GatewayOperationId so GatewayHeaders sends it as the request
        // id instead of a fresh one.
        var request = new TranslationRequest(text, "auto", LanguageCatalog.ToApiName(targetLanguage), _settings.Model)
        {
            GatewayOperationId = operationId,
        };
        var result = await _documentProvider!.TranslateAsync(request, cancellationToken).ConfigureAwait(false);
        if (result.Succeeded)
            return result.TranslatedText;
        if (result.Error?.Code == TranslationErrorCode.QuotaExhausted)
            throw new QuotaExhaustedException(result.Error.Message);
        if (result.Error?.Code == TranslationErrorCode.GatewayResultUnavailable)
            throw new GatewayResultUnavailableException(result.Error.Message);
        throw new InvalidOperationException(result.Error?.Message ?? "翻译失败");
    }

    /// <summary>
    /// Turns any exception other than cancellation into a logged null, so gateway trouble reads the
    /// same as the gateway being skipped; cancellation is rethrown to the caller.
    /// </summary>
    private async Task<T?> GuardGatewayAsync<T>(string stage, Func<Task<T?>> body) where T : class
    {
        try
        {
            return await body().ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Superseded or torn down: let the existing cancellation handling run.
            throw;
        }
        catch (Exception ex)
        {
            WindowsSelectionCapture.Diag(
                $"gateway {stage} threw {ex.GetType().Name}: {ex.Message}");
            Trace($"gateway {stage} threw {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Builds the image window caption, e.g. an OriginApp of notepad plus a TextError yields the
    /// base caption, then the source app, then the text error, joined with middle dots.
    /// </summary>
    private static string CaptureCaption(ImageCaptureResult result)
    {
        var caption = string.IsNullOrWhiteSpace(result.OriginApp)
            ? "截图翻译"
            : $"截图翻译 · 来自 {result.OriginApp}";

        if (!string.IsNullOrWhiteSpace(result.TextError))
            caption += $" · {result.TextError}";

        return caption;
    }

    /// <summary>
    /// Ignores drafts with no source text; when signed out it shows the error on the image window,
    /// a tray balloon, and the account page, which itself falls back to the auth window.
    /// </summary>
    private void SaveScreenshotText(ImageNoteDraft draft)
    {
        if (draft.SourceText.Length == 0)
            return;
        var account = _account;
        if (account?.IsSignedIn != true)
        {
            _imageWindow?.ShowSaveError("先在账号里登录再保存");
            _tray?.ShowBalloon("Fast Translation", "先在账号里登录，保存的单词才能跨设备同步");
            ShowAccount();
            return;
        }
        _ = SaveScreenshotTextAsync(draft);
    }

    /// <summary>
    /// Saves the screenshot's text and translation as a note tagged with the foreground process at
    /// save time; success marks the image window saved, a device-limit error also opens the account
    /// page.
    /// </summary>
    private async Task SaveScreenshotTextAsync(ImageNoteDraft draft)
    {
        try
        {
            var account = _account;
            if (account?.IsSignedIn != true)
                return;

            var result = await account.SaveNoteAsync(
                NoteClassifier.Classify(draft.SourceText),
                draft.SourceText, draft.TargetText, draft.SourceLang,
                draft.TargetLang, draft.Model, ForegroundInfo.ProcessName());
            if (result.Succeeded)
            {
                _imageWindow?.MarkSaved();
                ToastWindow.ShowNoteSaved(result.Value!.Kind);
            }
            else if (result.Error.Code == AccountErrorCode.DeviceLimit)
            {
                _imageWindow?.ShowSaveError(result.Error.Display);
                _tray?.ShowBalloon("Fast Translation", result.Error.Display);
                ShowAccount();
            }
            else
            {
                var message = result.Error.Code == AccountErrorCode.NotSignedIn
                    ? "先在账号里登录，保存的单词才能跨设备同步"
                    : result.Error.Display;
                _imageWindow?.ShowSaveError(message);
                _tray?.ShowBalloon("Fast Translation", message);
            }
        }
        catch (Exception ex)
        {
            Trace($"save screenshot note: {ex}");
            _imageWindow?.ShowSaveError("保存没成功，稍后再试一次");
            _tray?.ShowBalloon("Fast Translation", "保存没成功，稍后再试一次");
        }
    }

    /// <summary>
    /// Separates a 5-second connect timeout from the overall request timeout and bypasses the
    /// system proxy for loopback hosts.
    /// </summary>
    private static HttpClient CreateApiHttpClient(TimeSpan timeout, string baseUrl)
    {
        return new HttpClient(new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(5),
            UseProxy = !IsLocalAddress(baseUrl),
        })
        {
            Timeout = timeout,
        };
    }

    private static bool IsLocalAddress(string baseUrl)
        => Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri)
           && (uri.IsLoopback || (System.Net.IPAddress.TryParse(uri.Host, out var ip) && System.Net.IPAddress.IsLoopback(ip)));

    private string GatewayBaseUrl()
        => (string.IsNullOrWhiteSpace(_settings.AccountBaseUrl)
               ? "https://service.example"
               : _settings.AccountBaseUrl.TrimEnd('/'))
           + "/v1";

    private static IReadOnlyDictionary<string, string> GatewayHeaders(
        string deviceFingerprint, Guid? operationId = null)
        => new Dictionary<string, string>
        {
            ["X-FT-Device"] = deviceFingerprint,
            ["X-FT-Request-Id"] = (operationId ?? Guid.NewGuid()).ToString("D"),
        };
    /// <summary>
    /// Snapshots the result, selection and session generation before the await; afterwards the
    /// outcome is dropped on an account change, and errors are shown on the card only while it
    /// still shows the same result and selection.
    /// </summary>
    private async void OnSaveRequested()
    {
        var lastResult = _lastResult;
        if (lastResult is not { Succeeded: true })
            return;
        var account = _account;
        if (account?.IsSignedIn != true)
        {
            _card?.ShowNotice("先在账号里登录，保存的单词才能跨设备同步");
            ShowAccount();
            return;
        }
        var source = _lastSelection;
        var generation = account.SessionGeneration;
        // Prefers the text the translation was requested with, and uses the captured selection
        // text when that is blank.
        var requestText = string.IsNullOrWhiteSpace(lastResult.RequestText)
            ? source.Text : lastResult.RequestText;
        // The source process is read before the await, while it is still the one the user was in.
        var sourceProcess = ForegroundInfo.ProcessName();
        try
        {
            var result = await account.SaveNoteAsync(
                NoteClassifier.Classify(requestText), requestText, lastResult.TranslatedText,
                lastResult.SourceLanguage, lastResult.TargetLanguage, lastResult.Model,
                sourceProcess, dictionary: lastResult.Dictionary);
            if (!ReferenceEquals(account, _account) || account.SessionGeneration != generation)
                return;
            var stillVisible = ReferenceEquals(_lastResult, lastResult) && ReferenceEquals(_lastSelection, source);
            if (result.Succeeded)
            {
                // On success the toast is anchored at the card's visible origin and the card
                // hides; when the card moved on, the toast gets no anchor.
                var anchor = stillVisible ? _card?.VisibleResultOrigin : null;
                if (anchor.HasValue)
                    _card?.Hide();
                ToastWindow.ShowNoteSaved(result.Value!.Kind, anchor);
            }
            else if (stillVisible)
            {
                if (result.Error.Code == AccountErrorCode.DeviceLimit)
                {
                    _card?.ShowNotice(result.Error.Display);
                    ShowAccount();
                }
                else
                {
                    _card?.ShowNotice(result.Error.Code == AccountErrorCode.NotSignedIn
                        ? "先在账号里登录，保存的单词才能跨设备同步"
                        : result.Error.Display);
                }
            }
        }
        catch (Exception ex)
        {
            Trace($"save note: {ex}");
            if (ReferenceEquals(account, _account) && account.SessionGeneration == generation
                && ReferenceEquals(_lastResult, lastResult) && ReferenceEquals(_lastSelection, source))
                _card?.ShowNotice("保存没成功，稍后再试一次");
        }
    }

    private async void OnReplaceRequested() => await WriteBackAsync(replace: true);

    private async void OnInsertRequested() => await WriteBackAsync(replace: false);

    /// <summary>
    /// Writes the last translation back into the source control, replacing or inserting; requires a
    /// successful result, non-empty selection text and write-back enabled in settings.
    /// </summary>
    private async Task WriteBackAsync(bool replace)
    {
        try
        {
            if (_lastResult is not { Succeeded: true } || string.IsNullOrEmpty(_lastSelection.Text)
                || !_settings.WriteBackEnabled)
            {
                return;
            }

            // The panel still has input focus; hide it first so the write goes to the source.
            _card?.Hide();
            var outcome = replace
                ? await _writeBack!.ReplaceAsync(_lastSelection, _lastResult.TranslatedText)
                : await _writeBack!.InsertAsync(_lastSelection, _lastResult.TranslatedText);
            // CopiedInstead still lands the text, just on the clipboard.
            if (outcome is not (WriteBackOutcome.Replaced or WriteBackOutcome.Inserted or WriteBackOutcome.CopiedInstead))
            {
                _card?.ShowNotice(replace ? "当前内容不能替换诶，换一个试试" : "当前内容不能插入诶，换一个试试");
            }
        }
        catch (Exception ex)
        {
            Trace($"writeback: {ex}");
            _card?.ShowNotice(replace ? "替换没成功，稍后再试一次" : "插入没成功，稍后再试一次");
        }
    }

    /// <summary>
    /// Resolves theme and accent and does nothing when appearance was already applied with the same
    /// pair; after the first application, a present main window animates the change through
    /// RunThemeTransition.
    /// </summary>
    internal static void ApplyAppearance(string themeSetting, string accent)
    {
        var nextTheme = ThemePalette.Resolve(themeSetting);
        var nextAccent = ThemePalette.ResolveAccent(accent);
        var app = Application.Current as App;
        if (app is not null && app._appearanceApplied
            && nextTheme == ThemePalette.Current && nextAccent == ThemePalette.CurrentAccent)
        {
            return;
        }

        var main = app?._mainWindow;
        if (main is not null && app!._appearanceApplied)
            main.RunThemeTransition(() => ApplyAppearanceState(app, nextTheme, accent));
        else
            ApplyAppearanceState(app, nextTheme, accent);
    }

    /// <summary>
    /// Applies the palette resources, then, when the App instance exists, refreshes every overlay,
    /// the settings page and the title bar of each captioned window.
    /// </summary>
    private static void ApplyAppearanceState(App? app, AppTheme theme, string accent)
    {
        ThemeBridge.Apply(theme, accent);
        if (app is null)
            return;
        app._appearanceApplied = true;
        app._toolbar?.RefreshTheme();
        app._card?.RefreshTheme();
        app._imageWindow?.RefreshTheme();
        app._mainWindow?.RefreshSettingsAppearance();
        foreach (Window window in app.Windows)
        {
            // Child hosts have WindowStyle.None; there is no caption to tint.
            if (window.WindowStyle == WindowStyle.None)
                continue;
            // The dark title bar follows the palette now current; a window that rejects the call
            // is skipped.
            try { WindowChrome.SetDarkTitleBar(window, ThemePalette.Current == AppTheme.Dark); }
            catch { }
        }
    }

    /// <summary>
    /// Reapplies appearance when the system's general, colour or visual-style preferences change;
    /// the event arrives off the UI thread, so the work is posted.
    /// </summary>
    private void OnUserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
    {
        if (_reallyExiting)
            return;

        if (e.Category is UserPreferenceCategory.General
            or UserPreferenceCategory.Color
            or UserPreferenceCategory.VisualStyle)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_reallyExiting) return;
                // The main window supplies the appearance it is currently showing; without one,
                // the saved theme and accent are used.
                var (theme, accent) = _mainWindow is null
                    ? (_settings.Theme, _settings.Accent)
                    : _mainWindow.ActiveAppearanceSettings(_settings);
                ApplyAppearance(theme, accent);
            }));
        }
    }

    /// <summary>
    /// Builds the main window once and caches it; closing it hides it unless the app is exiting, so
    /// it survives until ExitApp.
    /// </summary>
    private MainWindow EnsureMainWindow()
    {
        if (_mainWindow is not null)
            return _mainWindow;

        // The capture toggle callback keeps the tray check mark and tooltip in step with the
        // main-window switch.
        var window = new MainWindow(_translation!, _account, () => _settings,
            _settingsService, _secrets, _hotkey!, _documents!,
            enabled =>
            {
                _captureEnabled = enabled;
                _tray?.SetCaptureChecked(enabled);
                _tray?.SetTooltip(enabled ? "Fast Translation — 取词已开启" : "Fast Translation — 已暂停");
            },
            () => _captureEnabled,
            () => _updates?.CheckAsync(userInitiated: true) ?? Task.CompletedTask);
        window.SettingsRequested += () => ShowPage(MainPageId.Settings);
        window.ScreenshotRequested += RunScreenshotTranslation;
        window.SpeechRequested += RunSpeechTranslation;
        window.Closing += (_, args) =>
        {
            if (_reallyExiting)
                return;
            args.Cancel = true;
            window.Hide();
        };
        _mainWindow = window;
        return window;
    }

    /// <summary>
    /// Outside UI tests, a request before startup resolved is remembered for later, and a
    /// signed-out user gets the auth window instead.
    /// </summary>
    private void ShowMainWindow()
    {
        if (Environment.GetEnvironmentVariable("FT_UITEST") == null)
        {
            if (!_startupResolved)
            {
                _activateAfterRestore = true;
                return;
            }

            if (_account is not { IsSignedIn: true })
            {
                ShowAuthWindow();
                return;
            }
        }

        var window = EnsureMainWindow();
        window.Show();
        if (window.WindowState == WindowState.Minimized)
            window.WindowState = WindowState.Normal;
        window.Activate();
    }

    private void ShowAuthWindow() => ShowAuthWindow(null);

    /// <summary>
    /// Reuses an open auth window, switching its mode when one is given; a new window exits the
    /// whole app when cancelled while still signed out.
    /// </summary>
    private void ShowAuthWindow(AuthPanelMode? requestedMode)
    {
        if (_reallyExiting)
            return;

        if (_authWindow is { } existing)
        {
            if (requestedMode is { } restoredMode)
                existing.SetMode(restoredMode);
            if (!existing.IsVisible)
                existing.Show();
            if (existing.WindowState == WindowState.Minimized)
                existing.WindowState = WindowState.Normal;
            existing.Activate();
            return;
        }

        var window = new AuthWindow(_account!, requestedMode ?? AuthPanelMode.Login);
        window.Cancelled += () =>
        {
            if (ReferenceEquals(_authWindow, window))
                _authWindow = null;
            // Only close the app when the window was shut while signed out.
            if (!_reallyExiting && _account is not { IsSignedIn: true })
                ExitApp();
        };
        _authWindow = window;
        window.Show();
        window.Activate();
    }

    /// <summary>
    /// Unlocks and refreshes the main window, lands on Home, and shows it when activation was asked
    /// for, a tray click was deferred, or the window is hidden.
    /// </summary>
    private void EnterSignedInWindow(bool activate)
    {
        // A tray click that arrived during a local session restore still deserves a window.
        var shouldActivate = activate || _activateAfterRestore;
        _activateAfterRestore = false;
        _hasEnteredSignedInWindow = true;
        var window = EnsureMainWindow();
        window.SetLoginLocked(false);
        var profile = _account?.Session?.Profile;
        window.RefreshAccountStatus(profile?.Email, profile?.PlanDisplay);
        window.RefreshReviewBadgeAsync();
        window.ShowPage(MainPageId.Home);
        if (shouldActivate || !window.IsVisible)
            ShowMainWindow();
    }

    private void ShowNotice(FastTranslation.Core.UpdateCheckNotice notice)
        => NoticeWindow.Show(DialogOwner(), notice.Title, notice.Body, notice.LinkUrl);

    /// <summary>
    /// Picks a dialog owner: the visible active window, else the visible main window, else the
    /// visible auth window, else none.
    /// </summary>
    private Window? DialogOwner()
    {
        var active = Windows.OfType<Window>().FirstOrDefault(w => w.IsVisible && w.IsActive);
        if (active is not null)
            return active;

        if (_mainWindow is { IsVisible: true })
            return _mainWindow;

        return _authWindow is { IsVisible: true } ? _authWindow : null;
    }

    /// <summary>
    /// Refreshes the account line and review badge, then applies the login gate unless the startup
    /// restore is still deciding.
    /// </summary>
    private void OnAccountChanged()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(OnAccountChanged));
            return;
        }
        var profile = _account?.Session?.Profile;
        _mainWindow?.RefreshAccountStatus(profile?.Email, profile?.PlanDisplay);
        _mainWindow?.RefreshReviewBadgeAsync();
        if (_startupRestoring)
            return;
        ApplyLoginGate();
    }

    /// <summary>
    /// While the gateway is marked down, probes it every DownProbeIntervalMs; TryBeginProbe and
    /// EndProbe bracket the probe so two probes never overlap.
    /// </summary>
    private async Task RunGatewayProbeLoopAsync()
    {
        while (!_gatewayProbeCts.IsCancellationRequested)
        {
            // Reachable is re-verified by the translate and image calls already;
            // the probe only has to find an Unreachable gateway coming back.
            if (!_gatewayHealth.IsUsable && _gatewayHealth.TryBeginProbe())
            {
                try
                {
                    _gatewayHealth.MarkProbed(await ProbeGatewayOnceAsync().ConfigureAwait(false));
                }
                finally
                {
                    _gatewayHealth.EndProbe();
                }
            }

            try
            {
                await Task.Delay(TimeSpan.FromMilliseconds(GatewayHealth.DownProbeIntervalMs), _gatewayProbeCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// A TCP connect to the gateway host and port with a 3-second timeout counts as reachable; no
    /// HTTP request is sent, and an unparsable URL counts as unreachable.
    /// </summary>
    private async Task<bool> ProbeGatewayOnceAsync()
    {
        if (!Uri.TryCreate(GatewayBaseUrl(), UriKind.Absolute, out var uri))
            return false;

        try
        {
            using var client = new TcpClient();
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            await client.ConnectAsync(uri.Host, uri.Port, timeout.Token).ConfigureAwait(false);
            Trace($"gateway probe: {uri.Authority} reachable");
            return true;
        }
        catch (Exception ex)
        {
            Trace($"gateway probe: {uri.Authority} unreachable ({ex.GetType().Name})");
            return false;
        }
    }

    /// <summary>
    /// Only GatewayUnavailable and TranslationFailed mark the gateway down; other errors such as
    /// quota leave it usable.
    /// </summary>
    private void NoteGatewayFailure(TranslationError? error)
    {
        if (error?.Code is not (TranslationErrorCode.GatewayUnavailable
            or TranslationErrorCode.TranslationFailed))
        {
            return;
        }

        _gatewayHealth.MarkDown();
        Trace($"gateway marked down: {error.Message}");
    }

    /// <summary>
    /// Restores the saved session, then on the UI thread marks startup resolved and shows the main
    /// window if signed in, or clears the deferred activation and shows the auth window otherwise.
    /// </summary>
    private async Task StartInitialAuthFlowAsync()
    {
        _startupRestoring = true;
        try
        {
            await RestoreAccountCoreAsync();
        }
        finally
        {
            OnUiThread(() =>
            {
                _startupRestoring = false;
                _startupResolved = true;
                if (_reallyExiting)
                    return;
                if (_account is { IsSignedIn: true })
                    EnterSignedInWindow(activate: true);
                else
                {
                    _activateAfterRestore = false;
                    ShowAuthWindow();
                }
            });
        }
    }

    /// <summary>
    /// Restore failures are logged and swallowed, leaving the account signed out.
    /// </summary>
    private async Task RestoreAccountCoreAsync()
    {
        if (_account is null)
            return;
        try
        {
            await _account.TryRestoreAsync(CancellationToken.None);
        }
        catch (Exception ex)
        {
            Trace($"account restore: {ex}");
        }
    }

    /// <summary>
    /// Used on the UI-test path, where no startup flow decides the window after the restore.
    /// </summary>
    private async Task RestoreAccountAsync()
    {
        await RestoreAccountCoreAsync();
        // A fresh session created while _mainWindow is null has no callback to
        // reapply the gate; without this, a signed-in user saw no window at all.
        _ = Dispatcher.BeginInvoke(new Action(ApplyLoginGate));
    }

    /// <summary>
    /// Signed in: closes the auth window and enters or unlocks the main window. Signed out: ends
    /// speech, cancels a document run, hides every overlay and the locked main window, then shows
    /// the auth window.
    /// </summary>
    private void ApplyLoginGate()
    {
        if (Environment.GetEnvironmentVariable("FT_UITEST") != null)
            return;
        if (_reallyExiting)
            return;
        if (_account is { IsSignedIn: true })
        {
            // Just signed in: drop the auth window and bring up the main one.
            if (_authWindow is { } auth)
            {
                _authWindow = null;
                auth.CloseProgrammatically();
            }
            if (!_hasEnteredSignedInWindow)
                EnterSignedInWindow(activate: true);
            else
                _mainWindow?.SetLoginLocked(false);
            return;
        }

        // Signed out (restored session expired, manual sign-out, or device limit).
        // Hide the app shell too; an empty-locked main window would survive behind
        // the auth window and reappear unlocked from the tray.
        _hasEnteredSignedInWindow = false;
        EndSpeechSession();
        _mainWindow?.CancelDocumentRun();
        _toolbar?.Hide();
        _card?.Hide();
        _imageWindow?.Hide();
        _mainWindow?.SetLoginLocked(true);
        _mainWindow?.Hide();
        ShowAuthWindow();
    }

    private void ShowAccount() => ShowPage(MainPageId.Account);

    private void ShowNotes() => ShowPage(MainPageId.Word);

    private void ShowSettings() => ShowPage(MainPageId.Settings);

    private void ShowDocument() => ShowPage(MainPageId.Document);

    /// <summary>
    /// Applies the same startup and sign-in gate as ShowMainWindow, then shows the page; opening
    /// the speech page also refreshes the quota hint.
    /// </summary>
    private void ShowPage(MainPageId page)
    {
        // UITest drives the window hidden and expects screenshots of it; the gate
        // applies to real users reaching it from the tray or a hotkey.
        if (Environment.GetEnvironmentVariable("FT_UITEST") == null)
        {
            if (!_startupResolved)
            {
                _activateAfterRestore = true;
                return;
            }

            if (_account is not { IsSignedIn: true })
            {
                ShowAuthWindow();
                return;
            }
        }

        var window = EnsureMainWindow();
        ShowMainWindow();
        window.ShowPage(page);
        if (page == MainPageId.Speech)
            _ = RefreshSpeechQuotaHintAsync();
    }

    /// <summary>
    /// Shows the update dialog modally; self-install is offered only for an installed copy with a
    /// publisher manifest, and a failed installer launch is logged and reported by balloon.
    /// </summary>
    private void PresentUpdate(UpdateManifest manifest, ReleaseVersion currentVersion)
    {
        var selfInstallable = UpdateCoordinator.IsInstalledCopy()
            && UpdateCoordinator.IsPublisherManifest(manifest);
        var window = new UpdateWindow(manifest, currentVersion, selfInstallable);
        var owner = DialogOwner();
        if (owner is not null)
            window.Owner = owner;
        else
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        if (window.ShowDialog() != true)
            return;

        var downloadedPath = window.DownloadedPath;
        if (string.IsNullOrEmpty(downloadedPath) || _updates is null)
            return;

        if (!_updates.ApplyUpdate(manifest, downloadedPath, out var reason))
        {
            UpdateLog.Write($"apply failed: {reason}");
            _tray?.ShowBalloon("更新失败", "无法启动安装程序，请到下载页手动更新。");
        }
    }

    /// <summary>
    /// The speech hotkey and buttons do different things by state: ignored while picking a
    /// screenshot, a status message while preparing, reshow the window while running or connecting,
    /// resume when paused, start otherwise.
    /// </summary>
    private void RunSpeechTranslation()
    {
        if (_imageCoordinator is { IsPicking: true })
            return;

        if (_speechCoordinator is not null || _speechStarting is not null)
        {
            if (_speechCoordinator is null)
            {
                _mainWindow?.SetSpeechState("正在准备语音会话…");
                return;
            }

            ShowSpeechWindow();
            _mainWindow?.SetSpeechState(_speechCoordinator.State == SpeechCoordinatorState.Running
                ? "语音翻译进行中，字幕在浮窗"
                : "正在连接语音服务…");
            return;
        }

        if (_speechWindow is { IsPaused: true })
        {
            ShowSpeechWindow();
            OnSpeechResumeRequested();
            return;
        }

        RequestSpeechSession(resume: false);
    }

    /// <summary>
    /// Refuses to start before startup resolves, while a session or start is active, or while
    /// picking a screenshot; signed-out users get a balloon, page status and a toast with a sign-in
    /// button.
    /// </summary>
    private void RequestSpeechSession(bool resume)
    {
        if (!_startupResolved || _speechCoordinator is not null
            || _speechStarting is not null || _imageCoordinator?.IsPicking == true)
        {
            return;
        }

        var account = _account;
        if (account is not { IsSignedIn: true })
        {
            _tray?.ShowBalloon("语音翻译", "语音翻译按秒计费，先登录账号再开始");
            _mainWindow?.SetSpeechState("先登录账号再开始", failed: true);
            ToastWindow.Show("未登录：语音翻译按秒计费，先登录后再开始。", "去登录", ShowAuthWindow);
            return;
        }

        _mainWindow?.SetSpeechState(resume ? "正在恢复语音会话…" : "正在准备语音会话…");
        _ = StartSpeechSessionAsync(account, resume);
    }

    /// <summary>
    /// Creates the floating speech window once and wires its buttons; OnSpeechWindowClosed unwires
    /// them and clears the field so the next call builds a new window.
    /// </summary>
    private SpeechWindow GetOrCreateSpeechWindow()
    {
        if (_speechWindow is not null)
            return _speechWindow;

        var window = new SpeechWindow();
        window.StopRequested += OnSpeechStopRequested;
        window.PauseRequested += OnSpeechPauseRequested;
        window.ResumeRequested += OnSpeechResumeRequested;
        window.RestartRequested += OnSpeechRestartRequested;
        window.SelectionRequested += OnSpeechSelectionRequested;
        window.Closed += OnSpeechWindowClosed;
        return _speechWindow = window;
    }

    // After this, a restarted session must build a fresh window: Show() on a
    // closed window throws InvalidOperationException.
    private void OnSpeechWindowClosed(object? sender, EventArgs e)
    {
        if (sender is not SpeechWindow window)
            return;
        window.Closed -= OnSpeechWindowClosed;
        window.StopRequested -= OnSpeechStopRequested;
        window.PauseRequested -= OnSpeechPauseRequested;
        window.ResumeRequested -= OnSpeechResumeRequested;
        window.RestartRequested -= OnSpeechRestartRequested;
        window.SelectionRequested -= OnSpeechSelectionRequested;
        _speechHiddenForCapture = false;
        EndSpeechSession();
        _speechWindow = null;
    }

    /// <summary>
    /// Owns one start attempt: bumps the generation, prepares the window, waits for the previous
    /// session's cleanup, then checks quota and connects. Cancellation by EndSpeechSession ends
    /// quietly; other failures end the session only if nothing newer started or ended.
    /// </summary>
    private async Task StartSpeechSessionAsync(AccountCoordinator account, bool resume)
    {
        using var starting = new CancellationTokenSource();
        _speechStarting = starting;
        var generation = Interlocked.Increment(ref _speechGeneration);
        SpeechWindow? window;
        try
        {
            window = GetOrCreateSpeechWindow();
            window.PrepareSession();
            // WaitAsync lets EndSpeechSession cancel the wait without waiting on the old cleanup
            // itself; ConfigureAwait(true) keeps the rest on the UI thread.
            await _speechEnding.WaitAsync(starting.Token).ConfigureAwait(true);
            await StartSpeechSessionCoreAsync(account, window, resume, generation, starting.Token)
                .ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (starting.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex)
        {
            Trace($"speech start failed: {ex.GetType().Name}: {ex.Message}");
            if (generation == Volatile.Read(ref _speechGeneration))
                EndSpeechSession("语音启动失败，请稍后重试。");
            return;
        }
        finally
        {
            _speechStarting = null;
        }
    }

    /// <summary>
    /// After the usage read, bails out if another start or end happened or the account changed; a
    /// failed read or a refusal from SpeechQuotaGate for 1_500 reports a preparation failure
    /// instead of connecting.
    /// </summary>
    private async Task StartSpeechSessionCoreAsync(
        AccountCoordinator account,
        SpeechWindow window,
        bool resume,
        long generation,
        CancellationToken cancellationToken)
    {
        var usageResult = await account.ReadUsageAsync(cancellationToken)
            .ConfigureAwait(true);
        if (generation != Volatile.Read(ref _speechGeneration))
            return;
        if (!ReferenceEquals(_account, account) || !account.IsSignedIn)
            return;
        if (!usageResult.Succeeded || usageResult.Value is null)
        {
            ReportSpeechPreparationFailure(window, "暂时读不到额度信息，请稍后再试");
            return;
        }

        SetSpeechQuotaHint(usageResult.Value);
        var refusal = SpeechQuotaGate.Refusal(usageResult.Value, 1_500);
        if (refusal is not null)
        {
            ReportSpeechPreparationFailure(window, refusal);
            return;
        }

        await ConnectSpeechSessionAsync(account, window, resume, cancellationToken)
            .ConfigureAwait(true);
    }

    private void ReportSpeechPreparationFailure(SpeechWindow window, string message)
    {
        window.ReportPreparationFailure(message);
        _tray?.ShowBalloon("语音翻译", message);
        _mainWindow?.SetSpeechState(message, failed: true);
    }

    /// <summary>
    /// Builds the transport, subtitle service and coordinator, publishes them in the session
    /// fields, and connects; once running, the window begins or resumes and system audio capture
    /// starts.
    /// </summary>
    private async Task ConnectSpeechSessionAsync(
        AccountCoordinator account,
        SpeechWindow window,
        bool resume,
        CancellationToken cancellationToken)
    {
        var fingerprint = account.DeviceFingerprint;
        // The token getter returns null once the account is signed out, so the transport cannot
        // reuse a token from an ended session.
        var transport = new GatewaySpeechTransport(async () =>
            account is { IsSignedIn: true }
                ? await account.GetAccessTokenAsync(cancellationToken).ConfigureAwait(false)
                : null,
            new Uri(GatewayBaseUrl()),
            fingerprint,
            _gatewayHttp);
        var options = new SpeechSessionOptions(
            AudioResampler.OutputRate,
            _settings.SpeechMaxSentences,
            DebounceMs: 500,
            MaxConcurrency: 2,
            QueueCapacity: 8);
        var subtitles = new SpeechTranscriptService(TranslateSpeechBatchAsync, options);
        var coordinator = new SpeechTranslationCoordinator(transport, subtitles);
        _speechTransport = transport;
        _speechSubtitles = subtitles;
        _speechCoordinator = coordinator;

        // Every coordinator event is posted to the dispatcher and ignored when the coordinator is
        // no longer the current one, so events from a replaced session change nothing.
        coordinator.TranscriptUpdated += line => Dispatcher.BeginInvoke(
            DispatcherPriority.Background,
            new Action(() =>
            {
                if (!ReferenceEquals(_speechCoordinator, coordinator))
                    return;
                _speechWindow?.ShowLine(
                    line,
                    _settings.SpeechShowSource,
                    _settings.SpeechMaxSentences);
            }));
        coordinator.Failed += message => Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!ReferenceEquals(_speechCoordinator, coordinator))
                return;
            EndSpeechSession(message);
        }));
        coordinator.UsageObserved += seconds => Dispatcher.BeginInvoke(
            DispatcherPriority.Background,
            new Action(() =>
            {
                if (!ReferenceEquals(_speechCoordinator, coordinator))
                    return;
                // Usage shown is seconds raised to MinBilledSeconds then multiplied by
                // CharsPerSecond, truncated to a whole number.
                _speechWindow?.SetUsage(
                    (long)(Math.Max(seconds, SpeechQuotaGate.MinBilledSeconds) * SpeechQuotaGate.CharsPerSecond));
            }));

        var connecting = coordinator.StartAsync(options, cancellationToken);
        _speechConnecting = connecting;
        await connecting.ConfigureAwait(true);
        // An end or restart during the connect replaces the coordinator, and a failed start leaves
        // it not running; either way capture is not started here.
        if (!ReferenceEquals(_speechCoordinator, coordinator)
            || coordinator.State != SpeechCoordinatorState.Running)
        {
            return;
        }

        _speechConnecting = null;
        if (resume)
            window.ResumeSession();
        else
            window.BeginSession();
        StartSpeechCapture();
        _mainWindow?.SetSpeechState("语音翻译进行中，字幕在浮窗");
    }

    /// <summary>
    /// Creates a loopback capture and makes it current; each callback checks it is still the
    /// current capture. Started sizes the resampler to the device format, and audio before that is
    /// dropped because PumpSpeechAudio finds no resampler.
    /// </summary>
    private void StartSpeechCapture()
    {
        var capture = new WasapiLoopbackCapture();
        _speechCapture = capture;
        capture.Started += format =>
        {
            if (!ReferenceEquals(_speechCapture, capture))
                return;
            _speechResampler = new AudioResampler(format.SampleRate, format.Channels);
        };
        capture.DataAvailable += block =>
        {
            if (!ReferenceEquals(_speechCapture, capture))
                return;
            PumpSpeechAudio(block);
        };
        capture.DeviceInvalidated += () => Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!ReferenceEquals(_speechCapture, capture))
                return;
            // Device loss restarts capture on a new device; Observe ends the session with a
            // message if the restart faults.
            Observe(RestartSpeechCaptureAsync(), "切换音频设备后恢复失败");
        }));
        capture.Failed += ex => Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!ReferenceEquals(_speechCapture, capture))
                return;
            Trace($"speech capture failed: {ex.GetType().Name}: {ex.Message}");
            EndSpeechSession("系统声音采集失败，请检查音频设备后重试。");
        }));
        capture.Start();
    }

    /// <summary>
    /// Detaches the old capture, stops and disposes it on the thread pool, waits 1.5 seconds, then
    /// starts a new capture only if the same session is still running.
    /// </summary>
    private async Task RestartSpeechCaptureAsync()
    {
        var coordinator = _speechCoordinator;
        if (coordinator is null)
            return;
        if (Interlocked.Exchange(ref _speechCaptureRestarting, 1) == 1)
            return;
        try
        {
            var stale = _speechCapture;
            _speechCapture = null;
            _speechResampler = null;
            if (stale is not null)
            {
                _ = Task.Run(() =>
                {
                    stale.Stop();
                    stale.Dispose();
                });
            }

            await Task.Delay(1_500).ConfigureAwait(true);
            if (!ReferenceEquals(_speechCoordinator, coordinator))
                return;
            StartSpeechCapture();
        }
        finally
        {
            Volatile.Write(ref _speechCaptureRestarting, 0);
        }
    }

    /// <summary>
    /// With a daily limit, the hint gives both today's and this month's remaining speaking time;
    /// otherwise only the monthly remainder.
    /// </summary>
    private void SetSpeechQuotaHint(AccountUsage usage)
    {
        var remaining = SpeechQuotaGate.DescribeDuration(usage.RemainingMonthlyChars);
        var hint = usage.RemainingDailyChars is { } daily
            ? $"语音按 {SpeechQuotaGate.CharsPerSecond} 字符/秒计费，" +
              $"今天可讲约 {SpeechQuotaGate.DescribeDuration(daily)}," +
              $"本月约 {remaining}"
            : $"语音按 {SpeechQuotaGate.CharsPerSecond} 字符/秒计费，" +
              $"本月剩余可讲约 {remaining}";
        _mainWindow?.SetSpeechQuota(hint);
    }

    /// <summary>
    /// Refreshes the hint on the speech page; failed reads leave the old hint in place.
    /// </summary>
    private async Task RefreshSpeechQuotaHintAsync()
    {
        if (_account is not { IsSignedIn: true })
            return;

        var usageResult = await _account.ReadUsageAsync(CancellationToken.None)
            .ConfigureAwait(true);
        if (usageResult.Succeeded && usageResult.Value is not null)
            SetSpeechQuotaHint(usageResult.Value);
    }

    /// <summary>
    /// Reads the resampler and coordinator once so a concurrent EndSpeechSession clearing them
    /// cannot null them mid-call; the bytes are reinterpreted as floats and only the written prefix
    /// of the output is pushed.
    /// </summary>
    private void PumpSpeechAudio(byte[] block)
    {
        var resampler = _speechResampler;
        var coordinator = _speechCoordinator;
        if (resampler is null || coordinator is null)
            return;

        var source = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, float>(block);
        var output = new byte[resampler.MaxOutputBytes(source.Length)];
        var written = resampler.Process(source, output);
        if (written > 0)
            coordinator.PushAudio(output[..written]);
    }

    /// <summary>
    /// Target language comes from LanguagePolicy.DetectTarget over the batch text and the speech
    /// target setting; a failed translation throws so SpeechTranscriptService sees the batch fail.
    /// </summary>
    private async Task<string> TranslateSpeechBatchAsync(
        string text, CancellationToken cancellationToken)
    {
        var request = new TranslationRequest(
            text,
            "auto",
            LanguageCatalog.ToApiName(LanguagePolicy.DetectTarget(text, _settings.SpeechTargetLanguage)),
            _settings.Model);
        var result = await _documentProvider!.TranslateAsync(request, cancellationToken)
            .ConfigureAwait(false);
        if (result.Succeeded)
            return result.TranslatedText;
        throw new InvalidOperationException(result.Error?.Message ?? "翻译失败");
    }

    private void OnSpeechStopRequested() => EndSpeechSession();

    private void OnSpeechRestartRequested() => RequestSpeechSession(resume: false);

    private void OnSpeechPauseRequested() => EndSpeechSession(paused: true);

    private void OnSpeechResumeRequested() => RequestSpeechSession(resume: true);

    /// <summary>
    /// Acts only when the task faults: logs the base exception and ends the session on the UI
    /// thread with the given message.
    /// </summary>
    private void Observe(Task task, string failureMessage) => task.ContinueWith(
        t =>
        {
            var ex = t.Exception!.GetBaseException();
            Trace($"speech task failed: {failureMessage}: {ex.GetType().Name}: {ex.Message}");
            Dispatcher.BeginInvoke(new Action(() =>
                EndSpeechSession($"{failureMessage}，请稍后重试。")));
        },
        CancellationToken.None,
        TaskContinuationOptions.OnlyOnFaulted,
        TaskScheduler.Default);

    /// <summary>
    /// Reports a failed teardown on the speech window and page only when no newer start or end
    /// happened since.
    /// </summary>
    private async Task ObserveSessionEndAsync(Task cleanup, long generation)
    {
        try
        {
            await cleanup.ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            Trace($"speech stop failed: {ex.GetType().Name}: {ex.Message}");
            if (generation != Volatile.Read(ref _speechGeneration))
                return;
            _speechWindow?.EndSession("语音结束失败，请重新开始语音翻译。", 0);
            _mainWindow?.SetSpeechState("语音结束失败，请重新开始语音翻译。", failed: true);
        }
    }

    /// <summary>
    /// Waits for the connect before stopping so StopAsync does not race StartAsync; DisposeAsync
    /// runs even when StopAsync throws.
    /// </summary>
    private static async Task StopThenDisposeAsync(
        SpeechTranslationCoordinator coordinator, Task? connecting)
    {
        try
        {
            // A cancelled connect is expected here; other failures remain observable.
            if (connecting is not null)
                await connecting.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // StartAsync already owns full start/stop cleanup after this cancellation.
        }
        finally
        {
            try
            {
                await coordinator.StopAsync().ConfigureAwait(false);
            }
            finally
            {
                await coordinator.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Bumps the generation and detaches every session field first, so callbacks from the old
    /// capture and coordinator find they are no longer current; then flushes tail audio, tears down
    /// on background tasks and updates the window as paused or ended.
    /// </summary>
    private void EndSpeechSession(string? error = null, bool paused = false)
    {
        var generation = Interlocked.Increment(ref _speechGeneration);
        _speechStarting?.Cancel();
        var coordinator = _speechCoordinator;
        var connecting = _speechConnecting;
        var resampler = _speechResampler;
        var subtitles = _speechSubtitles;
        _speechCoordinator = null;
        _speechConnecting = null;
        _speechResampler = null;
        var capture = _speechCapture;
        _speechCapture = null;

        // Residual resampler output is pushed before the coordinator is stopped so the last words
        // are not lost; disposal races are ignored.
        if (resampler is not null && coordinator is not null)
        {
            try
            {
                var tail = new byte[resampler.MaxOutputBytes(6_400)];
                var count = resampler.Flush(tail);
                if (count > 0)
                    coordinator.PushAudio(tail[..count]);
            }
            catch (Exception ex) when (ex is ObjectDisposedException or InvalidOperationException)
            {
                // End-of-capture flush is already best-effort; stopping and
                // releasing COM capture matters more than optional tail audio.
            }
        }

        var captureCleanup = Task.CompletedTask;
        if (capture is not null)
        {
            // Never block the UI or a COM callback thread on stopping the capture.
            captureCleanup = Task.Run(() =>
            {
                try
                {
                    capture.Stop();
                    capture.Dispose();
                }
                catch (Exception ex) when (ex is ObjectDisposedException or InvalidOperationException)
                {
                }
            });
        }

        var coordinatorCleanup = coordinator is null
            ? Task.CompletedTask
            : StopThenDisposeAsync(coordinator, connecting);
        // Chains onto the previous _speechEnding so cleanups run in order and the next
        // StartSpeechSessionAsync waits for all of them.
        if (capture is not null || coordinator is not null)
            _speechEnding = ObserveSessionEndAsync(
                Task.WhenAll(_speechEnding, captureCleanup, coordinatorCleanup), generation);

        _speechTransport = null;
        _speechSubtitles = null;
        subtitles?.Dispose();
        if (paused)
        {
            _speechWindow?.PauseSession();
            _mainWindow?.SetSpeechState("已暂停，点「继续」重新开始");
        }
        else
        {
            // The end view gets the error, if any, and the subtitle service's dropped count.
            _speechWindow?.EndSession(error, subtitles?.DroppedCount ?? 0);
            _mainWindow?.SetSpeechState(error ?? "已结束", failed: error is not null);
        }

        RestoreSpeechWindowAfterCapture();
    }

    /// <summary>
    /// Hides a visible speech window before a screenshot so it is not captured, remembering that it
    /// did.
    /// </summary>
    private void HideSpeechWindowForCapture()
    {
        var window = _speechWindow;
        if (window is null || !window.IsVisible)
            return;
        _speechHiddenForCapture = true;
        window.Hide();
    }

    /// <summary>
    /// Waits while a screenshot is still being picked; the completion callback or a session end
    /// calls it again later.
    /// </summary>
    private void RestoreSpeechWindowAfterCapture()
    {
        if (!_speechHiddenForCapture)
            return;
        if (_imageCoordinator?.IsPicking == true)
            return;
        _speechHiddenForCapture = false;
        _speechWindow?.ShowWithoutActivation();
    }

    private void ShowSpeechWindow()
    {
        if (_speechWindow is { IsVisible: false } window)
            window.ShowWithoutActivation();
    }

    /// <summary>
    /// Sets the exit flag first so listeners and close handlers stop, disposes overlays,
    /// coordinators, hotkeys and HTTP clients, ends speech, stops the probe, closes windows,
    /// releases the mutex and shuts down.
    /// </summary>
    private void ExitApp()
    {
        _reallyExiting = true;
        _toolbar?.Dispose();
        _card?.Dispose();
        _imageCoordinator?.Dispose();
        ((IDisposable?)_ocrProvider)?.Dispose();
        ((IDisposable?)_imageProvider)?.Dispose();
        _imageWindow?.Dispose();
        _imageHotkey?.Dispose();
        _speechHotkey?.Dispose();
        EndSpeechSession();
        _coordinator?.Dispose();
        _capture?.Dispose();
        _hotkey?.Dispose();
        if (_account is not null)
            _account.Changed -= OnAccountChanged;
        _accountClient = null;
        _accountHttp?.Dispose();
        _accountHttp = null;
        _documentProvider = null;
        _gatewayHttp?.Dispose();
        _gatewayHttp = null;
        _updates?.Dispose();
        _updates = null;
        _gatewayProbeCts.Cancel();
        _tray?.Dispose();
        var authWindow = _authWindow;
        _authWindow = null;
        authWindow?.CloseProgrammatically();
        _mainWindow?.Close();
        // ReleaseMutex throws when this thread does not own the mutex; that is ignored so Shutdown
        // still runs.
        try { _mutex?.ReleaseMutex(); } catch { }
        Shutdown();
    }

    /// <summary>
    /// Settings are saved on every exit path that loaded them, including the Ctrl+Alt+T fallback
    /// written at startup.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        if (_systemEventsSubscribed)
        {
            SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
            _systemEventsSubscribed = false;
        }
        if (_settingsLoaded)
            _settingsService.Save(_settings);
        base.OnExit(e);
    }

    /// <summary>
    /// Clearing _lastResult makes copy, save and write-back do nothing while the card shows the
    /// loading state.
    /// </summary>
    public void ShowLoading(string previewText, CapturedSelection source)
    {
        _lastResult = null;
        _toolbar?.Hide();
        _card?.ShowLoading(previewText, source);
    }

    /// <summary>
    /// Stores the result and its selection for the card's actions, then shows it with a "source →
    /// target" line for successes and no line for failures.
    /// </summary>
    public void ShowCard(TranslationResult result, CapturedSelection source)
    {
        // Captured for Save.
        _lastSelection = source;
        _lastResult = result;
        _toolbar?.Hide();
        // Detected first: when autodetect guesses the target language - which
        // it does whenever the target is English and the input is not - the
        // picker shows what the user chose and the card shows the truth.
        var languageLine = result.Succeeded
            ? SourceLanguageDetector.DisplaySource(_settings.SourceLanguage, result.RequestText)
                + " → " + LanguageCatalog.DisplayNameForApiName(result.TargetLanguage)
            : null;
        _card?.ShowResult(result, source, languageLine);
    }

    /// <summary>
    /// Wraps the message in a failed result with an EmptyInput error, shown at the current cursor
    /// position with no language line.
    /// </summary>
    public void ShowTransientError(string message)
        => _card?.ShowResult(new TranslationResult(
            string.Empty,
            string.Empty,
            "auto",
            "auto",
            string.Empty,
            0,
            false)
        {
            Error = new TranslationError(TranslationErrorCode.EmptyInput, message)
        },
        CapturedSelection.Empty(WindowsSelectionCapture.CurrentCursorPoint()),
        null);

    public void HideCard() => _card?.Hide();

    /// <summary>
    /// Reads the embedded icon into a byte array; a missing resource or read failure yields null
    /// for the tray to handle.
    /// </summary>
    private static byte[]? LoadIconBytes()
    {
        try
        {
            var info = Application.GetResourceStream(new Uri("pack://application:,,,/FastTranslation.ico"));
            if (info?.Stream is null)
                return null;
            using var stream = info.Stream;
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            return ms.ToArray();
        }
        catch
        {
            return null;
        }
    }
}
