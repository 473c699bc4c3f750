// Stand-in for BepInEx 6's IL2CPP chainloader: starts the stand-in IL2CPP runtime for a game
// folder, loads plug-ins whose dependencies are present at the stated version, unloads at shutdown.
using System.Reflection;
using BepInEx.Logging;
using Il2CppInterop.Runtime;

namespace BepInEx.Unity.IL2CPP;

public sealed partial class IL2CPPChainloader
{
    private static readonly ManualLogSource Log = new("BepInEx");
    private List<Type> _pending;

    /// <summary>Loaded plug-ins by GUID, in load order.</summary>
    public Dictionary<string, BasePlugin> Plugins { get; } = new();

    public static IL2CPPChainloader Start(string gameFolder, params Type[] pluginTypes)
    {
        var loader = Initialize(gameFolder);
        loader.Execute(pluginTypes);
        return loader;
    }

    /// <summary>Sets the paths and the log of a game folder and starts the game's runtime there.</summary>
    public static IL2CPPChainloader Initialize(string gameFolder)
    {
        Paths.SetRoot(gameFolder);
        ManualLogSource.OutputPath = Path.Combine(Paths.BepInExRootPath, "LogOutput.log");
        Il2CppRuntime.Start(Paths.GameRootPath);
        return new IL2CPPChainloader();
    }

    public void Execute(params Type[] pluginTypes)
    {
        _pending = pluginTypes.ToList();
        foreach (var type in pluginTypes) Load(type);
    }

    // A plug-in's dependencies among the given types load before it, whatever order they came in.
    private void Load(Type type)
    {
        if (!_pending.Remove(type)) return;
        var info = type.GetCustomAttribute<BepInPlugin>();
        var dependencies = type.GetCustomAttributes<BepInDependency>().ToList();
        foreach (var dependency in dependencies)
            _pending.Where(other => other.GetCustomAttribute<BepInPlugin>()?.GUID == dependency.DependencyGUID).ToList().ForEach(Load);
        foreach (var dependency in dependencies)
        {
            var found = Plugins.GetValueOrDefault(dependency.DependencyGUID)?.Info.Version;
            if (found != null && dependency.Accepts(found)) continue;
            Log.LogError("type=plugin_refused\tguid=" + info.GUID + "\tdependency=" + dependency.DependencyGUID +
                "\tneeds=" + dependency.VersionRange + "\tfound=" + (found?.ToString() ?? "missing"));
            return;
        }
        Log.LogInfo("Loading [" + info.Name + " " + info.Version + "]");
        try
        {
            var plugin = (BasePlugin)Activator.CreateInstance(type);
            Plugins[info.GUID] = plugin;
            plugin.Load();
        }
        catch (Exception ex)
        {
            Log.LogError("Error loading [" + info.Name + "]: " + (ex is TargetInvocationException { InnerException: { } inner } ? inner : ex));
        }
    }

    /// <summary>Unloads every loaded plug-in, the last loaded first.</summary>
    public void Shutdown()
    {
        foreach (var plugin in Plugins.Values.Reverse()) plugin.Unload();
        Plugins.Clear();
    }
}
