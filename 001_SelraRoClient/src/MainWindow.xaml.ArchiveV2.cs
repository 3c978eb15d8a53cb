/*
 * Drives shared recorded playback across all tiles in archive mode: view window, direction, speed
 * and play state live in window fields and are copied onto each cell and its playback slot.
 * Changes the active decoder can absorb are applied in place; otherwise the cell's
 * ArchiveSessionVersion is bumped, a continuation request is recorded at _archiveCursorUtc, and
 * RebuildSubscriptionsAsync recreates sessions. The same class also toggles the side panel,
 * minimises, switches user, and routes closing through the monitor coordinator before releasing
 * timers, tokens and playback.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using SelraRo.Client.Controls;
using SelraRo.Client.Models;
using SelraRo.Client.Services;

namespace SelraRo.Client;

public partial class MainWindow
{






    /// <summary>
    /// Re-checks that the active session is still a buffered recorder archive; otherwise the slot
    /// is left unchanged.
    /// </summary>
    private void ApplyBufferedArchiveSpeed(PlaybackSlot slot, double speed)
    {
        var session = slot.Active;
        if (session == null || !session.Decoder.IsBufferedRecorderArchive)
        {
            return;
        }
        slot.ArchiveSpeed = speed;
        session.Decoder.MediaPlaybackRate = speed;
        BindArchiveCursorRequestToSession(slot, session);
    }












}
