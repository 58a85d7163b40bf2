using System.Globalization;

namespace FastTranslation.Core;

public readonly partial record struct ReleaseVersion
{
    /// <summary>
    /// Reads "major.minor[.patch[.revision]]", missing parts as 0. A build suffix after '+' (the
    /// SDK appends "+commit" to the informational version) is ignored.
    /// </summary>
    public static bool TryParse(string? text, out ReleaseVersion version)
    {
        version = None;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        string core = text.Trim();
        int plus = core.IndexOf('+');
        if (plus >= 0)
        {
            core = core[..plus];
        }

        string[] parts = core.Split('.');
        if (parts.Length is < 2 or > 4)
        {
            return false;
        }

        var numbers = new int[4];
        for (int i = 0; i < parts.Length; i++)
        {
            if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[i]))
            {
                return false;
            }
        }

        version = new ReleaseVersion(numbers[0], numbers[1], numbers[2], numbers[3]);
        return true;
    }
}
