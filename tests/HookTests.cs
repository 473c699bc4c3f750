// Jobs 31, 32, 35, 41, 42 and the shared-body refusal of job 4: each through the loader with its option on,
// then the rules of IrfSkipPolicy.CanSkip and ReusePolicy.
using System.Reflection;
using CullingSystem;
using Gear;
using IRF;
using SNetwork;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace ForgePerformance.Tests;

/// <summary>
/// Each hook test enables its option through the TestHost settings text, checks the hooked game
/// behaviour in the level and again after leaving, and reads the hook's summary; the last two call
/// internal policy methods by reflection.
/// </summary>
public sealed class HookTests
{
    /// <summary>
    /// The full tentacle-limit error text, logged as is so the fold can match it and counted in the
    /// captured output.
    /// </summary>
    private const string Tentacle = "MovingEnemyTentacleBase, Could not allocate GPUCurvy-tentacle, Global limit is met, unable to spawn curvy thing";

    /// <summary>
    /// The parameter list matches IrfSkipPolicy.CanSkip so CreateDelegate can bind the reflected
    /// method; a float array converts to the planes span.
    /// </summary>
    private delegate bool CanSkipRule(bool dynamicTransforms, bool hasEnemyRoot, bool updatedOnce, bool fixedBounds, ReadOnlySpan<float> planes,
        float cameraX, float cameraY, float cameraZ, float centerX, float centerY, float centerZ, float extentX, float extentY, float extentZ);

    /// <summary>
    /// Reaches non-public static methods in ForgePerformance.LoadShedding; a wrong type name gives
    /// null from GetType and so a NullReferenceException.
    /// </summary>
    private static MethodInfo Internal(string type, string method) =>
        typeof(Plugin).Assembly.GetType("ForgePerformance.LoadShedding." + type).GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic);

    /// <summary>The only main camera, at the origin looking down +z.</summary>
    private static Camera MainCamera()
    {
        // Every existing camera is destroyed so the new one is the only main camera, at the
        // default origin and rotation.
        foreach (var camera in Object.FindObjectsOfType<Camera>()) Object.Destroy(camera.gameObject);
        return new GameObject("camera") { tag = "MainCamera" }.AddComponent<Camera>();
    }

    /// <summary>A static swaying plant with one instance at the position.</summary>
    private static InstancedRenderFeature Plant(Vector3 at)
    {
        var feature = new GameObject("plant").AddComponent<InstancedRenderFeature>();
        // The renderer points back at its feature and is marked static, the spring behaviour makes
        // the plant sway, and it holds one instance at the given position.
        feature.m_renderer = new InstancedRenderFeatureRenderer { m_irf = feature, m_gameObjectIsStatic = true };
        feature.m_descriptor = new InstancedRenderFeatureDescriptor { SpringBehaviour = new InstancedSpringBehaviour() };
        feature.Instances = new() { at };
        return feature;
    }

    [Fact]
    public void HookIrfOffscreenSkip()
    {
        var camera = MainCamera();
        // One plant 20 m in front of the camera and one 50 m behind it.
        var (seen, hidden) = (Plant(new Vector3(0, 0, 20)), Plant(new Vector3(0, 0, -50)));
        using (var host = new TestHost("IrfOffscreenSkip = true\nSummaryLog = true"))
        {
            host.EnterLevel();
            var (seenDraws, hiddenDraws) = (seen.m_renderer.draws, hidden.m_renderer.draws);
            host.Frames(6);
            // Over six level frames the plant in view draws every frame and the one behind never;
            // after leaving, the hidden one draws again.
            Assert.Equal(seenDraws + 6, seen.m_renderer.draws);
            Assert.Equal(hiddenDraws, hidden.m_renderer.draws);
            host.LeaveLevel();
            Assert.Contains(host.Lines("load_shedding"), line => line.Contains("item=irf-offscreen-skip") && !line.Contains("\tchanged=0\t"));
            host.Frames(2);
            Assert.True(hidden.m_renderer.draws >= hiddenDraws + 2);
        }
        foreach (var o in new Component[] { camera, seen, hidden }) Object.Destroy(o.gameObject);
    }

    [Fact]
    public void HookIrfPhysicsHalfRate()
    {
        var camera = MainCamera();
        var (plant, moving) = (Plant(new Vector3(0, 0, 20)), Plant(new Vector3(0, 0, 30)));
        moving.m_dynamicTransforms = true;
        using (var host = new TestHost("IrfPhysicsHalfRate = true\nIrfOffscreenSkip = false"))
        {
            host.EnterLevel();
            host.Frames(2, 0.02f);
            var (steps, sway, movingSteps) = (plant.m_renderer.physicsSteps, plant.m_renderer.swayTime, moving.m_renderer.physicsSteps);
            host.Frames(10, 0.02f);
            // Ten frames of 0.02 s give the static swaying plant five physics steps, while the
            // plant with dynamic transforms gets all ten.
            Assert.Equal(steps + 5, plant.m_renderer.physicsSteps);
            // The sway keeps its speed: the steps that ran covered every frame's time.
            Assert.Equal(sway + 0.2f, plant.m_renderer.swayTime, 3);
            Assert.Equal(movingSteps + 10, moving.m_renderer.physicsSteps);
            // The level ends on an odd frame, one the half rate skips.
            if (Time.frameCount % 2 == 0) host.Frames(1, 0.02f);
            host.LeaveLevel();
            steps = plant.m_renderer.physicsSteps;
            host.Frames(4);
            Assert.Equal(steps + 4, plant.m_renderer.physicsSteps);
        }
        foreach (var o in new Component[] { camera, plant, moving }) Object.Destroy(o.gameObject);
    }

    [Fact]
    public void HookShadowProxyHold()
    {
        var bucket = new C_MovingCuller_Cullbucket();
        var lit = new Il2CppSystem.Collections.Generic.List<C_Cullable>();
        lit.Add(new C_Cullable(bucket.Pointer));
        void Draw(TestHost host, int frames)
        {
            for (var i = 0; i < frames; i++)
            {
                ShadowUtility.InjectDrawCommands(new UnityEngine.Rendering.CommandBuffer(), null, lit, null, false);
                host.Frames(1, 0.1f);
            }
        }
        using var host = new TestHost("ShadowProxyHold = true\nSummaryLog = true");
        host.EnterLevel();
        // 35 frames of 0.1 s with the same lit list keep the bucket's shadows on with no flips and
        // three avoided; after leaving, 25 such frames show two flips.
        Draw(host, 35);
        Assert.True(bucket.hasShadowsEnabled);
        Assert.Equal(0, bucket.shadowFlips);
        host.LeaveLevel();
        Assert.Contains(host.Lines("load_shedding"), line => line.Contains("item=shadow-proxy-hold") && line.Contains("flips_avoided=3"));
        Draw(host, 25);
        Assert.Equal(2, bucket.shadowFlips);
    }

    [Fact]
    public void HookTentacleLimitErrorFold()
    {
        var player = new StringWriter();
        var error = Console.Error;
        // Console.Error is redirected to a StringWriter so the error output can be counted, and is
        // set back in finally.
        Console.SetError(player);
        try
        {
            using var host = new TestHost("TentacleLimitErrorFold = true");
            Il2CppSystem.Object message = Tentacle;
            host.EnterLevel();
            // Four tentacle errors in the first level reach the output once, while both other
            // errors pass; the second level shows the tentacle text again, two in all, and the
            // folded line counts 4.
            for (var i = 0; i < 4; i++) Debug.LogError(message);
            Debug.LogError("another error");
            Debug.LogError("another error");
            host.LeaveLevel();
            host.EnterLevel();
            Debug.LogError(message);
            var text = player.ToString();
            Assert.Equal(2, text.Split(Tentacle).Length - 1);
            Assert.Equal(2, text.Split("another error").Length - 1);
            Assert.Contains(host.Lines("load_shedding_folded_error"), line => line.Contains("count=4"));
        }
        finally { Console.SetError(error); }
    }

    [Fact]
    public void HookMeleePacketReuse()
    {
        using var host = new TestHost("MeleePacketReuse = true");
        var (first, second) = (new GameObject().AddComponent<MeleeWeaponFirstPerson>(), new GameObject().AddComponent<MeleeWeaponFirstPerson>());
        // The first setup creates the hit packet and the second takes it over; the broadcast
        // list's last entry then holds its pointer while its index is one below that entry.
        first.Setup();
        var shared = first.m_hitPacket;
        second.Setup();
        var packets = SNet_Replicator.Broadcast.m_packets;
        // The second setup's slot is kept and now holds the shared packet, so its own can be freed.
        Assert.Same(shared, second.m_hitPacket);
        Assert.Equal(shared.m_packet.Pointer, packets[packets.Count - 1].Pointer);
        Assert.Equal(packets.Count - 2, shared.m_packet.Index);
    }

    [Fact]
    public void HookSharedBodyRefused()
    {
        using var host = new TestHost("Probe = true");
        // With Probe on, the load log must show the native hook refused for a shared method body.
        Assert.Contains(host.Log.Split('\n'), line => line.Contains("type=perf_native_hook\tstate=refused") && line.Contains("reason=shared-native-method-body"));
    }

    [Fact]
    public void HookIrfSkipPolicyRules()
    {
        var canSkip = Internal("IrfSkipPolicy", "CanSkip").CreateDelegate<CanSkipRule>();
        // Six copies of the plane z = 0, facing +z: behind the camera at the origin is outside.
        var planes = Enumerable.Repeat(new[] { 0f, 0f, 1f, 0f }, 6).SelectMany(p => p).ToArray();
        bool Skip(float z, float extent = 1f, bool dynamicTransforms = false, bool enemy = false, bool updated = true, bool fixedBounds = true, float[] p = null) =>
            canSkip(dynamicTransforms, enemy, updated, fixedBounds, p ?? planes, 0, 0, 0, 0, 0, z, extent, extent, extent);
        // Outside by more than extents + 1 m + 0.2 per metre of distance: -3 + 1 + 1.6 < 0.
        Assert.True(Skip(-3f));
        Assert.True(Skip(-50f));
        // At -2, -2 + 1 + 1 + 0.4 = 0.4 is not below zero, so it is drawn; a centre 5 m in front
        // is never skipped.
        Assert.False(Skip(-2f));
        Assert.False(Skip(5f));
        // Dynamic transforms, an enemy root, no update yet or no fixed bounds each forbid a skip
        // even 50 m behind.
        Assert.False(Skip(-50f, dynamicTransforms: true));
        Assert.False(Skip(-50f, enemy: true));
        Assert.False(Skip(-50f, updated: false));
        Assert.False(Skip(-50f, fixedBounds: false));
        // Twenty floats are only five planes, and a NaN centre or an infinite, negative or zero
        // extent also keep the draw.
        Assert.False(Skip(-50f, p: planes[..20]));
        Assert.False(Skip(float.NaN));
        Assert.False(Skip(-50f, float.PositiveInfinity));
        Assert.False(Skip(-50f, -1f));
        Assert.False(Skip(-50f, 0f));
    }

    [Fact]
    public void HookReusePolicyRules()
    {
        var decide = Internal("ReusePolicy", "DecideMeleePacket");
        string Decide(nint created, nint shared, bool slot) => decide.Invoke(null, new object[] { created, shared, slot }).ToString();
        // With nothing created the packet is kept; a created one with no shared packet is adopted;
        // an equal pointer is kept; a different shared one is aliased only when the slot flag is
        // true.
        Assert.Equal("Keep", Decide(0, 0, true));
        Assert.Equal("Adopt", Decide(1, 0, false));
        Assert.Equal("Keep", Decide(1, 1, true));
        Assert.Equal("Keep", Decide(1, 2, false));
        Assert.Equal("Alias", Decide(1, 2, true));

        var remove = Internal("ReusePolicy", "RemoveMatching");
        var items = new List<nint> { 1, 2, 3, 2 };
        // RemoveMatching walks the list through the count, index read and remove-at callbacks,
        // removing both 2s while 9 is absent, and returns 2.
        var removed = remove.Invoke(null, new object[] { items.Count, (Func<int, nint>)(i => items[i]), (Action<int>)items.RemoveAt, new HashSet<nint> { 2, 9 } });
        Assert.Equal(2, removed);
        Assert.Equal(new nint[] { 1, 3 }, items);
        // A null reader throws ArgumentNullException even with a count of zero; reflection wraps
        // it in TargetInvocationException.
        var error = Assert.Throws<TargetInvocationException>(() => remove.Invoke(null, new object[] { 0, null, (Action<int>)items.RemoveAt, new HashSet<nint>() }));
        Assert.IsType<ArgumentNullException>(error.InnerException);
    }
}
