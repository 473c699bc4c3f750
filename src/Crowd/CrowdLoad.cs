/*
 * Keeps a registry of spawned enemies and runs a throttled slow pass over it, plus reporting
 * helpers for diagnostics. Spawned adds an Entry for each enemy. When the settings ask for it, the
 * Entry also captures the enemy's skinned renderers with their original quality and motion-vector
 * settings, and its transform-sync pointer. Tick runs every frame but calls SlowTick at most once
 * per quarter second, and it reports any exception through the error callback instead of throwing
 * it. Budgets parsed from the settings are laid out in the same order as Groups, so index i of one
 * array matches group i of the other. EndLevel restores renderers that are still alive and still
 * set to far quality, then clears the per-level state.
 */
using System;
using System.Collections.Generic;
using Agents;
using Enemies;
using ForgePerformance.LoadShedding;
using UnityEngine;
using UnityEngine.AI;

namespace ForgePerformance.Crowd;

internal sealed partial class CrowdLoad
{
    /// <summary>
    /// Static and overwritten by every Tick call, even when the slow pass is skipped.
    /// </summary>
    internal static int Frame;
    internal long DeferredTicks;

    /// <summary>
    /// Limits the slow pass to about four runs per second.
    /// </summary>
    private const float SlowTickSeconds = 0.25f;

    private readonly SheddingSettings _settings;
    private readonly Action<string> _error;
    private readonly bool _captureRenderers;
    private readonly bool _captureSync;
    private readonly List<Entry> _enemies = new(128);
    private float _nextSlowTick;
    private bool _host;
    private long _skinsChanged;
    private long _budgetWrites;
    private long _avoidanceWrites;
    private long _pathWrites;
    private IntPtr _budgetManager;
    private int[] _vanillaBudgets;
    private bool _budgetsApplied;
    private bool _avoidanceApplied;
    private bool _pathApplied;
    private ObstacleAvoidanceType _vanillaAvoidance;
    private ObstacleAvoidanceType _appliedAvoidance;
    private int _vanillaPath;
    private int _appliedPath;
    private long _agentsRetyped;

    // Budgets for behaviour, detection, network, locomotion and fixed locomotion are close, near,
    // far in threes; node (pathfind) updates are a single number.
    private readonly int[] _budgets;

    /// <summary>
    /// Sets the static Current to this instance. ParseBudgets throws FormatException on a malformed
    /// budget triplet, so a bad setting makes construction fail.
    /// </summary>
    internal CrowdLoad(SheddingSettings settings, Action<string> error)
    {
        _settings = settings;
        _error = error;
        Current = this;
        // Renderers and sync pointers are only captured when a feature that uses them, or the
        // probe, is on.
        _captureRenderers = settings.Probe || settings.FarSkinQuality;
        _captureSync = settings.Probe || settings.ClientHiddenSyncThrottle;
        _budgets = ParseBudgets(settings);
    }

    /// <summary>
    /// Builds 16 values: five close/near/far triplets in the order behaviour, detection, network,
    /// locomotion, fixed locomotion, then the node budget at index 15. For example, "4,2,1"
    /// contributes [4,2,1].
    /// </summary>
    private static int[] ParseBudgets(SheddingSettings settings)
    {
        static int[] Three(string text)
        {
            var parts = text.Split(',');
            // "4,2" throws here. "4,,1" passes this check but fails the parse below because the
            // middle part is empty.
            if (parts.Length != 3)
            {
                throw new FormatException("Enemy update budget needs three numbers (close, near, far): " + text);
            }
            var values = new int[3];
            for (var i = 0; i < 3; i++)
            {
                if (!int.TryParse(parts[i].Trim(), System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out values[i]) || values[i] < 0)
                {
                    throw new FormatException("Enemy update budget is not a number of zero or more: " + text);
                }
            }
            return values;
        }

        var all = new List<int>(16);
        foreach (var text in new[] { settings.BudgetBehaviour, settings.BudgetDetection, settings.BudgetNetwork,
            settings.BudgetLocomotion, settings.BudgetFixedLocomotion })
        {
            all.AddRange(Three(text));
        }
        // Unlike the triplets, a bad node budget does not throw: "abc" or "-3" becomes 1, while
        // "5" stays 5.
        all.Add(int.TryParse(settings.BudgetNodes.Trim(), System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var nodes) && nodes >= 0 ? nodes : 1);
        return all.ToArray();
    }

    /// <summary>
    /// LastSetupFrame is stamped even when enemy is null.
    /// </summary>
    internal void Spawned(EnemyAgent enemy)
    {
        LastSetupFrame = Time.frameCount;
        if (enemy == null)
        {
            return;
        }
        // Died runs for the same enemy before a new Entry is added, so the renderers are captured
        // fresh each time.
        Died(enemy);
        // The true argument includes inactive children. When capture is off, the empty array gives
        // the Entry zero-length snapshot arrays.
        var skins = _captureRenderers ? (SkinnedMeshRenderer[])enemy.GetComponentsInChildren<SkinnedMeshRenderer>(true) : Array.Empty<SkinnedMeshRenderer>();
        var sync = _captureSync ? enemy.GetComponent<EnemyTransformSync>() : null;
        // The sync pointer is zero when capture is off or the enemy has no EnemyTransformSync.
        _enemies.Add(new Entry(enemy, sync == null ? IntPtr.Zero : sync.Pointer, skins));
    }

    internal int LastSetupFrame = -1;

    /// <summary>
    /// Example: a pass at now=10.0 schedules the next one for 10.25, so a call at 10.1 returns
    /// early. The schedule advances before SlowTick runs, so a pass that throws is retried a
    /// quarter second later instead of every frame.
    /// </summary>
    internal void Tick(int frame, float now)
    {
        Frame = frame;
        if (now < _nextSlowTick)
        {
            return;
        }
        _nextSlowTick = now + SlowTickSeconds;
        try
        {
            SlowTick();
        }
        catch (Exception ex)
        {
            _error("type=load_shedding_error\titem=crowd\treason=" + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Far mode forces two-bone skinning and turns off skinned motion vectors. Near mode restores
    /// the per-index values captured at spawn. Destroyed renderers are skipped. _skinsChanged
    /// counts every far call, even one on an entry that is already far.
    /// </summary>
    private void SetSkins(Entry entry, bool far)
    {
        for (var i = 0; i < entry.Skins.Length; i++)
        {
            var skin = entry.Skins[i];
            if (skin == null)
            {
                continue;
            }
            if (far)
            {
                skin.quality = SkinQuality.Bone2;
                skin.skinnedMotionVectors = false;
            }
            else
            {
                skin.quality = entry.Quality[i];
                skin.skinnedMotionVectors = entry.MotionVectors[i];
            }
        }
        entry.FarSkin = far;
        if (far)
        {
            _skinsChanged++;
        }
    }

    /// <summary>
    /// Only entries that are alive and currently far are restored. Dead enemies are left untouched.
    /// </summary>
    private void Release(Entry entry, bool alive)
    {
        if (alive && entry.FarSkin)
        {
            SetSkins(entry, false);
        }
    }

    /// <summary>
    /// Changes only enabled agents whose type is still `from`, so agents already set to another
    /// type keep it. _agentsRetyped counts each agent changed.
    /// </summary>
    private void Retype(ObstacleAvoidanceType from, ObstacleAvoidanceType to)
    {
        if (from == to)
        {
            return;
        }
        foreach (var entry in _enemies)
        {
            var navigation = entry.Enemy != null ? entry.Enemy.AI?.m_navMeshAgent : null;
            if (navigation != null && navigation.enabled && navigation.obstacleAvoidanceType == from)
            {
                navigation.obstacleAvoidanceType = to;
                _agentsRetyped++;
            }
        }
    }

    /// <summary>
    /// A new array on each call, indexed as 3 × kind + distance, with nodes at 15. This matches the
    /// layout from ParseBudgets.
    /// </summary>
    private static SteppedUpdateGroup[] Groups(EnemyUpdateManager m)
    {
        return new[]
        {
            m.m_behaviourUpdatesClose, m.m_behaviourUpdatesNear, m.m_behaviourUpdatesFar,
            m.m_detectionUpdatesClose, m.m_detectionUpdatesNear, m.m_detectionUpdatesFar,
            m.m_networkUpdatesClose, m.m_networkUpdatesNear, m.m_networkUpdatesFar,
            m.m_locomotionUpdatesClose, m.m_locomotionUpdatesNear, m.m_locomotionUpdatesFar,
            m.m_fixedLocomotionUpdatesClose, m.m_fixedLocomotionUpdatesNear, m.m_fixedLocomotionUpdatesFar,
            m.m_nodeUpdates,
        };
    }

    private static int[] ReadBudgets(EnemyUpdateManager manager)
    {
        var groups = Groups(manager);
        var values = new int[groups.Length];
        for (var i = 0; i < groups.Length; i++)
        {
            values[i] = groups[i].m_maxUpdateCountPerFrame;
        }
        return values;
    }

    /// <summary>
    /// Expects values to have at least as many entries as Groups returns, which is 16.
    /// </summary>
    private static void WriteBudgets(EnemyUpdateManager manager, int[] values)
    {
        var groups = Groups(manager);
        for (var i = 0; i < groups.Length; i++)
        {
            groups[i].m_maxUpdateCountPerFrame = values[i];
        }
    }

    /// <summary>
    /// Semicolon-separated key=value text. Budgets read "unavailable" when no update manager
    /// exists. The vanilla values show "unread" or "current" until they have been captured or
    /// applied.
    /// </summary>
    internal string ReadGlobals()
    {
        var manager = EnemyUpdateManager.Current;
        var budgets = manager == null ? "unavailable" : string.Join(",", ReadBudgets(manager));
        return "budgets=" + budgets +
            ";vanilla_budgets=" + (_vanillaBudgets == null ? "unread" : string.Join(",", _vanillaBudgets)) +
            ";avoidance=" + (int)EnemyAI.s_defaultAvoidanceType +
            ";vanilla_avoidance=" + (_avoidanceApplied ? ((int)_vanillaAvoidance).ToString(
                System.Globalization.CultureInfo.InvariantCulture) : "current") +
            ";pathfinding_iterations=" + NavMesh.pathfindingIterationsPerFrame +
            ";host=" + (_host ? 1 : 0) + ";agents_retyped=" + _agentsRetyped +
            ";sync_skipped=" + CrowdPatches.SyncSkippedTotal +
            ";deferred_ticks=" + DeferredTicks;
    }

    /// <summary>
    /// Tab-separated counters. enemies_registered_now is the current list size, not a running
    /// total.
    /// </summary>
    internal string Summary()
    {
        return "enemies_registered_now=" + _enemies.Count +
            "\tfar_skin_changes=" + _skinsChanged +
            "\tsync_frames_skipped=" + CrowdPatches.SyncSkippedTotal +
            "\tbudget_writes=" + _budgetWrites +
            "\tavoidance_writes=" + _avoidanceWrites +
            "\tagents_retyped=" + _agentsRetyped +
            "\tpathfinding_writes=" + _pathWrites +
            "\tdeferred_ticks=" + DeferredTicks;
    }

    /// <summary>
    /// Static chase parameters shared by Chase and ChaseState.
    /// </summary>
    private static int _chaseExpected;
    private static float _chaseRadius;
    private static float _chaseStart;

    internal static string Chase(int expected, float radius)
    {
        _chaseExpected = expected;
        _chaseRadius = radius;
        _chaseStart = Time.time;
        return "chase=started;expected=" + expected + ";radius_m=" +
            radius.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Counts the living registered enemies within _chaseRadius of the local player. farthest only
    /// considers enemies outside the radius, so it stays 0 when all have arrived. Example:
    /// expected=10 with near=7 at 50 s gives done-timeout, and not_arrived = alive − near.
    /// </summary>
    internal static string ChaseState()
    {
        var player = Player.PlayerManager.GetLocalPlayerAgent();
        if (player == null || Current == null)
        {
            return "unavailable";
        }
        var position = player.Position;
        var near = 0;
        var alive = 0;
        var farthest = 0f;
        foreach (var entry in Current._enemies)
        {
            if (entry.Enemy == null || !entry.Enemy.Alive)
            {
                continue;
            }
            alive++;
            var distance = Vector3.Distance(entry.Enemy.Position, position);
            if (distance <= _chaseRadius)
            {
                near++;
            }
            else
            {
                farthest = Math.Max(farthest, distance);
            }
        }
        var seconds = Time.time - _chaseStart;
        // An expected count of 0 or less reports done at once.
        var state = near >= _chaseExpected ? "done" : seconds >= 45 ? "done-timeout" : "waiting";
        return state + ";seconds=" + seconds.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) +
            ";near=" + near + ";alive=" + alive + ";not_arrived=" + (alive - near) +
            ";farthest_m=" + farthest.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Renderers are restored before the list is cleared. _host is cleared before SyncGlobals runs,
    /// so that call sees the non-host state.
    /// </summary>
    internal void EndLevel()
    {
        foreach (var entry in _enemies)
        {
            Release(entry, entry.Enemy != null);
        }
        ThrottledSyncs.Clear();
        _host = false;
        SyncGlobals();
        _enemies.Clear();
        _budgetManager = IntPtr.Zero;
        _vanillaBudgets = null;
        Probe.ThrottledSyncs = Probe.FarSkins = Probe.Enemies = 0;
    }

    /// <summary>
    /// A snapshot taken at spawn. Quality and MotionVectors are index-aligned with Skins, so
    /// SetSkins can restore each renderer's own original settings.
    /// </summary>
    private sealed class Entry
    {
        internal readonly EnemyAgent Enemy;
        internal readonly IntPtr Key;
        internal readonly IntPtr Sync;
        internal readonly SkinnedMeshRenderer[] Skins;
        internal readonly SkinQuality[] Quality;
        internal readonly bool[] MotionVectors;
        internal bool FarSkin;

        internal Entry(EnemyAgent enemy, IntPtr sync, SkinnedMeshRenderer[] skins)
        {
            Enemy = enemy;
            Key = enemy.Pointer;
            Sync = sync;
            Skins = skins;
            Quality = new SkinQuality[skins.Length];
            MotionVectors = new bool[skins.Length];
            for (var i = 0; i < skins.Length; i++)
            {
                Quality[i] = skins[i].quality;
                MotionVectors[i] = skins[i].skinnedMotionVectors;
            }
        }
    }

    /// <summary>
    /// Static set of sync pointers, shared across instances and emptied by EndLevel.
    /// </summary>
    internal static readonly HashSet<IntPtr> ThrottledSyncs = new();
    /// <summary>
    /// The most recently constructed instance. ChaseState reads it.
    /// </summary>
    internal static CrowdLoad Current;
}
