/*
 * Manages named render-setting changes, each with read and write delegates, a target value and the
 * original value captured on the first write. BeginLevel queues one work item per enabled cut,
 * which writes its target when allowed and the original otherwise. EndLevel writes originals back
 * where this level changed them, then logs each captured, enabled cut. Set, SetValue and Describe
 * change or report a cut by name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;

namespace ForgePerformance.LoadShedding;

internal sealed class RenderCuts {
    internal static RenderCuts? Current;
    private readonly LoadSheddingController _owner;
    private readonly List<Cut> _cuts = [];
    internal RenderCuts(LoadSheddingController owner, SheddingSettings settings) {
        _owner = owner;
        // Target 0 turns streaming off, and the read maps true to 1; the cut is allowed only when
        // no streaming textures are counted.
        Add("texture-streaming-off", settings.TextureStreamingOff, 0,
            () => IL2CPP.ResolveICall<GetBoolCall>("UnityEngine.QualitySettings::get_streamingMipmapsActive")() ? 1 : 0,
            value => IL2CPP.ResolveICall<SetBoolCall>("UnityEngine.QualitySettings::set_streamingMipmapsActive")(value != 0),
            () => IL2CPP.ResolveICall<GetCountCall>("UnityEngine.Texture::get_streamingTextureCount")() == 0);
        // This cut is enabled only for a positive limit, which is also its target.
        Add("job-workers", settings.JobWorkerLimit > 0, settings.JobWorkerLimit,
            JobWorkers.Get, JobWorkers.Set);
        // The job-worker cut is restored at level end even if its value no longer equals the
        // target.
        _cuts[^1].AlwaysRestore = true;
        Current = this;
    }
    private void Add(string name, bool enabled, int target, Func<int> read, Action<int> write, Func<bool>? allowed = null) =>
        _cuts.Add(new Cut { Name = name, Enabled = enabled, Target = target, Read = read, Write = write, Allowed = allowed });

    internal void BeginLevel() {
        foreach (var cut in _cuts) {
            // These flags are reset per level, so the next write captures the original again.
            cut.Captured = cut.Changed = cut.Restored = false;
            if (!cut.Enabled) continue;
            _owner.Work.Add("render-" + cut.Name, () => Write(cut, IsAllowed(cut)));
        }
    }

    /// <summary>
    /// A throwing check is logged and counts as not allowed.
    /// </summary>
    private bool IsAllowed(Cut cut) {
        try {
            return cut.Allowed == null || cut.Allowed();
        } catch (Exception error) {
            _owner.LogExtraFailure(cut.Name, error.GetType().Name + ": " + error.Message);
            return false;
        }
    }

    internal bool Set(string name, bool on) {
        foreach (var cut in _cuts) if (cut.Name == name) {
            return Write(cut, on);
        }
        return false;
    }

    internal string SetValue(string name, int value) {
        foreach (var cut in _cuts) if (cut.Name == name) {
                // A positive value becomes the new target and is written; zero or less writes the
                // original back and keeps the old target. For example, 4 on job-workers writes 4
                // and reports job-workers=4;original= followed by the captured value.
                if (value > 0) cut.Target = value;
                if (!Write(cut, value > 0))
                    return "refused: " + name + " could not be written";
                return name + "=" + cut.Read().ToString() + ";original=" + cut.Original;
            } return "refused: unknown value " + name;
    }

    internal string Describe(string name) {
        foreach (var cut in _cuts) {
            if (cut.Name == name) {
                try {
                    return cut.Read()
                        .ToString() + ";original=" +
                        (cut.Captured ? cut.Original.ToString(CultureInfo.InvariantCulture) : "unread");
                } catch (Exception error) {
                    return "unavailable:" + error.GetType().Name;
                }
            }
        } return "unknown";
    }

    /// <summary>
    /// The original is captured only once per level, so later writes of the target do not overwrite
    /// it. Changed is set only when a value is actually written, and any exception is logged and
    /// returns false.
    /// </summary>
    private bool Write(Cut cut, bool on) {
        try {
            var current = cut.Read();
            if (!cut.Captured) {
                cut.Original = current;
                cut.Captured = true;
            }
            var value = on ? cut.Target : cut.Original;
            if (current != value) {
                cut.Write(value);
                cut.Changed = true;
            }
            return true;
        } catch (Exception error) {
            _owner.LogExtraFailure(cut.Name, error.GetType().Name + ": " + error.Message);
            return false;
        }
    }

    internal void EndLevel() {
        foreach (var cut in _cuts) {
            // Other cuts are restored only if the live value still equals the target, which leaves
            // a value changed by something else alone.
            if (cut.Captured && cut.Changed && (cut.AlwaysRestore || StillWritten(cut)) && Write(cut, false))
                cut.Restored = true;
            if (!cut.Captured || !cut.Enabled) continue;
            _owner.LogItem(cut.Name, 1, cut.Changed ? 1 : 0, cut.Restored ? 1 : 0,
                "original=" + cut.Original.ToString(CultureInfo.InvariantCulture) +
                "\twritten=" + cut.Target.ToString(CultureInfo.InvariantCulture));
        }
    }

    private bool StillWritten(Cut cut) {
        try {
            return cut.Read() == cut.Target;
        } catch (Exception error) {
            _owner.LogExtraFailure(cut.Name, error.GetType().Name + ": " + error.Message);
            return false;
        }
    }

    internal void Dispose() => Current = null;
    [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)] private delegate bool GetBoolCall();
    [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)] private delegate ulong GetCountCall();
    [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)] private delegate void SetBoolCall(bool value);
    private sealed class Cut {
        internal string Name = "";
        internal Func<int> Read = () => 0;
        internal Action<int> Write = _ => { };
        internal Func<bool>? Allowed;
        internal bool Enabled, Captured, Changed, AlwaysRestore, Restored;
        internal int Target, Original;
    }
}
