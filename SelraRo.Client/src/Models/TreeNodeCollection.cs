/*
 * Brings the camera tree list in line with a desired list, returning false when nothing differs.
 */
using System.Collections.ObjectModel;

namespace SelraRo.Client.Models;

public sealed class TreeNodeCollection : ObservableCollection<CameraTreeNodeViewModel>
{
    public bool Apply(IReadOnlyList<CameraTreeNodeViewModel> desired)
    {
        if (this.SequenceEqual(desired)) return false;
        // Below 256 items, per-item reconciliation is used; larger lists are swapped with one
        // Reset, so the view rebuilds once.
        if (Math.Max(Count, desired.Count) < 256) return CollectionReconciler.Apply(this, desired);
        CheckReentrancy();
        // Writing to the inner Items raises no events, so Count, indexer and Reset notifications
        // follow by hand.
        Items.Clear();
        foreach (var item in desired) Items.Add(item);
        OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new System.Collections.Specialized.NotifyCollectionChangedEventArgs(System.Collections.Specialized.NotifyCollectionChangedAction.Reset));
        return true;
    }
}
