/*
 * Keeps the operator's open zones. Each zone pairs a name with a grid state record, and the
 * session tracks the zone list, the active zone and a state held outside any zone. Create names
 * each zone from a counter and makes it active, and Empty derives a blank state from an existing
 * layout.
 */
using SelraRo.Contracts;

namespace SelraRo.Client.Models;

public sealed record OperatorWorkspaceState(
    string LayoutMode,
    int Rows,
    int Columns,
    IReadOnlyList<OperatorCellState> Cells,
    int SelectedSlot,
    OperatorArchiveState Archive,
    long? ViewId);

/// <summary>One grid cell of a zone: its camera (null when empty) and its stream and archive choices.</summary>
public sealed record OperatorCellState(int? CameraId, StreamQuality Quality, bool Archive, string ArchiveSource, bool ShowEvents);

/// <summary>A zone's archive clock: cursor, visible timeline window and playback.</summary>
public sealed record OperatorArchiveState(
    DateTimeOffset CursorUtc,
    DateTimeOffset ViewStartUtc,
    TimeSpan ViewDuration,
    double Speed,
    int SpeedIndex,
    int Direction,
    bool Playing);

public sealed class OperatorWorkspace(string name, OperatorWorkspaceState state)
{
    public string Name { get; } = name;
    public OperatorWorkspaceState State { get; set; } = state;
}

public sealed class OperatorWorkspaceSession
{
    private int _nextNumber = 1;
    public System.Collections.ObjectModel.ObservableCollection<OperatorWorkspace> Items { get; } = [];
    public OperatorWorkspace? Active { get; set; }
    public OperatorWorkspaceState? Outside { get; set; }

    public OperatorWorkspace Create(OperatorWorkspaceState state)
    {
        // Clearing ViewId detaches the new zone from any saved view. The counter only increases,
        // so zone names are never reused within a session.
        var workspace = new OperatorWorkspace($"Зона {_nextNumber++}", state with { ViewId = null });
        Items.Add(workspace);
        Active = workspace;
        return workspace;
    }

    /// <summary>
    /// Keeps layout mode, rows and columns but gives one blank cell per existing cell, so a 2x2
    /// layout yields four blank cells; archive settings come from seed, paused.
    /// </summary>
    public static OperatorWorkspaceState Empty(OperatorWorkspaceState layout, OperatorArchiveState seed) =>
        layout with
        {
            Cells = [.. layout.Cells.Select(_ => new OperatorCellState(null, StreamQuality.Main, false, "server_archive", true))],
            SelectedSlot = 0,
            Archive = seed with { Playing = false },
            ViewId = null
        };
}
