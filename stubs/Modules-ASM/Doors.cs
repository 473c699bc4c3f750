// Stand-in for the game's doors (LevelGeneration) and the course graph pieces that lead to them:
// door cores, their state sync and the weak door's closing animation; course nodes and portals.
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace LevelGeneration
{
    public enum eDoorStatus : byte { None = 0, Closed = 1, Open = 10, Destroyed = 11, Opening = 16 }

    public partial struct pDoorState
    {
        public eDoorStatus status;
        public float damageTaken;
    }

    /// <summary>The interfaces a course portal and a door hold their parts through.</summary>
    public partial class iLG_Door_Core : Il2CppSystem.Object
    {
        public iLG_Door_Core(IntPtr pointer) : base(pointer) { }
    }

    public partial class iLG_Door_Sync : Il2CppSystem.Object
    {
        public iLG_Door_Sync(IntPtr pointer) : base(pointer) { }
    }

    public partial class iLG_Door_Anim : Il2CppSystem.Object
    {
        public iLG_Door_Anim(IntPtr pointer) : base(pointer) { }
    }

    public partial class LG_WeakDoor : MonoBehaviour
    {
        public LG_WeakDoor(IntPtr pointer) : base(pointer) { }
        public LG_WeakDoor() { }

        [Il2CppField(0x18)] public iLG_Door_Sync m_syncComp { get => ReadObject<iLG_Door_Sync>(0x18); set => WriteObject(0x18, value); }
        [Il2CppField(0x20)] public iLG_Door_Anim m_animComp { get => ReadObject<iLG_Door_Anim>(0x20); set => WriteObject(0x20, value); }
    }

    public partial class LG_SecurityDoor : MonoBehaviour
    {
        public LG_SecurityDoor(IntPtr pointer) : base(pointer) { }
        public LG_SecurityDoor() { }

        [Il2CppField(0x18)] public iLG_Door_Sync m_syncComp { get => ReadObject<iLG_Door_Sync>(0x18); set => WriteObject(0x18, value); }
    }

    /// <summary>Holds a door's state and tells listeners of each change.</summary>
    public partial class LG_Door_Sync : MonoBehaviour
    {
        public LG_Door_Sync(IntPtr pointer) : base(pointer) { }
        public LG_Door_Sync() { }

        public Il2CppSystem.Action<pDoorState, bool> OnDoorStateChange { get => Get<Il2CppSystem.Action<pDoorState, bool>>(); set => Set(value); }
        public pDoorState m_state { get => Get<pDoorState>(); set => Set(value); }

        public pDoorState GetCurrentSyncState() => m_state;

        public void OnStateChange(pDoorState state, bool isDropinState)
        {
            m_state = state;
            OnDoorStateChange?.Invoke(state, isDropinState);
        }
    }

    public partial class LG_WeakDoor_Anim : MonoBehaviour
    {
        public LG_WeakDoor_Anim(IntPtr pointer) : base(pointer) { }
        public LG_WeakDoor_Anim() { }

        public Il2CppSystem.Action OnDoorIsClosed { get => Get<Il2CppSystem.Action>(); set => Set(value); }

        /// <summary>The end of the closing animation.</summary>
        public void OnCloseDone() => OnDoorIsClosed?.Invoke();
    }
}

namespace AIGraph
{
    using Il2CppSystem.Collections.Generic;

    public partial class AIG_CourseNode
    {
        public static List<AIG_CourseNode> s_allNodes { get; set; }
        public List<AIG_CoursePortal> m_portals { get => Get<List<AIG_CoursePortal>>(); set => Set(value); }
        public CullingSystem.C_Node m_cullNode { get => Get<CullingSystem.C_Node>(); set => Set(value); }
    }

    public partial class AIG_CoursePortal
    {
        [Il2CppField(0x18)] public LevelGeneration.iLG_Door_Core m_door { get => ReadObject<LevelGeneration.iLG_Door_Core>(0x18); set => WriteObject(0x18, value); }
        public CullingSystem.C_Portal m_cullPortal { get => Get<CullingSystem.C_Portal>(); set => Set(value); }
    }
}
