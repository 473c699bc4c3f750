// Stand-in for the game's level pieces the plug-in touches: geomorphs and their zone, terminals, the game clock.
using UnityEngine;

namespace Expedition
{
    public enum SubComplex { All, Lab, DataCenter, Refinery, Mining, StorageDepot, Garden, Floodways }
}

namespace LevelGeneration
{
    /// <summary>One generated room tile; the zone it was built for sets its look.</summary>
    public partial class LG_Geomorph : MonoBehaviour
    {
        public LG_Geomorph(IntPtr pointer) : base(pointer) { }
        public LG_Geomorph() { }

        public Expedition.SubComplex m_assignedSubComplexFromZone { get => Get(Expedition.SubComplex.All); set => Set(value); }
    }

    /// <summary>A terminal: the build-done callback its poster registered outlives it unless the poster is reset.</summary>
    public partial class LG_ComputerTerminal : MonoBehaviour
    {
        public LG_ComputerTerminal(IntPtr pointer) : base(pointer) { }
        public LG_ComputerTerminal() { }

        public Il2CppSystem.Action m_onBuildDone { get => Get<Il2CppSystem.Action>(); set => Set(value); }

        public void ResetPosterToDefaultState() => m_onBuildDone = null;

        public void OnDestroy() { }
    }
}

/// <summary>The game's clock: seconds since the level's session started, on the Unity timeline.</summary>
public static class Clock
{
    public static float Time => UnityEngine.Time.time;
}

namespace Assets.Scripts.Utils
{
    /// <summary>Helpers the game keeps beside its scripts; the plug-in imports the namespace.</summary>
    public static class TimeUtils { }
}
