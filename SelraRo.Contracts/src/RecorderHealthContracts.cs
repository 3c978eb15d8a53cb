/*
 * Immutable records carry one recorder health check, nesting disk entries and an optional channel
 * inventory, each with its own check time and optional error.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelraRo.Contracts;

/// <summary>
/// Disk counts are separate values; nothing here ties them to the Disks list.
/// </summary>
public sealed record RecorderHealthDescriptor(
    string Vendor,
    string Model,
    int ReportedDiskCount,
    int HealthyDiskCount,
    IReadOnlyList<RecorderDiskDescriptor> Disks,
    DateTimeOffset CheckedUtc,
    string? Error = null,
    RecorderChannelInventoryDescriptor? ChannelInventory = null);

public sealed record RecorderChannelInventoryDescriptor(
    IReadOnlyList<RecorderChannelDescriptor> Channels,
    DateTimeOffset CheckedUtc,
    string? Error = null,
    bool IsStale = false);

/// <summary>
/// Null flags mean the state is unknown, not false.
/// </summary>
public sealed record RecorderChannelDescriptor(
    int Number,
    string Name,
    string Kind,
    string? SignalType = null,
    string? Address = null,
    int? Port = null,
    int? SourceChannel = null,
    bool? Configured = null,
    bool? Enabled = null,
    bool? Online = null);

/// <summary>
/// Null readings stay distinct from zero.
/// </summary>
public sealed record RecorderDiskDescriptor(
    string Id,
    string Name,
    string Status,
    bool Healthy,
    long? CapacityBytes = null,
    long? FreeBytes = null,
    double? TemperatureCelsius = null,
    string? Type = null);
