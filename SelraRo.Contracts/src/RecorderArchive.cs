/*
 * Reads and writes a stream of length-prefixed recorded video chunks and checks each one strictly
 * against its own bytes and its recorder timing. A writer sends the fixed preamble once, then each
 * chunk as an 8-byte length prefix, a JSON envelope and the raw payload; a reader calls
 * ReadHeaderAsync first and then ReadGopAsync until it returns null. Validate walks the payload
 * records and matches every video record to its metadata entry, then checks that the 16-bit
 * recorder clock agrees with the per-frame calendar seconds. MapFrameUtc uses the same
 * clock-and-calendar window to turn a frame into a single UTC instant.
 */
using System.Buffers.Binary;
using System.Text.Json;

namespace SelraRo.Contracts;

/// <summary>
/// Thrown only by TimingFailure, and only after the payload records were checked, so callers can
/// tell timing they cannot map apart from malformed data; ReasonCode is one of the fixed codes
/// passed in ValidateSourceTiming.
/// </summary>
public sealed class RecorderArchiveUnsupportedTimingException(string reasonCode)
    : NotSupportedException("The structurally validated recorder source timing is unsupported.")
{
    public string ReasonCode { get; } = reasonCode;
}

/// <summary>
/// Private length-prefixed recorder GOP archive/internal stream protocol v2.
/// </summary>
public static class RecorderArchiveGopProtocolV2
{
    public const string ContentType = "application/vnd.selraro.recorder-gops-v2";
    public const int AbsoluteUncertaintyRadiusMilliseconds = 1000;
    public const int CalendarReferenceOffsetMilliseconds = 500;
    /// <summary>
    /// The recorder-clock offset of any frame from the first frame may be at most this many
    /// milliseconds (two minutes).
    /// </summary>
    public const int MaximumSourceSpanMilliseconds = 120_000;
    private const string TimingModel = "relative-clock16";
    public const int MaximumPayloadBytes = 16 * 1024 * 1024;
    public const int MaximumMetadataBytes = 256 * 1024;
    public const int MaximumVideoFrames = 4096;

    /// <summary>
    /// Fixed preamble, compared byte for byte by ReadHeaderAsync; any difference is rejected.
    /// </summary>
    private static readonly byte[] Header = "FVMSGOP\0\u0002\0\0\0"u8.ToArray();
    /// <summary>
    /// Web defaults give camelCase property names; case-sensitive matching means a reader rejects
    /// differently cased names instead of binding them.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        MaxDepth = 16,
        PropertyNameCaseInsensitive = false
    };

    /// <summary>
    /// JSON body of every chunk; the three timing constants travel with the metadata so a reader
    /// can refuse chunks built under a different timing model.
    /// </summary>
    private sealed record Envelope(
        string TimingModel,
        int AbsoluteUncertaintyRadiusMilliseconds,
        int CalendarReferenceOffsetMilliseconds,
        RecorderArchiveGopMetadata Gop);

    private static Envelope Wrap(RecorderArchiveGopMetadata metadata) => new(
        TimingModel,
        AbsoluteUncertaintyRadiusMilliseconds,
        CalendarReferenceOffsetMilliseconds,
        metadata);

    public static async ValueTask WriteHeaderAsync(Stream destination, CancellationToken cancellationToken = default)
        => await destination.WriteAsync(Header, cancellationToken).ConfigureAwait(false);

    public static async ValueTask ReadHeaderAsync(Stream source, CancellationToken cancellationToken = default)
    {
        var received = new byte[Header.Length];
        // Throws EndOfStreamException if the stream ends before the whole preamble arrives.
        await source.ReadExactlyAsync(received, cancellationToken).ConfigureAwait(false);
        if (!((ReadOnlySpan<byte>)received).SequenceEqual(Header))
            throw new InvalidDataException("Unsupported recorder GOP protocol header.");
    }

    public static async ValueTask WriteGopAsync(
        Stream destination,
        RecorderArchiveGop gop,
        CancellationToken cancellationToken = default)
    {
        // Chunks flagged with a native playback prefix are refused here before any byte is
        // written, so a failed write leaves the stream unchanged.
        if (gop.Metadata.NativePlaybackPrefix)
            throw new InvalidDataException("Native prefixes require session framing.");
        Validate(gop);

        var json = JsonSerializer.SerializeToUtf8Bytes(Wrap(gop.Metadata), JsonOptions);
        // Metadata longer than the reader's limit would make ReadGopAsync reject the chunk, so it
        // is refused on the writing side too.
        if (json.Length is 0 or > MaximumMetadataBytes)
            throw new InvalidDataException("GOP metadata exceeds the protocol limit.");

        var frame = new byte[8];
        BinaryPrimitives.WriteUInt32LittleEndian(frame, (uint)json.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(4), (uint)gop.Payload.Length);
        await destination.WriteAsync(frame, cancellationToken).ConfigureAwait(false);
        await destination.WriteAsync(json, cancellationToken).ConfigureAwait(false);
        await destination.WriteAsync(gop.Payload, cancellationToken).ConfigureAwait(false);
    }

    public static async ValueTask<RecorderArchiveGop?> ReadGopAsync(
        Stream source,
        CancellationToken cancellationToken = default)
    {
        var prefix = new byte[8];
        // Reading one byte first tells a clean end of stream (null) apart from a truncated prefix,
        // which ReadExactlyAsync turns into an exception.
        if (await source.ReadAsync(prefix.AsMemory(0, 1), cancellationToken).ConfigureAwait(false) == 0)
            return null;
        await source.ReadExactlyAsync(prefix.AsMemory(1), cancellationToken).ConfigureAwait(false);

        var metadataLength = BinaryPrimitives.ReadUInt32LittleEndian(prefix);
        var payloadLength = BinaryPrimitives.ReadUInt32LittleEndian(prefix.AsSpan(4));
        // Both lengths are checked before any buffer is allocated, so a corrupt prefix cannot
        // cause an allocation larger than 256 KiB plus 16 MiB.
        if (metadataLength == 0
            || metadataLength > MaximumMetadataBytes
            || payloadLength == 0
            || payloadLength > MaximumPayloadBytes)
        {
            throw new InvalidDataException("Invalid recorder GOP frame lengths.");
        }

        var json = new byte[checked((int)metadataLength)];
        await source.ReadExactlyAsync(json, cancellationToken).ConfigureAwait(false);
        RecorderArchiveGopMetadata metadata;
        try
        {
            var envelope = JsonSerializer.Deserialize<Envelope>(json, JsonOptions)
                ?? throw new InvalidDataException("Missing V2 GOP metadata.");
            // The envelope's timing constants must match this side's values exactly; a chunk
            // written under any other model is refused rather than mapped.
            if (envelope.TimingModel != TimingModel
                || envelope.AbsoluteUncertaintyRadiusMilliseconds != AbsoluteUncertaintyRadiusMilliseconds
                || envelope.CalendarReferenceOffsetMilliseconds != CalendarReferenceOffsetMilliseconds)
            {
                throw new InvalidDataException("Unsupported V2 source time model.");
            }
            metadata = envelope.Gop ?? throw new InvalidDataException("Missing V2 GOP metadata.");
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("Invalid GOP metadata JSON.", exception);
        }
        // Shape is checked before the payload is read, so bad metadata is rejected without pulling
        // up to 16 MiB from the stream.
        ValidateMetadataShape(metadata, checked((int)payloadLength));

        var payload = new byte[checked((int)payloadLength)];
        await source.ReadExactlyAsync(payload, cancellationToken).ConfigureAwait(false);
        var gop = new RecorderArchiveGop(metadata, payload);
        // Full validation then runs again on the assembled chunk, this time including the payload
        // records and the timing checks.
        Validate(gop);
        return gop;
    }

    public static void Validate(RecorderArchiveGop gop)
    {
        ArgumentNullException.ThrowIfNull(gop);
        if (gop.Payload is null) throw new InvalidDataException("Missing GOP payload.");
        ValidateMetadataShape(gop.Metadata, gop.Payload.Length);
        if (JsonSerializer.SerializeToUtf8Bytes(Wrap(gop.Metadata), JsonOptions).Length > MaximumMetadataBytes)
            throw new InvalidDataException("GOP metadata exceeds the protocol limit.");

        var recordCount = 0;
        var offset = 0;
        // Each record must advance offset by at least 24 bytes (the short 0xF1 form) or at least
        // 32 bytes, so the walk always ends, and it must land exactly on the payload end.
        while (offset < gop.Payload.Length)
        {
            var span = gop.Payload.AsSpan(offset);
            if (span.Length < 24 || !span[..4].SequenceEqual("DHAV"u8))
                throw new InvalidDataException("Invalid DHAV GOP record header.");
            var type = span[4];
            var length = BinaryPrimitives.ReadUInt32LittleEndian(span[12..]);
            // Only type 0xF1 with length 24 takes the short form without a trailer; every other
            // record needs at least 32 bytes and a trailer.
            var isShortRecord = type == 0xF1 && length == 24;
            if (type is not ((>= 0xFC and <= 0xFD) or (>= 0xF0 and <= 0xF1))
                || length > span.Length || !isShortRecord && length < 32)
            {
                throw new InvalidDataException("Invalid DHAV GOP record length/type.");
            }
            var total = checked((int)length);
            // The last 8 bytes of a long record must be the lowercase tag followed by the record
            // length again; for example, a 100-byte record ends with the tag at 92 and the value
            // 100 at 96.
            if (!isShortRecord && (!span.Slice(total - 8, 4).SequenceEqual("dhav"u8)
                || BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(total - 4, 4)) != length))
            {
                throw new InvalidDataException("Invalid DHAV GOP record footer.");
            }

            // Only types 0xFC and 0xFD are video records, matched in order to Frames; 0xF0 and
            // 0xF1 records are walked and skipped. The header must agree with the metadata entry:
            // frame number at byte 8, packed local second at 16, Clock16 at 20, with 0xFD marking
            // the key frame.
            if (type is 0xFC or 0xFD)
            {
                if (recordCount >= gop.Metadata.Frames.Count)
                    throw new InvalidDataException("Unindexed DHAV video frame.");
                var frame = gop.Metadata.Frames[recordCount++];
                if (frame.Offset != offset
                    || frame.Length != total
                    || frame.IsKeyFrame != (type == 0xFD)
                    || frame.FrameNumber != BinaryPrimitives.ReadUInt32LittleEndian(span[8..])
                    || frame.Clock16 != BinaryPrimitives.ReadUInt16LittleEndian(span[20..])
                    || PackLocalSecond(frame.SourceLocalSecond) != BinaryPrimitives.ReadUInt32LittleEndian(span[16..]))
                {
                    throw new InvalidDataException("DHAV video frame metadata does not match its payload.");
                }
            }
            offset += total;
        }
        // Equal counts plus the in-order matching mean every metadata frame points at a real video
        // record.
        if (recordCount != gop.Metadata.Frames.Count)
            throw new InvalidDataException("Missing DHAV video frames.");
        ValidateOffsetsMatchMetadata(gop.Metadata);
        ValidateSourceTiming(gop.Metadata, payloadStructureVerified: true);
    }

    /// <summary>
    /// Checks metadata whose payload is not at hand; with payloadStructureVerified false, timing
    /// failures surface as InvalidDataException instead of the reason-coded exception.
    /// </summary>
    public static void ValidateMetadata(RecorderArchiveGopMetadata metadata, int payloadLength)
    {
        ValidateMetadataShape(metadata, payloadLength);
        ValidateOffsetsMatchMetadata(metadata);
        ValidateSourceTiming(metadata, payloadStructureVerified: false);
    }

    private static void ValidateMetadataShape(RecorderArchiveGopMetadata metadata, int payloadLength)
    {
        // A chunk must hold 1 to 4096 frames, carry the protocol's 1000 ms uncertainty and leave
        // PresentationFramesPerSecond at 0.
        if (metadata is null
            || metadata.Generation == Guid.Empty
            || payloadLength is <= 0 or > MaximumPayloadBytes
            || metadata.Frames is null || metadata.Frames.Count is <= 0 or > MaximumVideoFrames
            || metadata.SourceTimestampUncertaintyMilliseconds != AbsoluteUncertaintyRadiusMilliseconds
            || metadata.PresentationFramesPerSecond != 0)
        {
            throw new InvalidDataException("Invalid recorder GOP metadata.");
        }

        // Start and end must be whole UTC seconds equal to the first and last frame's seconds.
        if (metadata.Frames.Any(frame => frame is null)
            || !IsValidSourceSecond(metadata.SourceStartUtcSecond, TimeSpan.Zero)
            || !IsValidSourceSecond(metadata.SourceEndUtcSecond, TimeSpan.Zero)
            || metadata.SourceStartUtcSecond != metadata.Frames[0].SourceUtcSecond
            || metadata.SourceEndUtcSecond != metadata.Frames[^1].SourceUtcSecond)
        {
            throw new InvalidDataException("GOP source bounds do not match its frames.");
        }

        var nextOffset = 0;
        for (var index = 0; index < metadata.Frames.Count; index++)
        {
            var frame = metadata.Frames[index];
            // Frames must not overlap and must ascend, with only the first being a key frame at
            // offset 0 and frame numbers consecutive. The payload bound is written as Offset >
            // payloadLength - Length so the addition cannot overflow. SourceLocalSecond is the
            // same instant as SourceUtcSecond, held at a +5 h offset.
            if (frame is null
                || frame.IsKeyFrame != (index == 0)
                || frame.Offset < nextOffset
                || index == 0 && frame.Offset != 0
                || frame.Length < 32
                || frame.Offset > payloadLength - frame.Length
                || !IsValidSourceSecond(frame.SourceUtcSecond, TimeSpan.Zero)
                || !IsValidSourceSecond(frame.SourceLocalSecond, TimeSpan.FromHours(5))
                || frame.SourceLocalSecond != frame.SourceUtcSecond
                || index > 0 && frame.FrameNumber != metadata.Frames[index - 1].FrameNumber + 1)
            {
                throw new InvalidDataException("Invalid recorder GOP video frame metadata.");
            }
            nextOffset = frame.Offset + frame.Length;
        }
    }

    private static void ValidateOffsetsMatchMetadata(RecorderArchiveGopMetadata metadata)
    {
        // Each stored SourceOffsetMilliseconds must equal the value rebuilt from Clock16 and the
        // calendar seconds, so stored offsets cannot disagree with the clock.
        foreach (var frame in metadata.Frames)
            if (frame.SourceOffsetMilliseconds != ComputeSourceOffsetMilliseconds(metadata.Frames[0], frame))
                throw new InvalidDataException("Inconsistent recorder video clock.");
    }

    private static void ValidateSourceTiming(RecorderArchiveGopMetadata metadata, bool payloadStructureVerified)
    {
        var lowerTicks = long.MinValue;
        var upperTicks = long.MaxValue;
        var previousOffset = -1L;
        foreach (var frame in metadata.Frames)
        {
            var offset = frame.SourceOffsetMilliseconds;
            var calendarOffset = (frame.SourceUtcSecond.UtcTicks - metadata.Frames[0].SourceUtcSecond.UtcTicks) / TimeSpan.TicksPerMillisecond;
            // Offsets must lie within 0 to 120000 ms and stay within 2000 ms of the whole-second
            // calendar difference.
            if (offset is < 0 or > MaximumSourceSpanMilliseconds || Math.Abs(offset - calendarOffset) > 2 * AbsoluteUncertaintyRadiusMilliseconds)
                TimingFailure("source_clock_calendar_residual", payloadStructureVerified);
            if (offset <= previousOffset)
                TimingFailure("source_clock_not_strictly_increasing", payloadStructureVerified);
            previousOffset = offset;

            // Each frame's second is taken at its midpoint, plus or minus one second, and shifted
            // back by the frame's offset. This gives a window for the first frame's true time; the
            // windows of all frames must overlap.
            var referenceTicks = frame.SourceUtcSecond.UtcTicks + TimeSpan.TicksPerMillisecond * CalendarReferenceOffsetMilliseconds;
            var offsetTicks = offset * TimeSpan.TicksPerMillisecond;
            lowerTicks = Math.Max(lowerTicks, referenceTicks - TimeSpan.TicksPerSecond - offsetTicks);
            upperTicks = Math.Min(upperTicks, referenceTicks + TimeSpan.TicksPerSecond - offsetTicks);
        }
        if (upperTicks < lowerTicks)
            TimingFailure("source_calendar_phase_empty", payloadStructureVerified);
    }

    private static void TimingFailure(string reasonCode, bool payloadStructureVerified)
    {
        if (payloadStructureVerified)
            throw new RecorderArchiveUnsupportedTimingException(reasonCode);
        // Without a checked payload, any timing problem is reported as plain malformed data, with
        // no reason code.
        throw new InvalidDataException("Unsupported V2 source timing metadata without verified payload.");
    }

    /// <summary>
    /// Public form of the offset rule that also enforces the same range and residual bounds,
    /// throwing InvalidDataException; MapFrameUtc and GetAnchorTicks depend on it.
    /// </summary>
    public static long GetSourceOffsetMilliseconds(
        RecorderArchiveVideoFrameMetadata first,
        RecorderArchiveVideoFrameMetadata frame)
    {
        var calendarOffset = (frame.SourceUtcSecond.UtcTicks - first.SourceUtcSecond.UtcTicks) / TimeSpan.TicksPerMillisecond;
        var offset = ComputeSourceOffsetMilliseconds(first, frame);
        if (offset < 0 || offset > MaximumSourceSpanMilliseconds
            || Math.Abs(offset - calendarOffset) > 2 * AbsoluteUncertaintyRadiusMilliseconds)
        {
            throw new InvalidDataException("V2 recorder clock/calendar residual is unsupported.");
        }
        return offset;
    }

    private static long ComputeSourceOffsetMilliseconds(
        RecorderArchiveVideoFrameMetadata first,
        RecorderArchiveVideoFrameMetadata frame)
    {
        // Holds the whole-second calendar difference in milliseconds, used only to pick how many
        // times the 16-bit clock wrapped.
        long calendarMilliseconds = (frame.SourceUtcSecond.UtcTicks - first.SourceUtcSecond.UtcTicks)
            / TimeSpan.TicksPerMillisecond;
        long clockMilliseconds = frame.Clock16 - (long)first.Clock16;
        // Rounds to the wrap count that brings the clock closest to the calendar. For example,
        // Clock16 going from 65000 to 500 with a 1000 ms calendar gap gives interval -64500, (1000
        // + 64500) / 65536 ≈ 0.9995, rounded to 1, so the offset is 1036 ms.
        long rollovers = (long)Math.Round(
            (calendarMilliseconds - clockMilliseconds) / 65_536d,
            MidpointRounding.AwayFromZero);
        return checked(clockMilliseconds + rollovers * 65_536L);
    }

    public static DateTimeOffset MapFrameUtc(
        RecorderArchiveGopMetadata metadata,
        RecorderArchiveVideoFrameMetadata frame)
    {
        // The frame must be one of this chunk's own entries, so its offset is measured from the
        // right first frame.
        if (metadata?.Frames is null || metadata.Frames.Count == 0
            || !metadata.Frames.Contains(frame))
        {
            throw new InvalidDataException("Frame does not belong to this GOP.");
        }

        var anchorTicks = GetAnchorTicks(metadata.Frames);
        long offsetMs = GetSourceOffsetMilliseconds(metadata.Frames[0], frame);
        return new DateTimeOffset(checked(anchorTicks + offsetMs * TimeSpan.TicksPerMillisecond), TimeSpan.Zero);
    }

    private static long GetAnchorTicks(IReadOnlyList<RecorderArchiveVideoFrameMetadata> frames)
    {
        var lower = long.MinValue;
        var upper = long.MaxValue;
        foreach (var frame in frames)
        {
            var offsetTicks = checked(GetSourceOffsetMilliseconds(frames[0], frame) * TimeSpan.TicksPerMillisecond);
            var referenceTicks = checked(
                frame.SourceUtcSecond.UtcTicks + TimeSpan.TicksPerMillisecond * CalendarReferenceOffsetMilliseconds);
            lower = Math.Max(lower, referenceTicks - TimeSpan.TicksPerSecond - offsetTicks);
            upper = Math.Min(upper, referenceTicks + TimeSpan.TicksPerSecond - offsetTicks);
        }
        if (upper < lower)
            throw new InvalidDataException("V2 recorder calendar and clock exceed the declared uncertainty.");
        // Midpoint of the overlapping window for the first frame. With one frame at second S the
        // window runs from S - 0.5 s to S + 1.5 s, so the result is S + 0.5 s. Adding a frame at S
        // + 1 with offset 1036 narrows the upper end to S + 1.464 s, giving S + 0.482 s.
        return lower + (upper - lower) / 2;
    }

    private static bool IsValidSourceSecond(DateTimeOffset value, TimeSpan offset)
    {
        if (value.Offset != offset || value.Ticks % TimeSpan.TicksPerSecond != 0) return false;
        // The year is judged at +5 h because PackLocalSecond stores the local year minus 2000 in 6
        // bits; 2000 to 2063 is exactly that range.
        var localYear = value.ToOffset(TimeSpan.FromHours(5)).Year;
        return localYear is >= 2000 and <= 2063;
    }

    /// <summary>
    /// Packs the local date and time into one 32-bit value: year minus 2000 in bits 26 to 31, month
    /// 22 to 25, day 17 to 21, hour 12 to 16, minute 6 to 11, second 0 to 5.
    /// </summary>
    private static uint PackLocalSecond(DateTimeOffset value)
        => (uint)(((value.Year - 2000) << 26) | (value.Month << 22) | (value.Day << 17)
            | (value.Hour << 12) | (value.Minute << 6) | value.Second);
}
