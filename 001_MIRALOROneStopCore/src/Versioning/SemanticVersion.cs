/*
 * A Semantic Versioning 2.0 version: MAJOR.MINOR.PATCH with an optional pre-release and build
 * metadata. Precedence follows the specification: a pre-release ranks below its release,
 * numeric identifiers compare as numbers and below alphanumeric ones, and build metadata is
 * ignored in comparisons and equality.
 */
using System.Diagnostics.CodeAnalysis;

namespace MIRALOR.OneStop.Core.Versioning;

/// <summary>
/// Equality, hashing and every operator go through CompareTo, so two versions that differ only in
/// Build count as equal. For the same reason GetHashCode leaves Build out.
/// </summary>
public sealed class SemanticVersion : IComparable<SemanticVersion>, IEquatable<SemanticVersion>
{
    /// <summary>
    /// The numbers are not range-checked here. An empty pre-release or build string is stored as
    /// null, so CompareTo treats "" the same as having no pre-release.
    /// </summary>
    public SemanticVersion(int major, int minor, int patch, string? preRelease = null, string? build = null)
    {
        Major = major;
        Minor = minor;
        Patch = patch;
        PreRelease = string.IsNullOrEmpty(preRelease) ? null : preRelease;
        Build = string.IsNullOrEmpty(build) ? null : build;
    }

    public int Major { get; }
    public int Minor { get; }
    public int Patch { get; }
    public string? PreRelease { get; }
    public string? Build { get; }

    /// <summary>
    /// Build metadata is split off at the first '+' before the first '-' is looked for, so hyphens
    /// may appear in either part. For example, "1.0.0-rc-1+b-2" gives build "b-2", pre-release
    /// "rc-1" and core "1.0.0".
    /// </summary>
    public static bool TryParse(string? text, [NotNullWhen(true)] out SemanticVersion? version)
    {
        version = null;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var rest = text.Trim();
        string? build = null, pre = null;
        var plus = rest.IndexOf('+');
        if (plus >= 0)
        {
            build = rest[(plus + 1)..];
            rest = rest[..plus];
            // Build identifiers skip the leading-zero rule, so "+001" is accepted.
            if (!ValidIdentifiers(build, numericRule: false)) return false;
        }
        var dash = rest.IndexOf('-');
        if (dash >= 0)
        {
            pre = rest[(dash + 1)..];
            rest = rest[..dash];
            if (!ValidIdentifiers(pre, numericRule: true)) return false;
        }
        var parts = rest.Split('.');
        if (parts.Length != 3) return false;
        var numbers = new int[3];
        for (var i = 0; i < 3; i++)
        {
            // IsNumber rejects "01", "+1" and " 1". int.TryParse then rejects values above
            // int.MaxValue, such as "2147483648".
            if (!IsNumber(parts[i]) || !int.TryParse(parts[i], out numbers[i])) return false;
        }
        version = new SemanticVersion(numbers[0], numbers[1], numbers[2], pre, build);
        return true;
    }

    /// <summary>Digits only, without a leading zero unless the number is 0.</summary>
    private static bool IsNumber(string s) =>
        s.Length > 0 && s.All(char.IsAsciiDigit) && (s.Length == 1 || s[0] != '0');

    /// <summary>
    /// Every dot-separated identifier must be non-empty and made only of ASCII letters, digits or
    /// '-'. With numericRule, an all-digit identifier may not have a leading zero, so "rc.01" fails
    /// but "rc.01a" passes.
    /// </summary>
    private static bool ValidIdentifiers(string s, bool numericRule) =>
        s.Split('.').All(id => id.Length > 0
            && id.All(c => char.IsAsciiLetterOrDigit(c) || c == '-')
            && (!numericRule || !id.All(char.IsAsciiDigit) || IsNumber(id)));

    /// <summary>
    /// Any version ranks above null. Major, minor and patch are compared in that order before the
    /// pre-release is looked at.
    /// </summary>
    public int CompareTo(SemanticVersion? other)
    {
        if (other is null) return 1;
        var c = Major.CompareTo(other.Major);
        if (c == 0) c = Minor.CompareTo(other.Minor);
        if (c == 0) c = Patch.CompareTo(other.Patch);
        if (c != 0) return c;
        if (PreRelease == other.PreRelease) return 0;
        // A release ranks above its own pre-release, so 1.0.0 > 1.0.0-rc.1.
        if (PreRelease is null) return 1;
        if (other.PreRelease is null) return -1;

        var left = PreRelease.Split('.');
        var right = other.PreRelease.Split('.');
        for (var i = 0; i < Math.Min(left.Length, right.Length); i++)
        {
            // An identifier counts as numeric only if it is all digits and fits in a long. So "-1"
            // (all chars allowed, parses as long) and a 25-digit run are both compared as text.
            var leftNumeric = long.TryParse(left[i], out var l) && left[i].All(char.IsAsciiDigit);
            var rightNumeric = long.TryParse(right[i], out var r) && right[i].All(char.IsAsciiDigit);
            c = (leftNumeric, rightNumeric) switch
            {
                (true, true) => l.CompareTo(r),
                (true, false) => -1,
                (false, true) => 1,
                _ => string.CompareOrdinal(left[i], right[i]),
            };
            // Math.Sign turns the ordinal string difference into -1 or 1, so callers only ever see
            // -1, 0 or 1.
            if (c != 0) return Math.Sign(c);
        }
        // When all shared identifiers are equal, the longer list ranks higher: 1.0.0-alpha <
        // 1.0.0-alpha.1.
        return left.Length.CompareTo(right.Length);
    }

    public bool Equals(SemanticVersion? other) => CompareTo(other) == 0;
    public override bool Equals(object? obj) => obj is SemanticVersion other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(Major, Minor, Patch, PreRelease);

    /// <summary>
    /// Two nulls are equal, and a null and a non-null value are not.
    /// </summary>
    public static bool operator ==(SemanticVersion? a, SemanticVersion? b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(SemanticVersion? a, SemanticVersion? b) => !(a == b);
    public static bool operator <(SemanticVersion? a, SemanticVersion? b) => Compare(a, b) < 0;
    public static bool operator >(SemanticVersion? a, SemanticVersion? b) => Compare(a, b) > 0;
    public static bool operator <=(SemanticVersion? a, SemanticVersion? b) => Compare(a, b) <= 0;
    public static bool operator >=(SemanticVersion? a, SemanticVersion? b) => Compare(a, b) >= 0;

    /// <summary>
    /// Null ranks below every version, so null &lt; 0.0.0.
    /// </summary>
    private static int Compare(SemanticVersion? a, SemanticVersion? b) => a is null ? (b is null ? 0 : -1) : a.CompareTo(b);

    /// <summary>
    /// The text is rebuilt from its parts, so a parsed string comes back without the whitespace
    /// that TryParse trimmed.
    /// </summary>
    public override string ToString() =>
        $"{Major}.{Minor}.{Patch}" + (PreRelease is null ? "" : "-" + PreRelease) + (Build is null ? "" : "+" + Build);
}
