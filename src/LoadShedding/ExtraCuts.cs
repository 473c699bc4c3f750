/*
 * Runs a set of optional, settings-driven load cuts for one game session: graphics quality tweaks,
 * delayed clean-up of decay effects, debris and dropped magazines, leak clean-up after a level,
 * and a few one-off patches. Install applies the session-wide cuts and Dispose reverts them.
 * BeginLevel resets the counters and queues the graphics work. Event methods such as
 * DecayInitialized, DebrisStarting and MagazineDropped put objects into time-ordered queues that
 * Tick drains a few at a time. EndLevel restores per-level changes, writes one summary line per
 * enabled cut and clears the per-level state. Every per-item action runs through Guard, so one
 * failing object is counted and logged instead of stopping the rest.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Assets.Scripts.Utils;
using Decals;
using Enemies;
using FX_EffectSystem;
using Gear;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using IRF;
using LevelGeneration;
using UnityEngine;

namespace ForgePerformance.LoadShedding;

/// <summary>
/// Owns per-level state keyed by native object pointers (nint), so entries stay valid as dictionary
/// keys even when the managed wrapper of a game object changes.
/// </summary>
internal sealed class ExtraCuts
{
    /// <summary>
    /// Size passed to each DueQueue; a false return from Enqueue is counted in the matching
    /// "queue_full_dropped" counter.
    /// </summary>
    private const int QueueCapacity = 256;
    /// <summary>
    /// Minimum spacing in seconds between queue drains in Tick.
    /// </summary>
    private const float TickInterval = 0.25f;
    /// <summary>
    /// Mip bias written to spitter textures; EndLevel uses this exact value to tell whether a
    /// texture still holds the cut.
    /// </summary>
    internal const float SpitterBias = 10f;
    // Fallback opacities restored when the saved value was zero.
    private const float MirrorOpacityVanilla = 0.4f;
    private const float ReflectionOpacityVanilla = 0.05f;

    private readonly LoadSheddingController _owner;
    private readonly SheddingSettings _settings;
    private readonly RenderCuts _render;

    /// <summary>
    /// Log and Warning stack-trace settings saved by Install, so Dispose can put them back.
    /// </summary>
    private StackTraceLogType _traceLog;
    private StackTraceLogType _traceWarning;
    private bool _traceTrimmed;
    /// <summary>
    /// True while the GUI mirror cut holds; MirrorBefore and Dispose act only when it is set.
    /// </summary>
    private bool _mirrorSaved;
    private float _mirrorOpacity;
    private float _reflectionOpacity;
    /// <summary>
    /// Time.time at or after which the next Tick drain may run.
    /// </summary>
    private float _nextTick;
    /// <summary>
    /// Failures in this level; Failed logs only the first eight of them.
    /// </summary>
    private int _failedItems;

    private readonly GraphicsValue<float> _shadow = new();
    private readonly GraphicsValue<bool> _soft = new();
    private readonly DueQueue<Decay> _decayQueue = new(QueueCapacity);
    /// <summary>
    /// Maps a decay's pointer to its hook, which holds the single callback object and a generation
    /// number; entries live across levels until PruneDecays finds their decay gone.
    /// </summary>
    private readonly Dictionary<nint, DecayHook> _decays = new();
    private long _decaySeen;
    private long _decayCleared;
    private long _decayReused;
    private long _decayDropped;

    private readonly DueQueue<DestructionObjects> _debrisQueue = new(QueueCapacity);
    /// <summary>
    /// State of each frozen debris object before it was frozen, used by Unfreeze when the same
    /// object is spawned again.
    /// </summary>
    private readonly Dictionary<nint, DebrisState> _frozenDebris = new();
    private readonly System.Random _debrisRandom = new();
    private long _debrisSeen;
    private long _debrisFrozen;
    private long _debrisRestored;
    private long _debrisDropped;
    /// <summary>
    /// Leak counters are not reset by BeginLevel; LeakAfterLevel logs their sum and then zeroes
    /// them.
    /// </summary>
    private long _leakAssets;
    private long _leakLights;
    private long _leakIrf;
    private long _leakEnemy;
    private long _leakTerminals;
    private long _leakMessages;
    private long _leakHeaders;

    /// <summary>
    /// Original mip bias for each changed spitter texture, keyed by texture pointer, so a texture
    /// shared by several spitters is saved only once.
    /// </summary>
    private readonly Dictionary<nint, MipState> _spitterMips = new();
    private long _spitterSeen;
    private long _spitterChanged;
    private long _spitterRestored;
    private long _spitterDecals;
    /// <summary>
    /// Glue projectiles whose sound was already recycled in the current frame (_glueFrame).
    /// </summary>
    private readonly HashSet<nint> _recycledGlue = new();
    private int _glueFrame = -1;
    private long _glueSeen;
    private long _glueRecycled;
    private long _recycleSeen;
    private long _recycleChanged;

    private readonly DueQueue<GameObject> _magazineQueue = new(QueueCapacity);
    /// <summary>
    /// Per-magazine pool and generation; a queued entry counts only while its generation still
    /// matches this record.
    /// </summary>
    private readonly Dictionary<nint, MagazineDrop> _magazines = new();
    private long _magazineSeen;
    private long _magazineReturned;
    private long _magazineReused;
    private long _magazineDropped;
    // Counters are reset at the start of every level.
    private long _repellerSeen;
    private long _repellerHidden;
    private long _repellerRenderers;

    internal ExtraCuts(LoadSheddingController owner, SheddingSettings settings)
    {
        _owner = owner;
        _settings = settings;
        // Render-side cuts share the owner and settings and follow this object's
        // Install/BeginLevel/EndLevel/Dispose calls.
        _render = new RenderCuts(owner, settings);
    }

    internal void Install()
    {
        // Only Log and Warning lose stack traces; errors keep theirs.
        if (_settings.StackTraceTrim)
        {
            _traceLog = Application.GetStackTraceLogType(LogType.Log);
            _traceWarning = Application.GetStackTraceLogType(LogType.Warning);
            Application.SetStackTraceLogType(LogType.Log, StackTraceLogType.None);
            Application.SetStackTraceLogType(LogType.Warning, StackTraceLogType.None);
            _traceTrimmed = true;
            _owner.LogItem("stack-trace-trim", 2, 2, 0,
                "kinds=Log,Warning\terrors=unchanged");
        }
        // Saves the current opacities and zeroes them; see ApplyMirror.
        if (_settings.GuiMirrorOff) ApplyMirror(true);
        // Pushes the settings into the static helpers, which keep them until their Reset calls in
        // Dispose.
        IrfCulling.Configure(_settings);
        TentacleErrorFold.Enabled = _settings.TentacleLimitErrorFold;
        VoiceRestartGuard.Enabled = _settings.VoiceRestartGuard;
        VoiceRestartGuard.FrameSkipFilter = _settings.VoiceFrameSkipFilter;
        VoiceRestartGuard.FrameSkipSeconds = _settings.VoiceFrameSkipSeconds;
        ShadowProxyHold.Enabled = _settings.ShadowProxyHold;
    }

    internal void Dispose()
    {
        _render.Dispose();
        IrfCulling.Reset();
        TentacleErrorFold.Reset();
        VoiceRestartGuard.Reset();
        ShadowProxyHold.Reset();
        MeleePacketReuse.Reset();
        if (_traceTrimmed)
        {
            _traceTrimmed = false;
            Application.SetStackTraceLogType(LogType.Log, _traceLog);
            Application.SetStackTraceLogType(LogType.Warning, _traceWarning);
        }
        if (_mirrorSaved) ApplyMirror(false);
        // Each hook holds the same callback object that was added, so removal matches the earlier
        // subscription.
        foreach (DecayHook hook in _decays.Values)
            if (hook.Decay != null)
                hook.Decay.OnDecaySafeToDespawnRenderer -= hook.Callback;
        // Dropping all hooks also makes any queued decay entries count as reused when drained.
        _decays.Clear();
    }

    internal void BeginLevel()
    {
        _decaySeen = _decayCleared = _decayReused = _decayDropped = 0;
        _debrisSeen = _debrisFrozen = _debrisRestored = _debrisDropped = 0;
        _spitterSeen = _spitterChanged = _spitterRestored = _spitterDecals = 0;
        _glueSeen = _glueRecycled = _recycleSeen = _recycleChanged = 0;
        _magazineSeen = _magazineReturned = _magazineReused = _magazineDropped = 0;
        _repellerSeen = _repellerHidden = _repellerRenderers = 0;
        _failedItems = 0;
        // Zero makes the first Tick of the level drain at once.
        _nextTick = 0f;
        IrfCulling.BeginLevel();
        // Dropping the captured values lets this level capture fresh originals instead of
        // comparing with the last level's ones.
        _shadow.Reset();
        _soft.Reset();
        // The graphics writes are handed to the owner's work list by name rather than run here.
        _owner.Work.Add("shadow-distance", () =>
            Guard("graphics", ApplyShadowDistance));
        _owner.Work.Add("soft-particles", () =>
            Guard("graphics", ApplySoftParticles));
        _render.BeginLevel();
    }

    internal void BuildDone()
    {
        // Spitters already in the level after the build get the same treatment that SpitterAwake
        // gives new ones.
        if (!_settings.LowQualitySpitter) return;
        Guard("low-quality-spitter", () =>
        {
            foreach (InfectionSpitter spitter in UnityEngine.Object.FindObjectsOfType<InfectionSpitter>())
                SpitterAwake(spitter);
        });
    }

    private void ApplyShadowDistance()
    {
        if (!_settings.ShadowDistance) return;
        float current = QualitySettings.shadowDistance;
        // Once captured, a current value that differs from the original means it was changed since
        // the capture (by this cut or by the game), so nothing is written again.
        if (_shadow.Captured && current != _shadow.Original) return;
        if (!_shadow.Captured) _shadow.Capture(current);
        // ExtraPolicy derives the reduced distance from the original and the factor; its floor is
        // reported in the summary as floor_m.
        float desired = ExtraPolicy.ShadowDistance(_shadow.Original,
            _settings.ShadowDistanceFactor);
        // An equal value is not written, so Changed stays false and EndLevel has nothing to
        // restore.
        if (desired == current) return;
        QualitySettings.shadowDistance = desired;
        // Written is what EndLevel compares against, so a later change by the game or the player
        // survives the restore.
        _shadow.Written = desired;
        _shadow.Changed = true;
    }

    private void ApplySoftParticles()
    {
        if (!_settings.SoftParticlesOff) return;
        bool current = QualitySettings.softParticles;
        if (_soft.Captured && current != _soft.Original) return;
        if (!_soft.Captured) _soft.Capture(current);
        // Soft particles already off need no write, and Changed stays false.
        if (!current) return;
        QualitySettings.softParticles = false;
        _soft.Written = false;
        _soft.Changed = true;
    }

    internal void Tick(float now)
    {
        // Example: a drain at now = 10.1 sets _nextTick to 10.35, so calls at 10.2 and 10.3 return
        // here and one at 10.4 drains again.
        if (now < _nextTick) return;
        _nextTick = now + TickInterval;
        // Each queue is drained under its own Guard, so a failure in one leaves the other two to
        // run.
        if (_decayQueue.Count != 0) Guard("decay-cleanup", () => DrainDecay(now));
        if (_debrisQueue.Count != 0) Guard("debris-freeze", () => DrainDebris(now));
        if (_magazineQueue.Count != 0) Guard("dropped-magazine", () => DrainMagazines(now));
    }

    private void DrainDecay(float now)
    {
        int processed = 0;
        // At most eight entries per drain spread the work over several ticks.
        while (processed < 8
               && _decayQueue.TryTakeDue(now, out Decay? decay, out int generation))
        {
            if (decay != null)
            {
                // A missing hook or another generation means the decay was initialized again after
                // this entry was queued. Example: init makes generation 1 and the safe callback
                // queues 1; a second init makes 2, so the queued 1 is skipped here.
                if (!_decays.TryGetValue(decay.Pointer, out DecayHook? hook)
                    || hook.Generation != generation)
                    _decayReused++;
                else
                {
                    ParticleSystem? particles = decay.m_particles;
                    if (particles != null)
                    {
                        // Stops its particles and clears those already emitted.
                        particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                        _decayCleared++;
                    }
                }
            }
            processed++;
        }
    }

    private void DrainDebris(float now)
    {
        int processed = 0;
        while (processed < 8
               && _debrisQueue.TryTakeDue(now, out DestructionObjects entry, out int attempts))
        {
            GameObject? go = entry.m_DestructionObject;
            if (go == null)
            {
                processed++;
                continue;
            }
            Rigidbody? body = go.GetComponent<Rigidbody>();
            // ExtraPolicy decides from the awake state, speed squared and retries so far whether a
            // still-moving object waits longer.
            if (body != null && ExtraPolicy.DebrisShouldWait(
                    !body.IsSleeping(), body.velocity.sqrMagnitude, attempts))
            {
                // The entry goes back in with one more attempt and the policy's retry delay; a
                // full queue drops it.
                if (!_debrisQueue.Enqueue(entry, now + ExtraPolicy.DebrisRetryDelay, attempts + 1)) _debrisDropped++;
                processed++;
                continue;
            }

            MeshCollider? collider = go.GetComponent<MeshCollider>();
            // Saves whether the collider was on, the body was non-kinematic, and collisions were
            // detected, before any of them is changed.
            DebrisState state = new(collider != null && collider.enabled,
                body != null && !body.isKinematic,
                body != null && body.detectCollisions);
            // Freezing turns off the mesh collider, makes the body kinematic and turns off its
            // collision detection.
            if (collider != null) collider.enabled = false;
            if (body != null)
            {
                body.isKinematic = true;
                body.detectCollisions = false;
            }
            // A later spawn of the same object finds this entry in DebrisStarting and restores it.
            _frozenDebris[go.Pointer] = state;
            _debrisFrozen++;
            processed++;
        }
    }

    private void DrainMagazines(float now)
    {
        int processed = 0;
        while (processed < 8
               && _magazineQueue.TryTakeDue(now, out GameObject magazine, out int generation))
        {
            // Destroyed magazines still count toward the eight-per-drain limit.
            if (magazine == null) { processed++; continue; }
            // A newer drop of the same magazine bumped the generation, so this older entry is
            // stale and the newer one decides.
            if (!_magazines.TryGetValue(magazine.Pointer, out MagazineDrop state)
                || state.Generation != generation)
            {
                _magazineReused++;
                processed++;
                continue;
            }
            // The record is removed before the pool check, so a magazine is handled only once per
            // drop.
            _magazines.Remove(magazine.Pointer);
            // Returned only while the pool still lists it as used; one the pool already took back
            // is left alone.
            if (InUse(state.Pool, magazine))
            {
                state.Pool.Return(magazine);
                _magazineReturned++;
            }
            processed++;
        }
    }

    /// <summary>
    /// Walks the pool's used-instance linked list and compares native pointers, so the cost grows
    /// with the number of objects in use.
    /// </summary>
    private static bool InUse(ObjectPooler.Pool pool, GameObject magazine)
    {
        for (Il2CppSystem.Collections.Generic.LinkedListNode<GameObject>? node = pool.m_usedInstances?.First;
             node != null; node = node.Next)
        {
            GameObject? value = node.Value;
            if (value != null && value.Pointer == magazine.Pointer) return true;
        }
        return false;
    }

    /// <summary>
    /// The three restore blocks run through Run, so one failing block does not skip the others, the
    /// summary or the clearing; the first exception is rethrown at the end.
    /// </summary>
    internal void EndLevel()
    {
        Exception? first = null;
        void Run(Action action)
        {
            try { action(); }
            catch (Exception ex) { first ??= ex; }
        }

        Run(() =>
        {
            // Shadow distance is restored only while it still holds the value this cut wrote.
            if (_shadow.Changed && QualitySettings.shadowDistance == _shadow.Written)
                QualitySettings.shadowDistance = _shadow.Original;
            // Soft particles are restored only while they are still off.
            if (_soft.Changed && !QualitySettings.softParticles)
                QualitySettings.softParticles = _soft.Original;
        });
        Run(() => _render.EndLevel());
        Run(() =>
        {
            foreach (MipState state in _spitterMips.Values)
                if (state.Texture != null
                    && state.Texture.mipMapBias == SpitterBias)
                {
                    state.Texture.mipMapBias = state.Original;
                    _spitterRestored++;
                }
        });
        // The IRF counts are read once here; a recorded failure is logged after the summary even
        // when the summary is off.
        var (irfSkipped, irfVisible, irfWorld, irfFailure) = IrfCulling.Counts;
        if (_settings.SummaryLog)
        {
            if (_settings.ShadowDistance)
                _owner.LogItem("shadow-distance", _shadow.Captured ? 1 : 0,
                    _shadow.Changed ? 1 : 0, _shadow.Changed ? 1 : 0,
                    "original=" + F(_shadow.Original) + "\tfactor="
                    + F(_settings.ShadowDistanceFactor) + "\twritten="
                    + F(_shadow.Written) + "\tfloor_m=" + F(ExtraPolicy.ShadowDistanceFloor));
            if (_settings.SoftParticlesOff)
                _owner.LogItem("soft-particles-off", _soft.Captured ? 1 : 0,
                    _soft.Changed ? 1 : 0, _soft.Changed ? 1 : 0,
                    "original=" + _soft.Original);
            if (_settings.DecayCleanup)
                _owner.LogItem("decay-cleanup", _decaySeen, _decayCleared, 0,
                    "hooked_decays=" + _decays.Count
                    + "\treused_before_clear=" + _decayReused
                    + "\tqueue_full_dropped=" + _decayDropped);
            if (_settings.DebrisFreeze)
                _owner.LogItem("debris-freeze", _debrisSeen, _debrisFrozen, _debrisRestored,
                    "queue_full_dropped=" + _debrisDropped
                    + "\tstill_moving_retries_max=" + ExtraPolicy.DebrisMaximumRetries);
            if (_settings.LowQualitySpitter)
                _owner.LogItem("low-quality-spitter", _spitterSeen, _spitterChanged,
                    _spitterRestored, "decals_removed=" + _spitterDecals);
            if (_settings.GlueSoundRecycle)
                _owner.LogItem("glue-sound-recycle", _glueSeen, _glueRecycled, 0,
                    "scope=sound_player_only");
            if (_settings.DroppedMagazineCleanup)
                _owner.LogItem("dropped-magazine", _magazineSeen, _magazineReturned, 0,
                    "after_s=" + F(_settings.DroppedMagazineSeconds)
                    + "\treused_before_return=" + _magazineReused
                    + "\tqueue_full_dropped=" + _magazineDropped
                    + "\tto=native_pool");
            if (_settings.SpentFogRepellerCleanup)
                _owner.LogItem("spent-fog-repeller", _repellerSeen, _repellerHidden, 0,
                    "renderers_hidden=" + _repellerRenderers
                    + "\tby=local_force_rendering_off");
            if (_settings.CorpseRecycle)
                _owner.LogItem("corpse-recycle", _recycleSeen, _recycleChanged, 0,
                    "cap_s=" + F(_settings.CorpseRecycleSeconds) + "\tdespawn=native");
            if (_settings.IrfOffscreenSkip)
                _owner.LogItem("irf-offscreen-skip", irfSkipped, irfVisible, 0,
                    "bounds=static_main_camera_frustum");
            if (_settings.IrfWorldCameraOnly)
                _owner.LogItem("irf-world-camera-only", irfWorld, irfWorld,
                    0, "camera=main");
            if (_settings.IrfPhysicsHalfRate)
            {
                var (physicsSkipped, physicsRun) = IrfCulling.PhysicsCounts;
                _owner.LogItem("irf-physics-half-rate", physicsSkipped + physicsRun,
                    physicsRun, 0, "rate=every_other_frame\tskipped_time=added_to_next_update");
            }
            if (_settings.MeleePacketReuse)
            {
                var (meleeSeen, meleeChanged, meleeAdopted) = MeleePacketReuse.Counts;
                _owner.LogItem("melee-packet-reuse", meleeSeen, meleeChanged, 0,
                    "shared_packets_adopted=" + meleeAdopted
                    + "\tslots=kept_vanilla_indices");
            }
            if (_settings.ShadowProxyHold)
            {
                // Take appears to return the counts and clear them for the next level, like
                // TentacleErrorFold.Take.
                var (proxyCalls, proxyRenewed, proxyFlipsAvoided) = ShadowProxyHold.Take();
                _owner.LogItem("shadow-proxy-hold", proxyCalls, proxyRenewed,
                    0, "flips_avoided=" + proxyFlipsAvoided
                    + "\tby=shadow_enabled_time_renewal");
            }
            if (_settings.VoiceRestartGuard || _settings.VoiceFrameSkipFilter)
                _owner.LogItem("voice-restart-guard", 0, 0, 0,
                    VoiceRestartGuard.Summary());
        }
        if (irfFailure != null) _owner.LogExtraFailure("irf-culling", irfFailure);
        // Errors folded during the level are written as one entry carrying the level total.
        long tentacleLoss = TentacleErrorFold.Take();
        if (tentacleLoss != 0)
            // The folded tentacle errors are logged once with the level total.
            _owner.LogFoldedError("perf.tentacle-limit-reached", "level-total",
                tentacleLoss, "MovingEnemyTentacleBase, Could not allocate GPUCurvy-tentacle, "
                + "Global limit is met, unable to spawn curvy thing");
        // Counts every failure of the level, including those beyond the eight that were logged one
        // by one.
        if (_failedItems != 0)
            _owner.LogItem("extra-failures", _failedItems, 0, 0, "scope=level");

        // Queued and frozen entries of the ending level are dropped without being processed or
        // unfrozen.
        _decayQueue.Clear();
        _debrisQueue.Clear();
        _frozenDebris.Clear();
        _spitterMips.Clear();
        _recycledGlue.Clear();
        _magazineQueue.Clear();
        _magazines.Clear();
        // Decay hooks survive levels; only those whose decay object is gone are removed.
        PruneDecays();
        if (first != null) throw first;
    }

    private void PruneDecays()
    {
        // Collects keys first, because entries cannot be removed while the dictionary is being
        // enumerated.
        List<nint>? dead = null;
        foreach (var pair in _decays)
            if (pair.Value.Decay == null)
                (dead ??= new List<nint>()).Add(pair.Key);
        if (dead == null) return;
        foreach (nint key in dead) _decays.Remove(key);
    }

    /// <summary>
    /// Called when a decay is initialized; each call starts a new generation, so any entry still
    /// queued from an earlier cycle is ignored when drained.
    /// </summary>
    internal void DecayInitialized(Decay decay)
    {
        if (decay == null) return;
        Guard("decay-cleanup", () =>
        {
            nint key = decay.Pointer;
            if (!_decays.TryGetValue(key, out DecayHook? hook))
            {
                // The callback captures only the pointer key, and DecaySafe looks the hook up
                // again by that key when it fires.
                Il2CppSystem.Action callback =
                    DelegateSupport.ConvertDelegate<Il2CppSystem.Action>(
                        new System.Action(() => DecaySafe(key)));
                hook = new DecayHook(decay, callback);
                _decays.Add(key, hook);
            }
            hook.Generation++;
            _decaySeen++;
            // Removing before adding keeps exactly one subscription when the same decay is
            // initialized again.
            decay.OnDecaySafeToDespawnRenderer -= hook.Callback;
            decay.OnDecaySafeToDespawnRenderer += hook.Callback;
        });
    }

    /// <summary>
    /// Runs from the decay's event, so failures are caught and counted here rather than passed back
    /// to the caller.
    /// </summary>
    private void DecaySafe(nint key)
    {
        try
        {
            if (!_decays.TryGetValue(key, out DecayHook? hook) || hook.Decay == null) return;
            // Queued with the current generation and the policy's clear delay from now.
            if (!_decayQueue.Enqueue(hook.Decay, Time.time + ExtraPolicy.DecayClearDelay, hook.Generation))
                _decayDropped++;
        }
        catch (Exception ex) { Failed("decay-cleanup", ex); }
    }

    /// <summary>
    /// For each destruction object of a spawner: an object still frozen from an earlier use is
    /// restored first, then it is queued to freeze after a random life.
    /// </summary>
    internal void DebrisStarting(DebrisSpawner spawner)
    {
        if (spawner == null) return;
        Guard("debris-freeze", () =>
        {
            var objects = spawner.m_destructionObjects;
            if (objects == null) return;
            float now = Time.time;
            for (int index = 0; index < objects.Count; index++)
            {
                DestructionObjects entry = objects[index];
                GameObject? go = entry?.m_DestructionObject;
                if (entry == null || go == null) continue;
                if (_frozenDebris.Remove(go.Pointer, out DebrisState old))
                    Unfreeze(go, old);
                // Life is uniform between the policy's minimum and maximum; for a minimum of 5 and
                // a maximum of 10, a draw of 0.4 gives 5 + 0.4 × 5 = 7 seconds.
                float life = ExtraPolicy.DebrisFreezeMinimum + (float)(_debrisRandom.NextDouble()
                    * (ExtraPolicy.DebrisFreezeMaximum - ExtraPolicy.DebrisFreezeMinimum));
                // Starts at attempt 0; DrainDebris raises it on each retry.
                if (_debrisQueue.Enqueue(entry, now + life, 0))
                    _debrisSeen++;
                else
                    _debrisDropped++;
            }
        });
    }

    private void Unfreeze(GameObject go, DebrisState state)
    {
        MeshCollider? collider = go.GetComponent<MeshCollider>();
        // The collider is turned back on only if it was on before the freeze.
        if (collider != null && state.ColliderEnabled) collider.enabled = true;
        Rigidbody? body = go.GetComponent<Rigidbody>();
        if (body != null)
        {
            // Dynamic means the body was non-kinematic before, so the saved state is inverted back
            // into isKinematic.
            body.isKinematic = !state.Dynamic;
            body.detectCollisions = state.DetectCollisions;
        }
        _debrisRestored++;
    }

    internal void LeakAfterLevel()
    {
        Guard("leak-cleanup", () =>
        {
            // Only text assets with zero bytes are destroyed.
            foreach (TextAsset asset in UnityEngine.Object.FindObjectsOfType<TextAsset>())
                if (asset.bytes.Length == 0)
                {
                    UnityEngine.Object.Destroy(asset);
                    _leakAssets++;
                }
            PUI_WardenIntel? intel = GuiManager.PlayerLayer?.m_wardenIntel;
            if (intel != null)
            {
                // Pending warden-intel messages are counted before the queue is reset.
                _leakMessages += intel.m_subObjectiveMessageQueue?.Count ?? 0;
                intel.ResetSubObjectiveMesssagQueue();
            }
            // The total includes counts gathered by the other Leak methods since the last call.
            long count = _leakAssets + _leakLights + _leakIrf + _leakEnemy
                + _leakTerminals + _leakMessages + _leakHeaders;
            _owner.LogItem("leak-cleanup", count, count, 0,
                "text_assets=" + _leakAssets
                + "\teffect_lights=" + _leakLights
                + "\tinstanced_render=" + _leakIrf
                + "\tflyer_materials=" + _leakEnemy
                + "\tterminal_callbacks=" + _leakTerminals
                + "\thint_messages=" + _leakMessages
                + "\tmenu_headers=" + _leakHeaders);
            _leakAssets = _leakLights = _leakIrf = _leakEnemy
                = _leakTerminals = _leakMessages = _leakHeaders = 0;
        });
    }

    internal void LeakTerminal(LG_ComputerTerminal? terminal)
    {
        if (terminal is null) return;
        Guard("leak-cleanup", () =>
        {
            terminal.ResetPosterToDefaultState();
            _leakTerminals++;
        });
    }

    internal void LeakScrollHeaders(CellMenu.CM_ScrollWindow window)
    {
        if (window == null) return;
        Guard("leak-cleanup", () =>
        {
            Il2CppSystem.Collections.Generic.List<CellMenu.CM_Item>? items =
                window.m_itemList;
            if (items == null) return;
            long removed = 0;
            // Removes items from the end. The loop stops on a null item or when Remove does not
            // shrink the list, so it cannot spin forever.
            while (items.Count > 0)
            {
                CellMenu.CM_Item? item = items[items.Count - 1];
                if (item == null) break;
                // Clears the item's two delegates before it leaves the list.
                item.OnStupidButtonPress = null;
                item.OnBtnHover = null;
                int before = items.Count;
                items.Remove(item);
                if (items.Count >= before) break;
                removed++;
            }
            _leakHeaders += removed;
        });
    }

    internal void MeleeSetup(MeleeWeaponFirstPerson weapon)
    {
        if (weapon == null) return;
        Guard("melee-packet-reuse", () => MeleePacketReuse.AfterSetup(weapon));
    }

    internal void LeakEffectLights()
    {
        Guard("leak-cleanup", () =>
        {
            // Every pooled effect light object is destroyed and the active and free lists are
            // emptied, so none of them points at a destroyed light.
            var lights = FX_Manager.s_effectPointLights;
            if (lights != null)
                foreach (FX_PointLight? light in lights)
                    if (light != null)
                    {
                        UnityEngine.Object.Destroy(light.gameObject);
                        _leakLights++;
                    }
            FX_Manager.s_activeLights?.Clear();
            FX_Manager.s_freeLights?.Clear();
        });
    }

    internal void LeakInstancedRender(InstancedRenderFeature? feature)
    {
        if (feature == null) return;
        Guard("leak-cleanup", () =>
        {
            // Does nothing while the owner is active or while the feature still has a parent
            // transform.
            if (_owner.Active || feature.transform.parent != null) return;
            InstancedRenderFeatureRenderer? renderer = feature.m_renderer;
            if (renderer is not null && renderer.m_compute != null)
            {
                UnityEngine.Object.Destroy(renderer.m_compute);
                // Clears the destroyed compute reference so it is not destroyed again on a later
                // call.
                renderer.m_compute = null!;
                _leakIrf++;
            }
            Il2CppReferenceArray<Material>? materials = feature.m_controller?.Materials;
            if (materials == null) return;
            foreach (Material? material in materials)
                if (material != null)
                {
                    UnityEngine.Object.Destroy(material);
                    _leakIrf++;
                }
        });
    }

    internal void LeakEnemy(EnemyAgent? enemy)
    {
        if (enemy == null) return;
        Guard("leak-cleanup", () =>
        {
            // Looks through inactive children too; only flyers with flesh bulbs have a material to
            // destroy.
            FleshBulbs? bulbs = enemy.GetComponentInChildren<FlyerAnimationController>(true)?.m_fleshBulbs;
            if (bulbs != null && bulbs.m_material != null)
            {
                UnityEngine.Object.Destroy(bulbs.m_material);
                _leakEnemy++;
            }
        });
    }

    internal void SpitterAwake(InfectionSpitter? spitter)
    {
        if (spitter == null) return;
        // Counted before the Guard, so a spitter that fails is still counted as seen.
        _spitterSeen++;
        Guard("low-quality-spitter", () =>
        {
            Renderer? renderer = spitter.m_renderer;
            Material? material = renderer == null ? null : renderer.sharedMaterial;
            if (material != null)
                foreach (string property in SpitterTextures)
                {
                    if (!material.HasProperty(property)) continue;
                    Texture? texture = material.GetTexture(property);
                    // A texture already in _spitterMips is skipped, so the saved original is never
                    // SpitterBias itself.
                    if (texture == null || _spitterMips.ContainsKey(texture.Pointer)) continue;
                    _spitterMips.Add(texture.Pointer, new MipState(texture, texture.mipMapBias));
                    texture.mipMapBias = SpitterBias;
                }
            // Destroys the first decal under the spitter, including one on an inactive child.
            Decal? decal = spitter.GetComponentInChildren<Decal>(true);
            if (decal != null)
            {
                UnityEngine.Object.Destroy(decal);
                _spitterDecals++;
            }
            _spitterChanged++;
        });
    }

    internal void GlueDestroying(GlueGunProjectile projectile)
    {
        if (projectile == null) return;
        _glueSeen++;
        Guard("glue-sound-recycle", () =>
        {
            int frame = Time.frameCount;
            // The set is cleared on the first call in each new frame, so a projectile's sound is
            // recycled at most once per frame.
            if (frame != _glueFrame)
            {
                _glueFrame = frame;
                _recycledGlue.Clear();
            }
            CellSoundPlayer? sound = projectile.m_sound;
            // Add returns false when this projectile was already handled in this frame.
            if (sound == null || !_recycledGlue.Add(projectile.Pointer)) return;
            sound.Recycle();
            _glueRecycled++;
        });
    }

    internal void MagazineDropped(ObjectPooler.Pool pool, GameObject magazine)
    {
        if (pool == null || magazine == null) return;
        Guard("dropped-magazine", () =>
        {
            _magazineSeen++;
            // The same magazine object can be dropped many times; its record is reused and only
            // the pool and generation change.
            if (!_magazines.TryGetValue(magazine.Pointer, out MagazineDrop? state))
                _magazines.Add(magazine.Pointer, state = new MagazineDrop());
            state.Pool = pool;
            state.Generation++;
            // Due after the configured number of seconds; a drop during the wait raises the
            // generation, so the earlier entry is skipped.
            if (!_magazineQueue.Enqueue(magazine,
                    Time.time + _settings.DroppedMagazineSeconds, state.Generation))
                _magazineDropped++;
        });
    }

    /// <summary>
    /// Hides the renderers of a fog repeller sphere that has been used up.
    /// </summary>
    internal void RepellerSpent(FogRepeller_Sphere? sphere)
    {
        if (sphere == null) return;
        Guard("spent-fog-repeller", () =>
        {
            _repellerSeen++;
            var renderers = sphere.m_renderers;
            if (renderers == null) return;
            bool hid = false;
            foreach (Renderer? renderer in renderers)
            {
                // Renderers already off are skipped, so a sphere counts as hidden only if this
                // call turned at least one renderer off.
                if (renderer == null || renderer.forceRenderingOff) continue;
                renderer.forceRenderingOff = true;
                hid = true;
                _repellerRenderers++;
            }
            if (hid) _repellerHidden++;
        });
    }

    /// <summary>Caps the delay and duration of a corpse's decay before its
    /// native despawn.</summary>
    internal void RecycleCorpse(ES_Dead._DecayDelayed_d__20 iterator)
    {
        Guard("corpse-recycle", () =>
        {
            _recycleSeen++;
            // ExtraPolicy caps the iterator's delay and duration by the configured seconds.
            ExtraPolicy.RecycleTimer(iterator.delay, iterator.duration,
                _settings.CorpseRecycleSeconds, out float delay, out float duration);
            // Fields are written and counted only when the policy changed one of them.
            if (delay == iterator.delay && duration == iterator.duration) return;
            iterator.delay = delay;
            iterator.duration = duration;
            _recycleChanged++;
        });
    }

    internal void MirrorBefore()
    {
        // Only while the cut holds: the restore's own ApplySetttings must keep the saved values.
        if (!_mirrorSaved) return;
        try
        {
            // Zeroes the static opacities again while the cut holds.
            UI_Apply.s_mirrorOpacity = 0f;
            UI_Apply.s_reflectionOpacity = 0f;
        }
        catch (Exception ex) { Failed("gui-mirror", ex); }
    }

    private void ApplyMirror(bool off)
    {
        if (off)
        {
            // The values in use at the time are saved before they are zeroed.
            _mirrorOpacity = UI_Apply.s_mirrorOpacity;
            _reflectionOpacity = UI_Apply.s_reflectionOpacity;
            _mirrorSaved = true;
            UI_Apply.s_mirrorOpacity = 0f;
            UI_Apply.s_reflectionOpacity = 0f;
            // Applies the zeroed opacities at once.
            UI_Apply.ApplySetttings();
            _owner.LogItem("gui-mirror-off", 1, 1, 0,
                "original_mirror=" + F(_mirrorOpacity)
                + "\toriginal_reflection=" + F(_reflectionOpacity));
        }
        else
        {
            // Cleared before ApplySetttings so MirrorBefore leaves the restored values in place.
            _mirrorSaved = false;
            // A saved value of zero is not restored; the defaults are used instead.
            UI_Apply.s_mirrorOpacity = _mirrorOpacity > 0f
                ? _mirrorOpacity : MirrorOpacityVanilla;
            UI_Apply.s_reflectionOpacity = _reflectionOpacity > 0f
                ? _reflectionOpacity : ReflectionOpacityVanilla;
            UI_Apply.ApplySetttings();
        }
    }

    /// <summary>
    /// Any exception is routed to Failed with the cut's name, so the caller goes on.
    /// </summary>
    private void Guard(string item, Action action)
    {
        try { action(); }
        catch (Exception ex) { Failed(item, ex); }
    }

    private void Failed(string item, Exception error)
    {
        _failedItems++;
        // The first eight failures of a level are logged; later ones are only counted.
        if (_failedItems <= 8)
            _owner.LogExtraFailure(item, error.GetType().Name + ": " + error.Message);
    }

    private static string F(float value)
        => value.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>
    /// One graphics setting: its value at capture, the value this cut wrote, and whether a write
    /// happened.
    /// </summary>
    private sealed class GraphicsValue<T> where T : struct
    {
        internal bool Captured, Changed;
        internal T Original, Written;

        internal void Capture(T value)
        {
            Original = value;
            // Written starts equal to Original, so a setting never changed reports its original as
            // written.
            Written = value;
            Captured = true;
        }

        internal void Reset()
        {
            Captured = Changed = false;
            Written = Original = default;
        }
    }

    /// <summary>
    /// Generation starts at 0, so the first DecayInitialized call makes it 1.
    /// </summary>
    private sealed class DecayHook(Decay decay, Il2CppSystem.Action callback)
    {
        internal readonly Decay Decay = decay;
        internal readonly Il2CppSystem.Action Callback = callback;
        internal int Generation;
    }

    private sealed class MagazineDrop
    {
        internal ObjectPooler.Pool Pool = null!;
        internal int Generation;
    }

    /// <summary>
    /// The pre-freeze state of a debris object, used by Unfreeze.
    /// </summary>
    private readonly record struct DebrisState(bool ColliderEnabled, bool Dynamic, bool DetectCollisions);

    private readonly record struct MipState(Texture Texture, float Original);

    /// <summary>
    /// Texture properties checked on each spitter's shared material; any that the material lacks is
    /// skipped.
    /// </summary>
    private static readonly string[] SpitterTextures =
        ["_MainTex", "_MetallicGlossMap", "_SSSMap", "_MainTex_B"];
}
