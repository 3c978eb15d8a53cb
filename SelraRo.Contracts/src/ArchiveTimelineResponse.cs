namespace SelraRo.Contracts;

/// <summary>
/// Result of GET /api/archive/cameras/{id}/timeline — the merged
/// recording coverage a camera has over a time window.
/// </summary>
public sealed record ArchiveTimelineResponse(
    int CameraId,
    string Source,
    DateTimeOffset FromUtc,
    DateTimeOffset ToUtc,
    int DeviceUtcOffsetMinutes,
    IReadOnlyList<ArchiveSegmentDescriptor> Segments);
