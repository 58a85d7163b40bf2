/*
 * Rebuilds the app's theme brushes and effects from the active ThemePalette and writes them into
 * the application's resource dictionary under fixed keys. Apply first switches the palette, then
 * passes each colour string to a helper that parses the hex, builds a frozen brush, gradient or
 * drop shadow, and stores it under its key. Solid colours go through Set, which skips the write
 * when the stored brush already has that colour; gradients, glows, shadows and grade hover brushes
 * are replaced on every call. With no running Application, the palette still switches but no
 * resources are written.
 */
using System.Windows;
using System.Windows.Media;
using FastTranslation.Platform.Windows;

namespace FastTranslation.App;

/// <summary>Pushes <see cref="ThemePalette"/> into the WPF resources the XAML references. Every layer
/// reads these names, so setting them all is the whole job.</summary>
internal static class ThemeBridge
{
    internal static void Apply(AppTheme theme, string? accent = null)
    {
        // The palette switch comes before the resource check, so ThemePalette.Active and Current
        // reflect the new theme even when there is no Application to push it into.
        ThemePalette.Use(theme, accent);
        var c = ThemePalette.Active;
        var resources = global::System.Windows.Application.Current?.Resources;
        if (resources is null)
            return;

        Set(resources, "BrandBrush", c.Brand);
        Set(resources, "BrandHoverBrush", c.BrandHover);
        Set(resources, "BrandPressedBrush", c.BrandPressed);
        Set(resources, "BrandFillBrush", c.BrandFill);
        Set(resources, "BrandFillHoverBrush", c.BrandFillHover);
        Set(resources, "AccentBrush", c.Accent);
        Set(resources, "WindowBgBrush", c.WindowBg);
        Set(resources, "SurfaceBrush", c.Surface);
        Set(resources, "HairBrush", c.Hair);
        Set(resources, "HairStrongBrush", c.HairStrong);
        Set(resources, "BorderStrongBrush", c.BorderStrong);
        Set(resources, "HoverBrush", c.Hover);
        Set(resources, "TextPrimaryBrush", c.TextPrimary);
        Set(resources, "TextSecondaryBrush", c.TextSecondary);
        Set(resources, "TextMutedBrush", c.TextMuted);
        Set(resources, "DangerBrush", c.Danger);
        Set(resources, "OnBrandTextBrush", c.OnBrandText);
        Set(resources, "BrandTextBrush", c.BrandText);

        // Each grade produces four keys: its colour, fill and border brushes plus a hover brush
        // derived from the fill and the colour.
        SetGrade(resources, "Known", c.GradeKnown, c.GradeKnownFill, c.GradeKnownBorder);
        SetGrade(resources, "Familiar", c.GradeFamiliar, c.GradeFamiliarFill, c.GradeFamiliarBorder);
        SetGrade(resources, "Fuzzy", c.GradeFuzzy, c.GradeFuzzyFill, c.GradeFuzzyBorder);
        SetGrade(resources, "Forgot", c.GradeForgot, c.GradeForgotFill, c.GradeForgotBorder);
        // The selected-grade text colour is not read from the palette: it is a fixed dark value on
        // Washi and white on every other theme.
        Set(resources, "GradeSelectedTextBrush", ThemePalette.Current == AppTheme.Washi ? "#101820" : "#FFFFFF");

        // A three-stop diagonal from top-left to bottom-right; PageTo sits at 0.58, so the first
        // colour blends over a little more than half the span.
        SetGradient(resources, "PageGradientBrush", (c.PageFrom, 0), (c.PageTo, 0.58), (c.PageEnd, 1),
            new Point(0, 0), new Point(1, 1));
        // This goes through the y1/y2 overload, so the gradient runs from (0,0) to (1,1).
        SetGradient(resources, "SidebarGradientBrush", c.SidebarFrom, c.SidebarTo, 0, 1);
        SetGradient(resources, "BrandGradientBrush", c.Brand, c.BrandPressed, new Point(0, 0), new Point(1, 1));
        // The logo bolt rule: high contrast against either wash, unlike the sidebar hairline.
        SetGradient(resources, "BoltRuleBrush", c.BoltFrom, c.BoltTo, new Point(0, 0), new Point(0.35, 1));

        // Both glows are radial fades from the given colour to the same colour at zero alpha (see
        // SetGlow).
        SetGlow(resources, "GlowBrandBrush", c.GlowBrand);
        SetGlow(resources, "GlowWarmBrush", c.GlowWarm);

        Set(resources, "GlassBrush", c.Glass);
        Set(resources, "GlassEdgeBrush", c.GlassEdge);
        Set(resources, "WarmBrush", c.Warm);
        // Depth that makes a surface read apart from the canvas; washi gets its own shadow weights.
        {
            var washi = ThemePalette.Current == AppTheme.Washi;
            // The weight scales the shadow colour's own alpha. For example, a hex alpha of 0x80
            // (128) with the non-washi 0.85 gives 128/255 × 0.85 ≈ 0.43 opacity.
            SetDropShadow(resources, "CardShadowEffect", c.Shadow, washi ? 0.70 : 0.85, 34, 9);
            SetDropShadow(resources, "GlassShadowEffect", c.Shadow, washi ? 0.60 : 0.70, 30, 7);
            SetDropShadow(resources, "NavGlowEffect", c.Brand, washi ? 0.30 : 0.34, 18, 6);
            // Ukiyo-e prints rest on case paper, not on the ground colour: a pale wash behind the
            // page and a warm tinted sheet behind the scene and the hero panel.
            SetRadial(resources, "StageWashBrush", c.Surface, washi ? c.WindowBg : "#F2F7FF", new Point(0.5, 0.34), 0.78);
            SetLinear(resources, "TileGradientBrush", washi ? c.BrandFill : "#EFF4FF", washi ? c.Surface : "#E1EAFF",
                new Point(0, 0), new Point(1, 1));
            SetLinear(resources, "HeroPanelBrush", c.Surface, washi ? c.WindowBg : c.Warm, new Point(0, 0), new Point(1, 1));
        }
    }

    private static void SetLinear(ResourceDictionary resources, string key, string from, string to, Point start, Point end)
    {
        var brush = new LinearGradientBrush { StartPoint = start, EndPoint = end };
        brush.GradientStops.Add(new GradientStop(Parse(from), 0));
        brush.GradientStops.Add(new GradientStop(Parse(to), 1));
        // Freezing makes the brush immutable and shareable across threads, so a later theme change
        // stores a new object under the key instead of editing this one.
        brush.Freeze();
        resources[key] = brush;
    }

    private static void SetRadial(ResourceDictionary resources, string key, string inner, string outer, Point center, double radius)
    {
        // Setting GradientOrigin equal to Center keeps the fade symmetric. The radius is relative
        // to the element's bounds, so 0.78 reaches a little past the edges from the given centre.
        var brush = new RadialGradientBrush { Center = center, GradientOrigin = center, RadiusX = radius, RadiusY = radius };
        brush.GradientStops.Add(new GradientStop(Parse(inner), 0));
        brush.GradientStops.Add(new GradientStop(Parse(outer), 1));
        brush.Freeze();
        resources[key] = brush;
    }

    /// <summary>
    /// A string the converter can't read throws, which stops Apply partway; keys written before
    /// that point keep their new values.
    /// </summary>
    private static Color Parse(string hex) => (Color)ColorConverter.ConvertFromString(hex);

    private static void SetGradient(ResourceDictionary resources, string key,
        (string Color, double Stop) from, (string Color, double Stop) mid, (string Color, double Stop) to,
        Point start, Point end)
    {
        // Unlike the two-stop helpers, the stop offsets here come from the caller.
        var brush = new LinearGradientBrush { StartPoint = start, EndPoint = end };
        brush.GradientStops.Add(new GradientStop(Parse(from.Color), from.Stop));
        brush.GradientStops.Add(new GradientStop(Parse(mid.Color), mid.Stop));
        brush.GradientStops.Add(new GradientStop(Parse(to.Color), to.Stop));
        brush.Freeze();
        resources[key] = brush;
    }

    private static void SetGlow(ResourceDictionary resources, string key, string hex)
    {
        var rgb = Parse(hex);
        var brush = new RadialGradientBrush
        {
            Center = new Point(0.35, 0.35),
            GradientOrigin = new Point(0.35, 0.35),
            RadiusX = 0.68,
            RadiusY = 0.68
        };
        brush.GradientStops.Add(new GradientStop(rgb, 0));
        // Fading to the same RGB at zero alpha keeps the edge from drifting toward another hue,
        // which would happen when fading to a transparent white.
        brush.GradientStops.Add(new GradientStop(Color.FromArgb(0, rgb.R, rgb.G, rgb.B), 1));
        brush.Freeze();
        resources[key] = brush;
    }

    /// <summary>RGB of the channel with its alpha folded into the effect, so a single knob (<paramref name="weight"/>)
    /// scales how present the shadow is regardless of what alpha the hex carries.</summary>
    private static void SetDropShadow(ResourceDictionary resources, string key, string hex, double weight, double blur, double depth)
    {
        // The parsed alpha is split off: RGB becomes the effect colour, and the alpha becomes part
        // of Opacity.
        var c = Parse(hex);
        var effect = new System.Windows.Media.Effects.DropShadowEffect
        {
            Color = Color.FromRgb(c.R, c.G, c.B),
            Opacity = c.A / 255.0 * weight,
            BlurRadius = blur,
            ShadowDepth = depth,
            Direction = 270,                                   // below, never to the side
            RenderingBias = System.Windows.Media.Effects.RenderingBias.Performance
        };
        effect.Freeze();
        resources[key] = effect;
    }

    private static void Set(ResourceDictionary resources, string key, string hex)
    {
        var color = (Color)ColorConverter.ConvertFromString(hex);
        // The ResourceDictionary indexer returns null for a missing key, so a first-time key falls
        // through and is created. An unchanged colour leaves the existing brush object in place.
        if (resources[key] is SolidColorBrush existing && existing.Color == color)
            return;
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        resources[key] = brush;
    }

    /// <summary>The hover brush is the fill moved a fifth of the way toward the grade colour, so theme
    /// and accent changes keep the two in step instead of freezing a stale midway value.</summary>
    private static void SetGrade(ResourceDictionary resources, string name, string grade, string fill, string border)
    {
        // The fill and grade strings are parsed twice, once inside Set and once below for the
        // hover blend.
        Set(resources, "Grade" + name + "Brush", grade);
        Set(resources, "Grade" + name + "FillBrush", fill);
        Set(resources, "Grade" + name + "BorderBrush", border);
        var light = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(fill);
        var dark = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(grade);
        // Each channel is fill + (grade − fill) × 0.2. For example, a fill channel of 255 and a
        // grade channel of 0 gives 255 − 51 = 204. The result always lies between the two
        // endpoints, so the byte cast can't overflow; it truncates any fraction.
        const double lift = 0.2;
        var hover = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(
            (byte)(light.R + (dark.R - light.R) * lift),
            (byte)(light.G + (dark.G - light.G) * lift),
            (byte)(light.B + (dark.B - light.B) * lift)));
        hover.Freeze();
        // Assigned directly rather than through Set, so the hover brush is replaced on every call
        // even when its colour is unchanged.
        resources["Grade" + name + "HoverBrush"] = hover;
    }

    /// <summary>
    /// Only the vertical positions vary: x always spans the full width, from 0 at the start to 1 at
    /// the end.
    /// </summary>
    private static void SetGradient(ResourceDictionary resources, string key, string fromHex, string toHex,
        double y1, double y2) => SetGradient(resources, key, fromHex, toHex, new Point(0, y1), new Point(1, y2));

    private static void SetGradient(ResourceDictionary resources, string key, string fromHex, string toHex,
        Point start, Point end)
    {
        // This is a two-stop gradient with its end colours at offsets 0 and 1.
        var brush = new LinearGradientBrush { StartPoint = start, EndPoint = end };
        brush.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString(fromHex), 0));
        brush.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString(toHex), 1));
        brush.Freeze();
        resources[key] = brush;
    }
}
