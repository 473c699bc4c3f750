/*
 * Collects performance statistics for each window of frames and writes each window as one
 * tab-separated key=value line to a log writer. Timed sections go through Begin and End, and
 * untimed events through Count; both add into arrays indexed by ProbePoint. Flush sorts the
 * window's frame times to get percentiles and adds thread CPU, garbage-collection and heap deltas.
 * It then appends the native companion's counters through ProbeNative.Append, writes the line and
 * resets the window. Mark closes the current window and starts a labelled one, and Foreground
 * finds and focuses the process's Unity window through Win32 calls.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace ForgePerformance.Crowd;

internal static partial class Probe
{
    /// <summary>
    /// Gates Begin, Count and Mark; while false, Begin returns 0, so the paired End records
    /// nothing.
    /// </summary>
    internal static bool On { get; private set; }
    internal const int RetainedSessions = 10;
    internal const string PruneFailedCode = "perf.probe-log-prune-failed";
    /// <summary>
    /// The per-point arrays below are sized from ProbePoint.Count and indexed by the point's
    /// integer value: Ticks holds summed Stopwatch ticks, Calls the call count and Max the longest
    /// single call, all for the current window.
    /// </summary>
    static readonly int Points = (int)ProbePoint.Count;
    static readonly long[] Ticks = new long[Points];
    static readonly long[] Calls = new long[Points];
    static readonly long[] Max = new long[Points];
    /// <summary>
    /// FrameCalls counts calls in the current frame and PeakPerFrame keeps the window's highest
    /// such count; Add and Count both raise FrameCalls.
    /// </summary>
    static readonly long[] FrameCalls = new long[Points];
    static readonly long[] PeakPerFrame = new long[Points];
    /// <summary>
    /// Frame times of the window in milliseconds; Flush considers at most these 4096 entries when
    /// it computes percentiles.
    /// </summary>
    static readonly double[] FrameMs = new double[4096];
    static string _label = "none";
    internal static long ReachableEnemies;
    internal static int Enemies, FarSkins, ThrottledSyncs, FrameIndex;
    internal static bool HostNow;
    static int _frames;
    static long _lastFrame, _flushDue, _windowStart, _sessionStart, _windowTicks;
    static double _windowMax;
    static long _mainCpu, _renderCpu;
    static nint _mainThread, _renderThread;
    static long _renderSearchDue;
    static int _gc0, _il2cppGc, _hitches;
    static long _clrAllocated, _heapLast, _heapGrowth;
    static uint _renderThreadId;
    const double HitchMs = 33.0;
    const int MaxHitches = 20000;
    static float _windowSeconds;
    static StreamWriter? _writer;
    static Func<string>? _switches;
    static nint _window;
    static long _windowSearchDue;
    static int _foregroundFrames;
    const uint ThreadQueryLimitedInformation = 2048u;
    /// <summary>
    /// Win32 imports used to read thread times and names and to find and focus the game window.
    /// </summary>
    [DllImport("kernel32.dll")]
    static extern uint GetCurrentThreadId();
    [DllImport("kernel32.dll")]
    static extern uint GetThreadId(nint thread);
    [DllImport("kernel32.dll")]
    static extern nint OpenThread(uint access, bool inherit, uint id);
    [DllImport("kernel32.dll")]
    static extern bool CloseHandle(nint handle);
    [DllImport("kernel32.dll")]
    static extern bool GetThreadTimes(nint thread, out long creation, out long exit, out long kernel, out long user);
    [DllImport("kernel32.dll")]
    static extern int GetThreadDescription(nint thread, out nint description);
    [DllImport("kernel32.dll")]
    static extern nint LocalFree(nint memory);
    [DllImport("user32.dll")]
    static extern bool EnumWindows(EnumWindowsProc callback, nint parameter);
    [DllImport("user32.dll")]
    static extern uint GetWindowThreadProcessId(nint window, out uint processId);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int GetClassName(nint window, StringBuilder name, int capacity);
    [DllImport("user32.dll")]
    static extern bool IsWindowVisible(nint window);
    [DllImport("user32.dll")]
    static extern nint GetForegroundWindow();
    [DllImport("user32.dll")]
    static extern bool SetForegroundWindow(nint window);
    [DllImport("user32.dll")]
    static extern nint GetShellWindow();
    /// <summary>
    /// Callback shape for EnumWindows: returning true keeps the enumeration going, false stops it.
    /// </summary>
    delegate bool EnumWindowsProc(nint window, nint parameter);

    /// <summary>
    /// Each line is flushed at once, so every record reaches the file even if the process ends soon
    /// after; with no writer open the line is dropped.
    /// </summary>
    internal static void Line(string line)
    {
        if (_writer == null) return;
        _writer.WriteLine(line);
        _writer.Flush();
    }

    /// <summary>
    /// Flushes the open window early, but only when it holds at least one frame, so an empty window
    /// never produces a line.
    /// </summary>
    internal static void Cut()
    {
        if (On && _frames > 0) Flush(Stopwatch.GetTimestamp());
    }

    /// <summary>
    /// The window is closed under the old label first, so frames before the mark are not reported
    /// under the new one. Tabs in the label become spaces because tabs separate the fields, and a
    /// blank label becomes none.
    /// </summary>
    internal static void Mark(string label)
    {
        if (!On) return;
        Cut();
        _label = string.IsNullOrWhiteSpace(label) ? "none" : label.Replace('\t', ' ');
        Line("type=perf_probe_mark" +
            "\tt=" + Seconds(Stopwatch.GetTimestamp()) +
            "\tqpc=" + Stopwatch.GetTimestamp() +
            "\tutc=" + Utc() +
            "\tlabel=" + _label +
            "\tswitches=" + _switches!() + "\t" + FrameLimits());
    }

    /// <summary>
    /// Finds the window on first use and caches its handle, then asks Windows to bring it forward.
    /// The reply gives the request's result and whether it is now the foreground window, e.g.
    /// asked=1;foreground=1.
    /// </summary>
    internal static string Foreground()
    {
        if (_window == IntPtr.Zero) _window = GameWindow();
        if (_window == IntPtr.Zero) return "window=missing";
        var asked = SetForegroundWindow(_window);
        return "asked=" + (asked ? 1 : 0) +
            ";foreground=" + (GetForegroundWindow() == _window ? 1 : 0);
    }

    /// <summary>
    /// Enumerates top-level windows and returns the first visible one owned by this process whose
    /// class name is UnityWndClass, or zero when none matches; one 64-character builder is reused
    /// for every class name.
    /// </summary>
    static nint GameWindow()
    {
        var self = (uint)Environment.ProcessId;
        var found = IntPtr.Zero;
        var name = new StringBuilder(64);
        EnumWindows((handle, _) =>
        {
            GetWindowThreadProcessId(handle, out var owner);
            if (owner != self || !IsWindowVisible(handle)) return true;
            name.Clear();
            GetClassName(handle, name, name.Capacity);
            if (name.ToString() != "UnityWndClass") return true;
            found = handle;
            return false;
        }, IntPtr.Zero);
        return found;
    }

    /// <summary>
    /// Returning 0 when off lets End skip the sample without checking On again.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static long Begin() => On ? Stopwatch.GetTimestamp() : 0;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static void End(ProbePoint point, long started)
    {
        if (started != 0) Add(point, Stopwatch.GetTimestamp() - started);
    }

    /// <summary>
    /// Does not check On, because End only passes durations it measured. Example: two calls of 3
    /// and 5 ticks leave Ticks 8, Calls 2 and Max 5.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static void Add(ProbePoint point, long ticks)
    {
        var index = (int)point;
        Ticks[index] += ticks;
        Calls[index]++;
        FrameCalls[index]++;
        if (ticks > Max[index]) Max[index] = ticks;
    }

    /// <summary>
    /// Counts an event without timing it; a point that is only counted shows _n and _peak but no
    /// _ms fields, since its Ticks stay zero.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static void Count(ProbePoint point)
    {
        if (!On) return;
        var index = (int)point;
        Calls[index]++;
        FrameCalls[index]++;
    }

    /// <summary>
    /// Builds and writes the window's line, then resets the counters and baselines so the next line
    /// reports only what happens after now.
    /// </summary>
    static void Flush(long now)
    {
        ReadCpu(out var main, out var render);
        // Clamps the count to the range 1 to 4096, so an empty window still sorts one entry and a
        // long one stays in bounds. Example: 1000 frames put p50 at index 500 and p95 at index
        // 950; 10 frames give indices 5 and 9.
        var count = Math.Max(1, Math.Min(_frames, FrameMs.Length));
        Array.Sort(FrameMs, 0, count);
        var text = new StringBuilder(1024);
        // Per-frame figures divide by the frame count with a floor of 1. Thread times are
        // differences from the readings taken at the last flush, and the 10000 divisor turns
        // 100-nanosecond units, as GetThreadTimes reports them, into milliseconds. A negative
        // reading on either side prints unavailable.
        text.Append("type=perf_probe")
            .Append("\tt=").Append(Seconds(now))
            .Append("\tutc=").Append(Utc())
            .Append("\tlabel=").Append(_label)
            .Append("\thost=").Append(HostNow ? 1 : 0)
            .Append("\tswitches=").Append(_switches!())
            .Append("\tframes=").Append(_frames)
            .Append("\tframe_ms_avg=").Append(F(_frames == 0 ? 0 : _windowTicks * 1000.0 / Stopwatch.Frequency / _frames))
            .Append("\tframe_ms_p50=").Append(F(FrameMs[count / 2]))
            .Append("\tframe_ms_p95=").Append(F(FrameMs[Math.Min(count - 1, (int)(count * 0.95))]))
            .Append("\tframe_ms_max=").Append(F(_windowMax))
            .Append("\tmain_cpu_ms=").Append(main < 0 || _mainCpu < 0 ? "unavailable" : F((main - _mainCpu) / 10000.0 / Math.Max(1, _frames)))
            .Append("\trender_cpu_ms=").Append(render < 0 || _renderCpu < 0 ? "unavailable" : F((render - _renderCpu) / 10000.0 / Math.Max(1, _frames)))
            .Append("\tforeground_frames=").Append(_window == IntPtr.Zero ? "no-window" : _foregroundFrames.ToString(CultureInfo.InvariantCulture))
            .Append("\tqpc=").Append(now)
            .Append("\tgc0=").Append(GC.CollectionCount(0) - _gc0)
            .Append("\tclr_alloc_kb_frame=").Append(F((GC.GetTotalAllocatedBytes(false) - _clrAllocated) / 1024.0 / Math.Max(1, _frames)))
            .Append("\til2cpp_gc=").Append(Il2CppSystem.GC.GetCollectionCount(0) - _il2cppGc)
            .Append("\til2cpp_growth_kb_frame=").Append(F(_heapGrowth / 1024.0 / Math.Max(1, _frames)))
            .Append("\til2cpp_heap_mb=").Append(F(Il2CppInterop.Runtime.IL2CPP.il2cpp_gc_get_used_size() / 1048576.0))
            .Append("\tenemies=").Append(Enemies)
            .Append("\tfar_skins=").Append(FarSkins)
            .Append("\tthrottled_syncs=").Append(ThrottledSyncs)
            .Append("\treachable_enemies=").Append(ReachableEnemies)
            .Append("\tjob_workers=").Append(LoadShedding.JobWorkers.Count());
        // Only points called in this window are written, as name_n and name_peak, plus name_ms and
        // name_max_ms when they were timed; their totals are then zeroed for the next window.
        for (var i = 0; i < Points; i++)
        {
            if (Calls[i] == 0) continue;
            var name = ((ProbePoint)i).ToString();
            text.Append('\t').Append(name).Append("_n=").Append(Calls[i])
                .Append('\t').Append(name).Append("_peak=").Append(PeakPerFrame[i]);
            if (Ticks[i] != 0)
            {
                text.Append('\t').Append(name).Append("_ms=")
                    .Append(F(Ticks[i] * 1000.0 / Stopwatch.Frequency))
                    .Append('\t').Append(name).Append("_max_ms=")
                    .Append(F(Max[i] * 1000.0 / Stopwatch.Frequency));
            }
            Ticks[i] = Calls[i] = Max[i] = PeakPerFrame[i] = 0;
        }
        // Native counters go on the same line, after the managed ones.
        ProbeNative.Append(text, _frames);
        Line(text.ToString());
        // Baselines for the next window are taken after the line is built, so the deltas above
        // cover exactly this window.
        _clrAllocated = GC.GetTotalAllocatedBytes(false);
        _il2cppGc = Il2CppSystem.GC.GetCollectionCount(0);
        _heapGrowth = 0;
        _frames = 0;
        _windowTicks = 0;
        _windowMax = 0;
        ReachableEnemies = 0;
        _foregroundFrames = 0;
        // A window not yet found is searched for again at most once every ten seconds, not on
        // every flush.
        if (_window == IntPtr.Zero && now >= _windowSearchDue)
        {
            _windowSearchDue = now + 10 * Stopwatch.Frequency;
            _window = GameWindow();
        }
        _mainCpu = main;
        _renderCpu = render;
        _gc0 = GC.CollectionCount(0);
        _windowStart = now;
        // The next flush falls due _windowSeconds after this one.
        _flushDue = now + (long)(_windowSeconds * Stopwatch.Frequency);
    }

    /// <summary>
    /// Seconds since the session started, from Stopwatch timestamps.
    /// </summary>
    static string Seconds(long now) => F((double)(now - _sessionStart) / Stopwatch.Frequency);
    static string Utc() => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
    /// <summary>
    /// Invariant culture with at most three decimals keeps numbers parseable in any locale: 1.23456
    /// becomes 1.235 and 2.0 becomes 2.
    /// </summary>
    static string F(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);
}
