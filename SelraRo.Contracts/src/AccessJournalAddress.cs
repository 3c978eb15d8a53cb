/*
 * Immutable address entry for the access log; records compare by value.
 */
namespace SelraRo.Contracts;

public sealed record AccessJournalAddress(
    string Id,
    string Kind,
    string Name,
    string FullAddress,
    bool HasChildren
);
