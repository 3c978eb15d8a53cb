/*
 * Streams groups of recorder frames as a fixed header followed by records. Each record is an
 * 8-byte prefix of little-endian metadata and payload lengths, then the JSON metadata, then the
 * payload. Writers call WriteHeaderAsync once and WriteGopAsync per group; readers call
 * ReadHeaderAsync, then ReadGopAsync until it returns null. Both paths run Validate and
 * ValidateMetadata, which tie every DHAV video record to its metadata entry. The clock helpers
 * then let MapFrameUtc date each frame to below one second.
 */
using System.Buffers.Binary;
using System.Linq;
using System.Text.Json;

namespace SelraRo.Contracts;

public static class RecorderArchiveGopProtocol
{
    public const string ContentType = "application/vnd.selraro.recorder-gops";
    public const int MaximumPayloadBytes = 16 * 1024 * 1024;
    public const int MaximumMetadataBytes = 256 * 1024;
    public const int MaximumVideoFrames = 4096;

    private static readonly byte[] Header = { (byte)'F', (byte)'V', (byte)'M', (byte)'S', (byte)'G', (byte)'O', (byte)'P', 0, 1, 0, 0, 0 };
    /// <summary>
    /// Web defaults give camelCase names; case-insensitive matching is switched back off, so
    /// incoming property names must match exactly.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        MaxDepth = 16,
        PropertyNameCaseInsensitive = false,
    };

    public static async ValueTask WriteHeaderAsync(Stream destination, CancellationToken cancellationToken = default)
        => await destination.WriteAsync(Header, cancellationToken).ConfigureAwait(false);

    public static async ValueTask ReadHeaderAsync(Stream source, CancellationToken cancellationToken = default)
    {
        var actual = new byte[Header.Length];
        await source.ReadExactlyAsync(actual, cancellationToken).ConfigureAwait(false);
        if (!actual.AsSpan().SequenceEqual(Header)) throw new InvalidDataException("Unsupported recorder GOP protocol header.");
    }

    public static async ValueTask WriteGopAsync(Stream destination, RecorderArchiveGop gop, CancellationToken cancellationToken = default)
    {
        // NativePlaybackPrefix is never serialized, so it could not survive this framing.
        if (gop.Metadata.NativePlaybackPrefix) throw new InvalidDataException("Native prefixes require session framing.");
        Validate(gop);
        var metadata = JsonSerializer.SerializeToUtf8Bytes(gop.Metadata, JsonOptions);
        if (metadata.Length is > MaximumMetadataBytes or 0) throw new InvalidDataException("GOP metadata exceeds the protocol limit.");
        // Prefix layout: metadata length in bytes 0–3, payload length in bytes 4–7, both
        // little-endian.
        var prefix = new byte[8];
        BinaryPrimitives.WriteUInt32LittleEndian(prefix, (uint)metadata.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(prefix.AsSpan(4), (uint)gop.Payload.Length);
        await destination.WriteAsync(prefix, cancellationToken).ConfigureAwait(false);
        await destination.WriteAsync(metadata, cancellationToken).ConfigureAwait(false);
        await destination.WriteAsync(gop.Payload, cancellationToken).ConfigureAwait(false);
    }

    public static async ValueTask<RecorderArchiveGop?> ReadGopAsync(Stream source, CancellationToken cancellationToken = default)
    {
        var prefix = new byte[8];
        // A one-byte read separates a clean end of stream, returned as null, from a truncated
        // prefix, which ReadExactlyAsync then rejects.
        if (await source.ReadAsync(prefix.AsMemory(0, 1), cancellationToken).ConfigureAwait(false) == 0) return null;
        await source.ReadExactlyAsync(prefix.AsMemory(1), cancellationToken).ConfigureAwait(false);
        var metadataLength = BinaryPrimitives.ReadUInt32LittleEndian(prefix);
        var payloadLength = BinaryPrimitives.ReadUInt32LittleEndian(prefix.AsSpan(4));
        // Lengths are bounded before any buffer is allocated, so a corrupt prefix cannot request
        // more than the protocol limits.
        if (metadataLength is 0 or > MaximumMetadataBytes || payloadLength is 0 or > MaximumPayloadBytes)
            throw new InvalidDataException("Invalid recorder GOP frame lengths.");
        var metadataBytes = new byte[metadataLength];
        await source.ReadExactlyAsync(metadataBytes, cancellationToken).ConfigureAwait(false);
        RecorderArchiveGopMetadata metadata;
        try { metadata = JsonSerializer.Deserialize<RecorderArchiveGopMetadata>(metadataBytes, JsonOptions) ?? throw new InvalidDataException("Missing GOP metadata."); }
        catch (JsonException exception) { throw new InvalidDataException("Invalid GOP metadata JSON.", exception); }
        // Metadata is checked against the declared payload length before the payload is read, so a
        // mismatch fails early.
        ValidateMetadata(metadata, (int)payloadLength);
        var payload = new byte[payloadLength];
        await source.ReadExactlyAsync(payload, cancellationToken).ConfigureAwait(false);
        var gop = new RecorderArchiveGop(metadata, payload);
        Validate(gop);
        return gop;
    }

    public static void Validate(RecorderArchiveGop gop)
    {
        ArgumentNullException.ThrowIfNull(gop);
        if (gop.Payload is null) throw new InvalidDataException("Missing GOP payload.");
        ValidateMetadata(gop.Metadata, gop.Payload.Length);
        if (JsonSerializer.SerializeToUtf8Bytes(gop.Metadata, JsonOptions).Length > MaximumMetadataBytes)
            throw new InvalidDataException("GOP metadata exceeds the protocol limit.");
        var offset = 0;
        var frameIndex = 0;
        while (offset < gop.Payload.Length)
        {
            var remaining = gop.Payload.AsSpan(offset);
            // A record needs at least 24 bytes: the marker, the type at byte 4, frame number at 8,
            // length at 12, packed local second at 16 and Clock16 at 20.
            if (remaining.Length < 24 || !remaining[..4].SequenceEqual("DHAV"u8)) throw new InvalidDataException("Invalid DHAV GOP record header.");
            var frameType = remaining[4];
            var length = BinaryPrimitives.ReadUInt32LittleEndian(remaining[12..]);
            // Only a type 0xf1 record of exactly 24 bytes skips the 32-byte minimum and the
            // footer; both minimums keep offset advancing, so the loop always ends.
            var isShortRecord = frameType == 0xf1 && length == 24;
            if (frameType is not (0xf0 or 0xf1 or 0xfc or 0xfd) || length > remaining.Length || !isShortRecord && length < 32)
                throw new InvalidDataException("Invalid DHAV GOP record length/type.");
            // Every other record ends with the lowercase dhav marker followed by its own length
            // repeated.
            if (!isShortRecord && (!remaining.Slice((int)length - 8, 4).SequenceEqual("dhav"u8) || BinaryPrimitives.ReadUInt32LittleEndian(remaining.Slice((int)length - 4, 4)) != length))
                throw new InvalidDataException("Invalid DHAV GOP record footer.");
            // Types 0xfc and 0xfd are video records, taken from Frames in order, with 0xfd being
            // the key frame; other accepted types are skipped.
            if (frameType is 0xfc or 0xfd)
            {
                if (frameIndex >= gop.Metadata.Frames.Count) throw new InvalidDataException("Unindexed DHAV video frame.");
                var frame = gop.Metadata.Frames[frameIndex++];
                // Each entry must repeat its record's position, length, key flag, frame number,
                // Clock16 and packed local second.
                if (frame.Offset != offset || frame.Length != (int)length || frame.IsKeyFrame != frameType is 0xfd ||
                    frame.FrameNumber != BinaryPrimitives.ReadUInt32LittleEndian(remaining[8..]) || frame.Clock16 != BinaryPrimitives.ReadUInt16LittleEndian(remaining[20..]) ||
                    PackLocalSecond(frame.SourceLocalSecond) != BinaryPrimitives.ReadUInt32LittleEndian(remaining[16..]))
                    throw new InvalidDataException("DHAV video frame metadata does not match its payload.");
            }
            offset += (int)length;
        }
        // Catches metadata that lists more frames than the payload holds.
        if (frameIndex != gop.Metadata.Frames.Count) throw new InvalidDataException("Missing DHAV video frames.");
    }

    public static void ValidateMetadata(RecorderArchiveGopMetadata metadata, int payloadLength)
    {
        // PresentationFramesPerSecond must stay zero, which also keeps it out of the written JSON.
        if (metadata is null || metadata.Generation == Guid.Empty || payloadLength <= 0 || payloadLength > MaximumPayloadBytes ||
            metadata.Frames is null || metadata.Frames.Count is <= 0 or > MaximumVideoFrames ||
            metadata.SourceTimestampUncertaintyMilliseconds != 1000 ||
            metadata.PresentationFramesPerSecond != 0)
            throw new InvalidDataException("Invalid recorder GOP metadata.");
        if (metadata.Frames.Any(frame => frame is null) ||
            !IsValidSourceSecond(metadata.SourceStartUtcSecond, TimeSpan.Zero) ||
            !IsValidSourceSecond(metadata.SourceEndUtcSecond, TimeSpan.Zero) ||
            metadata.SourceStartUtcSecond != metadata.Frames[0].SourceUtcSecond ||
            metadata.SourceEndUtcSecond != metadata.Frames[^1].SourceUtcSecond)
            throw new InvalidDataException("GOP source bounds do not match its frames.");
        var offset = 0;
        for (var index = 0; index < metadata.Frames.Count; index++)
        {
            var frame = metadata.Frames[index];
            // Only the first frame is a key frame, and it starts at byte 0. Ranges ascend without
            // overlap, and the end test avoids overflowing Offset + Length. Frame numbers rise by
            // one, UTC seconds never fall, and SourceLocalSecond must be the same instant as
            // SourceUtcSecond, shown at +05:00.
            if (frame is null || frame.IsKeyFrame != (index == 0) || frame.Offset < offset || index == 0 && frame.Offset != 0 ||
                frame.Length < 32 || frame.Offset > payloadLength - frame.Length || !IsValidSourceSecond(frame.SourceUtcSecond, TimeSpan.Zero) ||
                !IsValidSourceSecond(frame.SourceLocalSecond, TimeSpan.FromHours(5)) || frame.SourceLocalSecond != frame.SourceUtcSecond ||
                index > 0 && frame.FrameNumber != metadata.Frames[index - 1].FrameNumber + 1 || index > 0 && frame.SourceUtcSecond < metadata.Frames[index - 1].SourceUtcSecond)
                throw new InvalidDataException("Invalid recorder GOP video frame metadata.");
            // SourceOffsetMilliseconds must equal the value recomputed from both clocks and must
            // never fall.
            var sourceOffset = GetSourceOffsetMilliseconds(metadata.Frames[0], frame);
            if (frame.SourceOffsetMilliseconds != sourceOffset || index > 0 && sourceOffset < metadata.Frames[index - 1].SourceOffsetMilliseconds)
                throw new InvalidDataException("Inconsistent recorder video clock.");
            offset = frame.Offset + frame.Length;
        }
        // Called only for its exception, which is thrown when no anchor fits every frame.
        GetAnchorTicks(metadata.Frames);
    }

    public static long GetSourceOffsetMilliseconds(RecorderArchiveVideoFrameMetadata first, RecorderArchiveVideoFrameMetadata frame)
    {
        // calendar is a whole-second difference, so it can be off by up to about 1000 ms; clock is
        // the 16-bit difference, ambiguous by multiples of 65536.
        var calendar = (frame.SourceUtcSecond.UtcTicks - first.SourceUtcSecond.UtcTicks) / TimeSpan.TicksPerMillisecond;
        var clock = (long)frame.Clock16 - first.Clock16;
        // Chooses the wrap count that brings clock nearest to calendar. Example: Clock16 going
        // from 65000 to 500 with calendar 1000 gives clock -64500; 65500 / 65536 rounds to 1 lap,
        // so the result is 1036 ms.
        var laps = (long)Math.Round((calendar - clock) / 65536.0, MidpointRounding.AwayFromZero);
        var result = checked(clock + (laps * 65536));
        if (result < 0) throw new InvalidDataException("Recorder video clock moved backwards.");
        return result;
    }

    public static DateTimeOffset MapFrameUtc(RecorderArchiveGopMetadata metadata, RecorderArchiveVideoFrameMetadata frame)
    {
        // Membership uses record value equality, so an equal copy of a listed frame also passes.
        if (metadata?.Frames is not { Count: > 0 } || !metadata.Frames.Contains(frame)) throw new InvalidDataException("Frame does not belong to this GOP.");
        var anchorTicks = GetAnchorTicks(metadata.Frames);
        var offsetTicks = checked(GetSourceOffsetMilliseconds(metadata.Frames[0], frame) * TimeSpan.TicksPerMillisecond);
        return new DateTimeOffset(checked(anchorTicks + offsetTicks), TimeSpan.Zero);
    }

    private static long GetAnchorTicks(IReadOnlyList<RecorderArchiveVideoFrameMetadata> frames)
    {
        // Each frame bounds the first frame's true instant to [UTC second − offset, UTC second + 1
        // s − offset); the loop intersects these windows.
        var lowerBound = long.MinValue;
        var upperBound = long.MaxValue;
        foreach (var frame in frames)
        {
            var ticks = checked(GetSourceOffsetMilliseconds(frames[0], frame) * TimeSpan.TicksPerMillisecond);
            lowerBound = Math.Max(lowerBound, frame.SourceUtcSecond.UtcTicks - ticks);
            upperBound = Math.Min(upperBound, frame.SourceUtcSecond.UtcTicks + TimeSpan.TicksPerSecond - ticks);
        }
        if (upperBound <= lowerBound) throw new InvalidDataException("Recorder calendar and clock have no consistent phase.");
        // Example: a first frame at 10:00:00 with offset 0 gives [0.0 s, 1.0 s); a frame at
        // 10:00:01 with offset 400 ms gives [0.6 s, 1.6 s); the midpoint, 10:00:00.8, is returned.
        return lowerBound + ((upperBound - lowerBound) / 2);
    }

    private static bool IsValidSourceSecond(DateTimeOffset value, TimeSpan offset)
        => value.Offset == offset && value.Ticks % TimeSpan.TicksPerSecond == 0 && value.ToOffset(TimeSpan.FromHours(5)).Year is >= 2000 and <= 2063;

    private static uint PackLocalSecond(DateTimeOffset value)
        => (uint)((value.Year - 2000) << 26 | value.Month << 22 | value.Day << 17 | value.Hour << 12 | value.Minute << 6 | value.Second);
}
