/*
 * Holds the server, account credentials and expiry carried across a client update restart.
 */
namespace SelraRo.Client.Services;

public sealed record ClientLoginResume(
    string ServerAddress,
    int ServerPort,
    string Username,
    string Password,
    DateTimeOffset ExpiresUtc);
