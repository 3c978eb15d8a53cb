/*
 * Round-trips every public property of ClientSettings through Save and Load, then writes truncated
 * JSON into the settings file and expects Load to return defaults. Settings are compared as the
 * JSON of each property joined with "|".
 */
using System.Text.Json;
using SelraRo.Client.Models;
using Xunit;

namespace SelraRo.Tests;

public class ClientSettingsTests
{
    /// <summary>
    /// Reflecting over all public properties also covers properties added later, and comparing JSON
    /// text gives value equality for lists and dictionaries.
    /// </summary>
    private static string Values(ClientSettings settings) =>
        string.Join("|", typeof(ClientSettings).GetProperties().Select(property => JsonSerializer.Serialize(property.GetValue(settings))));

    [Fact]
    public void SavedSettingsLoadBackAndACorruptFileGivesTheDefaults()
    {
        var settings = ClientSettings.Load();
        // Two loads return the same ClientInstanceId, so the id stays stable from one load to the
        // next.
        Assert.Equal(settings.ClientInstanceId, ClientSettings.Load().ClientInstanceId);
        settings.ServerAddress = "recorder.local";
        settings.ServerPort = 8443;
        settings.Username = "operator";
        settings.RememberPassword = true;
        settings.ProxyMode = settings.ShowStreamInformation = settings.StartWithWindows = settings.KeepLayoutConnectionsInFullscreen = true;
        settings.LivePlaybackMode = "manual";
        settings.ManualLiveBufferMilliseconds = 900;
        settings.MainStreamWidthThresholdPixels = 1200;
        settings.CachedServerEndpoints = ["ws://a:1/ws", "ws://b:2/ws"];
        settings.FavoriteViewOrder = [3, 1];
        settings.ArchiveSourcePreferences[7] = "device";
        settings.ActiveMonitorKeys = [@"\\.\DISPLAY2"];
        settings.MonitorWorkspaces[@"\\.\DISPLAY2"] = new MonitorWorkspaceSettings
        {
            LayoutMode = "8", Rows = 3, Columns = 3, CameraIds = [4, null], IsSidebarVisible = false,
            HardwareWallOpen = true, HardwareWallId = 5, SidebarTab = "views", ViewsSection = "shared",
            ExpandedSharedViewFolderIds = [9], SavedViewId = 11, ViewSelectionPersisted = true
        };
        settings.Save(string.Empty);
        Assert.Equal(Values(settings), Values(ClientSettings.Load()));

        // The file lies under TestDataFolder.Path, and its content breaks off after "serverPort":,
        // so it cannot be parsed.
        File.WriteAllText(Path.Combine(TestDataFolder.Path, "SelraRo", "client-settings.json"), "{ \"serverPort\": ");
        var defaults = ClientSettings.Load();
        // The expected defaults take the loaded ClientInstanceId, because a new ClientSettings has
        // no fixed id to compare with.
        Assert.Equal(Values(new ClientSettings { ClientInstanceId = defaults.ClientInstanceId }), Values(defaults));
    }
}
