/*
 * Holds the archive cursor request records, validates camera ids, sets a route rebuild failure
 * status on every cell that holds a camera, and checks a cell for a recording at its resolved
 * calendar time.
 */
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using SelraRo.Client.Models;
using SelraRo.Client.ViewModels;
using SelraRo.Contracts;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Media.Imaging;

namespace SelraRo.Client;

public partial class MainWindow : Window
{
    private static readonly TimeSpan DeviceUtcOffset = TimeSpan.FromHours(5);

    private sealed record RecorderArchiveCoverage(
        IReadOnlyList<ArchiveSegmentDescriptor> Segments,
        IReadOnlyList<(DateTimeOffset Start, DateTimeOffset End)> KnownRanges);

    private readonly record struct ArchiveCursorRequest(
        ArchiveCursorDomain Domain,
        DateTimeOffset CursorUtc,
        DateTimeOffset CalendarUtc);

    private readonly record struct PendingArchiveCursorRequest(
        int? CameraId,
        string Source,
        int Version,
        ArchiveCursorRequest Request)
    {
        public DecoderSession? SubmittedSession { get; init; }
        public Guid? SubmittedGeneration { get; init; }

        /// <summary>
        /// The source key is compared case-insensitively, so "Cam" matches "cam". A null CameraId
        /// matches only a cell with no camera.
        /// </summary>
        public bool Matches(CameraCellViewModel cell)
            => CameraId == cell.Camera?.Id
                && Version == cell.ArchiveSessionVersion
                && Source.Equals(cell.ArchiveSourceKey, StringComparison.OrdinalIgnoreCase);
    }

    private sealed record ArchivePreviewCacheItem(
        System.Windows.Media.Imaging.BitmapSource Image,
        DateTimeOffset TimestampUtc);

    internal static string? NormalizeCameraId(string? value)
    {
        // Accepts 1 to 100 ASCII letters, digits, '-', '.' or '_'. For example, "cam-01" passes,
        // while "cam 01", empty or null input returns null.
        if (value is not { Length: > 0 and <= 100 }
            || !value.All(character => char.IsAsciiLetterOrDigit(character)
                || character is '-' or '.' or '_'))
        {
            return null;
        }

        return value;
    }

    private void RefreshArchiveSessions()
    {
        // Empty cells keep their current status.
        foreach (var activeCell in _viewModel.Cells.Where(cell => cell.Camera is not null))
            activeCell.StatusLabel = "Не удалось перестроить медиамаршрут";
    }

    /// <summary>
    /// The calendar time is tested here, not the cursor time.
    /// </summary>
    private bool HasArchiveRecord(CameraCellViewModel cell) => cell.HasRecordAt(ResolveArchiveCursorRequest(cell).CalendarUtc);
}
