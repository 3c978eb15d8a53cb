/*
 * Value pairs for an archive time window and a load token.
 */
namespace SelraRo.Client.Models;

public readonly record struct ArchiveLoadingRange(DateTimeOffset StartUtc, DateTimeOffset EndUtc);

public readonly record struct ArchiveLoadLease(int Generation, int Token);
