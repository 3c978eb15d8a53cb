/*
 * Immutable positional records carrying camera-group, saved-view and workstation monitor or
 * hardware data, plus messages whose Type string names their kind; as records, instances compare
 * by value.
 */
using System.Text.Json;

namespace SelraRo.Contracts;

/// <summary>
/// ParentId is nullable, so a group may carry no parent Id.
/// </summary>
public sealed record CameraGroupDescriptor(
    long Id,
    long? ParentId,
    string Name,
    int SortOrder);

public sealed record SavedViewsMessage(
    string Type,
    string RequestId,
    IReadOnlyList<SavedViewDescriptor> Personal,
    IReadOnlyList<SavedViewDescriptor> Shared,
    IReadOnlyList<SharedViewFolderDescriptor> SharedFolders);

/// <summary>
/// Callers may omit the last two arguments: ActiveViewId then defaults to null and Active to true.
/// </summary>
public sealed record WorkstationMonitorDescriptor(
    string Key,
    string Name,
    int Rows,
    int Columns,
    string LayoutMode,
    long? ActiveViewId = null,
    bool Active = true);

/// <summary>
/// MemoryBytes is unsigned, so it cannot hold a negative size.
/// </summary>
public sealed record WorkstationHardwareDescriptor(
    string Cpu,
    ulong MemoryBytes,
    IReadOnlyList<string> Gpus,
    string ClientVersion = "");

/// <summary>
/// View defaults to null, so a message can carry only a monitor key and its Active flag.
/// </summary>
public sealed record WorkstationApplyViewMessage(
    string Type,
    string MonitorKey,
    bool Active,
    SavedViewDescriptor? View = null);

public sealed record WorkstationUpdateClientMessage(
    string Type,
    ClientUpdateDescriptor Update);
