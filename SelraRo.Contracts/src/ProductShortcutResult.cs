/*
 * Immutable record pairing shortcut counts with errors; the elevation flag is set apart from the
 * constructor.
 */
using System.Collections.Generic;

namespace SelraRo.Contracts;

/// <summary>Summary returned after a shortcut mutation operation.</summary>
public sealed record ProductShortcutResult(int Updated, int Renamed, IReadOnlyList<string> Errors)
{
    /// <summary>
    /// Defaults to false unless set in an object initializer or with-expression.
    /// </summary>
    public bool RequiresElevation { get; init; }
}
