/*
 * Decides whether a published client release is newer, then hands the update to a separate updater
 * process and carries the user's login across the restart. LaunchInstaller first verifies the
 * package's SHA-256. It then extracts the package's updater folder into a fresh per-run directory,
 * falling back to copying the installed updater. Next it starts the updater with positional
 * arguments and waits for a named event. A login resume is written as a DPAPI-protected file
 * before the updater starts and is deleted if launching fails. TryConsumeLoginResume reads that
 * file and deletes it whatever the outcome. ScheduleUpdateServiceMigration is independent and runs
 * an elevated service installer in the background.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using SelraRo.Client.Models;
using SelraRo.Contracts;

namespace SelraRo.Client.Services;

public static partial class ClientUpdateService
{
    /// <summary>
    /// Extra entropy given to both Protect and Unprotect; if it changes, resume files written
    /// earlier fail to decrypt, and the reader treats that as no resume.
    /// </summary>
    private static readonly byte[] ResumeEntropy = Encoding.UTF8.GetBytes("SelraRo.ClientUpdateResume.v1");
    /// <summary>
    /// The same web-default options serialize and deserialize both the envelope and the payload, so
    /// property naming matches in both directions.
    /// </summary>
    private static readonly JsonSerializerOptions ResumeJson = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Returns at once; the installer runs on the thread pool, and any failure is only written to
    /// diagnostics, never thrown to the caller.
    /// </summary>
    public static void ScheduleUpdateServiceMigration()
    {
        // Runs only on Windows, only for a client under Program Files, and only when the service
        // query does not report the service as present.
        if (!OperatingSystem.IsWindows() || !IsInstalledClient() || IsUpdateServiceInstalled()) return;
        _ = Task.Run(async () =>
        {
            try
            {
                var updaterDirectory = FindUpdaterDirectory();
                var serviceDirectory = Path.Combine(updaterDirectory, "service");
                var installer = Path.Combine(updaterDirectory, "SelraRo.Updater.exe");
                // A missing service binary ends the attempt silently, with nothing logged.
                if (!File.Exists(Path.Combine(serviceDirectory, "SelraRo.ClientUpdaterService.exe"))) return;
                // UseShellExecute with the "runas" verb asks Windows for elevation; if the prompt
                // is declined, Process.Start throws and the catch below logs it.
                var startInfo = new ProcessStartInfo(installer)
                {
                    WorkingDirectory = updaterDirectory,
                    UseShellExecute = true,
                    Verb = "runas",
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                startInfo.ArgumentList.Add("install-client-update-service");
                startInfo.ArgumentList.Add(serviceDirectory);
                using var process = Process.Start(startInfo);
                if (process is null) return;
                await process.WaitForExitAsync().ConfigureAwait(false);
                // A nonzero exit is logged under the same diagnostic key as thrown failures.
                if (process.ExitCode != 0)
                    ClientDiagnostics.Write("client-update-service-migration", new InvalidOperationException($"Service installer exited with code {process.ExitCode}."));
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                ClientDiagnostics.Write("client-update-service-migration", exception);
            }
        });
    }

    public static bool IsNewer(ClientUpdateDescriptor update)
    {
        // A null descriptor is never newer, and a version string equal to the current one ignoring
        // case is never newer.
        if (update is null || update.Version.Equals(ClientProductInfo.Version, StringComparison.OrdinalIgnoreCase)) return false;
        // When the shared comparer can parse both strings, its result decides; otherwise the
        // digit-run fallback below is used.
        if (ReleaseVersionCompatibility.TryCompare(update.Version, ClientProductInfo.Version, out var comparison))
            return comparison > 0;

        // The fallback compares every digit run as an integer, e.g. "1.10.2-beta3" gives
        // [1,10,2,3]. Missing trailing parts count as 0, so 1.2 equals 1.2.0, and 1.10 beats 1.9.
        var candidate = VersionParts(update.Version);
        var current = VersionParts(ClientProductInfo.Version);
        for (var i = 0; i < Math.Max(candidate.Length, current.Length); i++)
        {
            var left = i < candidate.Length ? candidate[i] : 0;
            var right = i < current.Length ? current[i] : 0;
            // The first position that differs decides; if every position is equal, the result is
            // false.
            if (left != right) return left > right;
        }

        return false;
    }

    public static void LaunchInstaller(string packagePath, ClientUpdateDescriptor update, ClientLoginResume? loginResume = null)
    {
        // A new GUID-named directory per run keeps one launch's updater files from colliding with
        // another's.
        var runDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SelraRo", "updater", Guid.NewGuid().ToString("N"));
        // Throws before anything is launched if the hash is missing or wrong, or if the updater
        // cannot be found.
        PrepareUpdater(packagePath, update.PackageSha256, runDirectory);
        var instanceId = ClientSettings.Load().ClientInstanceId;
        File.WriteAllText(Path.Combine(runDirectory, "client.instance.id"), instanceId);
        var updater = Path.Combine(runDirectory, "SelraRo.Updater.exe");
        if (!File.Exists(updater)) throw new FileNotFoundException("Client updater executable is missing.", updater);
        // Environment.ProcessPath can be null, so the expected client executable name under the
        // base directory is used instead.
        var app = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "SelraRo.Client.exe");
        var startInfo = new ProcessStartInfo(updater)
        {
            WorkingDirectory = runDirectory,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // The updater reads these arguments by position, in this order: command, package path,
        // install directory, hash, client exe name, PID (invariant culture), version, instance id,
        // then the event name.
        startInfo.ArgumentList.Add("request-client-update");
        startInfo.ArgumentList.Add(Path.GetFullPath(packagePath));
        startInfo.ArgumentList.Add(Path.GetFullPath(AppContext.BaseDirectory));
        startInfo.ArgumentList.Add(update.PackageSha256);
        startInfo.ArgumentList.Add(Path.GetFileName(app));
        startInfo.ArgumentList.Add(Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture));
        startInfo.ArgumentList.Add(update.Version);
        startInfo.ArgumentList.Add(instanceId);
        // The name combines session id and process id, so clients running in other sessions or
        // processes use different events.
        var eventName = ClientUpdateCoordination.ReadyEventName(
            Process.GetCurrentProcess().SessionId, Environment.ProcessId);
        // The manual-reset event is created unsignalled before the updater starts, so a signal
        // arriving early is not lost.
        using var ready = new EventWaitHandle(false, EventResetMode.ManualReset, eventName);
        startInfo.ArgumentList.Add(eventName);
        // The resume is written before the updater starts, so it is already on disk when the
        // relaunched client looks for it.
        if (loginResume is not null) WriteLoginResume(loginResume);
        try
        {
            using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Could not start the client updater.");
            // Waits at most ten seconds and distinguishes an updater that already exited from one
            // that is still running but silent.
            if (!ready.WaitOne(TimeSpan.FromSeconds(10)))
            {
                if (process.HasExited)
                    throw new InvalidOperationException($"Client updater exited before initialization with code {process.ExitCode}.");
                throw new TimeoutException("Client updater did not show its progress window.");
            }
        }
        catch
        {
            // Any failure to start or to signal in time removes the saved credentials before the
            // exception is rethrown.
            DeleteLoginResume();
            throw;
        }
    }

    private static void PrepareUpdater(string packagePath, string expectedSha256, string runDirectory)
    {
        packagePath = Path.GetFullPath(packagePath);
        VerifyPackageHash(packagePath, expectedSha256);
        Directory.CreateDirectory(runDirectory);

        var foundUpdater = false;
        using (var archive = ZipFile.OpenRead(packagePath))
        {
            // The root ends with a separator, so a sibling such as "abc2" cannot pass the prefix
            // check for "abc".
            var root = Path.GetFullPath(runDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            foreach (var entry in archive.Entries)
            {
                // Backslashes are normalized so archives built with either separator match the
                // "updater/" prefix.
                var name = entry.FullName.Replace('\\', '/');
                if (!name.StartsWith("updater/", StringComparison.OrdinalIgnoreCase)) continue;
                var relative = name["updater/".Length..];
                // The "updater/" directory entry itself leaves an empty relative path and is
                // skipped.
                if (string.IsNullOrWhiteSpace(relative)) continue;
                // Resolving the full path and checking the prefix rejects entries using ".." to
                // escape the run directory; one such entry aborts the whole update.
                var output = Path.GetFullPath(Path.Combine(runDirectory, relative.Replace('/', Path.DirectorySeparatorChar)));
                if (!output.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("The client update contains an invalid updater path.");
                if (name.EndsWith('/')) Directory.CreateDirectory(output);
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(output)!);
                    entry.ExtractToFile(output, true);
                    foundUpdater = true;
                }
            }
        }
        // The extracted copy is used only if at least one file came out and the updater exe
        // exists. Otherwise the installed updater is copied over it, overwriting same-named files,
        // and FindUpdaterDirectory throws if there is none.
        if (foundUpdater && File.Exists(Path.Combine(runDirectory, "SelraRo.Updater.exe"))) return;

        var source = FindUpdaterDirectory();
        CopyDirectory(source, runDirectory);
    }

    private static void VerifyPackageHash(string packagePath, string expectedSha256)
    {
        if (string.IsNullOrWhiteSpace(expectedSha256))
            throw new InvalidDataException("The client update package hash is missing.");
        // A 1 MiB buffer with a sequential-scan hint suits hashing a large package in one pass.
        using var stream = new FileStream(packagePath, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan);
        // ToHexString yields uppercase hex, so the comparison ignores case to accept lowercase
        // expected hashes.
        var actual = Convert.ToHexString(SHA256.HashData(stream));
        if (!actual.Equals(expectedSha256, StringComparison.OrdinalIgnoreCase))
            throw new CryptographicException("The client update package hash is invalid.");
    }

    public static ClientLoginResume? TryConsumeLoginResume()
    {
        // The finally below deletes the file on every path, including early null returns and
        // errors, so a resume can be consumed at most once.
        var path = GetLoginResumePath();
        if (!File.Exists(path)) return null;
        ClientLoginResume? result = null;
        try
        {
            var envelope = JsonSerializer.Deserialize<LoginResumeEnvelope>(File.ReadAllText(path), ResumeJson);
            if (string.IsNullOrWhiteSpace(envelope?.Payload)) return null;
            var protectedPayload = Convert.FromBase64String(envelope.Payload);
            // CurrentUser scope means only the same Windows user can decrypt, and only with the
            // same entropy.
            var payload = ProtectedData.Unprotect(protectedPayload, ResumeEntropy, DataProtectionScope.CurrentUser);
            try
            {
                var candidate = JsonSerializer.Deserialize<ClientLoginResume>(payload, ResumeJson);
                // An expired resume is discarded; the plaintext bytes are zeroed afterwards either
                // way.
                result = candidate is not null && candidate.ExpiresUtc > DateTimeOffset.UtcNow ? candidate : null;
            }
            finally { CryptographicOperations.ZeroMemory(payload); }
        }
        catch (Exception exception)
        {
            // Bad JSON, bad base64 or failed decryption are logged and treated as no resume.
            ClientDiagnostics.Write("client-update-resume-read", exception);
            return null;
        }
        finally { DeleteLoginResume(); }
        return result;
    }

    private static void WriteLoginResume(ClientLoginResume resume)
    {
        var path = GetLoginResumePath();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The plaintext JSON is zeroed after protection even if Protect or the write fails; the
        // single fixed path means a new resume overwrites any older one.
        var payload = JsonSerializer.SerializeToUtf8Bytes(resume, ResumeJson);
        try
        {
            var protectedPayload = ProtectedData.Protect(payload, ResumeEntropy, DataProtectionScope.CurrentUser);
            File.WriteAllText(path, JsonSerializer.Serialize(new LoginResumeEnvelope(Convert.ToBase64String(protectedPayload)), ResumeJson));
        }
        finally { CryptographicOperations.ZeroMemory(payload); }
    }

    private static void DeleteLoginResume()
    {
        // Delete errors are swallowed, and File.Delete does not throw for a missing file.
        try { File.Delete(GetLoginResumePath()); }
        catch { }
    }

    /// <summary>
    /// Writer, reader and deleter all share this per-user local application data path.
    /// </summary>
    private static string GetLoginResumePath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SelraRo", "client-update-login-resume.json");

    private sealed record LoginResumeEnvelope(string Payload);

    private static bool CanWriteToDirectory(string directory)
    {
        var probe = Path.Combine(directory, $".selraro-update-{Guid.NewGuid():N}.tmp");
        try
        {
            using (new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose)) { }
            return true;
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or IOException)
        {
            return false;
        }
        finally
        {
            try { File.Delete(probe); } catch { }
        }
    }

    private static string FindUpdaterDirectory()
    {
        var directory = Path.Combine(AppContext.BaseDirectory, "updater");
        // Prefers an "updater" subfolder, then the application base directory itself.
        if (File.Exists(Path.Combine(directory, "SelraRo.Updater.exe"))) return directory;
        if (File.Exists(Path.Combine(AppContext.BaseDirectory, "SelraRo.Updater.exe"))) return AppContext.BaseDirectory;
        throw new FileNotFoundException("SelraRo client updater is not installed.");
    }

    private static bool IsInstalledClient()
    {
        var appDir = Path.GetFullPath(AppContext.BaseDirectory);
        // The trailing separator keeps "Program Files (x86)" from matching a "Program Files"
        // prefix.
        var programFiles = Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return appDir.StartsWith(programFiles, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsUpdateServiceInstalled()
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo("sc.exe")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                ArgumentList = { "query", "SelraRo-ClientUpdater" }
            });
            // sc.exe exits with 0 when the service exists; a timeout after three seconds or any
            // exception counts as not installed.
            return process is not null && process.WaitForExit(3000) && process.ExitCode == 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Copies recursively and overwrites existing files, leaving extra destination files in place.
    /// </summary>
    private static void CopyDirectory(string source, string destination)
    {
        Directory.CreateDirectory(destination);
        foreach (var file in Directory.EnumerateFiles(source))
            File.Copy(file, Path.Combine(destination, Path.GetFileName(file)), true);
        foreach (var child in Directory.EnumerateDirectories(source))
            CopyDirectory(child, Path.Combine(destination, Path.GetFileName(child)));
    }

    private static int[] VersionParts(string value) =>
        NumberRegex().Matches(value).Select(match => int.TryParse(match.Value, out var number) ? number : 0).ToArray();

    [GeneratedRegex(@"\d+", RegexOptions.CultureInvariant)]
    private static partial Regex NumberRegex();
}
