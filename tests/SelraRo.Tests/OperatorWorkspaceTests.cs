/*
 * Tests restoring a monitor's saved view and emptying an operator workspace. The View and
 * Workspace helpers build descriptors and settings on the same 1×2 uniform grid, so camera lists
 * alone decide matches.
 */
using SelraRo.Client.Models;
using SelraRo.Client.Services;
using SelraRo.Contracts;
using Xunit;

namespace SelraRo.Tests;

public class OperatorWorkspaceTests
{
    private static SavedViewDescriptor View(long id, params int?[] cameras) =>
        new(id, $"view {id}", "uniform", 1, 2, cameras, false, null, 0, false, DateTimeOffset.UnixEpoch);

    private static MonitorWorkspaceSettings Workspace(long? savedViewId, bool persisted, params int?[] cameras) =>
        new() { LayoutMode = "uniform", Rows = 1, Columns = 2, CameraIds = [.. cameras], SavedViewId = savedViewId, ViewSelectionPersisted = persisted };

    [Fact]
    public void RestoredViewIsTheRememberedOneElseTheOnlyViewWithTheSameGrid()
    {
        SavedViewDescriptor[] views = [View(1, 5, null), View(2, 6, 7), View(3, 6, 7)];

        // A persisted choice is returned as it is when that view exists, and a persisted null or
        // unknown id stays null. Without persistence, the camera list must match exactly one view,
        // in order. The list 6,7 fits both views 2 and 3 and so gives null, as does the reordered
        // null,5.
        Assert.Equal(2, RestoredViewSelection.Resolve(Workspace(2, true, 5, null), views));
        Assert.Null(RestoredViewSelection.Resolve(Workspace(null, true, 5, null), views));
        Assert.Null(RestoredViewSelection.Resolve(Workspace(9, true, 5, null), views));
        Assert.Equal(1, RestoredViewSelection.Resolve(Workspace(null, false, 5, null), views));
        Assert.Null(RestoredViewSelection.Resolve(Workspace(null, false, 6, 7), views));
        Assert.Null(RestoredViewSelection.Resolve(Workspace(null, false, null, 5), views));
    }

    [Fact]
    public void EmptyKeepsTheLayoutAndClearsTheCameras()
    {
        var archive = new OperatorArchiveState(DateTimeOffset.UnixEpoch, DateTimeOffset.UnixEpoch, TimeSpan.FromHours(1), 2, 5, -1, true);
        var cell = new OperatorCellState(4, StreamQuality.Sub, true, "device", false);
        var layout = new OperatorWorkspaceState("uniform", 2, 2, [cell, cell, cell, cell], 3, archive, 7);

        // Empty keeps the mode and grid, resets the slot and view, and fills four default cells.
        // The archive is kept, with Playing turned off.
        var empty = OperatorWorkspaceSession.Empty(layout, archive);

        Assert.Equal(("uniform", 2, 2, 0, (long?)null), (empty.LayoutMode, empty.Rows, empty.Columns, empty.SelectedSlot, empty.ViewId));
        Assert.Equal(Enumerable.Repeat(new OperatorCellState(null, StreamQuality.Main, false, "server_archive", true), 4), empty.Cells);
        Assert.Equal(archive with { Playing = false }, empty.Archive);
    }
}
