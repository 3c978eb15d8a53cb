/*
 * A flat, mutable shape for incoming requests: every field any request might carry sits on one
 * class with public setters, so one type can be filled from any message and each consumer reads
 * only the fields it uses.
 */
namespace SelraRo.Contracts;

public sealed class IncomingMessage
{
    /// <summary>
    /// Non-nullable strings start empty, so reading one that was never set gives an empty string
    /// rather than null.
    /// </summary>
    public string Type { get; set; } = string.Empty;

    public int ProtocolVersion { get; set; }

    public int CameraId { get; set; }

    public long DeviceId { get; set; }

    public long DoorId { get; set; }

    public long AccessControlDeviceId { get; set; }

    public long PointId { get; set; }

    public StreamQuality Quality { get; set; }

    public string Username { get; set; } = string.Empty;

    public string Password { get; set; } = string.Empty;

    public string ClientName { get; set; } = string.Empty;

    public string ClientInstanceId { get; set; } = string.Empty;

    public string ClientVersion { get; set; } = string.Empty;

    public long Timestamp { get; set; }

    public long NodeId { get; set; }

    public int Direction { get; set; }

    /// <summary>
    /// Starts at 4 rather than 0, so a message that never sets Speed still carries 4.
    /// </summary>
    public int Speed { get; set; } = 4;

    public bool Stop { get; set; }

    public bool Enabled { get; set; }

    /// <summary>
    /// Nullable, so an unset preset stays null and can be told apart from preset 0.
    /// </summary>
    public int? Preset { get; set; }

    public string? Name { get; set; }

    public string? RequestId { get; set; }

    public PtzRegionDescriptor? Region { get; set; }

    public string Action { get; set; } = string.Empty;

    public SaveViewRequest? View { get; set; }

    /// <summary>
    /// Nullable like FolderId and TargetFolderId, so an absent id differs from an id of 0.
    /// </summary>
    public long? ViewId { get; set; }

    public long? FolderId { get; set; }

    public long? TargetFolderId { get; set; }

    public string ExternalId { get; set; } = string.Empty;

    public string? BeforeNode { get; set; }

    public string SortMode { get; set; } = string.Empty;

    public string NodeType { get; set; } = string.Empty;

    public bool? Favorite { get; set; }

    public IReadOnlyList<WorkstationMonitorDescriptor>? Monitors { get; set; }

    public WorkstationHardwareDescriptor? Hardware { get; set; }

    public IReadOnlyList<int>? WatchedChannelIds { get; set; }

    public string Command { get; set; } = string.Empty;

    public AccessJournalRequest? Journal { get; set; }
}
