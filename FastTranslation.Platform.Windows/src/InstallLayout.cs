using Microsoft.Win32;
using System.IO;

namespace FastTranslation.Platform.Windows;

/// <summary>
/// Single source of truth for the installed layout.
/// The Inno Setup registry key name and install directory word must match these.
/// </summary>
public static class InstallLayout
{
    /// <summary>Uninstall key name written by the installer.</summary>
    public const string UninstallKey = "{8B1F2C34-7A6D-4E58-9C21-5F3D8E7A1B60}_is1";

    /// <summary>
    /// <c>%ProgramFiles%</c> / <c>%ProgramFiles(x86)%</c> / system directory /
    /// Windows directory. The updater must never self-replace there.
    /// </summary>
    public static IReadOnlyList<string> ProtectedRoots() =>
        new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.System),
            Environment.GetFolderPath(Environment.SpecialFolder.Windows),
        };

    /// <summary>Registry-recorded install directory (HKCU first, then HKLM; 64-bit view, then 32-bit).</summary>
    public static string? ReadRegisteredDirectory()
    {
        // The first hive and view that hold a non-blank InstallLocation win, so a per-user install
        // takes precedence over a machine-wide one.
        foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
        {
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                    using var k = baseKey.OpenSubKey(
                        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + UninstallKey);
                    if (k?.GetValue("InstallLocation") is string s && !string.IsNullOrWhiteSpace(s))
                    {
                        return s;
                    }
                }
                catch (Exception e) when (e is UnauthorizedAccessException or System.Security.SecurityException or IOException)
                {
                }
            }
        }

        // Null when no combination holds the key, which makes CanSelfUpdate return false.
        return null;
    }

    /// <summary>
    /// Self-update gate: the exe's own directory must match the registered install location and
    /// must not be inside a protected system root.
    /// </summary>
    public static bool CanSelfUpdate(string exeDirectory, string? registeredDirectory, IEnumerable<string> protectedRoots)
    {
        if (string.IsNullOrWhiteSpace(exeDirectory) || string.IsNullOrWhiteSpace(registeredDirectory))
        {
            return false;
        }

        // A copy run from anywhere other than the recorded install directory is refused, even if
        // it is writable.
        if (!IsSameDirectory(exeDirectory, registeredDirectory))
        {
            return false;
        }

        // Checked against the exe directory; it already equals the registered one at this point.
        return !IsUnder(exeDirectory, protectedRoots);
    }

    public static bool IsSameDirectory(string left, string right)
    {
        var a = Normalize(left);
        var b = Normalize(right);
        // False if either path fails to normalize, so unparsable paths never count as equal.
        return a is not null && b is not null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>True when <paramref name="directory"/> equals or is nested under any root (case-insensitive).</summary>
    public static bool IsUnder(string directory, IEnumerable<string>? roots)
    {
        var dir = Normalize(directory);
        if (dir is null || roots is null)
        {
            return false;
        }

        foreach (var root in roots)
        {
            var r = Normalize(root);
            // An empty or invalid root, for example a special folder that resolves to an empty
            // string, is ignored rather than matching everything.
            if (r is null)
            {
                continue;
            }

            // Appending the separator stops a sibling such as "C:\Program Files2" from matching
            // the root "C:\Program Files".
            if (string.Equals(dir, r, StringComparison.OrdinalIgnoreCase)
                || dir.StartsWith(r + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static string? Normalize(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        try
        {
            // Trailing separators are dropped so "C:\App\" and "C:\App" compare equal, and
            // relative paths resolve against the current directory.
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path.Trim()));
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }
}
