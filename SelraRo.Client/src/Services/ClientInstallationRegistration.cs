/*
 * Rewrites each Programs and Features entry named SelraRo Client so that DisplayVersion holds a
 * three-part Windows form of the release version, while a separate value keeps the full release
 * string. SynchronizeDisplayVersion derives the display form once and then tries every pair of
 * machine or user hive with 64-bit or 32-bit view. Each attempt swallows its own failures, so a
 * missing key or denied write access only skips that location.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace SelraRo.Client.Services;

/// <summary>
/// Windows separates the four-part Programs and Features time stamp from the
/// product's release version. Pre-publish hooks that identify installed
/// SelraRo components must use the same time-stamp number.
/// </summary>
public static partial class ClientInstallationRegistration
{
    private const string UninstallRegistryPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    private const string ClientDisplayName = "SelraRo Client";

    public static void SynchronizeDisplayVersion()
    {
        var releaseVersion = ClientProductInfo.Version;
        var displayVersion = ToWindowsDisplayVersion(releaseVersion);
        // ToWindowsDisplayVersion returns its input when it finds fewer than three numbers, so
        // only an empty or blank release version stops here.
        if (string.IsNullOrWhiteSpace(displayVersion))
            return;

        foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            TryUpdateRegistry(hive, view, displayVersion, releaseVersion);
    }

    /// <summary>
    /// Takes every digit run in order, so "1.4.0.2317" gives 1, 4, 0, 2317 and returns "1.4.2317",
    /// while "1.4.7" returns "1.4.7". A digit run too large for int becomes 0.
    /// </summary>
    internal static string ToWindowsDisplayVersion(string releaseVersion)
    {
        var parts = VersionNumberRegex()
            .Matches(releaseVersion)
            .Select(match => int.TryParse(match.Value, out var value) ? value : 0)
            .ToArray();
        if (parts.Length < 3)
            return releaseVersion;

        var buildStamp = parts.Length > 3 ? parts[^1] : parts[2];
        return $"{parts[0]}.{parts[1]}.{buildStamp}";
    }

    private static void TryUpdateRegistry(RegistryHive hive, RegistryView view,
        string displayVersion, string releaseVersion)
    {
        try
        {
            using var root = RegistryKey.OpenBaseKey(hive, view);
            // The Uninstall key is opened read-only; only the matching product subkeys are opened
            // for writing.
            using var uninstall = root.OpenSubKey(UninstallRegistryPath, writable: false);
            if (uninstall is null)
                return;

            foreach (var keyName in uninstall.GetSubKeyNames())
            {
                // OpenSubKey returns null for a subkey that has vanished since enumeration; the
                // null check below skips it.
                using var entry = uninstall.OpenSubKey(keyName, writable: true);
                var displayName = entry?.GetValue("DisplayName") as string;
                if (displayName is null
                    || !displayName.Equals(ClientDisplayName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // entry cannot be null here, because a null entry gives a null displayName and is
                // skipped above.
                entry!.SetValue("DisplayVersion", displayVersion, RegistryValueKind.String);
                entry.SetValue("SelraRoReleaseVersion", releaseVersion, RegistryValueKind.String);
            }
        }
        catch
        {
            // Verification remains the authority. Metadata repair must not
            // prevent client start or launch the elevated repair prompt.
        }
    }

    [GeneratedRegex(@"\d+", RegexOptions.CultureInvariant)]
    private static partial Regex VersionNumberRegex();
}
