/*
 * A node of the shared views tree wraps either a folder or a saved view, fixed by the constructor
 * used, and can be refreshed in place from a newly built node.
 */
using SelraRo.Contracts;

namespace SelraRo.Client.Models;

public sealed class SavedViewTreeNodeViewModel : ObservableObject
{
    bool _isExpanded;
    public System.Collections.ObjectModel.ObservableCollection<SavedViewTreeNodeViewModel> Children { get; } = [];
    public SavedViewTreeNodeViewModel(SharedViewFolderDescriptor folder) => Folder = folder;
    public SavedViewTreeNodeViewModel(SavedViewDescriptor view) => View = view;
    public SharedViewFolderDescriptor? Folder { get; private set; }
    public SavedViewDescriptor? View { get; private set; }
    /// <summary>
    /// A folder with id 7 gives "folder:7", letting old and new nodes be matched across refreshes.
    /// </summary>
    public string StableKey => Folder is not null ? $"folder:{Folder.Id}" : $"view:{View!.Id}";
    public void UpdateFrom(SavedViewTreeNodeViewModel desired)
    {
        // Snapshots the derived values first so notifications fire only for values that changed;
        // IsExpanded and Children stay untouched, preserving expansion.
        var name = Name;
        var favorite = IsFavorite;
        Folder = desired.Folder;
        View = desired.View;
        if (name != Name) Raise(nameof(Name));
        if (favorite != IsFavorite) Raise(nameof(IsFavorite));
    }
    public string Name => Folder?.Name ?? View?.Name ?? string.Empty;
    public bool IsFolder => Folder is not null;
    public bool IsView => View is not null;
    public bool IsFavorite => View?.IsFavorite == true;
    public bool IsExpanded { get => _isExpanded; set => Set(ref _isExpanded, value); }
}
