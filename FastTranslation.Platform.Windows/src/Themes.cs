/*
 * Defines the selectable accent colours and light/dark modes as explicitly numbered enums.
 */
namespace FastTranslation.Platform.Windows;

public enum AccentTheme
{
    Electro = 0,
    Lake = 1,
    Violet = 2,
}

public enum AppTheme
{
    Light = 0,
    Dark = 1,
}
