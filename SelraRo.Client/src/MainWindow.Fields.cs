/*
 * Holds the main window's instance state across its partial files. This includes drag-and-drop
 * format ids, flags and timers for the wall, tree, PTZ and map, and the shared archive playback
 * state (clock, cursor, generation and per-task activity counters). The map fields coordinate
 * package prefetch and retry between the UI thread and background tasks.
 */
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
    /// <summary>
    /// Data format names that identify what a drag carries, one for each kind of draggable item.
    /// </summary>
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
    /// <summary>
    /// The map push methods return at once while this is false.
    /// </summary>
    bool _mapInitialized;
    bool _mapInitializing;
    /// <summary>
    /// Cancelled when the map page sends a cameraPreviewDismiss message.
    /// </summary>
    CancellationTokenSource? _mapCameraPreviewLifetime;
    /// <summary>
    /// A 0/1 flag changed with Interlocked.Exchange so that only one delayed map-package retry is
    /// pending. It is reset after the 5-second delay or on cancellation.
    /// </summary>
    int _mapPackageRetryScheduled;
    /// <summary>
    /// Linked to the window lifetime and cancelled when a new prefetch replaces the current one.
    /// The prefetch continuation disposes it.
    /// </summary>
    CancellationTokenSource? _mapPackagePrefetchLifetime;
    /// <summary>
    /// The result is the number of schemes that failed to prefetch. It is read and replaced under
    /// the prefetch lock.
    /// </summary>
    Task<int>? _mapPackagePrefetchTask;
    /// <summary>
    /// Taken from the finished prefetch's result. When it is zero, a completed prefetch with the
    /// same fingerprint is not restarted unless forceRetry is set.
    /// </summary>
    int _mapPackagePrefetchFailures;

    readonly DispatcherTimer _archiveClockTimer;
    DateTimeOffset _archiveClockBaseUtc;
    DateTimeOffset _archiveClockStartedUtc;
    /// <summary>
    /// When false, an archive failure or end leaves the cell waiting and does not start recovery.
    /// </summary>
    bool _archivePlaying;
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
    bool _operatorWorkspaceSwitching;
    bool _operatorWorkspaceRestoreFailed;
    bool _suppressOperatorWorkspaceFork;
    /// <summary>
    /// Rises on every workspace switch, so work that began in the previous workspace can tell it
    /// is stale after its awaits.
    /// </summary>
    int _operatorWorkspaceVersion;
    MonitorWorkspaceSettings? _pendingRestoredViewSelection;
    bool _savedViewsReceived;
    int _cameraSearchRevision;
    bool _archiveWallEnabled;
    ArchiveWallClock? _archiveWallClock;
    (CameraCellViewModel Cell, int CameraId, string Source)[]? _archiveWallMembers;
    ArchiveCursorDomain _archiveCursorDomain;
    /// <summary>
    /// The calendar time that matches the shared cursor; null until a cursor is set and after a
    /// workspace restore.
    /// </summary>
    DateTimeOffset? _archiveCalendarContinuationUtc;
    long _archiveCalendarRequestVersion;
    string? _snapshotToastPath;
    DispatcherTimer? _snapshotToastTimer;













}
