/*
 * A WPF page for typed-text translation, where the user picks a target language, translates, then
 * copies the result or saves it as a note. The chosen target language is written back through the
 * settings service. Each translation installs a fresh cancellation source and cancels the one
 * before, so only the newest request can show its result. A successful result is held in the
 * _last* fields, and Save sends exactly that snapshot to the account coordinator. Screenshot,
 * API-key setup and membership upsell are handed to the host through events.
 */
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
    /// <summary>
    /// Token source of the translation currently in flight. Each click replaces it and cancels the
    /// previous one.
    /// </summary>
    private CancellationTokenSource? _translateCts;

    // 只有「最新一次成功翻译」的结果能被保存。
    private string? _lastSource;
    private string? _lastTarget;
    private FastTranslation.Core.Lexicon.DictionaryEntry? _lastDictionary;
    /// <summary>The languages and model that the result held in _lastTarget was translated with.</summary>
    private (string SourceLanguage, string TargetLanguage, string Model) _lastSettings;
    /// <summary>
    /// Blocks a second Save while one is still awaiting the account call.
    /// </summary>
    private bool _saving;

    public event Action? SettingsRequested;
    public event Action? ScreenshotRequested;
    /// <summary>保存时需要会员，让壳定位到会员卡片。</summary>
    public event Action? PlanRequested;

    public MainPage(
        TranslationService translation,
        AccountCoordinator account,
        Func<AppSettings> settings,
        SettingsService settingsService,
        ISecretStore secrets)
    {
        InitializeComponent();
        _translation = translation;
        _account = account;
        _settings = settings;
        _settingsService = settingsService;
        _secrets = secrets;

        // The "auto" entry is index 0, which SelectTag falls back to.
        TargetCombo.Items.Add(new ComboBoxItem { Content = "自动（中英互译）", Tag = "auto" });
        foreach (var language in LanguageCatalog.Languages)
        {
            TargetCombo.Items.Add(new ComboBoxItem { Content = language.DisplayName, Tag = language.Code });
        }
        // A null or empty stored language is shown as "auto".
        SelectTag(string.IsNullOrEmpty(_settings().TargetLanguage) ? "auto" : _settings().TargetLanguage);

        ModelLabel.Text = _settings().Model;
        HotkeyHint.Text = "划词热键 " + _settings().Hotkey;
        RefreshKeyStatus();
    }

    /// <summary>
    /// Searches for the item whose Tag matches. An unknown code, such as one no longer in
    /// LanguageCatalog, selects index 0 ("auto").
    /// </summary>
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
        var tag = (TargetCombo.SelectedItem as ComboBoxItem)?.Tag as string;
        // Writes only on a real change. A stored empty language differs from "auto", so selecting
        // "auto" then persists "auto".
        if (tag != null && tag != settings.TargetLanguage)
        {
            settings.TargetLanguage = tag;
            _settingsService.Save(settings);
        }
    }

    private void InputBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Whitespace-only input keeps Translate disabled, while the hint hides as soon as any
        // character exists.
        TranslateButton.IsEnabled = InputBox.Text.Trim().Length > 0;
        InputHint.Visibility = InputBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void InputBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Ctrl+Enter 翻译（直接按 Enter 保留原生的换行）
        if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
        {
            // Marking the key handled keeps Ctrl+Enter from inserting a newline.
            e.Handled = true;
            if (TranslateButton.IsEnabled)
            {
                Translate_Click(this, e);
            }
        }
    }

    private async void Translate_Click(object sender, RoutedEventArgs e)
    {
        var source = InputBox.Text;
        if (source.Trim().Length == 0) return;

        TranslateButton.IsEnabled = false;
        ResultBlock.Text = "正在翻译…";
        SaveButton.Content = "保存";
        CopyResultButton.IsEnabled = false;
        SaveButton.IsEnabled = false;
        // Clearing the snapshot first means Save cannot store an older pair while this request
        // runs or if it fails.
        _lastSource = null;
        _lastTarget = null;
        _lastDictionary = null;

        var cts = new CancellationTokenSource();
        // Swaps in this request's source atomically and cancels whichever request was running. The
        // catch covers a previous source already disposed by its own finally block.
        var previous = Interlocked.Exchange(ref _translateCts, cts);
        try { previous?.Cancel(); } catch { }

        try
        {
            var settings = _settings();
            // Read before the await, so a save records what this translation used.
            var used = (settings.SourceLanguage, settings.TargetLanguage, settings.Model);
            var result = await _translation.TranslateAsync(source, settings, cts.Token);
            // A newer click cancelled this request, so its result is dropped and the newer one
            // owns the UI.
            if (cts.Token.IsCancellationRequested) return;

            if (result.Succeeded)
            {
                ResultBlock.Text = result.TranslatedText;
                ResultBlock.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
                CopyResultButton.IsEnabled = true;
                SaveButton.IsEnabled = true;

                _lastSource = source;
                _lastTarget = result.TranslatedText;
                _lastDictionary = result.Dictionary;
                // Records the settings captured before the await, so a settings change made
                // mid-request cannot mislabel the saved note.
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
            // A request that a newer click cancelled is stale here too.
            if (cts.Token.IsCancellationRequested) return;
            ResultBlock.Text = "翻译失败，请稍后再试";
            ResultBlock.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");
        }
        finally
        {
            // Re-enables from the current text, since the user may have edited the input during
            // the await.
            TranslateButton.IsEnabled = InputBox.Text.Trim().Length > 0;
            // Only this request's source is disposed here. _translateCts may still point to it,
            // which is why the Cancel above is wrapped.
            cts.Dispose();
        }
    }

    private void CopyResult_Click(object sender, RoutedEventArgs e)
    {
        // Any clipboard exception is swallowed, so a failed copy does nothing visible.
        try { Clipboard.SetText(ResultBlock.Text); } catch { }
    }

    /// <summary>保存到笔记：需要会员时提示开通会员。</summary>
    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (_saving || _lastSource == null || _lastTarget == null) return;

        _saving = true;
        SaveButton.IsEnabled = false;
        // Kept so the label can be restored when membership is required.
        var original = SaveButton.Content;
        SaveButton.Content = "保存中…";

        try
        {
            var settings = _lastSettings;
            // Blank language codes are sent as "auto".
            var sourceCode = string.IsNullOrWhiteSpace(settings.SourceLanguage) ? "auto" : settings.SourceLanguage;
            var targetCode = string.IsNullOrWhiteSpace(settings.TargetLanguage) ? "auto" : settings.TargetLanguage;
            // CancellationToken.None means a new translation does not cancel a save that is
            // already running.
            var result = await _account.SaveNoteAsync(
                null, _lastSource, _lastTarget, sourceCode, targetCode, settings.Model,
                cancellationToken: CancellationToken.None, dictionary: _lastDictionary);

            if (result.Succeeded)
            {
                // On success the button stays disabled with a confirmation label, so the same
                // result cannot be saved twice.
                SaveButton.Content = "已保存到" + NoteKinds.Display(result.Value!.Kind) + "本";
                return;
            }

            var error = result.Error!;
            // Membership problems restore the button and ask the host to show the plan card
            // instead of reporting a failure.
            if (error.Code == AccountErrorCode.PlanRequired || error.Code == AccountErrorCode.ActivationRequired)
            {
                SaveButton.Content = original;
                SaveButton.IsEnabled = true;
                PlanRequested?.Invoke();
                return;
            }

            // Other errors replace the translation text with the error. The snapshot is kept, so
            // Save can be retried.
            SaveButton.Content = "保存失败";
            SaveButton.IsEnabled = true;
            ResultBlock.Text = error.Display;
        }
        catch (Exception)
        {
            SaveButton.Content = "保存失败";
            SaveButton.IsEnabled = true;
        }
        finally
        {
            // Always cleared, so Save works again after success, failure or an exception.
            _saving = false;
        }
    }

    private void Screenshot_Click(object sender, RoutedEventArgs e)
    {
        ScreenshotRequested?.Invoke();
    }

    private void KeyButton_Click(object sender, RoutedEventArgs e)
    {
        SettingsRequested?.Invoke();
    }

    public void RefreshKeyStatus()
    {
        // A blank stored key counts as not configured. The setup button is visible only while the
        // key is missing.
        var hasKey = !string.IsNullOrWhiteSpace(_secrets.LoadSecret("qwenmt-api-key"));
        KeyStatus.Text = hasKey ? "API Key：已配置（本机加密保存）" : "API Key：未配置";
        KeyButton.Visibility = hasKey ? Visibility.Collapsed : Visibility.Visible;
    }
}
