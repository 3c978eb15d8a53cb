/*
 * Immutable request records for listing views, saving a named grid layout whose camera list allows
 * null entries, and changing views or folders by action.
 */
using System.Collections.Generic;

namespace SelraRo.Contracts;

public sealed record SaveViewRequest(
    string Name,
    string LayoutMode,
    int Rows,
    int Columns,
    IReadOnlyList<int?> CameraIds);

public sealed record GetViewsRequest(string Type, string RequestId);

public sealed record SaveViewControlRequest(string Type, string RequestId, SaveViewRequest View);

/// <summary>
/// Only Type, RequestId and Action are required; the other members default to null.
/// </summary>
public sealed record MutateViewControlRequest(
    string Type,
    string RequestId,
    string Action,
    long? ViewId = null,
    long? FolderId = null,
    long? TargetFolderId = null,
    string? Name = null,
    bool? Favorite = null,
    string? BeforeNode = null);
