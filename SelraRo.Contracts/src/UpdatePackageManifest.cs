/*
 * Immutable update manifest; value equality compares all eleven fields, including Signature,
 * PackageSha256 and PackageBytes.
 */
namespace SelraRo.Contracts;

public sealed record UpdatePackageManifest(
    int ManifestVersion,
    string Component,
    string Version,
    string Channel,
    string PackageSha256,
    long PackageBytes,
    int ProtocolVersion,
    int SchemaVersion,
    string PublisherNodeId,
    DateTimeOffset CreatedUtc,
    string Signature);
