/*
 * Orders two release versions only when at least one is a listed legacy wall build, after dropping
 * any '+' suffix; otherwise TryCompare returns false with comparison 0. Legacy builds map to fixed
 * part lists ordered by list position, while other versions compare by their digit runs, with
 * missing trailing parts counting as 0.
 */
using System.Text.RegularExpressions;

namespace SelraRo.Contracts;

public static class ReleaseVersionCompatibility
{
    static readonly string[] LegacyWallBuilds = [
        "2026.10.09-rtsp-wall", "2026.10.10-h264-profile", "2026.10.10-videowall", "2026.10.10.265-videowall",
        "2026.10.10.266-native-wall", "2026.10.10.267-version-bridge",
    ];

    /// <summary>Returns <see langword="false"/> unless at least one of the versions is a known legacy wall build.</summary>
    public static bool TryCompare(string left, string right, out int comparison)
    {
        left = left?.Split('+', 2)[0] ?? "";
        right = right?.Split('+', 2)[0] ?? "";
        int leftLegacy = Array.FindIndex(LegacyWallBuilds, v => v.Equals(left, StringComparison.OrdinalIgnoreCase));
        int rightLegacy = Array.FindIndex(LegacyWallBuilds, v => v.Equals(right, StringComparison.OrdinalIgnoreCase));
        comparison = 0;
        if (leftLegacy < 0 && rightLegacy < 0) return false;
        // For example, "2026.10.10-videowall" becomes [0, 6, 0, 382, 3] and "1.2" becomes [1, 2],
        // so comparing 0 with 1 makes the legacy build sort first.
        int[] leftParts = Parts(left, leftLegacy), rightParts = Parts(right, rightLegacy);
        for (int i = 0; i < Math.Max(leftParts.Length, rightParts.Length); i++)
        {
            int leftPart = i < leftParts.Length ? leftParts[i] : 0, rightPart = i < rightParts.Length ? rightParts[i] : 0;
            comparison = leftPart.CompareTo(rightPart);
            if (comparison != 0) break;
        }
        return true;
    }

    internal static int[] Parts(string value, int index)
        => index < 0 ? [.. Regex.Matches(value, @"\d+").Select(m => int.TryParse(m.Value, out int n) ? n : 0)] : [0, 6, 0, 382, index + 1];
}
