/*
 * Samples this workstation's load once a second on a pool thread and raises Updated with whole
 * percentages on the dispatcher it was made with: processor time from GetSystemTimes, memory load
 * from GlobalMemoryStatusEx, and the busiest GPU engine from the "GPU Engine" performance counters
 * (0 where Windows offers none).
 */
using System.Runtime.InteropServices;
using System.Windows.Threading;

namespace SelraRo.Client.Services;

/// <summary>
/// Each field is a rounded whole percentage, and a reading that fails is reported as 0 rather than
/// as an error.
/// </summary>
public readonly record struct SystemMetricsSnapshot(int CpuPercent, int GpuPercent, int MemoryPercent);

public sealed class SystemMetricsMonitor : IDisposable
{
    /// <summary>
    /// PDH_FMT_DOUBLE asks PDH to format each counter value as a double, which is why each item's
    /// value is read as 8 bytes.
    /// </summary>
    private const uint PdhFmtDouble = 0x00000200;
    /// <summary>
    /// PDH_MORE_DATA is what the sizing call returns when the buffer is too small; it then writes
    /// the needed byte count into bufferSize.
    /// </summary>
    private const uint PdhMoreData = 0x800007D2;
    // PDH_FMT_COUNTERVALUE_ITEM_W: the instance name pointer at 0 and the double value at 16.
    private const int PdhItemSize = 24;
    private const int PdhItemValueOffset = 16;

    private readonly Dispatcher _dispatcher;
    private readonly Timer _timer;
    /// <summary>
    /// Serialises timer callbacks with each other and with Dispose. This keeps the CPU baseline
    /// fields consistent and stops the PDH query from being closed while a sample is still reading
    /// it.
    /// </summary>
    private readonly object _gate = new();
    private readonly IntPtr _gpuQuery;
    /// <summary>
    /// Stays zero when opening the query or adding the counter failed; ReadGpuPercent checks it
    /// before touching PDH.
    /// </summary>
    private readonly IntPtr _gpuCounter;
    /// <summary>
    /// These two fields keep the previous GetSystemTimes readings, with idle and kernel plus user
    /// held separately, so the next call can take differences.
    /// </summary>
    private long _idleTime;
    private long _busyAndIdleTime;
    private bool _disposed;

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        public uint Length, MemoryLoad;
        public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
    }

    [DllImport("kernel32.dll")]
    private static extern bool GetSystemTimes(out long idle, out long kernel, out long user);

    [DllImport("kernel32.dll")]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx status);

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    private static extern uint PdhOpenQuery(string? dataSource, IntPtr userData, out IntPtr query);

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    private static extern uint PdhAddEnglishCounter(IntPtr query, string path, IntPtr userData, out IntPtr counter);

    [DllImport("pdh.dll")]
    private static extern uint PdhCollectQueryData(IntPtr query);

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    private static extern uint PdhGetFormattedCounterArray(IntPtr counter, uint format, ref uint bufferSize, out uint itemCount, IntPtr buffer);

    [DllImport("pdh.dll")]
    private static extern uint PdhCloseQuery(IntPtr query);

    public SystemMetricsMonitor(Dispatcher dispatcher)
    {
        _dispatcher = dispatcher;
        // Rates come from the difference between two samples, so the first sample is taken here.
        if (PdhOpenQuery(null, IntPtr.Zero, out _gpuQuery) == 0
            && PdhAddEnglishCounter(_gpuQuery, @"\GPU Engine(*)\Utilization Percentage", IntPtr.Zero, out _gpuCounter) == 0)
            PdhCollectQueryData(_gpuQuery);
        ReadCpuPercent();
        // The first tick comes one second after the baseline samples above, so the first deltas
        // cover roughly one second.
        _timer = new Timer(_ => Sample(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    public event Action<SystemMetricsSnapshot>? Updated;

    private void Sample()
    {
        SystemMetricsSnapshot snapshot;
        lock (_gate)
        {
            // A callback already queued when Dispose runs sees the flag here and makes no PDH call
            // on the closed query.
            if (_disposed) return;
            snapshot = new SystemMetricsSnapshot(ReadCpuPercent(), ReadGpuPercent(), ReadMemoryPercent());
        }
        // The snapshot is built under the lock but posted after it is released, and Updated
        // handlers run on the dispatcher thread, not on the pool thread.
        _dispatcher.BeginInvoke(() => Updated?.Invoke(snapshot));
    }

    private int ReadCpuPercent()
    {
        if (!GetSystemTimes(out var idle, out var kernel, out var user)) return 0;
        // Kernel time includes idle time.
        var idleDelta = idle - _idleTime;
        var totalDelta = kernel + user - _busyAndIdleTime;
        (_idleTime, _busyAndIdleTime) = (idle, kernel + user);
        // If 300 of 1000 elapsed units were idle, 100 × 700 / 1000 gives 70. A zero or negative
        // span returns 0 instead of dividing by zero.
        return totalDelta <= 0 ? 0 : (int)Math.Round(100.0 * (totalDelta - idleDelta) / totalDelta);
    }

    private static int ReadMemoryPercent()
    {
        var status = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
        return GlobalMemoryStatusEx(ref status) ? (int)status.MemoryLoad : 0;
    }

    private int ReadGpuPercent()
    {
        if (_gpuCounter == IntPtr.Zero || PdhCollectQueryData(_gpuQuery) != 0) return 0;
        uint size = 0;
        // This call passes a zero size and a null buffer only to learn the size needed. Any other
        // status, including one reported when there are no instances, yields 0.
        if (PdhGetFormattedCounterArray(_gpuCounter, PdhFmtDouble, ref size, out _, IntPtr.Zero) != PdhMoreData) return 0;
        var buffer = Marshal.AllocHGlobal((int)size);
        try
        {
            if (PdhGetFormattedCounterArray(_gpuCounter, PdhFmtDouble, ref size, out var count, buffer) != 0) return 0;
            // Instances are named pid_<process>_luid_<adapter>_phys_<n>_eng_<n>_engtype_<kind>: one
            // engine's load is the sum over its processes, and the GPU shows its busiest engine.
            var engines = new Dictionary<string, double>();
            for (var index = 0; index < count; index++)
            {
                // Items sit back to back in the buffer, so item n starts at n × 24 bytes.
                var item = buffer + index * PdhItemSize;
                var name = Marshal.PtrToStringUni(Marshal.ReadIntPtr(item)) ?? string.Empty;
                // Dropping everything before "_luid" makes all processes on one engine share a
                // key. When "_luid" is missing, IndexOf gives -1, which is clamped to 0, and the
                // whole name becomes the key.
                var engine = name[Math.Max(0, name.IndexOf("_luid", StringComparison.Ordinal))..];
                // For example, two processes at 30 and 25 on the same engine add up to 55 under
                // one key.
                engines[engine] = engines.GetValueOrDefault(engine)
                    + BitConverter.Int64BitsToDouble(Marshal.ReadInt64(item, PdhItemValueOffset));
            }
            // DefaultIfEmpty yields 0 when there are no items, and Min caps the per-engine sums at
            // 100 because they can go past it.
            return (int)Math.Round(Math.Min(100, engines.Values.DefaultIfEmpty().Max()));
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    public void Dispose()
    {
        // The timer is stopped first so no new callbacks start. A callback already running
        // finishes under the lock, and the _disposed flag makes a second Dispose skip closing the
        // query again.
        _timer.Dispose();
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            if (_gpuQuery != IntPtr.Zero) PdhCloseQuery(_gpuQuery);
        }
    }
}
