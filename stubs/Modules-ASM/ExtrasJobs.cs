// Stand-in for Unity's job system settings: the worker-thread icalls the plug-in resolves by name.
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime;

namespace Unity.Jobs.LowLevel.Unsafe;

public static class JobsUtility
{
    public const int MaxJobThreadCount = 128;

    public static int JobWorkerMaximumCount => MaxJobThreadCount;

    /// <summary>Unity starts one worker per core but the main thread's.</summary>
    public static int JobWorkerCount { get; set; } = Math.Max(1, Environment.ProcessorCount - 1);

#pragma warning disable CA2255 // the icalls must be registered before any caller resolves them
    [ModuleInitializer]
#pragma warning restore CA2255
    internal static void RegisterICalls()
    {
        const string type = "Unity.Jobs.LowLevel.Unsafe.JobsUtility::";
        Il2CppRuntime.RegisterICall(type + "GetJobQueueWorkerThreadCount", new Func<int>(() => JobWorkerCount));
        Il2CppRuntime.RegisterICall(type + "get_JobWorkerMaximumCount", new Func<int>(() => JobWorkerMaximumCount));
        Il2CppRuntime.RegisterICall(type + "SetJobQueueMaximumActiveThreadCount", new Action<int>(count => JobWorkerCount = Math.Clamp(count, 0, JobWorkerMaximumCount)));
    }
}
