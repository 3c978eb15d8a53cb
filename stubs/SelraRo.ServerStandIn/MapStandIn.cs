/*
 * Stand-in for the SelraRo server's map schemes. At start it builds each scheme seeded in
 * standin.json into a package of the form the client's map page reads (a zip holding map.json and
 * the image it names, here a blank SVG placeholder covering the scheme's extent), and gives the
 * configuration's scheme descriptors that package's version, SHA-256 and size. The package is served
 * at GET /api/maps/{id}/package?version= (ServerConnection.EnsureMapPackageAsync).
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using SelraRo.Contracts;

namespace SelraRo.ServerStandIn;

/// <summary>A scheme as seeded: its descriptor's fields and the extent of its image in degrees.</summary>
public sealed record StandInMapSchemeSeed(long Id, string Name, bool IsRoot, int SortOrder,
    double West, double South, double East, double North, double DoorMinZoom = 18d);

public sealed record StandInMapSeed(IReadOnlyList<StandInMapSchemeSeed> Schemes,
    IReadOnlyList<MapPortalDescriptor> Portals, IReadOnlyList<MapLabelDescriptor> Labels);

public sealed class MapStandIn
{
    private const string Image = "map.svg";
    private readonly Dictionary<long, (string Version, byte[] Package)> _packages = [];

    public MapStandIn(StandInMapSeed seed)
    {
        var schemes = new List<MapSchemeDescriptor>();
        foreach (var scheme in seed.Schemes)
        {
            var package = Build(scheme);
            var sha256 = Convert.ToHexString(SHA256.HashData(package));
            // The version follows the content, so a changed seed reaches the clients' caches.
            var version = sha256[..12].ToLowerInvariant();
            _packages[scheme.Id] = (version, package);
            schemes.Add(new MapSchemeDescriptor(scheme.Id, scheme.Name, scheme.IsRoot, scheme.SortOrder, version,
                sha256, package.Length, scheme.DoorMinZoom));
        }
        Configuration = new MapConfigurationDescriptor(schemes, seed.Portals, seed.Labels);
    }

    public MapConfigurationDescriptor Configuration { get; }

    /// <summary>The scheme's package of that version; only the current version is kept.</summary>
    public byte[] Package(long id, string version) =>
        _packages.TryGetValue(id, out var package) && package.Version == version
            ? package.Package
            : throw new StandInError("map_not_found", $"Пакет схемы {id} версии «{version}» не найден.");

    /// <summary>map.json and the image, dated alike on every start, so a seed gives the same package each time.</summary>
    private static byte[] Build(StandInMapSchemeSeed scheme)
    {
        var manifest = JsonSerializer.SerializeToUtf8Bytes(new
        {
            image = Image, west = scheme.West, south = scheme.South, east = scheme.East, north = scheme.North
        });
        var image = """
            <svg xmlns="http://www.w3.org/2000/svg" viewBox="0 0 100 100" preserveAspectRatio="none">
              <rect width="100" height="100" fill="#2a3038" stroke="#5b6572" stroke-width="2" vector-effect="non-scaling-stroke"/>
              <path d="M0 50H100M50 0V100" stroke="#3a414b" stroke-width="1" vector-effect="non-scaling-stroke"/>
            </svg>
            """u8.ToArray();
        using var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var (name, content) in new[] { ("map.json", manifest), (Image, image) })
            {
                var entry = archive.CreateEntry(name, CompressionLevel.Optimal);
                entry.LastWriteTime = new DateTimeOffset(2025, 1, 1, 0, 0, 0, TimeSpan.Zero);
                using var stream = entry.Open();
                stream.Write(content);
            }
        return zip.ToArray();
    }
}
