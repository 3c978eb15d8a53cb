/*
 * The server's report on the files of one archive export: how many files it fetches from the
 * source at once (and whether that limit was lowered) and, per file of the manifest (by Index),
 * its stage, the bytes fetched so far of its total, and which attempt that is.
 */
namespace SelraRo.Contracts;

public sealed record ArchiveExportDetails(
    int DownloadLimit, string? LimitDetail, bool LimitReduced, IReadOnlyList<ArchiveExportFileStatus> Files);

public sealed record ArchiveExportFileStatus(
    int Index, ArchiveExportFileStage Stage, long DownloadedBytes, long TotalBytes, int Attempt, string? Detail);

/// <summary>Unknown is the stage of a file the server says nothing about.</summary>
public enum ArchiveExportFileStage
{
    Unknown,
    Queued,
    WaitingSource,
    SourceLimited,
    SourceDownload,
    SourceReady,
    Downloading,
    Receiving,
    Received,
    Retrying,
    Completed,
    Failed
}
