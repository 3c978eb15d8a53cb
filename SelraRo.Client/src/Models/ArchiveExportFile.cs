/*
 * Tracks one exported archive file through two byte streams, the recorder-to-server download
 * reported in server status updates and the server-to-PC transfer saved locally, and turns them
 * into Russian stage labels, sizes, speeds and percentages. Prepare resets a row for a descriptor,
 * ObserveSource applies server status, Receive and Complete apply local bytes, and Interrupt marks
 * a retry or failure. Every mutator ends in Refresh, which can also be called on its own so speeds
 * and the stall counter age without new events. Once a row is Received, source, receive and
 * interrupt calls are ignored until Prepare runs again.
 */
using SelraRo.Contracts;

namespace SelraRo.Client.Models;

/// <summary>
/// Client-observed evidence for a single transactional file: the registrar's
/// own resumable bytes and <c>/files</c> body bytes. Fast completion without
/// such evidence must remain explicitly unknown instead of being shown as 0.
/// </summary>
public sealed class ArchiveExportFile : ObservableObject
{
    /// <summary>
    /// Turns a cumulative byte counter into bytes per second, measured over windows of at least 0.4
    /// s and forced to zero after 2 s without growth.
    /// </summary>
    private sealed class TransferRate
    {
        /// <summary>
        /// _sample and _sampleTime mark the start of the current window, _last is the latest value,
        /// and _lastChange is when the value last grew.
        /// </summary>
        private long _sample;
        private long _last;
        private DateTimeOffset _sampleTime;
        private DateTimeOffset _lastChange;

        public double Speed { get; private set; }

        public void Reset(DateTimeOffset now)
        {
            _last = _sample = 0L;
            _sampleTime = _lastChange = now;
            Speed = 0;
        }

        public void Observe(long value, DateTimeOffset now)
        {
            // A counter that goes backwards starts a new measurement, so a negative delta never
            // becomes a speed.
            if (_sampleTime == default || value < _last)
                Reset(now);
            if (value > _last)
                _lastChange = now;
            _last = value;
            double seconds = (now - _sampleTime).TotalSeconds;
            // Example: the window starts at 0 bytes and 4 MiB arrives 0.5 s later, giving 8 MiB/s,
            // and the window restarts at 4 MiB; readings closer together than 0.4 s keep the
            // previous speed.
            if (seconds >= 0.4)
            {
                Speed = Math.Max(0L, value - _sample) / seconds;
                _sample = value;
                _sampleTime = now;
            }
            Expire(now);
        }

        public void Expire(DateTimeOffset now)
        {
            if ((now - _lastChange).TotalSeconds >= 2d)
                Speed = 0;
        }
    }

    private readonly TransferRate _source = new();
    private readonly TransferRate _receive = new();
    /// <summary>
    /// _now is the time of the last Refresh and _lastChange is when bytes or stage last moved;
    /// StageLabel compares the two to report a stall.
    /// </summary>
    private DateTimeOffset _now;
    private DateTimeOffset _lastChange;

    public bool ShowSourceTransfer { get; private set; } = true;

    public int Attempt { get; private set; } = 1;

    public ArchiveExportFile(ArchiveExportPartDescriptor descriptor) => Descriptor = descriptor;

    public ArchiveExportPartDescriptor Descriptor { get; private set; }

    public int Index => Descriptor.Index;

    public string FileName => Descriptor.FileName;

    public string Title => $"{Index + 1}. {FileName}";

    public string Interval
    {
        get
        {
            // Both ends are shown at a fixed +5 hour offset, and the date is written once when
            // both fall on the same day.
            var start = Descriptor.StartUtc.ToOffset(TimeSpan.FromHours(5d));
            var end = Descriptor.EndUtc.ToOffset(TimeSpan.FromHours(5d));
            return start.Date == end.Date
                ? $"{start:dd.MM} · {start:HH:mm:ss} — {end:HH:mm:ss}"
                : $"{start:dd.MM HH:mm:ss} — {end:dd.MM HH:mm:ss}";
        }
    }

    public ArchiveExportFileStage Stage { get; private set; }

    /// <summary>Client-verified bytes transferred from the recorder.</summary>
    public long SourceBytes { get; private set; }

    /// <summary>Bytes saved into the user's selected temporary folder.</summary>
    public long ReceivedBytes { get; private set; }

    /// <summary>Verified recorder total, or zero when only an estimate exists.</summary>
    public long SourceTotal { get; private set; }

    /// <summary>True only after the current controller produced byte observation for this file.</summary>
    public bool SourceKnown { get; private set; }

    public string Detail { get; private set; }

    public bool IsMoving => Stage is ArchiveExportFileStage.SourceDownload or ArchiveExportFileStage.Receiving or ArchiveExportFileStage.Retrying;
    public double SourceSpeed => _source.Speed;
    public double ReceiveSpeed => _receive.Speed;

    /// <summary>
    /// Example: the second attempt, stalled for 7 s while receiving, reads "Передача на ПК ·
    /// попытка 2 · без новых данных 7 с"; the stall suffix needs a moving stage and at least 5 s
    /// since the last change.
    /// </summary>
    public string StageLabel =>
        (Stage switch
        {
            ArchiveExportFileStage.Queued => "В очереди",
            ArchiveExportFileStage.SourceDownload => "Скачивание с регистратора",
            ArchiveExportFileStage.SourceReady => "На сервере · ждёт передачи",
            ArchiveExportFileStage.Receiving => "Передача на ПК",
            ArchiveExportFileStage.Received => "Сохранён на ПК",
            ArchiveExportFileStage.Retrying => "Повтор загрузки",
            ArchiveExportFileStage.Failed => "Ошибка",
            _ => "Стадия не передана сервером"
        })
        + (Attempt > 1 ? $" · попытка {Attempt}" : "")
        + (IsMoving && _lastChange != default && (_now - _lastChange).TotalSeconds >= 5
            ? $" · без новых данных {(_now - _lastChange).TotalSeconds:0} с"
            : "");

    /// <summary>
    /// Without a verified total, the descriptor's estimate is shown with "≈".
    /// </summary>
    public string SourceLabel => !SourceKnown
        ? "Рег: нет данных о скачивании"
        : $"Рег: {Size(SourceBytes)} / {(SourceTotal > 0 ? Size(SourceTotal) : "≈ " + Size(Descriptor.EstimatedBytes))} · {Rate(SourceSpeed)}";

    /// <summary>
    /// After Complete the received byte count is also the total.
    /// </summary>
    public string ReceiveLabel =>
        $"ПК: {Size(ReceivedBytes)} / {(Stage == ArchiveExportFileStage.Received ? Size(ReceivedBytes) : "≈ " + Size(SourceTotal > 0 ? SourceTotal : Descriptor.EstimatedBytes))} · {Rate(ReceiveSpeed)}";

    // Раздельная statistic-строка для side-by-side таблицы колонок «Регистратор» / «ПК»:
    // склейкой ReceiveLabel / SourceLabel получаем дублирование префиксов «Рег: »/«ПК: »
    // в header-fallback. Эта строка показывает только число + speed без префикса.
    public string SourceStatistics =>
        !SourceKnown ? "—" :
        Statistics(SourceBytes, ProgressTotal, SourceTotal <= 0, SourceSpeed);

    public string ReceiveStatistics =>
        Statistics(ReceivedBytes, Stage == ArchiveExportFileStage.Received ? ReceivedBytes : ProgressTotal,
            Stage != ArchiveExportFileStage.Received && SourceTotal <= 0, ReceiveSpeed);

    /// <summary>
    /// Uses the verified total, else the estimate; when both are zero the percentages show "—".
    /// </summary>
    private long ProgressTotal => SourceTotal > 0 ? SourceTotal : Descriptor.EstimatedBytes;

    // The verified source transfer is the leading signal; receive progress
    // follows separately.
    public double SourceProgress => Stage == ArchiveExportFileStage.Received
        ? 100
        : SourceKnown
            ? Stage == ArchiveExportFileStage.SourceReady ? 100 :
              ProgressTotal > 0 ? Math.Min(Stage == ArchiveExportFileStage.SourceDownload ? 99.5 : 100, SourceBytes * 100.0 / ProgressTotal) : 0
            : 0;

    /// <summary>
    /// Capped at 99.5 so that only Complete reaches 100. For example, 3.80 GB received against a
    /// 3.72 GB estimate shows 99.5, which displays as "99%".
    /// </summary>
    public double Progress => Stage == ArchiveExportFileStage.Received ? 100 :
        ProgressTotal > 0 ? Math.Min(99.5, ReceivedBytes * 100.0 / ProgressTotal) : 0;

    public string SourcePercentLabel => Stage == ArchiveExportFileStage.Received
        ? "100%"
        : SourceKnown
            ? Stage == ArchiveExportFileStage.SourceReady
                ? "100%"
                : ProgressTotal > 0 ? $"{Math.Floor(SourceProgress):0}%" : "—"
            : "—";

    public string ReceivePercentLabel => Stage == ArchiveExportFileStage.Received
        ? "100%"
        : ProgressTotal > 0 ? $"{Math.Floor(Progress):0}%" : "—";

    /// <summary>
    /// Reuses the row for a new descriptor. A non-detailed row starts as Unknown, whose label is
    /// the fallback text.
    /// </summary>
    public void Prepare(ArchiveExportPartDescriptor descriptor, bool detailed, DateTimeOffset now, bool showSourceTransfer = true)
    {
        Descriptor = descriptor;
        ShowSourceTransfer = showSourceTransfer;
        Stage = detailed ? ArchiveExportFileStage.Queued : ArchiveExportFileStage.Unknown;
        SourceKnown = false;
        SourceBytes = 0;
        SourceTotal = 0;
        ReceivedBytes = 0;
        Detail = null;
        Attempt = 1;
        _source.Reset(now);
        _receive.Reset(now);
        _lastChange = now;
        Refresh(now);
    }

    public void ObserveSource(ArchiveExportFileStatus status, DateTimeOffset now)
    {
        // A local byte can advance while the UI has not yet projected Received;
        // it must never turn a completed retained file back into Retrying.
        if (Stage == ArchiveExportFileStage.Received)
            return;
        // A higher attempt restarts the source count from zero, and a lower attempt is a stale
        // report that is dropped.
        if (status.Attempt > Attempt)
        {
            _source.Reset(now);
            SourceBytes = 0;
        }
        if (status.Attempt < Attempt)
            return;
        Attempt = status.Attempt;
        // The source transfer is complete when the recorder is merely waiting
        // for client pickup. Reserve Received for bytes actually saved locally.
        var stage = status.Stage == ArchiveExportFileStage.Received ? ArchiveExportFileStage.Receiving : status.Stage;
        // The stall clock restarts on new bytes or a stage change.
        if (status.DownloadedBytes > SourceBytes || Stage != stage)
            _lastChange = now;
        SourceBytes = status.DownloadedBytes;
        SourceTotal = status.TotalBytes;
        Stage = stage;
        // Any stage past Queued or Unknown counts as real byte evidence for the recorder columns.
        SourceKnown = status.Stage is not ArchiveExportFileStage.Queued and not ArchiveExportFileStage.Unknown;
        Detail = status.Detail;
        _source.Observe(SourceBytes, now);
        Refresh(now);
    }

    public void Receive(long bytes, DateTimeOffset now)
    {
        if (Stage == ArchiveExportFileStage.Received)
            return;
        if (bytes > ReceivedBytes)
            _lastChange = now;
        // Max keeps the count from moving back when a smaller report arrives late.
        ReceivedBytes = Math.Max(ReceivedBytes, bytes);
        Stage = ArchiveExportFileStage.Receiving;
        _receive.Observe(ReceivedBytes, now);
        Refresh(now);
    }

    /// <summary>
    /// The given byte count replaces any partial value, and both rates reset so the speeds show
    /// "—".
    /// </summary>
    public void Complete(long bytes, DateTimeOffset now)
    {
        ReceivedBytes = bytes;
        Stage = ArchiveExportFileStage.Received;
        Detail = null;
        _receive.Reset(now);
        _source.Reset(now);
        Refresh(now);
    }

    public void Interrupt(bool retrying, string detail, DateTimeOffset now)
    {
        if (Stage == ArchiveExportFileStage.Received)
            return;
        // Only active or SourceReady rows change stage; Queued, Unknown and Failed rows keep their
        // stage and only take the new detail.
        if (IsMoving || Stage == ArchiveExportFileStage.SourceReady)
            Stage = retrying ? ArchiveExportFileStage.Retrying : ArchiveExportFileStage.Failed;
        Detail = detail;
        _source.Reset(now);
        _receive.Reset(now);
        Refresh(now);
    }

    /// <summary>Ages rates and the row stall clock without waiting for an SSE heartbeat.</summary>
    public void Refresh(DateTimeOffset now)
    {
        _now = now;
        _source.Expire(now);
        _receive.Expire(now);
        // Every displayed value is computed, so each one is re-raised after any change.
        Raise(nameof(Stage));
        Raise(nameof(StageLabel));
        Raise(nameof(SourceLabel));
        Raise(nameof(ReceiveLabel));
        Raise(nameof(SourceBytes));
        Raise(nameof(ReceivedBytes));
        Raise(nameof(SourceSpeed));
        Raise(nameof(ReceiveSpeed));
        Raise(nameof(Progress));
        Raise(nameof(SourceProgress));
        Raise(nameof(SourcePercentLabel));
        Raise(nameof(ReceivePercentLabel));
        Raise(nameof(SourceStatistics));
        Raise(nameof(ReceiveStatistics));
        Raise(nameof(Detail));
        Raise(nameof(Title));
        Raise(nameof(Interval));
        Raise(nameof(ShowSourceTransfer));
    }

    /// <summary>
    /// Uses binary units. For example, 1536 bytes gives "2 КБ" and 5242880 gives "5.0 МБ".
    /// </summary>
    public static string Size(long bytes)
    {
        const long MB = 1024L * 1024L;
        const long GB = MB * 1024L;
        return bytes switch
        {
            < 1024 => $"{bytes} Б",
            < MB => $"{bytes / 1024.0:0} КБ",
            < GB => $"{bytes / (double)MB:0.0} МБ",
            _ => $"{bytes / (double)GB:0.00} ГБ"
        };
    }

    /// <summary>
    /// The fractional part of the byte count is dropped, and zero or a negative value gives "—".
    /// </summary>
    public static string Rate(double bytes) =>
        bytes <= 0 ? "—" : Size((long)bytes) + "/с";

    // Progressive disclosure: the caption's constant unit already carries the
    // total's magnitude, so "1.79 / ≈ 3.72 ГБ", not both full strings.
    private static string Statistics(long bytes, long total, bool estimated, double speed)
    {
        string amount = Size(bytes), limit = total > 0 ? Size(total) : "—";
        // The first unit that both strings end with is stripped from the amount; "900 МБ" against
        // "1.20 ГБ" keeps both units.
        foreach (string unit in new[] { " ГБ", " МБ", " КБ", " Б" })
            // A number can contain the literal unit text ("1.0" + "Б" = "1.0Б");
            // only a unit gap of equal suffixes is redundant.
            if (amount.EndsWith(unit, StringComparison.Ordinal) && limit.EndsWith(unit, StringComparison.Ordinal))
            {
                amount = amount[..^unit.Length];
                break;
            }
        // "≈" is added only for a positive estimated total, and the speed only while it is
        // positive.
        return amount + " / " + (estimated && total > 0 ? "≈ " : "") + limit +
            (speed > 0 ? " · " + Rate(speed) : "");
    }
}
