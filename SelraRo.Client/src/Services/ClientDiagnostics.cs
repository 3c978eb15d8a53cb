/*
 * Appends timestamped lines tagged with an area to client.log under the per-user SelraRo\logs
 * folder, and swallows every failure so that logging never disrupts the caller.
 */
using System;
using System.IO;

namespace SelraRo.Client.Services;

public static class ClientDiagnostics
{
    /// <summary>
    /// Read once, when the type initializes; only the exact value "1" turns profiling on.
    /// </summary>
    public static bool RenderProfilingEnabled { get; } = Environment.GetEnvironmentVariable("SELRARO_RENDER_PROFILE") == "1";
    private static readonly object Gate = new();

    public static void Write(string area, Exception exception) => Write(area, exception.ToString());
    public static void Write(string area, string message)
    {
        try
        {
            var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelraRo", "logs");
            Directory.CreateDirectory(directory);
            var line = $"[{DateTimeOffset.Now:O}] [{area}] {message}{Environment.NewLine}";
            // The lock serializes appends from threads within this process only.
            lock (Gate)
            {
                File.AppendAllText(Path.Combine(directory, "client.log"), line);
            }
        }
        catch
        {
            // Диагностика не должна влиять на выполнение клиента.
        }
    }
}
