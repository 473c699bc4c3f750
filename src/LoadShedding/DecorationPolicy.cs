/*
 * Pure helpers that cap effect lifetimes, test squared distances and count decorative lights
 * against a limit.
 */
using System;

namespace ForgePerformance.LoadShedding;

/// Limits for decorative effect lifetimes, distances and light counts.
internal static class DecorationPolicy
{
    internal static float Lifetime(float original, float maximum)
    {
        // Both inputs must be finite and positive; the result is the smaller one, so 5 with
        // maximum 2 gives 2.
        if (!float.IsFinite(original) || original <= 0) throw new ArgumentOutOfRangeException(nameof(original));
        if (!float.IsFinite(maximum) || maximum <= 0) throw new ArgumentOutOfRangeException(nameof(maximum));
        return Math.Min(original, maximum);
    }
    /// <summary>
    /// Compares against the squared limit; a NaN or infinite distance is never beyond.
    /// </summary>
    internal static bool Beyond(float squaredDistance, float limit) => float.IsFinite(squaredDistance) && squaredDistance > limit * limit;
    /// <summary>
    /// Non-decorative lights are always kept and never counted. Each decorative call increments
    /// count, so with limit 2 the first two are kept and the third is dropped.
    /// </summary>
    internal static bool KeepLight(bool decorative, ref int count, int limit) => !decorative || count++ < limit;
}
