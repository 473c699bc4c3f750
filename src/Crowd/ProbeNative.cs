/*
 * Drives a native companion library that sits beside the plug-in and adds its figures to Probe's
 * window lines. Start loads the library once and binds its exports to unmanaged function pointers.
 * It then sizes the counter arrays from the count the library reports and, for each session,
 * starts main-thread sampling and installs the companion's D3D part with the window handle. Frame
 * issues a render-thread plugin event per frame, and Append reports how far the counters moved
 * since the last read. Capture asks the companion to record frames and hangs labelling command
 * buffers on every camera until the capture ends. Finish stops sampling and closes the JIT map of
 * loaded managed methods.
 */
using System.Diagnostics.Tracing;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace ForgePerformance.Crowd;

internal static unsafe class ProbeNative
{
    internal const string FileName = "ForgePerformance.NativeProbe.dll";
    /// <summary>
    /// Function pointers bound from the library's exports in Start; they are unset until Loaded is
    /// true, so every entry point checks Loaded first.
    /// </summary>
    static delegate* unmanaged[Cdecl]<char*, uint*, int, int, int> _start;
    static delegate* unmanaged[Cdecl]<void> _stop;
    static delegate* unmanaged[Cdecl]<void*, int> _installD3D;
    static delegate* unmanaged[Cdecl]<int, int> _capture;
    static delegate* unmanaged[Cdecl]<int> _captureState;
    static delegate* unmanaged[Cdecl]<ulong*, double*, ulong*, ulong*, uint*, int> _counters;
    static delegate* unmanaged[Cdecl]<int, nint> _counterName;
    static delegate* unmanaged[Cdecl]<ulong> _samples;
    /// <summary>
    /// Export addresses handed to Unity's plugin-event calls rather than called directly.
    /// </summary>
    static nint _event, _eventData;
    static uint _mainThread;
    static bool _sampling, _d3d;
    /// <summary>
    /// Cumulative instance and index totals from the companion and their values at the previous
    /// read; Append reports the difference.
    /// </summary>
    static ulong _instances, _indices, _lastInstances, _lastIndices;
    static JitMap? _jit;
    /// <summary>
    /// Command buffers attached for a capture, kept with their camera and event so they can be
    /// detached and disposed.
    /// </summary>
    static readonly List<(Camera camera, CameraEvent mark, CommandBuffer buffer)> Labels = new();
    /// <summary>
    /// Twenty-five camera events; Capture attaches one labelled buffer per camera for each, so two
    /// cameras get 50 buffers.
    /// </summary>
    static readonly CameraEvent[] Events =
    {
        CameraEvent.BeforeDepthTexture, CameraEvent.AfterDepthTexture, CameraEvent.BeforeDepthNormalsTexture,
        CameraEvent.AfterDepthNormalsTexture, CameraEvent.BeforeGBuffer, CameraEvent.AfterGBuffer,
        CameraEvent.BeforeLighting, CameraEvent.AfterLighting, CameraEvent.BeforeFinalPass, CameraEvent.AfterFinalPass,
        CameraEvent.BeforeForwardOpaque, CameraEvent.AfterForwardOpaque, CameraEvent.BeforeImageEffectsOpaque,
        CameraEvent.AfterImageEffectsOpaque, CameraEvent.BeforeSkybox, CameraEvent.AfterSkybox,
        CameraEvent.BeforeForwardAlpha, CameraEvent.AfterForwardAlpha, CameraEvent.BeforeImageEffects,
        CameraEvent.AfterImageEffects, CameraEvent.AfterEverything, CameraEvent.BeforeReflections,
        CameraEvent.AfterReflections, CameraEvent.BeforeHaloAndLensFlares, CameraEvent.AfterHaloAndLensFlares
    };
    [DllImport("kernel32.dll")]
    static extern uint GetCurrentThreadId();

    internal static bool Loaded { get; private set; }
    /// <summary>
    /// Detaches and disposes every capture buffer. The null test uses Unity's equality, which also
    /// treats destroyed cameras as null, so a buffer whose camera is gone is only disposed.
    /// </summary>
    static void RemoveLabels()
    {
        foreach (var label in Labels)
        {
            if (label.camera != null) label.camera.RemoveCommandBuffer(label.mark, label.buffer);
            label.buffer.Dispose();
        }
        Labels.Clear();
    }
    static string F(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    static string _folder = "";
    /// <summary>
    /// Counter names and their current and previous totals, one slot per counter, sized once the
    /// library reports how many counters it has.
    /// </summary>
    static string[] _names = Array.Empty<string>();
    static ulong[] _calls = Array.Empty<ulong>();
    static ulong[] _lastCalls = Array.Empty<ulong>();
    static double[] _ms = Array.Empty<double>();
    static double[] _lastMs = Array.Empty<double>();

    /// <summary>
    /// Loads the companion from the plug-in's folder once per process and starts it for a session:
    /// it samples the main thread, and the JIT map lets those samples name managed code.
    /// </summary>
    internal static void Start(string folder, nint window)
    {
        // The folder is kept even if loading fails; while Loaded stays false, the next Start tries
        // the load again.
        _folder = folder;
        if (!Loaded)
        {
            // A missing companion leaves the probe without native counters; the session goes on.
            if (!NativeLibrary.TryLoad(Path.Combine(Path.GetDirectoryName(typeof(ProbeNative).Assembly.Location)!, FileName), out var library)) return;
            // GetExport throws when a name is missing, which leaves Loaded false.
            nint Export(string name) => NativeLibrary.GetExport(library, name);
            _start = (delegate* unmanaged[Cdecl]<char*, uint*, int, int, int>)Export("ProbeStart");
            _stop = (delegate* unmanaged[Cdecl]<void>)Export("ProbeStop");
            _installD3D = (delegate* unmanaged[Cdecl]<void*, int>)Export("ProbeInstallD3D");
            _capture = (delegate* unmanaged[Cdecl]<int, int>)Export("ProbeCapture");
            _captureState = (delegate* unmanaged[Cdecl]<int>)Export("ProbeCaptureState");
            _counters = (delegate* unmanaged[Cdecl]<ulong*, double*, ulong*, ulong*, uint*, int>)Export("ProbeCounters");
            _counterName = (delegate* unmanaged[Cdecl]<int, nint>)Export("ProbeCounterName");
            _samples = (delegate* unmanaged[Cdecl]<ulong>)Export("ProbeSamples");
            _event = Export("ProbeRenderEvent");
            _eventData = Export("ProbeRenderEventAndData");
            // Called with only null pointers, ProbeCounters gives the counter count; a null name
            // pointer falls back to counterN.
            var count = _counters(null, null, null, null, null);
            _names = new string[count];
            for (var i = 0; i < count; i++) _names[i] = Marshal.PtrToStringAnsi(_counterName(i)) ?? "counter" + i;
            _calls = new ulong[count];
            _lastCalls = new ulong[count];
            _ms = new double[count];
            _lastMs = new double[count];
            Loaded = true;
        }
        // The calling thread's id is the one thread handed to the sampler, and the folder string
        // is pinned so the companion receives a stable UTF-16 path.
        _mainThread = GetCurrentThreadId();
        var thread = _mainThread;
        fixed (char* path = folder) _sampling = _start(path, &thread, 1, 10) != 0;
        _d3d = _installD3D((void*)window) != 0;
        // The map is opened only when sampling started.
        if (_sampling) _jit = new JitMap(Path.Combine(folder, "ForgePerformance_jit.map"));
        // The companion's totals run on across sessions, so the first line counts from here.
        Read();
    }

    /// <summary>
    /// Example: loaded;d3d=1;sampling=0 when the D3D part went in but sampling did not start.
    /// </summary>
    internal static string State => !Loaded ? "missing" : "loaded;d3d=" + (_d3d ? 1 : 0) + ";sampling=" + (_sampling ? 1 : 0);

    /// <summary>Tells the companion of each frame; labels stay on the cameras only while a capture runs.</summary>
    internal static void Frame(int index)
    {
        if (!Loaded) return;
        // Unity calls the companion's callback with this index on its render thread.
        GL.IssuePluginEvent(_event, index);
        // Once the companion reports no frames left to capture, the labels come off the cameras.
        if (Labels.Count > 0 && _captureState() <= 0) RemoveLabels();
    }

    /// <summary>Reads the companion's totals; the window's figures are these less the last ones.</summary>
    static void Read()
    {
        (_calls, _lastCalls, _ms, _lastMs) = (_lastCalls, _calls, _lastMs, _ms);
        (_lastInstances, _lastIndices) = (_instances, _indices);
        // The swap above reuses the two array sets: the previous totals become the last ones
        // without allocating, and the companion then overwrites the current set. The count goes by
        // pointer as the arrays' capacity.
        var count = (uint)_calls.Length;
        ulong instances, indices;
        fixed (ulong* calls = _calls)
        fixed (double* ms = _ms)
            _counters(calls, ms, &instances, &indices, &count);
        (_instances, _indices) = (instances, indices);
    }

    internal static void Append(StringBuilder text, int frames)
    {
        if (!Loaded) return;
        // Reading here rotates the totals, so each line covers exactly the frames since the
        // previous flush. Example: a counter that stood at 100 calls last time and 130 now prints
        // 30.
        Read();
        for (var i = 0; i < _names.Length; i++)
            text.Append("\tnative_").Append(_names[i]).Append("_n=").Append(_calls[i] - _lastCalls[i])
                .Append("\tnative_").Append(_names[i]).Append("_ms=").Append(F(_ms[i] - _lastMs[i]));
        // Example: 12000 instances over 60 frames give native_instances_frame=200; zero frames
        // divide by 1.
        text.Append("\tnative_instances_frame=").Append(F((_instances - _lastInstances) / (double)Math.Max(1, frames)))
            .Append("\tnative_indices_frame=").Append(F((_indices - _lastIndices) / (double)Math.Max(1, frames)));
        // Printed as the companion returns it, not as a difference.
        if (_sampling) text.Append("\tnative_samples=").Append(_samples());
    }

    /// <summary>Captures the next frames, with each camera's passes labelled so the capture shows them.</summary>
    internal static string Capture(int frames)
    {
        if (!Loaded) return "refused: the native probe is not loaded";
        // The companion returns 0 to refuse; when a positive frame count is refused, the reply
        // reports that a capture is already running.
        if (_capture(frames) == 0) return frames <= 0 ? "refused: Capture needs at least one frame" : "refused: a capture is running";
        // Old labels come off first, so repeated captures never stack buffers on a camera.
        RemoveLabels();
        foreach (var camera in UnityEngine.Object.FindObjectsOfType<Camera>())
            foreach (var mark in Events)
            {
                var buffer = new CommandBuffer { name = "ForgePerformance " + mark };
                // Each buffer signals the companion with the camera event's value and the camera's
                // native pointer, so the capture can tell passes and cameras apart.
                buffer.IssuePluginEventAndData(_eventData, (int)mark, camera.Pointer);
                camera.AddCommandBuffer(mark, buffer);
                Labels.Add((camera, mark, buffer));
            }
        return "capture=started;frames=" + frames + ";labels=" + Labels.Count;
    }

    internal static string CaptureState()
    {
        if (!Loaded) return "capture=unavailable";
        // A positive result is the number of frames still to capture; anything else reads as idle.
        var left = _captureState();
        return (left > 0 ? "capture=running;frames_left=" + left : "capture=idle") + ";labels=" + Labels.Count;
    }

    /// <summary>Ends the session's native part: labels off the cameras, sampler stopped, JIT map written.</summary>
    internal static string Finish()
    {
        // Loaded stays true after finishing, so the next Start reuses the loaded library.
        if (!Loaded) return "native=unavailable";
        RemoveLabels();
        // Sampling stops before the sample total is read, so the reply carries the session's final
        // count; the map path is taken before the listener is disposed.
        _stop();
        _sampling = false;
        var reply = "finished=1;samples=" + _samples() + ";jit_map=" + (_jit == null ? "none" : Path.Combine(_folder, "ForgePerformance_jit.map"));
        _jit?.Flush();
        _jit?.Dispose();
        _jit = null;
        return reply;
    }
    /// <summary>
    /// Listens to the .NET runtime's event source for method-load events and writes one line per
    /// loaded method: hex start address, size and namespace-qualified name. Writer and source are
    /// static and guarded by Gate, because events can arrive on other threads.
    /// </summary>
    sealed class JitMap : EventListener
    {
        static StreamWriter? _writer;
        static EventSource? _runtime;
        static readonly object Gate = new();
        /// <summary>
        /// The base constructor can announce existing sources before this body runs, while the
        /// writer may still be unset, so EnableKnown enables the remembered runtime source
        /// afterwards.
        /// </summary>
        internal JitMap(string path)
        {
            // A fresh UTF-8 file without a byte-order mark replaces any earlier map.
            lock (Gate) _writer = new StreamWriter(path, false, new UTF8Encoding(false));
            EnableKnown();
        }
        void EnableKnown()
        {
            if (_runtime != null) EnableEvents(_runtime, EventLevel.Verbose, (EventKeywords)0x10);
        }
        protected override void OnEventSourceCreated(EventSource source)
        {
            // Only the runtime's provider is kept, and events are enabled here only once a writer
            // exists.
            if (source.Name != "Microsoft-Windows-DotNETRuntime") return;
            _runtime = source;
            if (_writer != null) EnableEvents(source, EventLevel.Verbose, (EventKeywords)0x10);
        }
        protected override void OnEventWritten(EventWrittenEventArgs data)
        {
            if (data.EventName == null || !data.EventName.StartsWith("MethodLoadVerbose", StringComparison.Ordinal) ||
                data.Payload == null || data.PayloadNames == null) return;
            // Fields are picked by payload name, so their order does not matter; absent ones stay
            // null.
            object? address = null, size = null, methodNamespace = null, methodName = null;
            for (var i = 0; i < data.PayloadNames.Count; i++)
            {
                switch (data.PayloadNames[i])
                {
                    case "MethodStartAddress": address = data.Payload[i]; break;
                    case "MethodSize": size = data.Payload[i]; break;
                    case "MethodNamespace": methodNamespace = data.Payload[i]; break;
                    case "MethodName": methodName = data.Payload[i]; break;
                }
            }
            lock (Gate)
            {
                // A null writer means no map is open, so the event is dropped.
                if (_writer == null) return;
                // Example: address 4096 with size 64 is written as 1000, a tab, 64, a tab and the
                // dotted name; a null address becomes 0.
                _writer.WriteLine(
                    Convert.ToUInt64(address, CultureInfo.InvariantCulture).ToString("x", CultureInfo.InvariantCulture) + "\t" +
                    size + "\t" + methodNamespace + "." + methodName);
            }
        }
        internal void Flush()
        {
            lock (Gate)
                _writer?.Flush();
        }
    }
}
