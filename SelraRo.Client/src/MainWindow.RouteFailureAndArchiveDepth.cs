/*
 * Two window helpers: one writes a fixed route-failure label into each cell that has a camera, and
 * the other asks a cell whether it holds a recording at the window's shared archive cursor.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SelraRo.Client.Models;
using SelraRo.Client.Services;
using SelraRo.Client.ViewModels;
using SelraRo.Contracts;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using TextBox = System.Windows.Controls.TextBox;

namespace SelraRo.Client;

public partial class MainWindow : Window
{
    private void MarkCellsMediaRouteFailed()
    {
        // Empty cells are skipped and keep their current label.
        foreach (var cell in _viewModel.Cells.Where(cell => cell.Camera is not null))
            cell.StatusLabel = "Не удалось перестроить медиамаршрут";
    }

    /// <summary>
    /// Checks the window-wide _archiveCursorUtc, not the cell's own ArchiveCursorUtc.
    /// </summary>
    private bool HasArchiveDepthAtCursor(CameraCellViewModel cell) => cell.HasRecordAt(_archiveCursorUtc);







}
