/*
 * Pure decision helpers: which melee packet action to take, and how to remove matching entries
 * from an indexed collection.
 */
using System;
using System.Collections.Generic;

namespace ForgePerformance.LoadShedding;

internal static class ReusePolicy {
    internal enum MeleePacketAction { Keep, Adopt, Alias }

    internal static MeleePacketAction DecideMeleePacket(IntPtr created, IntPtr shared, bool createdHasSlot) {
        if (created == IntPtr.Zero) return MeleePacketAction.Keep;
        if (shared == IntPtr.Zero) return MeleePacketAction.Adopt;
        if (created == shared || !createdHasSlot) return MeleePacketAction.Keep;
        return MeleePacketAction.Alias;
    }

    /// <summary>
    /// Walks from the last index down, so each removal leaves the indices still to be visited
    /// unchanged. With count 5 and matches at 1 and 3, it removes 3, then 1, and returns 2.
    /// </summary>
    internal static int RemoveMatching(
        int count, Func<int, IntPtr> pointerAt, Action<int> removeAt, HashSet<IntPtr> targets) {
        if (pointerAt == null) throw new ArgumentNullException("pointerAt");
        if (removeAt == null) throw new ArgumentNullException("removeAt");
        if (targets == null) throw new ArgumentNullException("targets");
        var removed = 0;
        for (var index = count - 1; index >= 0; index--) {
            var pointer = pointerAt(index);
            if (!targets.Contains(pointer)) continue;
            removeAt(index);
            removed++;
        }
        return removed;
    }
}
