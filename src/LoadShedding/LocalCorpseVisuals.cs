/*
 * Hides the renderers and colliders of dead enemies once a lifetime has passed, spreading the work
 * over frames and undoing only its own changes. Schedule snapshots a corpse's parts and queues the
 * corpse by deadline, indexed both by death state and by enemy. Tick moves due entries into a
 * hiding list and works through that list under per-call budgets. Removal only flags an entry, and
 * the queue and list then skip it. BeforeEnemySetup and EndLevel restore the saved state before
 * tracking ends.
 */
using System;
using System.Collections.Generic;
using Agents;
using Enemies;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.Rendering;

namespace ForgePerformance.LoadShedding;

internal sealed class LocalCorpseVisuals {
    internal const int CheckBudget = 64;
    /// <summary>
    /// Counts renderer slots visited per Tick across all entries, and skipped renderers count
    /// against it too.
    /// </summary>
    internal const int RendererBudget = 128;
    /// <summary>
    /// Ordered by deadline, with the scheduling counter breaking ties so that two corpses due at
    /// the same time leave in the order they were scheduled.
    /// </summary>
    private readonly PriorityQueue<Entry, (float Due, long Order)> _due = new();
    private readonly List<Entry> _hiding = new(128);
    /// <summary>
    /// Holds one entry per death state; _enemies maps the same entries by enemy so that an enemy
    /// being set up again can be found.
    /// </summary>
    private readonly Dictionary<IntPtr, Entry> _states = [];
    private readonly Dictionary<IntPtr, Entry> _enemies = [];
    private readonly float _lifetime;

    private long _order;
    internal long Seen, Hidden, RendererChanges, Restored, Checks;
    internal float MaximumHideLateness;

    internal LocalCorpseVisuals(float lifetime) => _lifetime = lifetime;

    internal void BeginLevel() {
        Seen = Hidden = RendererChanges = Restored = Checks = 0;
        MaximumHideLateness = 0;
        _due.Clear();
        _hiding.Clear();
    }

    /// <summary>
    /// Does nothing while a non-stale entry exists for this state, or when the enemy is missing or
    /// alive; a stale entry is dropped and replaced.
    /// </summary>
    internal void Schedule(ES_Dead state, float originalDelay, float originalDuration) {
        if (_states.TryGetValue(state.Pointer, out var previous)) {
            if (!Stale(previous)) {
                return;
            }
            Remove(previous);
        }
        var enemy = state.m_enemyAgent;
        if (enemy is null || enemy.Alive) {
            return;
        }
        var lifetime = SheddingPolicy.CorpseLifetime(originalDelay, originalDuration, _lifetime);
        var renderers = enemy.GetComponentsInChildren<Renderer>(true);
        var parts = new Part[renderers.Length];
        for (var i = 0; i < parts.Length; i++) {
            parts[i] = new Part(renderers[i], renderers[i].enabled);
        }
        var colliders = enemy.GetComponentsInChildren<Collider>(true);
        var solids = new Solid[colliders.Length];
        for (var i = 0; i < solids.Length; i++) {
            solids[i] = new Solid(colliders[i], colliders[i].enabled);
        }
        var deadline = Time.time + lifetime;
        var entry = new Entry(state, enemy, parts, solids, deadline);
        _due.Enqueue(entry, (deadline, _order++));
        _states.Add(state.Pointer, entry);
        // The indexer overwrites, so if two states name one enemy, the newer entry wins this map.
        _enemies[enemy.Pointer] = entry;
        Seen++;
    }

    internal void Tick(float now) {
        while (_due.TryPeek(out var entry, out var priority) && priority.Due <= now) {
            _due.Dequeue();
            if (!entry.Removed) _hiding.Add(entry);
        }

        if (_hiding.Count == 0) return;
        var checks = CheckBudget;
        var renderers = RendererBudget;
        // Compact in place so that a bounded pass can resume from the first
        // unexamined entry without allocating.
        var write = 0;
        for (var read = 0; read < _hiding.Count; read++) {
            var entry = _hiding[read];
            if (entry.Removed) continue;
            // Once either budget is spent, the remaining entries are only shifted down, so the
            // next Tick starts with them.
            if (checks == 0 || renderers == 0) {
                _hiding[write++] = entry;
                continue;
            }
            checks--;
            Checks++;
            if (Stale(entry)) {
                Remove(entry);
                continue;
            }
            // NextPart persists between calls, so a corpse with 200 renderers gets 128 visited on
            // this Tick and the other 72 on a later one, after passing the stale check again.
            while (entry.NextPart < entry.Parts.Length && renderers > 0) {
                ref var part = ref entry.Parts[entry.NextPart++];
                renderers--;
                // Skips destroyed renderers, ones that started disabled and ones something else
                // has since disabled, so OurHidden marks only what this class turned off.
                if (part.Renderer == null || !part.OriginallyEnabled || !part.Renderer.enabled) continue;
                part.Renderer.enabled = false;
                part.OurHidden = true;
                RendererChanges++;
                if (part.Renderer.shadowCastingMode != ShadowCastingMode.Off) {
                    part.Shadow = part.Renderer.shadowCastingMode;
                    part.OurShadowOff = true;
                    part.Renderer.shadowCastingMode = ShadowCastingMode.Off;
                }
                if (!entry.Changed) {
                    entry.Changed = true;
                    Hidden++;
                }
            }
            // Colliders are turned off only after every renderer has been visited, and only if at
            // least one renderer was actually hidden.
            if (entry.NextPart == entry.Parts.Length) {
                if (entry.Changed) {
                    MaximumHideLateness = Math.Max(MaximumHideLateness, now - entry.Deadline);
                    for (var i = 0; i < entry.Solids.Length; i++) {
                        ref var solid = ref entry.Solids[i];
                        if (solid.Collider != null && solid.OriginallyEnabled && solid.Collider.enabled) {
                            solid.Collider.enabled = false;
                            solid.OurOff = true;
                        }
                    }
                    LoadSheddingController.RefreshShadow(entry.Enemy);
                }
                // A finished entry leaves the hiding list but stays in both maps, so it can still
                // be restored later.
                continue;
            }
            _hiding[write++] = entry;
        }
        _hiding.RemoveRange(write, _hiding.Count - write);
    }

    private static bool Stale(Entry entry) =>
        entry.Enemy == null || entry.Enemy.m_isBeingDestroyed || entry.Enemy.Alive ||
        entry.State.m_didHide;

    internal void NativeHidden(ES_Dead state) {
        if (_states.TryGetValue(state.Pointer, out var entry)) {
            Remove(entry);
        }
    }

    /// <summary>
    /// Puts back the original renderer, shadow and collider state before the enemy is set up again,
    /// then forgets the entry.
    /// </summary>
    internal void BeforeEnemySetup(EnemyAgent enemy) {
        if (!_enemies.TryGetValue(enemy.Pointer, out var entry)) return;
        Restore(entry);
        Remove(entry);
    }

    /// <summary>
    /// Restores each tracked corpse whose enemy still exists and was not hidden by the game. A
    /// failure on one entry does not stop the others, and the first error is rethrown after all
    /// state is cleared.
    /// </summary>
    internal void EndLevel() {
        Exception? first = null;
        foreach (var entry in _states.Values) {
            try {
                if (entry.Enemy != null && !entry.State.m_didHide) {
                    Restore(entry);
                }
            } catch (Exception error) {
                first ??= error;
            }
        }
        _due.Clear();
        _hiding.Clear();
        _states.Clear();
        _enemies.Clear();
        if (first != null) {
            throw first;
        }
    }

    /// <summary>
    /// Touches only parts flagged as changed by this class, and puts a shadow mode back only if it
    /// is still Off. Restored counts entries that had at least one renderer put back.
    /// </summary>
    private void Restore(Entry entry) {
        var changed = false;
        for (var i = 0; i < entry.Solids.Length; i++) {
            ref var solid = ref entry.Solids[i];
            if (!solid.OurOff || solid.Collider == null) continue;
            solid.Collider.enabled = solid.OriginallyEnabled;
            solid.OurOff = false;
        }
        for (var i = 0; i < entry.Parts.Length; i++) {
            ref var part = ref entry.Parts[i];
            if (part.OurHidden && part.Renderer != null) {
                part.Renderer.enabled = part.OriginallyEnabled;
                part.OurHidden = false;
                changed = true;
                if (part.OurShadowOff && part.Renderer.shadowCastingMode == ShadowCastingMode.Off) {
                    part.Renderer.shadowCastingMode = part.Shadow;
                }
                part.OurShadowOff = false;
            }
        }
        if (changed) {
            Restored++;
            LoadSheddingController.RefreshShadow(entry.Enemy);
        }
    }

    /// <summary>
    /// Setting Removed is what makes the copies still held in the queue and the hiding list be
    /// skipped, since neither of them is searched here.
    /// </summary>
    private void Remove(Entry entry) {
        entry.Removed = true;
        _states.Remove(entry.State.Pointer);
        _enemies.Remove(entry.Enemy.Pointer);
    }

    private struct Part {
        internal readonly Renderer Renderer;
        internal readonly bool OriginallyEnabled;
        internal bool OurHidden, OurShadowOff;
        internal ShadowCastingMode Shadow;

        internal Part(Renderer renderer, bool enabled) {
            Renderer = renderer;
            OriginallyEnabled = enabled;
        }
    }

    private struct Solid {
        internal readonly Collider Collider;
        internal readonly bool OriginallyEnabled;
        internal bool OurOff;

        internal Solid(Collider collider, bool enabled) {
            Collider = collider;
            OriginallyEnabled = enabled;
        }
    }

    private sealed class Entry(
        ES_Dead state, EnemyAgent enemy, Part[] parts, Solid[] solids, float deadline) {
        internal readonly float Deadline = deadline;
        internal readonly ES_Dead State = state;
        internal readonly EnemyAgent Enemy = enemy;
        internal readonly Part[] Parts = parts;
        internal readonly Solid[] Solids = solids;
        internal int NextPart;
        internal bool Changed, Removed;
    }
}
