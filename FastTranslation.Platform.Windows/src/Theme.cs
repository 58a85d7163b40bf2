using System.Windows;

namespace FastTranslation.Platform.Windows;

/// <summary>
/// Base light or dark theme; the accent palette is a separate choice.
/// </summary>
public enum AppTheme { Light, Dark }

/// <summary>Accent palettes offered for the settings UI.</summary>
public enum AccentTheme { Electro, Lake, Violet }
