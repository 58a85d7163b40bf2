using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace FastTranslation.App;

/// <summary>
/// A <see cref="ComboBox"/> with an optional accent dot and a muted prefix label.
/// A left click anywhere focuses it, and the template's <c>PART_Toggle</c> button
/// toggles the dropdown.
/// </summary>
public sealed class FtComboBox : ComboBox
{
    private ToggleButton? _toggle;

    public FtComboBox()
    {
        // Preview runs before the template's parts handle the click, so focus moves even when a
        // child button swallows the press.
        PreviewMouseLeftButtonDown += (_, _) => Focus();
    }

    public static readonly DependencyProperty DotBrushProperty =
        DependencyProperty.Register(nameof(DotBrush), typeof(Brush), typeof(FtComboBox));

    public static readonly DependencyProperty PrefixTextProperty =
        DependencyProperty.Register(nameof(PrefixText), typeof(string), typeof(FtComboBox));

    /// <summary>
    /// The brush of the accent dot drawn inside the box.
    /// </summary>
    public Brush? DotBrush
    {
        get => (Brush?)GetValue(DotBrushProperty);
        set => SetValue(DotBrushProperty, value);
    }

    /// <summary>
    /// A short muted word drawn before the selection.
    /// </summary>
    public string? PrefixText
    {
        get => (string?)GetValue(PrefixTextProperty);
        set => SetValue(PrefixTextProperty, value);
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // The template can be applied more than once; unhooking the old toggle keeps a stale part
        // from still flipping the dropdown.
        if (_toggle is not null) _toggle.Click -= OnToggleClick;
        _toggle = GetTemplateChild("PART_Toggle") as ToggleButton;
        if (_toggle is not null) _toggle.Click += OnToggleClick;
    }

    /// <summary>
    /// The click toggles the state instead of setting it, so a second click on the button closes
    /// the open dropdown.
    /// </summary>
    private void OnToggleClick(object sender, RoutedEventArgs e) => IsDropDownOpen = !IsDropDownOpen;
}
