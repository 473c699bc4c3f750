/*
 * Applies per-level rendering and effect reductions and undoes them when the level ends: fewer
 * corpse and garden shadows, hidden shadow-only bodies at death, a ragdoll cap, a per-frame limit
 * on ejected shells, and thinned or switched-off ambient particles. Install subscribes to
 * game-state changes, and entering the built-level state range calls BeginLevel. BeginLevel resets
 * the counters and queues discovery jobs on Work, which Tick runs in time slices each frame. Hook
 * entry points check Active and the refused cuts before changing anything, and they record
 * original values in maps keyed by native pointer. EndLevel writes those values back, logs a
 * summary and clears the maps, and a failing setup is routed through SetupCut so only that cut is
 * refused.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using AirParticleSystem;
using BepInEx.Logging;
using CullingSystem;
using Enemies;
using ForgePerformance.Crowd;
using Agents;
using GTFO.API;
using Il2CppInterop.Runtime.Attributes;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using IRF;
using LevelGeneration;
using Player;
using SNetwork;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace ForgePerformance.LoadShedding;

/// <summary>
/// Holds every piece of per-level state for the reductions, and the static Current instance is how
/// the hook entry points reach it.
/// </summary>
internal sealed class LoadSheddingController
{
    /// <summary>
    /// Set in Install before the hooks are installed, and reset to null when Install fails or
    /// Dispose runs.
    /// </summary>
    internal static LoadSheddingController? Current;

    private readonly ManualLogSource _log;
    internal readonly SheddingSettings Settings;
    private readonly SheddingHooks _hooks = new();
    /// <summary>
    /// Keyed by the renderer's native pointer and holds the shadow mode it had before being forced
    /// Off; garden and corpse entries share this map and are told apart by the Garden and Corpse
    /// flags.
    /// </summary>
    private readonly Dictionary<nint, ShadowState> _shadows = [];
    /// <summary>
    /// Maps a dead-state pointer to its wrapper so that Ragdoll can disable whichever ragdoll the
    /// order picks for eviction.
    /// </summary>
    private readonly Dictionary<nint, ES_Dead> _ragdolls = [];
    /// <summary>
    /// Each pointer added here for the first time in a level counts once toward _ragdollSeen.
    /// </summary>
    private readonly HashSet<nint> _requestedRagdolls = [];
    /// <summary>
    /// Keyed by iterator pointer; CorpseTiming adds an entry, CorpseComplete removes it, and
    /// EndLevel clears the rest.
    /// </summary>
    private readonly Dictionary<nint, ES_Dead._DecayDelayed_d__20> _corpseIterators = [];
    /// <summary>
    /// Holds shell iterators that AllowShell let through; ShellComplete removes them and EndLevel
    /// clears the rest.
    /// </summary>
    private readonly Dictionary<nint, WeaponShellManager._EjectShellInternal_d__11> _shellIterators = new(16);
    private readonly Dictionary<nint, AmbientState> _ambient = [];
    private readonly Dictionary<nint, AirState> _air = [];
    /// <summary>
    /// Pointers of garden geomorphs found in this level; used only for the rooms count in the
    /// summary.
    /// </summary>
    private readonly HashSet<nint> _gardens = [];
    /// <summary>
    /// Both maps hold the same GardenFeature instance, one keyed by feature pointer and one by
    /// renderer pointer, so DrawGardenShadow can look it up from the renderer alone.
    /// </summary>
    private readonly Dictionary<nint, GardenFeature> _gardenFeatures = [];
    private readonly Dictionary<nint, GardenFeature> _gardenRenderers = [];
    internal readonly DecorationShedding Decorations;
    internal readonly LevelWork Work;
    internal readonly VisorLiquidSuppression Visor;
    internal readonly ExtraCuts Extras;
    internal readonly ClosedDoorDepth Doors;
    internal readonly CrowdLoad? CrowdWork;
    private bool _installed;
    /// <summary>
    /// True only while EndLevel runs, so Ragdoll callbacks raised by the restore are ignored.
    /// </summary>
    private bool _restoring;
    /// <summary>
    /// While the oldest ragdoll is being disabled, the disable callback updates the order but keeps
    /// that entry in _ragdolls and _requestedRagdolls.
    /// </summary>
    private bool _evicting;
    private readonly RagdollOrder _order;
    internal readonly AmbientDustSuppression Dust = new();
    internal readonly LocalCorpseVisuals Corpses;
    /// <summary>
    /// Frame of the last shell decision; -1 makes the first call of a level reset the budget.
    /// </summary>
    private int _shellFrame = -1;
    private int _shellBudget;
    private long _gardenSeen;
    private long _gardenChanged;
    private long _corpseShadowSeen;
    private long _corpseShadowChanged;
    private long _corpseShadowRestored;
    private long _stealthHidden;
    private long _stealthRestored;
    /// <summary>
    /// Renderers that HideStealthBody switched off, keyed by pointer, so they can be switched back
    /// on by enemy or for the whole level.
    /// </summary>
    private readonly Dictionary<nint, Renderer> _stealthBodies = [];
    /// <summary>
    /// Enemies whose renderers were changed; when SetupRendererLookup is on, EnemySetup scans only
    /// these.
    /// </summary>
    private readonly HashSet<nint> _touchedEnemies = [];
    private long _ragdollSeen;
    private long _ragdollEvicted;
    private long _ambientChanged;
    private long _ragdollRefreshSeen;
    private long _ragdollRefreshed;
    private long _ragdollRefreshFailures;
    private long _shellSeen;
    private long _shellSuppressed;
    private long _gardenRestored;
    private long _ambientRestored;
    private int _restoreFailed;
    private long _gardenInstances;
    private long _gardenShadowCalls;
    private long _gardenScopesReleased;
    private long _ambientUpdateCalls;
    private long _ambientSkippedUpdates;
    /// <summary>
    /// Frame on which Tick last skipped its work; starting at -2 means frame - 1 never matches it
    /// on the first check.
    /// </summary>
    private int _deferredFrame = -2;
    internal bool Active { get; private set; }
    internal int LevelSequence { get; private set; }
    private readonly SheddingHookPlan _plan;
    private bool _lightningLoaded;
    /// <summary>
    /// Cuts refused for the rest of the session; the second field holds cuts refused only for the
    /// current level and is cleared by BeginLevel.
    /// </summary>
    private SheddingCut _refusedCuts;
    private SheddingCut _levelFailedCuts;
    private int _levelSetupFailures;

    /// <summary>
    /// Builds every sub-component from the plan's settings, and CrowdWork exists only when
    /// CrowdHooks is set; nothing is hooked until Install runs.
    /// </summary>
    internal LoadSheddingController(ManualLogSource log, SheddingHookPlan plan)
    {
        _plan = plan;
        var settings = plan.Settings;
        _log = log;
        Settings = settings;
        Work = new(error => log.LogError(error));
        _order = new(settings.RagdollLimit);
        Corpses = new(settings.CorpseLifetime);
        Decorations = new(this);
        Visor = new(RefuseVisor);
        Extras = new(this, settings);
        Doors = new(settings.ClosedDoorDepth);
        if (settings.CrowdHooks)
            CrowdWork = new(settings, error => log.LogError(error));
    }
    /// <summary>
    /// Checks the native module and the layout before any state is published, then installs the
    /// hooks, installs the extra cuts and subscribes to state changes. If a level is already built,
    /// the level starts at once. A failure at any step undoes the subscription, the extras, the
    /// hooks and Current before rethrowing.
    /// </summary>
    internal void Install()
    {
        if (_installed) throw new InvalidOperationException("Load shedding is already installed.");
        // A zero handle means the module check failed, and reason says why; the controller then
        // refuses to install.
        if (NativeModuleFingerprint.Verified("GameAssembly.dll", "C6A5C3CD8CA5FE2A8C1A71A3D107663E8CBF01404820DBBDA2EA10C4BFD7BF55", out var reason)
            == IntPtr.Zero)
            throw new InvalidOperationException("Load shedding refuses an unverified game assembly: " + reason);
        // Runs before Current is set, so a layout failure leaves nothing published.
        SheddingHooks.VerifyLayout(Settings);
        Current = this;
        try
        {
            _hooks.Install(_plan, line => _log.LogError(line));
            Extras.Install();
            EventAPI.OnGameStateChanged += OnStateChanged;
            _installed = true;
            // Covers an install made mid-level, when no state-change event will arrive to start
            // the level.
            if (LevelBuilt(GameStateManager.CurrentStateName)) BeginLevel();
        }
        catch
        {
            EventAPI.OnGameStateChanged -= OnStateChanged;
            Extras.Dispose();
            _hooks.Dispose();
            Current = null;
            throw;
        }
    }
    /// <summary>
    /// Ends the level when the game leaves the built-level range and begins one when it enters it;
    /// errors from EndLevel are logged here and not rethrown.
    /// </summary>
    private void OnStateChanged(eGameStateName oldState, eGameStateName newState)
    {
        if (Settings.SummaryLog)
            _log.LogInfo("type=performance_state" +
                "\tfrom=" + oldState +
                "\tto=" + newState +
                "\tlevel=" + RundownManager.ActiveExpeditionUniqueKey +
                "\tutc=" + DateTime.UtcNow.ToString("O") +
                "\tqpc=" + Stopwatch.GetTimestamp());
        // Runs at most once per controller, on the first Generating state; the property is read
        // only for what the read triggers, and a failure is logged.
        if (Settings.LightningPreload && !_lightningLoaded && newState == eGameStateName.Generating)
        {
            _lightningLoaded = true;
            try { _ = AnimationCurves.LightningStrikes; }
            catch (Exception exception) { LogExtraFailure("lightning-preload", exception.GetType().Name + ": " + exception.Message); }
        }
        // EndLevel sets Active to false before it can throw, so the begin check below still sees
        // the right state.
        if (Active && !LevelBuilt(newState))
        try { EndLevel(); }
        catch (Exception exception) { LogExtraFailure("end-level", exception.GetType().Name + ": " + exception.Message); }
        if (!Active && LevelBuilt(newState)) BeginLevel();
    }
    /// <summary>
    /// Inclusive range that relies on the enum's declared order; ReadyToStopElevatorRide through
    /// InLevel counts as built.
    /// </summary>
    private static bool LevelBuilt(eGameStateName state) => state is >= eGameStateName.ReadyToStopElevatorRide and <= eGameStateName.InLevel;
    /// <summary>
    /// Scans decorations at once and queues the spitter and door setup on Work, so both run later
    /// in Tick slices.
    /// </summary>
    private void SetupBuiltLevel()
    {
        Decorations.ScanLevel();
        Work.Add("spitters", Extras.BuildDone);
        if (Settings.ClosedDoorDepthLimit)
            Work.Add("doors", () =>
            {
                // The job can run after the level has ended, so it checks Active again.
                if (!Active) return;
                // When the door build fails, its partial changes are undone at once; if that undo
                // also fails, both errors are combined into one log line.
                try { Doors.BuildDone(); }
                catch (Exception exception)
                {
                    try { Doors.EndLevel(); }
                    catch (Exception restoreException) { exception = new AggregateException(exception, restoreException); }
                    LogExtraFailure("closed-door-depth", exception.GetType().Name + ": " + exception.Message);
                }
            });
    }
    /// <summary>
    /// Overload for callers without renderers already fetched, such as the level-start enemy scan.
    /// </summary>
    internal void EnemyVisuals(EnemyAgent enemy, bool entering = false) =>
        EnemyVisuals(enemy, null, entering);
    /// <summary>
    /// Hides the stealth body first and passes the same renderer array to the corpse-shadow step,
    /// so the child lookup runs at most once. Because the hiding turns shadow-only renderers Off
    /// first, Shadow then records them with Original Off and never restores them as casting.
    /// </summary>
    internal void EnemyDied(EnemyAgent enemy)
    {
        Il2CppArrayBase<Renderer>? renderers = null;
        HideStealthBody(enemy, ref renderers);
        EnemyVisuals(enemy, renderers, true);
    }
    /// <summary>
    /// When entering is false (the level-start scan), only enemies whose locomotion is already in
    /// the Dead state are handled; a death passes entering true and skips that check.
    /// </summary>
    private void EnemyVisuals(EnemyAgent enemy, Il2CppArrayBase<Renderer>? renderers, bool entering)
    {
        if (!Active || enemy == null || !Settings.CorpseShadows || IsRefused(SheddingCut.CorpseShadows)) return;
        if (!entering && enemy.Locomotion?.CurrentStateEnum != ES_StateEnum.Dead) return;
        foreach (var renderer in renderers ?? enemy.GetComponentsInChildren<Renderer>(true))
            Shadow(renderer, garden: false, corpse: true);
        // Recorded so EnemySetup can restore this enemy's renderers when it is set up again.
        _touchedEnemies.Add(enemy.Pointer);
        RefreshShadow(enemy);
    }
    /// <summary>
    /// Marks the culling bucket's command buffer dirty and requests a shadow refresh so changed
    /// renderer settings are picked up; returns quietly when there is no culler or bucket.
    /// </summary>
    internal static void RefreshShadow(EnemyAgent enemy)
    {
        var movingCuller = enemy.MovingCuller;
        if (movingCuller == null) return;
        var bucket = movingCuller.Culler;
        if (bucket == null) return;
        bucket.SetDirtyCMDBuffer();
        bucket.NeedsShadowRefresh = true;
    }
    /// <summary>
    /// Turns off each enabled renderer that is shadow-only and keeps it by pointer for restore; the
    /// array is filled through ref so the caller can reuse it.
    /// </summary>
    private void HideStealthBody(EnemyAgent enemy, ref Il2CppArrayBase<Renderer>? renderers)
    {
        if (!Active || enemy == null) return;
        var changed = false;
        foreach (var renderer in renderers ?? (renderers = enemy.GetComponentsInChildren<Renderer>(true)))
            if (renderer != null && renderer.enabled && renderer.shadowCastingMode == ShadowCastingMode.ShadowsOnly)
            {
                renderer.enabled = false;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                _stealthBodies[renderer.Pointer] = renderer;
                _stealthHidden++;
                changed = true;
            }
        if (changed)
        {
            _touchedEnemies.Add(enemy.Pointer);
            RefreshShadow(enemy);
        }
    }
    /// <summary>
    /// When SetupRendererLookup is off, every setup scans the enemy twice with separate arrays,
    /// whether or not it was changed. When on, only enemies found in _touchedEnemies are scanned,
    /// once, and removing them from the set means a repeat setup does no work.
    /// </summary>
    internal void EnemySetup(EnemyAgent enemy)
    {
        if (!CrowdSwitches.SetupRendererLookup)
        {
            Il2CppArrayBase<Renderer>? stealthRenderers = null;
            Il2CppArrayBase<Renderer>? shadowRenderers = null;
            RestoreStealthBodies(enemy, ref stealthRenderers);
            RestoreCorpseShadows(enemy, ref shadowRenderers);
            return;
        }
        if (!_touchedEnemies.Remove(enemy.Pointer)) return;
        Il2CppArrayBase<Renderer>? renderers = null;
        RestoreStealthBodies(enemy, ref renderers);
        RestoreCorpseShadows(enemy, ref renderers);
    }
    /// <summary>
    /// Handles corpse-flagged entries only, so garden entries stay. Each match is removed before it
    /// is restored, so it is dropped even when the restore writes nothing.
    /// </summary>
    private void RestoreCorpseShadows(EnemyAgent enemy, ref Il2CppArrayBase<Renderer>? renderers)
    {
        if (!Settings.CorpseShadows || _shadows.Count == 0) return;
        var changed = false;
        foreach (var renderer in renderers ?? (renderers = enemy.GetComponentsInChildren<Renderer>(true)))
            if (renderer != null && _shadows.TryGetValue(renderer.Pointer, out var state) && state.Corpse)
            {
                _shadows.Remove(renderer.Pointer);
                if (RestoreShadow(state)) { _corpseShadowRestored++; changed = true; }
            }
        if (changed) RefreshShadow(enemy);
    }
    /// <summary>
    /// Undoes HideStealthBody, putting the shadow-only mode back before enabling the renderer.
    /// </summary>
    private void RestoreStealthBody(Renderer renderer)
    {
        renderer.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
        renderer.enabled = true;
        _stealthRestored++;
    }
    /// <summary>
    /// Restores every hidden body for the level at once; it also clears _touchedEnemies because
    /// nothing is left to restore per enemy.
    /// </summary>
    internal void RestoreStealthBodies()
    {
        foreach (var renderer in _stealthBodies.Values)
            if (renderer != null) RestoreStealthBody(renderer);
        _stealthBodies.Clear();
        _touchedEnemies.Clear();
    }
    /// <summary>
    /// Returns early when nothing is hidden, so no renderer lookup is done.
    /// </summary>
    private void RestoreStealthBodies(EnemyAgent enemy, ref Il2CppArrayBase<Renderer>? renderers)
    {
        if (_stealthBodies.Count == 0) return;
        var changed = false;
        foreach (var renderer in renderers ?? (renderers = enemy.GetComponentsInChildren<Renderer>(true)))
            if (renderer != null && _stealthBodies.Remove(renderer.Pointer)) { RestoreStealthBody(renderer); changed = true; }
        if (changed) RefreshShadow(enemy);
    }

    /// <summary>
    /// Forces a renderer's shadow casting Off and records what it was. The first sighting stores
    /// the current mode and counts seen, and counts changed unless the mode was already Off. For
    /// example, a corpse renderer seen with mode On counts seen and changed and becomes Off; if the
    /// game later sets it On again, a second call stores On as Original, counts nothing and forces
    /// Off again.
    /// </summary>
    private void Shadow(Renderer renderer, bool garden, bool corpse = false)
    {
        if (renderer == null) return;
        if (renderer.shadowCastingMode == ShadowCastingMode.ShadowsOnly)
        {
            // Death handoff: the alive model switched to shadow-only in the same frame as its own
            // CastShadow(false), so the if-absent insert below would permanently capture the shadow-only
            // mode and EnemySetup's restore would write it back. A body that casts must not read as corpse.
            _shadows.Remove(renderer.Pointer);
            return;
        }
        // On a repeat call a non-Off mode replaces Original, because the game changed it; only
        // corpse calls can change the Corpse flag, and marking an entry as a corpse counts it as a
        // corpse sighting.
        if (_shadows.TryGetValue(renderer.Pointer, out var existing))
        {
            if (renderer.shadowCastingMode != ShadowCastingMode.Off)
                existing = existing with { Original = renderer.shadowCastingMode };
            if (existing.Corpse != corpse && !garden)
            {
                existing = existing with { Corpse = corpse };
                if (corpse)
                {
                    _corpseShadowSeen++;
                    if (existing.Original != ShadowCastingMode.Off) _corpseShadowChanged++;
                }
            }
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            _shadows[renderer.Pointer] = existing;
            return;
        }
        var original = renderer.shadowCastingMode;
        _shadows.Add(renderer.Pointer, new(renderer, original, renderer.enabled, garden, corpse, Disabled: false));
        if (garden) _gardenSeen++; else _corpseShadowSeen++;
        if (original == ShadowCastingMode.Off) return;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        if (garden) _gardenChanged++; else _corpseShadowChanged++;
    }
    /// <summary>
    /// Writes the original mode back only while the renderer is still Off, so a mode the game set
    /// in the meantime is kept; returns true when it wrote anything.
    /// </summary>
    private static bool RestoreShadow(ShadowState state)
    {
        if (state.Renderer == null) return false;
        var changed = false;
        if (state.Original != ShadowCastingMode.Off && state.Renderer.shadowCastingMode == ShadowCastingMode.Off)
        {
            state.Renderer.shadowCastingMode = state.Original;
            changed = true;
        }
        if (state.Disabled && !state.Renderer.enabled)
        {
            state.Renderer.enabled = state.Enabled;
            changed = true;
        }
        return changed;
    }
    /// <summary>
    /// Finds geomorphs assigned to the Garden subcomplex and queues one job per room through
    /// SetupCut, so an error in any room refuses the Garden cut. Only enabled static mesh renderers
    /// have their shadows forced Off; instanced features are registered for draw skipping.
    /// </summary>
    private void ApplyGarden()
    {
        foreach (var garden in Object.FindObjectsOfType<LG_Geomorph>())
            if (garden.m_assignedSubComplexFromZone == Expedition.SubComplex.Garden)
            {
                _gardens.Add(garden.Pointer);
                Work.Add("garden", () => SetupCut(SheddingCut.Garden, () =>
                {
                    foreach (var renderer in garden.GetComponentsInChildren<MeshRenderer>(true))
                        if (renderer.enabled && renderer.gameObject.isStatic) Shadow(renderer, garden: true);
                    foreach (var feature in garden.GetComponentsInChildren<InstancedRenderFeature>(true))
                        GardenFeatureEnabled(feature);
                }));
            }
    }
    /// <summary>
    /// Duplicate features are ignored by pointer. A feature is tracked only when it sits under a
    /// Garden geomorph and has a renderer, and its instance count adds to the summary.
    /// </summary>
    internal void GardenFeatureEnabled(InstancedRenderFeature feature)
    {
        if (!Active || IsRefused(SheddingCut.Garden) || feature == null || _gardenFeatures.ContainsKey(feature.Pointer)) return;
        var geo = feature.GetComponentInParent<LG_Geomorph>();
        if (geo == null || geo.m_assignedSubComplexFromZone != Expedition.SubComplex.Garden || feature.Renderer == null) return;
        var state = new GardenFeature(feature, feature.Renderer);
        _gardenFeatures.Add(feature.Pointer, state);
        _gardenRenderers.Add(state.Renderer.Pointer, state);
        _gardenSeen++;
        _gardenInstances += feature.Instances?.Count ?? 0;
    }
    /// <summary>
    /// Does not check Active, so a feature disabled at any time leaves both maps; if its shadow
    /// draw had been skipped, this counts as a released scope.
    /// </summary>
    internal void GardenFeatureDisabled(InstancedRenderFeature feature)
    {
        if (!_gardenFeatures.TryGetValue(feature.Pointer, out var state)) return;
        _gardenFeatures.Remove(feature.Pointer);
        _gardenRenderers.Remove(state.Renderer.Pointer);
        if (state.Suppressed) _gardenScopesReleased++;
    }
    /// <summary>
    /// Returns false for a tracked garden renderer while the cut is live, and true in every other
    /// case. The first false for a renderer sets Suppressed and counts as changed, and every false
    /// adds one to the skipped-draw count.
    /// </summary>
    internal bool DrawGardenShadow(InstancedRenderFeatureRenderer renderer)
    {
        if (!Active || IsRefused(SheddingCut.Garden) || !_gardenRenderers.TryGetValue(renderer.Pointer, out var state)) return true;
        if (!state.Suppressed)
        {
            state.Suppressed = true;
            _gardenChanged++;
        }
        _gardenShadowCalls++;
        return false;
    }
    /// <summary>
    /// Proceeds only when the int32 at offset 16 of the iterator's native object is zero, and wraps
    /// the pointer read at offset 40 as the dead state used for scheduling and recycling.
    /// </summary>
    internal void CorpseTiming(ES_Dead._DecayDelayed_d__20 iterator)
    {
        if (!Active || Marshal.ReadInt32(iterator.Pointer, 16) != 0) return;
        _corpseIterators[iterator.Pointer] = iterator;
        var state = new ES_Dead(Marshal.ReadIntPtr(iterator.Pointer, 40));
        if (Settings.FastCorpseHide) Corpses.Schedule(state, iterator.delay, iterator.duration);
        if (Settings.CorpseRecycle) Extras.RecycleCorpse(iterator);
    }
    /// <summary>
    /// Runs once a frame in a fixed order: culling frame start, crowd tick, possible deferral, then
    /// the Work slice and the timers. On a frame where crowd setup ran, everything after the crowd
    /// tick is skipped, but never on two frames in a row. For example, setup on frame 100 defers
    /// that frame; setup again on frame 101 finds 100 == 101 - 1 and runs normally.
    /// </summary>
    internal void Tick()
    {
        if (!Active) return;
        var frame = Time.frameCount;
        var now = Time.time;
        IrfCulling.NewFrame(frame, Time.deltaTime);
        CrowdWork?.Tick(frame, now);
        if (CrowdWork != null && CrowdSwitches.SpawnFrameDefer && CrowdWork.LastSetupFrame == frame && _deferredFrame != frame - 1)
        {
            _deferredFrame = frame;
            CrowdWork.DeferredTicks++;
            return;
        }
        // Work gets a different time slice in the level than during the elevator ride.
        Work.Run(GameStateManager.CurrentStateName == eGameStateName.InLevel
            ? LevelWork.LevelSliceMilliseconds : LevelWork.ElevatorSliceMilliseconds);
        if (Settings.FastCorpseHide && !IsRefused(SheddingCut.CorpseTimer)) Corpses.Tick(now);
        if (Settings.CombatDecals) Decorations.TickDecals(now);
        if (Settings.DecayCleanup || Settings.DebrisFreeze || Settings.DroppedMagazineCleanup) Extras.Tick(now);
    }
    internal void CorpseComplete(ES_Dead._DecayDelayed_d__20 iterator) => _corpseIterators.Remove(iterator.Pointer);
    /// <summary>
    /// When a ragdoll stops and node refresh is on, its culling node is refreshed. With the cap on,
    /// a disable drops the entry from the order and, unless this is an eviction, from both maps. An
    /// enable registers the ragdoll; when the order returns a known pointer to evict, that ragdoll
    /// is disabled, and _evicting covers any disable callback raised by that call.
    /// </summary>
    internal void Ragdoll(ES_Dead state, bool enabled, bool wasRagdoll)
    {
        if (!Active || _restoring) return;
        if (!enabled && wasRagdoll && Settings.RagdollNodeRefresh) RefreshCorpseNode(state);
        if (!Settings.RagdollCap) return;
        var pointer = state.Pointer;
        if (!enabled)
        {
            _order.Disabled(pointer);
            if (!_evicting)
            {
                _requestedRagdolls.Remove(pointer);
                _ragdolls.Remove(pointer);
            }
            return;
        }
        // Only states that are really ragdolls are counted and placed in the order.
        if (!state.m_isRagdoll) return;
        if (_requestedRagdolls.Add(pointer)) _ragdollSeen++;
        _ragdolls[pointer] = state;
        var evict = _order.Enabled(pointer);
        // Zero from the order means nothing needs evicting; a pointer no longer in _ragdolls is
        // ignored.
        if (evict == IntPtr.Zero || !_ragdolls.TryGetValue(evict, out var oldest)) return;
        _evicting = true;
        try { oldest.SetRagdollEnabled(false); _ragdollEvicted++; }
        finally { _evicting = false; }
    }
    /// <summary>
    /// Refreshes the enemy's culling node in its dimension; only the first failure of a level is
    /// logged, because the counter is reset in BeginLevel.
    /// </summary>
    private void RefreshCorpseNode(ES_Dead state)
    {
        _ragdollRefreshSeen++;
        try
        {
            var agent = state.m_enemyAgent;
            var culler = agent == null ? null : agent.MovingCuller;
            if (culler == null) return;
            culler.RefreshNode(agent.DimensionIndex);
            _ragdollRefreshed++;
        }
        catch (Exception exception)
        {
            if (_ragdollRefreshFailures++ == 0)
                LogExtraFailure("ragdoll-node-refresh", exception.GetType().Name + ": " + exception.Message);
        }
    }
    /// <summary>
    /// Removes the state from the order and both maps whether or not it was still a ragdoll.
    /// </summary>
    internal void RagdollHidden(ES_Dead state)
    {
        _order.Disabled(state.Pointer);
        _requestedRagdolls.Remove(state.Pointer);
        _ragdolls.Remove(state.Pointer);
    }
    /// <summary>
    /// Lets a shell through when the controller is inactive or the int32 at offset 16 is nonzero.
    /// Otherwise it spends one unit of the per-frame budget through SheddingPolicy.ConsumeShell,
    /// and the budget resets on the first call of each new frame. A refused shell gets -1 written
    /// at offset 16, is counted and returns false.
    /// </summary>
    internal bool AllowShell(WeaponShellManager._EjectShellInternal_d__11 iterator)
    {
        if (!Active || Marshal.ReadInt32(iterator.Pointer, 16) != 0) return true;
        _shellSeen++;
        var frame = Time.frameCount;
        if (_shellFrame != frame) { _shellFrame = frame; _shellBudget = 0; }
        if (SheddingPolicy.ConsumeShell(ref _shellBudget, Settings.ShellLimit))
        {
            _shellIterators[iterator.Pointer] = iterator;
            return true;
        }
        Marshal.WriteInt32(iterator.Pointer, 16, -1);
        _shellSuppressed++;
        return false;
    }
    internal void ShellComplete(WeaponShellManager._EjectShellInternal_d__11 iterator) => _shellIterators.Remove(iterator.Pointer);
    /// <summary>
    /// Sets Active to false first so hooks stop acting, and marks restoring so ragdoll callbacks
    /// are ignored. Queued work is dropped, then each restore step runs in its own try block and
    /// only the first error is kept. The summary is logged, every map is cleared, and the first
    /// error is rethrown only after that, so a failure never leaves stale state for the next level.
    /// </summary>
    internal void EndLevel()
    {
        if (!Active) return;
        Active = false;
        _restoring = true;
        Work.Clear();
        Exception? restoreError = null;
        // Read before Dust.EndLevel runs, so the summary uses the value from before that call;
        // door counts are taken the same way below.
        var dustSeen = Dust.Seen;
        if (Settings.AmbientDustOff) try { Dust.EndLevel(); } catch (Exception exception) { restoreError ??= exception; }
        if (Settings.VisorLiquidOff) try { Visor.EndLevel(); } catch (Exception exception) { restoreError ??= exception; }
        if (Settings.FastCorpseHide) try { Corpses.EndLevel(); } catch (Exception exception) { restoreError ??= exception; }
        try { Decorations.EndLevel(); } catch (Exception exception) { restoreError ??= exception; }
        try { Extras.EndLevel(); } catch (Exception exception) { restoreError ??= exception; }
        var doorCounts = Doors.Counts;
        if (Settings.ClosedDoorDepthLimit) try { Doors.EndLevel(); } catch (Exception exception) { restoreError ??= exception; }
        try { RestoreStealthBodies(); } catch (Exception exception) { restoreError ??= exception; }
        if (CrowdWork != null) try { CrowdWork.EndLevel(); } catch (Exception exception) { restoreError ??= exception; }
        foreach (var state in _shadows.Values)
            try
            {
                if (RestoreShadow(state))
                {
                    if (state.Garden) _gardenRestored++; else _corpseShadowRestored++;
                }
            }
            catch (Exception exception) { restoreError ??= exception; }
        foreach (var state in _ambient.Values)
            try
            {
                // Only systems still at the reduced count are restored, so a count changed
                // elsewhere is kept; ResetSystem applies the restored count.
                if (state.Particles != null && state.Original != state.Reduced &&
                    state.Particles.instanceCount == state.Reduced)
                {
                    state.Particles.instanceCount = state.Original;
                    state.Particles.ResetSystem();
                    _ambientRestored++;
                }
            }
            catch (Exception exception) { restoreError ??= exception; }
        foreach (var state in _air.Values)
            try
            {
                if (state.Particles != null && state.Original != state.Reduced &&
                    state.Particles.m_maxParticles == state.Reduced)
                {
                    state.Particles.m_maxParticles = state.Original;
                    state.Particles.NotifyConfigChange();
                    _ambientRestored++;
                }
            }
            catch (Exception exception) { restoreError ??= exception; }
        // Makes every summary line below report restore_failed=1.
        if (restoreError != null) RestorationFailed();
        // Features still registered with a skipped shadow draw count as released when the level
        // ends.
        foreach (var feature in _gardenFeatures.Values)
            if (feature.Suppressed) _gardenScopesReleased++;
        // Writes one tab-separated line per enabled item, with seen, changed and restored counts
        // plus item-specific values.
        if (Settings.SummaryLog)
        {
            if (Settings.CorpseShadows || Settings.FastCorpseHide)
                LogItem("stealth-body", _stealthHidden, _stealthHidden, _stealthRestored,
                    "value=ShadowsOnly renderer off at death");
            if (Settings.CorpseShadows)
                LogItem("corpse-shadows", _corpseShadowSeen, _corpseShadowChanged, _corpseShadowRestored, "value=Off");
            if (Settings.FastCorpseHide)
                LogItem("corpse-timer", Corpses.Seen, Corpses.Hidden, Corpses.Restored,
                    "requested_visible_s=" + Settings.CorpseLifetime.ToString("R", CultureInfo.InvariantCulture) +
                    "\tvisible_fade=none\tnative_decay=unchanged\t" +
                    "renderer_changes=" + Corpses.RendererChanges +
                    "\tmaximum_checks_per_frame=" + LocalCorpseVisuals.CheckBudget +
                    "\tmaximum_renderer_visits_per_frame=" + LocalCorpseVisuals.RendererBudget +
                    "\tchecks=" + Corpses.Checks +
                    "\tmaximum_hide_lateness_s=" + Corpses.MaximumHideLateness.ToString("R", CultureInfo.InvariantCulture));
            if (Settings.RagdollCap)
                LogItem("ragdoll-cap", _ragdollSeen, _ragdollEvicted, 0,
                    "limit=" + Settings.RagdollLimit + "\torder=oldest_first");
            if (Settings.RagdollNodeRefresh)
                LogItem("ragdoll-node-refresh", _ragdollRefreshSeen, _ragdollRefreshed, 0,
                    "trigger=ragdoll_stopped\tfailures=" + _ragdollRefreshFailures);
            if (Settings.ClosedDoorDepthLimit)
                LogItem("closed-door-depth", doorCounts.Doors, doorCounts.PassesLimited, 0,
                    "depth=" + Settings.ClosedDoorDepth +
                    "\tdoors_without_sync=" + doorCounts.Unsynced +
                    "\tshared_portals=" + doorCounts.SharedExits +
                    "\treleased_damaged_or_destroyed=" + doorCounts.Released +
                    "\tnodes=" + doorCounts.Nodes +
                    "\tportals=" + doorCounts.NodePortals +
                    "\trecomputes=" + doorCounts.Recomputes +
                    "\tportal_closes_total=" + doorCounts.PortalChanges +
                    "\tmaximum_closed_per_pass=" + doorCounts.Maximum +
                    "\tfailures=" + doorCounts.Failures);
            if (Settings.GardenShadows)
                LogItem("garden-props", _gardenSeen, _gardenChanged, _gardenRestored,
                    "value=Off" +
                    "\trooms=" + _gardens.Count +
                    "\tirf_instances=" + _gardenInstances +
                    "\tskipped_shadow_draws=" + _gardenShadowCalls +
                    "\treleased_shadow_scopes=" + _gardenScopesReleased +
                    "\tcoverage=enabled_static_mesh_renderers_and_garden_irf_shadow_commands");
            if (Settings.AmbientParticles)
                LogItem("ambient-particles", _ambient.Count + _air.Count, _ambientChanged, _ambientRestored,
                    "count_multiplier=" + Settings.ParticleFactor +
                    "\tminimum_nonzero=1" +
                    "\tambient_systems=" + _ambient.Count +
                    "\tair_systems=" + _air.Count +
                    "\tambient_update_hz=" + Settings.ParticleHz +
                    "\tupdate_calls=" + _ambientUpdateCalls +
                    "\tskipped_updates=" + _ambientSkippedUpdates +
                    "\tprecedence=" + (Settings.AmbientDustOff ? "AmbientDustOff" : "thinning"));
            if (Settings.AmbientDustOff)
                LogItem("ambient-dust-off", dustSeen, Dust.Changed, Dust.Restored,
                    "state=" + (IsRefused(SheddingCut.Dust) ? "vanilla_refused" : "off") +
                    "\tskipped_simulation=" + Dust.SkippedSimulation +
                    "\tskipped_air_commands=" + Dust.SkippedAirCommands +
                    "\trefusals_session=" + ((_refusedCuts & SheddingCut.Dust) != 0 ? 1 : 0) +
                    "\tclassification=AmbientParticles_AirParticleSystem");
            if (Settings.VisorLiquidOff)
                LogItem("visor-liquid-off", Visor.Seen, Visor.Changed, Visor.Restored,
                    "rendering=" + (Visor.Refused ? "vanilla_refused" : "off") +
                    "\trefusals_session=" + Visor.Refusals +
                    "\tskipped_commands=" + Visor.SkippedCommands +
                    "\thealth=unchanged" +
                    "\tinfection=unchanged");
            if (Settings.ShellEjection)
                LogItem("shell-ejection", _shellSeen, _shellSuppressed, 0,
                    "limit_per_frame=" + Settings.ShellLimit + "\trestore=scope_ended");
            if (CrowdWork != null)
                LogItem("crowd", 0, 0, 0,
                    "switches=" + CrowdSwitches.Describe() + "\t" + CrowdWork.Summary());
            if (_levelSetupFailures != 0)
                LogItem("setup-failures", _levelSetupFailures, 0, 0,
                    "scope=level;retry=next_level");
        }
        // Cleared after the summary, because the summary reads several of these counts.
        _shadows.Clear();
        _ambient.Clear();
        _air.Clear();
        _ragdolls.Clear();
        _requestedRagdolls.Clear();
        _corpseIterators.Clear();
        _shellIterators.Clear();
        _order.Clear();
        _gardens.Clear();
        _gardenFeatures.Clear();
        _gardenRenderers.Clear();
        _restoring = false;
        // Rethrown here so callers see the failure after all per-level state is already reset.
        if (restoreError != null) { _log.LogError("Load shedding restore failed: " + restoreError); throw restoreError; }
    }
    /// <summary>
    /// Skipped is seen minus changed, floored at zero; for example seen 10 and changed 4 gives
    /// skipped 6. The line is written only when SummaryLog is on.
    /// </summary>
    internal void LogItem(string item, long seen, long changed, long restored, string values)
    {
        var line = "type=load_shedding" +
            "\tlevel_seq=" + LevelSequence +
            "\titem=" + item +
            "\tmode=configured" +
            "\tlocal_only=true" +
            "\tseen=" + seen +
            "\tchanged=" + changed +
            "\tskipped=" + Math.Max(0, seen - changed) +
            "\trestored=" + restored +
            "\trestore_failed=" + _restoreFailed +
            "\t" + values;
        if (Settings.SummaryLog) _log.LogInfo(line);
    }
    internal void LogGuard(string line) => _log.LogInfo(line);
    /// <summary>
    /// Sticky for the level; BeginLevel resets it to zero.
    /// </summary>
    internal void RestorationFailed() => _restoreFailed = 1;
    /// <summary>
    /// Logs at error level whatever SummaryLog says, tagged with the current level sequence.
    /// </summary>
    internal void LogExtraFailure(string item, string reason)
    {
        var line = "type=load_shedding_setup_failure" +
            "\titem=" + item +
            "\tlevel_seq=" + LevelSequence +
            "\treason=" + reason;
        _log.LogError(line);
    }
    /// <summary>
    /// Emits a single line for an error counted many times, with the count and the state it
    /// happened in.
    /// </summary>
    internal void LogFoldedError(string code, string state, long count, string message) =>
        _log.LogError("type=load_shedding_folded_error" +
            "\tcode=" + code +
            "\tstate=" + state +
            "\tlevel_seq=" + LevelSequence +
            "\tcount=" + count +
            "\tmessage=" + message);
    /// <summary>
    /// Passes visor refusals to the shared refusal path under the Visor cut.
    /// </summary>
    private void RefuseVisor(string reason, bool session) => RefuseCut(SheddingCut.Visor, reason, session);
    internal void LogInspectionFailure(string reason)
    {
        var line = "type=load_shedding_inspection" +
            "\titem=decoration-culling" +
            "\tlevel_seq=" + LevelSequence +
            "\treason=" + reason;
        _log.LogError(line);
    }
    /// <summary>
    /// Includes the level's failure count as it stands after the increment in RefuseCut.
    /// </summary>
    private void LogSetupFailure(string item, string reason)
    {
        var line = "type=load_shedding_setup_failure" +
            "\titem=" + item +
            "\tlevel_seq=" + LevelSequence +
            "\tfailures_level=" + _levelSetupFailures +
            "\treason=" + reason;
        _log.LogError(line);
    }
    /// <summary>
    /// The session count is written as a fixed 1 because RefuseCut returns early for a cut that is
    /// already refused.
    /// </summary>
    private void LogRefusal(string item, string reason)
    {
        var line = "type=load_shedding_refusal" +
            "\titem=" + item +
            "\trefusals_session=1" +
            "\treason=" + reason;
        _log.LogError(line);
    }
    /// <summary>
    /// Ends the level first; the finally block still unhooks and clears Current if EndLevel throws,
    /// and that exception then propagates.
    /// </summary>
    internal void Dispose()
    {
        try { EndLevel(); }
        finally
        {
            EventAPI.OnGameStateChanged -= OnStateChanged;
            Extras.Dispose();
            _hooks.Dispose();
            _installed = false;
            Current = null;
        }
    }
    /// <summary>
    /// A cut is refused when its bit is set in either the session mask or the level mask.
    /// </summary>
    internal bool IsRefused(SheddingCut cut) => ((_refusedCuts | _levelFailedCuts) & cut) != 0;
    /// <summary>
    /// Skips a refused cut and turns any exception from setup into a refusal. Visor errors go to
    /// the visor's own refusal. Other cuts are refused for the session only for
    /// MissingMemberException or TypeLoadException, and otherwise for the current level only, so
    /// they are tried again next level.
    /// </summary>
    internal void SetupCut(SheddingCut cut, Action setup)
    {
        if (IsRefused(cut)) return;
        try { setup(); }
        catch (Exception exception)
        {
            if (cut == SheddingCut.Visor) Visor.Refuse(exception);
            else RefuseCut(cut, exception.GetType().Name + ": " + exception.Message,
                session: exception is MissingMemberException or TypeLoadException);
        }
    }
    /// <summary>
    /// Acts only on the first refusal of a cut. A session refusal sets the session mask; a level
    /// refusal sets the level mask and counts a setup failure. Refusing Dust also undoes it at
    /// once, adding any restore error to the reason. A failure to log falls back to standard error.
    /// </summary>
    private void RefuseCut(SheddingCut cut, string reason, bool session = true)
    {
        if (IsRefused(cut)) return;
        if (session) _refusedCuts |= cut;
        else { _levelFailedCuts |= cut; _levelSetupFailures++; }
        if (cut == SheddingCut.Dust)
            try { Dust.EndLevel(); }
            catch (Exception exception) { reason += "; restore failed: " + exception.GetType().Name + ": " + exception.Message; }
        // Any cut value not listed here throws.
        var item = cut switch
        {
            SheddingCut.CorpseShadows => "corpse-shadows",
            SheddingCut.CorpseTimer => "corpse-timer",
            SheddingCut.Dust => "ambient-dust-off",
            SheddingCut.Thinning => "ambient-particles",
            SheddingCut.Visor => "visor-liquid-off",
            SheddingCut.Garden => "garden-props",
            SheddingCut.DecorationShadows => "decoration-shadows",
            SheddingCut.DecorationCulling => "decoration-culling",
            SheddingCut.DecorationAnimation => "decoration-animation",
            SheddingCut.DecorationLights => "decoration-lights",
            _ => throw new ArgumentOutOfRangeException(nameof(cut))
        };
        try { if (session) LogRefusal(item, reason); else LogSetupFailure(item, reason); }
        catch (Exception exception) { Console.Error.WriteLine(item + " refusal report failed: " + reason + "; " + exception.GetType().Name + ": " + exception.Message); }
    }
    /// <summary>
    /// Starts a level: the sequence goes up, level refusals and every counter are cleared, and
    /// Active is set before anything is queued. Corpse timing is set up at once, while enemy,
    /// ambient, visor and garden discovery are queued on Work, so they run over later Tick slices.
    /// </summary>
    internal void BeginLevel()
    {
        LevelSequence++;
        _levelFailedCuts = 0;
        _levelSetupFailures = 0;
        _gardenSeen = _gardenChanged = 0;
        _corpseShadowSeen = _corpseShadowChanged = _corpseShadowRestored = 0;
        _stealthHidden = _stealthRestored = 0;
        _ragdollSeen = _ragdollEvicted = _ambientChanged = _shellSeen = _shellSuppressed = 0;
        _ragdollRefreshSeen = _ragdollRefreshed = _ragdollRefreshFailures = 0;
        _gardenRestored = _ambientRestored = 0;
        _restoreFailed = 0;
        _gardenInstances = _gardenShadowCalls = _gardenScopesReleased = 0;
        _ambientUpdateCalls = _ambientSkippedUpdates = 0;
        _shellFrame = -1;
        _shellBudget = 0;
        _gardens.Clear();
        Active = true;
        Work.Clear();
        if (Settings.FastCorpseHide) SetupCut(SheddingCut.CorpseTimer, Corpses.BeginLevel);
        if (Settings.CorpseShadows)
            Work.Add("enemy-find", () => SetupCut(SheddingCut.CorpseShadows, () =>
            {
                foreach (var enemy in Object.FindObjectsOfType<EnemyAgent>())
                    EnemyVisuals(enemy);
            }));
        if (Settings.AmbientDustOff) Dust.BeginLevel();
        if (Settings.VisorLiquidOff) Visor.BeginLevel();
        if (Settings.AmbientParticles || Settings.AmbientDustOff)
        {
            // Dust switch-off takes precedence over thinning, so one cut covers the whole ambient
            // discovery.
            var ambientCut = Settings.AmbientDustOff ? SheddingCut.Dust : SheddingCut.Thinning;
            Work.Add("ambient-find", () => SetupCut(ambientCut, () =>
            {
                // Each system found gets its own job, so applying changes to many systems is
                // spread over several frames.
                foreach (var particles in Object.FindObjectsOfType<AmbientParticles>())
                    Work.Add("ambient", () => SetupCut(ambientCut, () => Ambient(particles)));
                foreach (var particles in Object.FindObjectsOfType<AirParticleSystem.AirParticleSystem>())
                    Work.Add("air", () => SetupCut(ambientCut, () => Air(particles)));
            }));
        }
        if (Settings.VisorLiquidOff)
            Work.Add("visor-find", () => SetupCut(SheddingCut.Visor, () =>
            {
                var systems = Object.FindObjectsOfType<GlassLiquidSystem>();
                for (var index = 0; index < systems.Length; index++) Visor.Suppress(systems[index]);
            }));
        if (Settings.GardenShadows) Work.Add("garden-find", () => SetupCut(SheddingCut.Garden, ApplyGarden));
        Extras.BeginLevel();
        Decorations.BeginLevel();
        SetupBuiltLevel();
    }
    /// <summary>
    /// Takes a system seen outside the level-start scan. With dust off, it goes to Dust; otherwise
    /// it is thinned, each under its own cut.
    /// </summary>
    internal void Ambient(AmbientParticles particles)
    {
        if (!Active || (!Settings.AmbientDustOff && !Settings.AmbientParticles)
            || IsRefused(Settings.AmbientDustOff ? SheddingCut.Dust : SheddingCut.Thinning)) return;
        if (Settings.AmbientDustOff)
        {
            SetupCut(SheddingCut.Dust, () => Dust.Ambient(particles));
            return;
        }
        SetupCut(SheddingCut.Thinning, () => ThinAmbient(particles));
    }
    /// <summary>
    /// For a positive count the reduced value is max(1, (int)(original × factor)). For example, 200
    /// with factor 0.25 gives 50, and 3 with factor 0.1 gives 0.3, truncated to 0 and raised to 1.
    /// Counts of zero or below stay as they are. Every system is recorded even when unchanged, so
    /// AmbientUpdate still throttles it.
    /// </summary>
    private void ThinAmbient(AmbientParticles particles)
    {
        if (!Active || particles == null || _ambient.ContainsKey(particles.Pointer)) return;
        var original = particles.instanceCount;
        var reduced = original <= 0 ? original : Math.Max(1, (int)(original * Settings.ParticleFactor));
        _ambient.Add(particles.Pointer, new(particles, original, reduced));
        if (original == reduced) return;
        particles.instanceCount = reduced;
        particles.ResetSystem();
        _ambientChanged++;
    }
    /// <summary>
    /// With dust off, updates run only if the Dust cut is refused or Dust allows simulation. With
    /// thinning, a tracked system accumulates frame time through SheddingPolicy.AmbientStep with an
    /// interval of 1 / ParticleHz, for example 0.1 s at 10 Hz. When that step returns true,
    /// deltaTime is replaced by the simulated delta; otherwise the update counts as skipped.
    /// </summary>
    internal bool AmbientUpdate(AmbientParticles particles, ref float deltaTime)
    {
        if (Active && Settings.AmbientDustOff)
            return IsRefused(SheddingCut.Dust) || Dust.SimulateAmbient();
        if (!Active || IsRefused(SheddingCut.Thinning) || !_ambient.TryGetValue(particles.Pointer, out var state))
            return true;
        _ambientUpdateCalls++;
        if (SheddingPolicy.AmbientStep(
            ref state.AccumulatedTime, deltaTime, out var simulatedDeltaTime,
            1f / Settings.ParticleHz))
        {
            deltaTime = simulatedDeltaTime;
            return true;
        }
        _ambientSkippedUpdates++;
        return false;
    }
    /// <summary>
    /// Clears the accumulated time so the interval starts again after the system resets; always
    /// allows the reset unless dust mode says otherwise.
    /// </summary>
    internal bool AmbientReset(AmbientParticles particles)
    {
        if (Active && Settings.AmbientDustOff)
            return IsRefused(SheddingCut.Dust) || Dust.SimulateAmbient();
        if (!IsRefused(SheddingCut.Thinning) && _ambient.TryGetValue(particles.Pointer, out var state))
            state.AccumulatedTime = 0;
        return true;
    }
    /// <summary>
    /// Same routing as Ambient, but for air particle systems.
    /// </summary>
    internal void Air(AirParticleSystem.AirParticleSystem particles)
    {
        if (!Active || (!Settings.AmbientDustOff && !Settings.AmbientParticles)
            || IsRefused(Settings.AmbientDustOff ? SheddingCut.Dust : SheddingCut.Thinning)) return;
        if (Settings.AmbientDustOff)
        {
            SetupCut(SheddingCut.Dust, () => Dust.Air(particles));
            return;
        }
        SetupCut(SheddingCut.Thinning, () => ThinAir(particles));
    }
    /// <summary>
    /// Uses the same reduction formula as ThinAmbient on m_maxParticles, and NotifyConfigChange
    /// applies the new limit.
    /// </summary>
    private void ThinAir(AirParticleSystem.AirParticleSystem particles)
    {
        if (!Active || particles == null || _air.ContainsKey(particles.Pointer)) return;
        var original = particles.m_maxParticles;
        var reduced = original <= 0 ? original : Math.Max(1, (int)(original * Settings.ParticleFactor));
        _air.Add(particles.Pointer, new(particles, original, reduced));
        if (original == reduced) return;
        particles.m_maxParticles = reduced;
        particles.NotifyConfigChange();
        _ambientChanged++;
    }
    /// <summary>
    /// Immutable record; Shadow makes changed copies with with-expressions and stores them back in
    /// the map.
    /// </summary>
    private sealed record ShadowState(
        Renderer Renderer, ShadowCastingMode Original, bool Enabled, bool Garden, bool Corpse, bool Disabled);
    /// <summary>
    /// A class and not a record because AmbientUpdate passes AccumulatedTime by ref and changes it
    /// in place.
    /// </summary>
    private sealed class AmbientState(AmbientParticles particles, int original, int reduced)
    {
        internal readonly AmbientParticles Particles = particles;
        internal readonly int Original = original;
        internal readonly int Reduced = reduced;
        internal float AccumulatedTime;
    }
    private sealed record AirState(AirParticleSystem.AirParticleSystem Particles, int Original, int Reduced);
    /// <summary>
    /// A class so that setting Suppressed through one map is seen through the other map that shares
    /// the same instance.
    /// </summary>
    private sealed class GardenFeature(InstancedRenderFeature feature, InstancedRenderFeatureRenderer renderer)
    {
        internal readonly InstancedRenderFeature Feature = feature;
        internal readonly InstancedRenderFeatureRenderer Renderer = renderer;
        internal bool Suppressed;
    }
}
