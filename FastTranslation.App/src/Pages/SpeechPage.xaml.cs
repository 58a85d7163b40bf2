/*
 * Shows the speech-translation settings and status, and raises SpeechStartRequested when Start is
 * clicked. The constructor fills the controls from the settings getter while _loading is true, so
 * change handlers fired during that fill return early instead of writing values back. After that,
 * each handler writes one field into the object the delegate returns and saves it through
 * SettingsService. SetState queues its update through the dispatcher, while SetQuota writes the
 * text directly and so expects the UI thread.
 */
using System.Windows;
using System.Windows.Controls;
using FastTranslation.Core;
using WpfButton = System.Windows.Controls.Button;
using WpfToggleButton = System.Windows.Controls.Primitives.ToggleButton;
using HotkeyService = FastTranslation.Platform.Windows.HotkeyService;

namespace FastTranslation.App.Pages;

/// <summary>同声翻译页：设置 + 状态。点「开始」发出 SpeechStartRequested。</summary>
public sealed partial class SpeechPage : UserControl
{
    private readonly Func<AppSettings> _settings;
    private readonly SettingsService _settingsService;
    private bool _loading;

    public event Action? SpeechStartRequested;

    public SpeechPage(Func<AppSettings> settings, SettingsService settingsService)
    {
        InitializeComponent();
        _settings = settings;
        _settingsService = settingsService;
        // Set before any control is filled so that selection and toggle events raised by the fill
        // do not save values.
        _loading = true;

        LoadLanguages();
        ShowSourceToggle.IsChecked = _settings().SpeechShowSource;
        MaxSentencesCombo.ItemsSource = new[] { 100, 200, 500 };
        // Only 100, 200 or 500 match a combo item; a stored 300, for example, shows as 200 but is
        // not saved, because _loading is still true.
        MaxSentencesCombo.SelectedItem = _settings().SpeechMaxSentences is 100 or 200 or 500
            ? _settings().SpeechMaxSentences
            : 200;
        HotkeyBox.Text = _settings().SpeechHotkey;

        _loading = false;
    }

    // ── 状态 / 额度 ──

    public void SetState(string text, bool isError = false)
    {
        // BeginInvoke queues the update on the UI thread so other threads can call this; it
        // returns before the text changes.
        Dispatcher.BeginInvoke(() =>
        {
            StateText.Text = text;
            StateText.Foreground = (System.Windows.Media.Brush)FindResource(isError ? "DangerBrush" : "TextMutedBrush");
        });
    }

    public void SetQuota(string text) => QuotaText.Text = text;

    // ── 事件 ──

    private void LoadLanguages()
    {
        // The Tag holds the code that gets saved; this first item saves "auto".
        TargetCombo.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "自动（中英互译）", Tag = "auto" });
        foreach (var l in LanguageCatalog.Languages)
            TargetCombo.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = l.DisplayName, Tag = l.Code });
        // If no item's tag matches, nothing is selected and TargetLanguage reads "auto".
        SelectTag(_settings().SpeechTargetLanguage);
    }

    private void SelectTag(string tag)
    {
        for (var i = 0; i < TargetCombo.Items.Count; i++)
        {
            if (TargetCombo.Items[i] is System.Windows.Controls.ComboBoxItem item && (string?)item.Tag == tag)
            {
                TargetCombo.SelectedIndex = i;
                return;
            }
        }
    }

    private string TargetLanguage => TargetCombo.SelectedItem is System.Windows.Controls.ComboBoxItem item && item.Tag is string t ? t : "auto";

    private void Start_Click(object sender, RoutedEventArgs e)
    {
        SpeechStartRequested?.Invoke();
    }

    private void TargetCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        _settings().SpeechTargetLanguage = TargetLanguage;
        _settingsService.Save(_settings());
    }

    private void ShowSource_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        _settings().SpeechShowSource = ShowSourceToggle.IsChecked == true;
        _settingsService.Save(_settings());
    }

    private void MaxSentences_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores a selection that is not one of the int items, such as a cleared selection.
        if (_loading || MaxSentencesCombo.SelectedItem is not int count) return;
        _settings().SpeechMaxSentences = count;
        _settingsService.Save(_settings());
    }

    private void HotkeyBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        var text = HotkeyBox.Text.Trim();
        // Only validity matters here; both parsed outputs are discarded.
        if (!HotkeyService.TryParse(text, out _, out _))
        {
            // An invalid entry is reverted to the stored hotkey rather than saved.
            HotkeyBox.Text = _settings().SpeechHotkey;
            HotkeyHint.Text = "组合键无效，已还原";
            return;
        }
        // A case-insensitive match, such as ctrl+alt+s against Ctrl+Alt+S, skips the save and
        // clears any earlier hint.
        if (string.Equals(text, _settings().SpeechHotkey, StringComparison.OrdinalIgnoreCase))
        {
            HotkeyHint.Text = "";
            return;
        }
        _settings().SpeechHotkey = text;
        _settingsService.Save(_settings());
        HotkeyHint.Text = "已保存，重启程序后生效";
    }
}
