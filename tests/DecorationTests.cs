// Jobs 22 to 26: decoration shadows, combat decals, culling, lights and animation; then their rules.
using System.Reflection;
using CullingSystem;
using Decals;
using FX_EffectSystem;
using ForgePerformance.LoadShedding;
using LevelGeneration;
using Player;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace ForgePerformance.Tests;

public sealed class DecorationTests
{
    /// <summary>
    /// Queue 3000 is the lowest the classifier accepts: the classification test refuses 2999 with
    /// everything else equal.
    /// </summary>
    private static readonly Shader Additive = new() { name = DecorationClassifier.NonOccludingShaderName, renderQueue = 3000 };

    /// <summary>A rotating prop in the node at a position; extra components make it something else.</summary>
    private static LG_Culler Prop(C_Node node, float x, Shader shader = null, C_Cullable cullable = null)
    {
        // Bounds are a zero-size box at (x, 0, 0), so distance from a camera on the x axis is the
        // gap in x; without a shader the prop is opaque, and passing a cullable registers it in
        // place of a fresh C_Cullable.
        var prop = new GameObject("Prop");
        prop.AddComponent<MeshRenderer>().sharedMaterial = new Material(shader ?? new Shader());
        prop.AddComponent<Animator>();
        prop.AddComponent<LG_AnimatorRotator>();
        var culler = prop.AddComponent<LG_Culler>();
        culler.Register(node, cullable ?? new C_Cullable());
        culler.m_cullable.Bounds = new Bounds(new Vector3(x, 0, 0), Vector3.zero);
        return culler;
    }

    /// <summary>The camera of the visibility pass, at x in the node.</summary>
    private static C_Camera Camera(C_Node node, float x = 0)
    {
        // Besides returning the camera, this overwrites the static C_Camera.Current and puts the
        // camera's moving culler in the given node.
        var go = new GameObject("Camera");
        go.transform.position = new Vector3(x, 0, 0);
        var camera = go.AddComponent<C_Camera>();
        camera.m_cullAgent = go.AddComponent<C_MovingCuller>();
        camera.m_cullAgent.CurrentNode = node;
        return C_Camera.Current = camera;
    }

    /// <summary>
    /// Single throws unless exactly one load_shedding line names the item, so each summary must be
    /// logged once per host.
    /// </summary>
    private static string Summary(TestHost host, string item) => host.Lines("load_shedding").Single(line => line.Contains("\titem=" + item + "\t"));

    [Fact]
    public void DecorationShadowsLeaveEachInjectionAndComeBack()
    {
        // Crate has a Collider, garden sits under a geomorph in the Garden subcomplex, and fan is
        // the plain rotating prop. In the level each injection skips only fan, which stays in
        // m_casters at index 1, so the summary has one changed caster and two skipped draws over
        // two injections; after leaving all three are drawn again.
        using var host = new TestHost("SummaryLog = true");
        var node = new C_Node();
        var fan = Prop(node, 0).m_cullable;
        var crate = Prop(node, 0);
        crate.gameObject.AddComponent<Collider>();
        var garden = Prop(node, 0);
        garden.transform.parent = new GameObject().AddComponent<LG_Geomorph>().transform;
        garden.GetComponentInParent<LG_Geomorph>().m_assignedSubComplexFromZone = Expedition.SubComplex.Garden;
        var generator = new GameObject().AddComponent<CL_ShadowGenerator>();
        generator.m_casters = new();
        foreach (var caster in new[] { crate.m_cullable, fan, garden.m_cullable }) generator.m_casters.Add(caster);
        host.EnterLevel();
        generator.InjectCommands(new CommandBuffer());
        Assert.Equal(new[] { crate.m_cullable.Pointer, garden.m_cullable.Pointer }, generator.m_drawn.Select(c => c.Pointer));
        Assert.Equal(fan.Pointer, generator.m_casters[1].Pointer);
        generator.InjectCommands(new CommandBuffer());
        Assert.Equal(2, generator.m_drawn.Count);
        host.LeaveLevel();
        Assert.Contains("\tchanged=1\t", Summary(host, "decoration-shadows"));
        Assert.Contains("skipped_caster_draws=2\tinjections=2", Summary(host, "decoration-shadows"));
        generator.InjectCommands(new CommandBuffer());
        Assert.Equal(3, generator.m_drawn.Count);
    }

    private static FX_Decal Decal(FX_GroupName group)
    {
        // Each decal joins the static FX_Manager.s_decalPools entry for its group, created if
        // absent, so these pools are shared static state.
        var go = new GameObject("Decal");
        go.AddComponent<Decal>();
        var decal = go.AddComponent<FX_Decal>();
        decal.m_lifeTime = 30;
        if (!FX_Manager.s_decalPools.TryGetValue(group, out var pool)) FX_Manager.s_decalPools[group] = pool = new();
        pool.Add(decal);
        return decal;
    }

    private static void Play(FX_GroupName group) => FX_Manager.PlayEffect(true, group, null, Vector3.zero, Quaternion.identity, false);

    /// <summary>
    /// With DecalLimit = 2 the third blood impact returns the first to its pool at once; after 70
    /// frames the 1 second cap has returned the other two although m_lifeTime is 30. The scan
    /// marker is not capped, and after leaving the replayed impacts outlast 70 frames.
    /// </summary>
    [Fact]
    public void CombatDecalsAreCappedInCountAndLifetimeThenReturnedToTheirPool()
    {
        using var host = new TestHost("SummaryLog = true\nDecalLimit = 2\nDecalLifetime = 1");
        var impacts = new[] { Decal(FX_GroupName.Impact_Blood), Decal(FX_GroupName.Impact_Blood), Decal(FX_GroupName.Impact_Blood) };
        var marker = Decal(FX_GroupName.Scan_Marker);
        host.EnterLevel();
        foreach (var _ in impacts) Play(FX_GroupName.Impact_Blood);
        Play(FX_GroupName.Scan_Marker);
        Assert.Equal(new[] { false, true, true }, impacts.Select(d => d.m_playing));
        host.Frames(70);
        Assert.DoesNotContain(impacts, d => d.m_playing);
        Assert.True(marker.m_playing);
        host.LeaveLevel();
        Assert.Contains("\tseen=3\tchanged=3\t", Summary(host, "combat-decals"));
        Assert.Contains("returned_over_limit=1\treturned_expired=2", Summary(host, "combat-decals"));
        foreach (var _ in impacts) Play(FX_GroupName.Impact_Blood);
        host.Frames(70);
        Assert.All(impacts, d => Assert.True(d.m_playing));
    }

    /// <summary>The test's own opening of the shader-asset check: the stand-in asset's hash seeded as the supported one.</summary>
    private static void OpenShaderGate(TestHost host)
    {
        // The appended cache line pairs the file's path, length and write and creation ticks with
        // DecorationClassifier.ShaderAssetSha256, so the check finds that hash for this file in
        // the cache.
        var asset = new FileInfo(Path.Combine(host.Game, "GTFO_Data", "Resources", "unity_builtin_extra"));
        Directory.CreateDirectory(asset.DirectoryName);
        File.WriteAllText(asset.FullName, DecorationClassifier.NonOccludingShaderName);
        // Refresh makes Length and the timestamps read below reflect the file just written rather
        // than any state FileInfo had cached.
        asset.Refresh();
        File.AppendAllText(Path.Combine(host.Game, "BepInEx", "cache", "ForgePerformance", "file-sha256.txt"), string.Join("\t",
            asset.FullName, asset.Length, asset.LastWriteTimeUtc.Ticks, asset.CreationTimeUtc.Ticks, DecorationClassifier.ShaderAssetSha256) + "\n");
        // Clearing the private static _known by reflection drops whatever FileHashCache had loaded
        // before the line above was appended.
        typeof(FileHashCache).GetField("_known", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
    }

    /// <summary>
    /// With CullDistance = 10 and the camera at 0, the additive props at 3 and 30 stay shown and
    /// get hidden, while the opaque one at 30 stays shown; at 28 the camera is 25 and 2 away,
    /// swapping them. Hiding leaves m_cullables' order and count alone, and only near is hidden at
    /// leave time, hence restored=1.
    /// </summary>
    [Fact]
    public void DecorationBeyondTheCullDistanceLeavesTheVisibilityPassAndShowsAgainNearby()
    {
        using var host = new TestHost("SummaryLog = true\nCullDistance = 10");
        OpenShaderGate(host);
        var node = new C_Node();
        var near = Prop(node, 3, Additive).m_cullable;
        var far = Prop(node, 30, Additive).m_cullable;
        var opaque = Prop(node, 30).m_cullable;
        var camera = Camera(node);
        camera.RunVisibilityOnPreCull();
        Assert.All(node.m_cullables, c => Assert.True(c.IsShown));
        host.EnterLevel();
        camera.RunVisibilityOnPreCull();
        Assert.Equal(new[] { true, false, true }, new[] { near, far, opaque }.Select(c => c.IsShown));
        Assert.Equal(new[] { near.Pointer, far.Pointer, opaque.Pointer }, node.m_cullables.Select(c => c.Pointer));
        camera.transform.position = new Vector3(28, 0, 0);
        camera.RunVisibilityOnPreCull();
        Assert.Equal(new[] { false, true, true }, new[] { near, far, opaque }.Select(c => c.IsShown));
        host.LeaveLevel();
        Assert.True(near.IsShown);
        Assert.Equal(3, node.m_cullables.Count);
        Assert.Contains("\tseen=2\tchanged=2\tskipped=0\trestored=1\t", Summary(host, "decoration-culling"));
        Assert.Contains("shader_asset=verified", Summary(host, "decoration-culling"));
    }

    private static Light Lamp(C_Node node, float x, Transform parent = null)
    {
        // A static light registered in the node as a C_Light at (x, 0, 0); a parent under
        // LG_LightCollection or PlayerAgent makes it a controlled one.
        var go = new GameObject("Lamp") { isStatic = true };
        go.transform.parent = parent;
        var light = go.AddComponent<Light>();
        go.AddComponent<LG_Culler>().Register(node, new C_Light { Bounds = new Bounds(new Vector3(x, 0, 0), Vector3.zero) });
        return light;
    }

    /// <summary>
    /// With LightLimit = 1 and the camera at 0, only the nearest decorative lamp, at 2, stays on;
    /// the alarm and flashlight at 1 are nearer but are neither counted nor switched off. Moving
    /// lamps[2] under the alarm collection and rescanning turns it back on at once.
    /// </summary>
    [Fact]
    public void AtMostLightLimitDecorativeLightsStayOnAndControlledOnesAreNeverLimited()
    {
        using var host = new TestHost("SummaryLog = true\nLightLimit = 1");
        var node = new C_Node();
        var lamps = new[] { Lamp(node, 2), Lamp(node, 4), Lamp(node, 6) };
        var alarms = new GameObject("Alarms").AddComponent<LG_LightCollection>();
        var alarm = Lamp(node, 1, alarms.transform);
        alarms.ScanForLights();
        var flashlight = Lamp(node, 1, new GameObject("Player").AddComponent<PlayerAgent>().transform);
        var camera = Camera(node);
        host.EnterLevel();
        camera.RunVisibilityOnPreCull();
        Assert.Equal(new[] { true, false, false, true, true }, lamps.Append(alarm).Append(flashlight).Select(l => l.enabled));
        lamps[2].transform.parent = alarms.transform;
        alarms.ScanForLights();
        Assert.True(lamps[2].enabled);
        host.LeaveLevel();
        Assert.All(lamps, l => Assert.True(l.enabled));
        Assert.Contains("\tseen=5\tchanged=2\tskipped=3\trestored=2\t", Summary(host, "decoration-lights"));
    }

    /// <summary>
    /// The fan's animator becomes CullCompletely and its skinned renderer stops updating off
    /// screen, while the terminal keeps the door at AlwaysAnimate; leaving undoes both fan changes.
    /// </summary>
    [Fact]
    public void DecorationAnimationStopsOffScreenOnlyOnClassifiedDecoration()
    {
        using var host = new TestHost("SummaryLog = true");
        var node = new C_Node();
        var fan = Prop(node, 0);
        var skin = fan.gameObject.AddComponent<SkinnedMeshRenderer>();
        skin.updateWhenOffscreen = true;
        var door = Prop(node, 0);
        door.gameObject.AddComponent<LG_ComputerTerminal>();
        host.EnterLevel();
        Assert.Equal(AnimatorCullingMode.CullCompletely, fan.GetComponent<Animator>().cullingMode);
        Assert.False(skin.updateWhenOffscreen);
        Assert.Equal(AnimatorCullingMode.AlwaysAnimate, door.GetComponent<Animator>().cullingMode);
        host.LeaveLevel();
        Assert.Equal(AnimatorCullingMode.AlwaysAnimate, fan.GetComponent<Animator>().cullingMode);
        Assert.True(skin.updateWhenOffscreen);
        Assert.Contains("\tseen=2\tchanged=2\tskipped=0\trestored=2\t", Summary(host, "decoration-animation"));
    }

    /// <summary>
    /// NonOccludingShader refuses a false second argument, a lowercased name (the match is
    /// case-sensitive), a count of 2 instead of 1 and a last value of 2999; CombatImpact accepts 1
    /// and 16 but not 0 or 17.
    /// </summary>
    [Fact]
    public void ClassificationRefusesRiskyObjectsAndUnverifiedShaders()
    {
        var shader = DecorationClassifier.NonOccludingShaderName;
        Assert.True(DecorationClassifier.NonOccludingShader(shader, true, true, 1, 3000));
        Assert.False(DecorationClassifier.NonOccludingShader(shader, false, true, 1, 3000));
        Assert.False(DecorationClassifier.NonOccludingShader(shader.ToLowerInvariant(), true, true, 1, 3000));
        Assert.False(DecorationClassifier.NonOccludingShader(shader, true, true, 2, 3000));
        Assert.False(DecorationClassifier.NonOccludingShader(shader, true, true, 1, 2999));
        Assert.False(DecorationClassifier.Allows(DecorationClass.VisualRotator, DecorationRisk.BlocksSight, DecorationUse.Distance));
        Assert.True(DecorationClassifier.Allows(DecorationClass.VisualRotator, DecorationRisk.BlocksSight, DecorationUse.Shadow));
        Assert.False(DecorationClassifier.Allows(DecorationClass.StaticGeneralLight, DecorationRisk.ControlledLight, DecorationUse.Light));
        Assert.False(DecorationClassifier.Allows(DecorationClass.CombatDecal, DecorationRisk.UnknownComponent, DecorationUse.Decal));
        Assert.Equal(new[] { false, true, true, false }, new[] { 0, 1, 16, 17 }.Select(DecorationClassifier.CombatImpact));

        // In a level: without the test's opening of the shader check nothing is culled; risky objects keep everything.
        using var host = new TestHost("SummaryLog = true\nCullDistance = 1");
        var node = new C_Node();
        // Far stays shown at 30 despite CullDistance = 1 because the shader check was not opened,
        // yet its animation is still culled; a collider, root motion or a clip with an animation
        // event each keep a prop animating.
        var far = Prop(node, 30, Additive);
        var risky = new[] { Prop(node, 30, Additive), Prop(node, 30, Additive), Prop(node, 30, Additive) };
        risky[0].gameObject.AddComponent<Collider>();
        risky[1].GetComponent<Animator>().applyRootMotion = true;
        risky[2].GetComponent<Animator>().runtimeAnimatorController = new() { animationClips = new(new[] { new AnimationClip { events = new(new[] { new AnimationEvent() }) } }) };
        var camera = Camera(node);
        host.EnterLevel();
        camera.RunVisibilityOnPreCull();
        Assert.True(far.m_cullable.IsShown);
        Assert.Contains("type=load_shedding_inspection\titem=decoration-culling", host.Log);
        Assert.Contains("reason=shader_asset_missing", host.Log);
        Assert.All(risky, prop => Assert.Equal(AnimatorCullingMode.AlwaysAnimate, prop.GetComponent<Animator>().cullingMode));
        Assert.Equal(AnimatorCullingMode.CullCompletely, far.GetComponent<Animator>().cullingMode);
    }

    /// <summary>
    /// Begin records the list's pointer, version and count, and Add notes each target's index and
    /// item; Matches holds while all three are unchanged. Reinserting in ascending index order
    /// rebuilds the list: into [0,2,4], item 1 goes at 1, then item 3 at 3. Reverted takes the
    /// version the reinserts produced, and any later change breaks the match.
    /// </summary>
    [Fact]
    public void RemovalPlanHoldsWhileTheListIsAsItWas()
    {
        var list = new Il2CppSystem.Collections.Generic.List<C_Cullable>();
        for (var i = 0; i < 5; i++) list.Add(new C_Cullable());
        var targets = new HashSet<IntPtr> { list[1].Pointer, list[3].Pointer };
        var before = list.Select(c => c.Pointer).ToArray();
        var plan = new RemovalPlan<C_Cullable>();
        int Version() => NativeList<C_Cullable>.VersionOf(list.Pointer);
        plan.Begin(list.Pointer, Version(), list.Count);
        for (var i = 0; i < list.Count; i++)
            if (targets.Contains(NativeList<C_Cullable>.Item(list.Pointer, i))) plan.Add(i, list[i]);
        plan.Commit();
        Assert.True(plan.Matches(list.Pointer, Version(), 5));
        Assert.Equal(2, ReusePolicy.RemoveMatching(list.Count, i => NativeList<C_Cullable>.Item(list.Pointer, i), list.RemoveAt, targets));
        Assert.Equal(new[] { before[0], before[2], before[4] }, list.Select(c => c.Pointer));
        for (var p = 0; p < plan.Length; p++) list.Insert(plan.IndexAt(p), plan.ItemAt(p));
        Assert.Equal(before, list.Select(c => c.Pointer));
        plan.Reverted(Version());
        Assert.True(plan.Matches(list.Pointer, Version(), 5));
        list.Add(new C_Cullable());
        Assert.False(plan.Matches(list.Pointer, Version(), 6));
    }

    /// <summary>
    /// Lifetime takes the smaller value, 3 from 8 and 3, and refuses a zero first argument.
    /// Re-adding a with 2 replaces its 5, since Expire(2) later retires a but not c at 9, so the
    /// bound is inclusive; c brings three entries past the limit of 2 and b, at 1, is retired.
    /// </summary>
    [Fact]
    public void DecalsExpireByTheirCappedLifetimeAndTheOldestGoesPastTheLimit()
    {
        Assert.Equal(3f, DecorationPolicy.Lifetime(8, 3));
        Assert.Throws<ArgumentOutOfRangeException>(() => DecorationPolicy.Lifetime(0, 3));
        var retired = new List<string>();
        var budget = new DecalBudget<string>(2);
        budget.Add("a", 5, retired.Add);
        budget.Add("b", 1, retired.Add);
        budget.Add("a", 2, retired.Add);
        budget.Add("c", 9, retired.Add);
        Assert.Equal(new[] { "b" }, retired);
        budget.Expire(2, retired.Add);
        Assert.Equal(new[] { "b", "a" }, retired);
        budget.Remove("c");
        Assert.Equal(0, budget.Count);
    }
}
