/*
 * Names the points the crowd probe times, such as OwnWind, which brackets the wind guards' work in
 * WindCapacityProtection.Before.
 */
namespace ForgePerformance.Crowd;

internal enum ProbePoint
{
    EnemySpawned, OwnSetupPrefix, RagdollOn, EnemyDestroyed, WakePropagation,
    ReachableQuery, NavSwitchTransientFetch, NavSwitchPersistentFetch, LightVisible, ShadowRedraw,
    TransformSync, TransformSyncSkipped, DamageBaseUpdate, ProjectileUpdate,
    ProjectileSpawn, GameStateUpdate, GameStateFixed,
    EnemyBehaviourGroup, EnemyDetectionGroup, EnemyLocomotionGroup,
    EnemyLocomotionFixedGroup, EnemyNetworkGroup, EnemyNodeGroup, PathMoveUpdate,
    MaterialFeeder, MovingCuller, TentacleUpdate, TentacleLate, EnemyTentacleLate,
    IkLate, PlayerEnemyCollision, CameraLate, CameraPreCull, LocalPlayerUpdate,
    LocalPlayerLate, CurvyLate, ShadowAtlasLate, FrameLimiterLate, IndirectBatcherLate,
    ControlRigLate, AudioLate, MapDetailsLate, OwnIrfLateUpdate, OwnIrfDraw, OwnWind,
    IrfRendererUpdate, VoiceRestart, VoiceRestartHeldBack, VoiceFrameSkipIgnored,
    /// <summary>
    /// Count stays last: because enum values number from zero, it equals the number of named
    /// points, so per-point tables can be sized from it.
    /// </summary>
    ShadowInject, Count
}
