/*
 * Stand-in for the still frames behind the SelraRo server's camera and archive previews: a 160×90
 * 24-bit BMP (which WPF's BitmapImage reads) drawn for a camera at a moment. The camera sets the
 * colour; the band at the top fills with the time of day, and a square sits at the minute (across)
 * and second (down) of the moment.
 */
using System.Buffers.Binary;

namespace SelraRo.ServerStandIn;

public static class PreviewStandIn
{
    private const int Width = 160, Height = 90, HeaderBytes = 54, Square = 10;

    public static byte[] Draw(int cameraId, DateTimeOffset atUtc)
    {
        var bmp = new byte[HeaderBytes + Width * Height * 3]; // a row of 480 bytes needs no padding
        "BM"u8.CopyTo(bmp);
        BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(2), bmp.Length);
        BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(10), HeaderBytes);
        BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(14), 40);
        BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(18), Width);
        BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(22), Height);
        BinaryPrimitives.WriteInt16LittleEndian(bmp.AsSpan(26), 1);
        BinaryPrimitives.WriteInt16LittleEndian(bmp.AsSpan(28), 24);
        var time = atUtc.UtcDateTime.TimeOfDay;
        var dayFilled = (int)(Width * time.TotalDays);
        var squareX = time.Minutes * (Width - Square) / 59;
        var squareY = 8 + time.Seconds * (Height - 8 - Square) / 59;
        for (var y = 0; y < Height; y++)
            for (var x = 0; x < Width; x++)
            {
                var pixel = HeaderBytes + ((Height - 1 - y) * Width + x) * 3; // rows are stored bottom up
                var shade = 0.4 + 0.6 * y / Height;
                var white = y < 5 && x < dayFilled ||
                            x >= squareX && x < squareX + Square && y >= squareY && y < squareY + Square;
                bmp[pixel] = white ? (byte)255 : (byte)(shade * (cameraId * 151 % 256)); // blue, green, red
                bmp[pixel + 1] = white ? (byte)255 : (byte)(shade * ((cameraId * 57 + 80) % 256));
                bmp[pixel + 2] = white ? (byte)255 : (byte)(shade * ((cameraId * 97 + 40) % 256));
            }
        return bmp;
    }
}
