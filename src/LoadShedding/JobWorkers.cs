/*
 * Wraps three Unity job-system internal calls that read the job worker-thread count, read the
 * maximum worker count and set the maximum number of active worker threads. All three are resolved
 * together on first use; if any is missing, every call throws until all of them resolve, and Count
 * turns any failure into -1.
 */
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;

namespace ForgePerformance.LoadShedding;

internal static class JobWorkers
{
    private const string Prefix = "Unity.Jobs.LowLevel.Unsafe.JobsUtility::";
    private static GetCall? _get;
    private static GetCall? _max;
    private static SetCall? _set;
    private static bool _resolved;

    private static void Resolve()
    {
        if (_resolved) return;
        _get = IL2CPP.ResolveICall<GetCall>(Prefix + "GetJobQueueWorkerThreadCount");
        _max = IL2CPP.ResolveICall<GetCall>(Prefix + "get_JobWorkerMaximumCount");
        _set = IL2CPP.ResolveICall<SetCall>(Prefix + "SetJobQueueMaximumActiveThreadCount");
        if (_get is null || _max is null || _set is null)
            throw new InvalidOperationException(
                "job-worker icalls are not registered in this UnityPlayer.dll");
        // This flag is set only after all three calls resolved, so a failed lookup is attempted
        // again on the next call.
        _resolved = true;
    }

    internal static int Get() { Resolve(); return _get!(); }
    internal static int Max() { Resolve(); return _max!(); }
    internal static void Set(int count) { Resolve(); _set!(count); }

    /// <summary>Reports the current worker-thread count for a log line, or -1 when the icalls
    /// cannot be resolved or the call fails.</summary>
    internal static int Count()
    {
        try { return Get(); }
        catch { return -1; }
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int GetCall();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void SetCall(int count);
}
