/*
 * Keeps one client per Windows session with a session-scoped named mutex, and otherwise brings an
 * existing window forward. AcquireOrActivate first yields to an updater that holds the update
 * mutex. It then tries the client mutex without waiting. If that fails, it inspects other
 * processes in the session that run the same executable path: it focuses a visible, responsive
 * one, backs off when one started within 15 seconds and has no window yet, and kills the rest
 * before waiting up to 5 seconds for the mutex. A null result means this process should exit. A
 * returned instance holds the mutex until Dispose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using SelraRo.Contracts;

namespace SelraRo.Client.Services;

public sealed class ClientSingleInstance : IDisposable
{
    /// <summary>
    /// Passed to ShowWindow so a minimized window is restored before it is brought to the
    /// foreground.
    /// </summary>
    private const int SwRestore = 9;
    private readonly Mutex _mutex;
    /// <summary>
    /// Dispose releases the mutex only while this is true.
    /// </summary>
    private bool _ownsMutex;

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool IsHungAppWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int command);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    private ClientSingleInstance(Mutex mutex, bool ownsMutex)
    {
        _mutex = mutex;
        _ownsMutex = ownsMutex;
    }

    public static ClientSingleInstance? AcquireOrActivate()
    {
        // The session id goes into both mutex names, so clients in other Windows sessions do not
        // block each other.
        var sessionId = Process.GetCurrentProcess().SessionId;
        if (TryActivateRunningUpdate(sessionId))
            return null;

        var name = $@"Local\SelraRo.Client.Session.{sessionId}";
        var mutex = new Mutex(false, name);
        if (TryAcquire(mutex))
            return new ClientSingleInstance(mutex, true);

        // Reached only when another process holds this session's mutex.
        var current = Process.GetCurrentProcess();
        var executable = Path.GetFullPath(Environment.ProcessPath
            ?? current.MainModule?.FileName
            ?? throw new InvalidOperationException("Не удалось определить путь клиента."));
        var matches = FindMatchingProcesses(executable, sessionId, current.Id);
        Process? visible = null;
        var starting = false;
        foreach (var process in matches)
        {
            try
            {
                process.Refresh();
                var main = process.MainWindowHandle;
                // Only the first visible, responsive match is kept for activation; later visible
                // matches are skipped and disposed.
                if (main != IntPtr.Zero && IsWindowVisible(main) && !IsHungAppWindow(main))
                {
                    visible ??= process;
                    continue;
                }

                // A same-image process can be just starting: it has no desktop window yet, but it
                // already owns this session's mutex.  Killing that sibling at this point is what
                // produced the "two copies simultaneously" loop during updates and accidental double
                // starts.  Leave the named mutex unowned and let the operator use the existing copy
                // once its window appears.
                if (main == IntPtr.Zero && DateTime.Now - process.StartTime < TimeSpan.FromSeconds(15))
                {
                    starting = true;
                    continue;
                }

                // Anything else, whether hidden, hung or still windowless after 15 seconds, is
                // treated as stale, and its whole process tree is killed.
                ClientDiagnostics.Write("single-instance-cleanup",
                    $"terminating stale pid={process.Id} window={main} responding={process.Responding}");
                process.Kill(entireProcessTree: true);
                process.WaitForExit(5000);
            }
            catch (Exception ex)
            {
                // Failures such as access denied or a process that has already exited are logged,
                // and the loop moves on to the next match.
                ClientDiagnostics.Write("single-instance-cleanup", ex);
            }
            finally
            {
                // The chosen visible process stays undisposed because Activate uses it below.
                if (!ReferenceEquals(process, visible))
                    process.Dispose();
            }
        }

        if (visible is not null)
        {
            Activate(visible);
            visible.Dispose();
            mutex.Dispose();
            return null;
        }

        if (starting)
        {
            mutex.Dispose();
            return null;
        }

        // Killing the holder leaves the mutex abandoned, and TryAcquire counts that as acquired.
        if (TryAcquire(mutex, TimeSpan.FromSeconds(5)))
            return new ClientSingleInstance(mutex, true);

        mutex.Dispose();
        return null;
    }

    /// <summary>
    /// Returns true when an update holds this session's update mutex, which means the client must
    /// not start. If the probe gets the mutex, it releases it at once and returns false.
    /// </summary>
    private static bool TryActivateRunningUpdate(int sessionId)
    {
        using var probe = new Mutex(false, ClientUpdateCoordination.UpdateMutexName(sessionId));
        if (TryAcquire(probe))
        {
            try { probe.ReleaseMutex(); }
            catch { /* The probe never owned an abandoned mutex for long. */ }
            return false;
        }

        // The update window is normally visible immediately, but its prerequisite/process start can
        // lag slightly. Keep the updater mutex held while briefly waiting for that window so a second
        // shortcut click focuses the in-flight update instead of launching another client.
        for (var attempt = 0; attempt < 25; attempt++)
        {
            foreach (var process in Process.GetProcessesByName("SelraRo.Updater"))
            {
                try
                {
                    if (process.SessionId != sessionId)
                        continue;
                    process.Refresh();
                    if (process.MainWindowHandle == IntPtr.Zero || !IsWindowVisible(process.MainWindowHandle))
                        continue;
                    Activate(process);
                    return true;
                }
                catch
                {
                    // Never let a dismissed updater block normal client start.
                }
                finally
                {
                    process.Dispose();
                }
            }
            // 25 attempts with 80 ms pauses give the updater window about two seconds to appear.
            Thread.Sleep(80);
        }

        // Even when no updater window was found, the update is still running, so the client does
        // not start.
        return true;
    }

    /// <summary>
    /// The caller owns every returned Process and must dispose it. Processes that do not match, or
    /// whose MainModule cannot be read, are disposed here.
    /// </summary>
    private static IReadOnlyList<Process> FindMatchingProcesses(string executablePath,
        int sessionId, int currentPid)
    {
        var matches = new List<Process>();
        foreach (var process in Process.GetProcessesByName(
                     Path.GetFileNameWithoutExtension(executablePath)))
        {
            if (process.Id == currentPid)
            {
                process.Dispose();
                continue;
            }

            try
            {
                if (process.SessionId == sessionId
                    && string.Equals(Path.GetFullPath(process.MainModule?.FileName ?? string.Empty),
                        executablePath, StringComparison.OrdinalIgnoreCase))
                {
                    matches.Add(process);
                }
                else
                {
                    process.Dispose();
                }
            }
            catch
            {
                process.Dispose();
            }
        }
        return matches;
    }

    /// <summary>
    /// With no timeout the wait is zero. An abandoned mutex passes ownership to the waiter, so it
    /// counts as success.
    /// </summary>
    private static bool TryAcquire(Mutex mutex, TimeSpan? timeout = null)
    {
        try { return mutex.WaitOne(timeout ?? TimeSpan.Zero); }
        catch (AbandonedMutexException) { return true; }
    }

    private static void Activate(Process process)
    {
        try
        {
            process.Refresh();
            var handle = process.MainWindowHandle;
            // The window may have closed since the earlier check.
            if (handle == IntPtr.Zero)
                return;
            ShowWindow(handle, SwRestore);
            SetForegroundWindow(handle);
        }
        catch (Exception ex)
        {
            ClientDiagnostics.Write("single-instance-activate", ex);
        }
    }

    /// <summary>
    /// ReleaseMutex fails on a thread that does not own the mutex; the failure is ignored so that
    /// the handle is still disposed.
    /// </summary>
    public void Dispose()
    {
        if (_ownsMutex)
        {
            try { _mutex.ReleaseMutex(); } catch { }
            _ownsMutex = false;
        }
        _mutex.Dispose();
    }
}
