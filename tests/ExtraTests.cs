// Effect, render and housekeeping jobs (15 to 21, 27 to 30, 34, 36 to 40, 43 to 45) from the plug-in's
// start, and the rules they rest on that no other test takes.
using System.Reflection;
using CellMenu;
using Dissonance.Audio.Capture;
using ForgePerformance.LoadShedding;
using FX_EffectSystem;
using IRF;
using LevelGeneration;
using Unity.Jobs.LowLevel.Unsafe;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;
using Object = UnityEngine.Object;

namespace ForgePerformance.Tests;

/// <summary>Settings, scene parts and summary reads the job tests share.</summary>
internal static class Game
{
    /// <summary>
    /// Names of every non-public instance bool property of SheddingSettings that has a setter,
    /// except SummaryLog, read once by reflection; Only writes each of them, so an option a test
    /// does not name is written as False instead of being left at its default.
    /// </summary>
    private static readonly string[] Options = typeof(SheddingSettings).GetProperties(BindingFlags.Instance | BindingFlags.NonPublic)
        .Where(p => p.PropertyType == typeof(bool) && p.SetMethod != null && p.Name != "SummaryLog").Select(p => p.Name).ToArray();

    /// <summary>Only the named options on (space-separated), SummaryLog on, then extra "Key = value" lines.</summary>
    internal static string Only(string on, string extra = "") =>
        string.Join("\n", Options.Select(option => option + " = " + on.Split(' ').Contains(option))) + "\nSummaryLog = true\n" + extra;

    /// <summary>A component on a new GameObject, under the parent's when one is given.</summary>
    internal static T New<T>(Component parent = null) where T : Component
    {
        // The object is named after the component type and sits at the scene root unless a parent
        // is given.
        var go = new GameObject(typeof(T).Name);
        // Parenting places a renderer or feature inside a geomorph, or a flyer controller on a
        // child of an enemy agent, which the garden, leak and debris tests depend on.
        if (parent != null) go.transform.SetParent(parent.transform);
        return go.AddComponent<T>();
    }

    /// <summary>The item's last summary line.</summary>
    internal static string Item(this TestHost host, string item) => host.Lines("load_shedding").Last(line => line.Contains("\titem=" + item + "\t"));

    /// <summary>The item's seen, changed and restored counts, e.g. "1 1 0".</summary>
    internal static string Counts(this TestHost host, string item)
    {
        // Each tab-separated field is split at its first '=' only, so a value such as "Microphone
        // changed=2" stays whole; fields with no '=' are dropped, and DistinctBy keeps the first
        // of a repeated key so ToDictionary cannot throw on duplicates.
        var fields = host.Item(item).Split('\t').Select(field => field.Split('=', 2)).Where(pair => pair.Length == 2).DistinctBy(pair => pair[0]).ToDictionary(pair => pair[0], pair => pair[1]);
        // A summary line lacking any of the three keys makes the indexer throw
        // KeyNotFoundException, which fails the calling test.
        return fields["seen"] + " " + fields["changed"] + " " + fields["restored"];
    }
}

/// <summary>
/// Each test builds game objects and a TestHost whose settings turn on only the options under test,
/// drives it through level entry, frames and exit or unload, then checks the changed game values,
/// the restored ones and the item's summary line.
/// </summary>
public sealed class ExtraTests
{
    /// <summary>
    /// Sizes are set before Start is called, so 100 motes and 8 air particles are the baseline the
    /// particle tests expect back after leaving the level.
    /// </summary>
    private static (AmbientParticles Motes, AirParticleSystem.AirParticleSystem Air) Particles()
    {
        var motes = Game.New<AmbientParticles>();
        motes.instanceCount = 100;
        motes.Start();
        var air = Game.New<AirParticleSystem.AirParticleSystem>();
        air.m_maxParticles = 8;
        air.Start();
        return (motes, air);
    }

    [Fact]
    public void GardenShadowsGoOffInGardenRoomsOnly()
    {
        // Only the garden geomorph's static prop and its instanced feature are in a Garden
        // sub-complex; the static renderer under the second, unassigned geomorph must keep casting
        // shadows.
        using var host = new TestHost(Game.Only("GardenShadows"));
        var garden = Game.New<LG_Geomorph>();
        garden.m_assignedSubComplexFromZone = Expedition.SubComplex.Garden;
        var prop = Game.New<MeshRenderer>(garden);
        var lab = Game.New<MeshRenderer>(Game.New<LG_Geomorph>());
        prop.gameObject.isStatic = lab.gameObject.isStatic = true;
        var feature = Game.New<InstancedRenderFeature>(garden);
        feature.m_renderer = new InstancedRenderFeatureRenderer();
        host.EnterLevel();
        // The shadow command count is taken after entering, so the three level frames must add
        // none for the garden feature; after leaving exactly one more is expected.
        var drawn = feature.Renderer.shadowCommands;
        host.Frames(3);
        Assert.Equal((ShadowCastingMode.Off, ShadowCastingMode.On, drawn), (prop.shadowCastingMode, lab.shadowCastingMode, feature.Renderer.shadowCommands));
        host.LeaveLevel();
        Assert.Equal((ShadowCastingMode.On, drawn + 1), (prop.shadowCastingMode, feature.Renderer.shadowCommands));
        // DoesNotContain passes when the skipped count is anything but zero or the field is
        // missing from the line.
        Assert.DoesNotContain("\tskipped_shadow_draws=0\t", host.Item("garden-props"));
        Assert.Equal("2 2 1", host.Counts("garden-props"));
    }

    [Fact]
    public void AmbientParticlesAreThinnedAndSimulatedLessOften()
    {
        using var host = new TestHost(Game.Only("AmbientParticles", "ParticleFactor = 0.25\nParticleHz = 10"));
        var (motes, air) = Particles();
        host.EnterLevel();
        // With ParticleFactor 0.25, 100 motes become 25 and 8 air particles become 2, and the air
        // buffer is cut to the same 2.
        Assert.Equal((25, 2, 2), (motes.instanceCount, air.m_maxParticles, air.m_bufferParticles));
        var simulated = motes.simulatedTime;
        host.Frames(60);
        // ParticleHz 10 limits how much simulated time the motes get over 60 frames; the asserted
        // gain lies between 0.55 and 0.7 seconds.
        Assert.InRange(motes.simulatedTime - simulated, 0.55f, 0.7f);
        host.LeaveLevel();
        Assert.Equal((100, 8, 8), (motes.instanceCount, air.m_maxParticles, air.m_bufferParticles));
        Assert.Equal("2 2 2", host.Counts("ambient-particles"));
    }

    [Fact]
    public void AmbientDustOffStopsMotesAndAirParticles()
    {
        using var host = new TestHost(Game.Only("AmbientDustOff"));
        var (motes, air) = Particles();
        host.EnterLevel();
        // CollectCommands is called directly so the air system's command path runs once while the
        // option is on; it must add no commands, and the summary must count one skipped call.
        air.CollectCommands(null, null);
        Assert.Equal((0, false, 0f, false, 0), (motes.instanceCount, motes.enabled, air.m_throttle, air.enabled, air.m_commands));
        host.LeaveLevel();
        Assert.Equal((100, true, 1f, true), (motes.instanceCount, motes.enabled, air.m_throttle, air.enabled));
        Assert.Contains("\tskipped_air_commands=1\t", host.Item("ambient-dust-off"));
        Assert.Equal("2 2 2", host.Counts("ambient-dust-off"));
    }

    [Fact]
    public void VisorLiquidOffClearsTheVisorTexturesThroughASetup()
    {
        using var host = new TestHost(Game.Only("VisorLiquidOff"));
        var visor = Game.New<GlassLiquidSystem>();
        visor.HUDMaterial = new Material();
        // This Setup, before the level, creates the render textures that leaving the level must
        // put back on the HUD material.
        visor.Setup(256, 0.5f);
        host.EnterLevel();
        // The option acts when Setup runs in the level: afterwards both the params and colour
        // slots hold one shared texture one pixel wide instead of rtParams, and CollectCommands
        // issues no commands.
        visor.Setup(256, 1f);
        visor.CollectCommands(null);
        var clear = visor.HUDMaterial.GetTexture("_GlassLiquids_Params");
        Assert.True(clear != visor.rtParams && clear == visor.HUDMaterial.GetTexture("_GlassLiquids_Colour"));
        Assert.Equal((1, 0), (clear.width, visor.m_commands));
        host.LeaveLevel();
        Assert.True(visor.HUDMaterial.GetTexture("_GlassLiquids_Params") == visor.rtParams && visor.HUDMaterial.GetTexture("_GlassLiquids_Colour") == visor.rtColor);
        Assert.Equal("2 2 2", host.Counts("visor-liquid-off"));
    }

    [Fact]
    public void ShellEjectionCapsTheShellsOfOneFrame()
    {
        using var host = new TestHost(Game.Only("ShellEjection", "ShellLimit = 2"));
        host.EnterLevel();
        // Three shells are ejected within one frame against a limit of 2; each result is an
        // enumerator whose first MoveNext tells whether the shell goes on.
        var shells = Enumerable.Range(0, 3).Select(_ => WeaponShellManager.EjectShell(default)).ToArray();
        Assert.Equal(new[] { true, true, false }, shells.Select(shell => shell.MoveNext()));
        Assert.Equal(2, WeaponShellManager.Shells.Count);
        // After one frame all three routines have ended and the shell list is empty; the counts
        // read seen 3, changed 1, restored 0.
        host.Frames();
        Assert.Equal(new[] { false, false, false }, shells.Select(shell => shell.MoveNext()));
        Assert.Empty(WeaponShellManager.Shells);
        host.LeaveLevel();
        Assert.Equal("3 1 0", host.Counts("shell-ejection"));
    }

    [Fact]
    public void DroppedMagazinesGoBackToTheirPool()
    {
        using var host = new TestHost(Game.Only("DroppedMagazineCleanup", "DroppedMagazineSeconds = 1"));
        host.EnterLevel();
        var pool = new ObjectPooler.Pool();
        // The pooled object starts in use; with DroppedMagazineSeconds 1 the default frame step
        // leaves it in use after 50 frames and returns it, inactive, by 80.
        var magazine = pool.Get(default, Quaternion.identity, true);
        host.Frames(50);
        Assert.Equal((1, true), (pool.m_usedInstances.Count, magazine.activeSelf));
        host.Frames(30);
        Assert.Equal((0, false), (pool.m_usedInstances.Count, magazine.activeSelf));
        host.LeaveLevel();
        Assert.Equal("1 1 0", host.Counts("dropped-magazine"));
    }

    [Fact]
    public void SpentFogRepellersStopRendering()
    {
        using var host = new TestHost(Game.Only("SpentFogRepellerCleanup"));
        host.EnterLevel();
        var sphere = Game.New<FogRepeller_Sphere>();
        sphere.m_renderers = new Renderer[] { Game.New<MeshRenderer>(sphere), Game.New<MeshRenderer>(sphere) };
        sphere.ChangeState(eFogRepellerSphereState.Active);
        Assert.False(sphere.m_renderers[0].forceRenderingOff);
        // Moving to Destroyed hides both renderers through forceRenderingOff, while Active had
        // left them drawn; the summary reports two renderers hidden but one change.
        sphere.ChangeState(eFogRepellerSphereState.Destroyed);
        Assert.All(sphere.m_renderers, renderer => Assert.True(renderer.forceRenderingOff));
        // A repeated change to Destroyed is no new spend.
        sphere.ChangeState(eFogRepellerSphereState.Destroyed);
        host.LeaveLevel();
        Assert.Contains("\trenderers_hidden=2\t", host.Item("spent-fog-repeller"));
        Assert.Equal("1 1 0", host.Counts("spent-fog-repeller"));
    }

    [Fact]
    public void ShadowDistanceIsShortenedForTheLevel()
    {
        using var host = new TestHost(Game.Only("ShadowDistance", "ShadowDistanceFactor = 0.5"));
        QualitySettings.shadowDistance = 150f;
        host.EnterLevel();
        // 150 m times the factor 0.5 gives 75 m, which the summary also records as written.
        Assert.Equal(75f, QualitySettings.shadowDistance);
        host.LeaveLevel();
        Assert.Equal(150f, QualitySettings.shadowDistance);
        Assert.Contains("\twritten=75\t", host.Item("shadow-distance"));
        Assert.Equal("1 1 1", host.Counts("shadow-distance"));
    }

    [Fact]
    public void SoftParticlesAreOffForTheLevel()
    {
        using var host = new TestHost(Game.Only("SoftParticlesOff"));
        QualitySettings.softParticles = true;
        host.EnterLevel();
        Assert.False(QualitySettings.softParticles);
        host.LeaveLevel();
        Assert.True(QualitySettings.softParticles);
        Assert.Equal("1 1 1", host.Counts("soft-particles-off"));
    }

    [Fact]
    public void GuiMirrorStaysOffUntilUnload()
    {
        // The opacities are applied before the host exists, so the option must act at plug-in
        // load, with no level entered.
        var ui = Game.New<UI_Apply>();
        (UI_Apply.s_mirrorOpacity, UI_Apply.s_reflectionOpacity) = (0.5f, 0.1f);
        UI_Apply.ApplySetttings(ui);
        using var host = new TestHost(Game.Only("GuiMirrorOff"));
        Assert.Equal((0f, 0f), (ui.m_mirrorOpacity, ui.m_reflectionOpacity));
        // A later ApplySetttings with a nonzero static mirror opacity still leaves the mirror at
        // zero while the option holds.
        UI_Apply.s_mirrorOpacity = 0.5f;
        UI_Apply.ApplySetttings(ui);
        Assert.Equal(0f, ui.m_mirrorOpacity);
        // Unload puts back the opacities seen at load, 0.5 and 0.1, which the summary line names
        // as the originals.
        host.Unload();
        Assert.Equal((0.5f, 0.1f), (ui.m_mirrorOpacity, ui.m_reflectionOpacity));
        Assert.Contains("\toriginal_mirror=0.5\toriginal_reflection=0.1", host.Item("gui-mirror-off"));
    }

    [Fact]
    public void InstancedRenderingDrawsIntoTheWorldCameraOnly()
    {
        using var host = new TestHost(Game.Only("IrfWorldCameraOnly"));
        var camera = Game.New<Camera>();
        camera.gameObject.tag = "MainCamera";
        var renderer = new InstancedRenderFeatureRenderer();
        host.EnterLevel();
        // Draw in the level must record the MainCamera-tagged camera as the drawn one; after
        // leaving it must record none.
        renderer.Draw(null);
        Assert.True(renderer.drawnCamera == camera);
        host.LeaveLevel();
        renderer.Draw(null);
        Assert.Null(renderer.drawnCamera);
        Assert.Equal("1 1 0", host.Counts("irf-world-camera-only"));
    }

    [Fact]
    public void TextureStreamingIsOffForTheLevel()
    {
        using var host = new TestHost(Game.Only("TextureStreamingOff"));
        QualitySettings.streamingMipmapsActive = true;
        host.EnterLevel();
        Assert.False(QualitySettings.streamingMipmapsActive);
        host.LeaveLevel();
        Assert.True(QualitySettings.streamingMipmapsActive);
        Assert.Equal("1 1 1", host.Counts("texture-streaming-off"));
    }

    [Fact]
    public void LightningCurvesAreLoadedOnceWhileGenerating()
    {
        // The cached curves are cleared and the load count read before the host starts, so the
        // single expected load is the one made on reaching Generating.
        AnimationCurves.s_lightningStrikes = null;
        var loads = AnimationCurves.loads;
        using var host = new TestHost(Game.Only("LightningPreload"));
        // The Lobby state must not load the curves; Generating must, and the later enter, leave
        // and enter add no second load.
        host.State(eGameStateName.Lobby);
        Assert.Null(AnimationCurves.s_lightningStrikes);
        host.State(eGameStateName.Generating);
        Assert.NotNull(AnimationCurves.s_lightningStrikes);
        host.EnterLevel();
        host.LeaveLevel();
        host.EnterLevel();
        Assert.Equal(loads + 1, AnimationCurves.loads);
    }

    [Fact]
    public void LeakCleanupReleasesWhatALevelLeavesBehind()
    {
        using var host = new TestHost(Game.Only("LeakCleanup"));
        host.EnterLevel();
        // Of the two text assets made in the level only the first is expected to be freed,
        // matching text_assets=1.
        var (empty, text) = (new TextAsset(""), new TextAsset("kept"));
        var light = Game.New<FX_PointLight>();
        // The light is listed in s_effectPointLights before ResetManager and is expected destroyed
        // after leaving, counted as effect_lights=1.
        FX_Manager.s_effectPointLights.Add(light);
        var flyer = Game.New<Enemies.EnemyAgent>();
        var bulbs = flyer.gameObject.AddComponent<FlyerAnimationController>().m_fleshBulbs = new FleshBulbs { m_material = new Material() };
        // A second flyer's controller sits on a child object, found while the agent is destroyed.
        var child = Game.New<Enemies.EnemyAgent>();
        var childBulbs = Game.New<FlyerAnimationController>(child).m_fleshBulbs = new FleshBulbs { m_material = new Material() };
        var terminal = Game.New<LG_ComputerTerminal>();
        // The terminal callback is an Il2Cpp Action converted from a managed lambda; leaving the
        // level must set it to null.
        terminal.m_onBuildDone = Il2CppInterop.Runtime.DelegateSupport.ConvertDelegate<Il2CppSystem.Action>(() => { });
        var intel = Game.New<PUI_WardenIntel>();
        GuiManager.PlayerLayer = new PlayerGuiLayer { m_wardenIntel = intel };
        intel.m_subObjectiveMessageQueue = new();
        intel.m_subObjectiveMessageQueue.Add("first");
        intel.m_subObjectiveMessageQueue.Add("second");
        var menu = Game.New<CM_ScrollWindow>();
        menu.m_itemList = new();
        menu.m_itemList.Add(Game.New<CM_Item>(menu));
        // ResetManager, the three destroys and ResetHeaders all run before LeaveLevel, so the
        // cleanup sees the manager reset and the objects already destroyed.
        FX_Manager.ResetManager();
        Object.Destroy(flyer.gameObject);
        Object.Destroy(child.gameObject);
        Object.Destroy(terminal.gameObject);
        menu.ResetHeaders();
        host.LeaveLevel();
        // Destroyed Unity objects compare equal to null, so this checks that the first text asset,
        // the light and both flyer materials were destroyed while the other text asset lives.
        Assert.True(empty == null && text != null && light == null && bulbs.m_material == null && childBulbs.m_material == null);
        Assert.Equal((null, 0, 0), (terminal.m_onBuildDone, intel.m_subObjectiveMessageQueue.Count, menu.m_itemList.Count));
        // The counts follow from the setup: two flyer materials, two queued hint messages, one
        // menu item and no instanced feature yet.
        Assert.Contains("\ttext_assets=1\teffect_lights=1\tinstanced_render=0\tflyer_materials=2\tterminal_callbacks=1\thint_messages=2\tmenu_headers=1", host.Item("leak-cleanup"));
        // A detached feature's buffers are released; one still under its geomorph is left alone.
        var (feature, parented) = (Game.New<InstancedRenderFeature>(), Game.New<InstancedRenderFeature>(Game.New<LG_Geomorph>()));
        var (compute, kept) = (new ComputeShader(), new ComputeShader());
        feature.m_renderer = new InstancedRenderFeatureRenderer { m_compute = compute };
        parented.m_renderer = new InstancedRenderFeatureRenderer { m_compute = kept };
        Object.Destroy(feature.gameObject);
        Object.Destroy(parented.transform.parent.gameObject);
        // CleanupAfterExpedition is called directly after both features' objects are destroyed;
        // only the compute shader of the feature with no geomorph parent is released, and the
        // summary line is rewritten with instanced_render=1.
        GS_AfterLevel.CleanupAfterExpedition();
        Assert.True(compute == null && kept != null);
        Assert.Contains("\tinstanced_render=1\t", host.Item("leak-cleanup"));
    }

    [Fact]
    public void DebrisFreezesOnceLandedAndThawsWhenRunAgain()
    {
        using var host = new TestHost(Game.Only("DebrisFreeze"));
        host.EnterLevel();
        var spawner = Game.New<DebrisSpawner>();
        var piece = Game.New<Rigidbody>(spawner);
        var collider = piece.gameObject.AddComponent<MeshCollider>();
        spawner.m_destructionObjects = new();
        spawner.m_destructionObjects.Add(new DestructionObjects { m_DestructionObject = piece.gameObject });
        // The first RunSequence registers the piece, and putting its rigidbody to sleep lets it
        // count as landed.
        spawner.RunSequence();
        piece.Sleep();
        // After 60 × 5 + 20 frames the landed piece is kinematic, with collisions and its mesh
        // collider off.
        host.Frames(60 * 5 + 20);
        Assert.Equal((true, false, false), (piece.isKinematic, piece.detectCollisions, collider.enabled));
        // Running the sequence again thaws the piece, and the counts read seen 2, changed 1,
        // restored 1.
        spawner.RunSequence(spawner.transform);
        Assert.Equal((false, true, true), (piece.isKinematic, piece.detectCollisions, collider.enabled));
        host.LeaveLevel();
        Assert.Equal("2 1 1", host.Counts("debris-freeze"));
    }

    [Fact]
    public void DestroyedFoamBallsHandTheirSoundBack()
    {
        using var host = new TestHost(Game.Only("GlueSoundRecycle"));
        host.EnterLevel();
        var ball = Game.New<GlueGunProjectile>();
        ball.m_sound = new CellSoundPlayer();
        // SyncDestroy destroys the projectile, so it compares equal to null, yet the managed
        // reference still reaches the sound player, which must be marked recycled.
        ball.SyncDestroy();
        Assert.True(ball == null && ball.m_sound.m_recycled);
        host.LeaveLevel();
        Assert.Equal("1 1 0", host.Counts("glue-sound-recycle"));
    }

    [Fact]
    public void StackTracesAreTrimmedUntilUnload()
    {
        // The three stack trace types are read before the host loads, because the option applies
        // at load rather than at level entry.
        var before = (Application.GetStackTraceLogType(LogType.Log), Application.GetStackTraceLogType(LogType.Warning), Application.GetStackTraceLogType(LogType.Error));
        using var host = new TestHost(Game.Only("StackTraceTrim"));
        // Log and Warning go to None while Error keeps its prior type, recorded as
        // kinds=Log,Warning and errors=unchanged.
        Assert.Equal((StackTraceLogType.None, StackTraceLogType.None, before.Item3), (Application.GetStackTraceLogType(LogType.Log), Application.GetStackTraceLogType(LogType.Warning), Application.GetStackTraceLogType(LogType.Error)));
        host.Unload();
        Assert.Equal(before, (Application.GetStackTraceLogType(LogType.Log), Application.GetStackTraceLogType(LogType.Warning), Application.GetStackTraceLogType(LogType.Error)));
        Assert.Contains("\tkinds=Log,Warning\terrors=unchanged", host.Item("stack-trace-trim"));
    }

    [Fact]
    public void JobWorkersAreLimitedForTheLevel()
    {
        var workers = JobsUtility.JobWorkerCount;
        // Only("") writes every bool option as False, so the limit applies through the
        // JobWorkerLimit number alone; one above the current count makes the change observable.
        using var host = new TestHost(Game.Only("", "JobWorkerLimit = " + (workers + 1)));
        host.EnterLevel();
        Assert.Equal(workers + 1, JobsUtility.JobWorkerCount);
        host.LeaveLevel();
        Assert.Equal(workers, JobsUtility.JobWorkerCount);
        Assert.Equal("1 1 1", host.Counts("job-workers"));
    }

    [Fact]
    public void VoiceRestartsInQuickSuccessionAreHeldBack()
    {
        using var host = new TestHost(Game.Only("VoiceRestartGuard"));
        host.EnterLevel();
        var voice = new CapturePipelineManager();
        // Of three restarts within one frame, the first two build pipelines and the third is held
        // back, with one guard log line carrying Code.
        for (var i = 0; i < 3; i++) voice.RestartTransmissionPipeline("Microphone changed (" + i + ")");
        Assert.Equal(2, voice.m_pipelines);
        Assert.Single(host.Lines("voice_restart_guard"), line => line.Contains("\tcode=" + VoiceRestartGuard.Code + "\t"));
        host.LeaveLevel();
        // The bracketed suffix is dropped from each reason, so the two run restarts group under
        // "Microphone changed=2".
        Assert.Contains("restarts_run=2\trestarts_held_back=1\tframe_skips_ignored=0\treasons=Microphone changed=2", host.Item("voice-restart-guard"));
    }

    [Fact]
    public void ShortFrameSkipsDoNotRestartTheMicrophone()
    {
        using var host = new TestHost(Game.Only("VoiceFrameSkipFilter", "VoiceFrameSkipSeconds = 0.25"));
        host.EnterLevel();
        var voice = new CapturePipelineManager();
        // A 0.2 s frame is under the 0.25 s VoiceFrameSkipSeconds limit, so Update builds no
        // pipeline; the next 0.3 s frame does build one.
        host.Frames(1, 0.2f);
        voice.Update(false, Time.deltaTime);
        Assert.Equal(0, voice.m_pipelines);
        host.Frames(1, 0.3f);
        voice.Update(false, Time.deltaTime);
        Assert.Equal(1, voice.m_pipelines);
        host.LeaveLevel();
        Assert.Single(host.Lines("voice_restart_guard"), line => line.Contains("\tcode=" + VoiceRestartGuard.FrameSkipCode + "\t"));
        Assert.Contains("\tframe_skips_ignored=1\t", host.Item("voice-restart-guard"));
    }

    [Fact]
    public void RenderCutsRestoreOnlyTheirOwnValueButAlwaysTheWorkerCount()
    {
        var workers = JobsUtility.JobWorkerCount;
        using var host = new TestHost(Game.Only("TextureStreamingOff", "JobWorkerLimit = " + (workers + 1)));
        QualitySettings.streamingMipmapsActive = true;
        // With a streaming texture alive, entering leaves streaming on; once it is destroyed, Set
        // applies the cut and returns true.
        var streamed = new Texture2D(1, 1) { streamingMipmaps = true };
        host.EnterLevel();
        Assert.True(QualitySettings.streamingMipmapsActive);
        Object.Destroy(streamed);
        Assert.True(RenderCuts.Current.Set("texture-streaming-off", true));
        Assert.False(QualitySettings.streamingMipmapsActive);
        // Streaming is turned back on and the worker count moved before leaving; streaming is left
        // as set here, with restored 0, while the worker count still returns to its value from
        // before the level.
        QualitySettings.streamingMipmapsActive = true;
        JobsUtility.JobWorkerCount = workers + 5;
        host.LeaveLevel();
        Assert.Equal((true, workers), (QualitySettings.streamingMipmapsActive, JobsUtility.JobWorkerCount));
        Assert.Equal("1 1 0", host.Counts("texture-streaming-off"));
        Assert.Equal("1 1 1", host.Counts("job-workers"));
    }

    [Fact]
    public void SheddingAndExtraPoliciesDecideAsDocumented()
    {
        var used = 0;
        // used starts at 0; a limit of 1 allows one shell and refuses the next, and a limit of 0
        // refuses at once.
        Assert.True(SheddingPolicy.ConsumeShell(ref used, 1));
        Assert.False(SheddingPolicy.ConsumeShell(ref used, 1));
        Assert.False(SheddingPolicy.ConsumeShell(ref used, 0));
        // CorpseLifetime(2, 5, 4) is 4, float.MaxValue in every argument passes through, and NaN
        // is refused.
        Assert.Equal(4f, SheddingPolicy.CorpseLifetime(2f, 5f, 4f));
        Assert.Equal(float.MaxValue, SheddingPolicy.CorpseLifetime(float.MaxValue, float.MaxValue, float.MaxValue));
        Assert.Throws<ArgumentOutOfRangeException>(() => SheddingPolicy.CorpseLifetime(float.NaN, 1f, 1f));
        var accumulated = 0f;
        // With a 0.1 interval a 0.05 step alone is not enough; adding 0.07 reaches 0.12, grants
        // 1/15 and resets the accumulator to 0; an interval of 0.01 is refused.
        Assert.False(SheddingPolicy.AmbientStep(ref accumulated, 0.05f, out _, 0.1f));
        Assert.True(SheddingPolicy.AmbientStep(ref accumulated, 0.07f, out var granted, 0.1f));
        Assert.Equal((1f / 15f, 0f), (granted, accumulated));
        Assert.Throws<ArgumentOutOfRangeException>(() => SheddingPolicy.AmbientStep(ref accumulated, 0.01f, out _, 0.01f));

        // 100 m halved is 50; 30 m halved would be 15 but comes out 20; 10 m with a factor of 5
        // stays 10; a zero factor is refused.
        Assert.Equal((50f, 20f, 10f), (ExtraPolicy.ShadowDistance(100f, 0.5f), ExtraPolicy.ShadowDistance(30f, 0.5f), ExtraPolicy.ShadowDistance(10f, 5f)));
        Assert.Throws<ArgumentOutOfRangeException>(() => ExtraPolicy.ShadowDistance(100f, 0f));
        // A 2 s delay plus a 3 s duration is fitted into a 1 s total with the delay at 0.95; a 0.5
        // s total under the limit keeps 0.2 and 0.3.
        ExtraPolicy.RecycleTimer(2f, 3f, 1f, out var delay, out var duration);
        Assert.Equal(1f, delay + duration, 4);
        Assert.Equal(0.95f, delay, 4);
        ExtraPolicy.RecycleTimer(0.2f, 0.3f, 1f, out delay, out duration);
        Assert.Equal((0.2f, 0.3f), (delay, duration));
        Assert.Equal(new[] { true, false, false, false }, new[] { (true, 1f, 2), (true, 1f, 3), (true, 0.25f, 0), (false, 1f, 0) }.Select(c => ExtraPolicy.DebrisShouldWait(c.Item1, c.Item2, c.Item3)));
    }

    [Fact]
    public void DueQueueReleasesDueItemsBySlotAndNeverGrows()
    {
        // Capacity 3, so a fourth Enqueue is refused even though its due time is the earliest.
        var queue = new DueQueue<string>(3);
        Assert.True(queue.Enqueue("a", 1f, 7) && queue.Enqueue("b", 9f) && queue.Enqueue("c", 1f));
        Assert.False(queue.Enqueue("d", 0f));
        // Both items due at 1 come out in slot order, "a" with its tag 7 and then "c"; "b", due at
        // 9, is not due at 8.
        Assert.True(queue.TryTakeDue(1f, out var item, out var tag));
        Assert.Equal(("a", 7), (item, tag));
        Assert.True(queue.TryTakeDue(1f, out item, out _));
        Assert.Equal("c", item);
        Assert.False(queue.TryTakeDue(8f, out _, out _));
        queue.Clear();
        Assert.Equal(0, queue.Count);
    }

    [Fact]
    public void VoiceRestartDelaysDoubleAndFrameSkipsBelowTheLimitAreIgnored()
    {
        var lines = new List<string>();
        // The guard's static state is reset before and, in finally, after, so this test and others
        // do not see each other's counts or delays.
        VoiceRestartGuard.Reset();
        try
        {
            var allowed = new List<bool>();
            // Of a burst of three, two calls are allowed and the third held; after 300 ms one more
            // is allowed and the next held, and the two log lines match the two held-back calls.
            for (var i = 0; i < 3; i++) allowed.Add(VoiceRestartGuard.Allow("Reset (" + i + ")", lines.Add));
            Thread.Sleep(300);
            for (var i = 0; i < 2; i++) allowed.Add(VoiceRestartGuard.Allow("Reset", lines.Add));
            Assert.Equal(new[] { true, true, false, true, false }, allowed);
            Assert.Equal(2, lines.Count);
            // With FrameSkipFilter off nothing is ignored; once on, a 0.1 s skip is ignored even
            // with a bracketed suffix, while a 0.5 s skip or another reason is not.
            Assert.False(VoiceRestartGuard.IgnoreFrameSkip("Detected a frame skip", 0.1f, lines.Add));
            VoiceRestartGuard.FrameSkipFilter = true;
            Assert.Equal(new[] { true, false, false }, new[] { ("Detected a frame skip (1)", 0.1f), ("Detected a frame skip", 0.5f), ("Device lost", 0.1f) }.Select(c => VoiceRestartGuard.IgnoreFrameSkip(c.Item1, c.Item2, lines.Add)));
            // Reasons drop the bracketed suffix and count only run restarts: Reset=3 from the
            // three allowed calls.
            Assert.Equal("restarts_run=3\trestarts_held_back=2\tframe_skips_ignored=1\treasons=Reset=3", VoiceRestartGuard.Summary());
        }
        finally { VoiceRestartGuard.Reset(); }
    }
}
