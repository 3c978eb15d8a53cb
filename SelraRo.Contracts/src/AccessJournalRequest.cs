/*
 * Immutable records for journal traffic: one request carries an operation name plus optional
 * filters, time bounds and paging or cursor, while the others describe event types, premises,
 * organizations and people in answers.
 */
namespace SelraRo.Contracts;

/// <summary>
/// Unset filters stay null, and paging defaults to page 0 with 50 rows.
/// </summary>
public sealed record AccessJournalRequest(
    string Operation,
    string? Query = null,
    string? Object = null,
    string? ParentKind = null,
    string? ParentId = null,
    string? PersonId = null,
    string? DoorId = null,
    DateTimeOffset? From = null,
    DateTimeOffset? To = null,
    int Page = 0,
    int Limit = 50,
    string? Cursor = null,
    string? Type = null);

public sealed record AccessJournalEventType(string Id, string Name);

public sealed record AccessJournalPremise(
    string Id,
    string Name,
    string FullAddress,
    string BuildingId,
    string Kind = "premise");

public sealed record AccessJournalOrganization(
    string Id,
    string Name,
    string Position = "");

/// <summary>
/// Organizations defaults to null rather than an empty list, so readers must check it before use.
/// </summary>
public sealed record AccessJournalPerson(
    string Id,
    string Name,
    string Phone,
    IReadOnlyList<string> Keys,
    IReadOnlyList<AccessJournalPremise> Premises,
    string Role = "Резидент",
    IReadOnlyList<AccessJournalOrganization>? Organizations = null);
