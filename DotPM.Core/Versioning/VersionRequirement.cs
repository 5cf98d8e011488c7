using System;

namespace DotPM.Core.Versioning;

/// <summary>A dependency constraint in npm/Cargo style.</summary>
/// <remarks>
/// Supported forms:
/// <list type="bullet">
///   <item><description><c>*</c> or empty — any version satisfies it.</description></item>
///   <item><description><c>^1.2.3</c> — compatible changes only (≥1.2.3, same major; same minor while major is 0).</description></item>
///   <item><description><c>~1.2.3</c> — patch-level changes (≥1.2.3, same major.minor).</description></item>
///   <item><description><c>&gt;=1.2.3</c>, <c>&lt;=1.2.3</c> — explicit bounds.</description></item>
///   <item><description><c>=1.2.3</c> — exact match.</description></item>
///   <item><description>A bare <c>1.2.3</c> — same as <c>^1.2.3</c>.</description></item>
/// </list>
/// </remarks>
public sealed class VersionRequirement
{
    private readonly Predicate<SemVer> _predicate;

    /// <summary>The original (trimmed) requirement string.</summary>
    public string Raw { get; }

    private VersionRequirement(string raw, Predicate<SemVer> predicate)
    {
        Raw = raw;
        _predicate = predicate;
    }

    /// <summary>Whether <paramref name="version"/> satisfies this requirement.</summary>
    public bool Satisfies(SemVer version) => _predicate(version);

    /// <summary>Parses a dependency requirement string.</summary>
    public static VersionRequirement Parse(string requirement)
    {
        var raw = requirement.Trim();

        // Whitespace-only input was trimmed to empty, so it matches every version just like "*".
        if (raw is "*" or "" )
            return new VersionRequirement(raw, _ => true);

        // Each prefix is checked once against the trimmed text. A string with no recognised prefix
        // falls through to the bare-version case.
        if (raw.StartsWith('^'))
        {
            var floor = SemVer.Parse(raw[1..]);
            // For example, ^1.2.3 accepts 1.9.0 but rejects 2.0.0, and ^0.2.3 accepts 0.2.9 but
            // rejects 0.3.0, because minor is pinned while major is 0.
            return new VersionRequirement(raw, v =>
                v >= floor && v.Major == floor.Major &&
                (floor.Major != 0 || v.Minor == floor.Minor));
        }

        if (raw.StartsWith('~'))
        {
            var floor = SemVer.Parse(raw[1..]);
            // For example, ~1.2.3 accepts 1.2.9 but rejects 1.3.0, whatever the major is.
            return new VersionRequirement(raw, v =>
                v >= floor && v.Major == floor.Major && v.Minor == floor.Minor);
        }

        // Two-character operators are sliced with [2..]. Single-character ones use [1..].
        if (raw.StartsWith(">="))
        {
            var floor = SemVer.Parse(raw[2..]);
            return new VersionRequirement(raw, v => v >= floor);
        }

        if (raw.StartsWith("<="))
        {
            var ceiling = SemVer.Parse(raw[2..]);
            return new VersionRequirement(raw, v => v <= ceiling);
        }

        if (raw.StartsWith('='))
        {
            var exact = SemVer.Parse(raw[1..]);
            return new VersionRequirement(raw, v => v == exact);
        }

        // Bare version: caret (compatible) semantics.
        var bare = SemVer.Parse(raw);
        // This has the same predicate as the caret branch, but Raw keeps the string without the
        // '^'.
        return new VersionRequirement(raw, v =>
            v >= bare && v.Major == bare.Major && (bare.Major != 0 || v.Minor == bare.Minor));
    }

    public override string ToString() => Raw;
}
