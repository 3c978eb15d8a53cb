namespace SelraRo.Contracts;

/// <summary>
/// Versioned framing for the worker -> controller archive export stream.
///
/// A response is one sequence of zip parts. Each part starts with a
/// little-endian integer length followed by that many bytes of a complete
/// zip archive. Negative lengths are control records; zero ends the current
/// response, while -1 ends the whole stream with no further record.
/// </summary>
public static class ArchiveExportProtocol
{
    public const int Version = 1;
    public const string ContentType = "application/vnd.selraro.archive-parts";
    public const string Format = "parts-v1";

    public const int ProgressFrame = -2;
    public const int EndPartFrame = 0;
    public const int EndExportFrame = -1;
}
