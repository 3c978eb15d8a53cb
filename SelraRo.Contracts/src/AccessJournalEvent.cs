namespace SelraRo.Contracts;

// DTO для журнала доступа — событие.
public sealed record AccessJournalEvent(
    string Id,
    DateTimeOffset TimestampUtc,
    string PersonId,
    string PersonName,
    string DoorId,
    string DoorName,
    string KeyNumber,
    string Title,
    string Type,
    string Description = "",
    IReadOnlyList<int>? CameraIds = null,
    string? EventTypeId = null
);
