/*
 * Frames recorded-video GOPs for archive streams. A fixed 12-byte header opens the stream, and
 * each GOP follows as an 8-byte little-endian prefix (metadata length, then payload length), a
 * JSON envelope and the raw DHAV record payload. Writers call WriteHeaderAsync once and then
 * WriteGopAsync per GOP. Readers call ReadHeaderAsync once and then ReadGopAsync until it returns
 * null. Validate runs on every GOP on both paths and cross-checks the JSON frame index against the
 * payload records. MapFrameUtc turns the coarse per-frame seconds into one shared start window and
 * places each frame in it by its 40 ms cadence offset.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace SelraRo.Contracts;

public static class RecorderArchiveGopProtocolV3
{
    public const string ContentType = "application/vnd.selraro.recorder-gops-v3";
    public const string TimingModel = "frame-sequence-cadence-v1";
    public const int SupportedFramesPerSecond = 25;
    /// <summary>
    /// Must equal 1000 / SupportedFramesPerSecond. Offsets are always frame distance times this
    /// value and are never derived from the declared rate.
    /// </summary>
    public const int FramePeriodMilliseconds = 40;
    /// <summary>
    /// Each coarse source second, shifted by CalendarReferenceOffsetMilliseconds, is taken to lie
    /// within this many milliseconds of the frame's true time. Metadata must declare exactly this
    /// value.
    /// </summary>
    public const int AbsoluteUncertaintyRadiusMilliseconds = 1000;
    public const int CalendarReferenceOffsetMilliseconds = 500;
    /// <summary>
    /// Caps the unsigned frame distance in GetSourceOffsetMilliseconds at 120000 / 40 = 3000
    /// frames. A GOP longer than 3001 frames therefore fails, even though MaximumVideoFrames allows
    /// 4096.
    /// </summary>
    public const int MaximumSourceSpanMilliseconds = 120_000;
    /// <summary>
    /// The limit for GetRelativeOffsetMilliseconds. 16,777,216 × 40 = 671,088,640 still fits in an
    /// int, so the multiplication there cannot overflow.
    /// </summary>
    public const int MaximumRelativeFrameDistance = 16 * 1024 * 1024;
    public const int MaximumPayloadBytes = 16 * 1024 * 1024;
    public const int MaximumMetadataBytes = 256 * 1024;
    public const int MaximumVideoFrames = 4096;
    /// <summary>
    /// ReadHeaderAsync compares the stream preamble with this byte for byte, so any change makes
    /// earlier streams unreadable.
    /// </summary>
    private static readonly byte[] Header = [
        (byte)'F', (byte)'V', (byte)'M', (byte)'S', (byte)'G', (byte)'O', (byte)'P', 0,
        3, 0, 0, 0
    ];
    /// <summary>
    /// Web defaults use camelCase names, and matching is case-sensitive. A JSON key in a different
    /// case maps to nothing, which leaves that property at its default so later checks reject it.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        MaxDepth = 16,
        PropertyNameCaseInsensitive = false
    };
    /// <summary>
    /// The JSON shape of each GOP's metadata: fixed timing-model fields next to the frame index.
    /// ReadGopAsync rejects any envelope whose fixed fields differ from the constants that Wrap
    /// writes.
    /// </summary>
    private sealed record Envelope(
        string TimingModel,
        bool PresentationTimeIsEstimated,
        int AbsoluteUncertaintyRadiusMilliseconds,
        int CalendarReferenceOffsetMilliseconds,
        RecorderArchiveGopMetadata Gop);

    private static Envelope Wrap(RecorderArchiveGopMetadata metadata) =>
        new(TimingModel, true, AbsoluteUncertaintyRadiusMilliseconds, CalendarReferenceOffsetMilliseconds, metadata);

    public static async ValueTask WriteHeaderAsync(
        Stream destination,
        CancellationToken cancellationToken = default) =>
        await destination.WriteAsync(Header, cancellationToken).ConfigureAwait(false);

    public static async ValueTask ReadHeaderAsync(
        Stream source,
        CancellationToken cancellationToken = default)
    {
        var actual = new byte[Header.Length];
        // ReadExactlyAsync throws EndOfStreamException on a stream shorter than 12 bytes, so a
        // short stream never passes as a header.
        await source.ReadExactlyAsync(actual, cancellationToken).ConfigureAwait(false);
        if (!actual.AsSpan().SequenceEqual(Header))
            throw new InvalidDataException("Unsupported recorder GOP protocol header.");
    }

    public static async ValueTask WriteGopAsync(
        Stream destination,
        RecorderArchiveGop gop,
        CancellationToken cancellationToken = default)
    {
        // This is checked before Validate, so a GOP with this flag is refused whatever its
        // content.
        if (gop.Metadata.NativePlaybackPrefix)
            throw new InvalidDataException("Native prefixes require session framing.");
        Validate(gop);
        var json = JsonSerializer.SerializeToUtf8Bytes(Wrap(gop.Metadata), JsonOptions);
        // Validate has already applied the upper bound. The zero test mirrors ReadGopAsync, which
        // rejects a metadata length of zero.
        if (json.Length is 0 or > MaximumMetadataBytes)
            throw new InvalidDataException("GOP metadata exceeds the protocol limit.");
        // Bytes 0–3 hold the metadata length and bytes 4–7 the payload length, both as
        // little-endian uint, the layout ReadGopAsync parses.
        var prefix = new byte[8];
        BinaryPrimitives.WriteUInt32LittleEndian(prefix, (uint)json.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(prefix.AsSpan(4), (uint)gop.Payload.Length);
        // The three writes are separate, so a failure or cancellation between them leaves a
        // partial GOP on the destination.
        await destination.WriteAsync(prefix, cancellationToken).ConfigureAwait(false);
        await destination.WriteAsync(json, cancellationToken).ConfigureAwait(false);
        await destination.WriteAsync(gop.Payload, cancellationToken).ConfigureAwait(false);
    }

    public static async ValueTask<RecorderArchiveGop?> ReadGopAsync(
        Stream source,
        CancellationToken cancellationToken = default)
    {
        var prefix = new byte[8];
        // A one-byte read tells a clean end of stream (nothing before a prefix, returned as null)
        // from truncation. Once one byte has arrived, ReadExactlyAsync throws if the rest of the
        // prefix is missing.
        if (await source.ReadAsync(prefix.AsMemory(0, 1), cancellationToken)
            .ConfigureAwait(false) == 0)
        {
            return null;
        }
        await source.ReadExactlyAsync(prefix.AsMemory(1), cancellationToken)
            .ConfigureAwait(false);
        var jsonLength = BinaryPrimitives.ReadUInt32LittleEndian(prefix);
        var payloadLength = BinaryPrimitives.ReadUInt32LittleEndian(prefix.AsSpan(4));
        // Both lengths are bounded before any buffer is allocated, so a corrupt prefix cannot
        // request more than 256 KiB of metadata or 16 MiB of payload.
        if (jsonLength > MaximumMetadataBytes || jsonLength == 0 ||
            payloadLength > MaximumPayloadBytes || payloadLength == 0)
        {
            throw new InvalidDataException("Invalid recorder GOP frame lengths.");
        }
        var json = new byte[checked((int)jsonLength)];
        await source.ReadExactlyAsync(json, cancellationToken).ConfigureAwait(false);
        RecorderArchiveGopMetadata metadata;
        try
        {
            var envelope = JsonSerializer.Deserialize<Envelope>(json, JsonOptions) ??
                           throw new InvalidDataException("Missing V3 GOP metadata.");
            // All four fixed fields must equal the writer's constants, so an envelope that
            // declares another timing model or uncertainty is refused rather than reinterpreted.
            if (envelope.TimingModel != TimingModel ||
                !envelope.PresentationTimeIsEstimated ||
                envelope.AbsoluteUncertaintyRadiusMilliseconds != AbsoluteUncertaintyRadiusMilliseconds ||
                envelope.CalendarReferenceOffsetMilliseconds != CalendarReferenceOffsetMilliseconds)
            {
                throw new InvalidDataException("Unsupported V3 estimated presentation model.");
            }
            metadata = envelope.Gop ?? throw new InvalidDataException("Missing V3 GOP metadata.");
        }
        catch (JsonException exception)
        {
            // Only JsonException is wrapped here. The InvalidDataExceptions thrown inside the try
            // pass through unchanged.
            throw new InvalidDataException("Invalid GOP metadata JSON.", exception);
        }
        // The shape is checked against the declared payload length before the payload is read, so
        // inconsistent metadata fails without allocating or consuming the payload bytes.
        ValidateMetadataShape(metadata, checked((int)payloadLength));
        var payload = new byte[checked((int)payloadLength)];
        await source.ReadExactlyAsync(payload, cancellationToken).ConfigureAwait(false);
        var gop = new RecorderArchiveGop(metadata, payload);
        Validate(gop);
        return gop;
    }

    /// <summary>
    /// Walks the payload as back-to-back DHAV records and pairs each video record (252, or 253 for
    /// a key frame) in order with the next indexed frame; other record types are stepped over. It
    /// then parses frame 0 as the RAP and checks calendar consistency. Profile and timing failures
    /// throw RecorderArchiveUnsupportedTimingException, and structural ones throw
    /// InvalidDataException.
    /// </summary>
    public static void Validate(RecorderArchiveGop gop)
    {
        ArgumentNullException.ThrowIfNull(gop);
        if (gop.Payload is null)
            throw new InvalidDataException("Missing GOP payload.");
        ValidateMetadataShape(gop.Metadata, gop.Payload.Length);
        // The size is checked here as well, so a caller that builds a GOP itself meets the same
        // metadata limit that WriteGopAsync enforces.
        var metadataBytes = JsonSerializer.SerializeToUtf8Bytes(Wrap(gop.Metadata), JsonOptions);
        if (metadataBytes.Length > MaximumMetadataBytes)
            throw new InvalidDataException("GOP metadata exceeds the protocol limit.");
        var offset = 0;
        var video = 0;
        while (offset < gop.Payload.Length)
        {
            var record = gop.Payload.AsSpan(offset);
            // ValidateRecord rejects a length that runs past the payload end, and every accepted
            // length is at least 24. So offset always advances, and the loop ends exactly at the
            // payload end.
            var length = ValidateRecord(record, false);
            var type = record[4];
            if (type is 252 or 253)
            {
                if (video >= gop.Metadata.Frames.Count)
                    throw new InvalidDataException("Unindexed DHAV video frame.");
                var frame = gop.Metadata.Frames[video++];
                // Video record fields sit at fixed positions: frame number at bytes 8–11, packed
                // local time at 16–19, Clock16 at 20–21 and extension length at byte 22.
                if (frame.Offset != offset ||
                    frame.Length != length ||
                    frame.IsKeyFrame != (record[4] == 253) ||
                    frame.FrameNumber != BinaryPrimitives.ReadUInt32LittleEndian(record[8..]) ||
                    frame.Clock16 != BinaryPrimitives.ReadUInt16LittleEndian(record[20..]) ||
                    PackLocalSecond(frame.SourceLocalSecond) != BinaryPrimitives.ReadUInt32LittleEndian(record[16..]))
                {
                    throw new InvalidDataException("DHAV video frame metadata does not match its payload.");
                }
                // The extension starts at byte 24 and the last 8 bytes are the footer, so the
                // extension may use at most length − 32 bytes.
                if (record[22] > length - 32)
                    throw new InvalidDataException("DHAV video extension exceeds its record.");
            }
            offset += length;
        }
        if (video != gop.Metadata.Frames.Count)
            throw new InvalidDataException("Missing DHAV video frames.");
        ValidateOffsetsMatchMetadata(gop.Metadata);
        // ValidateMetadataShape pins frame 0 at offset 0 as the only key frame, and the walk above
        // confirmed a 253 record of that length there. So this slice is exactly one RAP record.
        var declaration = ReadRapDeclaration(gop.Payload.AsSpan(0, gop.Metadata.Frames[0].Length));
        // RequireSupportedDeclaration repeats this check. Running it first reports an unsupported
        // profile before the cadence comparison below.
        if (!declaration.KnownProfile ||
            declaration.DeclarationCount != 1 ||
            declaration.Codec is not (4 or 12))
        {
            throw new RecorderArchiveUnsupportedTimingException(
                "source_cadence_rap_profile_unsupported");
        }
        if (declaration.FramesPerSecond != gop.Metadata.PresentationFramesPerSecond)
        {
            throw new InvalidDataException(
                "GOP presentation cadence does not match its RAP.");
        }
        RequireSupportedDeclaration(declaration);
        // Passing true marks the payload as verified, so an empty start window is reported as
        // unsupported timing rather than as bad data.
        ValidateSourceTiming(gop.Metadata, true);
    }

    /// <summary>
    /// Checks metadata without a payload: its shape against the given length, the 25 fps cadence,
    /// the recorded offsets and the calendar window. Nothing is compared with real records, so an
    /// empty window here throws a plain InvalidDataException.
    /// </summary>
    public static void ValidateMetadata(
        RecorderArchiveGopMetadata metadata,
        int payloadLength)
    {
        ValidateMetadataShape(metadata, payloadLength);
        if (metadata.PresentationFramesPerSecond != SupportedFramesPerSecond)
            throw new InvalidDataException("Unsupported unverified presentation cadence metadata.");
        ValidateOffsetsMatchMetadata(metadata);
        ValidateSourceTiming(metadata, false);
    }

    /// <summary>
    /// Structural rules that need no payload. Gaps between indexed frames are allowed, leaving room
    /// for non-video records, but overlapping or out-of-order offsets are not.
    /// </summary>
    private static void ValidateMetadataShape(
        RecorderArchiveGopMetadata metadata,
        int payloadLength)
    {
        if (metadata is null ||
            metadata.Generation == Guid.Empty ||
            payloadLength is <= 0 or > MaximumPayloadBytes ||
            metadata.Frames is null ||
            metadata.Frames.Count is <= 0 or > MaximumVideoFrames ||
            metadata.SourceTimestampUncertaintyMilliseconds != AbsoluteUncertaintyRadiusMilliseconds ||
            metadata.PresentationFramesPerSecond != SupportedFramesPerSecond)
        {
            throw new InvalidDataException("Invalid recorder GOP metadata.");
        }
        // The GOP's start and end seconds must equal the UTC seconds of its first and last frames,
        // so they carry no independent information.
        if (metadata.Frames.Any(frame => frame is null) ||
            !IsValidSourceSecond(metadata.SourceStartUtcSecond, TimeSpan.Zero) ||
            !IsValidSourceSecond(metadata.SourceEndUtcSecond, TimeSpan.Zero) ||
            metadata.SourceStartUtcSecond != metadata.Frames[0].SourceUtcSecond ||
            metadata.SourceEndUtcSecond != metadata.Frames[^1].SourceUtcSecond)
        {
            throw new InvalidDataException("GOP source bounds do not match its frames.");
        }
        var expectedOffset = 0;
        for (var index = 0; index < metadata.Frames.Count; index++)
        {
            var frame = metadata.Frames[index];
            // The local and UTC seconds must be the same instant, with the local one carried at
            // +05:00, because Validate packs the local wall-clock fields and compares them with
            // the record.
            if (frame.IsKeyFrame != (index == 0) ||
                frame.Offset < expectedOffset ||
                (index == 0 && frame.Offset != 0) ||
                frame.Length < 32 ||
                frame.Offset > payloadLength - frame.Length ||
                !IsValidSourceSecond(frame.SourceUtcSecond, TimeSpan.Zero) ||
                !IsValidSourceSecond(frame.SourceLocalSecond, TimeSpan.FromHours(5)) ||
                frame.SourceLocalSecond != frame.SourceUtcSecond ||
                (index > 0 && frame.FrameNumber != metadata.Frames[index - 1].FrameNumber + 1))
            {
                throw new InvalidDataException("Invalid recorder GOP video frame metadata.");
            }
            // The next frame may start no earlier than this end, which keeps frames sorted and
            // non-overlapping.
            expectedOffset = frame.Offset + frame.Length;
        }
    }

    /// <summary>
    /// Each recorded SourceOffsetMilliseconds must equal the cadence estimate from frame numbers,
    /// (frame number − first frame number) × 40.
    /// </summary>
    private static void ValidateOffsetsMatchMetadata(
        RecorderArchiveGopMetadata metadata)
    {
        foreach (var frame in metadata.Frames)
        {
            if (frame.SourceOffsetMilliseconds != GetSourceOffsetMilliseconds(
                metadata.Frames[0],
                frame,
                metadata.PresentationFramesPerSecond))
            {
                throw new InvalidDataException("Inconsistent estimated frame cadence offset.");
            }
        }
    }

    /// <summary>
    /// Each frame's second plus 500 ms, ±1000 ms, bounds its true time; subtracting its cadence
    /// offset gives a window for the GOP start, and the windows are intersected. Example: frame 0
    /// at second S gives start ∈ [S−500, S+1500] ms. Frame 30 (offset 1200) at S+1 gives [S−700,
    /// S+1300]. The intersection is [S−500, S+1300].
    /// </summary>
    private static void ValidateSourceTiming(
        RecorderArchiveGopMetadata metadata,
        bool payloadStructureVerified)
    {
        var lower = long.MinValue;
        var upper = long.MaxValue;
        foreach (var frame in metadata.Frames)
        {
            var offset = frame.SourceOffsetMilliseconds * TimeSpan.TicksPerMillisecond;
            var reference = frame.SourceUtcSecond.UtcTicks +
                            CalendarReferenceOffsetMilliseconds * TimeSpan.TicksPerMillisecond;
            lower = Math.Max(lower, reference - AbsoluteUncertaintyRadiusMilliseconds *
                TimeSpan.TicksPerMillisecond - offset);
            upper = Math.Min(upper, reference + AbsoluteUncertaintyRadiusMilliseconds *
                TimeSpan.TicksPerMillisecond - offset);
        }
        // An empty intersection means the coarse seconds cannot all hold under one start time with
        // a 40 ms cadence.
        if (upper < lower)
        {
            if (payloadStructureVerified)
                throw new RecorderArchiveUnsupportedTimingException("source_cadence_calendar_phase_empty");
            throw new InvalidDataException("Unverified cadence/calendar metadata is unsupported.");
        }
    }

    /// <summary>
    /// Unsigned subtraction turns a frame number behind first into a huge distance that fails the
    /// 3000-frame limit. For example, first 1000 and frame 1003 give 3 × 40 = 120 ms. The fps
    /// argument only gates on 25.
    /// </summary>
    public static long GetSourceOffsetMilliseconds(
        RecorderArchiveVideoFrameMetadata first,
        RecorderArchiveVideoFrameMetadata frame,
        int fps)
    {
        ArgumentNullException.ThrowIfNull(first);
        ArgumentNullException.ThrowIfNull(frame);
        RequireSupportedFramesPerSecond(fps);
        var distance = unchecked(frame.FrameNumber - first.FrameNumber);
        if (distance > MaximumSourceSpanMilliseconds / FramePeriodMilliseconds)
            throw new InvalidDataException("Estimated GOP cadence exceeds the source span limit.");
        return distance * FramePeriodMilliseconds;
    }

    /// <summary>
    /// A signed variant for references before or after first: the uint difference is reinterpreted
    /// as an int, so first 10 and frame 7 give −3 × 40 = −120 ms. The long cast avoids Math.Abs
    /// overflow on int.MinValue.
    /// </summary>
    public static long GetRelativeOffsetMilliseconds(uint first, uint frame, int fps)
    {
        RequireSupportedFramesPerSecond(fps);
        var signed = unchecked((int)(frame - first));
        if (Math.Abs((long)signed) > MaximumRelativeFrameDistance)
            throw new InvalidDataException("Estimated source frame reference is too distant.");
        return signed * FramePeriodMilliseconds;
    }

    /// <summary>
    /// Parses a standalone RAP record, whose length must be exact. After the supported-declaration
    /// check, the returned rate can only be 25.
    /// </summary>
    public static int ReadDeclaredFramesPerSecond(ReadOnlySpan<byte> rap)
    {
        var declaration = ReadRapDeclaration(rap);
        RequireSupportedDeclaration(declaration);
        return declaration.FramesPerSecond;
    }

    private readonly record struct RapDeclaration(
        int FramesPerSecond,
        byte Codec,
        bool KnownProfile,
        int DeclarationCount);

    /// <summary>
    /// Reads the extension, which starts at byte 24 with its length at byte 22, as tagged entries:
    /// tags 128, 129 and 148 take 4 bytes and 136 takes 8. An unknown tag stops parsing and marks
    /// the profile unknown instead of throwing. Each 129 entry counts as a declaration, with the
    /// codec at entry byte 2 and the rate at byte 3.
    /// </summary>
    private static RapDeclaration ReadRapDeclaration(ReadOnlySpan<byte> rap)
    {
        var recordLength = ValidateRecord(rap, true);
        if (rap[4] != 253)
            throw new InvalidDataException("Presentation cadence requires a RAP record.");
        var extensionLength = rap[22];
        if (extensionLength > recordLength - 32)
            throw new InvalidDataException("RAP extension exceeds its record.");
        var cursor = 24;
        var extensionEnd = cursor + extensionLength;
        var fps = 0;
        var declarationCount = 0;
        byte codec = 0;
        var known = true;
        while (cursor < extensionEnd)
        {
            var wireLength = rap[cursor] is 128 or 129 or 148 ? 4 :
                rap[cursor] is 136 ? 8 : 0;
            if (wireLength == 0)
            {
                known = false;
                break;
            }
            if (wireLength > extensionEnd - cursor)
                throw new InvalidDataException("Truncated RAP extension.");
            if (rap[cursor] == 129)
            {
                declarationCount++;
                codec = rap[cursor + 2];
                fps = rap[cursor + 3];
            }
            cursor += wireLength;
        }
        return new RapDeclaration(fps, codec, known, declarationCount);
    }

    /// <summary>
    /// Requires a fully parsed extension, exactly one declaration, codec 4 or 12, and 25 fps. Every
    /// failure here is unsupported timing, not malformed data.
    /// </summary>
    private static void RequireSupportedDeclaration(RapDeclaration declaration)
    {
        if (!declaration.KnownProfile ||
            declaration.DeclarationCount != 1 ||
            declaration.Codec is not (4 or 12))
        {
            throw new RecorderArchiveUnsupportedTimingException(
                "source_cadence_rap_profile_unsupported");
        }
        RequireSupportedFramesPerSecond(declaration.FramesPerSecond);
    }

    private static void RequireSupportedFramesPerSecond(int fps)
    {
        if (fps != SupportedFramesPerSecond)
            throw new RecorderArchiveUnsupportedTimingException("source_cadence_fps_unsupported");
    }

    /// <summary>
    /// Checks one record at the span start and returns its length from bytes 12–15. A 241 record of
    /// exactly 24 bytes is a start marker with no footer. Every other record needs at least 32
    /// bytes and must end with the lowercase tag followed by its own length. With
    /// requireExactLength set, the span must hold exactly one record.
    /// </summary>
    private static int ValidateRecord(ReadOnlySpan<byte> record, bool requireExactLength)
    {
        if (record.Length < 24 || !record[..4].SequenceEqual("DHAV"u8))
            throw new InvalidDataException("Invalid DHAV GOP record header.");
        var length = BinaryPrimitives.ReadUInt32LittleEndian(record[12..]);
        var startMarker = record[4] == 241 && length == 24;
        if (record[4] is not (240 or 241 or 252 or 253) ||
            length > record.Length ||
            (!startMarker && length < 32) ||
            (requireExactLength && length != record.Length))
        {
            throw new InvalidDataException("Invalid DHAV GOP record length/type.");
        }
        var intLength = checked((int)length);
        if (!startMarker)
        {
            if (!record.Slice(intLength - 8, 4).SequenceEqual("dhav"u8) ||
                BinaryPrimitives.ReadUInt32LittleEndian(record.Slice(intLength - 4, 4)) != length)
            {
                throw new InvalidDataException("Invalid DHAV GOP record footer.");
            }
        }
        return intLength;
    }

    /// <summary>
    /// Estimates a frame's UTC instant as the midpoint of the shared start window plus the frame's
    /// cadence offset. Continuing the window example, [S−500, S+1300] has its midpoint at S+400 ms,
    /// so frame 30 maps to S+1600 ms.
    /// </summary>
    public static DateTimeOffset MapFrameUtc(
        RecorderArchiveGopMetadata metadata,
        RecorderArchiveVideoFrameMetadata frame)
    {
        if (metadata?.Frames is null || metadata.Frames.Count == 0 ||
            !metadata.Frames.Contains(frame))
        {
            throw new InvalidDataException("Frame does not belong to this GOP.");
        }
        // No payload is supplied, so the payload length is taken as the furthest frame end, the
        // smallest payload the index could describe.
        ValidateMetadata(
            metadata,
            metadata.Frames.Max(item => checked(item.Offset + item.Length)));
        var lower = long.MinValue;
        var upper = long.MaxValue;
        foreach (var value in metadata.Frames)
        {
            var offset = value.SourceOffsetMilliseconds * TimeSpan.TicksPerMillisecond;
            var reference = value.SourceUtcSecond.UtcTicks +
                            CalendarReferenceOffsetMilliseconds * TimeSpan.TicksPerMillisecond;
            lower = Math.Max(lower, reference - AbsoluteUncertaintyRadiusMilliseconds *
                TimeSpan.TicksPerMillisecond - offset);
            upper = Math.Min(upper, reference + AbsoluteUncertaintyRadiusMilliseconds *
                TimeSpan.TicksPerMillisecond - offset);
        }
        // The midpoint is taken as lower plus half the width, which avoids overflowing lower +
        // upper.
        var midpoint = lower + (upper - lower) / 2;
        return new DateTimeOffset(
            checked(midpoint + frame.SourceOffsetMilliseconds * TimeSpan.TicksPerMillisecond),
            TimeSpan.Zero);
    }

    /// <summary>
    /// Requires the given offset, a whole second, and a year from 2000 to 2063 at +05:00, the range
    /// that PackLocalSecond's 6-bit year field can hold.
    /// </summary>
    private static bool IsValidSourceSecond(DateTimeOffset value, TimeSpan offset)
    {
        if (value.Offset != offset ||
            value.Ticks % TimeSpan.TicksPerSecond != 0)
            return false;
        var local = value.ToOffset(TimeSpan.FromHours(5));
        return local.Year is >= 2000 and <= 2063;
    }

    /// <summary>
    /// Packs the value's own wall-clock fields: year − 2000 in bits 26–31, month in 22–25, day in
    /// 17–21, hour in 12–16, minute in 6–11 and second in 0–5. For example, 2024-03-15 10:20:30
    /// gives (24&lt;&lt;26)|(3&lt;&lt;22)|(15&lt;&lt;17)|(10&lt;&lt;12)|(20&lt;&lt;6)|30.
    /// </summary>
    private static uint PackLocalSecond(DateTimeOffset value) =>
        unchecked((uint)((value.Year - 2000 << 26) | (value.Month << 22) |
            (value.Day << 17) | (value.Hour << 12) |
            (value.Minute << 6) | value.Second));
}
