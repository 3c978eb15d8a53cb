/*
 * Immutable positional records describing PTZ presets, doors, archive sources and time-bounded
 * archive segments, compared by value.
 */
namespace SelraRo.Contracts;

public sealed record PtzPresetDescriptor(
    int Number,
    string Name,
    int SortOrder = 0);

/// <summary>
/// Omitted arguments get defaults: both state strings become unknown and map placement null.
/// </summary>
public sealed record DoorDescriptor(
    long Id,
    int Number,
    string Name,
    int OpenSeconds,
    string Driver = "hikvision",
    string State = "unknown",
    string PhysicalState = "unknown",
    MapPlacementDescriptor? MapPlacement = null);

public sealed record ArchiveSourceDescriptor(
    string Key,
    string Name,
    string Kind);

public sealed record ArchiveSegmentDescriptor(
    DateTimeOffset StartUtc,
    DateTimeOffset EndUtc,
    string RecordType);

