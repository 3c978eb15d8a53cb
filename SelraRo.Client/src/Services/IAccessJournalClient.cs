/*
 * Contract for the access-journal source: one request of the journal (children, search, person,
 * premise or events) for an access-control device, answered with people, addresses, doors and events.
 */
using SelraRo.Contracts;

namespace SelraRo.Client.Services;

public interface IAccessJournalClient
{
    Task<AccessJournalResponse> QueryAccessJournalAsync(long sourceId, AccessJournalRequest request, CancellationToken cancellationToken);
}
