using System;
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

    internal static void Call() => _calls++;

    /// <summary>
    /// The counters are zeroed on each call, so each snapshot covers only the period since the
    /// previous Take.
    /// </summary>
    internal static (long Calls, long Renewed, long FlipsAvoided) Take() {
        var snapshot = (_calls, _renewed, _flipsAvoided);
        _flipsAvoided = _renewed = _calls = 0;
        return snapshot;
    }

    internal static void Reset() { Enabled = false; _flipsAvoided = _renewed = _calls = 0; }
}
