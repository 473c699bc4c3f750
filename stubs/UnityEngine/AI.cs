// Stand-in for UnityEngine.AI: the NavMesh pathfinding budget and NavMeshAgent's avoidance quality.
namespace UnityEngine.AI;

public enum ObstacleAvoidanceType
{
    NoObstacleAvoidance, LowQualityObstacleAvoidance, MedQualityObstacleAvoidance,
    GoodQualityObstacleAvoidance, HighQualityObstacleAvoidance,
}

public sealed partial class NavMesh : Il2CppSystem.Object
{
    public NavMesh(IntPtr pointer) : base(pointer) { }

    public NavMesh() { }

    public static int pathfindingIterationsPerFrame { get; set; } = 100;
}

public sealed partial class NavMeshAgent : Behaviour
{
    public NavMeshAgent(IntPtr pointer) : base(pointer) { }

    public NavMeshAgent() { }

    public ObstacleAvoidanceType obstacleAvoidanceType { get => Get(ObstacleAvoidanceType.HighQualityObstacleAvoidance); set => Set(value); }
}
