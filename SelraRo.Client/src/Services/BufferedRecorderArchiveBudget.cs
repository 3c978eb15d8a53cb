/*
 * Tracks decoded video memory against a per-player budget and a static process-wide total, and
 * defines a diagnostics record of playback state. A caller asks TryReserve for a byte count and
 * gets back either a disposable handle or null. Disposing the handle releases the bytes. Both
 * counters change only under one static lock, so every budget sees a consistent shared total.
 */
using System;
using System.Threading;

namespace SelraRo.Client.Services;
/// <summary>
/// Immutable snapshot of playback counters and stages; every parameter after State has a default,
/// so a caller can build one from the leading counters alone.
/// </summary>
public sealed record BufferedRecorderArchiveDiagnostics(
    Guid Generation,
    long CompressedBytes,
    long DecodedBytes,
    long GlobalDecodedBytes,
    int CachedGops,
    int PreparedGops,
    int ReadyFrames,
    int ActiveFetches,
    string State,
    long GlobalCompressedBytes = 0,
    int ProtocolVersion = 1,
    int Direction = 1,
    double Rate = 1,
    long? CursorRelativeClockMilliseconds = null,
    double? TargetRelativeClockMilliseconds = null,
    long? NextReadyRelativeClockMilliseconds = null,
    DateTimeOffset? CursorCalendarUtc = null,
    DateTimeOffset? NextReadySourceUtc = null,
    double LastPresentedAgeMilliseconds = 0,
    string FetchStage = "idle",
    string DecodeStage = "idle",
    string PresentationStage = "idle",
    string? WaitReasonCode = null,
    int ChunkOffset = 0,
    int ChunkSelectionCount = 0,
    long DecodeChunkPasses = 0,
    double FetchSeconds = 0,
    double DecodeSeconds = 0,
    double ReserveSourceSeconds = 0,
    int ReadyLowWatermark = 0,
    DateTimeOffset? NextRecordingBoundaryUtc = null);

/// <summary>
/// One bounded reservation budget for the *decoded* memory
/// of archive recorder playback. Each budget has its own limit, and
/// all budgets in the process together share a separate process-wide
/// ceiling. A reservation that would exceed either limit is refused.
/// </summary>
internal sealed class BufferedRecorderArchiveBudget
{
    /// <summary>
    /// A viewport switch keeps the previous player alive until every
    /// pending request has closed its owner.  Without a process-wide
    /// ceiling, transitional playback could retain unbounded
    /// decoded frames.
    /// </summary>
    private const long GlobalDecodedLimit = 128L * 1024L * 1024L;

    /// <summary>
    /// One lock for every instance, so each per-budget check and the shared total are tested and
    /// updated together.
    /// </summary>
    private static readonly object GlobalGate = new();
    private static long _globalDecodedBytes;
    private long _bytes;

    public BufferedRecorderArchiveBudget(long limit)
    {
        // For example, 1 MB becomes 4 MB and 200 MB becomes 128 MB, so no single budget can exceed
        // the process ceiling.
        Limit = Math.Clamp(limit, 4L * 1024L * 1024L, GlobalDecodedLimit);
    }

    public long Limit { get; }
    public long Used { get { lock (GlobalGate) return _bytes; } }
    public static long GlobalUsed { get { lock (GlobalGate) return _globalDecodedBytes; } }

    public IDisposable? TryReserve(long count)
    {
        lock (GlobalGate)
        {
            // A negative count is refused so it cannot lower the totals, and zero always succeeds.
            // With Limit 8 MB, 7 MB used and a 2 MB request, null is returned.
            if (count < 0 ||
                _bytes + count > Limit ||
                _globalDecodedBytes + count > GlobalDecodedLimit)
                return null;
            _bytes += count;
            _globalDecodedBytes += count;
            return new Reservation(this, count);
        }
    }

    private sealed class Reservation : IDisposable
    {
        private BufferedRecorderArchiveBudget _owner;
        private long _count;
        private int _disposed;

        public Reservation(BufferedRecorderArchiveBudget owner, long count)
        {
            _owner = owner;
            _count = count;
        }

        public void Dispose()
        {
            // Exchange makes a second Dispose return early, so the bytes are released only once.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            lock (GlobalGate)
            {
                _owner._bytes -= _count;
                _globalDecodedBytes -= _count;
            }
        }
    }
}
