using System.Collections.ObjectModel;

namespace SelraRo.Client.Models;

/// <summary>
/// Brings an observable collection to a desired list in place, with moves, inserts and removals
/// instead of a reset, so bound views keep their item containers.
/// </summary>
public static class CollectionReconciler
{
    public static bool Apply<T>(ObservableCollection<T> target, IReadOnlyList<T> desired)
    {
        var comparer = EqualityComparer<T>.Default;
        var changed = false;
        for (var index = 0; index < desired.Count; index++)
        {
            if (index < target.Count && comparer.Equals(target[index], desired[index])) continue;
            var existing = -1;
            for (var later = index + 1; later < target.Count; later++)
            {
                if (comparer.Equals(target[later], desired[index])) { existing = later; break; }
            }
            if (existing >= 0) target.Move(existing, index);
            else target.Insert(index, desired[index]);
            changed = true;
        }
        while (target.Count > desired.Count)
        {
            target.RemoveAt(target.Count - 1);
            changed = true;
        }
        return changed;
    }
}
