namespace ForgePerformance.LoadShedding;

/// <summary>
/// One id per hook class of SheddingHooks; SheddingHookPlan lists the ids one set of settings needs.
/// </summary>
internal enum SheddingHookId
{
    CorpseSetup, DeadEnter, CorpseMove, RagdollToggle, DecayHidden,
    AmbientStart, AirStart, AmbientSystemUpdate, AmbientSystemReset, AirCollectCommands, AirPrewarm,
    VisorSetup, VisorCollectCommands, ShellMove, GardenEnable, GardenDisable, GardenShadow,
    VisibilityPreCull, DecorationShadowsUpdate, ImpactEffect, DecalPlay, DecalReturn, LightCollectionScan,
    DecayInit, DebrisRun, DebrisRunAligned, LeakAfterLevel, LeakEffectLights, LeakInstancedRender, LeakEnemy,
    SpitterAwake, GlueSound, GuiMirror, GuiMirrorOne, LeakTerminal, LeakScrollHeaders, MeleePacket,
    IrfDraw, IrfLateUpdate, IrfPhysics, TentacleError, MagazineDrop, RepellerState, VoiceRestart, ShadowProxy,
}
