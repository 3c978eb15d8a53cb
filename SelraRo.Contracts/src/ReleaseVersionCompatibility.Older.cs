/*
 * Compares release version strings when at least one of them is a listed legacy build. Each string
 * becomes an integer sequence, and the sequences are compared element by element.
 */
using System.Text.RegularExpressions;

namespace SelraRo.Contracts;

public static class ReleaseVersionCompatibility
{
    /// <summary>
    /// List order matters: an entry's position sets the last number it compares with.
    /// </summary>
    private static readonly string[] LegacyWallBuilds =
    [
        "2026.10.09-rtsp-wall",
        "2026.10.10-h264-profile",
        "2026.10.10-videowall",
        "2026.10.10.265-videowall",
        "2026.10.10.266-native-wall",
        "2026.10.10.267-version-bridge"
    ];

    public static bool TryCompare(string left, string right, out int comparison)
    {
        // Text after the first '+' is dropped and null becomes empty, so "2026.10.10-videowall+x"
        // still matches its list entry.
        left = (left ?? "").Split('+', 2)[0];
        right = (right ?? "").Split('+', 2)[0];
        var leftIndex = Array.FindIndex(LegacyWallBuilds, v => v.Equals(left, StringComparison.OrdinalIgnoreCase));
        var rightIndex = Array.FindIndex(LegacyWallBuilds, v => v.Equals(right, StringComparison.OrdinalIgnoreCase));
        comparison = 0;
        // Returns false with comparison left at 0 when neither string is listed, so callers must
        // order such pairs another way.
        if (leftIndex < 0 && rightIndex < 0)
        {
            return false;
        }

        var leftParts = Numbers(left, leftIndex);
        var rightParts = Numbers(right, rightIndex);
        // The shorter sequence is padded with zeros, so {1,2} equals {1,2,0}.
        for (var i = 0; i < Math.Max(leftParts.Length, rightParts.Length); i++)
        {
            comparison = (i < leftParts.Length ? leftParts[i] : 0).CompareTo(i < rightParts.Length ? rightParts[i] : 0);
            if (comparison != 0) break;
        }
        return true;
    }

    internal static int[] Numbers(string value, int index)
    {
        // Unlisted values yield every digit run, and a run too large for int becomes 0. Listed
        // builds yield a fixed sequence ending in their position plus one, so index 2 gives
        // {0,6,0,382,3}.
        return index < 0
            ? Regex.Matches(value, @"\d+").Select(m => int.TryParse(m.Value, out var v) ? v : 0).ToArray()
            : new[] { 0, 6, 0, 382, index + 1 };
    }
}
