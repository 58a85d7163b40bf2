/*
 * Hosts the AuthPanel as a standalone login dialog that fits the screen's work area. Successful
 * closes, made through CloseProgrammatically, are told apart from user closes, and only user
 * closes raise Cancelled.
 */
namespace FastTranslation.App;

using System.Windows;
using FastTranslation.Core.Account;
using FastTranslation.Platform.Windows;

public sealed partial class AuthWindow : Window
{
    private bool _closingProgrammatically;

    /// <summary>用户取消了但还没登录（点关闭按钮或 Esc）。</summary>
    public event Action? Cancelled;

    public AuthWindow(AccountCoordinator account, AuthPanelMode initialMode = AuthPanelMode.Login)
    {
        InitializeComponent();
        WindowChrome.Apply(this);
        // 工作区较小时收紧窗口宽度和最大高度，避免窗口被裁掉
        var area = SystemParameters.WorkArea;
        // Example: with a 1000-pixel-wide work area, the width is capped at max(400, 976) = 976;
        // even on tiny screens it never drops below 400.
        this.Width = Math.Min(this.Width, Math.Max(400, area.Width - 24));
        this.MaxHeight = Math.Max(420, area.Height - 24);
        this.AuthForm.Initialize(account);
        this.AuthForm.SetStandaloneDialog(true);
        this.AuthForm.SetDefaultSubmit(true);
        this.AuthForm.SetMode(initialMode);
        this.Loaded += (_, _) => this.AuthForm.FocusInitial();
        // 尺寸变化时保持窗口底边在工作区内
        this.SizeChanged += (_, _) => this.ClampToWorkArea();
    }

    internal void SetMode(AuthPanelMode mode) => this.AuthForm.SetMode(mode);

    /// <summary>登录成功后关闭，不触发 <see cref="Cancelled"/>。</summary>
    public void CloseProgrammatically()
    {
        // The flag must be set before Close, because Close raises OnClosed before it returns.
        _closingProgrammatically = true;
        this.Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        if (!_closingProgrammatically)
        {
            this.Cancelled?.Invoke();
        }
    }

    private void ClampToWorkArea()
    {
        var area = SystemParameters.WorkArea;
        if (this.Top + this.ActualHeight > area.Bottom)
        {
            // Example: with a work-area bottom of 1040, Top 700 and height 400, Top becomes
            // max(area.Top, 640) = 640. The window is only ever moved up, and never above the work
            // area's top.
            this.Top = Math.Max(area.Top, area.Bottom - this.ActualHeight);
        }
    }
}
