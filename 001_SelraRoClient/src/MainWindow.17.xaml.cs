using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using System.Collections.ObjectModel;
using System.IO.Compression;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using SelraRo.Client.Controls;
using SelraRo.Client.Models;
using SelraRo.Client.Services;
using SelraRo.Client.ViewModels;
using SelraRo.Contracts;

namespace SelraRo.Client;

public partial class MainWindow : Window
{
    const string CameraDragFormat = "SelraRo.Camera";
    const string CameraGroupDragFormat = "SelraRo.CameraGroup";
    const string VideoCellDragFormat = "SelraRo.VideoCell";
    const string SharedViewTreeDragFormat = "SelraRo.SharedViewTree";
    const string FavoriteViewDragFormat = "SelraRo.FavoriteView";

    bool _hardwareWallActive;
    bool _hardwareWallInitializing;
    bool _hardwareWallWired;
    bool _restoreHardwareWall;
    long? _rememberedHardwareWallId;
    ObservableCollection<SavedViewTreeNodeViewModel>? _sharedDragItems;
    SavedViewTreeNodeViewModel[]? _sharedDragOriginal;
    bool _sharedDropAccepted;
    bool _sharedOrderSaving;
    bool _sharedViewDragActive;
    Point _sharedViewDragStart;
    SavedViewTreeNodeViewModel? _sharedViewDragCandidate;
    Point _favoriteViewDragStart;
    SavedViewDescriptor? _favoriteViewDragCandidate;
    IReadOnlyList<long>? _favoriteViewOriginalOrder;
    bool _favoriteViewDragActive;
    bool _favoriteViewDropCommitted;
    bool _suppressFavoriteViewSelection;
    readonly ClientSettings _settings;
    readonly MainViewModel _viewModel;
    readonly ServerConnection _connection;
    readonly MultiMonitorCoordinator _monitorCoordinator;
    public string MonitorKey { get; }
    string? _audioRouteKey;
    LibAvVideoDecoder? _liveAudioDecoder;
    long _lastAudioMeterUpdate;
    readonly DispatcherTimer _qualityEvaluationTimer;
    readonly DispatcherTimer _decoderRenderTimer;
    readonly DispatcherTimer _workspaceSaveTimer;
    CancellationTokenSource? _reconnectLifetime;
    bool _closing;
    bool _isApplyingConfiguration;
    bool _enforcingWorkArea;
    ScreenWorkArea? _operatorWorkArea;
    HwndSource? _windowSource;
    int _displayResizePending;
    bool _closingFromCoordinator;
    bool _closeRequestScheduled;
    bool _workspaceRestored;
    bool _applyingSavedView;
    bool _loadingSettingsPopup;
    LayoutSnapshot? _layoutBeforeFullscreen;
    Point _treeDragStart;
    readonly DispatcherTimer _cameraTreePreviewTimer;
    readonly DispatcherTimer _cameraTreePreviewHideTimer;
    CancellationTokenSource? _cameraTreePreviewLifetime;
    CameraTreeNodeViewModel? _cameraTreePreviewNode;
    FrameworkElement? _cameraTreePreviewTarget;
    Window? _cameraTreePreviewWindow;
    bool _fullscreenPresentationTransition;
    Point _wallDragStart;
    CameraTreeNodeViewModel? _treeDragCandidate;
    CameraTreeNodeViewModel? _selectedTreeNode;
    bool _treeDragStarted;
    bool _collapseTreeMultiSelectionOnMouseUp;
    CameraCellViewModel? _wallDragCandidate;
    CameraCellViewModel? _digitalPanCell;
    Border? _digitalPanHost;
    Point _digitalPanStart;
    double _digitalPanStartX;
    double _digitalPanStartY;
    string? _activePtzCommand;
    CameraCellViewModel? _ptz3dModeCell;
    Border? _ptz3dDragHost;
    Point _ptz3dStart;
    long? _activeWorkstationViewId;
    bool _mapInitialized;
    bool _mapInitializing;
    CancellationTokenSource? _mapCameraPreviewLifetime;
    int _mapPackageRetryScheduled;
    CancellationTokenSource? _mapPackagePrefetchLifetime;
    Task<int>? _mapPackagePrefetchTask;
    int _mapPackagePrefetchFailures;

    readonly DispatcherTimer _archiveClockTimer;
    DateTimeOffset _archiveClockBaseUtc;
    DateTimeOffset _archiveClockStartedUtc;
    bool _archivePlaying;
    int _archiveSpeedIndex;
    DateTimeOffset _archiveViewStartUtc;
    int _archiveRangeLoadActive;
    DateTimeOffset? _archivePendingLoadFromUtc;
    DateTimeOffset? _archivePendingLoadToUtc;
    CancellationTokenSource? _archiveRangeLoadLifetime;
    CancellationTokenSource? _archiveViewLoadLifetime;
    int _archiveGapSeekActive;
    int _archiveTailRefreshActive;
    int _archiveHealthRecoveryActive;
    int _archiveFrameStepActive;
    bool _globalArchiveTransition;
    bool _archiveClockPrimed;
    int _archiveGeneration;

    async void OpenHardwareWall_Click(object sender, RoutedEventArgs e) => await OpenHardwareWallAsync();

    async Task OpenHardwareWallAsync()
    {
        if (_hardwareWallInitializing || _hardwareWallActive || !_connection.CanControlVideoWalls) return;
        _hardwareWallInitializing = true;
        try
        {
        if (!_hardwareWallWired)
        {
            HardwareWall.Cameras = () => _viewModel.Cameras;
            HardwareWall.SelectedInput = () => (CameraTree.SelectedItem as CameraTreeNodeViewModel)?.WallInput;
            HardwareWall.SelectedCameras = () =>
            {
                var cameras = EnumerateSelectedTreeCameras().ToArray();
                return cameras.Length > 1
                    ? cameras
                    : CameraTree.SelectedItem is CameraTreeNodeViewModel node
                        ? EnumerateTreeCameras(node).ToArray()
                        : cameras;
            };
            HardwareWall.CameraSelected += id => SelectTreeCamera(_viewModel.Cameras.FirstOrDefault(c => c.Id == id), _sidebarVisible);
            HardwareWall.ScenesChanged += scenes =>
            {
                _wallScenes.Clear();
                foreach (var scene in scenes) _wallScenes.Add(scene);
            };
            HardwareWall.WallChanged += () =>
            {
                _rememberedHardwareWallId = HardwareWall.SelectedWallId;
                ScheduleWorkspaceSave();
            };
            HardwareWall.InputsChanged += _viewModel.SetHardwareWallInputs;
            HardwareWall.CloseRequested += async () => await CloseHardwareWallAsync();
            _hardwareWallWired = true;
        }
        LayoutMenuButton.IsChecked = false;
        await StopPtzAsync(Mouse.Captured as Button);
        _hardwareWallActive = true;
        _viewModel.HardwareWallActive = true;
        MapToggleButton.IsChecked = false;
        MapOverlay.Visibility = Visibility.Collapsed;
        HardwareWallOverlay.Visibility = Visibility.Visible;
        ViewsScopeTabs.Visibility = Visibility.Collapsed;
        HardwareWallViews.Visibility = Visibility.Visible;
        await StopPlaybackAsync(pauseOnly: true);
        await HardwareWall.ActivateAsync(_connection, _rememberedHardwareWallId);
        ScheduleWorkspaceSave();
        }
        finally
        {
            _hardwareWallInitializing = false;
        }
    }

    async Task CloseHardwareWallAsync()
    {
        _hardwareWallActive = false;
        HardwareWall.Deactivate();
        HardwareWallOverlay.Visibility = Visibility.Collapsed;
        _viewModel.HardwareWallActive = false;
        HardwareWallViews.Visibility = Visibility.Collapsed;
        ViewsScopeTabs.Visibility = Visibility.Visible;
        await RebuildSubscriptionsAsync();
        ScheduleWorkspaceSave();
    }

    async void HardwareWallScene_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (HardwareWallScenes.SelectedItem is HardwareWallWorkspace.Choice scene)
            await HardwareWall.RestoreSceneAsync(scene);
        e.Handled = true;
    }

    async void HardwareWallSave_Click(object sender, RoutedEventArgs e) => await HardwareWall.SaveSceneAsync();

    void HardwareWallScenes_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        e.Handled = true;
        var row = FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject);
        var scene = row?.DataContext as HardwareWallWorkspace.Choice
            ?? (e.CursorLeft < 0 ? HardwareWallScenes.SelectedItem as HardwareWallWorkspace.Choice : null);
        if (scene == null) return;
        HardwareWallScenes.SelectedItem = scene;
        var menu = new ContextMenu();
        var apply = new MenuItem { Header = "Применить на стене" };
        apply.Click += async (_, _) => await HardwareWall.RestoreSceneAsync(scene);
        menu.Items.Add(apply);
        var rename = new MenuItem { Header = "Переименовать…", IsEnabled = HardwareWall.CanEdit };
        rename.Click += async (_, _) => await HardwareWall.RenameSceneAsync(scene);
        menu.Items.Add(rename);
        var remove = new MenuItem { Header = "Удалить…", IsEnabled = HardwareWall.CanEdit };
        remove.Click += async (_, _) =>
        {
            if (!ConfirmAction("Удалить вид видеостены", $"Удалить вид «{scene.Name}»? Текущая картинка на стене останется."))
                return;
            try
            {
                await HardwareWall.EditScenesAsync("scenes/delete", new { sceneId = scene.Id });
            }
            catch (Exception error)
            {
                _viewModel.FooterStatus = error.Message;
            }
        };
        menu.Items.Add(new Separator());
        menu.Items.Add(remove);
        HardwareWallScenes.ContextMenu = menu;
        menu.PlacementTarget = HardwareWallScenes;
        menu.Placement = PlacementMode.MousePoint;
        menu.IsOpen = true;
    }

    void InitializeViewReordering()
    {
        HardwareWallScenes.ItemsSource = _wallScenes;
        new AnimatedListReorder<HardwareWallWorkspace.Choice>(
            HardwareWallScenes,
            _wallScenes,
            () => _hardwareWallActive && HardwareWall.CanEdit,
            (scene, before) => HardwareWall.EditScenesAsync("scenes/place", new { sceneId = scene.Id, beforeViewId = before?.Id }),
            error => _viewModel.FooterStatus = error.Message);
        new AnimatedListReorder<SavedViewDescriptor>(
            PersonalViewsList,
            _viewModel.PersonalViews,
            () => _connection.CanCreateViews && _connection.IsConnected,
            async (view, before) => SetSavedViewsV2(await _connection.MutateViewAsync(
                "place_personal",
                view.Id,
                before: before is null ? null : $"v:{before.Id}",
                cancellationToken: _lifetime!.Token)),
            error => _viewModel.FooterStatus = error.Message);
    }

    ObservableCollection<SavedViewTreeNodeViewModel>? SharedSiblings(
        SavedViewTreeNodeViewModel node,
        ObservableCollection<SavedViewTreeNodeViewModel>? nodes = null)
    {
        nodes ??= _viewModel.SharedViewTree;
        if (nodes.Contains(node)) return nodes;
        foreach (var child in nodes)
        {
            var found = SharedSiblings(node, child.Children);
            if (found != null) return found;
        }
        return null;
    }

    static string ViewNodeKey(SavedViewTreeNodeViewModel node)
        => node.Folder is null ? $"v:{node.View!.Id}" : $"f:{node.Folder.Id}";

    void RestoreSharedDrag()
    {
        var items = _sharedDragItems;
        var original = _sharedDragOriginal;
        if (items == null || original == null || items.Count != original.Length || !original.All(items.Contains))
            return;
        for (var i = 0; i < original.Length; i++)
            if (items.IndexOf(original[i]) != i)
                items.Move(items.IndexOf(original[i]), i);
    }

    void SharedViewsTree_DragOver(object sender, DragEventArgs e)
    {
        e.Handled = true;
        e.Effects = DragDropEffects.None;
        if (!_connection.CanCreateViews ||
            _sharedOrderSaving ||
            e.Data.GetData(SharedViewTreeDragFormat) is not SavedViewTreeNodeViewModel source ||
            SharedSiblings(source) is not { } siblings)
            return;
        var row = FindAncestor<TreeViewItem>(e.OriginalSource as DependencyObject);
        if (row?.DataContext is not SavedViewTreeNodeViewModel target)
        {
            e.Effects = DragDropEffects.Move;
            return;
        }
        if (ReferenceEquals(source, target))
        {
            e.Effects = DragDropEffects.Move;
            return;
        }
        e.Effects = DragDropEffects.Move;
        if (!ReferenceEquals(siblings, SharedSiblings(target)))
            return;
        var content = row.Template?.FindName("RowSurface", row) as FrameworkElement ?? row;
        var y = e.GetPosition(content).Y;
        if (target.IsFolder && y > content.ActualHeight * 0.25 && y < content.ActualHeight * 0.75)
            return;
        var from = siblings.IndexOf(source);
        var to = siblings.IndexOf(target);
        if ((from < to && y < content.ActualHeight * 0.5) ||
            (from > to && y > content.ActualHeight * 0.5)) return;
        if (ItemsControl.ItemsControlFromItemContainer(row) is { } items)
            ViewReorderAnimation.Move(items, siblings, from, to);
    }

    async Task PlaceSharedDropAsync(DragEventArgs e)
    {
        e.Handled = true;
        e.Effects = DragDropEffects.None;
        if (!_connection.CanCreateViews ||
            !_connection.IsConnected ||
            _sharedOrderSaving ||
            e.Data.GetData(SharedViewTreeDragFormat) is not SavedViewTreeNodeViewModel source ||
            SharedSiblings(source) is not { } siblings)
            return;
        var row = FindAncestor<TreeViewItem>(e.OriginalSource as DependencyObject);
        var target = row?.DataContext as SavedViewTreeNodeViewModel;
        long? folderId = null;
        string? before = null;
        if (target != null)
        {
            var content = row!.Template?.FindName("RowSurface", row) as FrameworkElement ?? row;
            var y = e.GetPosition(content).Y;
            if (target.IsFolder && !ReferenceEquals(source, target) && y > content.ActualHeight * 0.25 && y < content.ActualHeight * 0.75)
                folderId = target.Folder!.Id;
            else
            {
                folderId = target.Folder?.ParentId ?? target.View?.FolderId;
                var to = SharedSiblings(target)!.IndexOf(target) + (y > content.ActualHeight * 0.5 ? 1 : 0);
                if (ReferenceEquals(SharedSiblings(target)!, siblings))
                {
                    var from = siblings.IndexOf(source);
                    before = from + 1 < siblings.Count ? ViewNodeKey(siblings[from + 1]) : null;
                }
                else
                    before = to < SharedSiblings(target)!.Count ? ViewNodeKey(SharedSiblings(target)![to]) : null;
            }
        }
        _sharedDropAccepted = true;
        _sharedOrderSaving = true;
        e.Effects = DragDropEffects.Move;
        try
        {
            SetSavedViewsV2(await _connection.MutateViewAsync(
                "place_shared",
                source.View?.Id,
                source.Folder?.Id,
                folderId,
                before: before,
                cancellationToken: _lifetime!.Token));
            ScheduleWorkspaceSave();
        }
        catch (Exception error)
        {
            RestoreSharedDrag();
            _viewModel.FooterStatus = error.Message;
        }
        finally { _sharedOrderSaving = false; }
    }

}
