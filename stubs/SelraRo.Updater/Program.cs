// Stand-in for SelraRo.Updater.exe, which this repository does not hold. It serves only the two verbs
// that the client runs (ClientUpdateService): install-client-update-service registers and starts the
// update service; request-client-update hands the update to that service over its pipe and starts the
// client again, updated or, where the update was refused or failed, as it was.
using System.Diagnostics;
using System.Globalization;
using System.IO.Pipes;
using System.Text.Json;
using SelraRo.Contracts;

return args switch
{
    ["install-client-update-service", var serviceDirectory] => InstallService(serviceDirectory),
    ["request-client-update", _, _, _, _, _, _, _, _] => await RequestClientUpdateAsync(args),
    _ => Usage()
};

static int Usage()
{
    Console.Error.WriteLine("usage: SelraRo.Updater install-client-update-service <service dir>");
    Console.Error.WriteLine("       SelraRo.Updater request-client-update <package> <install dir> <sha256> <client exe> <client pid> <version> <instance id> <ready event>");
    return 2;
}

static int InstallService(string serviceDirectory)
{
    if (!OperatingSystem.IsWindows())
    {
        Console.Error.WriteLine("The client update service is registered only on Windows.");
        return 1;
    }
    var executable = Path.Combine(Path.GetFullPath(serviceDirectory), "SelraRo.ClientUpdaterService.exe");
    var created = RunSc("create", "SelraRo-ClientUpdater", "binPath=", $"\"{executable}\"", "start=", "auto",
        "DisplayName=", "SelraRo Client Update Service");
    return created != 0 ? created : RunSc("start", "SelraRo-ClientUpdater");
}

static int RunSc(params string[] arguments)
{
    var startInfo = new ProcessStartInfo("sc.exe") { UseShellExecute = false };
    foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);
    using var process = Process.Start(startInfo)!;
    process.WaitForExit();
    return process.ExitCode;
}

static async Task<int> RequestClientUpdateAsync(string[] args)
{
    var (installDirectory, executable) = (args[2], args[4]);
    if (OperatingSystem.IsWindows())
    {
        // The client exits once this event is set, which frees its install directory.
        using var ready = EventWaitHandle.OpenExisting(args[8]);
        ready.Set();
    }
    var request = new ClientUpdateServiceRequest(args[1], installDirectory, args[3], executable,
        int.Parse(args[5], CultureInfo.InvariantCulture), args[6], args[7]);
    string? error;
    try
    {
        await using var pipe = new NamedPipeClientStream(".", ClientUpdateCoordination.UpdateServicePipeName,
            PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(30_000);
        using var reader = new StreamReader(pipe);
        await using var writer = new StreamWriter(pipe) { AutoFlush = true };
        await writer.WriteLineAsync(JsonSerializer.Serialize(request, FlightProtocol.Json));
        var line = await reader.ReadLineAsync();
        var result = line is null ? null : JsonSerializer.Deserialize<ClientUpdateServiceResult>(line, FlightProtocol.Json);
        error = result is { Succeeded: true } ? null : result?.Error ?? "The client update service gave no answer.";
    }
    catch (Exception exception) when (exception is TimeoutException or IOException)
    {
        error = "The client update service is not reachable: " + exception.Message;
    }
    // The install directory holds a working client either way: the new one, or the old one that the
    // service refused to replace or restored.
    using var client = Process.Start(new ProcessStartInfo(Path.Combine(installDirectory, executable))
    {
        WorkingDirectory = installDirectory,
        UseShellExecute = false
    });
    if (error is null) return 0;
    Console.Error.WriteLine(error);
    return 1;
}
