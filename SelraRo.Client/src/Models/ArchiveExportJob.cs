/*
 * Holds the state of one archive export job for a camera and time range, and exposes display
 * labels that recompute on read. Setters store values through Set and raise change notices for
 * every derived label, so computed properties must be raised by hand wherever their inputs change.
 * The per-file list is built by PrepareFiles, then updated by ApplyDetails and InterruptFiles.
 * Each of those ends in RefreshDetails, which re-raises the aggregate progress and summary labels.
 * Server details are fully checked before any of them are applied.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using SelraRo.Contracts;

namespace SelraRo.Client.Models
{
    /// <summary>
    /// Observable model of a single export, bound to the UI; most string properties are computed
    /// and carry no backing field.
    /// </summary>
    public sealed class ArchiveExportJob : ObservableObject
    {
        private DateTimeOffset _startUtc;
        private DateTimeOffset _endUtc;
        private ArchiveExportStatus _status;
        private double _progress;
        private double _bytesPerSecond;
        private long _downloadedBytes;
        private string _outputPath;
        private string _error;
        private int _retryCount;
        private int _retryDelaySeconds;
        private bool _isConverting;
        private bool _isConverted;
        private double _conversionProgress;
        private string _convertedPath;
        private string _conversionError;
        private bool _detailsExpanded;
        private bool _singleStream;

        public ObservableCollection<ArchiveExportFile> Files { get; } = new ObservableCollection<ArchiveExportFile>();

        public int DownloadLimit { get; private set; } = 1;
        public string DetailsNotice { get; private set; } = "Ожидание перечня файлов от сервера";
        /// <summary>
        /// Drops a crop region that is not valid, so HasCropRegion is true only for a valid region,
        /// and stores both bounds in UTC.
        /// </summary>
        public ArchiveExportJob(CameraDescriptor camera, string archiveSource, DateTimeOffset startUtc, DateTimeOffset endUtc, ArchiveCropRegion cropRegion = null)
        {
            Id = Guid.NewGuid();
            Camera = camera;
            // A null, empty or blank source falls back to "server_archive", which is the value
            // IsServerArchive tests against.
            ArchiveSource = string.IsNullOrWhiteSpace(archiveSource) ? "server_archive" : archiveSource;
            _startUtc = startUtc.ToUniversalTime();
            _endUtc = endUtc.ToUniversalTime();
            CropRegion = cropRegion != null && cropRegion.IsValid ? cropRegion : null;
        }

        public Guid Id { get; }
        public CameraDescriptor Camera { get; }
        public int CameraId => Camera.Id;
        public long DeviceId => Camera.DeviceId;
        public string CameraName => Camera.Name;
        public string ArchiveSource { get; }
        public ArchiveCropRegion CropRegion { get; set; }
        public bool HasCropRegion => CropRegion != null;
        public bool IsServerArchive => ArchiveSource.Equals("server_archive", StringComparison.OrdinalIgnoreCase);
        public string ArchiveSourceLabel => IsServerArchive ? "Сервер" : "Устройство";
        public DateTimeOffset StartUtc
        {
            get => _startUtc;
            // Dependent time labels are raised only when Set reports an actual change, and the
            // value is normalised to UTC first.
            set { if (Set(ref _startUtc, value.ToUniversalTime())) RaiseTimeProperties(); }
        }
        public DateTimeOffset EndUtc
        {
            get => _endUtc;
            set { if (Set(ref _endUtc, value.ToUniversalTime())) RaiseTimeProperties(); }
        }
        /// <summary>
        /// A reversed or empty range yields zero rather than a negative span.
        /// </summary>
        public TimeSpan Duration => EndUtc > StartUtc ? EndUtc - StartUtc : TimeSpan.Zero;
        /// <summary>
        /// Uses a fixed five-hour offset, not the machine's local time zone.
        /// </summary>
        public string StartLabel => StartUtc.ToOffset(TimeSpan.FromHours(5)).ToString("dd.MM.yyyy  HH:mm:ss");
        /// <summary>
        /// Hours are shown only from one hour up: 90 minutes gives 01:30:00, and 5 minutes gives
        /// 05:00.
        /// </summary>
        public string DurationLabel => Duration.TotalHours >= 1 ? $"{(long)Duration.TotalHours:00}:{Duration.Minutes:00}:{Duration.Seconds:00}" : Duration.ToString(@"mm\:ss");

        public ArchiveExportStatus Status
        {
            get => _status;
            set
            {
                if (!Set(ref _status, value)) return;
                // These properties are computed from Status and have no setters, so they only
                // refresh in bindings when they are raised here.
                Raise(nameof(StatusLabel)); Raise(nameof(IsEditable)); Raise(nameof(IsCompleted)); Raise(nameof(IsActive)); Raise(nameof(CanRemove));
                Raise(nameof(ShowConvertButton)); Raise(nameof(CanConvert));
            }
        }
        /// <summary>
        /// Also depends on RetryCount, RetryDelaySeconds and ConversionProgress, whose setters
        /// raise StatusLabel as well.
        /// </summary>
        public string StatusLabel => Status switch
        {
            ArchiveExportStatus.Pending => "В очереди",
            ArchiveExportStatus.Preparing => RetryCount > 0 ? "Продолжение" : "Подготовка",
            ArchiveExportStatus.Downloading => RetryCount > 0 ? $"Экспорт · повтор {RetryCount}" : "Экспорт",
            ArchiveExportStatus.Retrying => RetryDelaySeconds > 0 ? $"Повтор {RetryCount} · через {RetryDelaySeconds} с" : $"Повтор {RetryCount}",
            ArchiveExportStatus.Converting => $"Конвертация {ConversionProgress:0}%",
            ArchiveExportStatus.Completed => "Готово",
            ArchiveExportStatus.Failed => "Ошибка",
            _ => string.Empty
        };
        public bool IsEditable => Status is ArchiveExportStatus.Pending or ArchiveExportStatus.Failed;
        public bool IsCompleted => Status == ArchiveExportStatus.Completed;
        public bool IsActive => Status is ArchiveExportStatus.Preparing or ArchiveExportStatus.Downloading or ArchiveExportStatus.Retrying or ArchiveExportStatus.Converting;
        /// <summary>
        /// Removal is refused only while converting or after completion; failed and pending jobs
        /// can be removed.
        /// </summary>
        public bool CanRemove => Status is not ArchiveExportStatus.Completed and not ArchiveExportStatus.Converting;

        public double Progress
        {
            get => _progress;
            // Out-of-range values are clamped, so 120 is stored as 100 and -5 as 0.
            set => Set(ref _progress, Math.Clamp(value, 0, 100));
        }
        public double BytesPerSecond
        {
            get => _bytesPerSecond;
            set { if (Set(ref _bytesPerSecond, value)) Raise(nameof(SpeedLabel)); }
        }
        /// <summary>
        /// Below 1 MiB/s the rate is shown in KB without decimals, otherwise in MB with one
        /// decimal: 512000 gives 500 КБ/с, and 3145728 gives 3.0 МБ/с.
        /// </summary>
        public string SpeedLabel => BytesPerSecond <= 0 ? "—" : BytesPerSecond < 1024 * 1024 ? $"{BytesPerSecond / 1024:0} КБ/с" : $"{BytesPerSecond / 1024 / 1024:0.0} МБ/с";
        public long DownloadedBytes { get => _downloadedBytes; set => Set(ref _downloadedBytes, value); }
        public string OutputPath { get => _outputPath; set { if (Set(ref _outputPath, value)) Raise(nameof(CanConvert)); } }
        public string Error { get => _error; set => Set(ref _error, value); }
        /// <summary>
        /// Negative counts are stored as zero.
        /// </summary>
        public int RetryCount { get => _retryCount; set { if (Set(ref _retryCount, Math.Max(0, value))) Raise(nameof(StatusLabel)); } }
        public int RetryDelaySeconds { get => _retryDelaySeconds; set { if (Set(ref _retryDelaySeconds, Math.Max(0, value))) Raise(nameof(StatusLabel)); } }
        public bool IsConverting { get => _isConverting; set { if (Set(ref _isConverting, value)) { Raise(nameof(CanConvert)); Raise(nameof(ConversionButtonLabel)); } } }
        public bool IsConverted { get => _isConverted; set { if (Set(ref _isConverted, value)) { Raise(nameof(CanConvert)); Raise(nameof(ConversionButtonLabel)); } } }
        public double ConversionProgress { get => _conversionProgress; set { if (Set(ref _conversionProgress, Math.Clamp(value, 0, 100))) { Raise(nameof(ConversionButtonLabel)); Raise(nameof(StatusLabel)); } } }
        public string ConvertedPath { get => _convertedPath; set => Set(ref _convertedPath, value); }
        public string ConversionError { get => _conversionError; set { if (Set(ref _conversionError, value)) Raise(nameof(ConversionButtonLabel)); } }
        public bool ShowConvertButton => IsCompleted || IsConverting;
        /// <summary>
        /// Conversion is offered only once, for a completed job with an output path, and not while
        /// a conversion is running.
        /// </summary>
        public bool CanConvert => IsCompleted && !IsConverting && !IsConverted && !string.IsNullOrWhiteSpace(OutputPath);
        /// <summary>
        /// Precedence is: running conversion, then finished MP4, then retry after an error, then
        /// the initial prompt.
        /// </summary>
        public string ConversionButtonLabel => IsConverting ? $"КОНВЕРТАЦИЯ {ConversionProgress:0}%" : IsConverted ? "MP4 ГОТОВ" : string.IsNullOrWhiteSpace(ConversionError) ? "КОНВЕРТИРОВАТЬ" : "ПОВТОРИТЬ";
        private void RaiseTimeProperties() { Raise(nameof(StartLabel)); Raise(nameof(Duration)); Raise(nameof(DurationLabel)); }

        public bool DetailsExpanded
        {
            get => _detailsExpanded;
            set { if (Set(ref _detailsExpanded, value)) Raise(nameof(DetailsActionLabel)); }
        }

        public string DetailsActionLabel => DetailsExpanded ? "Скрыть файлы" : "Показать файлы";
        public bool DetailedTelemetry { get; private set; }
        public bool ShowSourceTransfer => !IsServerArchive;
        public string LimitDetail { get; private set; }
        public int? DownloadCeiling { get; private set; }
        /// <summary>
        /// Counted on every read, so it changes on screen only when RefreshDetails raises it.
        /// </summary>
        public string DetailsCountLabel => $"{Files.Count(x => x.Stage == ArchiveExportFileStage.Completed)} / {Files.Count}";
        public string DetailsTitle => "Файлы · " + DetailsCountLabel;
        public double? SourceProgress
        {
            get
            {
                // Returns null when there are no files, or when any file has no known positive
                // size, so the UI shows a dash rather than a wrong percentage.
                if (Files.Count == 0) return null;
                if (Files.All(x => x.Stage == ArchiveExportFileStage.Completed)) return 100;
                double total = 0, received = 0;
                foreach (var f in Files)
                {
                    // Files in these stages have finished the source side, so they count as fully
                    // received.
                    bool awaiting = f.Stage is ArchiveExportFileStage.WaitingSource or ArchiveExportFileStage.SourceLimited or ArchiveExportFileStage.Completed;
                    // A completed file is measured by its received bytes. Other files use the
                    // source total when it is known, and otherwise the descriptor's estimate.
                    long amount = f.Stage == ArchiveExportFileStage.Completed ? f.ReceivedBytes : f.SourceTotal > 0 ? f.SourceTotal : f.Descriptor.EstimatedBytes;
                    if (amount <= 0) return null;
                    total += amount;
                    // Example: a completed file of 100 bytes plus a downloading file with
                    // SourceTotal 300 and SourceBytes 150 gives 250 / 400 = 62.5%.
                    received += awaiting ? amount : Math.Clamp(f.SourceBytes, 0L, amount);
                }
                bool allReceived = Files.All(x => x.Stage is ArchiveExportFileStage.WaitingSource or ArchiveExportFileStage.SourceLimited or ArchiveExportFileStage.Completed);
                // Progress is capped at 99.5 until every file has passed the source stage, so 100%
                // appears only when the recorder side is finished.
                return total <= 0 ? null : Math.Min(allReceived ? 100 : 99.5, received * 100 / total);
            }
        }
        /// <summary>
        /// True when an unfinished file is being measured by the descriptor estimate instead of a
        /// reported total.
        /// </summary>
        public bool SourceProgressEstimated => Files.Any(x => x.Stage != ArchiveExportFileStage.Completed && x.SourceTotal <= 0);
        public string SourcePercentLabel
        {
            get
            {
                if (SourceProgress is not { } percent)
                    return "—";
                // The value is floored, so 99.5 shows as 99%. The "≈" mark appears only for
                // estimated values below 100.
                return (SourceProgressEstimated && percent < 100 ? "≈ " : "") + $"{Math.Floor(percent):0}%";
            }
        }
        /// <summary>
        /// Completed files count their received bytes, and others count bytes read from the source.
        /// The speed part is omitted when the total source speed is zero.
        /// </summary>
        public string SourceSummary => "С регистратора: " + SourcePercentLabel + " · " + ArchiveExportFile.Size(Files.Sum(x => x.Stage == ArchiveExportFileStage.Completed ? x.ReceivedBytes : x.SourceBytes)) + (Files.Sum(x => x.SourceSpeed) > 0 ? " · " + ArchiveExportFile.Rate(Files.Sum(x => x.SourceSpeed)) : "");
        public string ReceiveSummary => "На ПК: " + ArchiveExportFile.Size(Files.Sum(x => x.ReceivedBytes)) + " · " + ArchiveExportFile.Rate(Files.Sum(x => x.ReceiveSpeed));
        /// <summary>
        /// Single-stream mode takes precedence over detailed telemetry when choosing the text.
        /// </summary>
        public string ParallelismLabel => _singleStream ? "Режим передачи: единый поток" : DetailedTelemetry ? $"Скачиваются: {Files.Count(x => x.Stage == ArchiveExportFileStage.Downloading)} · лимит {DownloadLimit}" : "Параллельность сервером не передана";

        /// <summary>
        /// ApplyDetails treats each file's Index as its position in Files, so parts are expected in
        /// index order starting from zero.
        /// </summary>
        public void PrepareFiles(IReadOnlyList<ArchiveExportPartDescriptor> parts, bool detailed, DateTimeOffset now, bool singleStream = false)
        {
            _singleStream = singleStream;
            DetailedTelemetry = detailed;
            DetailsNotice = singleStream || IsServerArchive || detailed ? string.Empty : "Старый сервер: виден только текущий файл; фоновые скачивания не передаются.";
            // ToDictionary throws if Files holds two entries with the same Index.
            var previous = Files.ToDictionary(x => x.Index);
            // The existing file objects are kept only when the count matches and every part has an
            // entry with the same name and time bounds. Otherwise the list is rebuilt from
            // scratch.
            bool same = Files.Count == parts.Count && parts.All(x => previous.TryGetValue(x.Index, out var file) && file.Descriptor.FileName == x.FileName && file.Descriptor.StartUtc == x.StartUtc && file.Descriptor.EndUtc == x.EndUtc);
            if (!same) Files.Clear();
            foreach (var part in parts)
            {
                var file = same ? previous[part.Index] : new ArchiveExportFile(part);
                file.Prepare(part, detailed, now, ShowSourceTransfer);
                if (!same) Files.Add(file);
            }
            RefreshDetails(now);
        }

        public long ApplyDetails(ArchiveExportDetails details, DateTimeOffset now)
        {
            // The whole batch is checked before any state changes, so invalid input throws and
            // leaves the job untouched. Bad input includes an out-of-range index, a duplicate
            // index, a negative size, an attempt outside 1–1000, an over-long text or an undefined
            // stage.
            if (details.Files == null || details.DownloadLimit is < 1 or > 5 || details.Files.Count > 128 || (details.LimitDetail?.Length > 512) ||
                details.Files.Any(x => x == null || x.Index < 0 || x.Index >= Files.Count || x.DownloadedBytes < 0 || x.TotalBytes < 0 || x.Attempt is < 1 or > 1000 || x.Detail?.Length > 512 || !Enum.IsDefined(x.Stage)) ||
                details.Files.Select(x => x.Index).Distinct().Count() != details.Files.Count)
                throw new InvalidDataException("Сервер передал некорректные сведения о файлах экспорта.");
            DownloadLimit = details.DownloadLimit;
            LimitDetail = details.LimitDetail;
            if (details.LimitReduced)
                DownloadCeiling = Math.Min(DownloadCeiling ?? 5, details.DownloadLimit);
            // Must run before ObserveSource updates SourceBytes. It sums the growth reported for
            // unfinished files whose attempt is not older: SourceBytes 1000 reported as 1500 adds
            // 500.
            long reset = details.Files.Where(x => Files[x.Index].Stage != ArchiveExportFileStage.Completed && x.Attempt >= Files[x.Index].Attempt).Sum(x => Math.Max(0L, x.DownloadedBytes - Files[x.Index].SourceBytes));
            foreach (var info in details.Files)
                Files[info.Index].ObserveSource(info, now);
            RefreshDetails(now);
            return reset;
        }

        public void InterruptFiles(bool retrying, string detail, DateTimeOffset now)
        {
            // Applies the same interruption to every file, whether or not that file was active.
            foreach (var file in Files) file.Interrupt(retrying, detail, now);
            RefreshDetails(now);
        }

        public void RefreshDetails(DateTimeOffset now)
        {
            // Only files that are moving or still show a speed are refreshed. All aggregate labels
            // are then raised, since they are computed on read.
            foreach (var file in Files.Where(x => x.IsMoving || x.SourceSpeed > 0 || x.ReceiveSpeed > 0)) file.Refresh(now);
            Raise(nameof(DetailsTitle)); Raise(nameof(DetailsCountLabel)); Raise(nameof(SourceSummary)); Raise(nameof(ReceiveSummary)); Raise(nameof(SourceProgress)); Raise(nameof(SourcePercentLabel)); Raise(nameof(SourceProgressEstimated)); Raise(nameof(DetailsNotice)); Raise(nameof(ParallelismLabel)); Raise(nameof(LimitDetail));
        }
    }
}
