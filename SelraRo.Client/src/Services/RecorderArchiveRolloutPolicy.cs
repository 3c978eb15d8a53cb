/*
 * Decides whether buffered recorder archive playback is on for a cluster. It combines two
 * build-time assembly metadata values with the user's opt-in and force-legacy flags.
 */
using System.Reflection;

namespace SelraRo.Client.Services;

internal static class RecorderArchiveRolloutPolicy
{
    /// <summary>
    /// bool.TryParse ignores case, so "True" also enables the default. Missing or unparsable
    /// metadata means false.
    /// </summary>
    public static bool DefaultEnabled { get; } = bool.TryParse(
        Metadata("SelraRoBufferedRecorderArchiveDefault"),
        out var enabled) && enabled;

    public static string? DefaultClusterIds { get; } =
        Metadata("SelraRoBufferedRecorderArchiveDefaultClusterIds");

    private static string? Metadata(string name) => typeof(RecorderArchiveRolloutPolicy)
        .Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .FirstOrDefault(attribute => attribute.Key == name)?.Value;

    public static bool IsEnabled(bool legacyOptIn, bool forceLegacy, string? clusterId) =>
        Resolve(DefaultEnabled, DefaultClusterIds, legacyOptIn, forceLegacy, clusterId);

    public static bool Resolve(
        bool buildDefault,
        string? allowedClusterIds,
        bool legacyOptIn,
        bool forceLegacy,
        string? clusterId)
    {
        // The order sets priority: force-legacy beats opt-in, and opt-in beats the build default
        // and cluster list.
        if (forceLegacy)
        {
            return false;
        }
        if (legacyOptIn)
        {
            return true;
        }
        // A cluster id that is missing, malformed or an empty GUID never matches.
        if (!buildDefault
            || !Guid.TryParse(clusterId, out var fleet)
            || fleet == Guid.Empty)
        {
            return false;
        }
        var allowed = allowedClusterIds?.Split(
            [',', ';'],
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            ?? [];
        if (allowed.Length == 0)
        {
            return false;
        }
        var matched = false;
        // One bad or empty-GUID entry makes the whole list return false, even if another entry
        // matches. For example, "A;B" with cluster B returns true, but "A;x;B" returns false.
        foreach (var token in allowed)
        {
            if (!Guid.TryParse(token, out var candidate) || candidate == Guid.Empty)
            {
                return false;
            }
            matched |= candidate == fleet;
        }
        return matched;
    }
}
