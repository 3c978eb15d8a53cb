namespace SelraRo.Contracts;

/// <summary>a saved multi-camera layout; camera ids are slots in
/// row-major order with null = empty slot.</summary>
public sealed record SavedViewDescriptor(
    long Id,
    string Name,
    string LayoutMode,
    int Rows,
    int Columns,
    IReadOnlyList<int?> CameraIds,
    bool IsShared,
    long? FolderId,
    int SortOrder,
    bool IsFavorite,
    DateTimeOffset UpdatedUtc);
