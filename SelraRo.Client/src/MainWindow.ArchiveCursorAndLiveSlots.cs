/*
 * Keeps the shared archive cursor in one of two domains, recorder navigation time or calendar
 * time, and keeps one pending cursor request per cell. Each request is bound to a decoder session
 * when it is submitted and removed when that session paints. Navigation time becomes calendar time
 * from the last presented frame's source time when the values match exactly. Failing that, it uses
 * a decoder on the relative recorder clock, then the last calendar continuation. Stopping runs
 * under the playback gate, detaches audio and disposes sessions and live subscriptions. Live cells
 * share stream subscriptions, and a quality change opens a pending subscription that takes over on
 * its first frame or is dropped after 15 seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using SelraRo.Client.Models;
using SelraRo.Client.Services;
using SelraRo.Contracts;

namespace SelraRo.Client;

public partial class MainWindow
{
    /// <summary>
    /// Prefers the cell's own archive slot decoder if it uses the relative recorder clock, then the
    /// archive clock master's decoder if that one does. Otherwise it returns the own slot's decoder
    /// whatever its clock, which may be null.
    /// </summary>
    private LibAvVideoDecoder? ResolveArchiveNavigationDecoder(
        CameraCellViewModel cell,
        PlaybackSlot? prior = null)
    {
        // The slot must hold this exact cell instance and the cell's current camera id, so a cell
        // switched to another camera does not reuse the old camera's slot.
        prior ??= _playbackSessions.Values.FirstOrDefault(slot =>
            slot.IsArchive && ReferenceEquals(slot.Cell, cell)
            && slot.CameraId == cell.Camera?.Id);
        if (prior?.Active?.Decoder.UsesRelativeRecorderArchiveClock == true)
            return prior.Active.Decoder;
        var selected = ResolveArchiveClockMaster()?.Active?.Decoder;
        return selected?.UsesRelativeRecorderArchiveClock == true
            ? selected
            : prior?.Active?.Decoder;
    }

    private ArchiveCursorRequest ResolveArchiveCursorRequest(
        CameraCellViewModel cell,
        PlaybackSlot? prior = null)
    {
        // A stored request is used only while it still matches the cell; otherwise a continuation
        // is built from the shared cursor.
        if (_archiveCursorRequests.TryGetValue(cell, out var pending) && pending.Matches(cell))
            return pending.Request;
        return CreateArchiveContinuationRequest(cell, _archiveCursorUtc, prior);
    }

    private ArchiveCursorRequest CreateArchiveContinuationRequest(
        CameraCellViewModel cell,
        DateTimeOffset fallbackUtc,
        PlaybackSlot? prior = null)
    {
        // With the shared cursor in the calendar domain, fallbackUtc is already calendar time and
        // is used as is.
        if (_archiveCursorDomain != ArchiveCursorDomain.Navigation)
            return CreateArchiveCursorRequest(ArchiveCursorDomain.Calendar, fallbackUtc);

        prior ??= _playbackSessions.Values.FirstOrDefault(slot =>
            slot.IsArchive && ReferenceEquals(slot.Cell, cell)
            && slot.CameraId == cell.Camera?.Id);
        // A navigation request needs the same archive source (case-insensitive), a relative-clock
        // decoder and a presented navigation time. The converter lambda captures cell and prior,
        // so the calendar value is worked out only when it is asked for.
        if (prior is not null
            && prior.ArchiveSourceKey.Equals(cell.ArchiveSourceKey, StringComparison.OrdinalIgnoreCase)
            && prior.Active?.Decoder.UsesRelativeRecorderArchiveClock == true
            && prior.Active.LastPresentedNavigationUtc is { } navigationUtc)
        {
            return CreateArchiveCursorRequest(
                ArchiveCursorDomain.Navigation,
                navigationUtc,
                navigation => ArchiveNavigationToCalendarUtc(cell, navigation, prior));
        }

        // The last calendar continuation wins over fallbackUtc whenever it is set.
        return CreateArchiveCursorRequest(
            ArchiveCursorDomain.Calendar,
            _archiveCalendarContinuationUtc ?? fallbackUtc);
    }

    private DateTimeOffset ArchiveNavigationToCalendarUtc(
        CameraCellViewModel cell,
        DateTimeOffset navigationUtc,
        PlaybackSlot? prior = null)
    {
        prior ??= _playbackSessions.Values.FirstOrDefault(slot =>
            slot.IsArchive && ReferenceEquals(slot.Cell, cell)
            && slot.CameraId == cell.Camera?.Id);
        // Shortcut for an exact match: if navigation value N equals the last presented frame's
        // navigation time, that frame's source time S is returned without conversion. Any other N
        // goes on to the decoder.
        if (prior is not null
            && prior.CameraId == cell.Camera?.Id
            && ReferenceEquals(prior.Cell, cell)
            && prior.ArchiveSourceKey.Equals(cell.ArchiveSourceKey, StringComparison.OrdinalIgnoreCase)
            && prior.Active is { LastPresentedSourceUtc: { } sourceUtc, LastPresentedNavigationUtc: { } currentNavigation }
            && currentNavigation == navigationUtc)
        {
            return sourceUtc;
        }

        // The fallback order is decoder conversion, then the calendar continuation, then the
        // navigation value itself unchanged.
        return ResolveArchiveNavigationDecoder(cell, prior)?.NavigationToCalendarUtc(navigationUtc)
            ?? _archiveCalendarContinuationUtc ?? navigationUtc;
    }

    /// <summary>
    /// Drops requests for cells that left the wall, left archive mode or no longer match. ToArray
    /// snapshots the keys because removing entries while enumerating the dictionary would throw.
    /// </summary>
    private void PruneArchiveCursorRequests()
    {
        foreach (var cell in _archiveCursorRequests.Keys
            .Where(cell => !_viewModel.Cells.Contains(cell) || !cell.IsArchiveMode
                || !_archiveCursorRequests[cell].Matches(cell))
            .ToArray())
            _archiveCursorRequests.Remove(cell);
    }

    /// <summary>
    /// The request is stamped with the camera id, source key and session version current at the
    /// time of the call.
    /// </summary>
    private void RecordArchiveCalendarRequest(CameraCellViewModel cell, DateTimeOffset calendarUtc)
        => _archiveCursorRequests[cell] = new PendingArchiveCursorRequest(
            cell.Camera?.Id,
            cell.ArchiveSourceKey,
            cell.ArchiveSessionVersion,
            CreateArchiveCursorRequest(ArchiveCursorDomain.Calendar, calendarUtc));

    /// <summary>
    /// A calendar request for the same camera and source from the current or the previous session
    /// version beats a navigation continuation. It is restamped with the current version. Example:
    /// pending version 4 with the cell at 5 is kept as 5, while pending version 3 is replaced.
    /// </summary>
    private void RecordArchiveContinuationRequest(CameraCellViewModel cell, DateTimeOffset navigationUtc)
    {
        if (_archiveCursorRequests.TryGetValue(cell, out var pending)
            && pending.CameraId == cell.Camera?.Id
            && pending.Source.Equals(cell.ArchiveSourceKey, StringComparison.OrdinalIgnoreCase)
            && pending.Request.Domain == ArchiveCursorDomain.Calendar
            && (pending.Version == cell.ArchiveSessionVersion
                || pending.Version == cell.ArchiveSessionVersion - 1))
        {
            RecordArchiveCalendarRequest(cell, pending.Request.CalendarUtc);
            return;
        }

        // If the shared cursor is in the calendar domain, navigationUtc is passed through as
        // calendar time by CreateArchiveContinuationRequest.
        _archiveCursorRequests[cell] = new PendingArchiveCursorRequest(
            cell.Camera?.Id,
            cell.ArchiveSourceKey,
            cell.ArchiveSessionVersion,
            CreateArchiveContinuationRequest(cell, navigationUtc));
    }

    /// <summary>
    /// Records which session took the request, but only for the current slot's active session with
    /// matching camera and source. For buffered recorder archives it also keeps the decoder's
    /// archive generation, so a paint can be traced to the same buffer.
    /// </summary>
    private void BindArchiveCursorRequestToSession(PlaybackSlot slot, DecoderSession session)
    {
        if (!IsCurrentPlaybackSlot(slot) || !ReferenceEquals(slot.Active, session)
            || !_archiveCursorRequests.TryGetValue(slot.Cell, out var pending)
            || !pending.Matches(slot.Cell)
            || pending.CameraId != slot.CameraId
            || !pending.Source.Equals(slot.ArchiveSourceKey, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _archiveCursorRequests[slot.Cell] = pending with
        {
            SubmittedSession = session,
            SubmittedGeneration = session.Decoder.IsBufferedRecorderArchive
                ? session.Decoder.ArchiveGeneration
                : null
        };
    }

    /// <summary>
    /// Removes the request once the session it was submitted to paints. For buffered recorder
    /// archives, the submitted generation and the decoder's current generation must both equal the
    /// painted generation. Otherwise the frame came from an older buffer and the request stays
    /// pending.
    /// </summary>
    private void CompleteArchiveCursorRequestOnPaint(
        PlaybackSlot slot,
        DecoderSession session,
        Guid? generation)
    {
        if (!IsCurrentPlaybackSlot(slot) || !ReferenceEquals(slot.Active, session)
            || !_archiveCursorRequests.TryGetValue(slot.Cell, out var pending)
            || !pending.Matches(slot.Cell)
            || !ReferenceEquals(pending.SubmittedSession, session))
        {
            return;
        }

        if (session.Decoder.IsBufferedRecorderArchive
            && (pending.SubmittedGeneration != generation
                || generation != session.Decoder.ArchiveGeneration))
        {
            return;
        }

        _archiveCursorRequests.Remove(slot.Cell);
    }

    /// <summary>
    /// Runs exactly the same checks and removal as completion on paint.
    /// </summary>
    private void CancelSubmittedArchiveCursorRequest(
        PlaybackSlot slot,
        DecoderSession session,
        Guid? generation)
    {
        CompleteArchiveCursorRequestOnPaint(slot, session, generation);
    }

    /// <summary>
    /// All three fields change together, so the continuation always equals the new calendar cursor.
    /// </summary>
    private void SetArchiveCalendarCursor(DateTimeOffset calendarUtc)
    {
        _archiveCursorUtc = calendarUtc;
        _archiveCursorDomain = ArchiveCursorDomain.Calendar;
        _archiveCalendarContinuationUtc = calendarUtc;
    }

    /// <summary>
    /// Every archive-mode cell gets the same calendar request. The returned counter value rises by
    /// one on each call.
    /// </summary>
    private long BeginArchiveCalendarRequest(DateTimeOffset calendarUtc)
    {
        SetArchiveCalendarCursor(calendarUtc);
        foreach (var cell in _viewModel.Cells.Where(cell => cell.IsArchiveMode))
            RecordArchiveCalendarRequest(cell, calendarUtc);
        return ++_archiveCalendarRequestVersion;
    }

    private bool HasPendingArchiveCalendarRequest(CameraCellViewModel cell)
        => _archiveCursorRequests.TryGetValue(cell, out var pending)
            && pending.Matches(cell)
            && pending.Request.Domain == ArchiveCursorDomain.Calendar;

    /// <summary>
    /// Conversion goes through the slot playing this decoder so the exact-match shortcut can apply.
    /// If no archive slot plays it, the decoder converts directly.
    /// </summary>
    private void SetArchiveNavigationCursor(
        DateTimeOffset navigationUtc,
        LibAvVideoDecoder decoder)
    {
        _archiveCursorUtc = navigationUtc;
        _archiveCursorDomain = ArchiveCursorDomain.Navigation;
        var matchingSlot = _playbackSessions.Values.FirstOrDefault(slot =>
            slot.IsArchive && ReferenceEquals(slot.Active?.Decoder, decoder));
        _archiveCalendarContinuationUtc = matchingSlot is null
            ? decoder.NavigationToCalendarUtc(navigationUtc)
            : ArchiveNavigationToCalendarUtc(matchingSlot.Cell, navigationUtc, matchingSlot);
    }

    /// <summary>
    /// Fallback order: presented source time, converted navigation time, the decoder's calendar
    /// cursor, then the media position offset from the archive start. Example: a position of 30 s
    /// with direction -1 gives ArchiveStartUtc minus 30 s.
    /// </summary>
    private static DateTimeOffset CaptureArchiveCalendarReopenUtc(
        PlaybackSlot slot,
        DecoderSession session)
    {
        if (session.LastPresentedSourceUtc is { } sourceUtc)
            return sourceUtc;
        if (session.LastPresentedNavigationUtc is { } navigationUtc)
            return session.Decoder.NavigationToCalendarUtc(navigationUtc);
        if (session.Decoder.ArchiveCalendarCursor is { } calendarUtc)
            return calendarUtc;
        if (session.LastPresentedMediaPosition is { } mediaPosition)
            return slot.ArchiveStartUtc + TimeSpan.FromTicks(mediaPosition.Ticks * slot.ArchiveDirection);

        return slot.ArchiveStartUtc;
    }

    /// <summary>
    /// IsCompletedSuccessfully is false for running, faulted and cancelled tasks. So the session
    /// counts as owned unless its slot's retirement finished successfully.
    /// </summary>
    private static bool IsOwnedArchiveRetirement(
        IEnumerable<PlaybackSlot> slots,
        DecoderSession session)
        => slots.Any(slot => ReferenceEquals(slot.Active, session)
            && slot.ArchiveRetirement is { } retirement
            && !retirement.IsCompletedSuccessfully);

    private async Task StopPlaybackAsync(bool clearFrames = true)
    {
        // The gate serialises stopping with other playback work, and the finally block releases it
        // even if disposal throws.
        await _playbackGate.WaitAsync();
        try { await StopPlaybackCoreAsync(clearFrames); }
        finally { _playbackGate.Release(); }
    }

    private async Task StopPlaybackCoreAsync(bool clearFrames)
    {
        // With clearFrames false, cells keep their last frame and flags, and only the sessions are
        // torn down.
        if (clearFrames)
        {
            foreach (var cell in _viewModel.Cells)
            {
                cell.Frame = null;
                cell.IsPlaying = false;
                MarkCellConnectionRestored(cell);
                cell.IsQualityTransitioning = false;
            }
        }

        // Sessions are gathered before the map is cleared. Those owned by an unfinished retirement
        // are skipped here. Distinct prevents disposing a session listed by more than one slot
        // twice.
        var sessions = _playbackSessions.Values.SelectMany(static x => x.AllSessions())
            .Where(session => !IsOwnedArchiveRetirement(_playbackSessions.Values, session))
            .Distinct().ToArray();
        var liveSubscriptions = _playbackSessions.Values.SelectMany(static x => x.AllLiveSubscriptions())
            .Distinct().ToArray();
        // The map is emptied before the first await, so it is already empty while disposal runs.
        _playbackSessions.Clear();
        // The field is cleared and the audio route detached before the decoder is disabled and
        // awaited for disposal.
        var liveAudioDecoder = _liveAudioDecoder;
        _liveAudioDecoder = null;
        _audioRouteKey = null;
        _audioOutput.SetRoute(null);
        if (liveAudioDecoder is not null)
        {
            liveAudioDecoder.AudioEnabled = false;
            await liveAudioDecoder.DisposeAsync();
        }
        // Pending frames are released for every session before any session disposal is awaited.
        foreach (var session in sessions)
            session.ReleasePendingFrame();
        await Task.WhenAll(sessions.Select(DisposeDecoderSessionAsync));
        await Task.WhenAll(liveSubscriptions.Select(x => x.DisposeAsync().AsTask()));
    }

    /// <summary>
    /// Refreshes visibility, frame rate and size on both subscriptions first, then does one of
    /// three things. It opens the first subscription, starts a handover to a new quality, or
    /// cancels a handover when the active quality is requested again.
    /// </summary>
    private void EnsureSharedLiveSlot(PlaybackSlot slot, StreamQuality quality)
    {
        var presentationFramesPerSecond = ResolvePresentationFramesPerSecond(slot.Cell);
        if (slot.LiveActive is not null)
        {
            slot.LiveActive.PresentationEnabled = slot.Cell.IsVisibleInWall;
            slot.LiveActive.PresentationFramesPerSecond = presentationFramesPerSecond;
            ApplyPresentationSize(slot.LiveActive, slot.Cell);
        }
        if (slot.LivePending is not null)
        {
            slot.LivePending.PresentationEnabled = slot.Cell.IsVisibleInWall;
            slot.LivePending.PresentationFramesPerSecond = presentationFramesPerSecond;
            ApplyPresentationSize(slot.LivePending, slot.Cell);
        }

        if (slot.LiveActive is null)
        {
            // The transition flag is shown only when a frame at a different quality is already on
            // screen.
            slot.Cell.IsQualityTransitioning = slot.Cell.Frame is not null && slot.Cell.Quality != quality;
            slot.LiveActive = CreateLiveSubscription(slot, quality, pending: false);
            // A shared stream may already hold a bitmap, so it is painted at once instead of
            // waiting for the next FrameUpdated.
            if (slot.LiveActive.Bitmap is not null)
                ApplySharedLiveFrame(slot, slot.LiveActive);
            return;
        }
        if (slot.LiveActive.Quality != quality)
        {
            // Only one authoritative stream request can be in flight. If the user changes the
            // monitor while a handover is pending, request the newest target rather than opening an
            // additional forgotten stream.
            if (slot.LivePending?.Quality == quality)
                return;
            // The superseded pending stream is disposed without waiting, so only the newest target
            // stays in flight.
            if (slot.LivePending is not null)
                _ = slot.LivePending.DisposeAsync();
            slot.Cell.IsQualityTransitioning = true;
            slot.Cell.StatusLabel = $"Подготовка {QualityName(quality)}…";
            slot.LiveQualityFailure = null;
            slot.LivePending = CreateLiveSubscription(slot, quality, pending: true);
            // The watcher drops this pending stream if no frame arrives within 15 seconds. A first
            // frame promotes it in ApplySharedLiveFrame.
            _ = WatchLiveQualityHandoverAsync(slot, slot.LivePending);
            if (slot.LivePending.Bitmap is not null)
                ApplySharedLiveFrame(slot, slot.LivePending);
        }
        else
        {
            // The requested quality equals the active one, so any handover in progress is
            // abandoned.
            if (slot.LivePending is not null)
            {
                _ = slot.LivePending.DisposeAsync();
                slot.LivePending = null;
            }
            if (slot.LiveActive.Bitmap is not null)
                ApplySharedLiveFrame(slot, slot.LiveActive);
        }
    }

    private LiveStreamSubscription CreateLiveSubscription(
        PlaybackSlot slot,
        StreamQuality quality,
        bool pending)
    {
        // Every handler captures the slot and ignores events once the slot is no longer current.
        // Telemetry is taken only from the active subscription.
        var subscription = _monitorCoordinator.LiveStreams.Subscribe(
            slot.CameraId,
            quality,
            slot.Cell.Camera?.HasPtz == true);
        subscription.PresentationEnabled = slot.Cell.IsVisibleInWall;
        subscription.PresentationFramesPerSecond = ResolvePresentationFramesPerSecond(slot.Cell);
        ApplyPresentationSize(subscription, slot.Cell);
        subscription.FrameUpdated += current => ApplySharedLiveFrame(slot, current);
        subscription.TelemetryUpdated += current =>
        {
            if (!IsCurrentPlaybackSlot(slot)) return;
            if (ReferenceEquals(slot.LiveActive, current))
                ApplyTelemetry(slot.Cell, current.Telemetry);
        };
        subscription.StateUpdated += current =>
        {
            if (!IsCurrentPlaybackSlot(slot)) return;
            // State changes of a pending stream only keep the transition flag up and never mark
            // the cell disconnected.
            if (ReferenceEquals(slot.LivePending, current))
            {
                slot.Cell.IsQualityTransitioning = true;
                if (current.State == "reconnecting")
                    slot.Cell.StatusLabel = $"Подготовка {QualityName(quality)}…";
                return;
            }
            if (!ReferenceEquals(slot.LiveActive, current)) return;
            if (current.State == "live") MarkCellConnectionRestored(slot.Cell);
            else if (current.State is "error" or "reconnecting")
            {
                slot.Cell.IsPlaying = false;
                ScheduleCellConnectionLost(slot.Cell);
            }
            // States "error" and "reconnecting" show the no-connection label, "live" shows the
            // live label, and any other state shows the connecting label.
            slot.Cell.StatusLabel = current.State is "error" or "reconnecting"
                ? "Нет подключения"
                : current.State == "live" ? "Живое видео" : "Подключение…";
            _viewModel.ApplyCameraStreamState(slot.CameraId, current.State);
        };
        // The initial label depends on whether a frame is already displayed: connecting to the
        // media server if not, preparing the new quality if so.
        slot.Cell.StatusLabel = slot.Cell.Frame is null
            ? "Подключение к медиасерверу…"
            : $"Подготовка {QualityName(quality)}…";
        return subscription;
    }

    private async Task WatchLiveQualityHandoverAsync(
        PlaybackSlot slot,
        LiveStreamSubscription pending)
    {
        try
        {
            // A true result means a first frame arrived and the handover was already done by
            // ApplySharedLiveFrame.
            if (await pending.WaitForFirstFrameAsync(TimeSpan.FromSeconds(15), _lifetime!.Token))
                return;
            if (!IsCurrentPlaybackSlot(slot) || !ReferenceEquals(slot.LivePending, pending))
                return;

            // The previous rendition remains authoritative. Do not keep a forgotten pending stream
            // alive after the operator-facing timeout; that would both waste upstream capacity and
            // allow an obsolete handover to resume later.
            slot.LivePending = null;
            // LivePending was cleared first, so frames arriving during disposal match neither
            // pending nor active and are ignored.
            await pending.DisposeAsync();
            slot.Cell.IsQualityTransitioning = false;
            var active = slot.LiveActive;
            if (active is not null)
            {
                // Pins the cell's manual and requested quality to what is actually playing, so the
                // requested quality again matches the active stream.
                slot.Cell.ManualQualityOverride = active.Quality;
                slot.Cell.RequestedQuality = active.Quality;
            }
            var failure = $"Поток {QualityName(pending.Quality)} не ответил за 15 с. Сохранён текущий поток; можно повторить переключение.";
            slot.LiveQualityFailure = failure;
            slot.Cell.StatusLabel = failure;
            _viewModel.FooterStatus = $"Камера {slot.CameraId}: {failure}";
            ClientDiagnostics.Write(
                "live-quality-timeout",
                $"camera={slot.CameraId} requested={pending.Quality} active={slot.LiveActive?.Quality}");
        }
        catch (OperationCanceledException) when (_lifetime?.IsCancellationRequested == true) { }
    }

    /// <summary>
    /// The first frame of a pending subscription promotes it: the old active stream is disposed
    /// without waiting and audio is re-routed once. Frames from a subscription that is neither
    /// pending nor active are dropped.
    /// </summary>
    private void ApplySharedLiveFrame(PlaybackSlot slot, LiveStreamSubscription subscription)
    {
        if (!IsCurrentPlaybackSlot(slot) || subscription.Bitmap is null) return;
        if (ReferenceEquals(slot.LivePending, subscription))
        {
            var previous = slot.LiveActive;
            slot.LiveActive = subscription;
            slot.LivePending = null;
            slot.LiveQualityFailure = null;
            if (previous is not null)
                _ = previous.DisposeAsync();
            // Visibility, channel learning, and the selected thumbnail can be evaluated on
            // different frame dispatches. Always re-run the central route whenever a pending
            // quality finishes its handover, rather than relying on whichever individual event
            // happened to arrive last. Otherwise background monitors can remain muted while their
            // replacement tile displays audio\u2033 in the status bar.
            UpdateAudioRouting();
        }
        else if (!ReferenceEquals(slot.LiveActive, subscription)) return;

        slot.Cell.Frame = subscription.Bitmap;
        slot.Cell.Quality = subscription.Quality;
        slot.Cell.IsPlaying = true;
        slot.Cell.IsPreviewFrame = false;
        MarkCellConnectionRestored(slot.Cell);
        _viewModel.ApplyCameraStreamState(slot.CameraId, "live");
        // The flag and label follow whether a handover is still pending. A timeout message stays
        // shown until a later handover clears LiveQualityFailure.
        slot.Cell.IsQualityTransitioning = slot.LivePending is not null;
        slot.Cell.StatusLabel = slot.LivePending is not null
            ? $"Подготовка {QualityName(slot.LivePending.Quality)}…"
            : slot.LiveQualityFailure ?? "Живое видео";
        // Do not rerun audio routing for every video frame. On one monitor, 25 FPS recreates the
        // audio decoder/PCM output tens of times per second, producing the exaggerated airport
        // announcements the field reported. Live video and audio have independent source clocks:
        // presentation sync only schedules frame pacing and must never tear down/restart the PCM
        // route underneath the heard audio. Control transitions already invoke UpdateAudioRouting
        // from their own PresentationVisible/AudioSource/AudioEnabled/selection events.
    }
}
