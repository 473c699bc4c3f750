using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using CullingSystem;
using Il2CppInterop.Runtime;

namespace ForgePerformance.LoadShedding;

internal static class ShadowProxyHold {
    internal static bool Enabled;
    private static long _renewed, _flipsAvoided, _calls;
    private static readonly nint Bucket = Il2CppClassPointerStore<C_MovingCuller_Cullbucket>.NativeClassPtr;
    /// <summary>
    /// Offsets resolve at type initialisation and throw there if a field is missing.
    /// </summary>
    private static readonly int HasShadows = NativeReads.Offset(Bucket, nameof(C_MovingCuller_Cullbucket.hasShadowsEnabled));
    private static readonly int EnabledTime = NativeReads.Offset(Bucket, nameof(C_MovingCuller_Cullbucket.shadowEnabledTime));

    /// <summary>The game switches a shown shadow off and on again each time this much has passed since it was switched on.</summary>
    private const float FlipSeconds = 1f;
    /// <summary>Per bucket: when the shadow's hold began and the stamp last written.</summary>
    private static readonly Dictionary<nint, (float Since, float Written)> Held = new();

    internal static void Call() => _calls++;

    /// <summary>
    /// Renews the enable stamp of every enemy cull bucket in the list whose shadow is on, so the
    /// game never sees it age into its switch-off.
    /// </summary>
    internal static unsafe void Renew(Il2CppSystem.Collections.Generic.List<C_Cullable>? cullables, float now) {
        if (cullables == null) return;
        for (int i = 0, count = NativeList<C_Cullable>.Count(cullables.Pointer); i < count; i++) {
            nint bucket = NativeList<C_Cullable>.Item(cullables.Pointer, i);
            if (bucket == 0 || IL2CPP.il2cpp_object_get_class(bucket) != Bucket || Marshal.ReadByte(bucket, HasShadows) == 0) continue;
            var stamp = (float*)(bucket + EnabledTime);
            // A stamp this hold did not write is the game's own switch-on, where the hold begins.
            var since = Held.TryGetValue(bucket, out var held) && held.Written == *stamp ? held.Since : *stamp;
            if ((int)((now - since) / FlipSeconds) > (int)((*stamp - since) / FlipSeconds)) _flipsAvoided++;
            Held[bucket] = (since, now);
            *stamp = now;
            _renewed++;
        }
    }

    /// <summary>
    /// The counters are zeroed on each call, so each snapshot covers only the period since the
    /// previous Take.
    /// </summary>
    internal static (long Calls, long Renewed, long FlipsAvoided) Take() {
        var snapshot = (_calls, _renewed, _flipsAvoided);
        _flipsAvoided = _renewed = _calls = 0;
        return snapshot;
    }

    internal static void Reset() { Enabled = false; _flipsAvoided = _renewed = _calls = 0; Held.Clear(); }
}
