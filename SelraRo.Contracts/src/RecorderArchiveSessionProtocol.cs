/*
 * Frames a recorder archive session as a V2 header followed by GOP records, each preceded by a
 * one-byte marker: 1 for a plain GOP, 2 for one carrying the native playback prefix flag, 0 to end
 * the session and 3 to signal an unsupported clock. Writers call WriteHeaderAsync, then
 * WriteGopAsync for each chunk, then CompleteAsync or UnsupportedClockAsync. Readers call
 * ReadHeaderAsync and then ReadGopAsync until it returns null.
 */
namespace SelraRo.Contracts;

public static class RecorderArchiveSessionProtocol
{
    public const string ContentType = "application/vnd.selraro.recorder-session-v1";

    public static ValueTask WriteHeaderAsync(Stream stream, CancellationToken token) => RecorderArchiveGopProtocolV2.WriteHeaderAsync(stream, token);
    public static ValueTask ReadHeaderAsync(Stream stream, CancellationToken token) => RecorderArchiveGopProtocolV2.ReadHeaderAsync(stream, token);

    public static async ValueTask WriteGopAsync(Stream stream, RecorderArchiveGop gop, CancellationToken token)
    {
        await stream.WriteAsync(new[] { gop.Metadata.NativePlaybackPrefix ? (byte)2 : (byte)1 }, token);
        // The flag travels only in the marker, so the V2 body is written with it cleared and
        // ReadGopAsync sets it again on marker 2.
        await RecorderArchiveGopProtocolV2.WriteGopAsync(stream, gop with { Metadata = gop.Metadata with { NativePlaybackPrefix = false } }, token);
    }

    public static ValueTask CompleteAsync(Stream stream, CancellationToken token) => stream.WriteAsync(new byte[1] { 0 }, token);

    public static ValueTask UnsupportedClockAsync(Stream stream, CancellationToken token) => stream.WriteAsync(new byte[1] { 3 }, token);

    public const string UnsupportedClockReason = "native_clock16_unsupported";

    public static async ValueTask<RecorderArchiveGop?> ReadGopAsync(Stream stream, CancellationToken token)
    {
        byte[] marker = new byte[1];
        await stream.ReadExactlyAsync(marker, token);
        if (marker[0] == 0) return null;
        if (marker[0] == 3) throw new RecorderArchiveUnsupportedTimingException(UnsupportedClockReason);
        if (marker[0] is not 1 and not 2) throw new InvalidDataException("Invalid native playback record marker.");
        RecorderArchiveGop gop = await RecorderArchiveGopProtocolV2.ReadGopAsync(stream, token) ?? throw new EndOfStreamException("Native playback GOP was truncated.");
        return marker[0] == 2 ? gop with { Metadata = gop.Metadata with { NativePlaybackPrefix = true } } : gop;
    }
}
