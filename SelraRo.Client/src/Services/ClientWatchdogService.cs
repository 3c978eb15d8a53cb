/*
 * Records this client's process id, executable path, an intentional-exit flag and a reason in a
 * per-user JSON state file, and launches a separate watchdog executable pointed at that file.
 * Start writes a "running" record before it looks for the watchdog executable, so the file is
 * current even when no watchdog is found. MarkIntentionalExit rewrites the same file with the flag
 * set. StopIntentional does that first, then waits for the matching watchdog processes to exit and
 * kills any still running. Every write goes through a temporary file that is moved over the state
 * file.
 */
using System.Diagnostics;
using System.Text.Json;

namespace SelraRo.Client.Services;

public static class ClientWatchdogService
{
    /// <summary>
    /// Serializes state-file writes from Start and MarkIntentionalExit; StopIntentional takes it
    /// only through MarkIntentionalExit, so its wait-and-kill loop runs outside the lock.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Web defaults give camelCase property names, so the watchdog reads keys such as processId and
    /// intentionalExit.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    public static void Start()
    {
        lock (Gate)
        {
            // Written before the executable lookup, so even a missing watchdog leaves a fresh
            // record that clears an earlier intentional-exit flag.
            WriteState(intentionalExit: false, "running");
            var path = FindWatchdog();
            if (path is null)
            {
                ClientDiagnostics.Write("client-watchdog", "watchdog executable is not installed");
                return;
            }

            try
            {
                // The watchdog gets the "watch" verb and the quoted state-file path, and its own
                // folder as its working directory.
                Process.Start(new ProcessStartInfo(path, $"watch \"{GetStatePath()}\"")
                {
                    WorkingDirectory = Path.GetDirectoryName(path),
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                });
            }
            catch (Exception exception)
            {
                // A launch failure is only logged; the client keeps running without a watchdog.
                ClientDiagnostics.Write("client-watchdog-start", exception);
            }
        }
    }

    public static void MarkIntentionalExit(string reason)
    {
        lock (Gate) WriteState(intentionalExit: true, reason);
    }

    public static void StopIntentional(string reason, TimeSpan timeout)
    {
        // The marker is written before any wait, so a watchdog reading the file can exit on its
        // own within the timeout.
        MarkIntentionalExit(reason);
        var path = FindWatchdog();
        if (path is null) return;
        var expectedPath = Path.GetFullPath(path);
        var sessionId = Process.GetCurrentProcess().SessionId;
        // Stop only this executable's watchdog in this interactive session.
        // A same-user process with the same name must never be killed.
        var watchdogs = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(path))
            .Where(process =>
            {
                try
                {
                    // Excludes this process, other sessions and any process whose module path
                    // differs; a process whose details throw when read, such as one whose
                    // MainModule is denied, is dropped rather than killed.
                    return process.Id != Environment.ProcessId &&
                           process.SessionId == sessionId &&
                           Path.GetFullPath(process.MainModule?.FileName ?? string.Empty)
                               .Equals(expectedPath, StringComparison.OrdinalIgnoreCase);
                }
                catch { return false; }
            })
            .ToArray();
        // One budget shared by every match: with a 5 s timeout and two watchdogs, if the first
        // takes 4 s to exit the second gets 1 s before it is killed and given 2 s more.
        var deadline = DateTimeOffset.UtcNow + timeout;
        foreach (var watchdog in watchdogs)
        {
            try
            {
                var remaining = deadline - DateTimeOffset.UtcNow;
                // Once the deadline has passed, the wait is skipped and a watchdog that is still
                // running goes straight to Kill.
                if (remaining > TimeSpan.Zero)
                    watchdog.WaitForExit((int)remaining.TotalMilliseconds);
                if (!watchdog.HasExited)
                {
                    watchdog.Kill(entireProcessTree: true);
                    watchdog.WaitForExit(2000);
                }
            }
            catch (Exception exception)
            {
                // A failure on one watchdog is logged and the loop moves on; the finally block
                // disposes every handle.
                ClientDiagnostics.Write("client-watchdog-stop", exception);
            }
            finally { watchdog.Dispose(); }
        }
    }

    private static void WriteState(bool intentionalExit, string reason)
    {
        var statePath = GetStatePath();
        Directory.CreateDirectory(Path.GetDirectoryName(statePath)!);
        // When ProcessPath is null, the executable name in the base directory is recorded instead.
        var state = new ClientWatchdogState(
            Environment.ProcessId,
            Path.GetFullPath(Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "SelraRo.Client.exe")),
            intentionalExit,
            reason,
            DateTimeOffset.UtcNow);
        // The intentional marker must never be lost to a name collision or a
        // crash between delete/write. Publish it atomically and unique per epoch.
        var temporaryPath = $"{statePath}.{Environment.ProcessId}.{Guid.NewGuid():N}.tmp";
        try
        {
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(state, Json));
            // The move replaces the state file in one step; after a successful move the finally
            // delete finds nothing, and it only removes a temporary file left by a failed write or
            // move.
            File.Move(temporaryPath, statePath, overwrite: true);
        }
        finally { try { File.Delete(temporaryPath); } catch { } }
    }

    /// <summary>
    /// The watchdog subfolder is checked before the base directory; null makes Start log and return
    /// and StopIntentional return without stopping anything.
    /// </summary>
    private static string? FindWatchdog()
    {
        var watchdog = Path.Combine(AppContext.BaseDirectory, "watchdog", "SelraRo.ClientWatchdog.exe");
        if (File.Exists(watchdog)) return watchdog;

        var sibling = Path.Combine(AppContext.BaseDirectory, "SelraRo.ClientWatchdog.exe");
        return File.Exists(sibling) ? sibling : null;
    }

    /// <summary>
    /// The same per-user path is written here and passed to the watchdog on its command line.
    /// </summary>
    internal static string GetStatePath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelraRo", "client-watchdog.json");

    private sealed record ClientWatchdogState(
        int ProcessId,
        string ExecutablePath,
        bool IntentionalExit,
        string Reason,
        DateTimeOffset UpdatedUtc);
}
