/*
 * Installs Harmony patches that forward game events to the current load-shedding controller, and
 * checks the native field offsets that some features read. Install receives a plan that picks the
 * hook ids. PatchType turns each id into one nested patch class, and EntryAdmission.PatchClass
 * applies that class to the shared Harmony instance, reporting problems through the error
 * callback. Most hooks read LoadSheddingController.Current at call time and fall back to the
 * game's own behaviour when it is null or inactive. Prefix-to-postfix data such as timing probes,
 * prior states and scopes travels through Harmony's __state. VerifyLayout throws on the first
 * offset that does not match.
 */
using System;
using CellMenu;
using CullingSystem;
using DecorationShedding;
using Enemies;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Dissonance.Audio.Capture;
using FX_EffectSystem;
using LevelGeneration;
using ForgePerformance.Crowd;
using IRF;
using Gear;
using ObjectPooler;
using SNetwork;
using UnityEngine;
using UnityEngine.Rendering;

namespace ForgePerformance.LoadShedding;

/// <summary>
/// Holds one Harmony instance for the class's lifetime. Patches are added through Install and
/// removed together by Dispose.
/// </summary>
internal sealed class SheddingHooks : IDisposable
{
    /// <summary>
    /// Every patch is made under this id, so UnpatchSelf in Dispose removes only these patches and
    /// leaves other patchers on the same methods untouched.
    /// </summary>
    private readonly Harmony _harmony = new("EvtaNix.ForgePerformance.LoadShedding");

    /// <summary>
    /// The plan decides which ids are installed. Each id it hands to the callback is resolved and
    /// patched, with failures sent to error.
    /// </summary>
    internal void Install(SheddingHookPlan plan, Action<string> error)
    {
        plan.Install(id => EntryAdmission.PatchClass(_harmony, PatchType(id), error, true));
    }

    /// <summary>
    /// Maps each hook id to the nested class that carries its HarmonyPatch attribute. An id with no
    /// case here throws ArgumentOutOfRangeException, so any new SheddingHookId needs a matching arm
    /// before it can be installed.
    /// </summary>
    internal static Type PatchType(SheddingHookId id) => id switch
    {
        SheddingHookId.CorpseSetup => typeof(CorpseSetup),
        SheddingHookId.DeadEnter => typeof(DeadEnter),
        SheddingHookId.CorpseMove => typeof(CorpseMove),
        SheddingHookId.RagdollToggle => typeof(RagdollToggle),
        SheddingHookId.DecayHidden => typeof(DecayHidden),
        SheddingHookId.AmbientStart => typeof(AmbientStart),
        SheddingHookId.AirStart => typeof(AirStart),
        SheddingHookId.AmbientSystemUpdate => typeof(AmbientSystemUpdate),
        SheddingHookId.AmbientSystemReset => typeof(AmbientSystemReset),
        SheddingHookId.ShellMove => typeof(ShellMove),
        SheddingHookId.GardenEnable => typeof(GardenEnable),
        SheddingHookId.GardenDisable => typeof(GardenDisable),
        SheddingHookId.GardenShadow => typeof(GardenShadow),
        SheddingHookId.VisibilityPreCull => typeof(VisibilityPreCull),
        SheddingHookId.DecorationShadowsUpdate => typeof(DecorationShadowsUpdate),
        SheddingHookId.ImpactEffect => typeof(ImpactEffect),
        SheddingHookId.DecalPlay => typeof(DecalPlay),
        SheddingHookId.DecalReturn => typeof(DecalReturn),
        SheddingHookId.LightCollectionScan => typeof(LightCollectionScan),
        SheddingHookId.AirCollectCommands => typeof(AirCollectCommands),
        SheddingHookId.AirPrewarm => typeof(AirPrewarm),
        SheddingHookId.VisorSetup => typeof(VisorSetup),
        SheddingHookId.VisorCollectCommands => typeof(VisorCollectCommands),
        SheddingHookId.DecayInit => typeof(DecayInit),
        SheddingHookId.DebrisRun => typeof(DebrisRun),
        SheddingHookId.DebrisRunAligned => typeof(DebrisRunAligned),
        SheddingHookId.LeakAfterLevel => typeof(LeakAfterLevel),
        SheddingHookId.LeakEffectLights => typeof(LeakEffectLights),
        SheddingHookId.LeakInstancedRender => typeof(LeakInstancedRender),
        SheddingHookId.LeakEnemy => typeof(LeakEnemy),
        SheddingHookId.SpitterAwake => typeof(SpitterAwake),
        SheddingHookId.GlueSound => typeof(GlueSound),
        SheddingHookId.GuiMirror => typeof(GuiMirror),
        SheddingHookId.GuiMirrorOne => typeof(GuiMirrorOne),
        SheddingHookId.LeakTerminal => typeof(LeakTerminal),
        SheddingHookId.LeakScrollHeaders => typeof(LeakScrollHeaders),
        SheddingHookId.MeleePacket => typeof(MeleePacket),
        SheddingHookId.IrfDraw => typeof(IrfDraw),
        SheddingHookId.IrfLateUpdate => typeof(IrfLateUpdate),
        SheddingHookId.IrfPhysics => typeof(IrfPhysics),
        SheddingHookId.TentacleError => typeof(TentacleError),
        SheddingHookId.MagazineDrop => typeof(MagazineDrop),
        SheddingHookId.RepellerState => typeof(RepellerState),
        SheddingHookId.VoiceRestart => typeof(VoiceRestart),
        SheddingHookId.ShadowProxy => typeof(ShadowProxy),
        _ => throw new ArgumentOutOfRangeException(nameof(id)),
    };

    /// <summary>
    /// Runs on every enemy setup. The prefix prepares corpse handling before the game's setup, and
    /// the postfix reports the spawn to crowd work after it.
    /// </summary>
    [HarmonyPatch(typeof(EnemyAgent), nameof(EnemyAgent.Setup))]
    private static class CorpseSetup
    {
        [HarmonyPrefix]
        private static void Prefix(EnemyAgent __instance)
        {
            var current = LoadSheddingController.Current;
            if (current == null) return;
            // The probe times only this prefix's own work and is recorded under OwnSetupPrefix. It
            // starts after the null check, so no sample is taken without a controller.
            var probe = Probe.Begin();
            // Corpse bookkeeping is needed by both fast hiding and corpse shadows, so either
            // setting turns it on.
            if (current.Settings.FastCorpseHide || current.Settings.CorpseShadows)
            {
                current.EnemySetup(__instance);
                // Registration for the corpse timer is skipped while the CorpseTimer cut is
                // refused, but EnemySetup above still runs.
                if (!current.IsRefused(SheddingCut.CorpseTimer)) current.Corpses.BeforeEnemySetup(__instance);
            }
            Probe.End(ProbePoint.OwnSetupPrefix, probe);
        }

        [HarmonyPostfix]
        private static void Postfix(EnemyAgent __instance) => LoadSheddingController.Current?.CrowdWork?.Spawned(__instance);
    }

    /// <summary>
    /// Runs after the death state is entered. Crowd work always hears of the death, while corpse
    /// tracking needs one of the two corpse settings.
    /// </summary>
    [HarmonyPatch(typeof(ES_Dead), nameof(ES_Dead.CommonEnter))]
    private static class DeadEnter
    {
        [HarmonyPostfix] private static void Postfix(ES_Dead __instance)
        {
            var current = LoadSheddingController.Current;
            if (current == null) return;
            var enemy = __instance.m_enemyAgent;
            current.CrowdWork?.Died(enemy);
            if (current.Settings.FastCorpseHide || current.Settings.CorpseShadows) current.EnemyDied(enemy);
        }
    }
    /// <summary>
    /// Patches each step of the delayed-decay coroutine. The prefix lets the controller adjust
    /// timing before every MoveNext, and a false result means the coroutine has finished, which
    /// triggers CorpseComplete.
    /// </summary>
    [HarmonyPatch(typeof(ES_Dead._DecayDelayed_d__20), nameof(ES_Dead._DecayDelayed_d__20.MoveNext))]
    private static class CorpseMove
    {
        [HarmonyPrefix] private static void Prefix(ES_Dead._DecayDelayed_d__20 __instance) => LoadSheddingController.Current?.CorpseTiming(__instance);
        [HarmonyPostfix] private static void Postfix(ES_Dead._DecayDelayed_d__20 __instance, bool __result) { if (!__result) LoadSheddingController.Current?.CorpseComplete(__instance); }
    }

    /// <summary>
    /// The prefix saves the ragdoll flag before the call and a probe start, so the postfix can pass
    /// the controller both the requested and the previous state.
    /// </summary>
    [HarmonyPatch(typeof(ES_Dead), nameof(ES_Dead.SetRagdollEnabled))]
    private static class RagdollToggle
    {
        [HarmonyPrefix] private static void Prefix(ES_Dead __instance, out (bool Enabled, long Began) __state) => __state = (__instance.m_isRagdoll, Probe.Begin());
        [HarmonyPostfix] private static void Postfix(ES_Dead __instance, bool enabled, (bool Enabled, long Began) __state)
        {
            // Only switching the ragdoll on is timed. Turning it off still reaches the controller
            // but records no RagdollOn sample.
            if (enabled) Probe.End(ProbePoint.RagdollOn, __state.Began);
            LoadSheddingController.Current?.Ragdoll(__instance, enabled, __state.Enabled);
        }
    }

    /// <summary>
    /// Fires once the game's decay has hidden the renderer. Fast corpse hiding and the ragdoll cap
    /// each react only when their own setting is on.
    /// </summary>
    [HarmonyPatch(typeof(ES_Dead), nameof(ES_Dead.OnDecayRendererHidden))]
    private static class DecayHidden
    {
        [HarmonyPostfix] private static void Postfix(ES_Dead __instance)
        {
            var current = LoadSheddingController.Current;
            if (current == null) return;
            if (current.Settings.FastCorpseHide) current.Corpses.NativeHidden(__instance);
            if (current.Settings.RagdollCap) current.RagdollHidden(__instance);
        }
    }

    [HarmonyPatch(typeof(AmbientParticles), nameof(AmbientParticles.Start))]
    private static class AmbientStart
    {
        [HarmonyPostfix] private static void Postfix(AmbientParticles __instance) => LoadSheddingController.Current?.Ambient(__instance);
    }
    [HarmonyPatch(typeof(AmbientParticles), nameof(AmbientParticles.UpdateSystem))]
    private static class AmbientSystemUpdate
    {
        /// <summary>
        /// If the controller returns false, the game's particle update is skipped. Because
        /// deltaTime is passed by ref, the controller can also change the step the original uses.
        /// With no controller the original runs unchanged.
        /// </summary>
        [HarmonyPrefix] private static bool Prefix(AmbientParticles __instance, ref float deltaTime) => LoadSheddingController.Current?.AmbientUpdate(__instance, ref deltaTime) ?? true;
    }
    [HarmonyPatch(typeof(AmbientParticles), nameof(AmbientParticles.ResetSystem))]
    private static class AmbientSystemReset
    {
        /// <summary>
        /// A false result from AmbientReset skips the game's reset. With no controller it always
        /// runs.
        /// </summary>
        [HarmonyPrefix] private static bool Prefix(AmbientParticles __instance) => LoadSheddingController.Current?.AmbientReset(__instance) ?? true;
    }
    [HarmonyPatch(typeof(AirParticleSystem.AirParticleSystem), nameof(AirParticleSystem.AirParticleSystem.Start))]
    private static class AirStart
    {
        [HarmonyPostfix] private static void Postfix(AirParticleSystem.AirParticleSystem __instance) => LoadSheddingController.Current?.Air(__instance);
    }
    [HarmonyPatch(typeof(AirParticleSystem.AirParticleSystem), nameof(AirParticleSystem.AirParticleSystem.CollectCommands), typeof(CommandBuffer), typeof(CommandBuffer))]
    private static class AirCollectCommands
    {
        /// <summary>
        /// The original runs unless the controller exists, is active, the Dust cut is not refused
        /// and CollectAir returns false. Short-circuiting means CollectAir is only consulted in
        /// that last case.
        /// </summary>
        [HarmonyPrefix] private static bool Prefix() { var c = LoadSheddingController.Current; return c == null || !c.Active || c.IsRefused(SheddingCut.Dust) || c.Dust.CollectAir(); }
    }
    [HarmonyPatch(typeof(AirParticleSystem.AirParticleSystem), nameof(AirParticleSystem.AirParticleSystem.InitializeAndPrewarmBuffers))]
    private static class AirPrewarm
    {
        /// <summary>
        /// Same gate as command collection, but decided by PrewarmAir, so buffer prewarming can be
        /// held back separately.
        /// </summary>
        [HarmonyPrefix] private static bool Prefix() { var c = LoadSheddingController.Current; return c == null || !c.Active || c.IsRefused(SheddingCut.Dust) || c.Dust.PrewarmAir(); }
    }
    /// <summary>
    /// BeforeSetup runs before the game's liquid setup and Suppress after it, both only while the
    /// controller is active.
    /// </summary>
    [HarmonyPatch(typeof(GlassLiquidSystem), nameof(GlassLiquidSystem.Setup), typeof(int), typeof(float))]
    private static class VisorSetup
    {
        [HarmonyPrefix] private static void Prefix(GlassLiquidSystem __instance) { var c = LoadSheddingController.Current; if (c != null && c.Active) c.Visor.BeforeSetup(__instance); }
        [HarmonyPostfix] private static void Postfix(GlassLiquidSystem __instance) { var c = LoadSheddingController.Current; if (c != null && c.Active) c.Visor.Suppress(__instance); }
    }
    [HarmonyPatch(typeof(GlassLiquidSystem), nameof(GlassLiquidSystem.CollectCommands), typeof(CommandBuffer))]
    private static class VisorCollectCommands
    {
        /// <summary>
        /// Visor command collection is skipped only when an active controller's Visor.Collect
        /// returns false.
        /// </summary>
        [HarmonyPrefix] private static bool Prefix() { var c = LoadSheddingController.Current; return c == null || !c.Active || c.Visor.Collect(); }
    }

    /// <summary>
    /// Gates each step of the shell-ejection coroutine. Harmony still runs postfixes when a prefix
    /// skips the original, so a refused shell reaches ShellComplete through the postfix too.
    /// </summary>
    [HarmonyPatch(typeof(WeaponShellManager._EjectShellInternal_d__11), nameof(WeaponShellManager._EjectShellInternal_d__11.MoveNext))]
    private static class ShellMove
    {
        [HarmonyPrefix] private static bool Prefix(WeaponShellManager._EjectShellInternal_d__11 __instance, ref bool __result)
        {
            // Null controller or an allowed shell lets the coroutine step run normally.
            if (LoadSheddingController.Current?.AllowShell(__instance) ?? true) return true;
            // Setting __result to false makes the caller see the coroutine as finished, so a
            // refused shell stops after this step instead of being retried.
            __result = false; return false;
        }
        [HarmonyPostfix] private static void Postfix(WeaponShellManager._EjectShellInternal_d__11 __instance, bool __result) { if (!__result) LoadSheddingController.Current?.ShellComplete(__instance); }
    }

    /// <summary>
    /// Reports each instanced render feature as it is enabled, so the controller can track the live
    /// set. Disable does the reverse.
    /// </summary>
    [HarmonyPatch(typeof(InstancedRenderFeature), nameof(InstancedRenderFeature.OnEnable))]
    private static class GardenEnable { [HarmonyPostfix] private static void Postfix(InstancedRenderFeature __instance) => LoadSheddingController.Current?.GardenFeatureEnabled(__instance); }
    [HarmonyPatch(typeof(InstancedRenderFeature), nameof(InstancedRenderFeature.OnDisable))]
    private static class GardenDisable { [HarmonyPostfix] private static void Postfix(InstancedRenderFeature __instance) => LoadSheddingController.Current?.GardenFeatureDisabled(__instance); }
    [HarmonyPatch(typeof(InstancedRenderFeatureRenderer), nameof(InstancedRenderFeatureRenderer.InjectShadowDrawCommand))]
    private static class GardenShadow
    {
        /// <summary>
        /// A false result from DrawGardenShadow skips injecting this renderer's shadow draw
        /// command.
        /// </summary>
        [HarmonyPrefix] private static bool Prefix(InstancedRenderFeatureRenderer __instance) => LoadSheddingController.Current?.DrawGardenShadow(__instance) ?? true;
    }

    /// <summary>
    /// Wraps the camera visibility pass: decoration culling steps before and after, and a door
    /// depth step around it.
    /// </summary>
    [HarmonyPatch(typeof(C_Camera), nameof(C_Camera.RunVisibilityOnPreCull))]
    private static class VisibilityPreCull
    {
        /// <summary>
        /// The door step before visibility needs both the ClosedDoorDepthLimit setting and an
        /// active controller, while decoration culling needs only its setting.
        /// </summary>
        [HarmonyPrefix] private static void Prefix() { var c = LoadSheddingController.Current; if (c == null) return; if (c.Settings.DecorationCulling) c.Decorations.CameraBefore(); if (c.Settings.ClosedDoorDepthLimit && c.Active) c.Doors.BeforeVisibility(); }
        [HarmonyPostfix] private static void Postfix() { var c = LoadSheddingController.Current; if (c == null) return; if (c.Settings.DecorationCulling) c.Decorations.CameraAfter(); if (c.Settings.DecorationLights) c.Decorations.LightsAfter(); }
        /// <summary>
        /// As a finalizer this runs even when the visibility pass throws, and the exception is
        /// returned unchanged. It checks the setting but not Active.
        /// </summary>
        [HarmonyFinalizer] private static Exception? Finalizer(Exception __exception) { var c = LoadSheddingController.Current; if (c != null && c.Settings.ClosedDoorDepthLimit) c.Doors.AfterVisibility(); return __exception; }
    }
    /// <summary>
    /// Decorations.Shadows may open a scope before shadow commands are injected. The finalizer
    /// hands it to ShadowRestore, which returns the exception to rethrow.
    /// </summary>
    [HarmonyPatch(typeof(CL_ShadowGenerator), nameof(CL_ShadowGenerator.InjectCommands))]
    private static class DecorationShadowsUpdate
    {
        [HarmonyPrefix] private static void Prefix(CL_ShadowGenerator __instance, out ShadowScope? __state) => __state = LoadSheddingController.Current?.Decorations.Shadows(__instance);
        /// <summary>
        /// With no controller at finalize time, the original exception or null passes through
        /// untouched.
        /// </summary>
        [HarmonyFinalizer] private static Exception? Finalizer(ShadowScope? __state, Exception? __exception) => LoadSheddingController.Current?.Decorations.ShadowRestore(__state, __exception) ?? __exception;
    }
    /// <summary>
    /// Brackets one PlayEffect overload. ImpactBegin returns an int token that ImpactEnd receives
    /// even if the effect call throws.
    /// </summary>
    [HarmonyPatch(typeof(FX_Manager), nameof(FX_Manager.PlayEffect), typeof(bool), typeof(FX_GroupName), typeof(Transform), typeof(Vector3), typeof(Quaternion), typeof(bool))]
    private static class ImpactEffect
    {
        /// <summary>
        /// With no controller the token is 0, and ImpactEnd is skipped too unless a controller has
        /// appeared since.
        /// </summary>
        [HarmonyPrefix] private static void Prefix(FX_GroupName effectGroup, out int __state) => __state = LoadSheddingController.Current?.Decorations.ImpactBegin(effectGroup) ?? 0;
        [HarmonyFinalizer] private static Exception? Finalizer(int __state, Exception? __exception) { LoadSheddingController.Current?.Decorations.ImpactEnd(__state); return __exception; }
    }
    /// <summary>
    /// Registers the decal before it starts playing. If starting throws, the finalizer undoes that
    /// registration through DecalReturn and still rethrows.
    /// </summary>
    [HarmonyPatch(typeof(FX_Decal), nameof(FX_Decal.SetPlayStart))]
    private static class DecalPlay
    {
        [HarmonyPrefix] private static void Prefix(FX_Decal __instance) => LoadSheddingController.Current?.Decorations.DecalPlay(__instance);
        [HarmonyFinalizer] private static Exception? Finalizer(FX_Decal __instance, Exception? __exception) { if (__exception is not null) LoadSheddingController.Current?.Decorations.DecalReturn(__instance); return __exception; }
    }
    /// <summary>
    /// Unregisters the decal before it goes back to the pool, matching the registration made in
    /// DecalPlay.
    /// </summary>
    [HarmonyPatch(typeof(FX_Decal), nameof(FX_Decal.ReturnToPool))]
    private static class DecalReturn { [HarmonyPrefix] private static void Prefix(FX_Decal __instance) => LoadSheddingController.Current?.Decorations.DecalReturn(__instance); }
    /// <summary>
    /// After the game rescans lights, the controller gets the collection so it can take over the
    /// lights it manages.
    /// </summary>
    [HarmonyPatch(typeof(LG_LightCollection), nameof(LG_LightCollection.ScanForLights))]
    private static class LightCollectionScan { [HarmonyPostfix] private static void Postfix(LG_LightCollection __instance) => LoadSheddingController.Current?.Decorations.ControlledLights(__instance); }

    /// <summary>
    /// This hook and the two that follow reach the controller's Extras, which may be null. In that
    /// case each does nothing.
    /// </summary>
    [HarmonyPatch(typeof(LG_ComputerTerminal), nameof(LG_ComputerTerminal.OnDestroy))]
    private static class LeakTerminal { [HarmonyPostfix] private static void Postfix(LG_ComputerTerminal __instance) => LoadSheddingController.Current?.Extras?.LeakTerminal(__instance); }
    [HarmonyPatch(typeof(CM_ScrollWindow), nameof(CM_ScrollWindow.ResetHeaders))]
    private static class LeakScrollHeaders { [HarmonyPostfix] private static void Postfix(CM_ScrollWindow __instance) => LoadSheddingController.Current?.Extras?.LeakScrollHeaders(__instance); }
    [HarmonyPatch(typeof(MeleeWeaponFirstPerson), nameof(MeleeWeaponFirstPerson.Setup))]
    private static class MeleePacket { [HarmonyPostfix] private static void Postfix(MeleeWeaponFirstPerson __instance) => LoadSheddingController.Current?.Extras?.MeleeSetup(__instance); }
    [HarmonyPatch(typeof(InstancedRenderFeatureRenderer), nameof(InstancedRenderFeatureRenderer.Draw))]
    private static class IrfDraw
    {
        /// <summary>
        /// Redirects the draw camera by ref only when WorldCameraOnly is on and the controller is
        /// active. The probe covers this prefix alone.
        /// </summary>
        [HarmonyPrefix] private static void Prefix(ref Camera camera) { var probe = Probe.Begin(); if (IrfCulling.WorldCameraOnly) { var c = LoadSheddingController.Current; if (c != null && c.Active) IrfCulling.RedirectDraw(ref camera); } Probe.End(ProbePoint.OwnIrfDraw, probe); }
    }
    [HarmonyPatch(typeof(InstancedRenderFeature), nameof(InstancedRenderFeature.LateUpdate))]
    private static class IrfLateUpdate
    {
        /// <summary>
        /// The game's LateUpdate is skipped only when all three hold: OffscreenSkip is on, the
        /// controller is active, and ShouldSkip says yes for this native pointer. For example, with
        /// OffscreenSkip off the original always runs.
        /// </summary>
        [HarmonyPrefix] private static bool Prefix(InstancedRenderFeature __instance) { var probe = Probe.Begin(); var runOriginal = !IrfCulling.OffscreenSkip || LoadSheddingController.Current is not { Active: true } || !IrfCulling.ShouldSkip(__instance.Pointer); Probe.End(ProbePoint.OwnIrfLateUpdate, probe); return runOriginal; }
    }
    [HarmonyPatch(typeof(InstancedRenderFeatureRenderer), nameof(InstancedRenderFeatureRenderer.Update))]
    private static class IrfPhysics
    {
        /// <summary>
        /// The probe starts here and ends in the postfix, which Harmony also runs when
        /// PhysicsUpdate skips the original, so skipped frames record only prefix time.
        /// PhysicsUpdate may also rescale deltaTime for frames that do run.
        /// </summary>
        [HarmonyPrefix] private static bool Prefix(InstancedRenderFeatureRenderer __instance, ref float deltaTime, out long __state) { __state = Probe.Begin(); return !IrfCulling.PhysicsHalfRate || LoadSheddingController.Current is not { Active: true } || IrfCulling.PhysicsUpdate(__instance.Pointer, ref deltaTime); }
        [HarmonyPostfix] private static void Postfix(long __state) => Probe.End(ProbePoint.IrfRendererUpdate, __state);
    }
    /// <summary>
    /// Filters every Debug.LogError call that takes an object, with or without a controller. A
    /// message that TentacleErrorFold.Hold takes is not logged.
    /// </summary>
    [HarmonyPatch(typeof(UnityEngine.Debug), nameof(UnityEngine.Debug.LogError), new[] { typeof(Il2CppSystem.Object) })]
    private static class TentacleError { [HarmonyPrefix] private static bool Prefix(Il2CppSystem.Object message) => !TentacleErrorFold.Hold(message); }

    /// <summary>
    /// Hands each decay to Extras once it has been initialised with its renderer and feature list.
    /// </summary>
    [HarmonyPatch(typeof(Decay), nameof(Decay.Initialize), typeof(SkinnedMeshRenderer), typeof(Il2CppSystem.Collections.Generic.List<InstancedRenderFeature>))]
    private static class DecayInit { [HarmonyPostfix] private static void Postfix(Decay __instance) => LoadSheddingController.Current?.Extras?.DecayInitialized(__instance); }
    /// <summary>
    /// RunSequence has two overloads, one with a Transform and one with no parameters. This hook
    /// and the next patch both, with the same prefix, only while active.
    /// </summary>
    [HarmonyPatch(typeof(DebrisSpawner), nameof(DebrisSpawner.RunSequence), typeof(Transform))]
    private static class DebrisRunAligned { [HarmonyPrefix] private static void Prefix(DebrisSpawner __instance) { var c = LoadSheddingController.Current; if (c is { Active: true }) c.Extras?.DebrisStarting(__instance); } }
    /// <summary>
    /// The empty type array selects the parameterless overload.
    /// </summary>
    [HarmonyPatch(typeof(DebrisSpawner), nameof(DebrisSpawner.RunSequence), new Type[] { })]
    private static class DebrisRun { [HarmonyPrefix] private static void Prefix(DebrisSpawner __instance) { var c = LoadSheddingController.Current; if (c is { Active: true }) c.Extras?.DebrisStarting(__instance); } }
    /// <summary>
    /// Low priority orders this postfix after higher-priority postfixes on the same expedition
    /// cleanup.
    /// </summary>
    [HarmonyPatch(typeof(GS_AfterLevel), nameof(GS_AfterLevel.CleanupAfterExpedition))]
    private static class LeakAfterLevel { [HarmonyPriority(Priority.Low)] [HarmonyPostfix] private static void Postfix() => LoadSheddingController.Current?.Extras?.LeakAfterLevel(); }
    /// <summary>
    /// Runs before the effect manager resets, while its effect lights still exist.
    /// </summary>
    [HarmonyPatch(typeof(FX_Manager), nameof(FX_Manager.ResetManager))]
    private static class LeakEffectLights { [HarmonyPrefix] private static void Prefix() => LoadSheddingController.Current?.Extras?.LeakEffectLights(); }
    /// <summary>
    /// Runs before the feature's own OnDestroy, so Extras sees it while its state is intact.
    /// </summary>
    [HarmonyPatch(typeof(InstancedRenderFeature), nameof(InstancedRenderFeature.OnDestroy))]
    private static class LeakInstancedRender { [HarmonyPrefix] private static void Prefix(InstancedRenderFeature __instance) => LoadSheddingController.Current?.Extras?.LeakInstancedRender(__instance); }
    /// <summary>
    /// The destroyed-enemy count is kept even when there is no controller.
    /// </summary>
    [HarmonyPatch(typeof(EnemyAgent), nameof(EnemyAgent.OnDestroy))]
    private static class LeakEnemy { [HarmonyPrefix] private static void Prefix(EnemyAgent __instance) { Probe.Count(ProbePoint.EnemyDestroyed); LoadSheddingController.Current?.Extras?.LeakEnemy(__instance); } }
    [HarmonyPatch(typeof(InfectionSpitter), nameof(InfectionSpitter.Awake))]
    private static class SpitterAwake { [HarmonyPostfix] private static void Postfix(InfectionSpitter __instance) { var c = LoadSheddingController.Current; if (c is { Active: true }) c.Extras?.SpitterAwake(__instance); } }
    [HarmonyPatch(typeof(GlueGunProjectile), nameof(GlueGunProjectile.SyncDestroy))]
    private static class GlueSound { [HarmonyPrefix] private static void Prefix(GlueGunProjectile __instance) => LoadSheddingController.Current?.Extras?.GlueDestroying(__instance); }
    /// <summary>
    /// Runs after every pooled Get with this signature. Extras decides from the pool and the
    /// returned object whether it counts as a dropped magazine.
    /// </summary>
    [HarmonyPatch(typeof(Pool), nameof(Pool.Get), typeof(Vector3), typeof(Quaternion), typeof(bool))]
    private static class MagazineDrop { [HarmonyPostfix] private static void Postfix(Pool __instance, GameObject __result) { var c = LoadSheddingController.Current; if (c is { Active: true }) c.Extras?.MagazineDropped(__instance, __result); } }
    [HarmonyPatch(typeof(FogRepeller_Sphere), nameof(FogRepeller_Sphere.ChangeState))]
    private static class RepellerState
    {
        /// <summary>
        /// Keeps the state before the change, so a repeated change to Destroyed is not a new spend.
        /// </summary>
        [HarmonyPrefix] private static void Prefix(FogRepeller_Sphere __instance, out eFogRepellerSphereState __state) => __state = __instance.m_currentState;
        /// <summary>
        /// state is the requested new state and __state is the one before the call, so only a move
        /// from a live state into Destroyed reports a spent repeller.
        /// </summary>
        [HarmonyPostfix] private static void Postfix(FogRepeller_Sphere __instance, eFogRepellerSphereState state, eFogRepellerSphereState __state)
        { if (state == eFogRepellerSphereState.Destroyed && __state != eFogRepellerSphereState.Destroyed) { var c = LoadSheddingController.Current; if (c is { Active: true }) c.Extras?.RepellerSpent(__instance); } }
    }
    /// <summary>
    /// Sends each voice pipeline restart through two guards in order. Frame-skip restarts are
    /// filtered first, then the general restart limiter decides.
    /// </summary>
    [HarmonyPatch(typeof(CapturePipelineManager), nameof(CapturePipelineManager.RestartTransmissionPipeline))]
    private static class VoiceRestart
    {
        [HarmonyPrefix] private static bool Prefix(string reason, out long __state)
        {
            // The log callback writes guard lines through the controller when one exists, and
            // drops them otherwise.
            if (VoiceRestartGuard.FrameSkipFilter && VoiceRestartGuard.IgnoreFrameSkip(reason, UnityEngine.Time.deltaTime, line => LoadSheddingController.Current?.LogGuard(line)))
            {
                Probe.Count(ProbePoint.VoiceFrameSkipIgnored);
                // A skipped restart passes 0 as the probe start. The postfix still runs and passes
                // it to Probe.End.
                __state = 0L;
                return false;
            }
            // Only reached when the frame-skip filter did not take the call. Allow returning false
            // holds back the restart.
            if (VoiceRestartGuard.Enabled && !VoiceRestartGuard.Allow(reason, line => LoadSheddingController.Current?.LogGuard(line)))
            {
                Probe.Count(ProbePoint.VoiceRestartHeldBack);
                __state = 0L;
                return false;
            }
            // Only restarts that really run are timed from here.
            __state = Probe.Begin();
            return true;
        }
        [HarmonyPostfix] private static void Postfix(long __state) => Probe.End(ProbePoint.VoiceRestart, __state);
    }
    /// <summary>
    /// Times every shadow draw injection. While active, it also renews the hold on every cullable
    /// in both lists that were drawn.
    /// </summary>
    [HarmonyPatch(typeof(ShadowUtility), nameof(ShadowUtility.InjectDrawCommands), typeof(CommandBuffer), typeof(Material), typeof(Il2CppSystem.Collections.Generic.List<C_Cullable>), typeof(Il2CppSystem.Collections.Generic.List<C_Cullable>), typeof(bool))]
    private static class ShadowProxy
    {
        [HarmonyPrefix] private static void Prefix(out long __state) => __state = Probe.Begin();
        [HarmonyPostfix]
        private static void Postfix(Il2CppSystem.Collections.Generic.List<C_Cullable> cullables,
            Il2CppSystem.Collections.Generic.List<C_Cullable>? additionalCullables, long __state)
        {
            if (ShadowProxyHold.Enabled)
            {
                var current = LoadSheddingController.Current;
                if (current is { Active: true })
                {
                    // Call happens once per injection before the renewals.
                    ShadowProxyHold.Call();
                    // The clock is read once so both lists are stamped with the same time.
                    var now = Clock.Time;
                    ShadowProxyHold.Renew(cullables, now);
                    // additionalCullables is nullable and is passed on as is.
                    ShadowProxyHold.Renew(additionalCullables, now);
                }
            }
            Probe.End(ProbePoint.ShadowInject, __state);
        }
    }

    /// <summary>
    /// ApplySetttings has an overload taking a UI_Apply and a parameterless one. Both get the same
    /// prefix so mirroring runs before either applies settings.
    /// </summary>
    [HarmonyPatch(typeof(UI_Apply), nameof(UI_Apply.ApplySetttings), typeof(UI_Apply))]
    private static class GuiMirrorOne { [HarmonyPrefix] private static void Prefix() => LoadSheddingController.Current?.Extras?.MirrorBefore(); }
    [HarmonyPatch(typeof(UI_Apply), nameof(UI_Apply.ApplySetttings), new Type[] { })]
    private static class GuiMirror { [HarmonyPrefix] private static void Prefix() => LoadSheddingController.Current?.Extras?.MirrorBefore(); }
    /// <summary>
    /// Removes every patch made under this instance's Harmony id.
    /// </summary>
    public void Dispose() => _harmony.UnpatchSelf();

    /// <summary>
    /// Checks the native offsets each enabled feature reads directly. The decay-coroutine,
    /// dead-state and shell-coroutine checks run whatever the settings. The first mismatch throws,
    /// and later checks are not reached.
    /// </summary>
    internal static void VerifyLayout(SheddingSettings settings)
    {
        // Offsets needed by offscreen skipping. They are checked only when that setting is on.
        if (settings.IrfOffscreenSkip)
        { VerifyField("Modules-ASM.dll", "IRF", "InstancedRenderFeature", "ForceStatic", 0x39); VerifyField("Modules-ASM.dll", "IRF", "InstancedRenderFeature", "m_dynamicTransforms", 72); VerifyField("Modules-ASM.dll", "IRF", "InstancedRenderFeature", "m_renderer", 80); VerifyField("Modules-ASM.dll", "IRF", "InstancedRenderFeature", "m_enemyRoot", 88); VerifyField("Modules-ASM.dll", "IRF", "InstancedRenderFeatureRenderer", "m_staticBounds", 148); VerifyField("Modules-ASM.dll", "IRF", "InstancedRenderFeatureRenderer", "m_updatedTransformsOnce", 193); VerifyField("Modules-ASM.dll", "IRF", "InstancedRenderFeatureRenderer", "m_gameObjectIsStatic", 300); }
        // Offsets needed by half-rate physics. Some fields overlap with the block above and are
        // checked again.
        if (settings.IrfPhysicsHalfRate)
        { VerifyField("Modules-ASM.dll", "IRF", "InstancedRenderFeature", "m_descriptor", 64); VerifyField("Modules-ASM.dll", "IRF", "InstancedRenderFeature", "m_dynamicTransforms", 72); VerifyField("Modules-ASM.dll", "IRF", "InstancedRenderFeature", "m_disablePhysics", 74); VerifyField("Modules-ASM.dll", "IRF", "InstancedRenderFeature", "m_enemyRoot", 88); VerifyField("Modules-ASM.dll", "IRF", "InstancedRenderFeatureDescriptor", "SpringBehaviour", 96); VerifyField("Modules-ASM.dll", "IRF", "InstancedRenderFeatureRenderer", "m_irf", 88); VerifyField("Modules-ASM.dll", "IRF", "InstancedRenderFeatureRenderer", "m_updatedTransformsOnce", 193); }
        // Offsets in the network packet needed when melee packets are reused.
        if (settings.MeleePacketReuse) { VerifyField("SNet_ASM.dll", "SNetwork", "SNet_Packet", "<Replicator>k__BackingField", 16); VerifyField("SNet_ASM.dll", "SNetwork", "SNet_Packet", "<Index>k__BackingField", 24); }
        // Portal, camera and culler offsets read by the closed-door depth limit.
        if (settings.ClosedDoorDepthLimit) { VerifyField("Modules-ASM.dll", "CullingSystem", "C_Portal", "<IsOpen>k__BackingField", 296); VerifyField("Modules-ASM.dll", "CullingSystem", "C_Camera", "m_cullAgent", 24); VerifyField("Modules-ASM.dll", "CullingSystem", "C_MovingCuller", "CurrentNode", 48); }
        // ES_Dead sits in the empty namespace. Its nested decay coroutine is then looked up by its
        // runtime name.
        var dead = Il2CppInterop.Runtime.IL2CPP.GetIl2CppClass("Modules-ASM.dll", "", "ES_Dead");
        var delayedDecay = Il2CppInterop.Runtime.IL2CPP.GetIl2CppNestedType(dead, "<DecayDelayed>d__20");
        // The coroutine's state, delay, duration and owner fields must sit at these offsets, since
        // corpse timing reads them from the instance.
        VerifyOffset(delayedDecay, "<>1__state", 0x10); VerifyOffset(delayedDecay, "delay", 0x20); VerifyOffset(delayedDecay, "duration", 0x30); VerifyOffset(delayedDecay, "<>4__this", 0x28);
        VerifyField("Modules-ASM.dll", "", "ES_DeadBase", "m_didHide", 72);
        var shell = Il2CppInterop.Runtime.IL2CPP.GetIl2CppClass("Modules-ASM.dll", "", "WeaponShellManager");
        // Only the shell coroutine's state field is checked.
        VerifyOffset(Il2CppInterop.Runtime.IL2CPP.GetIl2CppNestedType(shell, "<EjectShellInternal>d__11"), "<>1__state", 0x10);
    }
    /// <summary>
    /// Resolves the class by assembly, namespace and name, then checks the field with VerifyOffset.
    /// </summary>
    private static void VerifyField(string assembly, string ns, string type, string name, uint expected) => VerifyOffset(Il2CppInterop.Runtime.IL2CPP.GetIl2CppClass(assembly, ns, type), name, expected);
    /// <summary>
    /// A class that could not be found (type 0) is treated like a missing field, so a failed lookup
    /// and a wrong offset both raise the same exception naming the field.
    /// </summary>
    private static void VerifyOffset(nint type, string name, uint expected)
    {
        var field = type == 0 ? IntPtr.Zero : Il2CppInterop.Runtime.IL2CPP.GetIl2CppField(type, name);
        // The offset must match exactly. A field moved by any number of bytes fails.
        if (field == IntPtr.Zero || Il2CppInterop.Runtime.IL2CPP.il2cpp_field_get_offset(field) != expected)
            throw new InvalidOperationException("Load shedding native layout mismatch: " + name);
    }
}
