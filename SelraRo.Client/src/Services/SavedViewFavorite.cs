/*
 * Marks a newly saved personal view as a favorite when this is requested. It finds the view by
 * exact name first, and falls back to a case-insensitive name only when no exact match exists. It
 * returns the latest saved-views response and whether the favorite step failed.
 */
using System.Linq;
using System.Threading.Tasks;
using SelraRo.Contracts;

namespace SelraRo.Client.Services;

/// <summary>Adds a newly saved personal view to favorites before restoring selection.</summary>
public static class SavedViewFavorite
{
    public static async Task<(SavedViewsResponse Saved, bool Failed)> ApplyAsync(
        SavedViewsResponse saved,
        string name,
        bool requested,
        Func<long, Task<SavedViewsResponse>> addFavorite)
    {
        if (!requested)
        {
            return (saved, false);
        }
        var exactMatches = saved.Personal
            .Where(view => string.Equals(view.Name, name, StringComparison.Ordinal))
            .ToArray();
        if (exactMatches.Length == 0)
        {
            // Existing personal rows remain operator data; a new canonical row can differ only
            // by historical case. Resolve a single case-insensitive candidate, never a duplicate.
            exactMatches = saved.Personal
                .Where(view => string.Equals(view.Name, name, StringComparison.OrdinalIgnoreCase))
                .ToArray();
        }
        // Zero or several matches report failure without calling the callback. For example,
        // "Lobby" and "lobby" with no exact match for the name is ambiguous.
        if (exactMatches.Length != 1)
        {
            return (saved, true);
        }
        // A view that is already a favorite counts as success, and the response is returned
        // unchanged.
        if (exactMatches[0].IsFavorite)
        {
            return (saved, false);
        }
        try
        {
            // The callback's response replaces the input, so the caller sees the updated favorite
            // flag.
            return (await addFavorite(exactMatches[0].Id), false);
        }
        catch
        {
            // The layout is saved even if favorite placement temporarily fails; the caller shows
            // its warning instead of pretending the complete command succeeded.
            return (saved, true);
        }
    }
}
