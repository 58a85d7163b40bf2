/*
 * Holds one theme's colors as hex strings, grouped into brand, surface, text, status, per-grade
 * and gradient pairs. As a record, two themes with identical strings compare equal.
 */
using System.Windows;

namespace FastTranslation.Platform.Windows;

/// <summary>
/// Positional arguments bind by order, so reordering these parameters would swap colors for callers
/// that pass them that way. Only the final six have defaults, so a theme may leave those out.
/// </summary>
public sealed record ThemeColors(
    string Brand, string BrandHover, string BrandPressed, string BrandFill, string BrandFillHover,
    string OnBrandText, string BrandText, string Accent,
    string WindowBg, string Surface, string Hair, string HairStrong, string BorderStrong, string Hover,
    string TextPrimary, string TextSecondary, string TextMuted,
    string Danger, string Notice,
    string GradeKnown, string GradeKnownFill, string GradeKnownBorder,
    string GradeFamiliar, string GradeFamiliarFill, string GradeFamiliarBorder,
    string GradeFuzzy, string GradeFuzzyFill, string GradeFuzzyBorder,
    string GradeForgot, string GradeForgotFill, string GradeForgotBorder,
    string PageFrom, string PageTo, string SidebarFrom, string SidebarTo, string BoltFrom, string BoltTo,
    string Shadow, string PageEnd = "#FFFFFF",
    string Glass = "#BDFFFFFF", string GlassEdge = "#FFFFFF",
    string GlowBrand = "#382F62FF", string GlowWarm = "#26FF7A59", string Warm = "#FF7A59");
