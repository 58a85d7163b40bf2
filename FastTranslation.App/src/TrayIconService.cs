using System.IO;
using Forms = System.Windows.Forms;

namespace FastTranslation.App;

/// <summary>
/// The tray icon and its menu. Every menu entry is an event the App handles; nothing here knows
/// about windows or settings.
/// </summary>
public sealed class TrayIconService : IDisposable
{
    private readonly Forms.NotifyIcon _icon;
    private readonly Forms.ToolStripMenuItem _captureItem;
    private readonly System.Drawing.Icon _image;

    public event Action? SettingsRequested;
    public event Action? MainWindowRequested;
    public event Action? UpdateRequested;
    public event Action? AccountRequested;
    public event Action? NotesRequested;
    public event Action? ExitRequested;
    public event Action? ScreenshotTranslateRequested;
    public event Action? SpeechRequested;
    public event Action<bool>? CaptureToggled;

    /// <param name="icon">The .ico bytes; null (resource missing) falls back to the system's application icon.</param>
    public TrayIconService(byte[]? icon)
    {
        _image = LoadIcon(icon);
        _captureItem = new Forms.ToolStripMenuItem("取词") { CheckOnClick = true, Checked = true };
        _captureItem.CheckedChanged += (_, _) => CaptureToggled?.Invoke(_captureItem.Checked);
        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add("打开主界面", null, (_, _) => MainWindowRequested?.Invoke());
        menu.Items.Add(_captureItem);
        menu.Items.Add("截图翻译", null, (_, _) => ScreenshotTranslateRequested?.Invoke());
        menu.Items.Add("语音翻译", null, (_, _) => SpeechRequested?.Invoke());
        menu.Items.Add(new Forms.ToolStripSeparator());
        menu.Items.Add("单词本", null, (_, _) => NotesRequested?.Invoke());
        menu.Items.Add("账号", null, (_, _) => AccountRequested?.Invoke());
        menu.Items.Add("设置", null, (_, _) => SettingsRequested?.Invoke());
        menu.Items.Add("检查更新", null, (_, _) => UpdateRequested?.Invoke());
        menu.Items.Add(new Forms.ToolStripSeparator());
        menu.Items.Add("退出", null, (_, _) => ExitRequested?.Invoke());
        _icon = new Forms.NotifyIcon { Icon = _image, ContextMenuStrip = menu };
        _icon.MouseClick += (_, e) =>
        {
            if (e.Button == Forms.MouseButtons.Left)
                MainWindowRequested?.Invoke();
        };
    }

    public void Show(string tooltip)
    {
        SetTooltip(tooltip);
        _icon.Visible = true;
    }

    /// <summary>
    /// Follows a switch made elsewhere (the main window). The toggle this raises finds the state
    /// already in force.
    /// </summary>
    public void SetCaptureChecked(bool enabled) => _captureItem.Checked = enabled;

    /// <summary>NotifyIcon refuses texts of 128 characters or more; longer ones are cut.</summary>
    public void SetTooltip(string tooltip) =>
        _icon.Text = tooltip.Length > 127 ? tooltip[..127] : tooltip;

    public void ShowBalloon(string title, string text) =>
        _icon.ShowBalloonTip(4000, title, text, Forms.ToolTipIcon.Info);

    public void Dispose()
    {
        _icon.Visible = false;
        _icon.ContextMenuStrip?.Dispose();
        _icon.Dispose();
        _image.Dispose();
    }

    private static System.Drawing.Icon LoadIcon(byte[]? bytes)
    {
        if (bytes is { Length: > 0 })
        {
            try
            {
                using var stream = new MemoryStream(bytes);
                return new System.Drawing.Icon(stream);
            }
            catch (ArgumentException)
            {
            }
        }
        return (System.Drawing.Icon)System.Drawing.SystemIcons.Application.Clone();
    }
}
