/*
 * Holds the nine brand and bolt colour strings that an accent swaps into a base palette.
 */
namespace FastTranslation.Platform.Windows;

internal readonly record struct AccentColors(string Brand, string BrandHover, string BrandPressed,
    string BrandFill, string BrandFillHover, string BrandText, string OnBrandText,
    string BoltFrom, string BoltTo);
