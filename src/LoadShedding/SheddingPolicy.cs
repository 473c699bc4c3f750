/*
 * Decides how much optional per-frame work may run: a counted budget that refuses once its limit
 * is hit, a capped corpse lifetime, an ambient update throttled to at most one step per interval,
 * and a bounded list of ragdolls that evicts the oldest when full. The SheddingPolicy methods hold
 * no state of their own, so callers keep the used count and accumulated time between frames and
 * pass them by ref. RagdollOrder keeps its identities packed at the front of its array in
 * admission order.
 */
using System;

namespace ForgePerformance.LoadShedding;

/// <summary>Deterministic schedule decisions for shedding optional per-frame work.</summary>
internal static class SheddingPolicy
{
    internal const float AmbientIntervalSeconds = 1f / 15f;
    internal const int RagdollLimit = 12;
    internal const int WindCapacity = 64;
    internal const int InitialAffectorCapacity = 4096;

    /// <summary>
    /// Leaves used unchanged once the limit is reached, so with limit 3 the fourth call returns
    /// false until the caller resets used.
    /// </summary>
    internal static bool ConsumeShell(ref int used, int limit)
    {
        if (used >= limit)
        {
            return false;
        }

        used++;
        return true;
    }

    internal static float CorpseLifetime(float originalDelay, float originalDuration, float maximum)
    {
        if (!float.IsFinite(originalDelay) || originalDelay < 0f)
        {
            throw new ArgumentOutOfRangeException(nameof(originalDelay));
        }

        if (!float.IsFinite(originalDuration) || originalDuration < 0f)
        {
            throw new ArgumentOutOfRangeException(nameof(originalDuration));
        }

        if (!float.IsFinite(maximum) || maximum <= 0f)
        {
            throw new ArgumentOutOfRangeException(nameof(maximum));
        }

        // Adds in double before capping, so delay 2 and duration 5 with maximum 4 give 4.
        return (float)Math.Min((double)originalDelay + originalDuration, maximum);
    }

    internal static bool AmbientStep(ref float accumulated, float deltaTime,
        out float grantedDelta, float interval = AmbientIntervalSeconds)
    {
        if (!float.IsFinite(deltaTime) || deltaTime < 0f)
        {
            throw new ArgumentOutOfRangeException(nameof(deltaTime));
        }

        if (!float.IsFinite(accumulated) || accumulated < 0f)
        {
            throw new ArgumentOutOfRangeException(nameof(accumulated));
        }

        // The interval can be lengthened but never set below the default fifteenth of a second.
        if (!float.IsFinite(interval) || interval < AmbientIntervalSeconds)
        {
            throw new ArgumentOutOfRangeException(nameof(interval));
        }

        accumulated += deltaTime;
        grantedDelta = 0f;
        if (accumulated < interval)
        {
            return false;
        }

        // The grant is capped at one default interval, so a 0.5 s stall still yields only 1/15 s,
        // and resetting accumulated discards the surplus.
        grantedDelta = Math.Min(accumulated, AmbientIntervalSeconds);
        accumulated = 0f;
        return true;
    }
}

/// <summary>Bounded oldest-first admission order for active ragdolls.</summary>
internal sealed class RagdollOrder
{
    private readonly IntPtr[] _values;

    internal int Count { get; private set; }

    internal RagdollOrder(int capacity = SheddingPolicy.RagdollLimit)
    {
        if (capacity <= 0 || capacity > SheddingPolicy.RagdollLimit)
        {
            throw new ArgumentOutOfRangeException(nameof(capacity));
        }

        _values = new IntPtr[capacity];
    }

    /// <summary>Admits a ragdoll, returning the displaced oldest native identity when full.</summary>
    internal IntPtr Enabled(IntPtr value)
    {
        if (value == IntPtr.Zero)
        {
            throw new ArgumentException("A ragdoll must have a nonzero native identity.", nameof(value));
        }

        // An identity that is already admitted returns zero and is not added again, so it never
        // fills two slots.
        for (var index = 0; index < Count; index++)
        {
            if (_values[index] == value)
            {
                return IntPtr.Zero;
            }
        }

        var displaced = IntPtr.Zero;
        if (Count == _values.Length)
        {
            displaced = _values[0];
            // Drops slot 0 and shifts the rest left, so the new value is appended at the last
            // slot.
            Array.Copy(_values, 1, _values, 0, --Count);
        }

        _values[Count++] = value;
        return displaced;
    }

    /// <summary>Drops a ragdoll that was disabled or hidden; the others keep their order.</summary>
    internal void Disabled(IntPtr value)
    {
        // Only the first Count slots are searched, so an unknown identity is ignored.
        var index = Array.IndexOf(_values, value, 0, Count);
        if (index < 0)
        {
            return;
        }

        // Closes the gap, then zeroes the freed slot past Count.
        Array.Copy(_values, index + 1, _values, index, --Count - index);
        _values[Count] = IntPtr.Zero;
    }

    internal void Clear()
    {
        Array.Clear(_values, 0, Count);
        Count = 0;
    }
}
