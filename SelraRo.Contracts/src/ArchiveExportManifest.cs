namespace SelraRo.Contracts;

/// <summary>
/// Describes an exported archive laid out as a set of parts.
/// </summary>
public sealed record ArchiveExportManifest(int Version, IReadOnlyList<ArchiveExportPartDescriptor> Parts);

public sealed record ArchiveExportPartDescriptor(
    int Index, string FileName, string Extension, long EstimatedBytes, DateTimeOffset StartUtc, DateTimeOffset EndUtc);
