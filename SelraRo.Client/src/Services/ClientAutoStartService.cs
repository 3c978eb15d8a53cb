/*
 * Turns per-user launch at sign-in on or off through a value under the current user's Run key, and
 * reports it as on only when that value points at this running executable. SetEnabled writes the
 * quoted full path followed by --autostart. IsEnabled parses the executable back out of the stored
 * command and compares full paths case-insensitively.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace SelraRo.Client.Services;

/// <summary>Per-user launch after the operator signs in. No administrative rights and no Task Scheduler are used.</summary>
public static class ClientAutoStartService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "SelraRo";

    public static bool IsEnabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: false);
            // A value that names a different copy of the client, for example one in another
            // folder, counts as disabled.
            return key?.GetValue(ValueName) is string command
                && TryExtractExecutable(command, out var executable)
                && Path.GetFullPath(executable).Equals(CurrentExecutable(), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            // Read failures are logged and reported as disabled instead of being thrown to the
            // caller.
            ClientDiagnostics.Write("client-autostart-read", ex);
            return false;
        }
    }

    public static void SetEnabled(bool enabled)
    {
        // CreateSubKey opens the key or creates it if it is missing, so a fresh profile still
        // works.
        using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true)
            ?? throw new InvalidOperationException("Не удалось открыть пользовательский автозапуск Windows.");
        // The path is quoted so that spaces in it survive, and TryExtractExecutable reads that
        // quoted form back.
        if (enabled)
            key.SetValue(ValueName, "\"" + CurrentExecutable() + "\" --autostart", RegistryValueKind.String);
        else
            key.DeleteValue(ValueName, throwOnMissingValue: false);
    }

    /// <summary>
    /// Falls back to the executable name in the application base directory when ProcessPath is
    /// null.
    /// </summary>
    private static string CurrentExecutable()
        => Path.GetFullPath(Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "SelraRo.Client.exe"));

    /// <summary>
    /// For a quoted command, takes the text between the first two quotes; empty quotes or a missing
    /// closing quote fail. For an unquoted command, takes the text before the first space.
    /// </summary>
    private static bool TryExtractExecutable(string command, out string executable)
    {
        command = command.Trim();
        if (command.StartsWith('"'))
        {
            var end = command.IndexOf('"', 1);
            executable = end > 1 ? command.Substring(1, end - 1) : string.Empty;
            return end > 1;
        }

        var separator = command.IndexOf(' ');
        executable = separator > 0 ? command[..separator] : command;
        return !string.IsNullOrWhiteSpace(executable);
    }
}
