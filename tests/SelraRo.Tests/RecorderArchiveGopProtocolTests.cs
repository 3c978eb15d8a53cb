/*
 * Round-trip tests for three versions of the recorder archive GOP stream. They also check that a
 * V3 reader refuses a V2 header and that a write refuses metadata disagreeing with its payload.
 * CreateGop and Record build the payload byte by byte, so the metadata can be checked against it.
 */
using System.Buffers.Binary;
using SelraRo.Contracts;
using Xunit;

namespace SelraRo.Tests;

public class RecorderArchiveGopProtocolTests
{
    private delegate ValueTask WriteHeader(Stream stream, CancellationToken token);
    private delegate ValueTask ReadHeader(Stream stream, CancellationToken token);
    private delegate ValueTask WriteGop(Stream stream, RecorderArchiveGop gop, CancellationToken token);
    private delegate ValueTask<RecorderArchiveGop?> ReadGop(Stream stream, CancellationToken token);

    private sealed record Protocol(WriteHeader WriteHeader, ReadHeader ReadHeader, WriteGop Write, ReadGop Read, int FramesPerSecond);

    /// <summary>
    /// Indexed by the theory's version argument: 0 is the unnumbered protocol, 1 is V2 and 2 is V3,
    /// the only one given a 25 fps presentation rate.
    /// </summary>
    private static readonly Protocol[] Protocols =
    [
        new(RecorderArchiveGopProtocol.WriteHeaderAsync, RecorderArchiveGopProtocol.ReadHeaderAsync,
            RecorderArchiveGopProtocol.WriteGopAsync, RecorderArchiveGopProtocol.ReadGopAsync, 0),
        new(RecorderArchiveGopProtocolV2.WriteHeaderAsync, RecorderArchiveGopProtocolV2.ReadHeaderAsync,
            RecorderArchiveGopProtocolV2.WriteGopAsync, RecorderArchiveGopProtocolV2.ReadGopAsync, 0),
        new(RecorderArchiveGopProtocolV3.WriteHeaderAsync, RecorderArchiveGopProtocolV3.ReadHeaderAsync,
            RecorderArchiveGopProtocolV3.WriteGopAsync, RecorderArchiveGopProtocolV3.ReadGopAsync, 25),
    ];

    [Theory]
    [InlineData(0)]
    [InlineData(1)]
    [InlineData(2)]
    public async Task GopStreamIsReadBackAsWritten(int version)
    {
        var protocol = Protocols[version];
        var gop = CreateGop(protocol.FramesPerSecond);
        using var stream = new MemoryStream();
        await protocol.WriteHeader(stream, default);
        await protocol.Write(stream, gop, default);
        // The stream must be rewound before reading. After the one GOP, a further Read must return
        // null at the end of the stream.
        stream.Position = 0;

        await protocol.ReadHeader(stream, default);
        var read = await protocol.Read(stream, default);

        Assert.NotNull(read);
        Assert.Equal(gop.Payload, read.Payload);
        Assert.Equal(gop.Metadata.Frames, read.Metadata.Frames);
        Assert.Equal(gop.Metadata.Generation, read.Metadata.Generation);
        Assert.Null(await protocol.Read(stream, default));
    }

    [Fact]
    public async Task HeaderOfAnotherVersionIsRefused()
    {
        using var stream = new MemoryStream();
        await RecorderArchiveGopProtocolV2.WriteHeaderAsync(stream);
        stream.Position = 0;

        await Assert.ThrowsAsync<InvalidDataException>(() => RecorderArchiveGopProtocolV3.ReadHeaderAsync(stream).AsTask());
    }

    [Fact]
    public async Task GopWhoseMetadataDoesNotMatchItsPayloadIsRefused()
    {
        var gop = CreateGop(0);
        // Only the first frame's Clock16 changes, from 1000 to 7, so it no longer matches the 1000
        // that the payload record carries.
        var wrong = gop with { Metadata = gop.Metadata with { Frames = [gop.Metadata.Frames[0] with { Clock16 = 7 }, gop.Metadata.Frames[1]] } };

        await Assert.ThrowsAsync<InvalidDataException>(() => RecorderArchiveGopProtocol.WriteGopAsync(Stream.Null, wrong).AsTask());
    }

    /// <summary>
    /// A key frame (with a 25 fps codec declaration for V3) and one following frame 40 ms later,
    /// both in the same recorder second.
    /// </summary>
    private static RecorderArchiveGop CreateGop(int framesPerSecond)
    {
        var utc = new DateTimeOffset(2026, 3, 15, 10, 20, 30, TimeSpan.Zero);
        var local = utc.ToOffset(TimeSpan.FromHours(5));
        var key = Record(0xFD, 10, 40, local, 1000, [129, 0, 4, 25]);
        var next = Record(0xFC, 11, 32, local, 1040, []);
        // The key record sits at offset 0 for 40 bytes and the next at 40 for 32. The last values,
        // 0 and 40, match the 40-unit step between the two clocks.
        var frames = new List<RecorderArchiveVideoFrameMetadata>
        {
            new(10, true, utc, local, 1000, 0, key.Length, 0),
            new(11, false, utc, local, 1040, key.Length, next.Length, 40),
        };
        var metadata = new RecorderArchiveGopMetadata(Guid.NewGuid(), utc, utc, frames)
        {
            PresentationFramesPerSecond = framesPerSecond
        };
        return new RecorderArchiveGop(metadata, [.. key, .. next]);
    }

    private static byte[] Record(byte type, uint frameNumber, int length, DateTimeOffset local, ushort clock, byte[] extension)
    {
        // Layout as written here: start marker at 0, type at 4, frame number at 8, length at 12,
        // packed local time at 16, clock at 20, extension length at 22 and extension from 24. The
        // last 8 bytes hold an end marker and the length again.
        var record = new byte[length];
        "DHAV"u8.CopyTo(record);
        record[4] = type;
        BinaryPrimitives.WriteUInt32LittleEndian(record.AsSpan(8), frameNumber);
        BinaryPrimitives.WriteUInt32LittleEndian(record.AsSpan(12), (uint)length);
        // Fields are packed from the top: year minus 2000 from bit 26, month from 22, day from 17,
        // hour from 12, minute from 6 and the second in bits 0–5. The local time is UTC plus five
        // hours, so the hour field holds 15.
        BinaryPrimitives.WriteUInt32LittleEndian(record.AsSpan(16), (uint)((local.Year - 2000) << 26 | local.Month << 22 |
            local.Day << 17 | local.Hour << 12 | local.Minute << 6 | local.Second));
        BinaryPrimitives.WriteUInt16LittleEndian(record.AsSpan(20), clock);
        record[22] = (byte)extension.Length;
        extension.CopyTo(record, 24);
        "dhav"u8.CopyTo(record.AsSpan(length - 8));
        BinaryPrimitives.WriteUInt32LittleEndian(record.AsSpan(length - 4), (uint)length);
        return record;
    }
}
