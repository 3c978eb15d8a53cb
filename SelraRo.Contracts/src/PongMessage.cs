/*
 * Immutable reply carrying a timestamp and an optional media token.
 */
namespace SelraRo.Contracts;

public sealed record PongMessage(
    string Type,
    long Timestamp,
    string? MediaToken = null);
