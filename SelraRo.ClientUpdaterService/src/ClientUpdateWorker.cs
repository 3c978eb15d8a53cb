/*
 * Serves client update requests over a named pipe in a background loop: each connection carries
 * one JSON request line and gets one JSON result line back. Applying a request checks the
 * package's SHA-256, waits for the requesting client process to exit, then extracts the zip over
 * the install directory with backup and rollback. Failures while applying become a false result
 * carrying the exception message, failures around the connection are logged before the next
 * connection is awaited, and cancellation of the stopping token ends the loop.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SelraRo.Contracts;

namespace SelraRo.ClientUpdaterService;

// Installs client updates into the install directory, which the non-elevated updater cannot write.
// The updater sends one request per connection; requests are applied one at a time.
public sealed class ClientUpdateWorker(ILogger<ClientUpdateWorker> logger,
    string pipeName = ClientUpdateCoordination.UpdateServicePipeName) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        logger.LogInformation("Waiting for client update requests on pipe {PipeName}.", pipeName);
        // Each iteration creates and disposes its own pipe instance; with a maximum of one
        // instance, the next one can only be created after the previous is disposed.
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await using var pipe = CreatePipe();
                await pipe.WaitForConnectionAsync(stoppingToken);
                using var reader = new StreamReader(pipe, leaveOpen: true);
                await using var writer = new StreamWriter(pipe, leaveOpen: true) { AutoFlush = true };
                var line = await reader.ReadLineAsync(stoppingToken);
                // A connection that closes without a line yields a null request, which ApplyAsync
                // turns into a failure result; malformed JSON throws here instead and reaches the
                // general handler below, so that client gets no reply.
                var request = line is null ? null : JsonSerializer.Deserialize<ClientUpdateServiceRequest>(line, FlightProtocol.Json);
                var result = await ApplyAsync(request, stoppingToken);
                await writer.WriteLineAsync(JsonSerializer.Serialize(result, FlightProtocol.Json));
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                // Only cancellation caused by the stopping token ends the loop; any other
                // cancellation is logged like an ordinary failure.
                break;
            }
            catch (Exception exception)
            {
                logger.LogError(exception, "Client update request could not be served.");
            }
        }
    }

    private NamedPipeServerStream CreatePipe()
    {
        // Outside Windows the pipe is created with default access, without the access rules below.
        if (!OperatingSystem.IsWindows())
            return new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        // The service runs as LocalSystem; the updater runs in the operator's session without elevation.
        var security = new PipeSecurity();
        // Authenticated users get read and write access, which is enough to connect, send the
        // request and read the result.
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous, 0, 0, security);
    }

    private async Task<ClientUpdateServiceResult> ApplyAsync(ClientUpdateServiceRequest? request, CancellationToken cancellationToken)
    {
        try
        {
            if (request is null) throw new InvalidDataException("The client update request is empty.");
            logger.LogInformation("Client update {Version} requested for {InstallDirectory} (client pid {ProcessId}, instance {InstanceId}).",
                request.Version, request.InstallDirectory, request.ClientProcessId, request.ClientInstanceId);
            if (!File.Exists(request.PackagePath))
                throw new FileNotFoundException("The client update package is missing.", request.PackagePath);
            // Held open without write sharing, so the package cannot change between the check and the copy.
            await using var package = new FileStream(request.PackagePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            // HashDataAsync reads the stream to its end, and ToHexString gives upper-case hex, so
            // a lower-case hash in the request still matches.
            var actual = Convert.ToHexString(await SHA256.HashDataAsync(package, cancellationToken));
            if (!actual.Equals(request.PackageSha256, StringComparison.OrdinalIgnoreCase))
                throw new CryptographicException("The client update package hash is invalid.");
            // The hash check comes first, so a bad package fails at once instead of after the
            // client exits; waiting keeps the client's files from being in use while they are
            // replaced.
            await WaitForExitAsync(request.ClientProcessId, cancellationToken);
            package.Position = 0;
            // Position was reset because hashing left the stream at its end, and leaveOpen keeps
            // the package stream owned by the using above.
            using (var archive = new ZipArchive(package, ZipArchiveMode.Read, leaveOpen: true))
                ReplaceFiles(archive, request.InstallDirectory);
            logger.LogInformation("Client update {Version} installed into {InstallDirectory}.", request.Version, request.InstallDirectory);
            return new ClientUpdateServiceResult(true, null);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // OperationCanceledException is not caught, so shutdown propagates to ExecuteAsync
            // instead of being reported as a failed update.
            logger.LogError(exception, "Client update failed.");
            return new ClientUpdateServiceResult(false, exception.Message);
        }
    }

    private static async Task WaitForExitAsync(int processId, CancellationToken cancellationToken)
    {
        Process process;
        // GetProcessById throws ArgumentException when no process has that id, which is taken to
        // mean the client has already exited.
        try { process = Process.GetProcessById(processId); }
        catch (ArgumentException) { return; }
        using (process) await process.WaitForExitAsync(cancellationToken);
    }

    // Writes the package's client files (every entry outside updater/) over the install directory.
    // Each replaced file is moved to a backup folder first; when a copy fails, the files written so
    // far are removed and the backups moved back. The backup folder is removed once either is done.
    private void ReplaceFiles(ZipArchive archive, string installDirectory)
    {
        // The root ends in exactly one separator, so the prefix check rejects siblings: with root
        // C:\App\, a target C:\AppOld\x.dll does not match.
        var root = Path.GetFullPath(installDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var backup = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SelraRo", "update-backup", Guid.NewGuid().ToString("N"));
        var written = new List<(string Target, string? Saved)>();
        try
        {
            foreach (var entry in archive.Entries)
            {
                var name = entry.FullName.Replace('\\', '/');
                if (name.EndsWith('/') || name.StartsWith("updater/", StringComparison.OrdinalIgnoreCase)) continue;
                var relative = name.Replace('/', Path.DirectorySeparatorChar);
                // GetFullPath resolves ".." segments, so an entry such as ../x.dll resolves
                // outside root, fails the check and triggers the rollback.
                var target = Path.GetFullPath(Path.Combine(root, relative));
                if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("The client update contains an invalid path.");
                string? saved = null;
                if (File.Exists(target))
                {
                    saved = Path.Combine(backup, relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(saved)!);
                    File.Move(target, saved);
                }
                // The pair is recorded before extraction, so a failure during extraction still
                // deletes the partly written file and puts the backup back.
                written.Add((target, saved));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                entry.ExtractToFile(target);
            }
        }
        catch
        {
            logger.LogWarning("Restoring {Count} files of {InstallDirectory} from {Backup}.", written.Count, root, backup);
            // Undone in reverse order of writing; entries with no saved copy were new files and
            // are only deleted.
            for (var i = written.Count - 1; i >= 0; i--)
            {
                var (target, saved) = written[i];
                if (File.Exists(target)) File.Delete(target);
                if (saved is not null) File.Move(saved, target);
            }
            RemoveBackup(backup);
            throw;
        }
        RemoveBackup(backup);
    }

    private void RemoveBackup(string backup)
    {
        // Errors here are logged rather than thrown, so a leftover backup folder neither turns a
        // finished install into a failure nor hides the original error after a rollback.
        try { if (Directory.Exists(backup)) Directory.Delete(backup, true); }
        catch (Exception exception) { logger.LogWarning(exception, "Backup {Backup} could not be removed.", backup); }
    }
}
