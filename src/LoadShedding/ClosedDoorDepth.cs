/*
 * Keeps the culling system from drawing too deep past closed doors. After a level is built, it
 * walks every course node's exits and tracks each door whose sync component casts to LG_Door_Sync,
 * listening to its state changes. It maps each culling portal to one door and drops portals
 * claimed by two different doors. It then builds a DoorDepthGraph over the cull nodes reachable
 * from the course nodes. Each BeforeVisibility reads the camera's node through raw offsets,
 * recomputes when the node or door state changed, and writes 0 into the open byte of the portals
 * the graph picks; AfterVisibility writes 1 back, so the two calls must come in pairs around every
 * pass.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.Runtime;
using UnityEngine;
using LevelGeneration;

namespace ForgePerformance.LoadShedding;

/// Tracks doors on culling portals and limits visibility depth beyond closed ones; portals closed
/// for a visibility pass are reopened afterwards. A door stops being tracked once it is released.
internal sealed class ClosedDoorDepth
{
    /// <summary>
    /// Byte offsets into native memory: the open flag inside a portal, the cull agent inside the
    /// camera, and the current node inside the agent.
    /// </summary>
    internal const int PortalIsOpen = 0x128, CameraCullAgent = 0x18, CullerCurrentNode = 0x30;
    private readonly int _depth;
    private readonly List<Door> _doors = new();
    /// <summary>
    /// Bumped whenever a door's Covering flag changes or a door is released; a mismatch with
    /// _lastVersion forces a recompute.
    /// </summary>
    private int _version;
    private nint _cameraField;
    private DoorDepthGraph? _graph;
    /// <summary>
    /// The node and edge arrays are parallel and indexed by graph edge; in _edgeDoor, -1 means the
    /// portal has no usable door.
    /// </summary>
    private nint[] _nodePointers = Array.Empty<nint>();
    private nint[] _edgePointers = Array.Empty<nint>();
    private int[] _edgeDoor = Array.Empty<int>();
    private bool[] _open = Array.Empty<bool>();
    private bool[] _closedDoor = Array.Empty<bool>();
    /// <summary>
    /// Portals this pass closed; _flippedCount says how many of the entries are live.
    /// </summary>
    private nint[] _flipped = Array.Empty<nint>();
    private nint _lastNode;
    /// <summary>
    /// Because _version starts at 0 and only grows, -1 guarantees that the first pass recomputes.
    /// </summary>
    private int _lastVersion = -1, _flippedCount;
    /// <summary>
    /// Set by Fail, it turns off limiting until EndLevel clears it.
    /// </summary>
    private bool _failed;
    private long _noSync, _shared, _released, _recomputes, _framesLimited, _closesTotal, _maximumClosed, _failures;

    internal ClosedDoorDepth(int depth) { _depth = depth; }

    /// <summary>
    /// Doors tracked, passes limited, doors without sync, conflicting exits, released doors, graph
    /// nodes and portals, recomputes, portals closed in all, most closed in one pass, failures.
    /// </summary>
    internal (long Doors, long PassesLimited, long Unsynced, long SharedExits, long Released, long Nodes, long NodePortals,
              long Recomputes, long PortalChanges, long Maximum, long Failures) Counts =>
        (_doors.Count, _framesLimited, _noSync, _shared, _released, _nodePointers.Length, _edgePointers.Length,
         _recomputes, _closesTotal, _maximumClosed, _failures);

    internal void BuildDone()
    {
        // Unhooks and clears any previous level before tracking begins again.
        EndLevel();
        var allNodes = AIGraph.AIG_CourseNode.s_allNodes;
        if(allNodes is null) return;
        var seenExits = new HashSet<nint>();
        var portalDoor = new Dictionary<nint, int>();
        var doorIndexByPointer = new Dictionary<nint, int>();
        var shared = new HashSet<nint>();
        for(int i = 0; i < allNodes.Count; i++)
        {
            var courseNode = allNodes[i];
            var exits = courseNode?.m_portals;
            if(exits is null) continue;
            for(int j = 0; j < exits.Count; j++)
            {
                var exit = exits[j];
                // An exit reachable from both of its nodes is handled only once.
                if(exit is null || !seenExits.Add(exit.Pointer)) continue;
                var coreDoor = exit.m_door;
                var visibilityPortal = exit.m_cullPortal;
                if(coreDoor is null || visibilityPortal is null) continue;
                // The cache also stores -1, so a door without sync is counted in _noSync only
                // once, however many exits share it.
                if(!doorIndexByPointer.TryGetValue(coreDoor.Pointer, out int index))
                {
                    index = Track(coreDoor);
                    doorIndexByPointer.Add(coreDoor.Pointer, index);
                }
                if(index < 0) continue;
                // For example, door 2 claims the portal and then door 5 claims it too: the portal
                // is counted as shared, removed below, and its edge gets no door.
                if(portalDoor.TryGetValue(visibilityPortal.Pointer, out int existing) && existing != index)
                {
                    shared.Add(visibilityPortal.Pointer);
                    _shared++;
                }
                portalDoor[visibilityPortal.Pointer] = index;
            }
        }
        foreach(var pointer in shared) portalDoor.Remove(pointer);
        // With no tracked doors, _graph stays null and BeforeVisibility does nothing.
        if(_doors.Count != 0) BuildGraph(allNodes, portalDoor);
    }

    /// <summary>
    /// Returns the door's index, or -1 when there is no LG_Door_Sync. A security door is tried only
    /// when the core is not a weak door, and only weak doors get the close-animation hook.
    /// </summary>
    private int Track(iLG_Door_Core core)
    {
        var weak = core.TryCast<LG_WeakDoor>();
        var security = weak == null ? core.TryCast<LG_SecurityDoor>() : null;
        var component = weak != null ? weak.m_syncComp : security?.m_syncComp;
        var sync = component == null ? null : component.TryCast<LG_Door_Sync>();
        if(sync == null) { _noSync++; return -1; }
        var anim = weak?.m_animComp?.TryCast<LG_WeakDoor_Anim>();
        var door = new Door(sync, anim);
        // The closures capture this Door, and the converted delegates are stored on it, so
        // EndLevel can unsubscribe the same instances.
        Action<pDoorState, bool> onState = (state, dropIn) => Changed(door, state, dropIn);
        Action? onClosed = null;
        if(anim != null) onClosed = () => AnimationClosed(door);
        door.OnState = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<pDoorState, bool>>(onState);
        if(anim != null) door.OnClosed = DelegateSupport.ConvertDelegate<Il2CppSystem.Action>(onClosed!);
        _doors.Add(door);
        sync.OnDoorStateChange += door.OnState;
        if(anim != null) anim.OnDoorIsClosed += door.OnClosed;
        var state = sync.GetCurrentSyncState();
        byte status = (byte)state.status;
        door.Status = status;
        // Applies the current state at once, with that status as both the old and the new value
        // and dropIn set to true.
        Apply(door, DoorCullingPolicy.OnState(status, status, state.damageTaken > 0, true));
        return _doors.Count - 1;
    }

    private void Changed(Door door, pDoorState state, bool dropIn)
    {
        try
        {
            if(door.Released) return;
            byte status = (byte)state.status;
            // The policy sees the old status, because Status is overwritten only after the
            // decision is made.
            var decision = DoorCullingPolicy.OnState(door.Status, status, state.damageTaken > 0, dropIn);
            door.Status = status;
            Apply(door, decision);
        }
        catch(Exception error) { Fail(error); }
    }

    private void AnimationClosed(Door door)
    {
        try
        {
            // Starts covering when the close animation ends, but only if the status covers and the
            // door was not already covering.
            if(door.Released || !DoorCullingPolicy.Covers(door.Status) || door.Covering) return;
            door.Covering = true;
            _version++;
        }
        catch(Exception error) { Fail(error); }
    }

    private void Apply(Door door, DoorCullingPolicy.Portal decision)
    {
        // Only Close makes a door cover; every other decision clears Covering.
        bool covering = decision == DoorCullingPolicy.Portal.Close;
        if(decision == DoorCullingPolicy.Portal.Release) { door.Released = true; _released++; }
        // Release always bumps the version, even when Covering is unchanged; after that, Changed
        // and AnimationClosed ignore the door.
        if(door.Covering == covering && decision != DoorCullingPolicy.Portal.Release) return;
        door.Covering = covering;
        _version++;
    }

    private void BuildGraph(Il2CppSystem.Collections.Generic.List<AIGraph.AIG_CourseNode> courseNodes,
                            Dictionary<nint, int> portalDoor)
    {
        var indexByPointer = new Dictionary<nint, int>();
        var nodes = new List<CullingSystem.C_Node>();
        var pending = new Queue<CullingSystem.C_Node>();
        // Adds each cull node once, by pointer, and queues it so that its portals are explored
        // breadth-first.
        void Add(CullingSystem.C_Node? node)
        {
            if(node is null || indexByPointer.ContainsKey(node.Pointer)) return;
            indexByPointer.Add(node.Pointer, nodes.Count);
            nodes.Add(node);
            pending.Enqueue(node);
        }
        for(int i = 0; i < courseNodes.Count; i++) Add(courseNodes[i]?.m_cullNode);
        var edges = new List<CullingSystem.C_Portal>();
        var seen = new HashSet<nint>();
        while(pending.Count != 0)
        {
            var portals = pending.Dequeue().m_portals;
            if(portals is null) continue;
            for(int i = 0; i < portals.Count; i++)
            {
                var portal = portals[i];
                if(portal is null || !seen.Add(portal.Pointer)) continue;
                Add(portal.m_backwardsNode);
                Add(portal.m_forwardsNode);
                // Only portals with both ends become edges, each added once.
                if(portal.m_backwardsNode is not null && portal.m_forwardsNode is not null) edges.Add(portal);
            }
        }
        var firstNode = new int[edges.Count];
        var secondNode = new int[edges.Count];
        _edgePointers = new nint[edges.Count];
        _edgeDoor = new int[edges.Count];
        for(int i = 0; i < edges.Count; i++)
        {
            // These lookups cannot miss, since both ends were added to indexByPointer above.
            firstNode[i] = indexByPointer[edges[i].m_backwardsNode!.Pointer];
            secondNode[i] = indexByPointer[edges[i].m_forwardsNode!.Pointer];
            _edgePointers[i] = edges[i].Pointer;
            _edgeDoor[i] = portalDoor.TryGetValue(edges[i].Pointer, out int doorIndex) ? doorIndex : -1;
        }
        _nodePointers = new nint[nodes.Count];
        for(int i = 0; i < nodes.Count; i++) _nodePointers[i] = nodes[i].Pointer;
        _open = new bool[edges.Count];
        _closedDoor = new bool[edges.Count];
        _flipped = new nint[edges.Count];
        _graph = new(nodes.Count, firstNode, secondNode);
        // The static C_Camera.Current field is looked up once per build; if it is missing,
        // BuildDone throws.
        _cameraField = IL2CPP.GetIl2CppField(Il2CppClassPointerStore<CullingSystem.C_Camera>.NativeClassPtr, "Current");
        if(_cameraField == 0) throw new MissingFieldException("C_Camera", "Current");
        // Resetting these makes the first pass after a build recompute.
        _lastNode = 0;
        _lastVersion = -1;
    }

    /// <summary>
    /// Closes, for one visibility pass, the open portals the graph puts beyond the depth limit from
    /// the camera's node; a failure reopens what this pass closed and stops the limit for the level.
    /// </summary>
    internal unsafe void BeforeVisibility()
    {
        if(_graph is null || _failed) return;
        try
        {
            nint camera = 0;
            // A zero camera or agent means this pass runs unlimited.
            IL2CPP.il2cpp_field_static_get_value(_cameraField, &camera);
            nint agent = camera == 0 ? 0 : Marshal.ReadIntPtr(camera, CameraCullAgent);
            if(agent == 0) return;
            var node = Marshal.ReadIntPtr(agent, CullerCurrentNode);
            // Otherwise the closed set from the last recompute is reused; portal open bytes are
            // read only during Recompute.
            if(node != _lastNode || _version != _lastVersion) Recompute(node);
            // Only the closes made in this pass are counted, even if earlier entries were not yet
            // reopened.
            var before = _flippedCount;
            for(int i = 0; i < _graph.CloseCount; i++)
            {
                var portal = _edgePointers[_graph.Closed(i)];
                // Only a portal reading exactly 1 is closed, so AfterVisibility reopens no portal
                // the game closed itself.
                if(Marshal.ReadByte(portal, PortalIsOpen) != 1) continue;
                Marshal.WriteByte(portal, PortalIsOpen, 0);
                _flipped[_flippedCount++] = portal;
            }
            var closed = _flippedCount - before;
            if(closed == 0) return;
            _framesLimited++;
            _closesTotal += closed;
            _maximumClosed = Math.Max(_maximumClosed, closed);
        }
        catch(Exception error)
        {
            // Reopens this pass's portals before limiting stops, so none stays shut.
            AfterVisibility();
            Fail(error);
        }
    }

    /// <summary>
    /// Restores a portal only if it still reads 0, then forgets all entries; calling it with
    /// nothing flipped is harmless.
    /// </summary>
    internal void AfterVisibility()
    {
        for(int i = 0; i < _flippedCount; i++)
            if(Marshal.ReadByte(_flipped[i], PortalIsOpen) == 0)
                Marshal.WriteByte(_flipped[i], PortalIsOpen, 1);
        _flippedCount = 0;
    }

    /// <summary>
    /// Takes a snapshot, for every edge, of whether its portal is open and whether its door covers,
    /// then has the graph choose closures from the camera's node index. That index is -1 if the
    /// node is not in the graph.
    /// </summary>
    private void Recompute(nint node)
    {
        _lastNode = node;
        _lastVersion = _version;
        _recomputes++;
        int start = Array.IndexOf(_nodePointers, node);
        for(int edge = 0; edge < _edgePointers.Length; edge++)
        {
            _open[edge] = Marshal.ReadByte(_edgePointers[edge], PortalIsOpen) == 1;
            int doorIndex = _edgeDoor[edge];
            _closedDoor[edge] = doorIndex >= 0 && _doors[doorIndex].Covering;
        }
        _graph!.Compute(start, _open, _closedDoor, _depth);
    }

    private void Fail(Exception error)
    {
        _failed = true;
        _failures++;
        // Only the first failure per level is logged, since EndLevel resets _failures.
        if(_failures == 1) LoadSheddingController.Current?.LogExtraFailure("closed-door-depth", error.GetType().Name + ": " + error.Message);
    }

    internal void EndLevel()
    {
        // Every step has its own try, so the whole state is always cleared; the first error is
        // rethrown at the end.
        Exception? failure = null;
        try { AfterVisibility(); }
        catch(Exception error) { failure ??= error; }
        foreach(var door in _doors)
        {
            try { if(door.Sync != null && door.OnState is not null) door.Sync.OnDoorStateChange -= door.OnState; }
            catch(Exception error) { failure ??= error; }
            try { if(door.Anim != null && door.OnClosed is not null) door.Anim.OnDoorIsClosed -= door.OnClosed; }
            catch(Exception error) { failure ??= error; }
        }
        _doors.Clear();
        _graph = null;
        _failed = false;
        _nodePointers = _edgePointers = Array.Empty<nint>();
        _edgeDoor = Array.Empty<int>();
        _open = _closedDoor = Array.Empty<bool>();
        _flipped = Array.Empty<nint>();
        _noSync = _shared = _released = _recomputes = _framesLimited = _closesTotal = _maximumClosed = _failures = 0;
        if(failure != null) throw failure;
    }

    /// <summary>
    /// Per-door tracking state; Status holds the last raw status byte passed to the policy.
    /// </summary>
    private sealed class Door
    {
        internal readonly LG_Door_Sync Sync;
        internal readonly LG_WeakDoor_Anim? Anim;
        internal Il2CppSystem.Action<pDoorState, bool>? OnState;
        internal Il2CppSystem.Action? OnClosed;
        internal byte Status;
        internal bool Covering, Released;
        internal Door(LG_Door_Sync sync, LG_WeakDoor_Anim? anim) { Sync = sync; Anim = anim; }
    }
}
