/*
 * Records hold the JSON metadata for one group of frames: its source time bounds and, for each
 * video frame, its byte range in the payload and its clock readings.
 */
namespace SelraRo.Contracts;

public sealed record RecorderArchiveGopMetadata(
    Guid Generation,
    DateTimeOffset SourceStartUtcSecond,
    DateTimeOffset SourceEndUtcSecond,
    IReadOnlyList<RecorderArchiveVideoFrameMetadata> Frames,
    int SourceTimestampUncertaintyMilliseconds = 1000)
{
    /// <summary>
    /// Never serialized, so a reader always sees false, and WriteGopAsync rejects true.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool NativePlaybackPrefix { get; init; }

    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public int PresentationFramesPerSecond { get; init; }
}

public sealed record RecorderArchiveGop(RecorderArchiveGopMetadata Metadata, byte[] Payload);

public sealed record RecorderArchiveVideoFrameMetadata(
    uint FrameNumber,
    bool IsKeyFrame,
    DateTimeOffset SourceUtcSecond,
    DateTimeOffset SourceLocalSecond,
    ushort Clock16,
    int Offset,
    int Length,
    long SourceOffsetMilliseconds = 0);
