/*
 * Immutable record describing one published client update package and where to download it.
 */
namespace SelraRo.Contracts;

public sealed record ClientUpdateDescriptor(
    string Version,
    string PackageSha256,
    long PackageBytes,
    string DownloadPath,
    DateTimeOffset PublishedUtc
);
