/*
 * Frames video packets as a fixed 24-byte little-endian header followed by the payload, and parses
 * them back; it also holds shared protocol constants and JSON settings. CreateVideoMessage writes
 * magic, version, message type, quality, a zero byte, camera id, sequence and payload length.
 * TryReadVideoMessage accepts a buffer only when magic, version, type and declared length all
 * match, then copies the payload into a VideoPacket.
 */
using System.Buffers.Binary;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelraRo.Contracts;

public static class FlightProtocol
{
    public const int Version = 1;
    public const int ClusterProtocolVersion = 1;
    public const int ConfigurationSchemaVersion = 14;
    public const int VideoHeaderSize = 24;
    public const uint VideoMagic = 0x534D5646; // FVMS little-endian
    /// <summary>
    /// Keeps only the text before the first '+', so "2.3.1+abc" becomes "2.3.1"; falls back to
    /// "0.0.0" when the attribute is absent.
    /// </summary>
    public static readonly string ProductVersion = typeof(FlightProtocol).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
        .InformationalVersion.Split('+', 2)[0] ?? "0.0.0";
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public static byte[] CreateVideoMessage(int cameraId, StreamQuality quality, long sequence, ReadOnlySpan<byte> payload)
    {
        var message = new byte[VideoHeaderSize + payload.Length];
        var span = message.AsSpan(0, VideoHeaderSize);
        BinaryPrimitives.WriteUInt32LittleEndian(span, VideoMagic);
        span[4] = Version;
        span[5] = (byte)MessageType.VideoPacket;
        span[6] = (byte)quality;
        // Byte 7 is always written as zero and is not checked on read.
        span[7] = 0;
        BinaryPrimitives.WriteInt32LittleEndian(span[8..], cameraId);
        BinaryPrimitives.WriteInt64LittleEndian(span[12..], sequence);
        BinaryPrimitives.WriteInt32LittleEndian(span[20..], payload.Length);
        payload.CopyTo(message.AsSpan(VideoHeaderSize));
        return message;
    }

    public static bool TryReadVideoMessage(ReadOnlySpan<byte> message, out VideoPacket packet)
    {
        packet = default;
        if (message.Length < VideoHeaderSize || BinaryPrimitives.ReadUInt32LittleEndian(message) != VideoMagic ||
            message[4] != Version || message[5] != (byte)MessageType.VideoPacket)
            return false;
        var length = BinaryPrimitives.ReadInt32LittleEndian(message[20..]);
        // The declared length must exactly fill the rest of the buffer: a 124-byte message needs
        // length 100, and any extra or missing bytes reject it.
        if (length < 0 || message.Length != VideoHeaderSize + length) return false;
        var camera = BinaryPrimitives.ReadInt32LittleEndian(message[8..]);
        // The quality byte is cast without a range check, so any value passes.
        var quality = (StreamQuality)message[6];
        var sequence = BinaryPrimitives.ReadInt64LittleEndian(message[12..]);
        // ToArray copies the payload, so the packet does not share the caller's buffer.
        var payload = message[VideoHeaderSize..].ToArray();
        packet = new VideoPacket(camera, quality, sequence, payload);
        return true;
    }
}

public enum MessageType : byte
{
    VideoPacket = 1
}

public readonly record struct VideoPacket(int CameraId, StreamQuality Quality, long Sequence, byte[] Payload);
