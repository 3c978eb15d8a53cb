/*
 * Opens and closes the access-control workspace over the video wall and shows the video of a
 * journal event: in the modal archive preview, or in the grid, where the event's camera takes the
 * selected cell as on the map and goes into archive mode at the event's moment.
 */
using System.Windows;
using SelraRo.Client.Controls;

namespace SelraRo.Client;

public partial class MainWindow
{
    bool _accessWorkspaceWired;

    /// <summary>
    /// As with the map, the other overlays close first; the workspace then follows the toggle and
    /// loads the journal from the configuration's access-control devices.
    /// </summary>
    private async void AccessControlToggleButton_Click(object sender, RoutedEventArgs e)
    {
        if (AccessControlToggleButton.IsChecked != true)
        {
            CloseAccessWorkspace();
            return;
        }
        // Attached once per window, as the hardware wall's events are.
        if (!_accessWorkspaceWired)
        {
            AccessWorkspace.CloseRequested += CloseAccessWorkspace;
            AccessWorkspace.VideoRequested += async request => await OpenAccessEventVideoAsync(request);
            _accessWorkspaceWired = true;
        }
        if (_hardwareWallActive) await CloseHardwareWallAsync();
        MapToggleButton.IsChecked = false;
        MapOverlay.Visibility = Visibility.Collapsed;
        AccessWorkspace.Visibility = Visibility.Visible;
        await AccessWorkspace.ActivateJournalAsync(_connection, _accessControlDevices);
    }

    private void CloseAccessWorkspace()
    {
        AccessWorkspace.Visibility = Visibility.Collapsed;
        AccessControlToggleButton.IsChecked = false;
    }

    /// <summary>
    /// The grid path enters the archive as the cell's archive button does and then seeks the
    /// archive wall to the event, so every archive cell shows that moment.
    /// </summary>
    private async Task OpenAccessEventVideoAsync(AccessControlWorkspace.VideoRequest request)
    {
        var camera = _viewModel.Cameras.FirstOrDefault(item => item.Id == request.CameraId);
        if (camera is null)
        {
            _viewModel.FooterStatus = "Камера события недоступна";
            return;
        }
        var source = _monitorCoordinator.PreferredArchiveSource(camera.Descriptor);
        if (request.InModal)
        {
            new EventArchivePreviewWindow(_connection, camera.Descriptor, request.AtUtc, source) { Owner = this }.ShowDialog();
            return;
        }
        CloseAccessWorkspace();
        var cell = _viewModel.SelectedCell ?? _viewModel.Cells.First();
        _viewModel.AssignSelected(camera);
        SelectTreeCamera(camera, _sidebarVisible);
        if (!cell.HasArchive)
        {
            await RebuildSubscriptionsAsync();
            return;
        }
        if (cell == _ptz3dModeCell) DeactivatePtz3dMode();
        _viewModel.SelectedCell = cell;
        SetArchiveSourceV2(cell, source);
        cell.IsArchiveMode = true;
        cell.ArchiveDirection = _archiveDirection;
        cell.ArchiveSpeed = _archiveSpeed; cell.ArchiveSpeedIndex = _archiveSpeedIndex;
        cell.IsArchivePlaying = _archivePlaying;
        cell.StatusLabel = "Загрузка шкалы архива…";
        await LoadArchiveDayAsync(cell, request.AtUtc);
        ArchiveTimeline_SeekRequested(this, new ArchiveSeekEventArgs(request.AtUtc));
    }
}
