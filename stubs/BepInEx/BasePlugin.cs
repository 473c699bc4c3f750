// Stand-in for BepInEx 6's plug-in base (BepInEx.Unity.IL2CPP.BasePlugin), its two metadata
// attributes and Paths: Config and Log are bound from the plug-in's own BepInPlugin attribute.
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed partial class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.Parse(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed partial class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID, string VersionRange)
        {
            this.DependencyGUID = DependencyGUID;
            this.VersionRange = VersionRange;
        }

        public string DependencyGUID { get; }
        public string VersionRange { get; }

        /// <summary>Every space-separated comparator of the range (">=0.6.1 <1.0.0") must hold.</summary>
        public bool Accepts(Version version) => VersionRange.Split(' ', StringSplitOptions.RemoveEmptyEntries).All(part =>
        {
            var op = part.TrimEnd("0123456789.".ToCharArray());
            var order = version.CompareTo(System.Version.Parse(part[op.Length..]));
            return op switch
            {
                ">=" => order >= 0,
                ">" => order > 0,
                "<=" => order <= 0,
                "<" => order < 0,
                "" or "=" => order == 0,
                _ => throw new FormatException("Unknown version comparator: " + part),
            };
        });
    }

    public static partial class Paths
    {
        public static string GameRootPath { get; private set; }
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static string CachePath { get; private set; }

        internal static void SetRoot(string gameFolder)
        {
            GameRootPath = Path.GetFullPath(gameFolder);
            BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            CachePath = Path.Combine(BepInExRootPath, "cache");
            Directory.CreateDirectory(ConfigPath);
            Directory.CreateDirectory(CachePath);
        }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract partial class BasePlugin
    {
        protected BasePlugin()
        {
            Info = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(Info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, Info.GUID + ".cfg"), false, Info);
        }

        public BepInPlugin Info { get; }
        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();

        public virtual bool Unload() => false;

        /// <summary>Makes T as an injected class is made and puts it on a GameObject of its own.</summary>
        public T AddComponent<T>() where T : Il2CppObjectBase
        {
            var component = Il2CppRuntime.Create<T>();
            // Each call makes a new GameObject here. BepInEx instead adds every such component to
            // one shared manager object.
            new UnityEngine.GameObject("BepInEx_Manager").Attach(component as UnityEngine.Component);
            return component;
        }
    }
}
