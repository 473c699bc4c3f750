// Starts the plug-in as the game's host does: the stand-in BepInEx loader in a fresh game folder,
// with GTFO-API, the test's settings in the .cfg and, when asked, the game-build gate opened.
using System.Reflection;
using BepInEx.Unity.IL2CPP;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ForgePerformance.Tests;

public sealed class TestHost : IDisposable
{
    public const string Guid = "EvtaNix.ForgePerformance";
    public static readonly Type[] Plugins = { typeof(GTFO.API.APIPlugin), typeof(Plugin) };

    /// <param name="settings">Lines of the Performance section, e.g. "SummaryLog = true\nRagdollLimit = 40".</param>
    /// <param name="gate">Seeds the plug-in's hash cache so the stand-in GameAssembly.dll passes the game-build check.</param>
    /// <param name="plugins">Plug-in types to load instead of GTFO-API and the plug-in.</param>
    public TestHost(string settings = "", bool gate = true, params Type[] plugins)
    {
        Game = Directory.CreateTempSubdirectory("forge-").FullName;
        ConfigPath = Path.Combine(Game, "BepInEx", "config", Guid + ".cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
        File.WriteAllText(ConfigPath, "[Performance]\n" + settings + "\n");
        // Tests share one process: the game starts out of any level, and the plug-in's hash
        // cache is read again from this folder's store.
        GameStateManager.ChangeState(default);
        typeof(LoadShedding.FileHashCache).GetField("_known", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        Loader = IL2CPPChainloader.Initialize(Game);
        if (gate) OpenGate();
        Loader.Execute(plugins.Length > 0 ? plugins : Plugins);
    }

    public string Game { get; }
    public string ConfigPath { get; }
    public IL2CPPChainloader Loader { get; }
    public Plugin Plugin => Loader.Plugins.GetValueOrDefault(Guid) as Plugin;
    public string Log => File.ReadAllText(Path.Combine(Game, "BepInEx", "LogOutput.log"));

    /// <summary>Log lines of one record type, e.g. Lines("performance_setting").</summary>
    public string[] Lines(string type) =>
        Log.Split('\n').Where(line => line.Contains("type=" + type + "\t") || line.TrimEnd().EndsWith("type=" + type)).ToArray();

    public void Frames(int count = 1, float deltaTime = 1 / 60f)
    {
        for (var frame = 0; frame < count; frame++) UnityEngine.Application.Frame(deltaTime);
    }

    /// <summary>Changes the game state (GTFO-API raises OnGameStateChanged) and runs a frame.</summary>
    public void State(eGameStateName state)
    {
        GameStateManager.ChangeState(state);
        Frames();
    }

    /// <summary>Lobby, generating, the elevator stop, in level: the level is built and begun.</summary>
    public void EnterLevel()
    {
        foreach (var state in new[] { eGameStateName.Lobby, eGameStateName.Generating, eGameStateName.ReadyToStopElevatorRide, eGameStateName.InLevel })
            State(state);
    }

    public void LeaveLevel() => State(eGameStateName.AfterLevel);

    public void Quit() => UnityEngine.Application.Quit();

    /// <summary>Unloads every plug-in, the plug-in first, as the loader does at shutdown.</summary>
    public void Unload() => Loader.Shutdown();

    private void OpenGate()
    {
        var image = new FileInfo(Path.Combine(Game, "GameAssembly.dll"));
        var store = Path.Combine(Game, "BepInEx", "cache", "ForgePerformance", "file-sha256.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(store));
        File.WriteAllText(store, string.Join("\t", image.FullName, image.Length, image.LastWriteTimeUtc.Ticks,
            image.CreationTimeUtc.Ticks, "C6A5C3CD8CA5FE2A8C1A71A3D107663E8CBF01404820DBBDA2EA10C4BFD7BF55") + "\n");
    }

    // After a quit the real process ends; here the next test shares it, so the plug-in is told it
    // is not quitting and unloads fully, and the scene is emptied for the next test.
    public void Dispose()
    {
        Plugin.Quitting = false;
        Unload();
        foreach (var thing in Il2CppInterop.Runtime.Il2CppRuntime.Live.OfType<UnityEngine.Object>().ToArray()) UnityEngine.Object.Destroy(thing);
        Directory.Delete(Game, true);
    }
}
