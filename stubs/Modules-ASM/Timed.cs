// Stand-in for the game types only the probe's timing hooks name (CrowdPatches): per-frame
// behaviours whose Update/LateUpdate the probe times, and a few timed game calls.
using UnityEngine;

public partial class ES_PathMove : ES_Base
{
    public ES_PathMove(IntPtr pointer) : base(pointer) { }
    public ES_PathMove() { }

    public void Update() { }
}

public partial class TentacleBase : MonoBehaviour
{
    public TentacleBase(IntPtr pointer) : base(pointer) { }
    public TentacleBase() { }

    public void Update() { }
    public void LateUpdate() { }
}

public partial class MovingEnemyTentacleBase : MonoBehaviour
{
    public MovingEnemyTentacleBase(IntPtr pointer) : base(pointer) { }
    public MovingEnemyTentacleBase() { }

    public void LateUpdate() { }
}

public partial class PlayerEnemyCollision : MonoBehaviour
{
    public PlayerEnemyCollision(IntPtr pointer) : base(pointer) { }
    public PlayerEnemyCollision() { }

    public void LateUpdate() { }
}

public partial class FPSCamera : MonoBehaviour
{
    public FPSCamera(IntPtr pointer) : base(pointer) { }
    public FPSCamera() { }

    public void LateUpdate() { }
    public void OnPreCull() { }
}

public partial class GPUCurvyManager : MonoBehaviour
{
    public GPUCurvyManager(IntPtr pointer) : base(pointer) { }
    public GPUCurvyManager() { }

    public void LateUpdate() { }
}

public partial class CL_ShadowAtlas : MonoBehaviour
{
    public CL_ShadowAtlas(IntPtr pointer) : base(pointer) { }
    public CL_ShadowAtlas() { }

    public void LateUpdate() { }
}

public partial class FrameRateLimiter : MonoBehaviour
{
    public FrameRateLimiter(IntPtr pointer) : base(pointer) { }
    public FrameRateLimiter() { }

    public void LateUpdate() { }
}

public partial class IndirectBatcherCamera : MonoBehaviour
{
    public IndirectBatcherCamera(IntPtr pointer) : base(pointer) { }
    public IndirectBatcherCamera() { }

    public void LateUpdate() { }
}

public partial class ControlRigLinker : MonoBehaviour
{
    public ControlRigLinker(IntPtr pointer) : base(pointer) { }
    public ControlRigLinker() { }

    public void LateUpdate() { }
}

public partial class MapDetails : MonoBehaviour
{
    public MapDetails(IntPtr pointer) : base(pointer) { }
    public MapDetails() { }

    public void LateUpdate() { }
}

public partial class Dam_SyncedDamageBase : MonoBehaviour
{
    public Dam_SyncedDamageBase(IntPtr pointer) : base(pointer) { }
    public Dam_SyncedDamageBase() { }

    // Two empty updates fold into one native body, as IL2CPP's identical-code folding does.
    [Il2CppInterop.Runtime.Il2CppBody(Shared = "empty-update")]
    public void Update() { }
}

public partial class ProjectileTargeting : MonoBehaviour
{
    public ProjectileTargeting(IntPtr pointer) : base(pointer) { }
    public ProjectileTargeting() { }

    // Two empty updates fold into one native body, as IL2CPP's identical-code folding does.
    [Il2CppInterop.Runtime.Il2CppBody(Shared = "empty-update")]
    public void Update() { }
}

public static partial class ProjectileManager
{
    /// <summary>Spawns a projectile object that seeks its target.</summary>
    public static GameObject SpawnProjectileType()
    {
        var projectile = new GameObject();
        projectile.AddComponent<ProjectileTargeting>();
        return projectile;
    }
}

public partial class CL_ShadowGenerator
{
    public void ProcessUpdates() { }
}
