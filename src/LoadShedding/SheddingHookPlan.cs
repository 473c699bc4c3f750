/*
 * Turns a SheddingSettings object into an ordered list of hook identifiers plus three flags for
 * work that no single hook id stands for. Create tests the options one by one and appends each id
 * whose condition holds. It then hands the resulting array to the private constructor, which
 * derives the flags from the same settings. Callers read HasShedding and the flags, and pass a
 * callback to Install, which receives the ids in the order they were added.
 */
using System;
using System.Collections.Generic;

namespace ForgePerformance.LoadShedding;

/// <summary>
/// Not changed after construction: the id array is assigned once and read only, and every flag is
/// computed in the constructor.
/// </summary>
internal sealed class SheddingHookPlan
{
    private readonly SheddingHookId[] _hooks;

    private SheddingHookPlan(SheddingSettings settings, SheddingHookId[] hooks)
    {
        Settings = settings;
        _hooks = hooks;
        RequiresDecorationAnimationScan = settings.DecorationAnimation;
        // JobWorkerLimit counts only above 0, since 0 leaves the game's worker count. Several
        // options here, such as TextureStreamingOff, ShadowDistance, StackTraceTrim and
        // LightningPreload, add no hook id in Create and reach the plan only through this flag.
        RequiresExtras = settings.TextureStreamingOff || settings.ShadowDistance || settings.SoftParticlesOff
                         || settings.StackTraceTrim || settings.GuiMirrorOff || settings.LowQualitySpitter
                         || settings.LeakCleanup || settings.DecayCleanup || settings.DebrisFreeze
                         || settings.GlueSoundRecycle || settings.DroppedMagazineCleanup
                         || settings.SpentFogRepellerCleanup || settings.JobWorkerLimit > 0 || settings.LightningPreload;
        RequiresCrowd = settings.CrowdHooks;
    }

    internal bool RequiresCrowd { get; }

    internal SheddingSettings Settings { get; }
    internal IReadOnlyList<SheddingHookId> Hooks => _hooks;
    internal bool RequiresDecorationAnimationScan { get; }
    internal bool RequiresExtras { get; }
    /// <summary>
    /// True when any work is planned. For example, with every option off except JobWorkerLimit set
    /// to 2, the id list is empty, but RequiresExtras still makes this true.
    /// </summary>
    internal bool HasShedding => _hooks.Length != 0 || RequiresDecorationAnimationScan || RequiresExtras
                                 || RequiresCrowd;

    /// <summary>
    /// Calls install once per planned id, in plan order; an empty plan calls it zero times. An
    /// exception thrown by install ends the loop, and the later ids are not passed on.
    /// </summary>
    internal void Install(Action<SheddingHookId> install)
    {
        if (install == null)
        {
            throw new ArgumentNullException(nameof(install));
        }

        foreach (var hook in _hooks)
        {
            install(hook);
        }
    }

    internal static SheddingHookPlan Create(SheddingSettings settings)
    {
        if (settings == null)
        {
            throw new ArgumentNullException(nameof(settings));
        }

        // 30 is only the starting capacity. The list grows to hold up to the 45 ids added below,
        // and ToArray leaves exactly as many slots as ids added.
        var hooks = new List<SheddingHookId>(30);
        // One id can serve several options, so its condition is an OR of them. Each id appears in
        // exactly one Add call, so the plan never holds a duplicate.
        Add(settings.FastCorpseHide || settings.CorpseShadows || settings.CrowdHooks, SheddingHookId.CorpseSetup);
        Add(settings.FastCorpseHide || settings.CorpseShadows || settings.CrowdHooks, SheddingHookId.DeadEnter);
        Add(settings.FastCorpseHide || settings.CorpseRecycle, SheddingHookId.CorpseMove);
        Add(settings.RagdollCap || settings.RagdollNodeRefresh, SheddingHookId.RagdollToggle);
        Add(settings.FastCorpseHide || settings.RagdollCap, SheddingHookId.DecayHidden);
        Add(settings.AmbientParticles || settings.AmbientDustOff, SheddingHookId.AmbientStart);
        Add(settings.AmbientParticles || settings.AmbientDustOff, SheddingHookId.AirStart);
        Add(settings.AmbientParticles || settings.AmbientDustOff, SheddingHookId.AmbientSystemUpdate);
        Add(settings.AmbientParticles || settings.AmbientDustOff, SheddingHookId.AmbientSystemReset);
        Add(settings.AmbientDustOff, SheddingHookId.AirCollectCommands);
        Add(settings.AmbientDustOff, SheddingHookId.AirPrewarm);
        Add(settings.VisorLiquidOff, SheddingHookId.VisorSetup);
        Add(settings.VisorLiquidOff, SheddingHookId.VisorCollectCommands);
        Add(settings.ShellEjection, SheddingHookId.ShellMove);
        Add(settings.GardenShadows, SheddingHookId.GardenEnable);
        Add(settings.GardenShadows, SheddingHookId.GardenDisable);
        Add(settings.GardenShadows, SheddingHookId.GardenShadow);
        Add(settings.DecorationCulling || settings.DecorationLights || settings.ClosedDoorDepthLimit,
            SheddingHookId.VisibilityPreCull);
        Add(settings.DecorationShadows, SheddingHookId.DecorationShadowsUpdate);
        Add(settings.CombatDecals, SheddingHookId.ImpactEffect);
        Add(settings.CombatDecals, SheddingHookId.DecalPlay);
        Add(settings.CombatDecals, SheddingHookId.DecalReturn);
        Add(settings.DecorationLights, SheddingHookId.LightCollectionScan);
        Add(settings.DecayCleanup, SheddingHookId.DecayInit);
        Add(settings.DebrisFreeze, SheddingHookId.DebrisRun);
        Add(settings.DebrisFreeze, SheddingHookId.DebrisRunAligned);
        Add(settings.LeakCleanup, SheddingHookId.LeakAfterLevel);
        Add(settings.LeakCleanup, SheddingHookId.LeakEffectLights);
        Add(settings.LeakCleanup, SheddingHookId.LeakInstancedRender);
        Add(settings.LeakCleanup, SheddingHookId.LeakEnemy);
        Add(settings.LowQualitySpitter, SheddingHookId.SpitterAwake);
        Add(settings.GlueSoundRecycle, SheddingHookId.GlueSound);
        Add(settings.GuiMirrorOff, SheddingHookId.GuiMirror);
        Add(settings.GuiMirrorOff, SheddingHookId.GuiMirrorOne);
        Add(settings.LeakCleanup, SheddingHookId.LeakTerminal);
        Add(settings.LeakCleanup, SheddingHookId.LeakScrollHeaders);
        Add(settings.MeleePacketReuse, SheddingHookId.MeleePacket);
        Add(settings.IrfWorldCameraOnly, SheddingHookId.IrfDraw);
        Add(settings.IrfOffscreenSkip, SheddingHookId.IrfLateUpdate);
        Add(settings.IrfPhysicsHalfRate, SheddingHookId.IrfPhysics);
        Add(settings.TentacleLimitErrorFold, SheddingHookId.TentacleError);
        Add(settings.DroppedMagazineCleanup, SheddingHookId.MagazineDrop);
        Add(settings.SpentFogRepellerCleanup, SheddingHookId.RepellerState);
        // Probe also turns on these two hooks, even when their own options are off.
        Add(settings.VoiceRestartGuard || settings.VoiceFrameSkipFilter || settings.Probe, SheddingHookId.VoiceRestart);
        Add(settings.ShadowProxyHold || settings.Probe, SheddingHookId.ShadowProxy);
        return new SheddingHookPlan(settings, hooks.ToArray());

        // Local helper that captures the list, so the order of the Add calls above is the order
        // Install later uses.
        void Add(bool enabled, SheddingHookId hook)
        {
            if (enabled)
            {
                hooks.Add(hook);
            }
        }
    }
}
