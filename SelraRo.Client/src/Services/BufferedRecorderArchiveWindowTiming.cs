/*
 * Validates and maps the frame timing of one downloaded response of recorder GOPs under protocol
 * 1, 2 or 3. A Builder takes every frame as a point of frame number, 16-bit clock and calendar
 * second. It computes each point's millisecond offset from the response's first frame and narrows
 * the range of UTC anchors that keeps every frame inside its calendar window. Complete then seals
 * the builder and picks an anchor that agrees with pins and intervals cached from earlier
 * responses; under protocols 2 and 3 each GOP gets its own timing, held in an attachment
 * dictionary. Attach publishes timings per GOP in a weak table, which the static lookups
 * (MapFrameUtc, Pins, RelativeClockMilliseconds) consult, and unpublished GOPs fall back to the
 * plain protocol mapping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using SelraRo.Contracts;

namespace SelraRo.Client.Services
{
    /// <summary>
    /// Converts immutable source identity to one bounded representation contract.
    /// Bytes unknown to <see cref="Mappings"/> deliberately retain the historical
    /// protocol-1 mapping.
    /// </summary>
    public sealed class BufferedRecorderArchiveWindowTiming
    {
        /// <summary>
        /// Largest allowed distance between a pin's or provenance interval's calendar second and
        /// the response's first calendar second; references further away are rejected unless a
        /// relative clock already ties them in (see CompleteRelative).
        /// </summary>
        public static readonly TimeSpan MaximumReferenceDistance = TimeSpan.FromMinutes(10);
        /// <summary>
        /// An exact timing fact about one frame: its identity (number, clock, calendar second) and
        /// the UTC it mapped to. Pins from earlier responses are fed back into Complete, so the new
        /// anchor must agree with what was already mapped.
        /// </summary>
        public readonly record struct Pin(
            uint FrameNumber,
            ushort Clock16,
            DateTimeOffset CalendarSecond,
            DateTimeOffset SourceUtc)
        {
            /// <summary>
            /// Relative playback clock in milliseconds at this frame; Reference and Pins set it
            /// only under protocols 2 and 3.
            /// </summary>
            public long? RelativeClockMilliseconds { get; init; }
            /// <summary>
            /// Cadence of the response the pin came from; under protocol 3 it must equal the
            /// builder's rate, which Add fixes at 25.
            /// </summary>
            public int PresentationFramesPerSecond { get; init; }
        }

        /// <summary>
        /// Like Pin, but the frame's UTC is known only to lie in [LowerUtc, UpperUtc); that
        /// interval must itself sit inside the calendar window of its CalendarSecond, and it
        /// narrows the anchor range accordingly.
        /// </summary>
        public readonly record struct Interval(
            uint FrameNumber,
            ushort Clock16,
            DateTimeOffset CalendarSecond,
            DateTimeOffset LowerUtc,
            DateTimeOffset UpperUtc)
        {
            /// <summary>
            /// When present, fixes the relative anchor as this value minus the interval frame's
            /// offset, computed from LowerUtc.
            /// </summary>
            public long? RelativeClockMilliseconds { get; init; }
            public int PresentationFramesPerSecond { get; init; }
        }
        /// <summary>
        /// Frame identity used as the key for offsets; record equality compares number, clock and
        /// calendar ticks, so two frames sharing all three count as one point.
        /// </summary>
        private readonly record struct Point(uint Number, ushort Clock, long CalendarTicks)
        {
            public static Point From(RecorderArchiveVideoFrameMetadata frame)
                => new(frame.FrameNumber, frame.Clock16, frame.SourceUtcSecond.UtcTicks);
        }

        /// <summary>
        /// Published timing per GOP object. The weak table does not keep a GOP alive, and the first
        /// timing added for a GOP stays; Attach only checks later ones for the same protocol.
        /// </summary>
        private static readonly ConditionalWeakTable<RecorderArchiveGop, BufferedRecorderArchiveWindowTiming> Mappings = new();
        /// <summary>
        /// Gives each GOP object its own Guid on first request, so per-GOP attachments and shapes
        /// can be keyed without holding the GOP itself.
        /// </summary>
        private static readonly ConditionalWeakTable<RecorderArchiveGop, GopIdentity> Identities = new();
        private sealed class GopIdentity
        {
            public Guid Value { get; } = Guid.NewGuid();
        }

        /// <summary>
        /// _first and _last are the first and last frames this instance covers: the whole response
        /// under protocol 1, a single GOP under protocols 2 and 3.
        /// </summary>
        private readonly Point _first;
        private readonly Point _last;
        /// <summary>
        /// Request generation that every GOP passed to Map must carry.
        /// </summary>
        private readonly Guid _generation;
        /// <summary>
        /// Unsigned frame-number distance from _first to _last; MapCore rejects frames whose
        /// wrapped distance from _first exceeds it.
        /// </summary>
        private readonly uint _identitySpan;
        private readonly int _protocolVersion;
        private readonly int _presentationFramesPerSecond;
        /// <summary>
        /// UTC ticks assigned to _first; any frame maps to this plus its millisecond offset times
        /// 10,000.
        /// </summary>
        private readonly long _anchorTicks;
        /// <summary>
        /// Millisecond offset of _last from _first, and the largest offset MapCore accepts.
        /// </summary>
        private readonly long _lastOffset;
        /// <summary>
        /// Calendar-derived range [low, high) of anchors for _first; the chosen _anchorTicks always
        /// lies inside it.
        /// </summary>
        private readonly long _phaseLow;
        private readonly long _phaseHigh;
        /// <summary>
        /// Relative clock in milliseconds at _first; a frame's relative time is this plus its
        /// offset. When no pin or interval supplied one, it is set so the response's first frame
        /// reads zero.
        /// </summary>
        private readonly long _relativeAnchorMilliseconds;
        /// <summary>
        /// Per-GOP timings keyed by GopId, present only on the object CompleteRelative returns;
        /// Attach moves each entry into Mappings and drops the dictionary once it is empty.
        /// </summary>
        private Dictionary<Guid, BufferedRecorderArchiveWindowTiming>? _attachments;
        internal static Guid GopId(RecorderArchiveGop gop)
            => Identities.GetValue(gop, static _ => new GopIdentity()).Value;
        private BufferedRecorderArchiveWindowTiming(
            Point first,
            Point last,
            Guid generation,
            uint identitySpan,
            long anchor,
            long lastOffset,
            long low,
            long high,
            int protocolVersion,
            long relativeAnchor,
            int presentationFramesPerSecond = 0)
        {
            _first = first;
            _last = last;
            _generation = generation;
            _identitySpan = identitySpan;
            _anchorTicks = anchor;
            _lastOffset = lastOffset;
            _phaseLow = low;
            _phaseHigh = high;
            _protocolVersion = protocolVersion;
            _relativeAnchorMilliseconds = relativeAnchor;
            _presentationFramesPerSecond = presentationFramesPerSecond;
        }
        /// <summary>
        /// Pin for _last as this timing placed it, usable as a reference for the next response; its
        /// relative clock is filled only under protocols 2 and 3.
        /// </summary>
        public Pin Reference => new(_last.Number, _last.Clock, new DateTimeOffset(_last.CalendarTicks, TimeSpan.Zero), new DateTimeOffset(checked(_anchorTicks + _lastOffset * TimeSpan.TicksPerMillisecond), TimeSpan.Zero))
        {
            RelativeClockMilliseconds = UsesRelativeTiming(_protocolVersion) ? checked(_relativeAnchorMilliseconds + _lastOffset) : null,
            PresentationFramesPerSecond = _presentationFramesPerSecond
        };

        /// <summary>
        /// Protocol-1 shorthand for CreateVersioned.
        /// </summary>
        public static BufferedRecorderArchiveWindowTiming Create(IReadOnlyList<RecorderArchiveGop> gops)
            => CreateVersioned(gops, 1);

        public static BufferedRecorderArchiveWindowTiming CreateVersioned(
            IReadOnlyList<RecorderArchiveGop> gops,
            int protocolVersion)
        {
            // Builds, seals and publishes in one step, passing Complete the pins already cached
            // for these GOPs so a re-fetched GOP keeps its earlier UTC.
            var builder = new Builder(protocolVersion);
            foreach (var gop in gops)
                builder.Add(gop);
            // Pins is read before any Attach below, so it sees only mappings from earlier
            // responses; GOPs never published contribute no pins.
            var timing = builder.Complete(gops.SelectMany(Pins).ToArray());
            // Attach runs only after Complete, so GOPs are published only with a sealed timing; if
            // one Attach throws, the GOPs attached before it stay published.
            foreach (var gop in gops)
                timing.Attach(gop);
            return timing;
        }

        /// <summary>
        /// Evaluates each frame against the timing object that owns the GOP's
        /// original shape.
        /// </summary>
        public DateTimeOffset Map(RecorderArchiveGop gop, RecorderArchiveVideoFrameMetadata frame)
        {
            // The frame must be in this GOP's own frame list and the GOP must come from the same
            // request generation, otherwise no mapping is attempted.
            if (gop.Metadata.Generation != _generation ||
                !gop.Metadata.Frames.Contains(frame))
                throw new InvalidDataException("Frame does not belong to this source timing response.");
            // ContextFor picks the per-GOP timing under protocols 2 and 3, so the offset is
            // measured from that GOP's own first frame.
            return ContextFor(gop).MapCore(frame);
        }

        public long MapRelativeClockMilliseconds(
            RecorderArchiveGop gop,
            RecorderArchiveVideoFrameMetadata frame)
        {
            // Called only for its checks; the UTC result is discarded.
            Map(gop, frame);
            var context = ContextFor(gop);
            // Relative clock is the context's anchor at its first frame plus the frame's offset
            // from that frame; for example an anchor of 5,000 ms and an offset of 40 ms give 5,040
            // ms.
            return checked(context._relativeAnchorMilliseconds +
                Offset(context._first, Point.From(frame), _protocolVersion, context._presentationFramesPerSecond));
        }

        /// <summary>
        /// Lookup order: this object's pending attachment for the GOP, then the timing already
        /// published for it, then this object itself.
        /// </summary>
        private BufferedRecorderArchiveWindowTiming ContextFor(RecorderArchiveGop gop)
            => _attachments?.TryGetValue(GopId(gop), out var exact) == true
                ? exact
                : (Mappings.TryGetValue(gop, out var fallback) ? fallback : this);

        private DateTimeOffset MapCore(RecorderArchiveVideoFrameMetadata frame)
        {
            var point = Point.From(frame);
            // Offset is measured in milliseconds from _first, so a frame earlier than _first gives
            // a negative offset and is rejected below.
            var offset = Offset(_first, point, _protocolVersion, _presentationFramesPerSecond);
            // Unsigned subtraction: a frame number below _first's wraps to a huge distance and
            // fails the span test.
            var identityDistance = point.Number - _first.Number;
            if (identityDistance > _identitySpan || offset < 0 || offset > _lastOffset)
                throw new BufferedRecorderArchiveUnsupportedSourceTimingException("outside_response_span");
            // Milliseconds to ticks at 10,000 per millisecond; checked arithmetic throws rather
            // than wrapping on an extreme anchor.
            var ticks = checked(_anchorTicks + offset * TimeSpan.TicksPerMillisecond);
            // Even inside the span, the mapped time must still fall within this frame's own
            // calendar window.
            var (calendarLow, calendarHigh) = CalendarBounds(point, _protocolVersion);
            if (ticks < calendarLow || ticks >= calendarHigh)
                throw new BufferedRecorderArchiveUnsupportedSourceTimingException("outside_calendar_second");
            return new DateTimeOffset(ticks, TimeSpan.Zero);
        }

        internal void Attach(RecorderArchiveGop gop)
        {
            // A pending per-GOP timing takes precedence: it is removed from the dictionary and
            // attached in its own right, which takes the Mappings path below because that timing
            // has no attachments of its own.
            if (_attachments?.Remove(GopId(gop), out var exact) == true)
            {
                exact.Attach(gop);
                if (_attachments.Count == 0) _attachments = null;
                return;
            }
            // A GOP already published keeps its first timing; attaching it again under the same
            // protocol changes nothing.
            if (Mappings.TryGetValue(gop, out var existing))
            {
                if (existing._protocolVersion != _protocolVersion)
                    throw new InvalidDataException("A GOP cannot be reinterpreted with another source time model.");
                return;
            }

            // Publish only when both boundary frames satisfy this response's contract.
            Map(gop, gop.Metadata.Frames[0]);
            Map(gop, gop.Metadata.Frames[^1]);
            // Reached only when no entry exists, so ConditionalWeakTable.Add does not meet a
            // duplicate key here.
            Mappings.Add(gop, this);
        }

        /// <summary>
        /// True once any timing has been published for this GOP object.
        /// </summary>
        internal static bool IsReady(RecorderArchiveGop gop) => Mappings.TryGetValue(gop, out _);

        /// <summary>
        /// Unpublished GOPs report protocol 1.
        /// </summary>
        internal static int ProtocolVersion(RecorderArchiveGop gop)
            => Mappings.TryGetValue(gop, out var timing) ? timing._protocolVersion : 1;

        internal static bool UsesRelativeTiming(int protocolVersion) =>
            protocolVersion is 2 or 3;

        /// <summary>
        /// Published GOPs map through their timing; others use the protocol-1 mapping of the GOP's
        /// own metadata.
        /// </summary>
        internal static DateTimeOffset MapFrameUtc(
            RecorderArchiveGop gop,
            RecorderArchiveVideoFrameMetadata frame)
            => Mappings.TryGetValue(gop, out var timing)
                ? timing.MapCore(frame)
                : RecorderArchiveGopProtocol.MapFrameUtc(gop.Metadata, frame);

        /// <summary>
        /// Null for unpublished GOPs and under protocol 1; otherwise goes through
        /// MapRelativeClockMilliseconds, which also validates the frame.
        /// </summary>
        internal static long? RelativeClockMilliseconds(RecorderArchiveGop gop, RecorderArchiveVideoFrameMetadata frame)
            => Mappings.TryGetValue(gop, out var timing) && UsesRelativeTiming(timing._protocolVersion) ? timing.MapRelativeClockMilliseconds(gop, frame) : null;

        internal static IReadOnlyList<Pin> Pins(RecorderArchiveGop gop)
        {
            if (!Mappings.TryGetValue(gop, out var timing))
                return Array.Empty<Pin>();
            // Under protocols 2 and 3 every frame becomes a pin, so a later response can match any
            // of its frames exactly; under protocol 1 only the first and last frames are pinned.
            if (UsesRelativeTiming(timing._protocolVersion))
                return gop.Metadata.Frames.Select(frame => new Pin(
                    frame.FrameNumber,
                    frame.Clock16,
                    frame.SourceUtcSecond,
                    timing.MapCore(frame))
                {
                    RelativeClockMilliseconds = checked(timing._relativeAnchorMilliseconds + Offset(timing._first, Point.From(frame), timing._protocolVersion, timing._presentationFramesPerSecond)),
                    PresentationFramesPerSecond = timing._presentationFramesPerSecond
                }).ToArray();
            var first = gop.Metadata.Frames[0];
            var last = gop.Metadata.Frames[^1];
            return
            [
                new Pin(first.FrameNumber, first.Clock16, first.SourceUtcSecond, timing.MapCore(first))
                {
                    // Always null here, because this branch runs only when the published timing is
                    // protocol 1, where RelativeClockMilliseconds returns null.
                    RelativeClockMilliseconds = RelativeClockMilliseconds(gop, first)
                },
                new Pin(last.FrameNumber, last.Clock16, last.SourceUtcSecond, timing.MapCore(last))
                {
                    RelativeClockMilliseconds = RelativeClockMilliseconds(gop, last)
                }
            ];
        }

        /// <summary>
        /// Window, in UTC ticks as [Low, High), that a frame's mapped time must fall in. Protocol 1
        /// uses exactly the calendar second; protocols 2 and 3 allow half a second either side,
        /// with High one tick past, so calendar second 12:00:05 gives 12:00:04.5 to 12:00:06.5
        /// inclusive.
        /// </summary>
        private static (long Low, long High) CalendarBounds(Point point, int protocolVersion)
        {
            if (protocolVersion == 1)
                return (point.CalendarTicks, point.CalendarTicks + TimeSpan.TicksPerSecond);
            var centre = checked(point.CalendarTicks + TimeSpan.TicksPerSecond / 2);
            return (centre - TimeSpan.TicksPerSecond, centre + TimeSpan.TicksPerSecond + 1);
        }

        /// <summary>
        /// Milliseconds from first to frame. Protocol 3 derives the value from frame numbers and
        /// cadence; protocols 1 and 2 unwrap the 16-bit clock, choosing the count of 65,536 ms
        /// wraps that best fits the calendar difference.
        /// </summary>
        private static long Offset(Point first, Point frame, int protocolVersion, int presentationFramesPerSecond = 0)
        {
            // Calendar difference in whole milliseconds, the coarse reference the clock or cadence
            // must agree with.
            var calendar = (frame.CalendarTicks - first.CalendarTicks) / TimeSpan.TicksPerMillisecond;
            if (protocolVersion == 3)
            {
                long expected;
                try { expected = RecorderArchiveGopProtocolV3.GetRelativeOffsetMilliseconds(first.Number, frame.Number, presentationFramesPerSecond); }
                catch (RecorderArchiveUnsupportedTimingException exception) { throw new BufferedRecorderArchiveUnsupportedCadenceProfileException(exception.ReasonCode, exception); }
                // Under protocol 3 the cadence-derived offset may drift at most 2 s from the
                // calendar difference.
                if (Math.Abs(expected - calendar) > 2_000)
                    throw new BufferedRecorderArchiveUnsupportedCadenceProfileException("frame_cadence_calendar_discontinuity");
                return expected;
            }
            // Example: first clock 65,000, frame clock 500, calendar difference 1,000 ms;
            // clockDelta is -64,500, (1,000 + 64,500) / 65,536 rounds to 1 wrap, so the offset is
            // 1,036 ms, 36 ms off the calendar, which passes.
            var clockDelta = (long)frame.Clock - first.Clock;
            var wraps = (long)Math.Round((calendar - clockDelta) / 65_536d, MidpointRounding.AwayFromZero);
            var offset = checked(clockDelta + wraps * 65_536);
            // Protocol 1 needs the unwrapped offset within 1 s (exclusive) of the calendar
            // difference; protocol 2 allows up to 2 s inclusive, matching its wider calendar
            // window.
            return (protocolVersion == 1
                    ? Math.Abs(offset - calendar) < 1_000
                    : Math.Abs(offset - calendar) <= 2_000)
                ? offset
                : throw new BufferedRecorderArchiveUnsupportedSourceTimingException("clock_calendar_discontinuity");
        }
        /// <summary>
        /// Accumulates one response's frames, with all offsets measured from the very first frame
        /// added. Add may be called many times; the first Complete seals the builder, and any later
        /// Add or Complete throws.
        /// </summary>
        public sealed class Builder
        {
            /// <summary>
            /// Per-response limits: total frames, GOPs, frame-number span (2^24) and source span
            /// (120 s from the first frame).
            /// </summary>
            private const int MaximumFrames = 32_768;
            private const int MaximumGops = 4_096;
            private const uint MaximumFrameNumberSpan = 0x0100_0000;
            private const long MaximumSourceSpanMilliseconds = 120_000;
            /// <summary>
            /// Every added point mapped to its offset from _first in milliseconds; a repeated point
            /// is rejected.
            /// </summary>
            private readonly Dictionary<Point, long> _points = [];
            /// <summary>
            /// Per-GOP point lists in Add order, kept only under protocols 2 and 3 for
            /// CompleteRelative.
            /// </summary>
            private readonly List<(Guid Id, Point[] Points)> _shapes = [];
            private Point? _first;
            private Point? _last;
            private Guid _generation;
            /// <summary>
            /// Together with _high, bounds as [_low, _high) the UTC ticks that _first may map to;
            /// each frame shrinks the range so that frame stays inside its calendar window.
            /// </summary>
            private long _low = long.MinValue;
            private long _high = long.MaxValue;
            /// <summary>
            /// Offset of the most recently added frame; each new frame must exceed it.
            /// </summary>
            private long _lastOffset;
            private int _gops;
            private bool _complete;
            private readonly int _protocolVersion;
            /// <summary>
            /// Set by the first GOP under protocol 3 and zero otherwise.
            /// </summary>
            private int _presentationFramesPerSecond;

            /// <summary>
            /// Calendar second of the first frame added, or null before any frame.
            /// </summary>
            internal DateTimeOffset? FirstCalendarSecond
                => _first is { } first ? new DateTimeOffset(first.CalendarTicks, TimeSpan.Zero) : null;

            public Builder() : this(1)
            {
            }

            public Builder(int protocolVersion)
            {
                // Only protocols 1, 2 and 3 are accepted.
                if (protocolVersion is not (1 or 2 or 3))
                    throw new ArgumentOutOfRangeException(nameof(protocolVersion));
                _protocolVersion = protocolVersion;
            }

            public void Add(RecorderArchiveGop gop)
            {
                if (_complete)
                    throw new InvalidOperationException("Source timing response is already sealed.");
                // The protocol's own validator checks the GOP first; its failures are rethrown
                // with the validator's reason code, as cadence errors under protocol 3 and as
                // source-timing errors otherwise.
                try { if (_protocolVersion == 3) RecorderArchiveGopProtocolV3.Validate(gop); else if (_protocolVersion == 2) RecorderArchiveGopProtocolV2.Validate(gop); else RecorderArchiveGopProtocol.Validate(gop); }
                catch (RecorderArchiveUnsupportedTimingException exception)
                {
                    if (_protocolVersion == 3) throw new BufferedRecorderArchiveUnsupportedCadenceProfileException(exception.ReasonCode, exception);
                    throw new BufferedRecorderArchiveUnsupportedSourceTimingException("v2_" + exception.ReasonCode, exception);
                }
                if (_protocolVersion == 3)
                {
                    var rate = gop.Metadata.PresentationFramesPerSecond;
                    // Protocol 3 accepts only 25 frames per second, and every later GOP must match
                    // the first.
                    if (rate != RecorderArchiveGopProtocolV3.SupportedFramesPerSecond || (_presentationFramesPerSecond != 0 && _presentationFramesPerSecond != rate))
                        throw new BufferedRecorderArchiveUnsupportedCadenceProfileException("unsupported_presentation_cadence");
                    _presentationFramesPerSecond = rate;
                }
                // A GOP already published under another protocol cannot join this response.
                if (Mappings.TryGetValue(gop, out var existing) &&
                    existing._protocolVersion != _protocolVersion)
                    throw new InvalidDataException("Source timing response mixes negotiated time models.");
                // The GOP counter rises before the test, and the frame total counts this GOP's
                // frames before any of them are added.
                if (++_gops > MaximumGops ||
                    _points.Count + gop.Metadata.Frames.Count > MaximumFrames)
                    throw new BufferedRecorderArchiveUnsupportedSourceTimingException("response_metadata_budget");
                // Generation is compared only once a frame exists, so the first GOP sets it.
                if (_first is not null && _generation != gop.Metadata.Generation)
                    throw new InvalidDataException("Source timing response mixes request generations.");
                _generation = gop.Metadata.Generation;
                foreach (var frame in gop.Metadata.Frames)
                {
                    var point = Point.From(frame);
                    // The first frame of the first GOP becomes the reference for every offset.
                    _first ??= point;
                    var first = _first.Value;
                    var offset = Offset(first, point, _protocolVersion, _presentationFramesPerSecond);
                    // Unsigned: a frame number behind the first one wraps to a large value and
                    // fails the span test.
                    var identityDistance = point.Number - first.Number;
                    // Per frame: offset in [0, 120,000] ms and frame number within 2^24 after the
                    // first; against the previous frame: strictly larger offset, frame number 1 to
                    // 2^24 ahead (wrap allowed), and under protocol 1 no earlier calendar second.
                    if (offset < 0 || offset > MaximumSourceSpanMilliseconds ||
                        identityDistance > MaximumFrameNumberSpan ||
                        (_last is { } previous &&
                        ((_protocolVersion == 1 && point.CalendarTicks < previous.CalendarTicks) ||
                         offset <= _lastOffset ||
                         point.Number - previous.Number is > MaximumFrameNumberSpan or 0)))
                        throw new BufferedRecorderArchiveUnsupportedSourceTimingException("non_monotonic_source_identity_or_clock");
                    // The anchor must satisfy calendarLow <= anchor + ticks < calendarHigh, so
                    // each frame limits it to [calendarLow - ticks, calendarHigh - ticks).
                    // Protocol 1 example: calendar second C and offset 400 ms give an anchor in [C
                    // - 0.4 s, C + 0.6 s).
                    var ticks = checked(offset * TimeSpan.TicksPerMillisecond);
                    var (calendarLow, calendarHigh) = CalendarBounds(point, _protocolVersion);
                    _low = Math.Max(_low, calendarLow - ticks);
                    _high = Math.Min(_high, calendarHigh - ticks);
                    // Protocols 1 and 3 reject an empty anchor range at once; under protocol 2 the
                    // per-GOP calendar ranges are checked in CompleteRelative.
                    if (_protocolVersion == 3 && _low >= _high)
                        throw new BufferedRecorderArchiveUnsupportedCadenceProfileException("source_cadence_response_phase_empty");
                    if ((_protocolVersion == 1 && _high <= _low) || !_points.TryAdd(point, offset))
                        throw new BufferedRecorderArchiveUnsupportedSourceTimingException("empty_response_phase_intersection");
                    _last = point;
                    _lastOffset = offset;
                }
                // Each GOP's own points are kept so it can receive its own anchor.
                if (UsesRelativeTiming(_protocolVersion))
                    _shapes.Add((GopId(gop), gop.Metadata.Frames.Select(Point.From).ToArray()));
            }

            /// <summary>
            /// Seals without an extra reference pin.
            /// </summary>
            public BufferedRecorderArchiveWindowTiming Complete(IReadOnlyList<Pin> existingPins)
                => Complete(existingPins, null);

            /// <summary>
            /// Routes protocols 2 and 3 to the per-GOP path and protocol 1 to the single-anchor
            /// path; provenance is an exact pin for one more reference frame.
            /// </summary>
            public BufferedRecorderArchiveWindowTiming Complete(
                IReadOnlyList<Pin> existingPins,
                Pin? provenance)
                => UsesRelativeTiming(_protocolVersion)
                    ? CompleteRelative(existingPins, provenance, null, null)
                    : CompleteCore(existingPins, provenance, null, null);

            /// <summary>
            /// Seals when only some GOPs of the response still need a mapping; their times must fit
            /// around the cached pins, and the reference is only an interval.
            /// </summary>
            public BufferedRecorderArchiveWindowTiming CompleteDisjoint(
                IReadOnlyList<Pin> existingPins,
                Interval? provenance,
                IReadOnlyList<RecorderArchiveGop> unmappedGops)
            {
                if (UsesRelativeTiming(_protocolVersion))
                {
                    // Every listed GOP must consist entirely of points already added to this
                    // builder.
                    foreach (var unmapped in unmappedGops)
                        if (!Contains(unmapped))
                            throw new InvalidDataException("Unmapped GOP does not belong to the sealed response.");
                    return CompleteRelative(
                        existingPins,
                        null,
                        provenance,
                        unmappedGops.Select(GopId).ToHashSet());
                }

                // Under protocol 1 the listed GOPs' points are the ones the cached pins must
                // bracket.
                var assignPoints = new HashSet<Point>();
                foreach (var unmapped in unmappedGops)
                {
                    if (!Contains(unmapped))
                        throw new InvalidDataException("Unmapped GOP does not belong to the sealed response.");
                    foreach (var frame in unmapped.Metadata.Frames)
                        assignPoints.Add(Point.From(frame));
                }
                return CompleteCore(existingPins, null, provenance, assignPoints);
            }

            private BufferedRecorderArchiveWindowTiming CompleteRelative(
                IReadOnlyList<Pin> existingPins,
                Pin? exactReference,
                Interval? provenance,
                HashSet<Guid>? assignedIds)
            {
                // Sealed before any check, so a failed Complete still leaves the builder unusable.
                if (_complete) throw new InvalidOperationException("Source timing response is already sealed.");
                _complete = true;
                if (_first is null || _last is null || _points.Count == 0)
                    throw new BufferedRecorderArchiveUnsupportedSourceTimingException("isolated_source_clock");
                // Cached pins are capped at the same budget as frames.
                if (existingPins.Count > MaximumFrames)
                    throw new BufferedRecorderArchiveUnsupportedSourceTimingException("immutable_pin_metadata_budget");
                // Relative clock at the response's first frame, learned from pins or provenance;
                // every source must agree on it.
                long? relativeAnchor = null;
                if (provenance is { } interval)
                {
                    // The interval must share the builder's cadence and be a non-empty range
                    // inside its frame's calendar window.
                    ValidateCadenceReference(interval.PresentationFramesPerSecond);
                    var evidence = CalendarBounds(new Point(interval.FrameNumber, interval.Clock16, interval.CalendarSecond.UtcTicks), _protocolVersion);
                    if (interval.LowerUtc >= interval.UpperUtc ||
                        interval.LowerUtc.UtcTicks < evidence.Low ||
                        interval.UpperUtc.UtcTicks > evidence.High)
                        throw new BufferedRecorderArchiveUnsupportedSourceTimingException("invalid_source_reference_interval");
                }
                var references = exactReference is { } reference ? new[] { reference } : Array.Empty<Pin>();
                // Pins are deduplicated, validated and given offsets by ReferenceOffset, then
                // sorted by offset so a frame's neighbours can be found by binary search.
                var currentPins = existingPins.Concat(references).Distinct().Select(pin => (pin, offset: ReferenceOffset(pin))).OrderBy(item => item.offset).ToArray();
                var pinsByNumber = new Dictionary<uint, Pin>();
                foreach (var current in currentPins)
                {
                    RememberRelativeAnchor(current.pin.RelativeClockMilliseconds, current.offset);
                    // Pins for the same frame number must agree on clock, calendar second and UTC.
                    if (pinsByNumber.TryGetValue(current.pin.FrameNumber, out var known) &&
                        (known.Clock16 != current.pin.Clock16 ||
                         known.CalendarSecond != current.pin.CalendarSecond ||
                         known.SourceUtc != current.pin.SourceUtc))
                        throw new BufferedRecorderArchiveUnsupportedSourceTimingException("source_reference_identity_discontinuity");
                    pinsByNumber[current.pin.FrameNumber] = current.pin;
                }
                if (provenance is { } reported)
                {
                    // An interval more than 10 minutes from the first frame is accepted only if a
                    // relative anchor is already known and some pin with a relative clock lies
                    // within 8 minutes, and it then adds nothing; nearer intervals contribute
                    // their relative clock at the offset of LowerUtc.
                    if (Math.Abs(reported.CalendarSecond.UtcTicks - _first.Value.CalendarTicks) > MaximumReferenceDistance.Ticks)
                    {
                        if (relativeAnchor is null || !currentPins.Any(item =>
                                item.pin.RelativeClockMilliseconds is not null &&
                                Math.Abs(item.pin.CalendarSecond.UtcTicks - _first.Value.CalendarTicks) <= TimeSpan.FromMinutes(8).Ticks))
                            throw new BufferedRecorderArchiveUnsupportedSourceTimingException("source_reference_too_distant");
                    }
                    else
                    {
                        var intervalOffset = ReferenceOffset(new Pin(reported.FrameNumber, reported.Clock16, reported.CalendarSecond, reported.LowerUtc)
                        {
                            PresentationFramesPerSecond = reported.PresentationFramesPerSecond
                        });
                        RememberRelativeAnchor(reported.RelativeClockMilliseconds, intervalOffset);
                    }
                }
                // A lone frame or a zero-length response is usable only with a relative anchor
                // from outside.
                if ((_points.Count < 2 || _lastOffset <= 0) && relativeAnchor is null)
                    throw new BufferedRecorderArchiveUnsupportedSourceTimingException("isolated_source_clock");
                // Pins ordered by offset must also rise in frame number, and two pins at the same
                // offset must be identical.
                for (var index = 1; index < currentPins.Length; index++)
                {
                    var before = currentPins[index - 1];
                    var after = currentPins[index];
                    if (before.offset == after.offset && before.pin != after.pin)
                        throw new BufferedRecorderArchiveUnsupportedSourceTimingException("incompatible_immutable_source_order");
                    if (before.offset < after.offset)
                        ProveIdentityOrder(before.pin.FrameNumber, after.pin.FrameNumber);
                }
                // Every frame of this response must agree with any pin carrying its frame number.
                foreach (var point in _points.Keys)
                {
                    if (pinsByNumber.TryGetValue(point.Number, out var known) &&
                        (known.Clock16 != point.Clock || known.CalendarSecond.UtcTicks != point.CalendarTicks))
                        throw new BufferedRecorderArchiveUnsupportedSourceTimingException("source_reference_identity_discontinuity");
                }
                // Only the listed GOPs' shapes get phases; an empty selection falls back to all
                // shapes.
                var shapes = _shapes.Where(shape => assignedIds is null || assignedIds.Contains(shape.Id)).ToArray();
                if (shapes.Length == 0)
                    shapes = _shapes.ToArray();
                // Already sorted, because currentPins is ordered by offset.
                var offsets = currentPins.Select(item => item.offset).ToArray();
                var phases = new List<GopPhase>(shapes.Length);
                foreach (var shape in shapes)
                {
                    // low and high narrow the anchor of the response's first frame using exact
                    // pins, while headerLow and headerHigh use only this GOP's calendar windows.
                    var low = long.MinValue;
                    var high = long.MaxValue;
                    var headerLow = long.MinValue;
                    var headerHigh = long.MaxValue;
                    foreach (var point in shape.Points)
                    {
                        var offset = _points[point];
                        var ticks = checked(offset * TimeSpan.TicksPerMillisecond);
                        var (calendarLow, calendarHigh) = CalendarBounds(point, _protocolVersion);
                        headerLow = Math.Max(headerLow, calendarLow - ticks);
                        headerHigh = Math.Min(headerHigh, calendarHigh - ticks);
                        if (pinsByNumber.TryGetValue(point.Number, out var known) &&
                            (known.Clock16 != point.Clock || known.CalendarSecond.UtcTicks != point.CalendarTicks))
                            throw new BufferedRecorderArchiveUnsupportedSourceTimingException("source_reference_identity_discontinuity");
                        // A pin at the same offset must be the same frame, and it fixes the anchor
                        // to a single tick: pin UTC minus the frame's offset.
                        var index = Array.BinarySearch(offsets, offset);
                        if (index >= 0)
                        {
                            var pin = currentPins[index].pin;
                            if (new Point(pin.FrameNumber, pin.Clock16, pin.CalendarSecond.UtcTicks) != point)
                                throw new BufferedRecorderArchiveUnsupportedSourceTimingException("source_reference_identity_discontinuity");
                            var anchor = checked(pin.SourceUtc.UtcTicks - ticks);
                            low = Math.Max(low, anchor);
                            high = Math.Min(high, checked(anchor + 1));
                            continue;
                        }
                        // With no pin at this offset, the frame number must lie strictly between
                        // those of the neighbouring pins in offset order.
                        var insertionRank = ~index;
                        if (insertionRank > 0)
                            ProveIdentityOrder(currentPins[insertionRank - 1].pin.FrameNumber, point.Number);
                        if (insertionRank < currentPins.Length)
                            ProveIdentityOrder(point.Number, currentPins[insertionRank].pin.FrameNumber);
                    }
                    low = Math.Max(low, headerLow);
                    high = Math.Min(high, headerHigh);
                    // Empty when the pins disagree with one another or with the GOP's calendar
                    // windows.
                    if (low >= high)
                        throw new BufferedRecorderArchiveUnsupportedSourceTimingException("incompatible_immutable_gop_phase");
                    phases.Add(new GopPhase(
                        shape.Id,
                        shape.Points[0],
                        shape.Points[^1],
                        _points[shape.Points[0]],
                        _points[shape.Points[^1]],
                        low,
                        high,
                        headerLow,
                        headerHigh));
                }
                // GOPs, in Add order, must advance in both frame number and offset.
                for (var index = 1; index < phases.Count; index++)
                {
                    var before = phases[index - 1];
                    var after = phases[index];
                    ProveIdentityOrder(before.Last.Number, after.First.Number);
                    if (checked((after.FirstOffset - before.LastOffset) * TimeSpan.TicksPerMillisecond) <= 0)
                        throw new BufferedRecorderArchiveUnsupportedSourceTimingException("non_monotonic_source_identity_or_clock");
                }
                var timings = new Dictionary<Guid, BufferedRecorderArchiveWindowTiming>();
                foreach (var phase in phases)
                {
                    if (phase.Low >= phase.High)
                        throw new BufferedRecorderArchiveUnsupportedSourceTimingException("incompatible_immutable_gop_seam");
                    // Midpoint of the allowed anchor range, rounded down; a single-tick range from
                    // a pin yields that pin's anchor.
                    var chosen = phase.Low + (phase.High - phase.Low) / 2;
                    if (chosen >= phase.High)
                        throw new BufferedRecorderArchiveUnsupportedSourceTimingException("incompatible_immutable_gop_seam");
                    phase.Chosen = chosen;
                    // Each GOP's timing is rebased on its own first frame: anchor and bounds shift
                    // by that frame's offset, and its relative anchor becomes the response anchor
                    // plus that offset.
                    var firstTicks = checked(phase.FirstOffset * TimeSpan.TicksPerMillisecond);
                    var timing = new BufferedRecorderArchiveWindowTiming(
                        phase.First,
                        phase.Last,
                        _generation,
                        phase.Last.Number - phase.First.Number,
                        checked(chosen + firstTicks),
                        phase.LastOffset - phase.FirstOffset,
                        checked(phase.HeaderLow + firstTicks),
                        checked(phase.HeaderHigh + firstTicks),
                        _protocolVersion,
                        checked(relativeAnchor.GetValueOrDefault() + phase.FirstOffset),
                        _presentationFramesPerSecond);
                    // shapes and phases share one order, so timings.Count indexes this phase's
                    // shape; every frame is rechecked against its calendar window at the chosen
                    // anchor.
                    foreach (var point in shapes[timings.Count].Points)
                    {
                        var ticks = checked(chosen + _points[point] * TimeSpan.TicksPerMillisecond);
                        var (calendarLow, calendarHigh) = CalendarBounds(point, _protocolVersion);
                        if (ticks < calendarLow || ticks >= calendarHigh)
                            throw new BufferedRecorderArchiveUnsupportedSourceTimingException("outside_calendar_second");
                    }
                    timings.Add(phase.Id, timing);
                }
                // The returned object copies the last GOP's timing, so lookups for GOPs it has no
                // attachment for behave as that GOP, and it carries all per-GOP timings for Attach
                // and ContextFor.
                var last = timings[phases[^1].Id];
                return new BufferedRecorderArchiveWindowTiming(
                    last._first,
                    last._last,
                    last._generation,
                    last._identitySpan,
                    last._anchorTicks,
                    last._lastOffset,
                    last._phaseLow,
                    last._phaseHigh,
                    _protocolVersion,
                    last._relativeAnchorMilliseconds,
                    _presentationFramesPerSecond)
                {
                    _attachments = timings
                };

                // Relative anchor is the relative clock minus the offset, so a clock of 12,040 ms
                // at offset 40 ms gives 12,000 ms; a different value from another source throws.
                void RememberRelativeAnchor(long? milliseconds, long offset)
                {
                    if (milliseconds is null) return;
                    var anchor = checked(milliseconds.Value - offset);
                    if (relativeAnchor is { } existing && existing != anchor)
                        throw new BufferedRecorderArchiveUnsupportedSourceTimingException("immutable_relative_clock_conflict");
                    relativeAnchor = anchor;
                }
            }

            /// <summary>
            /// Validates a cached pin against this response and returns its offset from the first
            /// frame, which is negative for a pin before it.
            /// </summary>
            private long ReferenceOffset(Pin reference)
            {
                ValidateCadenceReference(reference.PresentationFramesPerSecond);
                var point = new Point(reference.FrameNumber, reference.Clock16, reference.CalendarSecond.UtcTicks);
                var calendar = CalendarBounds(point, _protocolVersion);
                // The pin's UTC must lie within its own calendar window.
                if (reference.SourceUtc.UtcTicks < calendar.Low ||
                    reference.SourceUtc.UtcTicks >= calendar.High)
                    throw new BufferedRecorderArchiveUnsupportedSourceTimingException("source_reference_outside_calendar_second");
                if (Math.Abs(point.CalendarTicks - _first!.Value.CalendarTicks) > MaximumReferenceDistance.Ticks)
                    throw new BufferedRecorderArchiveUnsupportedSourceTimingException("source_reference_too_distant");
                var offset = Offset(_first.Value, point, _protocolVersion, _presentationFramesPerSecond);
                // Frame-number distance is taken in the offset's direction, so an earlier pin must
                // lie behind the first frame's number. The same offset requires the same number,
                // and a different offset a different one.
                var identityDistance = offset >= 0
                    ? point.Number - _first.Value.Number
                    : _first.Value.Number - point.Number;
                if (identityDistance > MaximumFrameNumberSpan ||
                    (offset == 0 ? identityDistance != 0 : identityDistance == 0))
                    throw new BufferedRecorderArchiveUnsupportedSourceTimingException("source_reference_identity_discontinuity");
                return offset;
            }
            /// <summary>
            /// Under protocol 3 a reference from a different cadence is rejected.
            /// </summary>
            private void ValidateCadenceReference(int presentationFramesPerSecond)
            {
                if (_protocolVersion == 3 &&
                    presentationFramesPerSecond != _presentationFramesPerSecond)
                    throw new BufferedRecorderArchiveUnsupportedCadenceProfileException("source_reference_cadence_discontinuity");
            }

            /// <summary>
            /// Unsigned difference, so numbers may wrap: before 0xFFFFFFFF and after 1 give a
            /// distance of 2, which passes; equal numbers, or an after that lies behind before,
            /// fail.
            /// </summary>
            private static void ProveIdentityOrder(uint before, uint after)
            {
                var distance = after - before;
                if (distance > MaximumFrameNumberSpan || distance == 0)
                    throw new BufferedRecorderArchiveUnsupportedSourceTimingException("source_reference_identity_discontinuity");
            }

            /// <summary>
            /// Single anchor for the whole response under protocol 1: narrows [_low, _high) by the
            /// provenance interval and cached pins, then takes the pinned anchor or the midpoint.
            /// </summary>
            private BufferedRecorderArchiveWindowTiming CompleteCore(
                IReadOnlyList<Pin> existingPins,
                Pin? exactReference,
                Interval? provenance,
                HashSet<Point>? assignPoints)
            {
                if (_complete)
                    throw new InvalidOperationException("Source timing response is already sealed.");
                _complete = true;
                // Needs at least two frames spanning a positive offset.
                if (_first is null || _last is null || _points.Count < 2 || _lastOffset <= 0)
                    throw new BufferedRecorderArchiveUnsupportedSourceTimingException("isolated_source_clock");
                long? relativeAnchor = null;
                if (provenance is { } interval)
                {
                    var evidence = CalendarBounds(new Point(interval.FrameNumber, interval.Clock16, interval.CalendarSecond.UtcTicks), _protocolVersion);
                    if (interval.LowerUtc >= interval.UpperUtc ||
                        interval.LowerUtc.UtcTicks < evidence.Low ||
                        interval.UpperUtc.UtcTicks > evidence.High)
                        throw new BufferedRecorderArchiveUnsupportedSourceTimingException("invalid_source_reference_interval");
                    var intervalRelative = new Pin(interval.FrameNumber, interval.Clock16, interval.CalendarSecond, interval.LowerUtc);
                    var intervalOffset = ReferenceOffset(intervalRelative);
                    RememberRelativeAnchor(interval.RelativeClockMilliseconds, intervalOffset);
                    // The interval frame's UTC lies in [LowerUtc, UpperUtc), so the anchor lies in
                    // that range shifted back by the frame's offset.
                    _low = Math.Max(_low, checked(interval.LowerUtc.UtcTicks - intervalOffset * TimeSpan.TicksPerMillisecond));
                    _high = Math.Min(_high, checked(interval.UpperUtc.UtcTicks - intervalOffset * TimeSpan.TicksPerMillisecond));
                    if (_low >= _high)
                        throw new BufferedRecorderArchiveUnsupportedSourceTimingException("source_reference_phase_discontinuity");
                }
                // Snapshot of the calendar and interval bounds, stored as the phase range before
                // the pins narrow _low and _high further.
                var low = _low;
                var high = _high;
                long? pinnedAnchor = null;
                if (exactReference is { } reference)
                {
                    var referenceOffset = ReferenceOffset(reference);
                    RememberRelativeAnchor(reference.RelativeClockMilliseconds, referenceOffset);
                    // An exact reference fixes the anchor at its UTC minus its offset.
                    pinnedAnchor = checked(reference.SourceUtc.UtcTicks - referenceOffset * TimeSpan.TicksPerMillisecond);
                    if (pinnedAnchor < _low || pinnedAnchor >= _high)
                        throw new BufferedRecorderArchiveUnsupportedSourceTimingException("source_reference_phase_discontinuity");
                }
                // Full completion: only pins whose frame is in this response count, and each must
                // imply the same anchor.
                if (assignPoints is null)
                {
                    foreach (var pin in existingPins)
                    {
                        var point = new Point(pin.FrameNumber, pin.Clock16, pin.CalendarSecond.UtcTicks);
                        if (_points.TryGetValue(point, out var offset))
                        {
                            RememberRelativeAnchor(pin.RelativeClockMilliseconds, offset);
                            PinCachedUtc(pin, offset);
                        }
                    }
                }
                else
                {
                    // Disjoint completion: pins are sorted by offset and must rise strictly in
                    // both UTC and frame number.
                    var currentPins = existingPins.Distinct().Select(pin => (pin, offset: ReferenceOffset(pin))).OrderBy(item => item.offset).ToArray();
                    foreach (var current in currentPins)
                        RememberRelativeAnchor(current.pin.RelativeClockMilliseconds, current.offset);

                    for (var index = 1; index < currentPins.Length; index++)
                    {
                        var before = currentPins[index - 1];
                        var after = currentPins[index];
                        if (before.offset == after.offset
                            ? before.pin != after.pin
                            : before.pin.SourceUtc >= after.pin.SourceUtc)
                            throw new BufferedRecorderArchiveUnsupportedSourceTimingException("incompatible_immutable_source_order");
                        if (before.offset < after.offset)
                            ProveIdentityOrder(before.pin.FrameNumber, after.pin.FrameNumber);
                    }

                    foreach (var point in assignPoints)
                    {
                        var offset = _points[point];
                        // A hit at the same offset must be the same frame, and it pins the anchor.
                        var index = Array.BinarySearch(currentPins.Select(item => item.offset).ToArray(), offset);
                        if (index >= 0)
                        {
                            var pin = currentPins[index].pin;
                            if (new Point(pin.FrameNumber, pin.Clock16, pin.CalendarSecond.UtcTicks) != point)
                                throw new BufferedRecorderArchiveUnsupportedSourceTimingException("source_reference_identity_discontinuity");
                            PinCachedUtc(pin, offset);
                            continue;
                        }
                        var insertionRank = ~index;
                        if (insertionRank > 0)
                        {
                            ProveIdentityOrder(currentPins[insertionRank - 1].pin.FrameNumber, point.Number);
                            // A frame after a pin must map at least one tick later, so anchor >=
                            // pin UTC - offset ticks + 1; a pin at 10:00:00.000 and an offset of
                            // 40 ms give anchor >= 09:59:59.960 plus one tick.
                            _low = Math.Max(
                                _low,
                                checked(currentPins[insertionRank - 1].pin.SourceUtc.UtcTicks - offset * TimeSpan.TicksPerMillisecond + 1));
                        }
                        if (insertionRank < currentPins.Length)
                        {
                            ProveIdentityOrder(point.Number, currentPins[insertionRank].pin.FrameNumber);
                            // A frame before a pin must map strictly earlier than that pin, which
                            // the exclusive _high enforces.
                            _high = Math.Min(
                                _high,
                                checked(currentPins[insertionRank].pin.SourceUtc.UtcTicks - offset * TimeSpan.TicksPerMillisecond));
                        }
                        if (_low >= _high)
                            throw new BufferedRecorderArchiveUnsupportedSourceTimingException("incompatible_immutable_source_order");
                    }
                }

                // A pinned anchor must survive the narrowing done by bracketing pins.
                if (pinnedAnchor is { } pinned && (pinned < _low || pinned >= _high))
                    throw new BufferedRecorderArchiveUnsupportedSourceTimingException("immutable_cached_phase_conflict");
                // The phase range stored is the snapshot taken before the pins, not the narrowed
                // range.
                return new BufferedRecorderArchiveWindowTiming(
                    _first.Value,
                    _last.Value,
                    _generation,
                    _last.Value.Number - _first.Value.Number,
                    pinnedAnchor ?? (_low + (_high - _low) / 2),
                    _lastOffset,
                    low,
                    high,
                    _protocolVersion,
                    relativeAnchor ?? 0);

                // Records a relative anchor only under protocol 2, and all sources must agree on
                // it.
                void RememberRelativeAnchor(long? milliseconds, long offset)
                {
                    if (_protocolVersion != 2 || milliseconds is null) return;
                    var anchor = checked(milliseconds.Value - offset);
                    if (relativeAnchor is { } existing && existing != anchor)
                        throw new BufferedRecorderArchiveUnsupportedSourceTimingException("immutable_relative_clock_conflict");
                    relativeAnchor = anchor;
                }

                // Each matching pin implies anchor = pin UTC minus offset, which must lie in the
                // current range and equal any anchor already pinned.
                void PinCachedUtc(Pin pin, long offset)
                {
                    var anchor = checked(pin.SourceUtc.UtcTicks - offset * TimeSpan.TicksPerMillisecond);
                    if (anchor < _low || anchor >= _high ||
                        (pinnedAnchor is { } previous && previous != anchor))
                        throw new BufferedRecorderArchiveUnsupportedSourceTimingException("immutable_cached_phase_conflict");
                    pinnedAnchor = anchor;
                }
            }

            /// <summary>
            /// True when every frame of the GOP is a point already added to this builder.
            /// </summary>
            internal bool Contains(RecorderArchiveGop gop)
                => gop.Metadata.Frames.All(frame => _points.ContainsKey(Point.From(frame)));

            /// <summary>
            /// Mutable per-GOP result: the GOP's end points and offsets, plus anchor ranges for the
            /// response's first frame from pins and calendar together (Low/High) and from the
            /// calendar alone (HeaderLow/HeaderHigh).
            /// </summary>
            private sealed class GopPhase(
                Guid id,
                Point first,
                Point last,
                long firstOffset,
                long lastOffset,
                long low,
                long high,
                long headerLow,
                long headerHigh)
            {
                public Guid Id = id;
                public Point First = first;
                public Point Last = last;
                public long FirstOffset = firstOffset;
                public long LastOffset = lastOffset;
                public long Low = low;
                public long High = high;
                public long HeaderLow = headerLow;
                public long HeaderHigh = headerHigh;
                public long Chosen;
            }
        }
    }
}
