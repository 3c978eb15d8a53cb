/*
 * Picks the saved view id to restore for a workspace, or null if none should be restored.
 */
using SelraRo.Client.Models;
using SelraRo.Contracts;

namespace SelraRo.Client.Services;

/// <summary>Chooses the saved view to restore for a monitor workspace.</summary>
public static class RestoredViewSelection
{
    public static long? Resolve(MonitorWorkspaceSettings workspace, IEnumerable<SavedViewDescriptor> views)
    {
        var candidates = views.DistinctBy(view => view.Id).ToArray();
        // Once a choice has been persisted, only that exact id counts. A deleted or null choice
        // gives null, with no guess based on layout.
        if (workspace.ViewSelectionPersisted || workspace.SavedViewId.HasValue)
        {
            return candidates.FirstOrDefault(view => view.Id == workspace.SavedViewId)?.Id;
        }
        // Taking two is enough to tell a unique match from an ambiguous one. Camera order must
        // match exactly, and two identical layouts restore nothing.
        var matching = candidates
            .Where(view =>
                view.LayoutMode == workspace.LayoutMode &&
                view.Rows == workspace.Rows &&
                view.Columns == workspace.Columns &&
                view.CameraIds.SequenceEqual(workspace.CameraIds))
            .Take(2)
            .ToArray();
        return matching.Length == 1 ? matching[0].Id : null;
    }
}
