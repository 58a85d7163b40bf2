/*
 * Turns stored theme and accent setting strings into a concrete colour palette for the Windows
 * app. Setting text is normalised and mapped to AppTheme and AccentTheme, with the system choice
 * read from the registry when no explicit light or dark is stored. Compose starts from the fixed
 * Light or Dark palette and, for the Lake and Violet accents, overwrites only the brand-related
 * colours. Use records the theme, accent and composed palette in shared static properties, so
 * callers read Active after calling it.
 */
using System;

namespace FastTranslation.Platform.Windows;

public static class ThemePalette
{
    /// <summary>
    /// Input is trimmed and lowercased before comparison, so these values must stay lowercase to
    /// match.
    /// </summary>
    public const string SystemSetting = "system";
    public const string LightSetting = "light";
    public const string DarkSetting = "dark";
    public const string ElectroSetting = "electro";
    public const string LakeSetting = "lake";
    public const string VioletSetting = "violet";

    /// <summary>
    /// Base palettes built positionally; Electro uses them unchanged, and the accent sets below
    /// replace only their brand colours.
    /// </summary>
    public static ThemeColors Light { get; } = new(
        "#3B6BF0", "#2F5CD9", "#2450E8", "#EAF0FF", "#DDE7FF", "#FFFFFF", "#2450E8", "#40A9FF",
        "#F7F9FC", "#FFFFFF", "#E4EAF3", "#D9E3F1", "#CFD9EA", "#F0F4FA", "#1B2536", "#5C6B82",
        "#667287", "#DC2626", "#C2410C", "#0E7C66", "#E7F5F0", "#B9E2D6",
        "#35648F", "#E9F0F8", "#C3D7EA", "#A9611A", "#FBF0E0", "#EFD8B4",
        "#A9453B", "#FAEAE7", "#EDCBC4",
        "#E5EDFE", "#F8FBFF", "#FAFCFF", "#F0F5FC", "#4B7BFF", "#2450E8", "#1F1B2536",
        "#FFF4EF", "#BDFFFFFF", "#FFFFFF", "#382F62FF", "#26FF7A59", "#FF7A59"
    );

    public static ThemeColors Dark { get; } = new(
        "#4A82FF", "#6A9BFF", "#3A6FE0", "#22304D", "#2B3C60", "#101820", "#8FB4FF", "#5BB4FF",
        "#16191F", "#1F242C", "#2B313B", "#343B46", "#3A424F", "#262C35", "#E8ECF3", "#A3AEBF",
        "#8C97A8", "#FF6B6B", "#FF9A5C", "#56CFAF", "#123029", "#23564A",
        "#7FB2DC", "#172837", "#27445E", "#E8B26A", "#2E2417", "#4E3D22",
        "#E38F84", "#2F1F1D", "#54332E",
        "#1B2233", "#16191F", "#171C25", "#1B212B", "#4A82FF", "#5BB4FF", "#99000000",
        "#1D1712", "#B31B2029", "#1FFFFFFF", "#3A4A82FF", "#1FFF7A59", "#FF8F73"
    );

    private static readonly AccentColors LakeLightColors = new("#0E7EA8", "#0B6F94", "#09607F",
        "#E4F4FA", "#D3EBF5", "#0B6F94", "#FFFFFF", "#3FA9DB", "#0E7EA8");
    private static readonly AccentColors LakeDarkColors = new("#4FC3F0", "#6FD2F7", "#3AA6D0",
        "#123441", "#17414F", "#8FDDF7", "#0A1A20", "#3FB6E0", "#7FE0F5");

    private static readonly AccentColors VioletLightColors = new("#5B36F0", "#4D2BE0", "#4322C9",
        "#EFEAFF", "#E3DBFF", "#5B36F0", "#FFFFFF", "#8B6CFF", "#5B36F0");
    private static readonly AccentColors VioletDarkColors = new("#9B7DFF", "#AE95FF", "#8163E8",
        "#2A2447", "#342C55", "#BFA9FF", "#150E24", "#8B6CFF", "#B79BFF");

    /// <summary>
    /// Null, unknown text and "electro" all fall back to Electro; for example " Violet " becomes
    /// "violet" and resolves to Violet.
    /// </summary>
    public static AccentTheme ResolveAccent(string? setting) => setting?.Trim().ToLowerInvariant() switch
    {
        LakeSetting => AccentTheme.Lake,
        VioletSetting => AccentTheme.Violet,
        _ => AccentTheme.Electro
    };

    /// <summary>
    /// Inverse of ResolveAccent, so the returned string resolves back to the same accent.
    /// </summary>
    public static string AccentSetting(AccentTheme accent) => accent switch
    {
        AccentTheme.Lake => LakeSetting,
        AccentTheme.Violet => VioletSetting,
        _ => ElectroSetting
    };

    public static string BrandOf(AppTheme theme, AccentTheme accent) => PaletteFor(theme, accent).Brand;

    public static ThemeColors PaletteFor(AppTheme theme, AccentTheme accent) => Compose(theme, accent);

    public static ToastSuccessColors SuccessToastFor(AppTheme theme, AccentTheme accent)
    {
        var palette = PaletteFor(theme, accent);

        // Lake takes the palette's known-grade colours instead of brand colours for success
        // toasts.
        if (accent == AccentTheme.Lake)
            return new ToastSuccessColors(palette.GradeKnownFill, palette.GradeKnownBorder, palette.GradeKnown);

        // Other accents use a fixed border tint per theme and accent; for example Dark with Violet
        // gives "#4F4175", Light with Electro gives "#C4D4FC".
        var tint = theme == AppTheme.Dark
            ? accent == AccentTheme.Violet ? "#4F4175" : "#405683"
            : accent == AccentTheme.Violet ? "#D7CCFC" : "#C4D4FC";

        return new ToastSuccessColors(palette.BrandFill, tint, palette.BrandText);
    }

    private static ThemeColors Compose(AppTheme theme, AccentTheme accent)
    {
        if (theme == AppTheme.Dark)
        {
            return accent switch
            {
                AccentTheme.Lake => Tint(Dark, LakeDarkColors),
                AccentTheme.Violet => Tint(Dark, VioletDarkColors),
                _ => Dark
            };
        }

        return accent switch
        {
            AccentTheme.Lake => Tint(Light, LakeLightColors),
            AccentTheme.Violet => Tint(Light, VioletLightColors),
            _ => Light
        };
    }

    /// <summary>
    /// Keeps every other colour of the base palette, such as surfaces, text and status colours, and
    /// swaps only the nine brand and bolt colours.
    /// </summary>
    private static ThemeColors Tint(ThemeColors palette, AccentColors accent) => palette with
    {
        Brand = accent.Brand,
        BrandHover = accent.BrandHover,
        BrandPressed = accent.BrandPressed,
        BrandFill = accent.BrandFill,
        BrandFillHover = accent.BrandFillHover,
        BrandText = accent.BrandText,
        OnBrandText = accent.OnBrandText,
        BoltFrom = accent.BoltFrom,
        BoltTo = accent.BoltTo
    };

    /// <summary>
    /// "system", null and unrecognised values follow systemPrefersDark; only an explicit "light" or
    /// "dark" overrides it.
    /// </summary>
    public static AppTheme Resolve(string? setting, bool systemPrefersDark) => setting?.Trim().ToLowerInvariant() switch
    {
        LightSetting => AppTheme.Light,
        DarkSetting => AppTheme.Dark,
        _ => systemPrefersDark ? AppTheme.Dark : AppTheme.Light
    };

    public static AppTheme Resolve(string? setting) => Resolve(setting, SystemPrefersDark());

    public static bool SystemPrefersDark()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // AppsUseLightTheme equal to 0 means dark; a missing key or value, a non-integer
            // value, or any exception gives false.
            return key?.GetValue("AppsUseLightTheme") is int v && v == 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Defaults agree with each other: Light theme with Electro accent composes to the Light
    /// palette itself.
    /// </summary>
    public static AppTheme Current { get; private set; } = AppTheme.Light;
    public static AccentTheme CurrentAccent { get; private set; } = AccentTheme.Electro;
    public static ThemeColors Active { get; private set; } = Light;

    public static void Use(AppTheme theme, string? accent = null)
    {
        // All three are set together so Active matches Current and CurrentAccent after the call; a
        // null accent resolves to Electro.
        Current = theme;
        CurrentAccent = ResolveAccent(accent);
        Active = Compose(theme, CurrentAccent);
    }
}
