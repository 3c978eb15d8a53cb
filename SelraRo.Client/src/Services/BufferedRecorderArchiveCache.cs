/*
 * Holds compressed recorder GOPs in memory per view, and every instance shares one static pool
 * guarded by a single lock. Add validates a GOP, trims entries outside the timing horizon around
 * the cursor, evicts within the view until its byte, count and timing-frame limits fit, then
 * evicts across views until the shared 128 MiB and 512-entry limits fit. Eviction prefers
 * already-played entries and then those farthest from the cursor, and preserve mode restricts
 * eviction to played entries. Callers move the cursor and direction through UpdateCursor and
 * UpdateDirection, and Dispose returns the view's bytes to the shared pool.
 */
namespace SelraRo.Client.Services;

internal sealed class BufferedRecorderArchiveCache : IDisposable
{
    private const long GlobalLimit = 128L * 1024 * 1024;
    private const long TimingHorizonTicks = 4800000000L;
    private const int MaximumPinSamples = 32768;
    /// <summary>
    /// Every read or write of instance or static state happens under this one lock, so a view can
    /// safely evict another view's entries.
    /// </summary>
    private static readonly object CacheGate = new();
    private static readonly List<Entry> GlobalItems = [];
    /// <summary>
    /// The number of registered views sets each view's fair share in global eviction, so a view
    /// counts here from construction until Dispose.
    /// </summary>
    private static readonly HashSet<BufferedRecorderArchiveCache> ActiveCaches = [];
    internal const int MaximumTimingFrames = 16 * 1024;
    private static long _globalBytes;
    private static long _globalOrder;

    public BufferedRecorderArchiveCache(long limit) : this(limit, 1)
    {
    }

    public BufferedRecorderArchiveCache(long limit, int protocolVersion) : this(limit, protocolVersion, false)
    {
    }

    private readonly List<Entry> _items = [];
    private readonly long _limit;
    private readonly bool _boundTimingMetadata;
    private bool _preserveUnconsumed;
    private int _direction = 1;
    /// <summary>
    /// Sum of frame counts over stored entries, tracked only when timing metadata is bounded.
    /// </summary>
    private int _timingFrames;
    private DateTimeOffset _cursor;
    private bool _disposed;
    private long _bytes;

    public BufferedRecorderArchiveCache(long limit, int protocolVersion, bool preserveUnconsumed)
    {
        _limit = limit;
        // Horizon checks and the timing-frame budget are switched on by this flag alone.
        _boundTimingMetadata = BufferedRecorderArchiveWindowTiming.UsesRelativeTiming(protocolVersion);
        _preserveUnconsumed = preserveUnconsumed;
        lock (CacheGate)
        {
            ActiveCaches.Add(this);
        }
    }

    public void PreserveUnconsumed(bool value)
    {
        lock (CacheGate)
        {
            _preserveUnconsumed = value;
        }
    }

    public long Bytes
    {
        get
        {
            lock (CacheGate)
            {
                return _bytes;
            }
        }
    }

    public long Limit => _limit;
    public static long GlobalBytes
    {
        get
        {
            lock (CacheGate)
            {
                return _globalBytes;
            }
        }
    }

    /// <summary>
    /// Deduplication key built from start second, first frame number and payload length, so it
    /// requires at least one frame.
    /// </summary>
    private static string Key(SelraRo.Contracts.RecorderArchiveGop gop) =>
        $"{gop.Metadata.SourceStartUtcSecond.UtcTicks}:{gop.Metadata.Frames[0].FrameNumber}:{gop.Payload.Length}";

    public bool Add(SelraRo.Contracts.RecorderArchiveGop gop, DateTimeOffset cursor)
    {
        lock (CacheGate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _cursor = cursor;
            TrimTimingHorizon();
            if (gop.Payload.Length > _limit)
            {
                throw new InvalidDataException("A recorder GOP exceeds this view's compressed byte budget.");
            }

            // An empty frame list makes Min throw here when timing is bounded, and with unbounded
            // timing both bounds stay zero.
            var minimumCalendarTicks = _boundTimingMetadata ? gop.Metadata.Frames.Min(frame => frame.SourceUtcSecond.UtcTicks) : 0;
            var maximumCalendarTicks = _boundTimingMetadata ? gop.Metadata.Frames.Max(frame => frame.SourceUtcSecond.UtcTicks) : 0;
            if (!_preserveUnconsumed && _boundTimingMetadata && OutsideTimingHorizon(minimumCalendarTicks, maximumCalendarTicks, _cursor.UtcTicks))
            {
                return false;
            }

            // A duplicate is never stored twice, and the return value then mirrors the preserve
            // flag.
            if (_items.Any(entry => Key(entry.Gop) == Key(gop)))
            {
                return _preserveUnconsumed;
            }

            if (_boundTimingMetadata && gop.Metadata.Frames.Count > MaximumTimingFrames)
            {
                throw new InvalidDataException("A recorder GOP exceeds this view's timing metadata budget.");
            }

            // The count limit is 128 entries per view, and the loop stops early only when no
            // candidate is left, leaving earlier evictions in place.
            while (_items.Count > 0 && (_bytes + gop.Payload.Length > _limit || _items.Count >= 128 ||
                                        (_boundTimingMetadata && _timingFrames + gop.Metadata.Frames.Count > MaximumTimingFrames)))
            {
                // Played entries are taken first, then the ones farthest from the cursor, then the
                // oldest by Order, and preserve mode offers only played entries.
                var victim = _items.Where(entry => !_preserveUnconsumed || IsConsumed(entry))
                    .OrderByDescending(IsConsumed)
                    .ThenByDescending(entry => Math.Abs((entry.Gop.Metadata.SourceStartUtcSecond - _cursor).Ticks))
                    .ThenBy(entry => entry.Order)
                    .FirstOrDefault();
                if (victim is null)
                {
                    return false;
                }

                Remove(victim);
            }

            while (GlobalItems.Count > 0 && (_globalBytes + gop.Payload.Length > GlobalLimit || GlobalItems.Count >= 512))
            {
                // With four views the share is 32 MiB, so a view holding 40 MiB is over by 8 MiB
                // and is chosen before a view holding 30 MiB.
                var fairShare = GlobalLimit / Math.Max(1, ActiveCaches.Count);
                // Only views with at least one evictable entry qualify, which lets First below
                // always succeed, and the adding view itself may be chosen.
                var victim = ActiveCaches.Where(cache => cache._items.Any(entry => !cache._preserveUnconsumed || cache.IsConsumed(entry)))
                    .OrderByDescending(cache => Math.Max(0, cache._bytes - fairShare))
                    .ThenByDescending(cache => cache._bytes)
                    .ThenBy(cache => cache._items.Min(entry => entry.Order))
                    .FirstOrDefault();
                if (victim is null)
                {
                    return false;
                }

                Remove(victim._items.Where(entry => !victim._preserveUnconsumed || victim.IsConsumed(entry))
                    .OrderByDescending(victim.IsConsumed)
                    .ThenByDescending(entry => Math.Abs((entry.Gop.Metadata.SourceStartUtcSecond - victim._cursor).Ticks))
                    .ThenBy(entry => entry.Order).First());
            }

            // Order comes from a counter shared by all views, so it is unique and rising across
            // the whole pool.
            var entry = new Entry(this, gop, ++_globalOrder, minimumCalendarTicks, maximumCalendarTicks);
            _items.Add(entry);
            GlobalItems.Add(entry);
            _bytes += gop.Payload.Length;
            _globalBytes += gop.Payload.Length;
            if (_boundTimingMetadata)
            {
                _timingFrames += gop.Metadata.Frames.Count;
            }

            return true;
        }
    }

    public void UpdateCursor(DateTimeOffset cursor)
    {
        lock (CacheGate)
        {
            _cursor = cursor;
            TrimTimingHorizon();
        }
    }

    public void UpdateDirection(int direction)
    {
        lock (CacheGate)
        {
            // Any negative value means reverse playback, and zero or any positive value means
            // forward.
            _direction = direction < 0 ? -1 : 1;
        }
    }

    /// <summary>
    /// Going forward, an entry counts as played once its end plus two seconds is before the cursor,
    /// so with the cursor at 10:00:05 an entry ending 10:00:02 qualifies because 10:00:04 is
    /// earlier. Going in reverse, its start minus two seconds must be after the cursor.
    /// </summary>
    private bool IsConsumed(Entry entry) => _direction <= 0
        ? entry.Gop.Metadata.SourceStartUtcSecond.AddSeconds(-2) > _cursor
        : entry.Gop.Metadata.SourceEndUtcSecond.AddSeconds(2) < _cursor;

        public void TrimTimingReference(DateTimeOffset reference)
        {
            lock (CacheGate)
            {
                // Trims against a caller-given reference and leaves the stored cursor unchanged.
                TrimTimingHorizon(reference.UtcTicks);
            }
        }

        /// <summary>
        /// An entry is outside when any frame falls more than the horizon span before or after the
        /// reference.
        /// </summary>
        private static bool OutsideTimingHorizon(long minimum, long maximum, long reference)
            => minimum < reference - TimingHorizonTicks ||
                maximum > reference + TimingHorizonTicks;

        private void TrimTimingHorizon() => TrimTimingHorizon(_cursor.UtcTicks);

        private void TrimTimingHorizon(long reference)
        {
            if (_boundTimingMetadata)
            {
            // The matches are copied to an array because Remove changes the list while the query
            // is still reading it.
            foreach (var entry in _items.Where(entry => (!_preserveUnconsumed || IsConsumed(entry)) &&
                OutsideTimingHorizon(entry.MinimumCalendarTicks, entry.MaximumCalendarTicks, reference)).ToArray())
            {
                Remove(entry);
            }
        }
    }

    /// <summary>
    /// Updates the owner's counters together with the global ones, so callers must already hold
    /// CacheGate.
    /// </summary>
    private static void Remove(Entry entry)
    {
        entry.Owner._items.Remove(entry);
        GlobalItems.Remove(entry);
        entry.Owner._bytes -= entry.Gop.Payload.Length;
        _globalBytes -= entry.Gop.Payload.Length;
        if (entry.Owner._boundTimingMetadata)
        {
            entry.Owner._timingFrames -= entry.Gop.Metadata.Frames.Count;
        }
    }

    public IReadOnlyList<SelraRo.Contracts.RecorderArchiveGop> Items
    {
        get
        {
            lock (CacheGate)
            {
                // Returns a snapshot array, so callers may keep it after the lock is released.
                return _items.Select(entry => entry.Gop).ToArray();
            }
        }
    }

    public IReadOnlyList<BufferedRecorderArchiveWindowTiming.Pin> TimingPins
    {
        get
        {
            lock (CacheGate)
            {
                var count = 0;
                foreach (var entry in _items)
                {
                    if (!BufferedRecorderArchiveWindowTiming.IsReady(entry.Gop))
                    {
                        continue;
                    }

                    // Counts pins before building them, with a relative-timing GOP adding one per
                    // frame and any other GOP adding two. Unready GOPs are skipped, and checked
                    // arithmetic turns an overflow into an exception.
                    count = checked(count + (BufferedRecorderArchiveWindowTiming.UsesRelativeTiming(BufferedRecorderArchiveWindowTiming.ProtocolVersion(entry.Gop))
                        ? entry.Gop.Metadata.Frames.Count
                        : 2));
                    if (count > MaximumPinSamples)
                    {
                        throw new BufferedRecorderArchiveUnsupportedSourceTimingException(
                            "immutable_pin_metadata_budget");
                    }
                }

                return _items.SelectMany(entry => BufferedRecorderArchiveWindowTiming.Pins(entry.Gop)).ToArray();
            }
        }
    }

    public void DiscardUnmapped()
    {
        lock (CacheGate)
        {
            // Removes entries without ready timing whatever the preserve flag says.
            foreach (var entry in _items.Where(entry => !BufferedRecorderArchiveWindowTiming.IsReady(entry.Gop)).ToArray())
            {
                Remove(entry);
            }
        }
    }

    public void Clear()
    {
        lock (CacheGate)
        {
            // Clear leaves the view registered, so it still counts toward the fair-share divisor.
            foreach (var entry in _items.ToArray())
            {
                Remove(entry);
            }
        }
    }

    public void Dispose()
    {
        lock (CacheGate)
        {
            // A second call does nothing, and any later Add throws ObjectDisposedException.
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            foreach (var entry in _items.ToArray())
            {
                Remove(entry);
            }

            // Leaving the set raises the fair share of the remaining views.
            ActiveCaches.Remove(this);
        }
    }

    /// <summary>
    /// The calendar tick bounds are stored so horizon trimming does not have to rescan the frames.
    /// </summary>
    private sealed record Entry(BufferedRecorderArchiveCache Owner, SelraRo.Contracts.RecorderArchiveGop Gop, long Order,
        long MinimumCalendarTicks, long MaximumCalendarTicks);
}
