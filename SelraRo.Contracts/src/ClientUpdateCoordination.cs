namespace SelraRo.Contracts;

// Named objects the running client and an update helper share. The session scope
// confines both objects to the single interactive session a desktop client owns.
public static class ClientUpdateCoordination
{
    public static string UpdateMutexName(int sessionId) =>
        $@"Local\SelraRo.ClientUpdate.Session.{sessionId}";

    public static string ReadyEventName(int sessionId, int processId) =>
        $@"Local\SelraRo.ClientUpdate.Ready.{sessionId}.{processId}.{Guid.NewGuid():N}";

    // The update service listens here for the updater's requests, one JSON line each way.
    public const string UpdateServicePipeName = "SelraRo.ClientUpdateService";
}

// The values of the updater's request-client-update arguments that the update service needs.
public sealed record ClientUpdateServiceRequest(
    string PackagePath,
    string InstallDirectory,
    string PackageSha256,
    string ClientExecutable,
    int ClientProcessId,
    string Version,
    string ClientInstanceId);

public sealed record ClientUpdateServiceResult(bool Succeeded, string? Error);
