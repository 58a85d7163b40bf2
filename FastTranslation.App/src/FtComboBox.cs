/*
 * A ComboBox that exposes DotBrush and PrefixText for its template to bind to. It opens and closes
 * its drop-down from the template's PART_Toggle button instead of the default toggle handling.
 */
namespace FastTranslation.App;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

/// <summary>
/// 设置页下拉：带圆点画刷与可选前缀文本；点击模板中的 PART_Toggle 即可展开或收起。
/// </summary>
public sealed class FtComboBox : ComboBox
{
    public static readonly DependencyProperty DotBrushProperty =
        DependencyProperty.Register(nameof(DotBrush), typeof(Brush), typeof(FtComboBox));

    /// <summary>显示在当前项前面的前缀文本。</summary>
    public static readonly DependencyProperty PrefixTextProperty =
        DependencyProperty.Register(nameof(PrefixText), typeof(string), typeof(FtComboBox));

    private ToggleButton? _toggle;

    public Brush? DotBrush
    {
        get => (Brush?)this.GetValue(DotBrushProperty);
        set => this.SetValue(DotBrushProperty, value);
    }

    public string? PrefixText
    {
        get => (string?)this.GetValue(PrefixTextProperty);
        set => this.SetValue(PrefixTextProperty, value);
    }

    public FtComboBox()
    {
        // A preview event fires before inner elements handle the press, so the combo takes focus
        // even when the click lands on the toggle.
        this.PreviewMouseLeftButtonDown += (_, _) => this.Focus();
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // OnApplyTemplate can run again when the template changes; unhooking first keeps the old
        // toggle from also flipping the drop-down.
        if (this._toggle is not null)
        {
            this._toggle.Click -= this.OnToggleClick;
        }

        // If the part is missing or is not a ToggleButton, no click handler is attached.
        this._toggle = this.GetTemplateChild("PART_Toggle") as ToggleButton;
        if (this._toggle is not null)
        {
            this._toggle.Click += this.OnToggleClick;
        }
    }

    private void OnToggleClick(object sender, RoutedEventArgs e)
    {
        this.IsDropDownOpen = !this.IsDropDownOpen;
    }
}
