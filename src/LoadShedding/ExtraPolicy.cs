namespace ForgePerformance.LoadShedding;

/// <summary>Decision predicates for the light-shadow, decal-aging and debris-stall extras.</summary>
internal static class ExtraPolicy
{
    internal const float ShadowDistanceFloor = 20f;
    internal const float DecayClearDelay = 5f;
    internal const float DebrisFreezeMinimum = 3f;
    internal const float DebrisFreezeMaximum = 5f;
    internal const float DebrisRetryDelay = 1f;
    internal const int DebrisMaximumRetries = 3;
    /// <summary>
    /// A squared speed of 0.25 means a speed of 0.5. Comparing squares avoids taking a square root.
    /// </summary>
    internal const float DebrisRestSpeedSquared = 0.25f;
    // Smallest duration kept for a recycled timer, and the margin its delay keeps below the cap.
    // Above the 1/60 s frame tick.
    internal const float MinimumRecycleDuration = 0.05f;

    /// <summary>The adjusted shadow distance: unchanged when the factor is 1, when the light is within
    /// the floor, or when the original is not finite; otherwise the reduction toward
    /// <paramref name="factor"/> clamped into [floor, original].</summary>
    internal static float ShadowDistance(float original, float factor)
    {
        // Non-finite or short distances return before the factor is checked, so a bad factor is
        // only rejected for lights beyond the floor. Example: 100 at factor 0.5 gives 50, while 30
        // at 0.5 gives 15, which is clamped up to 20.
        if (!float.IsFinite(original) || original <= ShadowDistanceFloor) return original;
        if (!float.IsFinite(factor) || factor <= 0f || factor > 1f)
            throw new ArgumentOutOfRangeException(nameof(factor));
        return Math.Min(original, Math.Max(ShadowDistanceFloor, original * factor));
    }

    /// <summary>The delay and duration for a recycled timer: a pair that already fits within
    /// <paramref name="cap"/> is returned unchanged, otherwise both are shortened so that together
    /// they fit within it.</summary>
    internal static void RecycleTimer(float delay, float duration, float cap,
        out float newDelay, out float newDuration)
    {
        if (!float.IsFinite(delay) || delay < 0f) throw new ArgumentOutOfRangeException(nameof(delay));
        if (!float.IsFinite(duration) || duration < 0f) throw new ArgumentOutOfRangeException(nameof(duration));
        if (!float.IsFinite(cap) || cap <= 0f) throw new ArgumentOutOfRangeException(nameof(cap));
        // Example: delay 2, duration 3, cap 1 gives a delay of min(2, 0.95) = 0.95 and a duration
        // of max(0.05, 0.05) = 0.05, which sum to exactly 1.
        if (delay + duration <= cap) { newDelay = delay; newDuration = duration; return; }
        newDelay = Math.Min(delay, Math.Max(0f, cap - MinimumRecycleDuration));
        // Keeps delay + duration within the cap.
        newDuration = Math.Min(duration, Math.Max(MinimumRecycleDuration, cap - newDelay));
    }

    /// <summary>Whether a scheduled freeze should wait: the body must still be awake and moving faster
    /// than the rest speed, and the retry budget unspent.</summary>
    internal static bool DebrisShouldWait(bool awake, float speedSquared, int attempts)
        => awake && speedSquared > DebrisRestSpeedSquared && attempts < DebrisMaximumRetries;
}
