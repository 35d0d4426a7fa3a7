using System.Globalization;

namespace Launcher.Core;

/// <summary>
/// The launcher's own version, parsed and compared: up to four numeric parts, an optional
/// prerelease tail after <c>-</c>, and build metadata after <c>+</c> ignored.
/// </summary>
public sealed record LauncherVersion(
    IReadOnlyList<int> Numbers,
    IReadOnlyList<string> Prerelease) : IComparable<LauncherVersion>
{
    /// <summary>
    /// Parses <c>1.2.3</c>, <c>v1.2.3</c>, <c>1.2.3-beta.5</c>, <c>1.2</c>, or <c>1</c>.
    /// <c>null</c> - never a throw - for empty or non-numeric core segments, more than four of them,
    /// an empty prerelease segment, or an empty prerelease at all. Missing core segments count as 0.
    /// </summary>
    public static LauncherVersion? TryParse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        var s = text.Trim();
        // Only one leading v is removed, so "vv1" fails to parse.
        if (s.StartsWith('v') || s.StartsWith('V'))
            s = s[1..];

        // Build metadata is cut first, so a dash inside it never starts a prerelease: "1.2+b-7"
        // gives 1.2 with no prerelease.
        var plus = s.IndexOf('+');
        if (plus >= 0)
            s = s[..plus];

        var pre = Array.Empty<string>();
        // Only the first dash splits, so later dashes stay in the tail: "1.0-rc-1" has the single
        // prerelease segment "rc-1".
        var dash = s.IndexOf('-');
        if (dash >= 0)
        {
            var tail = s[(dash + 1)..];
            s = s[..dash];

            if (tail.Length == 0)
                return null;
            pre = tail.Split('.');
            if (pre.Any(x => x.Length == 0))
                return null;
        }

        var parts = s.Split('.');
        if (parts.Length > 4 || parts.Length == 0)
            return null;

        var nums = new List<int>(4);
        foreach (var part in parts)
        {
            // The digit check rejects signs and spaces; a value above int.MaxValue fails TryParse
            // and gives null.
            if (part.Length == 0 || !part.All(char.IsAsciiDigit) ||
                !int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out var n))
                return null;
            nums.Add(n);
        }
        while (nums.Count < 4)
            nums.Add(0);

        return new LauncherVersion(nums, pre);
    }

    /// <summary>
    /// Numeric parts first, then a final release above any prerelease, then prerelease by segment:
    /// a numeric identifier is always less than a non-numeric one and two numeric ones compare as
    /// numbers; with equal segments the longer prerelease is greater.
    /// </summary>
    public int CompareTo(LauncherVersion? other)
    {
        if (other == null)
            return 1;

        for (var i = 0; i < 4; i++)
        {
            var c = Numbers[i].CompareTo(other.Numbers[i]);
            if (c != 0)
                return c;
        }

        if (Prerelease.Count == 0 || other.Prerelease.Count == 0)
            return (Prerelease.Count == 0 ? 1 : 0) - (other.Prerelease.Count == 0 ? 1 : 0);

        var n = Math.Min(Prerelease.Count, other.Prerelease.Count);
        for (var i = 0; i < n; i++)
        {
            var a = Prerelease[i];
            var b = other.Prerelease[i];
            var an = a.All(char.IsAsciiDigit);
            var bn = b.All(char.IsAsciiDigit);

            int c;
            if (an && bn)
            {
                // Leading zeros are trimmed, then length is compared before text. Numeric
                // identifiers of any size compare without overflow: "10" beats "9" and "007"
                // equals "7".
                var ai = a.TrimStart('0');
                var bi = b.TrimStart('0');
                c = ai.Length != bi.Length
                    ? ai.Length.CompareTo(bi.Length)
                    : string.CompareOrdinal(ai, bi);

                if (c != 0)
                    return Math.Sign(c);
            }
            else if (an != bn)
            {
                return an ? -1 : 1;
            }
            else if ((c = string.CompareOrdinal(a, b)) != 0)
            {
                return Math.Sign(c);
            }
        }

        // Equal shared segments: the longer tail is greater, so "1.0-alpha" is below
        // "1.0-alpha.1".
        return Prerelease.Count.CompareTo(other.Prerelease.Count);
    }

    /// <summary>
    /// <c>-1</c>/<c>0</c>/<c>1</c>, or <c>null</c> when either side will not parse - never a throw.
    /// </summary>
    public static int? Compare(string? a, string? b)
    {
        var x = TryParse(a);
        var y = TryParse(b);
        // The sign is normalised, so callers only ever see -1, 0, 1 or null.
        return x != null && y != null ? Math.Sign(x.CompareTo(y)) : null;
    }
}
