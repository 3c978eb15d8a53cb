namespace SelraRo.Contracts;

// DTO для журнала доступа — ответ с выгрузкой событий.
public sealed record AccessJournalResponse(
    IReadOnlyList<AccessJournalPerson> People,
    IReadOnlyList<AccessJournalAddress> Addresses,
    IReadOnlyList<AccessJournalDoor> Doors,
    IReadOnlyList<AccessJournalEvent> Events,
    bool HasMore = false,
    bool Complete = true,
    string? NextCursor = null,
    // Распределение по типам события; может быть null.
    IReadOnlyList<AccessJournalEventType>? EventTypes = null);
