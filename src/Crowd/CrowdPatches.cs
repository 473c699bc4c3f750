/*
 * Adds Harmony prefix and postfix pairs that time game methods through Probe, plus a hook on
 * EnemyTransformSync.Update that can skip calls to thin out enemy transform syncs. Install admits
 * the attribute-targeted classes only when the probe is on, except the sync hook, which the
 * throttle setting also admits. With the probe on, Install then patches further per-frame methods,
 * found by name, through PatchRun. Each timing class carries Probe.Begin's value from prefix to
 * postfix through Harmony's __state. All patches share one Harmony id, so Uninstall removes them
 * together, and SyncHooked tells CrowdSwitches whether the throttle can be switched on.
 */
using System;
using System.Reflection;
using Enemies;
using ForgePerformance.LoadShedding;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;

namespace ForgePerformance.Crowd;

internal static class CrowdPatches
{
    /// <summary>
    /// Every patch in this class is made through this one instance, so its id is what UnpatchSelf
    /// uses to remove them all at once.
    /// </summary>
    private static readonly Harmony Patcher = new("EvtaNix.ForgePerformance.Crowd");

    /// <summary>
    /// Running count of EnemyTransformSync.Update calls that SyncThrottle skipped, raised with a
    /// plain ++ in the prefix; Uninstall does not reset it.
    /// </summary>
    internal static long SyncSkippedTotal;

    /// <summary>
    /// True only when the last Install patched SyncThrottle; CrowdSwitches.Set refuses to turn
    /// ClientHiddenSyncThrottle on while this is false.
    /// </summary>
    internal static bool SyncHooked { get; private set; }

    internal static void Uninstall()
    {
        // Removes every patch made under this Harmony id, both the attribute classes admitted by
        // Admit and the methods patched by PatchRun.
        Patcher.UnpatchSelf();
        // Reset so that a later request to enable the sync throttle is refused until Install hooks
        // it again.
        SyncHooked = false;
    }

    /// <summary>The timings install only with the probe on; the transform-sync hook also installs while its throttle switch is on.</summary>
    internal static void Install(SheddingSettings settings, Action<string> error)
    {
        var probe = settings.Probe;
        // All the Admit calls run before the probe check below, so a session with the probe off
        // but the throttle on installs SyncThrottle and nothing else.
        Admit(probe, typeof(SpawnedTime), error);
        Admit(probe, typeof(WakeTime), error);
        Admit(probe, typeof(ReachableTime), error);
        Admit(probe, typeof(NavTime), error);
        Admit(probe, typeof(LightTime), error);
        Admit(probe, typeof(ShadowTime), error);
        // The flag records whether patching happened, not just whether it was wanted: Admit
        // returns false both when it is not wanted and when EntryAdmission.PatchClass returns
        // false.
        SyncHooked = Admit(probe || settings.ClientHiddenSyncThrottle, typeof(SyncThrottle), error);
        Admit(probe, typeof(DamageTime), error);
        Admit(probe, typeof(ProjectileTime), error);
        Admit(probe, typeof(ProjectileSpawnTime), error);
        if (!probe) return;
        // Per-frame game paths, looked up by name and timed only with the probe on.
        PatchRun(typeof(GameStateTime), "GameStateManager", "Update", error);
        PatchRun(typeof(GameStateFixedTime), "GameStateManager", "FixedUpdate", error);
        // The '+' is the CLR syntax for a nested type that Type.GetType reads, so this resolves
        // UpdateBehaviourGroup nested inside Enemies.EnemyUpdateManager.
        PatchRun(typeof(BehaviourGroupTime), "Enemies.EnemyUpdateManager+UpdateBehaviourGroup", "UpdateMember", error);
        PatchRun(typeof(DetectionGroupTime), "Enemies.EnemyUpdateManager+UpdateDetectionGroup", "UpdateMember", error);
        PatchRun(typeof(LocomotionGroupTime), "Enemies.EnemyUpdateManager+UpdateLocomotionGroup", "UpdateMember", error);
        PatchRun(typeof(LocomotionFixedGroupTime), "Enemies.EnemyUpdateManager+FixedUpdateLocomotionGroup", "UpdateMember", error);
        PatchRun(typeof(NetworkGroupTime), "Enemies.EnemyUpdateManager+UpdateNetworkGroup", "UpdateMember", error);
        PatchRun(typeof(NodeGroupTime), "Enemies.EnemyUpdateManager+UpdateNodeGroup", "UpdateMember", error);
        PatchRun(typeof(PathMoveTime), "ES_PathMove", "Update", error);
        PatchRun(typeof(MaterialFeederTime), "EnemyMaterialFeeder, Assets-ASM", "Update", error);
        PatchRun(typeof(MovingCullerTime), "CullingSystem.C_MovingCuller", "Update", error);
        PatchRun(typeof(TentacleTime), "TentacleBase", "Update", error);
        PatchRun(typeof(TentacleLateTime), "TentacleBase", "LateUpdate", error);
        PatchRun(typeof(EnemyTentacleLateTime), "MovingEnemyTentacleBase", "LateUpdate", error);
        PatchRun(typeof(IkLateTime), "RootMotion.SolverManager, Plugins-ASM", "LateUpdate", error);
        PatchRun(typeof(CollisionTime), "PlayerEnemyCollision", "LateUpdate", error);
        PatchRun(typeof(CameraLateTime), "FPSCamera", "LateUpdate", error);
        PatchRun(typeof(CameraPreCullTime), "FPSCamera", "OnPreCull", error);
        PatchRun(typeof(LocalPlayerTime), "Player.LocalPlayerAgent", "Update", error);
        PatchRun(typeof(LocalPlayerLateTime), "Player.LocalPlayerAgent", "LateUpdate", error);
        PatchRun(typeof(CurvyLateTime), "GPUCurvyManager", "LateUpdate", error);
        PatchRun(typeof(ShadowAtlasLateTime), "CL_ShadowAtlas", "LateUpdate", error);
        PatchRun(typeof(FrameLimiterLateTime), "FrameRateLimiter", "LateUpdate", error);
        PatchRun(typeof(IndirectBatcherLateTime), "IndirectBatcherCamera", "LateUpdate", error);
        PatchRun(typeof(ControlRigLateTime), "ControlRigLinker", "LateUpdate", error);
        PatchRun(typeof(AudioLateTime), "AkInitializer, Wwise-ASM", "LateUpdate", error);
        PatchRun(typeof(MapDetailsLateTime), "MapDetails", "LateUpdate", error);
    }

    private static bool Admit(bool wanted, Type patch, Action<string> error)
    {
        // The && short-circuits, so when the class is not wanted PatchClass is never called and
        // nothing is patched.
        return wanted && EntryAdmission.PatchClass(Patcher, patch, error, false);
    }

    private static void PatchRun(Type patch, string typeName, string methodName, Action<string> error)
    {
        // A name without a comma gets the Modules-ASM assembly appended, e.g. "TentacleBase"
        // becomes "TentacleBase, Modules-ASM", while "AkInitializer, Wwise-ASM" is used as given;
        // Type.GetType returns null for a name it cannot resolve.
        var declaringType = Type.GetType(typeName.Contains(',') ? typeName : typeName + ", Modules-ASM");
        // DeclaredMethod looks only at methods declared on the type itself, not inherited ones;
        // target stays null when either the type or the method is not found.
        var target = declaringType is not null ? AccessTools.DeclaredMethod(declaringType, methodName) : null;
        // The Harmony call is passed to EntryAdmission.Patch as a lambda together with a readable
        // "Type.Method" label rather than run here; the strings "Prefix" and "Postfix" must match
        // the private method names in each timing class.
        EntryAdmission.Patch(target, typeName + "." + methodName, Patcher, () => Patcher.Patch(target,
            prefix: new HarmonyMethod(patch, "Prefix"),
            postfix: new HarmonyMethod(patch, "Postfix")), error, false);
    }

    /// <summary>
    /// Harmony hands the long that a prefix writes to __state to the postfix of the same patch
    /// class for the same call, so Begin's value reaches End once per GameStateManager.Update.
    /// </summary>
    private static class GameStateTime
    {
        private static void Prefix(out long __state) { __state = Probe.Begin(); }

        private static void Postfix(long __state) { Probe.End(ProbePoint.GameStateUpdate, __state); }
    }

    /// <summary>
    /// Same pair for FixedUpdate, recorded under its own probe point so the fixed-step cost is kept
    /// apart from Update.
    /// </summary>
    private static class GameStateFixedTime
    {
        private static void Prefix(out long __state) { __state = Probe.Begin(); }

        private static void Postfix(long __state) { Probe.End(ProbePoint.GameStateFixed, __state); }
    }

    private static class CurvyLateTime
    {
        private static void Prefix(out long __state) { __state = Probe.Begin(); }

        private static void Postfix(long __state) { Probe.End(ProbePoint.CurvyLate, __state); }
    }

    private static class AudioLateTime
    {
        private static void Prefix(out long __state) { __state = Probe.Begin(); }

        private static void Postfix(long __state) { Probe.End(ProbePoint.AudioLate, __state); }
    }

    /// <summary>
    /// Times each UpdateMember call of the behaviour group; the five group classes below do the
    /// same for the detection, locomotion, fixed locomotion, network and node groups.
    /// </summary>
    private static class BehaviourGroupTime
    {
        private static void Prefix(out long __state) { __state = Probe.Begin(); }

        private static void Postfix(long __state) { Probe.End(ProbePoint.EnemyBehaviourGroup, __state); }
    }

    private static class DetectionGroupTime
    {
        private static void Prefix(out long __state) { __state = Probe.Begin(); }

        private static void Postfix(long __state) { Probe.End(ProbePoint.EnemyDetectionGroup, __state); }
    }

    private static class LocomotionGroupTime
    {
        private static void Prefix(out long __state) { __state = Probe.Begin(); }

        private static void Postfix(long __state) { Probe.End(ProbePoint.EnemyLocomotionGroup, __state); }
    }

    private static class LocomotionFixedGroupTime
    {
        private static void Prefix(out long __state) { __state = Probe.Begin(); }

        private static void Postfix(long __state) { Probe.End(ProbePoint.EnemyLocomotionFixedGroup, __state); }
    }

    private static class NetworkGroupTime
    {
        private static void Prefix(out long __state) { __state = Probe.Begin(); }

        private static void Postfix(long __state) { Probe.End(ProbePoint.EnemyNetworkGroup, __state); }
    }

    private static class NodeGroupTime
    {
        private static void Prefix(out long __state) { __state = Probe.Begin(); }

        private static void Postfix(long __state) { Probe.End(ProbePoint.EnemyNodeGroup, __state); }
    }

    private static class PathMoveTime
    {
        private static void Prefix(out long __state) { __state = Probe.Begin(); }

        private static void Postfix(long __state) { Probe.End(ProbePoint.PathMoveUpdate, __state); }
    }

    private static class MaterialFeederTime
    {
        private static void Prefix(out long __state) { __state = Probe.Begin(); }

        private static void Postfix(long __state) { Probe.End(ProbePoint.MaterialFeeder, __state); }
    }

    private static class MovingCullerTime
    {
        private static void Prefix(out long __state) { __state = Probe.Begin(); }

        private static void Postfix(long __state) { Probe.End(ProbePoint.MovingCuller, __state); }
    }

    private static class TentacleTime
    {
        private static void Prefix(out long __state) { __state = Probe.Begin(); }

        private static void Postfix(long __state) { Probe.End(ProbePoint.TentacleUpdate, __state); }
    }

    private static class TentacleLateTime
    {
        private static void Prefix(out long __state) { __state = Probe.Begin(); }

        private static void Postfix(long __state) { Probe.End(ProbePoint.TentacleLate, __state); }
    }

    private static class EnemyTentacleLateTime
    {
        private static void Prefix(out long __state) { __state = Probe.Begin(); }

        private static void Postfix(long __state) { Probe.End(ProbePoint.EnemyTentacleLate, __state); }
    }

    private static class IkLateTime
    {
        private static void Prefix(out long __state) { __state = Probe.Begin(); }

        private static void Postfix(long __state) { Probe.End(ProbePoint.IkLate, __state); }
    }

    private static class CollisionTime
    {
        private static void Prefix(out long __state) { __state = Probe.Begin(); }

        private static void Postfix(long __state) { Probe.End(ProbePoint.PlayerEnemyCollision, __state); }
    }

    private static class CameraLateTime
    {
        private static void Prefix(out long __state) { __state = Probe.Begin(); }

        private static void Postfix(long __state) { Probe.End(ProbePoint.CameraLate, __state); }
    }

    /// <summary>
    /// OnPreCull on FPSCamera is timed under a separate point from its LateUpdate.
    /// </summary>
    private static class CameraPreCullTime
    {
        private static void Prefix(out long __state) { __state = Probe.Begin(); }

        private static void Postfix(long __state) { Probe.End(ProbePoint.CameraPreCull, __state); }
    }

    private static class LocalPlayerTime
    {
        private static void Prefix(out long __state) { __state = Probe.Begin(); }

        private static void Postfix(long __state) { Probe.End(ProbePoint.LocalPlayerUpdate, __state); }
    }

    private static class LocalPlayerLateTime
    {
        private static void Prefix(out long __state) { __state = Probe.Begin(); }

        private static void Postfix(long __state) { Probe.End(ProbePoint.LocalPlayerLate, __state); }
    }

    private static class ShadowAtlasLateTime
    {
        private static void Prefix(out long __state) { __state = Probe.Begin(); }

        private static void Postfix(long __state) { Probe.End(ProbePoint.ShadowAtlasLate, __state); }
    }

    private static class FrameLimiterLateTime
    {
        private static void Prefix(out long __state) { __state = Probe.Begin(); }

        private static void Postfix(long __state) { Probe.End(ProbePoint.FrameLimiterLate, __state); }
    }

    private static class IndirectBatcherLateTime
    {
        private static void Prefix(out long __state) { __state = Probe.Begin(); }

        private static void Postfix(long __state) { Probe.End(ProbePoint.IndirectBatcherLate, __state); }
    }

    private static class ControlRigLateTime
    {
        private static void Prefix(out long __state) { __state = Probe.Begin(); }

        private static void Postfix(long __state) { Probe.End(ProbePoint.ControlRigLate, __state); }
    }

    private static class MapDetailsLateTime
    {
        private static void Prefix(out long __state) { __state = Probe.Begin(); }

        private static void Postfix(long __state) { Probe.End(ProbePoint.MapDetailsLate, __state); }
    }

    /// <summary>
    /// From here on the classes name their target in a HarmonyPatch attribute and are installed
    /// through Admit rather than PatchRun.
    /// </summary>
    [HarmonyPatch(typeof(EnemyAllocator), nameof(EnemyAllocator.OnEnemySpawned))]
    private static class SpawnedTime
    {
        private static void Prefix(out long __state) { __state = Probe.Begin(); }

        private static void Postfix(long __state) { Probe.End(ProbePoint.EnemySpawned, __state); }
    }

    [HarmonyPatch(typeof(ES_HibernateWakeUp), nameof(ES_HibernateWakeUp.DoHibernateWakeupPropagation))]
    private static class WakeTime
    {
        private static void Prefix(out long __state) { __state = Probe.Begin(); }

        private static void Postfix(long __state) { Probe.End(ProbePoint.WakePropagation, __state); }
    }

    [HarmonyPatch(typeof(AIGraph.AIG_CourseGraph), nameof(AIGraph.AIG_CourseGraph.GetReachableEnemiesInNodes))]
    private static class ReachableTime
    {
        private static void Prefix(out long __state) { __state = Probe.Begin(); }

        /// <summary>
        /// Harmony binds __result to the value the original method returned, here the list of
        /// reachable enemies.
        /// </summary>
        private static void Postfix(long __state,
            Il2CppSystem.Collections.Generic.List<EnemyAgent> __result)
        {
            Probe.End(ProbePoint.ReachableQuery, __state);
            // The enemy count is added only when the prefix's state is non-zero, so a call whose
            // Begin returned zero adds nothing; a null list is skipped as well.
            if (__state != 0 && __result is not null) Probe.ReachableEnemies += __result.Count;
        }
    }

    [HarmonyPatch(typeof(CullingSystem.C_Light), nameof(CullingSystem.C_Light.UpdateVisible))]
    private static class LightTime
    {
        private static void Prefix(out long __state) { __state = Probe.Begin(); }

        private static void Postfix(long __state) { Probe.End(ProbePoint.LightVisible, __state); }
    }

    [HarmonyPatch(typeof(CL_ShadowGenerator), nameof(CL_ShadowGenerator.ProcessUpdates))]
    private static class ShadowTime
    {
        private static void Prefix(out long __state) { __state = Probe.Begin(); }

        private static void Postfix(long __state) { Probe.End(ProbePoint.ShadowRedraw, __state); }
    }

    [HarmonyPatch(typeof(Dam_SyncedDamageBase), nameof(Dam_SyncedDamageBase.Update))]
    private static class DamageTime
    {
        private static void Prefix(out long __state) { __state = Probe.Begin(); }

        private static void Postfix(long __state) { Probe.End(ProbePoint.DamageBaseUpdate, __state); }
    }

    [HarmonyPatch(typeof(ProjectileTargeting), nameof(ProjectileTargeting.Update))]
    private static class ProjectileTime
    {
        private static void Prefix(out long __state) { __state = Probe.Begin(); }

        private static void Postfix(long __state) { Probe.End(ProbePoint.ProjectileUpdate, __state); }
    }

    [HarmonyPatch(typeof(ProjectileManager), nameof(ProjectileManager.SpawnProjectileType))]
    private static class ProjectileSpawnTime
    {
        private static void Prefix(out long __state) { __state = Probe.Begin(); }

        private static void Postfix(long __state) { Probe.End(ProbePoint.ProjectileSpawn, __state); }
    }

    /// <summary>EnemyTransformSync.Update: while the throttle is on, a throttled sync runs only every HiddenSyncInterval frames, staggered by its address; a skipped call is counted instead of timed.</summary>
    [HarmonyPatch(typeof(EnemyTransformSync), nameof(EnemyTransformSync.Update))]
    private static class SyncThrottle
    {
        /// <summary>
        /// Returning false makes Harmony skip the original Update, but the postfix still runs and
        /// receives the zero state set below.
        /// </summary>
        private static bool Prefix(EnemyTransformSync __instance, out long __state)
        {
            // The native object pointer serves both as the key into ThrottledSyncs and as the seed
            // for the stagger, so a sync keeps the same phase for as long as it keeps its address.
            var address = __instance.Pointer;
            // The switch is read first, so the set lookup happens only while the throttle is on. A
            // listed sync runs only when Frame plus its phase (bits 4 to 19 of the address) is a
            // multiple of HiddenSyncInterval. For example, with interval 4 and address 0x1230 the
            // phase is 0x123 = 291: frame 1 gives 292 and runs, frames 2 to 4 are skipped, and
            // frame 5 runs again. Syncs with other phases run on other frames. An interval of 1
            // never skips.
            if (CrowdSwitches.ClientHiddenSyncThrottle && CrowdLoad.ThrottledSyncs.Contains(address) &&
                (CrowdLoad.Frame + (int)((address.ToInt64() >> 4) & 0xFFFF)) % CrowdSwitches.HiddenSyncInterval != 0)
            {
                CrowdPatches.SyncSkippedTotal++;
                Probe.Count(ProbePoint.TransformSyncSkipped);
                // Zero is the value this call's postfix then passes on to Probe.End.
                __state = 0;
                return false;
            }

            __state = Probe.Begin();
            return true;
        }

        private static void Postfix(long __state) { Probe.End(ProbePoint.TransformSync, __state); }
    }

    /// <summary>Times navmesh agent switches, split by the first argument.</summary>
    [HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.SetNavMeshAgent))]
    private static class NavTime
    {
        private static void Prefix(out long __state) { __state = Probe.Begin(); }

        /// <summary>
        /// __0 binds the first argument of SetNavMeshAgent by position; true is recorded as a
        /// transient fetch and false as a persistent one.
        /// </summary>
        private static void Postfix(bool __0, long __state) { Probe.End(__0 ? ProbePoint.NavSwitchTransientFetch : ProbePoint.NavSwitchPersistentFetch, __state); }
    }
}
