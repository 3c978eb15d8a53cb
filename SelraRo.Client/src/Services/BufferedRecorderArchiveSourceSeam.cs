/*
 * Names a pair of recorder frames that the buffered player accepts as continuous across a GOP
 * boundary although their frame numbers do not follow. Each end is keyed the way the window
 * timing keys a frame: frame number, 16-bit clock and calendar second, so a frame from GOP
 * metadata and the timing pin of a painted picture of that frame give the same endpoint.
 */
using SelraRo.Contracts;

namespace SelraRo.Client.Services;

internal readonly record struct BufferedRecorderArchiveSourceSeam(
    BufferedRecorderArchiveSourceSeam.Endpoint Before,
    BufferedRecorderArchiveSourceSeam.Endpoint After)
{
    internal readonly record struct Endpoint(uint FrameNumber, ushort Clock16, long CalendarTicks)
    {
        public static Endpoint From(RecorderArchiveVideoFrameMetadata frame)
            => new(frame.FrameNumber, frame.Clock16, frame.SourceUtcSecond.UtcTicks);

        public static Endpoint From(BufferedRecorderArchiveWindowTiming.Pin pin)
            => new(pin.FrameNumber, pin.Clock16, pin.CalendarSecond.UtcTicks);
    }
}
