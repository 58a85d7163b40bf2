using System.Windows;

namespace FastTranslation.App;

/// <summary>
/// Marks the sidebar button of the page on show; styles and triggers read IsActive to highlight it.
/// </summary>
public static class SidebarState
{
    public static readonly DependencyProperty IsActiveProperty = DependencyProperty.RegisterAttached(
        "IsActive", typeof(bool), typeof(SidebarState), new FrameworkPropertyMetadata(false));

    public static bool GetIsActive(DependencyObject element) => (bool)element.GetValue(IsActiveProperty);

    public static void SetIsActive(DependencyObject element, bool value) => element.SetValue(IsActiveProperty, value);
}
