using System;
using Enemies;
using Player;
using SNetwork;
using UnityEngine;
using UnityEngine.AI;

namespace ForgePerformance.Crowd;

internal sealed partial class CrowdLoad
{
    /// <summary>
    /// Drops the enemy's entry and its throttled sync. Far skins are put back only while the enemy
    /// still exists; a destroyed one is matched by its pointer.
    /// </summary>
    internal void Died(EnemyAgent enemy)
    {
        if (enemy is null)
        {
            return;
        }
        for (var i = _enemies.Count - 1; i >= 0; i--)
        {
            var entry = _enemies[i];
            if (entry.Key != enemy.Pointer)
            {
                continue;
            }
            Release(entry, entry.Enemy != null);
            ThrottledSyncs.Remove(entry.Sync);
            _enemies.RemoveAt(i);
        }
    }

    private void SlowTick()
    {
        _host = SNet.IsMaster;
        Probe.HostNow = _host;
        var player = PlayerManager.GetLocalPlayerAgent();
        // Without a local player there is no distance, so every enemy counts as near.
        var far = CrowdSwitches.FarSkinQuality && player != null;
        // The host sends the syncs, so only a client throttles them.
        var throttle = CrowdSwitches.ClientHiddenSyncThrottle && !_host && player != null;
        var farSkins = 0;
        for (var i = _enemies.Count - 1; i >= 0; i--)
        {
            var entry = _enemies[i];
            // An enemy destroyed without dying leaves nothing to restore.
            if (entry.Enemy == null)
            {
                ThrottledSyncs.Remove(entry.Sync);
                _enemies.RemoveAt(i);
                continue;
            }
            var distance = player == null ? 0f : Vector3.Distance(entry.Enemy.Position, player.Position);
            var wantFar = far && distance > _settings.FarSkinDistance;
            if (wantFar != entry.FarSkin)
            {
                SetSkins(entry, wantFar);
            }
            if (entry.FarSkin)
            {
                farSkins++;
            }
            if (entry.Sync == IntPtr.Zero)
            {
                continue;
            }
            // Out of sight means the culler does not show the enemy this frame.
            var culler = entry.Enemy.MovingCuller;
            if (throttle && distance > _settings.HiddenSyncDistance && (culler == null || !culler.IsShown))
            {
                ThrottledSyncs.Add(entry.Sync);
            }
            else
            {
                ThrottledSyncs.Remove(entry.Sync);
            }
        }
        Probe.Enemies = _enemies.Count;
        Probe.FarSkins = farSkins;
        Probe.ThrottledSyncs = ThrottledSyncs.Count;
        SyncGlobals();
    }

    /// <summary>
    /// The globals are host-side: each is written while its switch is on and this machine is the
    /// host, and the game's value, read before the first write, goes back otherwise.
    /// </summary>
    private void SyncGlobals()
    {
        var manager = EnemyUpdateManager.Current;
        if (_host && CrowdSwitches.UpdateBudgets && manager != null)
        {
            // A manager made since the last write has the game's budgets, so it is read and
            // written again.
            if (!_budgetsApplied || _budgetManager != manager.Pointer)
            {
                if (_vanillaBudgets == null || _budgetManager != manager.Pointer)
                {
                    _vanillaBudgets = ReadBudgets(manager);
                    _budgetManager = manager.Pointer;
                }
                WriteBudgets(manager, _budgets);
                _budgetsApplied = true;
                _budgetWrites++;
            }
        }
        else if (_budgetsApplied)
        {
            // A manager that is gone or replaced keeps its own budgets.
            if (manager != null && manager.Pointer == _budgetManager)
            {
                WriteBudgets(manager, _vanillaBudgets!);
            }
            _budgetsApplied = false;
        }

        // The wanted values are read each time, so a change through the control channel applies
        // at the next slow tick.
        var avoidance = (ObstacleAvoidanceType)CrowdSwitches.AvoidanceType;
        if (_host && CrowdSwitches.AvoidanceQuality)
        {
            if (!_avoidanceApplied)
            {
                _vanillaAvoidance = _appliedAvoidance = EnemyAI.s_defaultAvoidanceType;
                _avoidanceApplied = true;
            }
            if (_appliedAvoidance != avoidance)
            {
                EnemyAI.s_defaultAvoidanceType = avoidance;
                // New agents take the default; those already walking are moved over here.
                Retype(_appliedAvoidance, avoidance);
                _appliedAvoidance = avoidance;
                _avoidanceWrites++;
            }
        }
        else if (_avoidanceApplied)
        {
            EnemyAI.s_defaultAvoidanceType = _vanillaAvoidance;
            Retype(_appliedAvoidance, _vanillaAvoidance);
            _avoidanceApplied = false;
        }

        var iterations = CrowdSwitches.PathfindingIterationsPerFrame;
        if (_host && CrowdSwitches.PathfindingIterations)
        {
            if (!_pathApplied)
            {
                _vanillaPath = _appliedPath = NavMesh.pathfindingIterationsPerFrame;
                _pathApplied = true;
            }
            if (_appliedPath != iterations)
            {
                NavMesh.pathfindingIterationsPerFrame = _appliedPath = iterations;
                _pathWrites++;
            }
        }
        else if (_pathApplied)
        {
            NavMesh.pathfindingIterationsPerFrame = _vanillaPath;
            _pathApplied = false;
        }
    }
}
