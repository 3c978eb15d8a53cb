namespace SelraRo.Contracts;

/// <summary>
/// Camera-scoped motion/alarm event evidence over a time window.
/// </summary>
public sealed record ArchiveEventsResponse(
    int CameraId,
    DateTimeOffset FromUtc,
    DateTimeOffset ToUtc,
    bool Configured,
    bool Complete,
    IReadOnlyList<ArchiveEventDescriptor> Events);
