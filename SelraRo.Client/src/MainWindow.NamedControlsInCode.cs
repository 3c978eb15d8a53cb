/*
 * Builds the main window's named controls in code and attaches their event handlers, without
 * setting any layout, content or sizes. InitializeLayout runs top to bottom through the window's
 * regions in a fixed order: top bar, the layout and save-view popups, favourites bar, settings
 * popup, sidebar, video wall, overlays, camera tree, pan-tilt-zoom panel, views tabs and snapshot
 * notice. Controls that later code reads or changes are kept in internal fields. Controls that are
 * only clicked are held in locals and are reachable only through their handlers. createPtzButton
 * gives every pan-tilt-zoom button the same press, release and leave handlers.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using SelraRo.Client.Controls;
using Microsoft.Web.WebView2.Wpf;

namespace SelraRo.Client;

public partial class MainWindow : Window
{
    /// <summary>
    /// InitializeLayout gives each of these fields a new instance. Code that reads them before that
    /// call finds null, so the call must come before any handler or other member uses them.
    /// </summary>
    internal RowDefinition TopBarRow;
    internal Border TopBar;
    internal ToggleButton GlobalArchiveToggle;
    internal Button ArchiveExportButton;
    internal ToggleButton LayoutMenuButton;
    internal ToggleButton MapToggleButton;
    internal ToggleButton AccessControlToggleButton;
    internal ToggleButton MonitorMenuButton;
    internal StackPanel MonitorMenuItems;
    internal Button NewOperatorWorkspaceButton;
    internal Button HardwareWallMenuButton;
    internal Popup CustomLayoutPopup;
    internal TextBlock CustomLayoutRowsText;
    internal TextBlock CustomLayoutColumnsText;
    internal Popup SaveViewPopup;
    internal TextBox SaveViewNameBox;
    internal CheckBox SaveViewFavoriteCheckBox;
    internal Button SaveViewConfirmButton;
    internal ListBox FavoriteViewsBar;
    internal Button SettingsButton;
    internal Popup SettingsPopup;
    internal TextBlock TransitionWidthValueText;
    internal ComboBox LivePlaybackModeComboBox;
    internal Grid ManualLiveBufferPanel;
    internal TextBlock ManualLiveBufferValueText;
    internal CheckBox KeepConnectionsOpenCheckBox;
    internal CheckBox ShowStreamInfoCheckBox;
    internal CheckBox ProxyModeCheckBox;
    internal CheckBox AutoStartWithWindowsCheckBox;
    internal TextBlock ClientVersionText;
    internal TextBlock CurrentUsernameText;
    internal ColumnDefinition SidebarColumn;
    internal AccessControlWorkspace AccessWorkspace;
    internal ListBox VideoWall;
    internal Grid HardwareWallOverlay;
    internal HardwareWallWorkspace HardwareWall;
    internal Grid MapOverlay;
    internal WebView2 MapWebView;
    internal Border MapLoadingPanel;
    internal RotateTransform MapLoadingRotation;
    internal TextBlock MapLoadingText;
    internal TabControl SidebarTabs;
    internal Grid ChannelsTabGrid;
    internal TextBox CameraSearchBox;
    internal Button TreeCollapseAllButton;
    internal TreeView CameraTree;
    internal Border PtzControlPanel;
    internal ToggleButton Ptz3dToggleButton;
    internal Slider PtzSpeedSlider;
    internal ScrollViewer PtzPresetsScroll;
    internal TextBox PtzPresetNumberBox;
    internal TextBox PtzPresetNameBox;
    internal TabControl ViewsScopeTabs;
    internal ListBox PersonalViewsList;
    internal TreeView SharedViewsTree;
    internal Grid HardwareWallViews;
    internal ListBox HardwareWallScenes;
    internal Grid ViewsPtzPanelHost;
    internal Border SnapshotToast;
    internal TranslateTransform SnapshotToastOffset;
    internal TextBlock SnapshotToastTitle;
    internal TextBlock SnapshotToastPath;

    /// <summary>
    /// Each call replaces every field with a fresh control, so handlers are attached to the new
    /// instances only. Controls kept in locals stay reachable only through the handlers wired to
    /// them here.
    /// </summary>
    private void InitializeLayout()
    {
        TopBarRow = new RowDefinition();
        TopBar = new Border();

        GlobalArchiveToggle = new ToggleButton();
        GlobalArchiveToggle.Click += GlobalArchiveToggle_Click;

        ArchiveExportButton = new Button();
        ArchiveExportButton.Click += ArchiveExportButton_Click;

        LayoutMenuButton = new ToggleButton();

        MapToggleButton = new ToggleButton();
        MapToggleButton.Click += MapToggleButton_Click;

        AccessControlToggleButton = new ToggleButton();
        AccessControlToggleButton.Click += AccessControlToggleButton_Click;

        MonitorMenuButton = new ToggleButton();
        MonitorMenuItems = new StackPanel();

        // Four preset buttons share one Click handler, so that handler gets no index from this
        // loop and can tell them apart only through the sender.
        for (var i = 0; i < 4; i++)
        {
            var layoutPresetButton = new Button();
            layoutPresetButton.Click += LayoutPresetV2_Click;
        }

        // The three special presets are wired the same way as the four plain ones, but to their
        // own shared handler.
        for (var i = 0; i < 3; i++)
        {
            var specialLayoutPresetButton = new Button();
            specialLayoutPresetButton.Click += SpecialLayoutPresetV2_Click;
        }

        var openCustomLayoutButton = new Button();
        openCustomLayoutButton.Click += OpenCustomLayoutV2_Click;

        NewOperatorWorkspaceButton = new Button();
        NewOperatorWorkspaceButton.Click += NewOperatorWorkspace_Click;

        HardwareWallMenuButton = new Button();
        HardwareWallMenuButton.Click += OpenHardwareWall_Click;

        var openSaveViewButton = new Button();
        openSaveViewButton.Click += OpenSaveViewV2_Click;

        CustomLayoutPopup = new Popup();
        CustomLayoutRowsText = new TextBlock();
        CustomLayoutColumnsText = new TextBlock();

        // Four adjust buttons, for example plus and minus for rows and for columns, all go to
        // CustomLayoutAdjustV2_Click, which must work out from the sender which value to change.
        for (var i = 0; i < 4; i++)
        {
            var customLayoutAdjustButton = new Button();
            customLayoutAdjustButton.Click += CustomLayoutAdjustV2_Click;
        }

        SaveViewPopup = new Popup();

        SaveViewNameBox = new TextBox();
        SaveViewNameBox.TextChanged += SaveViewNameBox_TextChanged;
        SaveViewNameBox.KeyDown += SaveViewNameBox_KeyDown;

        SaveViewFavoriteCheckBox = new CheckBox();

        SaveViewConfirmButton = new Button();
        SaveViewConfirmButton.Click += SaveViewConfirmButton_Click;

        FavoriteViewsBar = new ListBox();
        FavoriteViewsBar.SelectionChanged += FavoriteViewsBar_SelectionChanged;
        FavoriteViewsBar.PreviewMouseLeftButtonDown += FavoriteViewsBar_PreviewMouseLeftButtonDown;
        // The right-button press on the favourites bar goes to
        // OperatorWorkspace_PreviewMouseRightButtonDown, a handler whose name belongs to another
        // area, so a change to that handler also affects this bar. Preview events tunnel, so these
        // handlers run before the list items handle the mouse themselves.
        FavoriteViewsBar.PreviewMouseRightButtonDown += OperatorWorkspace_PreviewMouseRightButtonDown;
        FavoriteViewsBar.PreviewMouseMove += FavoriteViewsBar_PreviewMouseMove;
        FavoriteViewsBar.PreviewMouseWheel += FavoriteViewsBar_PreviewMouseWheel;
        FavoriteViewsBar.DragOver += FavoriteViewsBar_DragOver;
        FavoriteViewsBar.Drop += FavoriteViewsBar_Drop;

        var minimizeButton = new Button();
        minimizeButton.Click += MinimizeButton_Click;

        SettingsButton = new Button();
        SettingsButton.Click += SettingsButton_Click;

        var toggleSidebarButton = new Button();
        toggleSidebarButton.Click += ToggleSidebarButton_Click;

        SettingsPopup = new Popup();

        // Both the decrease and increase buttons call TransitionWidthAdjust_Click, and
        // TransitionWidthValueText sits between them to show the value.
        var transitionWidthDecreaseButton = new Button();
        transitionWidthDecreaseButton.Click += TransitionWidthAdjust_Click;
        TransitionWidthValueText = new TextBlock();
        var transitionWidthIncreaseButton = new Button();
        transitionWidthIncreaseButton.Click += TransitionWidthAdjust_Click;

        LivePlaybackModeComboBox = new ComboBox();
        LivePlaybackModeComboBox.SelectionChanged += LivePlaybackMode_SelectionChanged;

        ManualLiveBufferPanel = new Grid();
        // The manual live buffer repeats the same pattern: two buttons share
        // ManualLiveBufferAdjust_Click around a value text, all inside ManualLiveBufferPanel.
        var manualLiveBufferDecreaseButton = new Button();
        manualLiveBufferDecreaseButton.Click += ManualLiveBufferAdjust_Click;
        ManualLiveBufferValueText = new TextBlock();
        var manualLiveBufferIncreaseButton = new Button();
        manualLiveBufferIncreaseButton.Click += ManualLiveBufferAdjust_Click;

        KeepConnectionsOpenCheckBox = new CheckBox();
        // Checked and Unchecked are both wired, so ticking or clearing the box each raises
        // ImmediateVideoSetting_Changed once. The three video checkboxes share this one handler.
        KeepConnectionsOpenCheckBox.Checked += ImmediateVideoSetting_Changed;
        KeepConnectionsOpenCheckBox.Unchecked += ImmediateVideoSetting_Changed;

        ShowStreamInfoCheckBox = new CheckBox();
        ShowStreamInfoCheckBox.Checked += ImmediateVideoSetting_Changed;
        ShowStreamInfoCheckBox.Unchecked += ImmediateVideoSetting_Changed;

        ProxyModeCheckBox = new CheckBox();
        ProxyModeCheckBox.Checked += ImmediateVideoSetting_Changed;
        ProxyModeCheckBox.Unchecked += ImmediateVideoSetting_Changed;

        AutoStartWithWindowsCheckBox = new CheckBox();
        // Auto-start has its own handler rather than the shared video one, and it too fires on
        // both ticking and clearing.
        AutoStartWithWindowsCheckBox.Checked += AutoStartSetting_Changed;
        AutoStartWithWindowsCheckBox.Unchecked += AutoStartSetting_Changed;

        ClientVersionText = new TextBlock();
        CurrentUsernameText = new TextBlock();

        var closeButton = new Button();
        closeButton.Click += CloseButton_Click;

        var switchUserButton = new Button();
        switchUserButton.Click += SwitchUserButton_Click;

        SidebarColumn = new ColumnDefinition();
        AccessWorkspace = new AccessControlWorkspace();

        VideoWall = new ListBox();
        VideoWall.SelectionChanged += VideoWall_SelectionChanged;

        HardwareWallOverlay = new Grid();
        HardwareWall = new HardwareWallWorkspace();
        MapOverlay = new Grid();

        MapWebView = new WebView2();
        // NavigationCompleted is raised when a navigation in the WebView2 ends, whether it
        // succeeds or fails, so the handler is the one place that sees every load result.
        MapWebView.NavigationCompleted += MapWebView_NavigationCompleted;

        MapLoadingPanel = new Border();
        MapLoadingRotation = new RotateTransform();
        MapLoadingText = new TextBlock();

        SidebarTabs = new TabControl();
        SidebarTabs.SelectionChanged += SidebarTabs_SelectionChanged;
        // The sidebar tabs react both to a change of the selected tab and to a change of their own
        // size.
        SidebarTabs.SizeChanged += SidebarTabs_SizeChanged;

        ChannelsTabGrid = new Grid();

        CameraSearchBox = new TextBox();
        CameraSearchBox.TextChanged += CameraSearchBox_TextChanged;

        var treePagePreviousButton = new Button();
        treePagePreviousButton.Click += TreePagePreviousButton_Click;

        var treePageNextButton = new Button();
        treePageNextButton.Click += TreePageNextButton_Click;

        TreeCollapseAllButton = new Button();
        TreeCollapseAllButton.Click += TreeCollapseAllButton_Click;

        CameraTree = new TreeView();
        // Press, move and release are all tunnelling preview events on the tree, so they reach the
        // handlers before any tree item acts on them. The double-click and selection-change
        // handlers are wired as well.
        CameraTree.PreviewMouseLeftButtonDown += CameraTree_PreviewMouseLeftButtonDown;
        CameraTree.PreviewMouseLeftButtonUp += CameraTree_PreviewMouseLeftButtonUp;
        CameraTree.PreviewMouseMove += CameraTree_PreviewMouseMove;
        CameraTree.PreviewMouseRightButtonUp += CameraTree_PreviewMouseRightButtonUp;
        CameraTree.MouseDoubleClick += CameraTree_MouseDoubleClick;
        CameraTree.SelectedItemChanged += CameraTree_SelectedItemChanged;

        PtzControlPanel = new Border();

        // The first four pan-tilt-zoom buttons come before the 3D toggle and the other ten come
        // after it, fourteen in all. Every one of them gets the same three handlers from
        // createPtzButton.
        for (var i = 0; i < 4; i++)
        {
            createPtzButton();
        }

        Ptz3dToggleButton = new ToggleButton();
        Ptz3dToggleButton.Click += Ptz3dToggle_Click;

        // These ten buttons are created exactly like the first four, so nothing in this method
        // gives them separate behaviour.
        for (var i = 0; i < 10; i++)
        {
            createPtzButton();
        }

        PtzSpeedSlider = new Slider();
        PtzPresetsScroll = new ScrollViewer();
        PtzPresetNumberBox = new TextBox();
        PtzPresetNameBox = new TextBox();

        var ptzPresetSaveButton = new Button();
        ptzPresetSaveButton.Click += PtzPresetSave_Click;

        ViewsScopeTabs = new TabControl();
        ViewsScopeTabs.SelectionChanged += ViewsScopeTabs_SelectionChanged;

        PersonalViewsList = new ListBox();
        PersonalViewsList.ContextMenuOpening += PersonalViews_ContextMenuOpening;
        PersonalViewsList.MouseDoubleClick += SavedView_MouseDoubleClick;

        var sharedViewCreateFolderButton = new Button();
        sharedViewCreateFolderButton.Click += SharedViewCreateFolder_Click;

        var sharedViewCollapseAllButton = new Button();
        sharedViewCollapseAllButton.Click += SharedViewCollapseAll_Click;

        SharedViewsTree = new TreeView();
        // The shared views tree gets preview press and move, drag-over, drop, double-click and
        // context-menu handlers.
        SharedViewsTree.PreviewMouseLeftButtonDown += SharedViewsTree_PreviewMouseLeftButtonDown;
        SharedViewsTree.PreviewMouseMove += SharedViewsTree_PreviewMouseMove;
        SharedViewsTree.DragOver += SharedViewsTree_DragOver;
        SharedViewsTree.Drop += SharedViewsTree_Drop;
        SharedViewsTree.MouseDoubleClick += SharedViewsTree_MouseDoubleClick;
        SharedViewsTree.ContextMenuOpening += SharedViews_ContextMenuOpening;

        HardwareWallViews = new Grid();

        HardwareWallScenes = new ListBox();
        // Double-click and context-menu opening on the scene list each go to their own handler.
        HardwareWallScenes.MouseDoubleClick += HardwareWallScene_DoubleClick;
        HardwareWallScenes.ContextMenuOpening += HardwareWallScenes_ContextMenuOpening;

        var hardwareWallSaveButton = new Button();
        hardwareWallSaveButton.Click += HardwareWallSave_Click;

        ViewsPtzPanelHost = new Grid();
        SnapshotToast = new Border();
        // SnapshotToastOffset is a TranslateTransform, so changing its X or Y moves the toast
        // without changing its layout slot.
        SnapshotToastOffset = new TranslateTransform();
        SnapshotToastTitle = new TextBlock();

        var snapshotToastCloseButton = new Button();
        snapshotToastCloseButton.Click += SnapshotToastClose_Click;

        var snapshotToastFolderButton = new Button();
        snapshotToastFolderButton.Click += SnapshotToastFolder_Click;

        SnapshotToastPath = new TextBlock();
    }

    /// <summary>
    /// Returns the button after wiring it, so each caller gets a button with press, release and
    /// leave already attached.
    /// </summary>
    private Button createPtzButton()
    {
        var button = new Button();
        button.PreviewMouseLeftButtonDown += PtzButton_Down;
        button.PreviewMouseLeftButtonUp += PtzButton_Up;
        // MouseLeave is handled next to the release. A button that loses the pointer before the
        // left button comes up does not get the release unless it has captured the mouse, so this
        // handler is where such a press can be ended.
        button.MouseLeave += PtzButton_MouseLeave;
        return button;
    }
}
