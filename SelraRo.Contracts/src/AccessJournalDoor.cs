namespace SelraRo.Contracts;

// DTO для журнала доступа — дверь.
public sealed record AccessJournalDoor(
    string Id,
    string Name,
    IReadOnlyList<int>? CameraIds = null,
    string? BuildingId = null,
    IReadOnlyList<string>? PremiseIds = null
);
