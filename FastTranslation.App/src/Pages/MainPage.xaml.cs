using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FastTranslation.Core;
using FastTranslation.Core.Account;
using FastTranslation.Core.Notes;

namespace FastTranslation.App.Pages;

public partial class MainPage : UserControl
{
    private readonly TranslationService _translation;
    private readonly Func<AppSettings> _settings;
    private readonly SettingsService _settingsService;
    private readonly ISecretStore _secrets;
    private readonly AccountCoordinator _account;
    private CancellationTokenSource? _translateCts;
    private string? _lastSource;
    private string? _lastTarget;
    private Core.Lexicon.DictionaryEntry? _lastDictionary;
    /// <summary>The languages and model that the result held in _lastTarget was translated with.</summary>
    private (string SourceLanguage, string TargetLanguage, string Model) _lastSettings;
    /// <summary>
    /// Increases once per translation. Save_Click captures it to tell whether the result it is
    /// saving is still the one shown.
    /// </summary>
    private long _resultGeneration;

    public event Action? SettingsRequested;
    public event Action? ScreenshotRequested;
    public event Action? PlanRequested;

    public MainPage(TranslationService translation, AccountCoordinator account, Func<AppSettings> settings,
        SettingsService settingsService, ISecretStore secrets)
    {
        InitializeComponent();
        _translation = translation;
        _account = account;
        _settings = settings;
        _settingsService = settingsService;
        _secrets = secrets;

        TargetCombo.Items.Add(new ComboBoxItem { Content = "自动（中英互译）", Tag = "auto" });
        foreach (var language in LanguageCatalog.Languages)
        {
            TargetCombo.Items.Add(new ComboBoxItem { Content = language.DisplayName, Tag = language.Code });
        }

        // An empty saved language maps to "auto". SelectTag falls back to index 0 (auto) for a
        // code not in the list.
        SelectTag(string.IsNullOrEmpty(_settings().TargetLanguage) ? "auto" : _settings().TargetLanguage);
        // Subscribed only after the initial selection, so loading the saved language does not save
        // settings again.
        TargetCombo.SelectionChanged += TargetCombo_SelectionChanged;
        ModelLabel.Text = _settings().Model;
        HotkeyHint.Text = $"划词热键 {_settings().Hotkey}";
        RefreshKeyStatus();
    }

    private void SelectTag(string tag)
    {
        for (var i = 0; i < TargetCombo.Items.Count; i++)
        {
            if (TargetCombo.Items[i] is ComboBoxItem item && (string)item.Tag == tag)
            {
                TargetCombo.SelectedIndex = i;
                return;
            }
        }

        TargetCombo.SelectedIndex = 0;
    }

    private void TargetCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var settings = _settings();
        if (TargetCombo.SelectedItem is ComboBoxItem { Tag: string tag } && tag != settings.TargetLanguage)
        {
            settings.TargetLanguage = tag;
            _settingsService.Save(settings);
        }
    }

    private void InputBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Whitespace-only input disables translating, but any character, even a space, hides the
        // hint.
        TranslateButton.IsEnabled = InputBox.Text.Trim().Length > 0;
        InputHint.Visibility = InputBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void InputBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
        {
            e.Handled = true;
            if (TranslateButton.IsEnabled)
            {
                // TranslateButton is disabled while a request runs, but typing re-enables it, so
                // overlapping translations can still reach the cancel-and-swap below.
                Translate_Click(this, e);
            }
        }
    }

    private async void Translate_Click(object sender, RoutedEventArgs e)
    {
        var text = InputBox.Text;
        if (text.Trim().Length == 0)
        {
            return;
        }

        TranslateButton.IsEnabled = false;
        ResultBlock.Text = "正在翻译…";
        // Bumped before the _last* fields are cleared so a Save still awaiting sees that its
        // result has left the screen.
        _resultGeneration++;
        SaveButton.Content = "保存";
        CopyResultButton.IsEnabled = false;
        SaveButton.IsEnabled = false;
        _lastSource = null;
        _lastTarget = null;
        _lastDictionary = null;
        var cts = new CancellationTokenSource();
        // Swap first and cancel the previous translation: only the newest one may write
        // ResultBlock, so a slow earlier request can't overwrite what the user sees now.
        var previous = Interlocked.Exchange(ref _translateCts, cts);
        // The previous source may already be disposed by its own finally block, so Cancel can
        // throw ObjectDisposedException; that is ignored because the old request has finished
        // anyway.
        try { previous?.Cancel(); } catch { }
        try
        {
            var settings = _settings();
            // Read before the await, so a save records what this translation used.
            var used = (settings.SourceLanguage, settings.TargetLanguage, settings.Model);
            var result = await _translation.TranslateAsync(text, settings, cts.Token);
            // A newer translation cancelled this token and now owns ResultBlock and the buttons,
            // so leave them alone. The finally block still disposes this source.
            if (cts.Token.IsCancellationRequested)
            {
                return;
            }

            if (result.Succeeded)
            {
                ResultBlock.Text = result.TranslatedText;
                ResultBlock.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
                CopyResultButton.IsEnabled = true;
                SaveButton.IsEnabled = true;
                _lastSource = text;
                _lastTarget = result.TranslatedText;
                _lastDictionary = result.Dictionary;
                _lastSettings = used;
            }
            else
            {
                ResultBlock.Text = result.Error?.Message ?? "翻译失败";
                ResultBlock.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");
            }
        }
        catch (Exception)
        {
            // A request that a newer translation cancelled leaves ResultBlock to that one, as above.
            if (cts.Token.IsCancellationRequested)
            {
                return;
            }

            ResultBlock.Text = "翻译失败，请稍后再试";
            ResultBlock.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");
        }
        finally
        {
            // Taken from the current text, not set to true, because the input may have been
            // cleared during the await.
            TranslateButton.IsEnabled = InputBox.Text.Trim().Length > 0;
            cts.Dispose();
        }
    }

    private void CopyResult_Click(object sender, RoutedEventArgs e)
    {
        // Clipboard calls throw when another process holds the clipboard. The copy is then skipped
        // without a message. The translation is copied even when a save error has replaced the
        // shown text.
        try { Clipboard.SetText(_lastTarget ?? ResultBlock.Text); } catch { }
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // Nothing translated yet (placeholder text) or the button is mid-save: nothing to do.
        if (!SaveButton.IsEnabled || _lastSource is null || _lastTarget is null)
        {
            return;
        }

        // Captured before the API call: if the user translates something new mid-save, the
        // button must not flip "已保存/保存失败" for a result that is no longer on screen.
        // (_account.SessionGeneration additionally covers sign-out/plan change paths that
        // do not reset _lastSource/_lastTarget.)
        var resultGeneration = _resultGeneration;
        var accountGeneration = _account.SessionGeneration;
        SaveButton.IsEnabled = false;
        // Read after the "保存" reset in Translate_Click, so retry paths restore that label.
        var originalContent = SaveButton.Content;
        SaveButton.Content = "保存中…";
        try
        {
            var settings = _lastSettings;
            // Blank source or target languages in settings are sent as "auto".
            var saveResult = await _account.SaveNoteAsync(
                kind: null,
                source: _lastSource,
                target: _lastTarget,
                sourceLanguage: string.IsNullOrWhiteSpace(settings.SourceLanguage) ? "auto" : settings.SourceLanguage,
                targetLanguage: string.IsNullOrWhiteSpace(settings.TargetLanguage) ? "auto" : settings.TargetLanguage,
                model: settings.Model,
                originApp: string.Empty,
                dictionary: _lastDictionary);
            var sameResult = resultGeneration == _resultGeneration;
            if (accountGeneration != _account.SessionGeneration)
            {
                // A new translation reset the button UI to "保存" already (TranslateButton
                // path); only here, with no new result on screen, should a stale coordinator
                // result be allowed to touch the button, and then only by restoring it.
                if (sameResult)
                {
                    SaveButton.Content = originalContent;
                    SaveButton.IsEnabled = true;
                }

                return;
            }

            if (saveResult.Succeeded)
            {
                if (sameResult)
                {
                    SaveButton.Content = "已保存";
                }
                // 保存成功弹提示，显示保存类型。
                ToastWindow.ShowNoteSaved(saveResult.Value.Kind);
            }
            else if (!sameResult)
            {
                // Superseded by a newer translation: the new result's own save flow owns the
                // button now. Don't flip it here, and skip the sign-in/plan redirect too (the
                // user already moved on to a different result).
            }
            else if (saveResult.Error.Code == AccountErrorCode.Unauthorized ||
                     saveResult.Error.Code == AccountErrorCode.SubscriptionRequired)
            {
                // The button is restored so the same pair can be saved again after sign-in or a
                // plan change.
                SaveButton.Content = originalContent;
                SaveButton.IsEnabled = true;
                PlanRequested?.Invoke();
            }
            else
            {
                SaveButton.Content = "保存失败";
                SaveButton.IsEnabled = true;
                // Only ResultBlock is replaced. _lastSource and _lastTarget still hold the
                // translated pair, so a retry saves that pair, not the error text.
                ResultBlock.Text = saveResult.Error.Display;
            }
        }
        catch (Exception)
        {
            if (resultGeneration != _resultGeneration)
            {
                // Same rule as the success path: a newer translation owns the button now.
                return;
            }

            // After a sign-out or plan change a failure is not this account's, so the label goes
            // back to its original text.
            SaveButton.Content = accountGeneration == _account.SessionGeneration ? "保存失败" : originalContent;
            SaveButton.IsEnabled = true;
        }
    }

    private void Screenshot_Click(object sender, RoutedEventArgs e) => ScreenshotRequested?.Invoke();

    private void KeyButton_Click(object sender, RoutedEventArgs e) => SettingsRequested?.Invoke();

    public void RefreshKeyStatus()
    {
        // Whitespace-only values count as no key.
        var hasKey = !string.IsNullOrWhiteSpace(_secrets.LoadSecret("qwenmt-api-key"));
        KeyStatus.Text = hasKey ? "API Key：已配置（额度用尽后回落）" : "API Key：未配置（登录后可用免费额度）";
        KeyButton.Visibility = hasKey ? Visibility.Collapsed : Visibility.Visible;
    }
}
