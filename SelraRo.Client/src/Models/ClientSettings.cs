/*
 * The operator's settings, kept as one JSON file in %LOCALAPPDATA%\SelraRo. A missing or unreadable
 * file gives the defaults. The instance id is made on the first load and kept from then on. A
 * remembered password is stored protected with DPAPI for the current Windows user.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SelraRo.Client.Services;

namespace SelraRo.Client.Models;

public sealed class ClientSettings
{
    private static readonly byte[] PasswordEntropy = Encoding.UTF8.GetBytes("SelraRo.ClientSettings.Password.v1");
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private static readonly object WriteGate = new();

    public string ServerAddress { get; set; } = string.Empty;
    public int ServerPort { get; set; }
    public string Username { get; set; } = string.Empty;
    public bool RememberPassword { get; set; }
    /// <summary>Base64 of the DPAPI-protected password; null when none is remembered.</summary>
    public string? ProtectedPassword { get; set; }
    public string ClientInstanceId { get; set; } = string.Empty;
    public bool ProxyMode { get; set; }
    public string LivePlaybackMode { get; set; } = "balanced";
    // Within the ranges the settings popup clamps to: 0..1500 ms (the Balanced base target) and
    // 100..8000 px.
    public int ManualLiveBufferMilliseconds { get; set; } = 120;
    public int MainStreamWidthThresholdPixels { get; set; } = 640;
    public bool ShowStreamInformation { get; set; }
    public bool StartWithWindows { get; set; }
    public bool KeepLayoutConnectionsInFullscreen { get; set; }
    public List<string> CachedServerEndpoints { get; set; } = [];
    public List<long> FavoriteViewOrder { get; set; } = [];
    public Dictionary<int, string> ArchiveSourcePreferences { get; set; } = [];
    // The operator's own choice for the buffered recorder archive (RecorderArchiveRolloutPolicy):
    // the opt-in turns it on beyond the build's rollout, force-legacy keeps the stream player.
    public bool BufferedRecorderArchiveOptIn { get; set; }
    public bool ForceLegacyRecorderArchive { get; set; }
    public List<string> ActiveMonitorKeys { get; set; } = [];
    public Dictionary<string, MonitorWorkspaceSettings> MonitorWorkspaces { get; set; } = [];

    public static ClientSettings Load()
    {
        ClientSettings? settings = null;
        try
        {
            if (File.Exists(FilePath)) settings = JsonSerializer.Deserialize<ClientSettings>(File.ReadAllText(FilePath), Json);
        }
        catch (Exception exception)
        {
            ClientDiagnostics.Write("client-settings-read", exception);
        }
        settings ??= new ClientSettings();
        if (string.IsNullOrWhiteSpace(settings.ClientInstanceId))
        {
            settings.ClientInstanceId = Guid.NewGuid().ToString("N");
            settings.Write();
        }
        return settings;
    }

    /// <summary>Writes the settings; the password is kept only while RememberPassword is set.</summary>
    public void Save(string password)
    {
        ProtectedPassword = RememberPassword && !string.IsNullOrEmpty(password) ? Protect(password) : null;
        Write();
    }

    /// <summary>The remembered password, or an empty string when none can be read back.</summary>
    public string ReadPassword()
    {
        if (!RememberPassword || string.IsNullOrEmpty(ProtectedPassword)) return string.Empty;
        try
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(
                Convert.FromBase64String(ProtectedPassword), PasswordEntropy, DataProtectionScope.CurrentUser));
        }
        catch (Exception exception)
        {
            ClientDiagnostics.Write("client-settings-password", exception);
            return string.Empty;
        }
    }

    private static string Protect(string password) => Convert.ToBase64String(ProtectedData.Protect(
        Encoding.UTF8.GetBytes(password), PasswordEntropy, DataProtectionScope.CurrentUser));

    private void Write()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Written beside the file and moved over it, so a crash never leaves half a file. The
            // topology push saves from the connection's thread, hence the lock.
            var temporaryPath = $"{FilePath}.{Environment.ProcessId}.tmp";
            lock (WriteGate)
            {
                File.WriteAllText(temporaryPath, JsonSerializer.Serialize(this, Json));
                File.Move(temporaryPath, FilePath, overwrite: true);
            }
        }
        catch (Exception exception)
        {
            ClientDiagnostics.Write("client-settings-write", exception);
        }
    }

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelraRo", "client-settings.json");
}

/// <summary>
/// One monitor's grid, sidebar and view choice, restored when its window opens. The defaults are
/// those of a new main window: a 2x2 uniform grid with the channels sidebar open.
/// </summary>
public sealed class MonitorWorkspaceSettings
{
    public string LayoutMode { get; set; } = "uniform";
    public int Rows { get; set; } = 2;
    public int Columns { get; set; } = 2;
    public List<int?> CameraIds { get; set; } = [];
    public bool IsSidebarVisible { get; set; } = true;
    public bool HardwareWallOpen { get; set; }
    public long? HardwareWallId { get; set; }
    public string SidebarTab { get; set; } = "channels";
    public string ViewsSection { get; set; } = "personal";
    public List<long> ExpandedSharedViewFolderIds { get; set; } = [];
    public long? SavedViewId { get; set; }
    public bool ViewSelectionPersisted { get; set; }
}
