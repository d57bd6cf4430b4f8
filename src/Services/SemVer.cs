/*
 * Parses and orders plain major.minor.patch versions. TryParse trims the input and accepts only
 * three dot-separated numbers; CompareTo orders by major, then minor, then patch, and the
 * comparison operators are built on it.
 */
using System.Text.RegularExpressions;

namespace Galvanor.Services;

public readonly record struct SemVer(int Major, int Minor, int Patch)
    : IComparable<SemVer>
{
    /// <summary>
    /// Each part has no leading zeros and at most six digits, so int.Parse cannot overflow and
    /// "01.2.3" is rejected.
    /// </summary>
    private static readonly Regex Pattern = new(
        @"^(0|[1-9][0-9]{0,5})\.(0|[1-9][0-9]{0,5})\.(0|[1-9][0-9]{0,5})$",
        RegexOptions.CultureInvariant);

    public static bool TryParse(string? text, out SemVer value)
    {
        value = default;
        if (string.IsNullOrWhiteSpace(text)) return false;
        Match m = Pattern.Match(text.Trim());
        if (!m.Success) return false;
        value = new(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value));
        return true;
    }

    /// <summary>
    /// For example, 1.10.0 is greater than 1.9.5 because the minor parts compare as 10 against 9.
    /// </summary>
    public int CompareTo(SemVer other)
    {
        int c = Major.CompareTo(other.Major);
        if (c != 0) return c;
        c = Minor.CompareTo(other.Minor);
        return c != 0 ? c : Patch.CompareTo(other.Patch);
    }

    public static bool operator >(SemVer left, SemVer right) => left.CompareTo(right) > 0;

    public static bool operator <(SemVer left, SemVer right) => left.CompareTo(right) < 0;

    public static bool operator >=(SemVer left, SemVer right) => left.CompareTo(right) >= 0;

    public static bool operator <=(SemVer left, SemVer right) => left.CompareTo(right) <= 0;

    public override string ToString() => $"{Major}.{Minor}.{Patch}";
}

public sealed record UpdateArtifact(string Key, string Format, string Arch, string Path, string Filename,
    long Size, string Sha256, Uri DownloadUri);
