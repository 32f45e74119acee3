/*
 * Compares version strings segment by segment as numbers. Strings are split on '.', '-', '+' and
 * '_', and only the leading digits of each segment are read.
 */
using System.Globalization;

namespace JalveLia.Services;

/// <summary>版本号按数字段比较（26.3.9 &lt; 26.5.2）。</summary>
public static class VersionCompare
{
    public static int Compare(string? a, string? b)
    {
        var pa = Split(a);
        var pb = Split(b);
        var n = Math.Max(pa.Length, pb.Length);
        for (var i = 0; i < n; i++)
        {
            // Missing segments count as 0, so "1.2" equals "1.2.0". "1.10" against "1.9" compares
            // 10 with 9 and returns 1.
            var x = i < pa.Length ? pa[i] : 0;
            var y = i < pb.Length ? pb[i] : 0;
            if (x != y) return x < y ? -1 : 1;
        }
        return 0;
    }

    public static bool IsLower(string? version, string min) => Compare(version, min) < 0;

    public static bool Equivalent(string? a, string? b)
    {
        // When either side is blank, equality is a trimmed, case-insensitive text match, so null
        // equals "" but "" does not equal "0".
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b))
            return string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
        return Compare(a, b) == 0;
    }

    private static long[] Split(string? version)
    {
        if (string.IsNullOrWhiteSpace(version)) return Array.Empty<long>();
        var parts = version.Split(new[] { '.', '-', '+', '_' });
        var list = new List<long>(parts.Length);
        foreach (var p in parts)
        {
            var digits = new string(p.TakeWhile(char.IsDigit).ToArray());
            // Non-numeric segments such as "beta", and digit runs too long for a long, count as 0,
            // so "1.2-beta" equals "1.2".
            list.Add(long.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out var v) ? v : 0);
        }
        return list.ToArray();
    }
}
