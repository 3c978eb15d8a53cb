// Stand-in for SelraRo.ClientWatchdog.exe, which this repository does not hold. It serves only the verb
// that the client runs (ClientWatchdogService.Start): watch <state file> waits for the client process
// named in the state file to exit and starts it again unless the client marked that exit intentional.
// It leaves as soon as the state file says the exit is intentional, since the client waits for it then.
// The restarted client starts a watchdog of its own, so this one exits either way.
using System.Diagnostics;
using System.Text.Json;

if (args is not ["watch", var statePath])
{
    Console.Error.WriteLine("usage: SelraRo.ClientWatchdog watch <state file>");
    return 2;
}

var state = ReadState(statePath);
if (state is null || state.IntentionalExit) return 0;
try
{
    using var client = Process.GetProcessById(state.ProcessId);
    var exited = client.WaitForExitAsync();
    while (await Task.WhenAny(exited, Task.Delay(250)) != exited)
        if (ReadState(statePath)?.IntentionalExit == true) return 0;
}
catch (ArgumentException)
{
    // Already gone.
}

state = ReadState(statePath);
if (state is null || state.IntentionalExit) return 0;
using var restarted = Process.Start(new ProcessStartInfo(state.ExecutablePath)
{
    WorkingDirectory = Path.GetDirectoryName(state.ExecutablePath),
    UseShellExecute = false
});
return 0;

static ClientWatchdogState? ReadState(string path)
{
    try { return JsonSerializer.Deserialize<ClientWatchdogState>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web)); }
    catch (Exception exception) when (exception is IOException or JsonException)
    {
        Console.Error.WriteLine(exception.Message);
        return null;
    }
}

// The fields of the client's client-watchdog.json that the watchdog reads.
internal sealed record ClientWatchdogState(int ProcessId, string ExecutablePath, bool IntentionalExit);
