/*
 * Deletes the leftover contents of the updates, updater and update-backup folders under
 * LocalAppData\SelraRo, at most once per process and after a delay. Schedule starts a background
 * task that waits 12 seconds and then runs Cleanup. A named mutex makes a cleanup started while
 * another holds it skip instead of wait. Each item is deleted on its own, so one locked item does
 * not stop the rest. IO and access failures are gathered and appended to client-cleanup.log as a
 * single line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace SelraRo.Client.Services;

/// <summary>
/// Conservatively removes SelraRo-owned update artifacts that remain behind when an
/// antivirus product locks a staging folder. Only the contents of known directories under
/// LocalAppData\SelraRo are deleted.
/// </summary>
public static class ClientUpdateCleanupService
{
    /// <summary>
    /// Stays 0 until the first Schedule call; Interlocked.Exchange lets only one caller see 0, so
    /// later calls return early.
    /// </summary>
    private static int _scheduled;

    public static void Schedule()
    {
        if (Interlocked.Exchange(ref _scheduled, 1) != 0)
            return;
        // The task is not awaited; Cleanup catches its own failures.
        _ = Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(12));
            Cleanup();
        });
    }

    private static void Cleanup()
    {
        using var cleanupMutex = new Mutex(false, "Local\\SelraRo.ClientUpdateCleanup");
        bool acquired;
        // A zero wait means a cleanup already running elsewhere makes this one skip; an abandoned
        // mutex counts as owned.
        try { acquired = cleanupMutex.WaitOne(0); }
        catch (AbandonedMutexException) { acquired = true; }
        if (!acquired)
            return;
        try { CleanupCore(); }
        catch { /* Maintenance must never disturb an operator session. */ }
        finally
        {
            try { cleanupMutex.ReleaseMutex(); }
            catch { }
        }
    }

    private static void CleanupCore()
    {
        // The full path gives IsChild a normalized root to compare prefixes against.
        var local = Path.GetFullPath(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SelraRo"));
        var failures = new List<string>();
        CleanupAll(Path.Combine(local, "updates"), local, failures);
        CleanupAll(Path.Combine(local, "updater"), local, failures);
        CleanupAll(Path.Combine(local, "update-backup"), local, failures);
        if (failures.Count > 0)
        {
            try
            {
                var logs = Path.Combine(local, "logs");
                Directory.CreateDirectory(logs);
                File.AppendAllText(
                    Path.Combine(logs, "client-cleanup.log"),
                    $"[{DateTimeOffset.Now:O}] {string.Join(" | ", failures)}{Environment.NewLine}");
            }
            catch { /* Diagnostics are best effort. */ }
        }
    }

    private static void CleanupAll(string directory, string root, ICollection<string> failures)
    {
        if (!Directory.Exists(directory))
            return;
        // The three top folders themselves are kept; only their contents are removed.
        foreach (var child in Directory.EnumerateDirectories(directory))
            DeleteDirectory(child, root, failures);
        foreach (var file in Directory.EnumerateFiles(directory))
            DeleteFile(file, root, failures);
    }

    private static void DeleteDirectory(string path, string root, ICollection<string> failures)
    {
        if (!IsChild(path, root))
            return;
        // Only IO and access errors are recorded and skipped; any other exception ends the whole
        // run through the catch-all in Cleanup.
        try { Directory.Delete(path, true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            failures.Add($"{path}: {ex.Message}");
        }
    }

    private static void DeleteFile(string path, string root, ICollection<string> failures)
    {
        if (!IsChild(path, root))
            return;
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            failures.Add($"{path}: {ex.Message}");
        }
    }

    private static bool IsChild(string path, string root)
    {
        var fullPath = Path.GetFullPath(path);
        return fullPath.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase);
    }
}
