// Stand-in for the game's AI graph (AIGraph): course nodes joined by portals, and the course graph's
// reachable-enemy query.
using Enemies;
using EnemyList = Il2CppSystem.Collections.Generic.List<Enemies.EnemyAgent>;

namespace AIGraph;

public partial class AIG_CourseNode : Il2CppSystem.Object
{
    public AIG_CourseNode(IntPtr pointer) : base(pointer) { }
    public AIG_CourseNode() { }

    public EnemyList m_enemiesInNode { get => Get<EnemyList>(); set => Set(value); }
}

public partial class AIG_CoursePortal : Il2CppSystem.Object
{
    public AIG_CoursePortal(IntPtr pointer) : base(pointer) { }
    public AIG_CoursePortal() { }
}

public partial class AIG_CourseGraph : Il2CppSystem.Object
{
    public AIG_CourseGraph(IntPtr pointer) : base(pointer) { }
    public AIG_CourseGraph() { }

    /// <summary>The living enemies that stand in the node.</summary>
    public static EnemyList GetReachableEnemiesInNodes(AIG_CourseNode sourceNode, int maxSearchDepth)
    {
        var found = new EnemyList();
        var standing = sourceNode?.m_enemiesInNode;
        for (var i = 0; standing != null && i < standing.Count; i++)
            if (standing[i].Alive) found.Add(standing[i]);
        return found;
    }
}
