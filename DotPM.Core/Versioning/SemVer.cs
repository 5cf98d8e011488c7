using System;
using System.Globalization;
using System.Linq;

namespace DotPM.Core.Versioning;

/// <summary>A Semantic Versioning 2.0 version: <c>MAJOR.MINOR.PATCH[-PRERELEASE][+BUILD]</c>.</summary>
/// <remarks>
/// MINOR and PATCH may be left off and count as 0, so "^1.0" reads as "^1.0.0". Build metadata is checked and then
/// dropped: it takes no part in ordering or equality. A pre-release sorts below its release.
/// </remarks>
public readonly record struct SemVer(int Major, int Minor, int Patch, string PreRelease) : IComparable<SemVer>
{
    public static SemVer Parse(string text)
        => TryParse(text, out SemVer version) ? version : throw new FormatException($"'{text}' is not a valid version.");

    public static bool TryParse(string text, out SemVer version)
    {
        version = default;
        int plus = text.IndexOf('+');
        if (plus >= 0 && !text[(plus + 1)..].Split('.').All(IsIdentifier)) return false;
        string main = plus >= 0 ? text[..plus] : text;

        int dash = main.IndexOf('-');
        string preRelease = dash >= 0 ? main[(dash + 1)..] : "";
        // Numeric pre-release identifiers may not have leading zeros, so equal numbers are equal strings.
        if (dash >= 0 && !preRelease.Split('.').All(id => IsIdentifier(id) && !(id.Length > 1 && id[0] == '0' && IsNumeric(id))))
            return false;

        string[] parts = (dash >= 0 ? main[..dash] : main).Split('.');
        int[] numbers = new int[3];
        if (parts.Length > 3) return false;
        // NumberStyles.None takes digits only: no sign, no spaces; an empty part or an overflow fails.
        for (int i = 0; i < parts.Length; i++)
            if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[i])) return false;

        version = new SemVer(numbers[0], numbers[1], numbers[2], preRelease);
        return true;
    }

    public int CompareTo(SemVer other)
    {
        int c = Major.CompareTo(other.Major);
        if (c == 0) c = Minor.CompareTo(other.Minor);
        if (c == 0) c = Patch.CompareTo(other.Patch);
        if (c != 0) return c;

        string mine = PreRelease ?? "", theirs = other.PreRelease ?? "";
        // A release sorts above every pre-release of the same version.
        if (mine.Length == 0 || theirs.Length == 0) return (mine.Length == 0).CompareTo(theirs.Length == 0);

        string[] a = mine.Split('.'), b = theirs.Split('.');
        for (int i = 0; i < Math.Min(a.Length, b.Length); i++)
        {
            bool aNumeric = IsNumeric(a[i]), bNumeric = IsNumeric(b[i]);
            // Numeric identifiers sort below alphanumeric ones, and by value among themselves: without leading zeros
            // the longer one is larger, and equal lengths compare digit by digit.
            c = aNumeric != bNumeric ? (aNumeric ? -1 : 1) : aNumeric ? a[i].Length.CompareTo(b[i].Length) : 0;
            if (c == 0) c = string.CompareOrdinal(a[i], b[i]);
            if (c != 0) return Math.Sign(c);
        }
        // When every shared identifier is equal, the longer list sorts higher.
        return a.Length.CompareTo(b.Length);
    }

    public static bool operator <=(SemVer left, SemVer right) => left.CompareTo(right) <= 0;
    public static bool operator >=(SemVer left, SemVer right) => left.CompareTo(right) >= 0;

    private static bool IsIdentifier(string id) => id.Length > 0 && id.All(ch => char.IsAsciiLetterOrDigit(ch) || ch == '-');

    private static bool IsNumeric(string id) => id.All(char.IsAsciiDigit);
}
