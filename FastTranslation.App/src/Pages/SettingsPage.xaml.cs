/*
 * Backs a settings panel that copies an AppSettings object into its controls, lets the user edit
 * them, and writes them back only when Save is clicked. ReloadFromSettings fills the controls
 * while the _reloading flag is set, so selection events raised during filling don't start a live
 * preview. Theme and accent changes are previewed at once through App.ApplyAppearance and are
 * reverted to the saved values on Cancel or when the control unloads. Excluded process names are
 * edited in a private copy that Save copies into the settings, while the API key goes to the
 * secret store instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using FastTranslation.Core;
using FastTranslation.Platform.Windows;

namespace FastTranslation.App.Pages;

/// <summary>设置页（热键/剪贴板降级/开机启动/关于）</summary>
public partial class SettingsPage : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Shared settings object that Save mutates in place before handing it to _service; Cancel and
    /// Unload restore the appearance from it.
    /// </summary>
    private readonly AppSettings _settings;
    private readonly SettingsService _service;
    private readonly ISecretStore _secrets;
    private readonly HotkeyService _hotkey;
    /// <summary>
    /// When null, the check button stays disabled and the click handler returns at once.
    /// </summary>
    private readonly System.Func<System.Threading.Tasks.Task>? _checkUpdates;
    /// <summary>
    /// Working copy of the excluded names. ReloadFromSettings replaces it, which discards unsaved
    /// additions and removals.
    /// </summary>
    private List<string> _excluded = new();
    /// <summary>
    /// Makes a click that arrives while a check is still awaited return early.
    /// </summary>
    private bool _checkingUpdate;
    /// <summary>
    /// ThemeCombo_SelectionChanged checks this flag to skip previewing selections made in code.
    /// </summary>
    private bool _reloading;
    /// <summary>
    /// Accent picked on the page, which may be previewed but not yet saved.
    /// </summary>
    private AccentTheme _accent;
    /// <summary>
    /// HideSaveHint empties SaveHint.Text, so the markup text is kept here for ShowSaveHint to
    /// restore.
    /// </summary>
    private readonly string _saveHintText;
    private readonly System.Windows.Threading.DispatcherTimer _saveHintTimer =
        new() { Interval = TimeSpan.FromSeconds(8) };

    public event System.Action? Closed;

    public SettingsPage(AppSettings settings, SettingsService service, ISecretStore secrets,
        HotkeyService hotkey, System.Func<System.Threading.Tasks.Task>? checkUpdates = null)
    {
        InitializeComponent();
        // This must run before any HideSaveHint call clears the text.
        _saveHintText = SaveHint.Text;
        _settings = settings;
        _service = service;
        _secrets = secrets;
        _hotkey = hotkey;
        _checkUpdates = checkUpdates;
        CheckUpdateButton.IsEnabled = checkUpdates != null;

        // The auto entry goes first so SelectTag's fallback to index 0 lands on it when a stored
        // code matches no language.
        TargetCombo.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "自动（中英互译）", Tag = "auto" });
        foreach (var l in LanguageCatalog.Languages)
            TargetCombo.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = l.DisplayName, Tag = l.Code });

        AboutText.Text = AboutLine();
        // This runs after TargetCombo is populated so SelectTag can find the stored tag.
        ReloadFromSettings();
        _saveHintTimer.Tick += (_, _) => HideSaveHint();
        // Leaving the page without Save or Cancel also drops a previewed theme.
        Unloaded += (_, _) =>
        {
            HideSaveHint();
            RevertAppearance();
        };
    }

    /// <summary>从设置对象重新填充各控件的显示。</summary>
    public void ReloadFromSettings()
    {
        // The flag is cleared in finally so a throw while filling cannot leave previews disabled.
        _reloading = true;
        try
        {
            // An empty code maps to auto, and an unknown code falls back to index 0, which is the
            // same entry.
            SelectTag(TargetCombo, string.IsNullOrEmpty(_settings.TargetLanguage) ? "auto" : _settings.TargetLanguage);
            SelectTag(ModelCombo, string.IsNullOrWhiteSpace(_settings.Model) ? "qwen-mt-flash" : _settings.Model);
            // Case and surrounding spaces are ignored, so " Dark " gives 2. A null or any other
            // value gives 0, which SelectedThemeSetting maps to "system".
            ThemeCombo.SelectedIndex = _settings.Theme?.Trim().ToLowerInvariant() switch
            {
                "light" => 1,
                "dark" => 2,
                _ => 0,
            };
            _accent = ThemePalette.ResolveAccent(_settings.Accent);
            UpdateAccentChips();
            HotkeyBox.Text = _settings.Hotkey;
            ClipboardFallbackCheck.IsChecked = _settings.ClipboardFallbackEnabled;
            WriteBackCheck.IsChecked = _settings.WriteBackEnabled;
            BaseUrlBox.Text = _settings.OverrideBaseUrl;
            AccountUrlBox.Text = _settings.AccountBaseUrl;
            // The checkbox shows the real registration state rather than a stored flag.
            AutoStartCheck.IsChecked = StartupRegistration.IsEnabled();
            SoftwareRenderingCheck.IsChecked = _settings.SoftwareRendering;
            // The key box always starts empty, and the stored secret is never read back.
            KeyBox.Clear();
            HotkeyError.Visibility = Visibility.Collapsed;
            ExclusionHint.Visibility = Visibility.Collapsed;
            // Copying the list keeps page edits out of the settings list until Save.
            _excluded = _settings.ExcludedProcesses.ToList();
            RefreshExcludedList();
        }
        finally
        {
            _reloading = false;
        }
    }

    private static string AboutLine()
    {
        var assembly = typeof(SettingsPage).Assembly;
        // InformationalVersion 带 git 提交后缀(+abcdef...),截断以免版本号过长
        var version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        // If no informational version exists, the assembly version is used, and "1.0.0" is used as
        // a last resort.
        if (string.IsNullOrWhiteSpace(version)) version = assembly.GetName().Version?.ToString() ?? "1.0.0";
        var suffix = version.IndexOf('+');
        // This keeps the '+' and seven characters after it. For "1.2.0+abcdef1234567", suffix is 5
        // and 19 - 5 = 14 > 8, so the result is "1.2.0+abcdef1".
        if (suffix > 0 && version.Length - suffix > 8) version = version[..(suffix + 8)];

        var location = assembly.Location;
        // The date is the file's last write time, and it reads "unknown" when the assembly has no
        // file location.
        var build = location is { Length: > 0 }
            ? File.GetLastWriteTime(location).ToString("yyyy-MM-dd")
            : "unknown";
        return $"Fast Translation {version}\n构建日期 {build}\n未签名测试版 — 请仅从可信来源获取安装包";
    }

    private async void CheckUpdate_Click(object sender, RoutedEventArgs e)
    {
        if (_checkUpdates == null || _checkingUpdate) return;
        _checkingUpdate = true;
        CheckUpdateButton.IsEnabled = false;
        UpdateHint.Text = "正在检查更新…";
        try
        {
            // Any exception from the callback is caught, so the finally block runs the same way on
            // success or failure.
            await _checkUpdates();
        }
        catch (System.Exception)
        {
        }
        finally
        {
            _checkingUpdate = false;
            CheckUpdateButton.IsEnabled = true;
            UpdateHint.Text = "检查完了，有新版本会弹出下载提示。";
        }
    }

    private void RefreshExcludedList()
    {
        ExcludedList.Items.Clear();
        // Only the display is sorted case-insensitively, and _excluded keeps insertion order.
        foreach (var name in _excluded.OrderBy(n => n, System.StringComparer.OrdinalIgnoreCase))
            ExcludedList.Items.Add(name);
        ExclusionEmpty.Visibility = ExcludedList.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>滚轮先交给还能滚动的内层列表，否则由外层滚动并吞掉事件。</summary>
    private void Body_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        // A handler that already consumed the wheel event takes precedence.
        if (e.Handled) return;
        var inner = FindInnerScrollViewer(e.OriginalSource as DependencyObject);
        // An inner list that can still move in the wheel's direction gets the event untouched.
        if (inner != null && CanScroll(inner, e.Delta)) return;
        var lines = SystemParameters.WheelScrollLines;
        // The system setting gives the step. For 3 lines it is 3 × 16 = 48 px, -1 means page
        // scrolling (90% of the viewport), and 0 turns wheel scrolling off.
        var pixels = lines > 0 ? lines * 16.0 : lines == -1 ? Body.ViewportHeight * 0.9 : 0;
        if (pixels <= 0) return;
        e.Handled = true;
        // A positive delta is wheel-up, so it lowers the offset, which is then clamped to the
        // scrollable range.
        var offset = Body.VerticalOffset - System.Math.Sign(e.Delta) * pixels;
        Body.ScrollToVerticalOffset(System.Math.Clamp(offset, 0, Body.ScrollableHeight));
    }

    /// <summary>
    /// The half-pixel tolerance treats a fractional offset near either end as being at the end. A
    /// zero or negative delta means scrolling down.
    /// </summary>
    private static bool CanScroll(ScrollViewer viewer, int delta) =>
        delta <= 0 ? viewer.VerticalOffset < viewer.ScrollableHeight - 0.5
                   : viewer.VerticalOffset > 0.5;

    private ScrollViewer? FindInnerScrollViewer(DependencyObject? node)
    {
        // The walk goes up from the element under the pointer and stops at Body, so the outer
        // viewer itself is never returned.
        for (var n = node; n != null && n != Body; n = VisualTreeHelper.GetParent(n))
            if (n is ScrollViewer sv) return sv;
        return null;
    }

    private void FillForeground_Click(object sender, RoutedEventArgs e)
    {
        var name = ForegroundInfo.ProcessName();
        // An empty name, or this program's own process being in front, gives nothing useful to
        // exclude.
        if (string.IsNullOrEmpty(name) || string.Equals(name, "FastTranslation", System.StringComparison.OrdinalIgnoreCase))
        {
            ShowHint($"当前前台是本程序，请切到目标应用后再点「填入前台应用」，或直接输入进程名。");
            return;
        }
        ExclusionInput.Text = name;
        ShowHint(string.Empty);
    }

    private void AddExclusion_Click(object sender, RoutedEventArgs e)
    {
        var name = ExclusionInput.Text.Trim();
        if (name.Length == 0)
        {
            ShowHint("请输入进程名，例如 chrome。");
            return;
        }
        // Duplicates are detected ignoring case, so "Chrome" is rejected when "chrome" is already
        // listed.
        if (_excluded.Any(n => string.Equals(n, name, System.StringComparison.OrdinalIgnoreCase)))
        {
            ShowHint($"「{name}」已在列表里。");
            return;
        }
        _excluded.Add(name);
        ExclusionInput.Text = string.Empty;
        RefreshExcludedList();
        // The name shows in the list now but reaches the settings only on Save.
        ShowHint($"已加入「{name}」,点保存生效。");
    }

    private void ShowHint(string message)
    {
        ExclusionHint.Text = message;
        // An empty message hides the hint instead of showing a blank line.
        ExclusionHint.Visibility = message.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private void RemoveExclusion_Click(object sender, RoutedEventArgs e)
    {
        if (ExcludedList.SelectedItem is not string name) return;
        // Every entry that matches ignoring case is removed.
        _excluded.RemoveAll(n => string.Equals(n, name, System.StringComparison.OrdinalIgnoreCase));
        RefreshExcludedList();
        ExclusionHint.Visibility = Visibility.Collapsed;
    }

    private void TargetCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
    }

    /// <summary>
    /// Tags are compared exactly and the first match wins; if none matches, the first item is
    /// selected.
    /// </summary>
    private void SelectTag(System.Windows.Controls.ComboBox combo, string tag)
    {
        for (var i = 0; i < combo.Items.Count; i++)
        {
            if (combo.Items[i] is System.Windows.Controls.ComboBoxItem item && (string)item.Tag == tag)
            {
                combo.SelectedIndex = i;
                return;
            }
        }
        combo.SelectedIndex = 0;
    }

    private void Save_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        HideSaveHint();

        var newHotkey = HotkeyBox.Text.Trim();
        // Because the comparison ignores case, changing only letter case does not register again.
        if (!string.Equals(newHotkey, _settings.Hotkey, System.StringComparison.OrdinalIgnoreCase))
        {
            if (_hotkey.Register(newHotkey))
                _settings.Hotkey = newHotkey;
            else
            {
                HotkeyBox.Text = _settings.Hotkey;
                HotkeyError.Text = "热键注册失败（可能被其他程序占用），已保留原热键。";
                HotkeyError.Visibility = Visibility.Visible;
                // Returning here leaves every other edit unsaved but still in the controls.
                return;
            }
        }
        HotkeyError.Visibility = Visibility.Collapsed;

        // With no selection, the same defaults ReloadFromSettings uses are written.
        _settings.TargetLanguage = (TargetCombo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string ?? "auto";
        _settings.Model = (ModelCombo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string ?? "qwen-mt-flash";
        _settings.Theme = SelectedThemeSetting;
        _settings.Accent = ThemePalette.AccentSetting(_accent);
        _settings.ClipboardFallbackEnabled = ClipboardFallbackCheck.IsChecked == true;
        _settings.WriteBackEnabled = WriteBackCheck.IsChecked == true;
        _settings.SoftwareRendering = SoftwareRenderingCheck.IsChecked == true;
        _settings.OverrideBaseUrl = BaseUrlBox.Text.Trim();
        _settings.AccountBaseUrl = AccountUrlBox.Text.Trim();
        // The list is cleared and refilled rather than replaced, so the settings keep the same
        // list instance.
        _settings.ExcludedProcesses.Clear();
        _settings.ExcludedProcesses.AddRange(_excluded);

        // All whitespace is stripped, not just at the ends: "sk- abc\n" becomes "sk-abc". An empty
        // box leaves the stored key unchanged.
        var apiKey = new string(KeyBox.Password.Where(c => !char.IsWhiteSpace(c)).ToArray());
        if (apiKey.Length > 0)
        {
            _secrets.SaveSecret("qwenmt-api-key", apiKey);
            KeyBox.Clear();
        }

        var wantAutoStart = AutoStartCheck.IsChecked == true;
        // SetEnabled is called only when the state must change. On failure the other settings are
        // still saved, but the reload and save hint are skipped so the error stays visible.
        if (StartupRegistration.IsEnabled() != wantAutoStart && !StartupRegistration.SetEnabled(wantAutoStart))
        {
            HotkeyError.Text = "开机启动设置失败（注册表不可写），其他设置已保存。";
            HotkeyError.Visibility = Visibility.Visible;
            _settings.FirstRunCompleted = true;
            _service.Save(_settings);
            App.ApplyAppearance(_settings.Theme, _settings.Accent);
            return;
        }

        _settings.FirstRunCompleted = true;
        _service.Save(_settings);
        App.ApplyAppearance(_settings.Theme, _settings.Accent);
        // Reloading normalizes the controls to what was stored, such as trimmed URLs, and hides
        // earlier errors.
        ReloadFromSettings();
        ShowSaveHint();
    }

    private void ShowSaveHint()
    {
        SaveHint.Text = _saveHintText;
        SaveHint.Visibility = Visibility.Visible;
        // Stopping before Start restarts the 8-second countdown when Save is clicked again.
        _saveHintTimer.Stop();
        _saveHintTimer.Start();
    }

    private void HideSaveHint()
    {
        _saveHintTimer.Stop();
        SaveHint.Text = string.Empty;
        // Hidden keeps the hint's layout space, so nearby controls don't shift when it appears.
        SaveHint.Visibility = Visibility.Hidden;
    }

    private void Cancel_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        HideSaveHint();
        // Reloading runs under _reloading and so triggers no preview, so the saved appearance is
        // applied explicitly afterwards.
        ReloadFromSettings();
        RevertAppearance();
        Closed?.Invoke();
    }

    /// <summary>
    /// These accessors expose the unsaved theme and accent in the same string form that Save
    /// writes.
    /// </summary>
    internal string PreviewThemeSetting => SelectedThemeSetting;
    internal string PreviewAccentSetting => ThemePalette.AccentSetting(_accent);
    internal void RefreshAccentChips() => UpdateAccentChips();

    private string SelectedThemeSetting => ThemeCombo.SelectedIndex switch
    {
        1 => "light",
        2 => "dark",
        _ => "system",
    };

    private void ThemeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // IsLoaded filters out selection changes made before the page is shown.
        if (IsLoaded && !_reloading) PreviewAppearance();
    }

    private void AccentChip_Click(object sender, RoutedEventArgs e)
    {
        _accent = ThemePalette.ResolveAccent((sender as FrameworkElement)?.Tag as string);
        PreviewAppearance();
    }

    private void PreviewAppearance()
    {
        // Both the theme and the accent are applied together, so changing one also shows the
        // other's current page value.
        App.ApplyAppearance(SelectedThemeSetting, ThemePalette.AccentSetting(_accent));
        UpdateAccentChips();
    }

    private void RevertAppearance() => App.ApplyAppearance(_settings.Theme, _settings.Accent);

    private void UpdateAccentChips()
    {
        var chips = new[]
        {
            (AccentTheme.Electro, AccentElectroChip, AccentElectroDot),
            (AccentTheme.Lake, AccentLakeChip, AccentLakeDot),
            (AccentTheme.Violet, AccentVioletChip, AccentVioletDot),
        };
        foreach (var (accent, chip, dot) in chips)
        {
            // The swatch takes its color from the current palette, so the dots follow the active
            // light or dark theme.
            dot.Background = Swatch(ThemePalette.BrandOf(ThemePalette.Current, accent));
            var selected = accent == _accent;
            // Resource references track the resource key, so chip brushes update when the theme's
            // resources change.
            chip.SetResourceReference(BorderBrushProperty, selected ? "BrandBrush" : "BorderStrongBrush");
            chip.SetResourceReference(BackgroundProperty, selected ? "BrandFillBrush" : "SurfaceBrush");
            chip.FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal;
        }
    }

    private static SolidColorBrush Swatch(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        // A frozen brush cannot change later and needs no change tracking.
        brush.Freeze();
        return brush;
    }
}
