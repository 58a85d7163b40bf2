using System;
using Microsoft.Win32;

namespace FastTranslation.Platform.Windows;

/// <summary>
/// Per-user autostart via the HKCU Run key (no admin rights required).
/// The registry value is read back through <see cref="IsEnabled"/>, so a
/// value removed externally is reflected on the next check.
/// </summary>
public static class StartupRegistration
{
    /// <summary>
    /// Values under the per-user Run key launch at that user's sign-in.
    /// </summary>
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// Both the check and the update use this name, so only this app's entry is read or changed.
    /// </summary>
    private const string ValueName = "FastTranslation";

    /// <summary>
    /// The command line the Run key stores: the quoted current exe path,
    /// or an empty string when the path is unknown.
    /// </summary>
    public static string Command()
    {
        string? path = Environment.ProcessPath;
        // The quotes keep a path containing spaces as a single program path.
        return string.IsNullOrEmpty(path)
            ? string.Empty
            : $"\"{path}\"";
    }

    /// <summary>
    /// Whether the Run value is present with a non-blank string payload.
    /// </summary>
    public static bool IsEnabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: false);
            // A non-string value, such as a DWORD, or a blank string counts as disabled.
            return key?.GetValue(ValueName) is string value
                && !string.IsNullOrWhiteSpace(value);
        }
        catch
        {
            // Any registry failure, such as denied access, reads as disabled.
            return false;
        }
    }

    /// <summary>
    /// Applies <paramref name="enabled"/> to the Run value, writing the
    /// current command or deleting the value. Returns whether the registry
    /// update succeeded; failures are caught and reported as false.
    /// </summary>
    public static bool SetEnabled(bool enabled)
    {
        try
        {
            if (enabled)
            {
                string command = Command();
                // With the path unknown, nothing is written rather than storing an empty command.
                if (command.Length == 0)
                {
                    return false;
                }

                using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true);
                if (key is null)
                {
                    return false;
                }

                // Each enable rewrites the current path, so a moved executable is refreshed.
                key.SetValue(ValueName, command, RegistryValueKind.String);
            }
            else
            {
                // A missing parent key means nothing to delete; success.
                using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
                // Disabling an entry that is already absent still reports success.
                key?.DeleteValue(ValueName, throwOnMissingValue: false);
            }

            return true;
        }
        catch
        {
            return false;
        }
    }
}
