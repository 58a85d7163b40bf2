/*
 * Applies a theme by first switching the shared ThemePalette to the given theme and accent, then
 * writing frozen brushes built from its active colours into the application's resource dictionary
 * under fixed keys. Solid colours go through Set, while gradients, glows and the grade hover tones
 * are rebuilt as new frozen brushes on every call. A few title-bar and tile colours are literal
 * hex values picked by whether the palette is dark. If no Application is current, the palette is
 * still switched but no resource is written.
 */
using System.Windows;
using System.Windows.Media;
using FastTranslation.Platform.Windows;

namespace FastTranslation.App;

/// <summary>
/// Rewrites the application's brush resources from the platform-neutral palette. Every binding in
/// XAML reads a DynamicResource, so every window tracks the active theme without per-window effort.
///
/// Solid brushes are only replaced when their colour actually differs.
/// </summary>
internal static class ThemeBridge
{
    internal static void Apply(AppTheme theme, string? accent = null)
    {
        // Use must run first: Active, Current and CurrentAccent are all read after it, so calling
        // it later would paint the previous theme.
        ThemePalette.Use(theme, accent);
        var colors = ThemePalette.Active;
        var resources = System.Windows.Application.Current?.Resources;
        // Returning here still leaves ThemePalette switched, so palette state and resources can
        // disagree when no WPF application exists.
        if (resources is null) return;

        Set(resources, "BrandBrush",            colors.Brand);
        Set(resources, "BrandHoverBrush",       colors.BrandHover);
        Set(resources, "BrandPressedBrush",     colors.BrandPressed);
        Set(resources, "BrandFillBrush",        colors.BrandFill);
        Set(resources, "BrandFillHoverBrush",   colors.BrandFillHover);
        Set(resources, "AccentBrush",           colors.Accent);
        Set(resources, "WindowBgBrush",         colors.WindowBg);
        Set(resources, "SurfaceBrush",          colors.Surface);
        Set(resources, "HairBrush",             colors.Hair);
        Set(resources, "HairStrongBrush",       colors.HairStrong);
        Set(resources, "BorderStrongBrush",     colors.BorderStrong);
        Set(resources, "HoverBrush",            colors.Hover);
        Set(resources, "TextPrimaryBrush",      colors.TextPrimary);
        Set(resources, "TextSecondaryBrush",    colors.TextSecondary);
        Set(resources, "TextMutedBrush",        colors.TextMuted);
        Set(resources, "DangerBrush",           colors.Danger);
        Set(resources, "OnBrandTextBrush",      colors.OnBrandText);
        Set(resources, "BrandTextBrush",        colors.BrandText);
        // Passes the accent as stored by ThemePalette.Use above rather than the raw accent
        // argument.
        var successToast = ThemePalette.SuccessToastFor(theme, ThemePalette.CurrentAccent);
        Set(resources, "ToastSuccessFillBrush",   successToast.Fill);
        Set(resources, "ToastSuccessBorderBrush", successToast.Border);
        Set(resources, "ToastSuccessGlyphBrush",  successToast.Glyph);

        // Each call writes four keys built from the name, e.g. GradeKnownBrush,
        // GradeKnownFillBrush, GradeKnownBorderBrush and GradeKnownHoverBrush.
        SetGrade(resources, "Known",    colors.GradeKnown,    colors.GradeKnownFill,    colors.GradeKnownBorder);
        SetGrade(resources, "Familiar", colors.GradeFamiliar, colors.GradeFamiliarFill, colors.GradeFamiliarBorder);
        SetGrade(resources, "Fuzzy",    colors.GradeFuzzy,    colors.GradeFuzzyFill,    colors.GradeFuzzyBorder);
        SetGrade(resources, "Forgot",   colors.GradeForgot,   colors.GradeForgotFill,   colors.GradeForgotBorder);
        // Keys off ThemePalette.Current rather than the theme argument, so it follows whatever Use
        // settled on.
        Set(resources, "GradeSelectedTextBrush",
            ThemePalette.Current == AppTheme.Dark ? "#101820" : "#FFFFFF");

        // Page gradient fades through a midpoint at 0.58.
        SetGradient(resources, "PageGradientBrush",
            (colors.PageFrom, 0), (colors.PageTo, 0.58), (colors.PageEnd, 1),
            new Point(0, 0), new Point(1, 1));
        // This overload maps y1 = 0 and y2 = 1 to points (0,0) and (1,1), so the sidebar gradient
        // runs diagonally.
        SetGradient(resources, "SidebarGradientBrush",
            colors.SidebarFrom, colors.SidebarTo, 0, 1);
        SetGradient(resources, "BrandGradientBrush",  colors.Brand, colors.BrandPressed,
            new Point(0, 0), new Point(1, 1));
        // An end point of (0.35, 1) keeps the gradient mostly vertical with a slight slant.
        SetGradient(resources, "BoltRuleBrush",        colors.BoltFrom,  colors.BoltTo,
            new Point(0, 0), new Point(0.35, 1));
        SetGlow(resources, "GlowBrandBrush", colors.GlowBrand);
        SetGlow(resources, "GlowWarmBrush",  colors.GlowWarm);
        Set(resources, "GlassBrush", colors.Glass);
        Set(resources, "GlassEdgeBrush", colors.GlassEdge);
        Set(resources, "WarmBrush", colors.Warm);

        // Custom title bar: glass material, scrim buttons, conventional-red close.
        var dark = ThemePalette.Current == AppTheme.Dark;
        // Because Set compares colours, re-applying the same theme leaves these brushes as the
        // same instances.
        Set(resources, "TitleBarGlassBrush", dark ? "#8A1F242C" : "#9EFFFFFF");
        Set(resources, "TitleBarButtonHoverBrush", dark ? "#1AFFFFFF" : "#141B2536");
        Set(resources, "TitleBarButtonPressedBrush", dark ? "#28FFFFFF" : "#221B2536");
        Set(resources, "TitleBarCloseHoverBrush", "#DC2626");
        Set(resources, "TitleBarClosePressedBrush", "#B91C1C");
        Set(resources, "TitleBarCloseIconBrush", "#FFFFFF");
        // Centre (0.5, 0.34) and radius 0.78 are relative to the painted element's bounds; in dark
        // mode the outer colour is the window background.
        SetRadial(resources, "StageWashBrush", colors.Surface,
            dark ? colors.WindowBg : "#F2F7FF", new Point(0.5, 0.34), 0.78);
        SetLinear(resources, "TileGradientBrush",
            dark ? colors.BrandFill : "#EFF4FF",
            dark ? colors.Surface : "#E1EAFF",
            new Point(0, 0), new Point(1, 1));
    }

    /// <summary>
    /// Two-stop linear gradient at offsets 0 and 1, built the same way as the point-based
    /// SetGradient overload.
    /// </summary>
    private static void SetLinear(ResourceDictionary resources, string key,
        string from, string to, Point start, Point end)
    {
        var brush = new LinearGradientBrush { StartPoint = start, EndPoint = end };
        brush.GradientStops.Add(new GradientStop(Parse(from), 0));
        brush.GradientStops.Add(new GradientStop(Parse(to), 1));
        // Freezing makes the brush immutable and shareable across elements and threads, so a
        // change needs a new instance.
        brush.Freeze();
        // Assigning a new object to the key is what DynamicResource consumers react to.
        resources[key] = brush;
    }

    private static void SetRadial(ResourceDictionary resources, string key,
        string inner, string outer, Point center, double radius)
    {
        // GradientOrigin is set equal to Center so the brightest point is not offset from the
        // middle of the circle.
        var brush = new RadialGradientBrush { Center = center, GradientOrigin = center,
            RadiusX = radius, RadiusY = radius };
        brush.GradientStops.Add(new GradientStop(Parse(inner), 0));
        brush.GradientStops.Add(new GradientStop(Parse(outer), 1));
        brush.Freeze();
        resources[key] = brush;
    }

    /// <summary>
    /// A malformed colour string throws, which would abort Apply part-way with some keys already
    /// updated.
    /// </summary>
    private static Color Parse(string hex) => (Color)ColorConverter.ConvertFromString(hex);

    private static void SetGradient(ResourceDictionary resources, string key,
        (string Color, double Offset) from, (string Color, double Offset) mid,
        (string Color, double Offset) to, Point start, Point end)
    {
        var brush = new LinearGradientBrush { StartPoint = start, EndPoint = end };
        brush.GradientStops.Add(new GradientStop(Parse(from.Color), from.Offset));
        brush.GradientStops.Add(new GradientStop(Parse(mid.Color), mid.Offset));
        brush.GradientStops.Add(new GradientStop(Parse(to.Color), to.Offset));
        brush.Freeze();
        resources[key] = brush;
    }

    /// <summary>
    /// Fades from the colour to the same RGB at alpha 0, so the edge turns transparent without
    /// drifting towards black the way a fade to Transparent (zero RGB) would.
    /// </summary>
    private static void SetGlow(ResourceDictionary resources, string key, string hex)
    {
        var colour = Parse(hex);
        var glow = new RadialGradientBrush { Center = new Point(0.35, 0.35), GradientOrigin = new Point(0.35, 0.35),
            RadiusX = 0.68, RadiusY = 0.68 };
        glow.GradientStops.Add(new GradientStop(colour, 0));
        glow.GradientStops.Add(new GradientStop(Color.FromArgb(0, colour.R, colour.G, colour.B), 1));
        glow.Freeze();
        resources[key] = glow;
    }

    private static void Set(ResourceDictionary resources, string key, string hex)
    {
        var colour = (Color)ColorConverter.ConvertFromString(hex);
        // A missing key or a non-solid brush under the key is replaced; an equal solid brush is
        // kept to avoid needless resource change notifications.
        if (resources[key] is SolidColorBrush existing && existing.Color == colour) return;
        var brush = new SolidColorBrush(colour);
        brush.Freeze();
        resources[key] = brush;
    }

    /// <summary>
    /// A grade owns four tones: a solid <c>Grade&lt;name&gt;Brush</c>, its fill and border companions,
    /// and a hover tone that sits a fifth of the way from the fill towards the solid colour.
    /// </summary>
    private static void SetGrade(ResourceDictionary resources, string name,
        string grade, string fill, string border)
    {
        Set(resources, "Grade" + name + "Brush", grade);
        Set(resources, "Grade" + name + "FillBrush", fill);
        Set(resources, "Grade" + name + "BorderBrush", border);
        // Example: fill R 240 and solid R 40 give 240 + (40 − 240) × 0.20 = 200; the result always
        // lies between the two bytes, so the cast cannot overflow, and it truncates toward zero.
        var washed = (Color)ColorConverter.ConvertFromString(fill);
        var solid = (Color)ColorConverter.ConvertFromString(grade);
        var hover = Color.FromRgb(
            (byte)(washed.R + (solid.R - washed.R) * 0.20),
            (byte)(washed.G + (solid.G - washed.G) * 0.20),
            (byte)(washed.B + (solid.B - washed.B) * 0.20));
        // Unlike Set, the hover brush is rewritten on every call even when its colour is
        // unchanged.
        var brush = new SolidColorBrush(hover);
        brush.Freeze();
        resources["Grade" + name + "HoverBrush"] = brush;
    }

    /// <summary>
    /// Horizontal span from x 0 to 1, with y1 and y2 fixing the start and end heights.
    /// </summary>
    private static void SetGradient(ResourceDictionary resources, string key,
        string fromHex, string toHex, double y1, double y2)
        => SetGradient(resources, key, fromHex, toHex, new Point(0, y1), new Point(1, y2));

    private static void SetGradient(ResourceDictionary resources, string key,
        string fromHex, string toHex, Point start, Point end)
    {
        var brush = new LinearGradientBrush { StartPoint = start, EndPoint = end };
        brush.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString(fromHex), 0));
        brush.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString(toHex),   1));
        brush.Freeze();
        resources[key] = brush;
    }
}
