/*
 * Holds a four-part release version that orders field by field. Parse throws FormatException when
 * TryParse rejects the text, and ToString leaves out a zero revision.
 */
namespace FastTranslation.Core;

public readonly partial record struct ReleaseVersion(int Major, int Minor, int Patch, int Revision) : IComparable<ReleaseVersion>
{
    public static readonly ReleaseVersion None = new(0, 0, 0, 0);

    public static ReleaseVersion Parse(string text)
    {
        if (!TryParse(text, out ReleaseVersion version))
        {
            throw new FormatException($"'{text}' is not a release version");
        }

        return version;
    }

    public int CompareTo(ReleaseVersion other)
    {
        int result = Major.CompareTo(other.Major);
        if (result != 0)
        {
            return result;
        }

        result = Minor.CompareTo(other.Minor);
        if (result != 0)
        {
            return result;
        }

        result = Patch.CompareTo(other.Patch);
        return result != 0 ? result : Revision.CompareTo(other.Revision);
    }

    public bool IsNewerThan(ReleaseVersion other) => CompareTo(other) > 0;

    public override string ToString() =>
        Revision > 0 ? $"{Major}.{Minor}.{Patch}.{Revision}" : $"{Major}.{Minor}.{Patch}";
}
