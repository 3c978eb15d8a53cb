/*
 * Writes a video message with CreateVideoMessage and reads it back with TryReadVideoMessage,
 * checking that camera id, quality, sequence and payload survive the round trip. A message one
 * byte short, or with byte 5 set to zero, is refused.
 */
using SelraRo.Contracts;
using Xunit;

namespace SelraRo.Tests;

public class FlightProtocolTests
{
    [Fact]
    public void VideoMessageIsReadBackAsWritten()
    {
        var message = FlightProtocol.CreateVideoMessage(7, StreamQuality.Sub, 42, [1, 2, 3]);

        Assert.True(FlightProtocol.TryReadVideoMessage(message, out var packet));
        Assert.Equal((7, StreamQuality.Sub, 42L), (packet.CameraId, packet.Quality, packet.Sequence));
        Assert.Equal(new byte[] { 1, 2, 3 }, packet.Payload);
    }

    [Fact]
    public void MalformedVideoMessageIsRefused()
    {
        var message = FlightProtocol.CreateVideoMessage(7, StreamQuality.Main, 1, [1, 2, 3]);

        Assert.False(FlightProtocol.TryReadVideoMessage(message.AsSpan(0, message.Length - 1), out _));
        message[5] = 0;
        Assert.False(FlightProtocol.TryReadVideoMessage(message, out _));
    }
}
