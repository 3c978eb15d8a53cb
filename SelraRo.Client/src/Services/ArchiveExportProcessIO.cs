/*
 * Reads a helper process's text output up to a character cap and stops the process, waiting until
 * its exit is confirmed. ReadBoundedAsync keeps reading after the cap is reached, so the stream is
 * consumed to its end, and it marks any cut with a suffix. TerminateAsync wraps a Process in three
 * callbacks for TerminateAndDrainAsync. That method starts the kill request on the thread pool and
 * waits for the exit at the same time, falling back to polling if the wait throws.
 */
using System.Diagnostics;
using System.IO;

namespace SelraRo.Client.Services;

internal static class ArchiveExportProcessIO
{
    public static async Task<string> ReadBoundedAsync(TextReader reader, int maximumCharacters, CancellationToken cancellationToken)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maximumCharacters);
        var retained = new System.Text.StringBuilder(Math.Min(maximumCharacters, 4096));
        var buffer = new char[4096];
        var truncated = false;
        while (true)
        {
            var count = await reader.ReadAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false);
            if (count == 0)
            {
                break;
            }

            // Only the room left under the cap is kept. Example: with a cap of 5000, 4096
            // characters retained and another 4096 read, 904 are appended and truncated is set;
            // later reads have no room left and are only discarded.
            var remaining = maximumCharacters - retained.Length;
            var retainedCount = Math.Min(count, remaining);
            if (retainedCount > 0)
            {
                retained.Append(buffer, 0, retainedCount);
            }
            truncated |= retainedCount < count;
        }

        return truncated
            ? retained + "\n[diagnostic output truncated]"
            : retained.ToString();
    }

    public static Task TerminateAsync(Process process)
        => TerminateAndDrainAsync(
            () =>
            {
                if (!process.HasExited)
                {
                    process.Kill(entireProcessTree: true);
                }
            },
            () => process.WaitForExitAsync(CancellationToken.None),
            () => process.HasExited);

    internal static async Task TerminateAndDrainAsync(
        Action requestTermination,
        Func<Task> waitForExit,
        Func<bool> hasExited)
    {
        // Any exception from the kill request is swallowed here, so a failing kill never stops the
        // exit confirmation, which starts alongside it rather than after it.
        var termination = Task.Run(() =>
        {
            try { requestTermination(); } catch { }
        });
        var confirmation = ConfirmExitAsync(waitForExit, hasExited);
        await Task.WhenAll(termination, confirmation).ConfigureAwait(false);
    }

    private static async Task ConfirmExitAsync(Func<Task> waitForExit, Func<bool> hasExited)
    {
        try
        {
            await waitForExit().ConfigureAwait(false);
            return;
        }
        catch
        {
            // If the wait itself throws, hasExited is polled every 250 ms; a check that throws
            // counts as not exited, and the loop ends only when the check returns true.
            while (true)
            {
                try { if (hasExited()) { break; } } catch { }
                await Task.Delay(TimeSpan.FromMilliseconds(250)).ConfigureAwait(false);
            }
        }
    }
}
