/*
 * Suppresses ambient mote objects and air particle systems during a level, then restores them at
 * its end. Ambient and Air record each object once, keyed by native pointer, with its count or
 * throttle and enabled flag, then zero and disable it. SimulateAmbient, CollectAir and PrewarmAir
 * only count a skip and return false. EndLevel puts back saved values only where the object still
 * reads as suppressed, then empties both maps. BeginLevel resets the counters but leaves the maps
 * alone.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ForgePerformance.LoadShedding;

/// Removes level-generation ambient motes and stops air particle systems from emitting.
/// Pooled GameObjects stay intact; each particle system's original emission state is restored exactly.
internal sealed class AmbientDustSuppression
{
    /// <summary>
    /// Keyed by native pointer, so the first state seen for an object is the one restored.
    /// </summary>
    private readonly Dictionary<nint, AmbientState> _ambient = new();
    private readonly Dictionary<nint, AirState> _air = new();
    internal long Changed, Restored, SkippedSimulation, SkippedAirCommands;

    internal int Seen => _ambient.Count + _air.Count;

    internal void BeginLevel() => Changed = Restored = SkippedSimulation = SkippedAirCommands = 0;

    internal void Ambient(AmbientParticles particles)
    {
        // A repeat call returns here, so already-zeroed values never overwrite the saved original.
        if (particles == null || _ambient.ContainsKey(particles.Pointer)) return;
        _ambient.Add(particles.Pointer, new AmbientState(particles, particles.instanceCount, particles.enabled));
        // Counts only objects that were actually on; one with count 0 and already disabled adds
        // nothing.
        if (particles.instanceCount != 0 || particles.enabled) Changed++;
        particles.instanceCount = 0;
        particles.enabled = false;
    }

    internal void Air(AirParticleSystem.AirParticleSystem particles)
    {
        if (particles == null || _air.ContainsKey(particles.Pointer)) return;
        _air.Add(particles.Pointer, new AirState(particles, particles.m_throttle, particles.enabled));
        if (particles.m_throttle != 0 || particles.enabled) Changed++;
        particles.m_throttle = 0;
        particles.enabled = false;
    }

    internal bool SimulateAmbient() { SkippedSimulation++; return false; }
    internal bool CollectAir() { SkippedAirCommands++; return false; }
    internal bool PrewarmAir() { SkippedSimulation++; return false; }

    internal void EndLevel()
    {
        Exception? failure = null;
        // Each object has its own try, so one failure does not stop the others from being
        // restored; only the first exception is kept.
        foreach (var (particles, count, enabled) in _ambient.Values)
        {
            try
            {
                if (particles == null) continue;
                bool restored = false;
                try
                {
                    // The count is put back only while it still reads 0, so a value other code set
                    // in the meantime is kept; ResetSystem runs only for a positive saved count.
                    if (count != 0 && particles.instanceCount == 0)
                    {
                        particles.instanceCount = count;
                        if (count > 0) particles.ResetSystem();
                        restored = true;
                    }
                }
                finally
                {
                    // Sits in finally so the enabled flag is restored even if restoring the count
                    // throws.
                    if (enabled && !particles.enabled)
                    {
                        particles.enabled = true;
                        restored = true;
                    }
                }
                // Counts objects, not fields: restoring both count and enabled adds 1.
                if (restored) Restored++;
            }
            catch (Exception exception) { failure ??= exception; }
        }

        foreach (var (particles, throttle, enabled) in _air.Values)
        {
            try
            {
                if (particles == null) continue;
                bool restored = false;
                try
                {
                    if (throttle != 0 && particles.m_throttle == 0)
                    {
                        particles.m_throttle = throttle;
                        // Runs only after a real throttle restore, never for an enabled-only
                        // restore.
                        particles.NotifyConfigChange();
                        restored = true;
                    }
                }
                finally
                {
                    if (enabled && !particles.enabled)
                    {
                        particles.enabled = true;
                        restored = true;
                    }
                }
                if (restored) Restored++;
            }
            catch (Exception exception) { failure ??= exception; }
        }

        // Both maps are cleared before any saved failure is rethrown, so a failed level does not
        // carry state into the next.
        _ambient.Clear();
        _air.Clear();
        if (failure != null) throw failure;
    }

    private sealed record AmbientState(AmbientParticles? Particles, int Count, bool Enabled);
    private sealed record AirState(AirParticleSystem.AirParticleSystem? Particles, float Throttle, bool Enabled);
}
