namespace SelraRo.Contracts;

// Named objects the running client and an update helper share. The session scope
// confines both objects to the single interactive session a desktop client owns.
public static class ClientUpdateCoordination
{
    public static string UpdateMutexName(int sessionId) =>
        $@"Local\SelraRo.ClientUpdate.Session.{sessionId}";

    public static string ReadyEventName(int sessionId, int processId) =>
        $@"Local\SelraRo.ClientUpdate.Ready.{sessionId}.{processId}.{Guid.NewGuid():N}";
}
