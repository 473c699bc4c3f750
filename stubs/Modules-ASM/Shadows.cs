// Stand-in for the game's shadow pass (ShadowUtility) over enemy cull buckets: a light drawing a bucket
// switches its shadow on, and once a second switches it off and on again.
using CullingSystem;
using UnityEngine;
using UnityEngine.Rendering;
using Cullables = Il2CppSystem.Collections.Generic.List<CullingSystem.C_Cullable>;

public static partial class ShadowUtility
{
    public const float ShadowRefreshSeconds = 1f;

    /// <summary>Injects the shadow casters of both lists into the light's command buffer.</summary>
    public static void InjectDrawCommands(CommandBuffer cmd, Material material, Cullables cullables, Cullables additionalCullables, bool renderAll)
    {
        foreach (var list in new[] { cullables, additionalCullables })
            for (var i = 0; list != null && i < list.Count; i++)
                if (list[i]?.TryCast<C_MovingCuller_Cullbucket>() is { } bucket) bucket.DrawShadow();
    }
}

namespace CullingSystem
{
    public partial class C_MovingCuller_Cullbucket
    {
        /// <summary>Times the shadow was switched off and on again.</summary>
        public int shadowFlips { get => Get(0); set => Set(value); }

        internal void DrawShadow()
        {
            if (hasShadowsEnabled && Clock.Time - shadowEnabledTime < ShadowUtility.ShadowRefreshSeconds) return;
            if (hasShadowsEnabled) shadowFlips++;
            hasShadowsEnabled = true;
            shadowEnabledTime = Clock.Time;
        }
    }
}
