/*
 * Holds an immutable snapshot of load-shedding options: mostly on/off flags, many followed by a
 * numeric limit, factor, duration or distance, plus six budget strings. Because it is a record
 * with init-only properties, values are fixed once the object is built, two instances compare
 * equal when all their property values match, and a changed copy can be made with a with
 * expression. The only computed member, CrowdHooks, merges seven of the flags into one switch.
 */
namespace ForgePerformance.LoadShedding;

internal sealed record SheddingSettings
{
    internal bool CorpseShadows { get; init; }
    internal bool FastCorpseHide { get; init; }
    /// <summary>
    /// Numeric members have no range checks or defaults here, so any value the initializer supplies
    /// is kept as is, including zero or a negative number; an omitted one stays at 0.
    /// </summary>
    internal float CorpseLifetime { get; init; }
    internal bool RagdollCap { get; init; }
    internal int RagdollLimit { get; init; }
    internal bool WindCapacityProtection { get; init; }
    internal bool WindNearest { get; init; }
    internal int WindLimit { get; init; }
    internal bool GardenShadows { get; init; }
    internal bool AmbientParticles { get; init; }
    internal bool AmbientDustOff { get; init; }
    internal bool VisorLiquidOff { get; init; }
    internal float ParticleFactor { get; init; }
    internal int ParticleHz { get; init; }
    internal bool ShellEjection { get; init; }
    internal int ShellLimit { get; init; }
    internal bool DroppedMagazineCleanup { get; init; }
    internal float DroppedMagazineSeconds { get; init; }
    internal bool SpentFogRepellerCleanup { get; init; }
    internal bool DecorationShadows { get; init; }
    internal bool CombatDecals { get; init; }
    internal int DecalLimit { get; init; }
    internal float DecalLifetime { get; init; }
    internal bool DecorationCulling { get; init; }
    internal float CullDistance { get; init; }
    internal bool DecorationLights { get; init; }
    internal int LightLimit { get; init; }
    internal bool DecorationAnimation { get; init; }
    internal bool ShadowDistance { get; init; }
    internal float ShadowDistanceFactor { get; init; }
    internal bool SoftParticlesOff { get; init; }
    internal bool LeakCleanup { get; init; }
    internal bool SummaryLog { get; init; }
    internal bool DecayCleanup { get; init; }
    internal bool DebrisFreeze { get; init; }
    internal bool GlueSoundRecycle { get; init; }
    internal bool StackTraceTrim { get; init; }
    internal bool GuiMirrorOff { get; init; }
    internal bool LowQualitySpitter { get; init; }
    internal bool CorpseRecycle { get; init; }
    internal float CorpseRecycleSeconds { get; init; }
    internal bool MeleePacketReuse { get; init; }
    internal bool IrfWorldCameraOnly { get; init; }
    internal bool IrfOffscreenSkip { get; init; }
    internal bool IrfPhysicsHalfRate { get; init; }
    internal bool TentacleLimitErrorFold { get; init; }
    internal bool RagdollNodeRefresh { get; init; }
    internal bool ClosedDoorDepthLimit { get; init; }
    internal int ClosedDoorDepth { get; init; }
    internal bool TextureStreamingOff { get; init; }
    /// <summary>
    /// Unlike most numeric members, JobWorkerLimit has no on/off flag beside it.
    /// </summary>
    internal int JobWorkerLimit { get; init; }
    internal bool VoiceRestartGuard { get; init; }
    internal bool VoiceFrameSkipFilter { get; init; }
    internal float VoiceFrameSkipSeconds { get; init; }
    internal bool LightningPreload { get; init; }
    internal bool ShadowProxyHold { get; init; }
    internal bool SetupRendererLookup { get; init; }
    internal bool SpawnFrameDefer { get; init; }
    internal bool FarSkinQuality { get; init; }
    internal float FarSkinDistance { get; init; }
    internal bool ClientHiddenSyncThrottle { get; init; }
    internal float HiddenSyncDistance { get; init; }
    internal int HiddenSyncInterval { get; init; }
    internal bool UpdateBudgets { get; init; }
    /// <summary>
    /// The budget strings default to the empty string rather than null, so an initializer that
    /// omits them still leaves a non-null value; nothing here parses or checks their contents.
    /// </summary>
    internal string BudgetBehaviour { get; init; } = "";
    internal string BudgetDetection { get; init; } = "";
    internal string BudgetNetwork { get; init; } = "";
    internal string BudgetLocomotion { get; init; } = "";
    internal string BudgetFixedLocomotion { get; init; } = "";
    internal string BudgetNodes { get; init; } = "";
    internal bool AvoidanceQuality { get; init; }
    internal int AvoidanceType { get; init; }
    internal bool PathfindingIterations { get; init; }
    internal int PathfindingIterationsPerFrame { get; init; }
    internal bool Probe { get; init; }
    internal float ProbeSeconds { get; init; }

    /// <summary>
    /// Recomputed on every read from the current flag values, so it needs no storage and cannot
    /// fall out of step with them. It is true when any one of the seven flags is set and ignores
    /// the numeric members: a ProbeSeconds of 5 with Probe false adds nothing.
    /// </summary>
    internal bool CrowdHooks => Probe || SpawnFrameDefer || FarSkinQuality || ClientHiddenSyncThrottle || UpdateBudgets || AvoidanceQuality || PathfindingIterations;
}
