// Stand-in for Unity's engine loop and settings: Time, Application (the host's Frame and Quit), Debug,
// and QualitySettings with the icalls the plug-in resolves by name.
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime;

namespace UnityEngine;

public sealed partial class Time : Il2CppSystem.Object
{
    public Time(IntPtr pointer) : base(pointer) { }

    public Time() { }

    public static float time { get; private set; }
    public static float deltaTime { get; private set; }
    public static int frameCount { get; private set; }
    public static float fixedDeltaTime { get; set; } = 0.02f;
    public static float maximumDeltaTime { get; set; } = 1f / 3f;

    // Unity caps the game delta at maximumDeltaTime; the unscaled one is the real frame time.
    internal static void Advance(float delta)
    {
        frameCount++;
        deltaTime = Math.Min(delta, maximumDeltaTime);
        time += deltaTime;
    }
}

public enum LogType { Error, Assert, Warning, Log, Exception }

public enum StackTraceLogType { None, ScriptOnly, Full }

public sealed partial class Application : Il2CppSystem.Object
{
    private static readonly Dictionary<LogType, StackTraceLogType> Traces = new();

    public Application(IntPtr pointer) : base(pointer) { }

    public Application() { }

    public static Il2CppSystem.Action quitting { get; set; }

    public static StackTraceLogType GetStackTraceLogType(LogType type) => Traces.GetValueOrDefault(type, StackTraceLogType.ScriptOnly);

    public static void SetStackTraceLogType(LogType type, StackTraceLogType stackTraceType) => Traces[type] = stackTraceType;

    /// <summary>
    /// The host's frame: advances Time, then calls Update and then LateUpdate on every live, enabled
    /// MonoBehaviour whose GameObject is active. A throwing behaviour is logged; the frame goes on.
    /// </summary>
    public static void Frame(float deltaTime)
    {
        Time.Advance(deltaTime);
        var behaviours = Il2CppRuntime.Live.OfType<MonoBehaviour>().ToArray();
        foreach (var message in new[] { "Update", "LateUpdate" })
            foreach (var behaviour in behaviours)
                if (behaviour && behaviour.isActiveAndEnabled) behaviour.SendMessage(message);
    }

    /// <summary>The host's quit: fires <see cref="quitting"/>.</summary>
    public static void Quit() => quitting?.Invoke();
}

public sealed partial class Debug : Il2CppSystem.Object
{
    public Debug(IntPtr pointer) : base(pointer) { }

    public Debug() { }

    public static void LogError(Il2CppSystem.Object message) => Write(LogType.Error, message);

    public static void LogException(Exception exception) => Console.Error.WriteLine("[Exception] " + exception);

    // The player log is standard error; the stack trace follows Application's setting for the kind.
    private static void Write(LogType type, Il2CppSystem.Object message)
    {
        var text = message?.ToString() ?? "Null";
        var trace = Application.GetStackTraceLogType(type) == StackTraceLogType.None ? "" : Environment.NewLine + new StackTrace(2);
        Console.Error.WriteLine("[" + type + "] " + text + trace);
    }
}

public sealed partial class QualitySettings : Il2CppSystem.Object
{
    public QualitySettings(IntPtr pointer) : base(pointer) { }

    public QualitySettings() { }

    public static float shadowDistance { get; set; } = 150f;
    public static bool softParticles { get; set; } = true;
    public static bool streamingMipmapsActive { get; set; }

    // Registered when the assembly is first used, so IL2CPP.ResolveICall finds them by their Unity names.
#pragma warning disable CA2255 // the icalls must be registered before any caller resolves them
    [ModuleInitializer]
#pragma warning restore CA2255
    internal static void RegisterICalls()
    {
        Il2CppRuntime.RegisterICall("UnityEngine.QualitySettings::get_streamingMipmapsActive", new Func<bool>(() => streamingMipmapsActive));
        Il2CppRuntime.RegisterICall("UnityEngine.QualitySettings::set_streamingMipmapsActive", new Action<bool>(value => streamingMipmapsActive = value));
        Il2CppRuntime.RegisterICall("UnityEngine.Texture::get_streamingTextureCount", new Func<ulong>(() => Texture.streamingTextureCount));
    }
}
