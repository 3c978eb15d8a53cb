/*
 * Checks whether an archive cursor request still belongs to the cell it was sent for by comparing
 * the camera id, archive mode, source key and session version captured at send time with the
 * cell's current values. For buffered recorder archives, the slot's active playback session and
 * decoder generation must also be unchanged. The file also validates camera ids, sets a route
 * rebuild failure status on every cell that holds a camera, and checks a cell for a recording at
 * its resolved calendar time.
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

    private bool IsArchiveCursorRequestCurrent(ref ArchiveCursorSend @send)
    {
        var cell = send.cell;
        var current = cell.Camera?.Id == send.cameraId
            && cell.IsArchiveMode == send.clickedArchive
            && cell.ArchiveSourceKey == send.clickedSource
            && cell.ArchiveSessionVersion == send.clickedVersion;
        // When there is no captured session, or it is not a buffered recorder archive, the field
        // checks alone decide. Otherwise the slot's active session must be that same session with
        // the same generation.
        return current && (send.clickedArchiveSession?.Decoder.IsBufferedRecorderArchive != true
            || _playbackSessions.TryGetValue(cell.Slot, out var active)
                && active.Active == send.clickedArchiveSession
                && send.clickedArchiveSession.Decoder.ArchiveGeneration == send.clickedGeneration);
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
