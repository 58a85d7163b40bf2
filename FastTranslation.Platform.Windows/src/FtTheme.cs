/*
 * Builds one shared WPF resource dictionary of frozen solid brushes from the active palette, plus
 * button styles and stroke icons whose colors refer to those brushes by key, not by value. Windows
 * merge the dictionary through Attach. Elements reach the brushes through Bind or DynamicResource
 * setters, so Refresh can swap brushes in place and every attached window repaints without any
 * style being rebuilt. The Keys constants are the only link between the palette writer and the
 * consumers, so a consumer key must match one written by ApplyPalette to resolve.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace FastTranslation.Platform.Windows;

/// <summary>
/// 内部设计体系的 WPF 载体：控件样式 + 图标矢量源。
/// 颜色来自 <see cref="ThemePalette"/>、经 <see cref="DynamicResourceExtension"/> 绑定：画板切换只改资源即刷新。
/// 禁渐变、平面分隔、线条图标。
/// </summary>
internal static class FtTheme
{
    /// <summary>
    /// Built once during static initialization from whatever palette is active at that moment. The
    /// same instance is merged into every attached window, so Refresh mutating it reaches all of
    /// them at once.
    /// </summary>
    internal static readonly ResourceDictionary Resources = CreateResources();
    /// <summary>
    /// A comma-separated family list: WPF falls back to the second family for glyphs the first one
    /// lacks, such as the CJK button labels.
    /// </summary>
    internal static readonly FontFamily UiFont = new("Segoe UI, Microsoft YaHei UI");

    /// <summary>按 <see cref="ThemePalette.Active"/> 生成画板资源（键名不变，样式/模板全部跟随）。</summary>
    private static ResourceDictionary CreateResources()
    {
        var resources = new ResourceDictionary();
        ApplyPalette(resources);
        return resources;
    }

    /// <summary>挂载共享资源：跨窗口共享一份已冻结的画刷/样式/模板，不逐窗口复制。</summary>
    internal static void Attach(Window window)
    {
        // The membership check stops repeated Attach calls on the same window from merging the
        // dictionary twice.
        if (!window.Resources.MergedDictionaries.Contains(Resources))
            window.Resources.MergedDictionaries.Add(Resources);
    }

    /// <summary>
    /// 把目标属性绑定到画刷资源。采用 <see cref="FrameworkElement.SetResourceReference"/> 动态引用，
    /// 换肤后资源一变，属性即跟随刷新。
    /// </summary>
    internal static T Bind<T>(this T element, DependencyProperty property, string resourceKey)
        where T : FrameworkElement
    {
        // A resource reference is resolved by key at runtime through the element's tree, so the
        // brush is found once that tree reaches a dictionary holding the key, such as a window
        // that called Attach. Returning the element allows chained calls such as
        // Bind(...).Bind(...).
        element.SetResourceReference(property, resourceKey);
        return element;
    }

    /// <summary>换肤后按当前画板改写共享资源里的画刷。</summary>
    internal static void Refresh() => ApplyPalette(Resources);

    /// <summary>
    /// Writes one brush for each of the 17 Keys constants from the matching palette string. A
    /// single unparsable color throws partway through, and the keys after it keep their previous
    /// brushes.
    /// </summary>
    private static void ApplyPalette(ResourceDictionary resources)
    {
        var palette = ThemePalette.Active;
        Set(resources, Keys.Brand, palette.Brand);
        Set(resources, Keys.BrandHover, palette.BrandHover);
        Set(resources, Keys.BrandPressed, palette.BrandPressed);
        Set(resources, Keys.BrandFill, palette.BrandFill);
        Set(resources, Keys.OnBrandText, palette.OnBrandText);
        Set(resources, Keys.Accent, palette.Accent);
        Set(resources, Keys.WindowBg, palette.WindowBg);
        Set(resources, Keys.Surface, palette.Surface);
        Set(resources, Keys.Hair, palette.Hair);
        Set(resources, Keys.HairStrong, palette.HairStrong);
        Set(resources, Keys.BorderStrong, palette.BorderStrong);
        Set(resources, Keys.Hover, palette.Hover);
        Set(resources, Keys.TextPrimary, palette.TextPrimary);
        Set(resources, Keys.TextSecondary, palette.TextSecondary);
        Set(resources, Keys.TextMuted, palette.TextMuted);
        Set(resources, Keys.Danger, palette.Danger);
        Set(resources, Keys.Notice, palette.Notice);
    }

    private static void Set(ResourceDictionary resources, string key, string hex)
    {
        // Accepts strings ColorConverter understands, for example "#RRGGBB" or "#AARRGGBB", and
        // unboxes the result to Color.
        var color = (Color)ColorConverter.ConvertFromString(hex)!;
        // Skipping an unchanged color leaves the existing entry alone, so a refresh that changes
        // only a few palette fields does not make the other resource references update. A missing
        // key reads as null, fails the pattern and gets a new brush.
        if (resources[key] is SolidColorBrush { Color: var current } && current == color) return;
        var brush = new SolidColorBrush(color);
        // A frozen brush can be shared by every window and element using this dictionary, but it
        // can no longer change. A new color is therefore stored as a new brush rather than by
        // editing Color.
        brush.Freeze();
        // Replacing the entry is what notifies every resource reference to this key, so bound
        // properties repaint with the new brush.
        resources[key] = brush;
    }

    // 共用控制模板：圆角底/1px 描边由画刷容器统一绘制，前景文字居中。
    private static ControlTemplate ButtonTemplate(CornerRadius corner)
    {
        // Each call builds a separate template. Because Background, BorderBrush, BorderThickness
        // and Padding are template-bound, the style setters and triggers on the Button decide what
        // this Border actually paints.
        var border = new FrameworkElementFactory(typeof(Border), "bd");
        border.SetValue(Border.CornerRadiusProperty, corner);
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(content);
        return new ControlTemplate(typeof(Button)) { VisualTree = border };
    }

    /// <summary>透明底幽灵按钮：hover 填浅底，按下填品牌浅底。</summary>
    internal static Style PillGhost() => TemplateStyle(
        bgKey: null, fgKey: Keys.TextPrimary, borderKey: null,
        corner: new CornerRadius(6),
        hoverBgKey: Keys.Hover, hoverBorderKey: null, pressedBgKey: Keys.BrandFill, hoverFgKey: null);

    /// <summary>描边次按钮：surface 底、强描边；hover 换底并描 accent 边。</summary>
    internal static Style Ghost() => TemplateStyle(
        bgKey: Keys.Surface, fgKey: Keys.TextPrimary, borderKey: Keys.BorderStrong, corner: new CornerRadius(6),
        hoverBgKey: Keys.Hover, hoverBorderKey: Keys.Accent, pressedBgKey: Keys.BrandFill);

    /// <summary>品牌实心主按钮；禁用时转为灰底灰字。</summary>
    internal static Style Primary() => TemplateStyle(
        bgKey: Keys.Brand, fgKey: Keys.OnBrandText, borderKey: Keys.Brand, corner: new CornerRadius(6),
        hoverBgKey: Keys.BrandHover, hoverBorderKey: null, pressedBgKey: Keys.BrandPressed,
        disabledBgKey: Keys.HairStrong, disabledFgKey: Keys.TextSecondary);

    /// <summary>圆角幽灵图标钮：hover 时字色转为主文字色。</summary>
    internal static Style RoundGhost() => TemplateStyle(
        bgKey: null, fgKey: Keys.TextSecondary, borderKey: null, corner: new CornerRadius(12),
        hoverBgKey: Keys.Hover, hoverBorderKey: null, pressedBgKey: Keys.BrandFill, hoverFgKey: Keys.TextPrimary);

    // 替换 ButtonBase 默认模板，统一成纯色块 + 悬停换色 + 禁用灰态。
    private static Style TemplateStyle(
        string? bgKey, string fgKey, string? borderKey, CornerRadius corner,
        string hoverBgKey, string? hoverBorderKey, string pressedBgKey,
        string? hoverFgKey = null,
        string? disabledBgKey = null, string? disabledFgKey = null)
    {
        // Colors are set by resource key, so the returned Style stays valid across palette changes
        // and never needs to be rebuilt.
        var style = new Style(typeof(Button));
        style.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension(fgKey)));
        style.Setters.Add(new Setter(Control.FontSizeProperty, 12d));
        style.Setters.Add(new Setter(FrameworkElement.CursorProperty, Cursors.Hand));
        // Not focusable, so clicking does not move keyboard focus onto the button.
        style.Setters.Add(new Setter(UIElement.FocusableProperty, false));
        style.Setters.Add(new Setter(Control.TemplateProperty, ButtonTemplate(corner)));
        // A null bgKey yields Transparent rather than no brush. A Border with a null Background
        // takes no mouse hits over its empty area, and hover would then fire only over the
        // content.
        style.Setters.Add(new Setter(Control.BackgroundProperty,
            bgKey is null ? Brushes.Transparent : new DynamicResourceExtension(bgKey)));

        if (borderKey is not null)
        {
            style.Setters.Add(new Setter(Control.BorderBrushProperty, new DynamicResourceExtension(borderKey)));
            style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
        }
        else
        {
            // Without a border key the thickness is set to zero explicitly, so no outline space is
            // reserved.
            style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
        }

        // Hover, pressed and disabled triggers are added in that order, and when several are
        // active the later one wins on a shared property. For example, a hovered and pressed
        // Primary button shows BrandPressed, not BrandHover.
        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension(hoverBgKey)));
        if (hoverBorderKey != null)
            hover.Setters.Add(new Setter(Control.BorderBrushProperty, new DynamicResourceExtension(hoverBorderKey)));
        if (hoverFgKey != null)
            hover.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension(hoverFgKey)));
        style.Triggers.Add(hover);

        var pressed = new Trigger { Property = ButtonBase.IsPressedProperty, Value = true };
        pressed.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension(pressedBgKey)));
        style.Triggers.Add(pressed);

        var disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        if (disabledBgKey != null)
            disabled.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension(disabledBgKey)));
        // 有指定禁用前景就跟随主题资源；否则退回透明度压暗。
        if (disabledFgKey != null)
        {
            disabled.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension(disabledFgKey)));
        }
        else
        {
            // Opacity dims the icon and text together, for styles that have no dedicated disabled
            // foreground.
            disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.45));
        }
        // 有禁用底色且带描边时，描边随禁用底色一起变，避免灰块外留一圈原色边。
        if (disabledBgKey != null && borderKey != null)
        {
            disabled.Setters.Add(new Setter(Control.BorderBrushProperty, new DynamicResourceExtension(disabledBgKey)));
        }
        style.Triggers.Add(disabled);

        return style;
    }

    /// <summary>几何图标（矢量，无 PNG），描边色跟随指定的画刷资源。</summary>
    internal static Path Icon(string data, string strokeKey)
    {
        // Only Stroke is set and Fill stays unset, so figures draw as lines. Stretch.Uniform fits
        // the geometry into 14 by 14 whatever coordinate range the markup uses. Geometry.Parse
        // throws on malformed markup.
        var path = new Path
        {
            Data = Geometry.Parse(data),
            StrokeThickness = 1.5,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            Width = 14,
            Height = 14,
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The stroke follows the palette through a resource reference, so the icon recolors on
        // Refresh.
        return path.Bind(Shape.StrokeProperty, strokeKey);
    }

    /// <summary>
    /// Resource key strings shared by ApplyPalette and by every Bind or DynamicResource consumer.
    /// </summary>
    internal static class Keys
    {
        internal const string Brand = "FtBrandBrush";
        internal const string BrandHover = "FtBrandHoverBrush";
        internal const string BrandPressed = "FtBrandPressedBrush";
        internal const string BrandFill = "FtBrandFillBrush";
        internal const string OnBrandText = "FtOnBrandTextBrush";
        internal const string Accent = "FtAccentBrush";
        internal const string WindowBg = "FtWindowBgBrush";
        internal const string Surface = "FtSurfaceBrush";
        internal const string Hair = "FtHairBrush";
        internal const string HairStrong = "FtHairStrongBrush";
        internal const string BorderStrong = "FtBorderStrongBrush";
        internal const string Hover = "FtHoverBrush";
        internal const string TextPrimary = "FtTextPrimaryBrush";
        internal const string TextSecondary = "FtTextSecondaryBrush";
        internal const string TextMuted = "FtTextMutedBrush";
        internal const string Danger = "FtDangerBrush";
        internal const string Notice = "FtNoticeBrush";
    }

    /// <summary>
    /// Path markup strings consumed by Icon, which parses each one and scales it uniformly into its
    /// 14 by 14 box.
    /// </summary>
    internal static class Icons
    {
        internal const string Copy = "M 5.5,5.5 V 4 A 2,2 0 0 1 7.5,2 H 12 A 2,2 0 0 1 14,4 V 8.5 A 2,2 0 0 1 12,10.5 H 10.5 M 10.5,5.5 H 4 A 2,2 0 0 0 2,7.5 V 12 A 2,2 0 0 0 4,14 H 10.5 A 2,2 0 0 0 12.5,12 V 7.5 A 2,2 0 0 0 10.5,5.5 Z";
        internal const string Bolt = "M 9.5,1.5 L 3.5,9.5 H 7.5 L 6.5,14.5 L 12.5,6.5 H 8.5 Z";
        internal const string Viewfinder = "M 2,6.5 V 4 A 2,2 0 0 1 4,2 H 6.5 M 9.5,2 H 12 A 2,2 0 0 1 14,4 V 6.5 M 14,9.5 V 12 A 2,2 0 0 1 12,14 H 9.5 M 6.5,14 H 4 A 2,2 0 0 1 2,12 V 9.5 M 10.4,8 A 2.4,2.4 0 1 1 5.6,8 A 2.4,2.4 0 1 1 10.4,8 Z";
    }
}
