/*
 * Carries a server's license state, channel counts and per-feature permission flags; the two
 * timestamps and the message are optional and default to null.
 */
namespace SelraRo.Contracts;

public sealed record LicenseStatusDescriptor(
    string State,
    string ServerId,
    int LicensedChannels,
    int ActiveChannels,
    int ArchiveRetentionDays,
    bool LiveViewAllowed,
    bool ConfigurationAllowed,
    bool ArchivePlaybackAllowed,
    bool ArchiveExportAllowed,
    bool ShowDemoWatermark,
    DateTimeOffset? LastCloudContactUtc = null,
    DateTimeOffset? LicenseExpiresUtc = null,
    string? Message = null);
