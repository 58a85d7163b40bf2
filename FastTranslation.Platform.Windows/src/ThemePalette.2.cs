namespace FastTranslation.Platform.Windows;

internal readonly record struct AccentColors(
    string Brand,
    string BrandHover,
    string BrandPressed,
    string BrandFill,
    string BrandFillHover,
    string BrandText,
    string OnBrandText,
    string BoltFrom,
    string BoltTo);

/// Built-in light/dark palettes and accent variants. The shell picks the palette from the user's theme
/// setting (defaulting to Windows'), and the UI/overlay/dialogs all read back the same palette via
/// Active so a tweak can't land in one surface but not the others.
public static class ThemePalette
{
    /// <summary>
    /// These are the stored setting strings. Changing one makes existing saved settings fall
    /// through to the defaults: the OS theme, or Electro for the accent.
    /// </summary>
    public const string SystemSetting = "system";
    public const string LightSetting = "light";
    public const string DarkSetting = "dark";
    public const string ElectroSetting = "electro";
    public const string LakeSetting = "lake";
    public const string VioletSetting = "violet";

    /// <summary>
    /// Each accent needs a light and a dark variant, and Compose picks between them by theme.
    /// </summary>
    private static readonly AccentColors LakeLightColors = new(
        Brand: "#0E7EA8", BrandHover: "#0B6F94", BrandPressed: "#09607F",
        BrandFill: "#E4F4FA", BrandFillHover: "#D3EBF5", BrandText: "#0B6F94", OnBrandText: "#FFFFFF",
        BoltFrom: "#3FA9DB", BoltTo: "#0E7EA8");

    private static readonly AccentColors LakeDarkColors = new(
        Brand: "#4FC3F0", BrandHover: "#6FD2F7", BrandPressed: "#3AA6D0",
        BrandFill: "#123441", BrandFillHover: "#17414F", BrandText: "#8FDDF7", OnBrandText: "#0A1A20",
        BoltFrom: "#3FB6E0", BoltTo: "#7FE0F5");

    private static readonly AccentColors VioletLightColors = new(
        Brand: "#5B36F0", BrandHover: "#4D2BE0", BrandPressed: "#4322C9",
        BrandFill: "#EFEAFF", BrandFillHover: "#E3DBFF", BrandText: "#5B36F0", OnBrandText: "#FFFFFF",
        BoltFrom: "#8B6CFF", BoltTo: "#5B36F0");

    private static readonly AccentColors VioletDarkColors = new(
        Brand: "#9B7DFF", BrandHover: "#AE95FF", BrandPressed: "#8163E8",
        BrandFill: "#2A2447", BrandFillHover: "#342C55", BrandText: "#BFA9FF", OnBrandText: "#150E24",
        BoltFrom: "#8B6CFF", BoltTo: "#B79BFF");

    /// <summary>
    /// Constructor arguments are positional, so the order of these values must match the
    /// ThemeColors parameter list. Entries with eight hex digits carry alpha first, so "#1F1B2536"
    /// is a mostly transparent colour.
    /// </summary>
    public static ThemeColors Light { get; } = new(
        "#3B6BF0", "#2F5CD9", "#2450E8", "#EAF0FF", "#DDE7FF", "#FFFFFF", "#2450E8", "#40A9FF",
        "#F7F9FC", "#FFFFFF", "#E4EAF3", "#D9E3F1", "#CFD9EA", "#F0F4FA",
        "#1B2536", "#5C6B82", "#667287", "#DC2626", "#C2410C",
        "#0E7C66", "#E7F5F0", "#B9E2D6", "#35648F", "#E9F0F8", "#C3D7EA",
        "#A9611A", "#FBF0E0", "#EFD8B4", "#A9453B", "#FAEAE7", "#EDCBC4",
        "#E5EDFE", "#F8FBFF", "#FAFCFF", "#F0F5FC",
        "#4B7BFF", "#2450E8", "#1F1B2536", "#FFF4EF", "#BDFFFFFF", "#FFFFFF",
        "#382F62FF", "#26FF7A59", "#FF7A59");

    /// <summary>
    /// This list follows the same positional order as Light. Keep both lists aligned when
    /// ThemeColors gains or reorders a parameter.
    /// </summary>
    public static ThemeColors Dark { get; } = new(
        "#4A82FF", "#6A9BFF", "#3A6FE0", "#22304D", "#2B3C60", "#101820", "#8FB4FF", "#5BB4FF",
        "#16191F", "#1F242C", "#2B313B", "#343B46", "#3A424F", "#262C35",
        "#E8ECF3", "#A3AEBF", "#8C97A8", "#FF6B6B", "#FF9A5C",
        "#56CFAF", "#123029", "#23564A", "#7FB2DC", "#172837", "#27445E",
        "#E8B26A", "#2E2417", "#4E3D22", "#E38F84", "#2F1F1D", "#54332E",
        "#1B2233", "#16191F", "#171C25", "#1B212B",
        "#4A82FF", "#5BB4FF", "#99000000", "#1D1712", "#B31B2029", "#1FFFFFFF",
        "#3A4A82FF", "#1FFF7A59", "#FF8F73");

    /// <summary>
    /// Before any call to Use, screens read the light palette with the Electro accent.
    /// </summary>
    public static AppTheme Current { get; private set; } = AppTheme.Light;
    public static AccentTheme CurrentAccent { get; private set; } = AccentTheme.Electro;
    public static ThemeColors Active { get; private set; } = Light;

    /// Maps a stored accent setting to an AccentTheme. Unknown or missing values are Electro.
    public static AccentTheme ResolveAccent(string setting)
    {
        // A null setting skips Trim through `?.` and falls to the default arm, just like an empty
        // or unrecognised string. Matching ignores case and surrounding spaces, so " Lake " gives
        // Lake.
        return setting?.Trim().ToLowerInvariant() switch
        {
            LakeSetting => AccentTheme.Lake,
            VioletSetting => AccentTheme.Violet,
            _ => AccentTheme.Electro,
        };
    }

    /// <summary>
    /// This is the inverse of ResolveAccent. Electro and any unlisted value are written as
    /// "electro", which resolves back to Electro.
    /// </summary>
    public static string AccentSetting(AccentTheme accent) => accent switch
    {
        AccentTheme.Lake => LakeSetting,
        AccentTheme.Violet => VioletSetting,
        _ => ElectroSetting,
    };

    /// The accent brand for a theme/accent pair.
    public static string BrandOf(AppTheme theme, AccentTheme accent) => PaletteFor(theme, accent).Brand;

    /// The full palette (including accent) for a theme/accent pair.
    public static ThemeColors PaletteFor(AppTheme theme, AccentTheme accent) => Compose(theme, accent);

    /// Builds the full palette for a theme/accent pair: the theme palette with the accent's brand keys swapped in.
    private static ThemeColors Compose(AppTheme theme, AccentTheme accent)
    {
        // The light branches also catch any non-Dark theme value, so anything other than Dark gets
        // the light palette. Electro, and any unlisted accent, uses the base palettes unchanged.
        return (theme, accent) switch
        {
            (AppTheme.Dark, AccentTheme.Lake) => Tint(Dark, LakeDarkColors),
            (AppTheme.Dark, AccentTheme.Violet) => Tint(Dark, VioletDarkColors),
            (AppTheme.Dark, _) => Dark,
            (_, AccentTheme.Lake) => Tint(Light, LakeLightColors),
            (_, AccentTheme.Violet) => Tint(Light, VioletLightColors),
            _ => Light,
        };
    }

    /// <summary>
    /// Only the nine accent keys are replaced, and every surface, text and status colour comes from
    /// the base palette. A `with` expression returns a new value, so Light and Dark are never
    /// altered.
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

    /// Maps a stored theme setting to light/dark. Anything that isn't an explicit light/dark
    /// choice (including the first-run "system" default and unrecognized values) follows the OS.
    public static AppTheme Resolve(string setting, bool systemPrefersDark) =>
        setting?.Trim().ToLowerInvariant() switch
        {
            LightSetting => AppTheme.Light,
            DarkSetting => AppTheme.Dark,
            _ => systemPrefersDark ? AppTheme.Dark : AppTheme.Light
        };

    /// Resolves the theme setting to light/dark, reading the OS preference when it's "system".
    public static AppTheme Resolve(string setting) => Resolve(setting, SystemPrefersDark());

    /// Current Windows light/dark preference. AppsUseLightTheme is "0" in dark mode; when it is absent
    /// or unreadable the app assumes light.
    public static bool SystemPrefersDark()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser
                .OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize", writable: false);
            var value = key?.GetValue("AppsUseLightTheme");
            // A missing key, a missing value or a non-DWORD value are all treated as light. Only a
            // stored 0 means dark.
            return value is int appsLight ? appsLight == 0 : false;
        }
        catch
        {
            // Windows itself defaults to the light theme, so a failed registry read falls back to
            // light as well.
            return false; // registry unreadable: assume light, matching Windows' own default.
        }
    }

    /// Applies the resolved theme + accent and rebuilds Active.
    public static void Use(AppTheme theme, string accent = null)
    {
        Current = theme;
        CurrentAccent = ResolveAccent(accent);
        // Active is built last, after Current and CurrentAccent are set, so it always matches the
        // pair those two report. A null or unknown accent here gives Electro.
        Active = Compose(theme, CurrentAccent);
    }
}
