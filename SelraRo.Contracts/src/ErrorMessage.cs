/*
 * Immutable error reply, with an optional RequestId that defaults to null.
 */
namespace SelraRo.Contracts;

public sealed record ErrorMessage(
    string Type,
    string Code,
    string Message,
    string? RequestId = null);
