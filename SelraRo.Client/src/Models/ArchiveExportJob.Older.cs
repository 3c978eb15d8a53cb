/*
 * Holds the state of one archive export for a camera and time range, and exposes display labels
 * that are computed on every read. Each setter stores through Set and, only when Set reports a
 * change, raises notices for the computed properties that read that value, since those have no
 * setters of their own. Status drives editability, activity, removal and whether conversion is
 * offered. The conversion fields drive the button text and CanConvert. Both time bounds are kept
 * in UTC, both at construction and in the setters.
 */
using SelraRo.Contracts;

namespace SelraRo.Client.Models;

public sealed class ArchiveExportJob : ObservableObject
{
    private DateTimeOffset _startUtc;
    private DateTimeOffset _endUtc;
    private ArchiveExportStatus _status;
    private double _progress;
    private double _bytesPerSecond;
    private long _downloadedBytes;
    private string? _outputPath;
    private string? _error;
    private int _retryCount;
    private int _retryDelaySeconds;
    private bool _isConverting;
    private bool _isConverted;
    private double _conversionProgress;
    private string? _convertedPath;
    private string? _conversionError;

    public ArchiveExportJob(
        CameraDescriptor camera,
        string archiveSource,
        DateTimeOffset startUtc,
        DateTimeOffset endUtc,
        ArchiveCropRegion? cropRegion = null)
    {
        Id = Guid.NewGuid();
        Camera = camera;
        // A null, empty or blank source becomes "server_archive", the exact value IsServerArchive
        // compares against, ignoring case.
        ArchiveSource = string.IsNullOrWhiteSpace(archiveSource) ? "server_archive" : archiveSource;
        _startUtc = startUtc.ToUniversalTime();
        _endUtc = endUtc.ToUniversalTime();
        // A missing or invalid crop region is stored as null, so HasCropRegion is true only for a
        // valid region.
        CropRegion = cropRegion is { IsValid: true } ? cropRegion : null;
    }

    public Guid Id { get; }

    public CameraDescriptor Camera { get; }

    public int CameraId => Camera.Id;

    public long DeviceId => Camera.DeviceId;

    public string CameraName => Camera.Name;

    public string ArchiveSource { get; }

    public ArchiveCropRegion? CropRegion { get; set; }

    public bool HasCropRegion => CropRegion is not null;

    public bool IsServerArchive => ArchiveSource.Equals("server_archive", StringComparison.OrdinalIgnoreCase);

    public string ArchiveSourceLabel => IsServerArchive ? "Сервер" : "Устройство";

    public DateTimeOffset StartUtc
    {
        get => _startUtc;
        set
        {
            if (Set(ref _startUtc, value.ToUniversalTime()))
            {
                RaiseTimeProperties();
            }
        }
    }

    public DateTimeOffset EndUtc
    {
        get => _endUtc;
        set
        {
            if (Set(ref _endUtc, value.ToUniversalTime()))
            {
                RaiseTimeProperties();
            }
        }
    }

    /// <summary>
    /// An empty or reversed range gives zero rather than a negative span.
    /// </summary>
    public TimeSpan Duration => EndUtc > StartUtc ? EndUtc - StartUtc : TimeSpan.Zero;

    /// <summary>
    /// A fixed five-hour offset is used instead of the machine's time zone, and two spaces separate
    /// the date from the time.
    /// </summary>
    public string StartLabel => StartUtc.ToOffset(TimeSpan.FromHours(5)).ToString("dd.MM.yyyy  HH:mm:ss");

    /// <summary>
    /// Hours appear only from one hour up: 90 minutes gives TotalHours 1.5, shown as 01:30:00,
    /// while 5 minutes gives 05:00. Hours are not wrapped at a day, so 25 hours shows as 25:00:00.
    /// </summary>
    public string DurationLabel => Duration.TotalHours >= 1
        ? $"{(int)Duration.TotalHours:00}:{Duration:mm\\:ss}"
        : Duration.ToString("mm\\:ss");

    public ArchiveExportStatus Status
    {
        get => _status;
        set
        {
            // When the value is unchanged the method returns early, so none of the dependent
            // notices are raised.
            if (!Set(ref _status, value))
            {
                return;
            }

            Raise(nameof(StatusLabel));
            Raise(nameof(IsEditable));
            Raise(nameof(IsCompleted));
            Raise(nameof(IsActive));
            Raise(nameof(CanRemove));
            Raise(nameof(ShowConvertButton));
            Raise(nameof(CanConvert));
        }
    }

    /// <summary>
    /// The label also reads RetryCount, RetryDelaySeconds and ConversionProgress, which is why
    /// their setters raise StatusLabel too; for example, Retrying with count 2 and delay 10 reads
    /// "Повтор 2 · через 10 с".
    /// </summary>
    public string StatusLabel => Status switch
    {
        ArchiveExportStatus.Pending => "В очереди",
        ArchiveExportStatus.Preparing => "Подготовка",
        ArchiveExportStatus.Downloading => "Экспорт",
        ArchiveExportStatus.Retrying => RetryDelaySeconds > 0
            ? $"Повтор {RetryCount} · через {RetryDelaySeconds} с"
            : $"Повтор {RetryCount}",
        ArchiveExportStatus.Converting => $"Конвертация {ConversionProgress:0}%",
        ArchiveExportStatus.Completed => "Готово",
        ArchiveExportStatus.Failed => "Ошибка",
        _ => string.Empty,
    };

    public bool IsEditable => Status is ArchiveExportStatus.Pending or ArchiveExportStatus.Failed;

    public bool IsCompleted => Status == ArchiveExportStatus.Completed;

    public bool IsActive => Status is ArchiveExportStatus.Preparing or ArchiveExportStatus.Downloading or ArchiveExportStatus.Retrying or ArchiveExportStatus.Converting;

    /// <summary>
    /// Pending, Failed and the in-flight states other than Converting can all be removed.
    /// </summary>
    public bool CanRemove => Status is not ArchiveExportStatus.Completed and not ArchiveExportStatus.Converting;

    public double Progress
    {
        get => _progress;
        // Values are clamped before comparison, so 120 is stored as 100 and -5 as 0. Nothing else
        // depends on Progress, so no other notices follow.
        set => Set(ref _progress, Math.Clamp(value, 0, 100));
    }

    public double BytesPerSecond
    {
        get => _bytesPerSecond;
        set
        {
            if (Set(ref _bytesPerSecond, value))
            {
                Raise(nameof(SpeedLabel));
            }
        }
    }

    /// <summary>
    /// Below 1 MiB/s the rate is shown in KB with no decimals, and from 1 MiB/s in MB with one
    /// decimal: 512000 gives 500 КБ/с, and 3145728 gives 3.0 МБ/с.
    /// </summary>
    public string SpeedLabel => BytesPerSecond <= 0
        ? "—"
        : BytesPerSecond < 1024 * 1024
            ? $"{BytesPerSecond / 1024:0} КБ/с"
            : $"{BytesPerSecond / 1024 / 1024:0.0} МБ/с";

    public long DownloadedBytes
    {
        get => _downloadedBytes;
        set => Set(ref _downloadedBytes, value);
    }

    public string? OutputPath
    {
        get => _outputPath;
        set
        {
            if (Set(ref _outputPath, value))
            {
                Raise(nameof(CanConvert));
            }
        }
    }

    public string? Error
    {
        get => _error;
        set => Set(ref _error, value);
    }

    public int RetryCount
    {
        get => _retryCount;
        set
        {
            // A negative count is stored as zero, and the change check runs on that clamped value.
            if (Set(ref _retryCount, Math.Max(0, value)))
            {
                Raise(nameof(StatusLabel));
            }
        }
    }

    public int RetryDelaySeconds
    {
        get => _retryDelaySeconds;
        set
        {
            if (Set(ref _retryDelaySeconds, Math.Max(0, value)))
            {
                Raise(nameof(StatusLabel));
            }
        }
    }

    public bool IsConverting
    {
        get => _isConverting;
        set
        {
            if (!Set(ref _isConverting, value))
            {
                return;
            }

            Raise(nameof(CanConvert));
            Raise(nameof(ConversionButtonLabel));
        }
    }

    public bool IsConverted
    {
        get => _isConverted;
        set
        {
            if (!Set(ref _isConverted, value))
            {
                return;
            }

            Raise(nameof(CanConvert));
            Raise(nameof(ConversionButtonLabel));
        }
    }

    public double ConversionProgress
    {
        get => _conversionProgress;
        set
        {
            // Because the value is clamped first, setting 150 when 100 is already stored is not a
            // change and raises nothing.
            if (!Set(ref _conversionProgress, Math.Clamp(value, 0, 100)))
            {
                return;
            }

            Raise(nameof(ConversionButtonLabel));
            Raise(nameof(StatusLabel));
        }
    }

    public string? ConvertedPath
    {
        get => _convertedPath;
        set => Set(ref _convertedPath, value);
    }

    public string? ConversionError
    {
        get => _conversionError;
        set
        {
            if (!Set(ref _conversionError, value))
            {
                return;
            }

            Raise(nameof(ConversionButtonLabel));
        }
    }

    public bool ShowConvertButton => IsCompleted || IsConverting;

    /// <summary>
    /// Conversion is offered once, for a completed job with a non-blank output path, and not while
    /// a conversion is running.
    /// </summary>
    public bool CanConvert => IsCompleted && !IsConverting && !IsConverted && !string.IsNullOrWhiteSpace(OutputPath);

    /// <summary>
    /// Precedence is a running conversion, then a finished MP4, then a retry after an error, then
    /// the first prompt.
    /// </summary>
    public string ConversionButtonLabel => IsConverting
        ? $"КОНВЕРТАЦИЯ {ConversionProgress:0}%"
        : IsConverted
            ? "MP4 ГОТОВ"
            : string.IsNullOrWhiteSpace(ConversionError)
                ? "КОНВЕРТИРОВАТЬ"
                : "ПОВТОРИТЬ";

    /// <summary>
    /// Both bounds feed Duration, so a change to either one must refresh all three of these.
    /// </summary>
    private void RaiseTimeProperties()
    {
        Raise(nameof(StartLabel));
        Raise(nameof(Duration));
        Raise(nameof(DurationLabel));
    }
}
