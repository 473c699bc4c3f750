// Jobs 13, 14 and 33 through the loader with their options on, then the rules of DoorDepthGraph and
// DoorCullingPolicy.
using AIGraph;
using CullingSystem;
using ForgePerformance.LoadShedding;
using LevelGeneration;
using UnityEngine;
using WindVolume;
using Xunit;
using Object = UnityEngine.Object;

namespace ForgePerformance.Tests;

public sealed class WindDoorTests
{
    /// <summary>A fresh game set of enabled affectors, one a metre along x, and a wind camera at the origin.</summary>
    private static (WindVolumeCamera Camera, WindVolumeAffector[] Affectors) Wind(int count)
    {
        // A new instance list, so affectors from earlier tests are not counted.
        WindVolumeAffector.instances = new();
        var camera = new GameObject("wind").AddComponent<WindVolumeCamera>();
        camera.m_camera = camera.gameObject.AddComponent<Camera>();
        var affectors = Enumerable.Range(0, count).Select(i =>
        {
            var affector = new GameObject("affector" + i).AddComponent<WindVolumeAffector>();
            affector.transform.position = new Vector3(i, 0, 0);
            // OnEnable is called directly to register the affector in the instance list.
            affector.OnEnable();
            return affector;
        }).ToArray();
        return (camera, affectors);
    }

    private static void Destroy(WindVolumeCamera camera, WindVolumeAffector[] affectors)
    {
        foreach (var affector in affectors) Object.Destroy(affector.gameObject);
        Object.Destroy(camera.gameObject);
    }

    [Fact]
    public void WindCapacityProtection()
    {
        // Seventy affectors overflow the camera's affector array, so without the protection
        // UpdateVolume throws.
        var (camera, affectors) = Wind(70);
        var game = WindVolumeAffector.instances;
        Assert.Throws<IndexOutOfRangeException>(camera.UpdateVolume);
        using (var host = new TestHost("WindCapacityProtection = true\nWindNearest = false\nSummaryLog = true"))
        {
            host.EnterLevel();
            for (var update = 0; update < 3; update++)
            {
                camera.UpdateVolume();
                // With the protection on, each update keeps 64 affectors. The game's list stays
                // the same object, with all 70 still in it.
                Assert.Equal(64, camera.m_affectorCount);
                Assert.Equal(game.Pointer, WindVolumeAffector.instances.Pointer);
                Assert.Equal(70, game.Count);
            }
            host.LeaveLevel();
            // The summary counts the three protected updates.
            Assert.Contains(host.Lines("load_shedding"), line => line.Contains("item=wind-capacity") && line.Contains("restored_calls=3"));
        }
        // After the host is disposed the overflow throws again.
        Assert.Throws<IndexOutOfRangeException>(camera.UpdateVolume);
        Destroy(camera, affectors);
    }

    [Fact]
    public void WindNearest()
    {
        var (camera, affectors) = Wind(70);
        var game = WindVolumeAffector.instances;
        using var host = new TestHost("WindCapacityProtection = false\nWindNearest = true\nWindLimit = 4");
        host.EnterLevel();
        // Ten updates are enough for a full pass of 70 at RefreshBudget candidates each.
        string[] Chosen(int updates = 10)
        {
            for (var update = 0; update < updates; update++) camera.UpdateVolume();
            Assert.Equal(game.Pointer, WindVolumeAffector.instances.Pointer);
            return camera.m_affectors.Take(camera.m_affectorCount).Select(a => a.name).Order().ToArray();
        }
        // Camera at the origin and affectors at x = 0 to 69, so the nearest four are 0 to 3.
        Assert.Equal(new[] { "affector0", "affector1", "affector2", "affector3" }, Chosen());
        camera.transform.position = new Vector3(50.3f, 0, 0);
        // From x = 50.3 the distances are 0.3 to 50, 0.7 to 51, 1.3 to 49 and 1.7 to 52. The next
        // ones, 48 at 2.3 and 53 at 2.7, are left out.
        Assert.Equal(new[] { "affector49", "affector50", "affector51", "affector52" }, Chosen());
        // Effects switching off or on rebuild the selection on the very next update.
        foreach (var off in affectors[50..52]) { off.enabled = false; off.OnDisable(); }
        // After 49 at 1.3 and 52 at 1.7 come 48 at 2.3 and 53 at 2.7.
        Assert.Equal(new[] { "affector48", "affector49", "affector52", "affector53" }, Chosen(1));
        var beside = new GameObject("beside").AddComponent<WindVolumeAffector>();
        beside.transform.position = new Vector3(50.3f, 0, 0);
        beside.OnEnable();
        // beside sits at distance 0 and takes the place of 53, the farthest chosen.
        Assert.Equal(new[] { "affector48", "affector49", "affector52", "beside" }, Chosen(1));
        Destroy(camera, [.. affectors, beside]);
    }

    [Fact]
    public void ClosedDoorDepthLimit()
    {
        // Rooms 0-1-2-3 in a row; a weak door stands in the portal from room 0, where the camera is.
        var rooms = Enumerable.Range(0, 4).Select(_ => new C_Node { m_portals = new(), m_cullables = new() }).ToArray();
        // One registered cullable per room, so IsShown tells which rooms the pass kept.
        var things = rooms.Select(room => { var thing = new C_Cullable { IsRegistered = true }; room.m_cullables.Add(thing); return thing; }).ToArray();
        // Portal i joins room i to room i + 1, and all three start open.
        var portals = Enumerable.Range(0, 3).Select(i => new C_Portal { IsOpen = true, m_backwardsNode = rooms[i], m_forwardsNode = rooms[i + 1] }).ToArray();
        foreach (var portal in portals) { portal.m_backwardsNode.m_portals.Add(portal); portal.m_forwardsNode.m_portals.Add(portal); }
        var door = new GameObject("door").AddComponent<LG_WeakDoor>();
        var sync = door.gameObject.AddComponent<LG_Door_Sync>();
        var anim = door.gameObject.AddComponent<LG_WeakDoor_Anim>();
        (door.m_syncComp, door.m_animComp) = (new iLG_Door_Sync(sync.Pointer), new iLG_Door_Anim(anim.Pointer));
        sync.OnStateChange(new pDoorState { status = eDoorStatus.Closed }, true);
        // The course portal ties the door to cull portal 0. It is added to the course nodes of
        // rooms 0 and 1, the two sides of that portal.
        var exit = new AIG_CoursePortal { m_door = new iLG_Door_Core(door.Pointer), m_cullPortal = portals[0] };
        AIG_CourseNode.s_allNodes = new();
        foreach (var room in rooms)
        {
            var node = new AIG_CourseNode { m_cullNode = room, m_portals = new() };
            if (room == rooms[0] || room == rooms[1]) node.m_portals.Add(exit);
            AIG_CourseNode.s_allNodes.Add(node);
        }
        var agent = new GameObject("camera").AddComponent<C_MovingCuller>();
        agent.CurrentNode = rooms[0];
        // The current camera's cull agent sits in room 0.
        C_Camera.Current = agent.gameObject.AddComponent<C_Camera>();
        C_Camera.Current.m_cullAgent = agent;
        // Runs one visibility pass and requires every portal open afterwards. The limit holds only
        // inside the pass.
        bool[] Pass()
        {
            C_Camera.Current.RunVisibilityOnPreCull();
            Assert.All(portals, portal => Assert.True(portal.IsOpen));
            return things.Select(thing => thing.IsShown).ToArray();
        }
        using var host = new TestHost("ClosedDoorDepthLimit = true\nClosedDoorDepth = 2\nSummaryLog = true");
        host.EnterLevel();
        // With the door closed and a depth of 2, rooms 1 and 2 stay shown and room 3 behind portal
        // 2 is hidden.
        Assert.Equal(new[] { true, true, true, false }, Pass());
        sync.OnStateChange(new pDoorState { status = eDoorStatus.Open }, false);
        Assert.Equal(new[] { true, true, true, true }, Pass());
        // Closing from open waits for the end of the closing animation.
        sync.OnStateChange(new pDoorState { status = eDoorStatus.Closed }, false);
        Assert.Equal(new[] { true, true, true, true }, Pass());
        anim.OnCloseDone();
        Assert.Equal(new[] { true, true, true, false }, Pass());
        // A closed state that carries damage lifts the limit again.
        sync.OnStateChange(new pDoorState { status = eDoorStatus.Closed, damageTaken = 5 }, false);
        Assert.Equal(new[] { true, true, true, true }, Pass());
        host.LeaveLevel();
        // Leaving the level removes both door handlers.
        Assert.Null(sync.OnDoorStateChange);
        Assert.Null(anim.OnDoorIsClosed);
        // Two closes: the first closed pass and the pass after the closing animation ended.
        Assert.Contains(host.Lines("load_shedding"), line => line.Contains("item=closed-door-depth") && line.Contains("portal_closes_total=2"));
        Object.Destroy(door.gameObject);
        Object.Destroy(agent.gameObject);
        (AIG_CourseNode.s_allNodes, C_Camera.Current) = (null, null);
    }

    [Fact]
    public void DoorDepthGraphRules()
    {
        // A chain 0-1-2-3-4 with a window (closed door) on edge 0 and a side room 5 off node 0.
        var graph = new DoorDepthGraph(6, new[] { 0, 1, 2, 3, 0 }, new[] { 1, 2, 3, 4, 5 });
        bool[] open = { true, true, true, true, true }, window = { true, false, false, false, false };
        int[] Closed(int camera, int limit)
        {
            graph.Compute(camera, open, window, limit);
            return Enumerable.Range(0, graph.CloseCount).Select(graph.Closed).ToArray();
        }
        // From node 0 only the window edge adds depth. Nodes 1, 2 and 3 get depths 1, 2 and 3, so
        // edge 2, which enters depth 3, closes. Node 4 beyond it stays -1, and room 5 keeps depth
        // 0.
        Assert.Equal(new[] { 2 }, Closed(0, 2));
        Assert.Equal(new[] { 0, 1, 2, 3, -1, 0 }, Enumerable.Range(0, 6).Select(graph.Depth));
        // With a limit of 1, edge 1 into depth 2 closes instead.
        Assert.Equal(new[] { 1 }, Closed(0, 1));
        // From behind the door, the rooms past it are the ones limited, never the camera's own area.
        Assert.Equal(new[] { 4 }, Closed(1, 1));
        // Depth reaches only 4, at node 4, so a limit of 4 closes nothing.
        Assert.Empty(Closed(0, 4));
        window[0] = false;
        // Without a window no depth grows, so nothing closes.
        Assert.Empty(Closed(0, 1));
        // A closed portal neither leads on nor closes.
        (window[0], open[1]) = (true, false);
        Assert.Empty(Closed(0, 1));
        // Node 2 lies beyond the closed edge 1 and is never reached.
        Assert.Equal(-1, graph.Depth(2));
        // A camera index of -1 closes nothing.
        Assert.Empty(Closed(-1, 1));
        // Limit 0 and an open array of the wrong length are refused. So are an edge end equal to
        // the node count and from and to arrays of unequal lengths.
        Assert.Throws<ArgumentOutOfRangeException>(() => graph.Compute(0, open, window, 0));
        Assert.Throws<ArgumentException>(() => graph.Compute(0, new bool[2], window, 1));
        Assert.Throws<ArgumentOutOfRangeException>(() => new DoorDepthGraph(2, new[] { 0 }, new[] { 2 }));
        Assert.Throws<ArgumentException>(() => new DoorDepthGraph(2, new[] { 0 }, new int[0]));
    }

    [Fact]
    public void DoorCullingPolicyRules()
    {
        const byte closed = 1, open = DoorCullingPolicy.StatusOpen;
        // The arguments run from status, to status, then two flags. Closed to closed with the
        // first flag set releases the portal, and so does going to destroyed.
        Assert.Equal(DoorCullingPolicy.Portal.Release, DoorCullingPolicy.OnState(closed, closed, true, false));
        Assert.Equal(DoorCullingPolicy.Portal.Release, DoorCullingPolicy.OnState(open, DoorCullingPolicy.StatusDestroyed, false, false));
        // Going to open or opening opens the portal.
        Assert.Equal(DoorCullingPolicy.Portal.Open, DoorCullingPolicy.OnState(closed, open, false, false));
        Assert.Equal(DoorCullingPolicy.Portal.Open, DoorCullingPolicy.OnState(closed, DoorCullingPolicy.StatusOpening, false, false));
        // Open to closed waits for the animation unless the second flag is set.
        Assert.Equal(DoorCullingPolicy.Portal.CloseWhenAnimationEnds, DoorCullingPolicy.OnState(open, closed, false, false));
        Assert.Equal(DoorCullingPolicy.Portal.Close, DoorCullingPolicy.OnState(open, closed, false, true));
        // A close happens at once coming from StatusNone or going to status 5.
        Assert.Equal(DoorCullingPolicy.Portal.Close, DoorCullingPolicy.OnState(DoorCullingPolicy.StatusNone, closed, false, false));
        Assert.Equal(DoorCullingPolicy.Portal.Close, DoorCullingPolicy.OnState(closed, 5, false, false));
        // StatusNone is not covered, and closed is covered.
        Assert.False(DoorCullingPolicy.Covers(DoorCullingPolicy.StatusNone));
        Assert.True(DoorCullingPolicy.Covers(closed));
    }
}
