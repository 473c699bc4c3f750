// The crowd options (jobs 10, 46 to 51) on a stand-in level with a local player at the origin, and
// the update budget rules.
using Decals;
using Enemies;
using FX_EffectSystem;
using Player;
using SNetwork;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using Xunit;

namespace ForgePerformance.Tests;

/// <summary>
/// xUnit makes a new instance for each test, so the constructor and Dispose wrap every test in a
/// host-side game with one local player and one update manager.
/// </summary>
public sealed class CrowdTests : IDisposable
{
    private readonly List<GameObject> _made = new();
    private readonly EnemyUpdateManager _manager;

    public CrowdTests()
    {
        // Tests start as the session master; the client tests set this to false, and Dispose sets
        // it back so the next test starts the same way.
        SNet.IsMaster = true;
        Made().AddComponent<LocalPlayerAgent>();
        // The same manager is published as Current and kept in _manager, which Budgets reads.
        EnemyUpdateManager.Current = _manager = Made().AddComponent<EnemyUpdateManager>();
    }

    public void Dispose()
    {
        foreach (var made in _made) UnityEngine.Object.Destroy(made);
        SNet.IsMaster = true;
        // Clearing Current keeps a later test from finding this test's manager.
        EnemyUpdateManager.Current = null;
    }

    private GameObject Made()
    {
        var made = new GameObject();
        _made.Add(made);
        return made;
    }

    // An enemy x metres from the player, walking with the game's avoidance, with one four-bone skin.
    private EnemyAgent Enemy(float x)
    {
        var body = Made();
        var enemy = body.AddComponent<EnemyAgent>();
        enemy.Position = new Vector3(x, 0, 0);
        // The sync target starts at the enemy's own position, so a sync before the host sends
        // anything leaves the enemy where it stands.
        body.AddComponent<EnemyTransformSync>().m_targetPosition = enemy.Position;
        body.AddComponent<EnemyAI>().SetNavMeshAgent(false);
        body.AddComponent<EnemyLocomotion>();
        var mesh = new GameObject();
        mesh.transform.SetParent(body.transform);
        // Bone4 with the renderer's other defaults is the baseline that the far-skin test expects
        // to see coarsened and then restored.
        mesh.AddComponent<SkinnedMeshRenderer>().quality = SkinQuality.Bone4;
        return enemy;
    }

    private static SkinnedMeshRenderer Skin(EnemyAgent enemy) => enemy.GetComponentInChildren<SkinnedMeshRenderer>(true);

    /// <summary>
    /// Single fails the test unless there is exactly one crowd record among the load_shedding
    /// lines.
    /// </summary>
    private static string Crowd(TestHost host) => host.Lines("load_shedding").Single(line => line.Contains("\titem=crowd\t"));

    /// <summary>
    /// The four per-frame caps come back as a tuple in a fixed order, so a whole set can be
    /// compared with one Assert.Equal.
    /// </summary>
    private (int Close, int Near, int Far, int Nodes) Budgets() => (_manager.m_behaviourUpdatesClose.m_maxUpdateCountPerFrame,
        _manager.m_behaviourUpdatesNear.m_maxUpdateCountPerFrame, _manager.m_behaviourUpdatesFar.m_maxUpdateCountPerFrame,
        _manager.m_nodeUpdates.m_maxUpdateCountPerFrame);

    [Fact]
    public void SetupRendererLookupRestoresAReusedCorpse()
    {
        using var host = new TestHost("SetupRendererLookup = true\nCorpseShadows = true\nFastCorpseHide = false");
        host.EnterLevel();
        var enemy = Enemy(5);
        enemy.Setup();
        enemy.Locomotion.ChangeState(ES_StateEnum.Dead);
        // Dying turns the corpse's shadows off, because CorpseShadows is on and FastCorpseHide is
        // off.
        Assert.Equal(ShadowCastingMode.Off, Skin(enemy).shadowCastingMode);
        // The pool hands the corpse out again: its setup finds it through the lookup.
        enemy.Setup();
        Assert.Equal(ShadowCastingMode.On, Skin(enemy).shadowCastingMode);
        enemy.Locomotion.ChangeState(ES_StateEnum.Dead);
        host.LeaveLevel();
        // Leaving the level puts the shadow mode back to On, even for the corpse that died a
        // second time.
        Assert.Equal(ShadowCastingMode.On, Skin(enemy).shadowCastingMode);
    }

    [Fact]
    public void SpawnFrameDeferPutsOffTheTickOfASpawnFrame()
    {
        // Made before the plug-in, so it sets enemies up ahead of the plug-in's tick in a frame.
        var allocator = Made().AddComponent<EnemyAllocator>();
        // A blood decal past its capped lifetime: the tick returns it to its pool.
        var decal = Made().AddComponent<FX_Decal>();
        decal.gameObject.AddComponent<Decal>();
        FX_Manager.s_decalPools[FX_GroupName.Impact_Blood] = new() { decal };
        using var host = new TestHost("SpawnFrameDefer = true\nSummaryLog = true");
        host.EnterLevel();
        FX_Manager.PlayEffect(true, FX_GroupName.Impact_Blood, null, Vector3.zero, Quaternion.identity, false);
        allocator.SpawnEnemy(Enemy(5));
        allocator.SpawnEnemy(Enemy(6));
        // Both spawns land in the first spawn frame, so its tick is put off and the expired decal
        // is still playing.
        host.Frames();
        Assert.True(decal.m_playing);
        // A second spawn frame in a row runs its tick.
        allocator.SpawnEnemy(Enemy(7));
        host.Frames();
        Assert.False(decal.m_playing);
        host.LeaveLevel();
        // Only the first spawn frame was deferred, so the count is 1 and not 2.
        Assert.Contains("\tdeferred_ticks=1", Crowd(host));
    }

    [Fact]
    public void FarSkinQualityCoarsensFarEnemies()
    {
        using var host = new TestHost("FarSkinQuality = true\nFarSkinDistance = 20");
        host.EnterLevel();
        var near = Enemy(10);
        var far = Enemy(50);
        near.Setup();
        far.Setup();
        // The twenty frames give the plug-in time to sort the enemies by distance: 10 m is inside
        // FarSkinDistance = 20 and 50 m is past it.
        host.Frames(20);
        Assert.Equal((SkinQuality.Bone2, false), (Skin(far).quality, Skin(far).skinnedMotionVectors));
        Assert.Equal((SkinQuality.Bone4, true), (Skin(near).quality, Skin(near).skinnedMotionVectors));
        host.LeaveLevel();
        Assert.Equal((SkinQuality.Bone4, true), (Skin(far).quality, Skin(far).skinnedMotionVectors));
    }

    [Fact]
    public void ClientHiddenSyncThrottleSpacesFarHiddenSyncs()
    {
        using var host = new TestHost("ClientHiddenSyncThrottle = true\nHiddenSyncDistance = 30\nHiddenSyncInterval = 4");
        SNet.IsMaster = false;
        host.EnterLevel();
        var near = Enemy(10);
        var far = Enemy(100);
        near.Setup();
        far.Setup();
        // Twenty frames run before any counting, so the throttle is already in place when Followed
        // starts.
        host.Frames(20);

        // Of eight frames, how many moved the enemy to the position the host sent that frame.
        int Followed(EnemyAgent enemy)
        {
            var sync = enemy.GetComponent<EnemyTransformSync>();
            var followed = 0;
            for (var frame = 0; frame < 8; frame++)
            {
                // Each frame the host's position moves one metre, so an enemy follows only in a
                // frame where its sync is applied.
                sync.m_targetPosition += new Vector3(0, 0, 1);
                host.Frames();
                if (enemy.Position.Equals(sync.m_targetPosition)) followed++;
            }
            return followed;
        }

        Assert.Equal(8, Followed(near));
        // With HiddenSyncInterval = 4, the enemy at 100 m (past 30) is synced once in every four
        // frames: 8 / 4 = 2. The enemy at 10 m follows all eight.
        Assert.Equal(2, Followed(far));
        host.LeaveLevel();
        Assert.Equal(8, Followed(far));
        // Nothing throttled is carried into the next level.
        host.EnterLevel();
        Assert.Equal(8, Followed(far));
    }

    [Fact]
    public void UpdateBudgetsReplaceTheGameBudgetsOnTheHost()
    {
        // The game's own budgets are read before the plug-in loads, so the test can check they
        // come back after the level.
        var game = Budgets();
        using var host = new TestHost("UpdateBudgets = true\nBudgetBehaviour = 7,3,1\nBudgetNodes = 4");
        host.EnterLevel();
        host.Frames(20);
        Assert.Equal((7, 3, 1, 4), Budgets());
        host.LeaveLevel();
        Assert.Equal(game, Budgets());
    }

    [Fact]
    public void AvoidanceQualitySetsTheCrowdAvoidanceOnTheHost()
    {
        // The game's default is saved first, because leaving the level must restore both the
        // static default and the agent that is already walking.
        var game = EnemyAI.s_defaultAvoidanceType;
        using var host = new TestHost("AvoidanceQuality = true\nAvoidanceType = 0");
        // Set up and walking before the level begins.
        var enemy = Enemy(5);
        enemy.Setup();
        host.EnterLevel();
        host.Frames(20);
        Assert.Equal(ObstacleAvoidanceType.NoObstacleAvoidance, EnemyAI.s_defaultAvoidanceType);
        // The agent already walking is moved over too.
        Assert.Equal(ObstacleAvoidanceType.NoObstacleAvoidance, enemy.AI.m_navMeshAgent.obstacleAvoidanceType);
        host.LeaveLevel();
        Assert.Equal(game, EnemyAI.s_defaultAvoidanceType);
        Assert.Equal(game, enemy.AI.m_navMeshAgent.obstacleAvoidanceType);
    }

    [Fact]
    public void PathfindingIterationsSetTheBudgetOnlyOnTheHost()
    {
        var game = NavMesh.pathfindingIterationsPerFrame;
        using var host = new TestHost("PathfindingIterations = true\nPathfindingIterationsPerFrame = 25");
        // As a client the option leaves the budget alone. It takes effect only after the test
        // makes this game the master.
        SNet.IsMaster = false;
        host.EnterLevel();
        host.Frames(20);
        Assert.Equal(game, NavMesh.pathfindingIterationsPerFrame);
        SNet.IsMaster = true;
        host.Frames(20);
        Assert.Equal(25, NavMesh.pathfindingIterationsPerFrame);
        host.LeaveLevel();
        Assert.Equal(game, NavMesh.pathfindingIterationsPerFrame);
    }

    // Close is the behaviour budget for close enemies; -1 means the start is refused and the game
    // keeps its budgets. The default behaviour budget is 5,2,1.
    [Theory]
    [InlineData("BudgetBehaviour = 4, 2,1", 4, 1)]
    [InlineData("BudgetNodes = 3", 5, 3)]
    [InlineData("BudgetNodes = x", 5, 1)]
    [InlineData("BudgetNodes = -3", 5, 1)]
    [InlineData("BudgetBehaviour = 5,2", -1, -1)]
    [InlineData("BudgetDetection = 5,-2,1", -1, -1)]
    public void BudgetRules(string budget, int close, int nodes)
    {
        var game = Budgets();
        using var host = new TestHost("UpdateBudgets = true\n" + budget);
        host.EnterLevel();
        host.Frames(20);
        // Spaces around the commas are allowed ("4, 2,1" gives a close budget of 4). A node budget
        // that is not a number or is negative falls back to 1. A behaviour budget with only two
        // values, or a negative detection budget, refuses the start.
        if (close < 0)
        {
            // A refused start writes its reason to the log, and the expected values become the
            // game's own budgets captured before the plug-in loaded.
            Assert.Contains("Enemy update budget", host.Log);
            (close, nodes) = (game.Close, game.Nodes);
        }
        Assert.Equal((close, nodes), (Budgets().Close, Budgets().Nodes));
    }
}
