/*
 * Fill, border and glyph colours for a success toast, chosen per theme and accent.
 */
namespace FastTranslation.Platform.Windows;

public readonly record struct ToastSuccessColors(string Fill, string Border, string Glyph);
