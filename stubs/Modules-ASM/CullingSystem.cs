// Stand-in for the game's portal culling (CullingSystem): nodes joined by portals, cullables shown or
// hidden by the camera's visibility pass, moving cullers that carry their node, lights and buckets.
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace CullingSystem;

// Inside the namespace, so the game's collections win over the implicit System ones.
using Il2CppSystem.Collections.Generic;

public partial class C_Cullable : Il2CppSystem.Object
{
    public C_Cullable(IntPtr pointer) : base(pointer) { }
    public C_Cullable() { }

    [Il2CppField(0x10)] public bool IsRegistered { get => Read<bool>(0x10); set => Write(0x10, value); }
    [Il2CppField(0x11)] public bool IsShown { get => Read<bool>(0x11); set => Write(0x11, value); }
    [Il2CppField(0x14)] public Bounds Bounds { get => Read<Bounds>(0x14); set => Write(0x14, value); }
}

public partial class C_Light : C_Cullable
{
    public C_Light(IntPtr pointer) : base(pointer) { }
    public C_Light() { }

    public bool m_isVisible { get => Get(false); set => Set(value); }

    public void UpdateVisible() => m_isVisible = IsRegistered && IsShown;
}

/// <summary>The cullable a moving culler carries from node to node.</summary>
public partial class C_MovingCuller_Cullbucket : C_Cullable
{
    public C_MovingCuller_Cullbucket(IntPtr pointer) : base(pointer) { }
    public C_MovingCuller_Cullbucket() { }

    [Il2CppField(0x30)] public bool hasShadowsEnabled { get => Read<bool>(0x30); set => Write(0x30, value); }
    [Il2CppField(0x34)] public float shadowEnabledTime { get => Read<float>(0x34); set => Write(0x34, value); }
    public bool NeedsShadowRefresh { get => Get(false); set => Set(value); }
    public bool m_dirtyCMDBuffer { get => Get(false); set => Set(value); }

    public void SetDirtyCMDBuffer() => m_dirtyCMDBuffer = true;
}

/// <summary>A room of the culling graph: its portals and the cullables placed in it.</summary>
public partial class C_Node : Il2CppSystem.Object
{
    public C_Node(IntPtr pointer) : base(pointer) { }
    public C_Node() { }

    public List<C_Portal> m_portals { get => Get<List<C_Portal>>(); set => Set(value); }
    public List<C_Cullable> m_cullables { get => Get<List<C_Cullable>>(); set => Set(value); }
}

public partial class C_Portal : Il2CppSystem.Object
{
    public C_Portal(IntPtr pointer) : base(pointer) { }
    public C_Portal() { }

    [Il2CppField(0x128, Name = "<IsOpen>k__BackingField")] public bool IsOpen { get => Read<bool>(0x128); set => Write(0x128, value); }
    public C_Node m_backwardsNode { get => Get<C_Node>(); set => Set(value); }
    public C_Node m_forwardsNode { get => Get<C_Node>(); set => Set(value); }
}

/// <summary>An agent that moves between nodes and takes its bucket into the node it is in.</summary>
public partial class C_MovingCuller : MonoBehaviour
{
    public C_MovingCuller(IntPtr pointer) : base(pointer) { }
    public C_MovingCuller() { }

    [Il2CppField(0x30)] public C_Node CurrentNode { get => ReadObject<C_Node>(0x30); set => WriteObject(0x30, value); }
    public C_MovingCuller_Cullbucket Culler { get => Get<C_MovingCuller_Cullbucket>(); set => Set(value); }
    public bool IsShown => Culler?.IsShown ?? false;
    public C_Node m_placedIn { get => Get<C_Node>(); set => Set(value); }
    public int refreshes { get => Get(0); set => Set(value); }

    public void Update()
    {
        var node = CurrentNode;
        if (Culler == null || node?.Pointer == m_placedIn?.Pointer) return;
        m_placedIn?.m_cullables?.Remove(Culler);
        node?.m_cullables?.Add(Culler);
        m_placedIn = node;
    }

    /// <summary>Looks the culler's node up again; the stand-in keeps the node it was given.</summary>
    public void RefreshNode(eDimensionIndex dimensionIndex)
    {
        refreshes++;
        Update();
    }
}

public partial class C_Camera : MonoBehaviour
{
    public C_Camera(IntPtr pointer) : base(pointer) { }
    public C_Camera() { }

    [Il2CppField] public static C_Camera Current { get; set; }
    [Il2CppField(0x18)] public C_MovingCuller m_cullAgent { get => ReadObject<C_MovingCuller>(0x18); set => WriteObject(0x18, value); }

    /// <summary>Shows the cullables of every node reached from the agent's node through open portals
    /// and hides those of the other nodes joined to it.</summary>
    public void RunVisibilityOnPreCull()
    {
        var start = m_cullAgent?.CurrentNode;
        if (start == null) return;
        var visible = Reach(start, true).Select(node => node.Pointer).ToHashSet();
        foreach (var node in Reach(start, false))
            for (var i = 0; node.m_cullables != null && i < node.m_cullables.Count; i++)
                node.m_cullables[i].IsShown = visible.Contains(node.Pointer);
    }

    private static System.Collections.Generic.List<C_Node> Reach(C_Node start, bool openOnly)
    {
        var found = new System.Collections.Generic.List<C_Node> { start };
        var seen = new System.Collections.Generic.HashSet<IntPtr> { start.Pointer };
        for (var n = 0; n < found.Count; n++)
            for (var i = 0; found[n].m_portals != null && i < found[n].m_portals.Count; i++)
            {
                var portal = found[n].m_portals[i];
                if (openOnly && !portal.IsOpen) continue;
                foreach (var next in new[] { portal.m_backwardsNode, portal.m_forwardsNode })
                    if (next != null && seen.Add(next.Pointer)) found.Add(next);
            }
        return found;
    }
}
