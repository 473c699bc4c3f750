using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using Il2CppInterop.Runtime;

namespace ForgePerformance.Crowd;

internal static partial class Probe
{
    /// <summary>
    /// Runs on the main thread (Plugin.Load): that thread is the one timed as main, and the session's
    /// baselines are taken here so the first window counts from the start.
    /// </summary>
    internal static void Start(string root, float seconds, Func<string> switches, Action<string> error)
    {
        var folder = Path.Combine(root, "PerformanceLogs");
        Directory.CreateDirectory(folder);
        _writer = new StreamWriter(Path.Combine(folder, "ForgePerformance_" +
            DateTime.Now.ToString("yyyyMMdd_HHmmss_fff", CultureInfo.InvariantCulture) + ".log"), false, new UTF8Encoding(false));
        // Names carry the start time, so name order is age order; the new session is one of those kept.
        foreach (var old in Directory.GetFiles(folder, "ForgePerformance_*.log").OrderByDescending(name => name, StringComparer.Ordinal).Skip(RetainedSessions))
        {
            try { File.Delete(old); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                error("type=perf_probe_prune\tcode=" + PruneFailedCode + "\tfile=" + old + "\treason=" + ex.Message);
            }
        }
        _windowSeconds = seconds;
        _switches = switches;
        _label = "none";
        _lastFrame = _frames = _hitches = _foregroundFrames = 0;
        _windowTicks = _heapGrowth = _renderSearchDue = 0;
        _windowMax = 0;
        _sessionStart = _windowStart = Stopwatch.GetTimestamp();
        _flushDue = _sessionStart + (long)(seconds * Stopwatch.Frequency);
        _windowSearchDue = _sessionStart + 10 * Stopwatch.Frequency;
        _mainThread = OpenThread(ThreadQueryLimitedInformation, false, GetCurrentThreadId());
        ReadCpu(out _mainCpu, out _renderCpu);
        _gc0 = GC.CollectionCount(0);
        _clrAllocated = GC.GetTotalAllocatedBytes(false);
        _il2cppGc = Il2CppSystem.GC.GetCollectionCount(0);
        _heapLast = IL2CPP.il2cpp_gc_get_used_size();
        _window = GameWindow();
        On = true;
        ProbeNative.Start(folder, _window);
        StartChannel(error);
        Line("type=perf_probe_session\tt=0\tqpc=" + _sessionStart + "\tutc=" + Utc() + "\tseconds=" + F(seconds) +
            "\tpid=" + Environment.ProcessId + "\tmain_thread=" + GetThreadId(_mainThread) + "\tnative=" + ProbeNative.State +
            "\tswitches=" + switches() + "\t" + FrameLimits());
    }

    /// <summary>Closes the last window and the session: channel, native companion, thread handles, log.</summary>
    internal static void Stop()
    {
        if (!On) return;
        Cut();
        On = false;
        StopChannel();
        ProbeNative.Finish();
        CloseHandle(_mainThread);
        if (_renderThread != 0) CloseHandle(_renderThread);
        _mainThread = _renderThread = 0;
        _writer?.Dispose();
        _writer = null;
    }

    /// <summary>Called once per frame from LoadSheddingWatch.Update; the first frame only starts the clock.</summary>
    internal static void Frame()
    {
        if (!On) return;
        var now = Stopwatch.GetTimestamp();
        if (_lastFrame != 0)
        {
            var ticks = now - _lastFrame;
            var ms = ticks * 1000.0 / Stopwatch.Frequency;
            if (_frames < FrameMs.Length) FrameMs[_frames] = ms;
            _frames++;
            _windowTicks += ticks;
            if (ms > _windowMax) _windowMax = ms;
            if (_window != 0 && GetForegroundWindow() == _window) _foregroundFrames++;
            // The count caps the hitch lines of a session, so a long stall-heavy run can't fill the disk.
            if (ms > HitchMs && _hitches++ < MaxHitches)
                Line("type=perf_probe_hitch\tt=" + Seconds(now) + "\tframe=" + FrameIndex + "\tms=" + F(ms) + "\tlabel=" + _label);
        }
        _lastFrame = now;
        FrameIndex++;
        for (var i = 0; i < Points; i++)
        {
            if (FrameCalls[i] > PeakPerFrame[i]) PeakPerFrame[i] = FrameCalls[i];
            FrameCalls[i] = 0;
        }
        // Only growth counts: a collection shrinking the heap doesn't cancel what the window allocated.
        var heap = IL2CPP.il2cpp_gc_get_used_size();
        if (heap > _heapLast) _heapGrowth += heap - _heapLast;
        _heapLast = heap;
        ProbeNative.Frame(FrameIndex);
        RunCommands();
        if (now >= _flushDue && _frames > 0) Flush(now);
    }

    internal static string FrameLimits() =>
        "target_fps=" + UnityEngine.Application.targetFrameRate + "\tvsync=" + UnityEngine.QualitySettings.vSyncCount +
        "\tmax_dt=" + F(UnityEngine.Time.maximumDeltaTime);

    /// <summary>Hands the foreground to the shell, to measure the game as it runs behind other windows.</summary>
    internal static string Background()
    {
        var asked = SetForegroundWindow(GetShellWindow());
        if (_window == 0) _window = GameWindow();
        return "asked=" + (asked ? 1 : 0) + ";foreground=" + (_window != 0 && GetForegroundWindow() == _window ? 1 : 0);
    }

    /// <summary>
    /// Kernel plus user time in 100 ns units, or -1 without the thread. Unity names its render thread
    /// UnityGfxDeviceWorker; it is looked for at most every 10 seconds until found.
    /// </summary>
    static void ReadCpu(out long main, out long render)
    {
        main = Cpu(_mainThread);
        var now = Stopwatch.GetTimestamp();
        if (_renderThread == 0 && now >= _renderSearchDue)
        {
            _renderSearchDue = now + 10 * Stopwatch.Frequency;
            foreach (ProcessThread thread in Process.GetCurrentProcess().Threads)
            {
                var handle = OpenThread(ThreadQueryLimitedInformation, false, (uint)thread.Id);
                if (handle == 0) continue;
                string? name = null;
                if (GetThreadDescription(handle, out var text) >= 0 && text != 0)
                {
                    name = Marshal.PtrToStringUni(text);
                    LocalFree(text);
                }
                if (name?.StartsWith("UnityGfx", StringComparison.Ordinal) != true)
                {
                    CloseHandle(handle);
                    continue;
                }
                _renderThread = handle;
                _renderThreadId = GetThreadId(handle);
                Line("type=perf_probe_thread\tthread=render\tid=" + _renderThreadId + "\tname=" + name);
                break;
            }
        }
        render = Cpu(_renderThread);
    }

    static long Cpu(nint thread) => thread != 0 && GetThreadTimes(thread, out _, out _, out var kernel, out var user) ? kernel + user : -1;
}
