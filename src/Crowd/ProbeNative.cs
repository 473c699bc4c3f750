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
    static delegate* unmanaged[Cdecl]<char*, uint*, int, int, int> _start;
    static delegate* unmanaged[Cdecl]<void> _stop;
    static delegate* unmanaged[Cdecl]<void*, int> _installD3D;
    static delegate* unmanaged[Cdecl]<int, int> _capture;
    static delegate* unmanaged[Cdecl]<int> _captureState;
    static delegate* unmanaged[Cdecl]<ulong*, double*, ulong*, ulong*, uint*, int> _counters;
    static delegate* unmanaged[Cdecl]<int, nint> _counterName;
    static delegate* unmanaged[Cdecl]<ulong> _samples;
    static nint _event, _eventData;
    static uint _mainThread;
    static bool _sampling, _d3d;
    static ulong _instances, _indices, _lastInstances, _lastIndices;
    static JitMap? _jit;
    /// <summary>
    /// Each buffer is stored with its camera and event so it can be detached from that exact slot
    /// and then disposed.
    /// </summary>
    static readonly List<(Camera camera, CameraEvent mark, CommandBuffer buffer)> Labels = new();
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
    static void RemoveLabels()
    {
        // A destroyed camera compares equal to null, so only the detach is skipped. The buffer is
        // still disposed, and the list always ends up empty.
        foreach (var label in Labels)
        {
            if (label.camera != null) label.camera.RemoveCommandBuffer(label.mark, label.buffer);
            label.buffer.Dispose();
        }
        Labels.Clear();
    }
    static string F(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    static string _folder = "";
    static string[] _names = Array.Empty<string>();
    static ulong[] _calls = Array.Empty<ulong>();
    static ulong[] _lastCalls = Array.Empty<ulong>();
    static double[] _ms = Array.Empty<double>();
    static double[] _lastMs = Array.Empty<double>();
    /// <summary>
    /// Writes one line per method load from the runtime's event source: hex start address, size,
    /// then namespace.method. Native samples can then be mapped to managed code.
    /// </summary>
    sealed class JitMap : EventListener
    {
        static StreamWriter? _writer;
        static EventSource? _runtime;
        static readonly object Gate = new();
        internal JitMap(string path)
        {
            // The writer is static and events arrive on other threads, so every access goes
            // through Gate.
            lock (Gate) _writer = new StreamWriter(path, false, new UTF8Encoding(false));
            // OnEventSourceCreated can run from the base constructor before _writer is assigned.
            // In that case the source is enabled here instead.
            EnableKnown();
        }
        void EnableKnown()
        {
            // Keyword 0x10 selects the runtime's JIT events.
            if (_runtime != null) EnableEvents(_runtime, EventLevel.Verbose, (EventKeywords)0x10);
        }
        protected override void OnEventSourceCreated(EventSource source)
        {
            if (source.Name != "Microsoft-Windows-DotNETRuntime") return;
            _runtime = source;
            if (_writer != null) EnableEvents(source, EventLevel.Verbose, (EventKeywords)0x10);
        }
        protected override void OnEventWritten(EventWrittenEventArgs data)
        {
            // The prefix match also accepts versioned event names such as MethodLoadVerbose_V1.
            if (data.EventName == null || !data.EventName.StartsWith("MethodLoadVerbose", StringComparison.Ordinal) ||
                data.Payload == null || data.PayloadNames == null) return;
            object? address = null, size = null, spaceName = null, methodName = null;
            for (var i = 0; i < data.PayloadNames.Count; i++)
            {
                switch (data.PayloadNames[i])
                {
                    case "MethodStartAddress": address = data.Payload[i]; break;
                    case "MethodSize": size = data.Payload[i]; break;
                    case "MethodNamespace": spaceName = data.Payload[i]; break;
                    case "MethodName": methodName = data.Payload[i]; break;
                }
            }
            lock (Gate)
            {
                if (_writer == null) return;
                _writer.WriteLine(
                    Convert.ToUInt64(address, CultureInfo.InvariantCulture).ToString("x", CultureInfo.InvariantCulture) + "\t" +
                    size + "\t" + spaceName + "." + methodName);
            }
        }
        internal void Flush()
        {
            lock (Gate)
                _writer?.Flush();
        }
    }
}
