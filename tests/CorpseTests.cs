// Corpse jobs (5 to 9, 11, 12) from the plug-in's start, and the corpse rules no other test takes.
using Enemies;
using ForgePerformance.LoadShedding;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace ForgePerformance.Tests;

public sealed class CorpseTests
{
    /// <summary>A set-up enemy with body renderers and a collider, as the allocator spawns one.</summary>
    internal static EnemyLocomotion Enemy(int renderers = 1)
    {
        // Renderers and the collider are attached before Setup runs, and the EnemyLocomotion the
        // tests act through is added afterwards on the same GameObject; 300 renderers are used
        // below to exceed a single tick's hiding.
        var enemy = Game.New<EnemyAgent>();
        for (var i = 0; i < renderers; i++) Game.New<SkinnedMeshRenderer>(enemy);
        Game.New<BoxCollider>(enemy);
        enemy.Setup();
        return enemy.gameObject.AddComponent<EnemyLocomotion>();
    }

    private static EnemyLocomotion Kill(EnemyLocomotion enemy)
    {
        enemy.ChangeState(ES_StateEnum.Dead);
        return enemy;
    }

    /// <summary>
    /// Each test builds its host from Game.Only with the job under test, enters a level, acts, and
    /// after LeaveLevel checks that the job's changes are back. Here a ShadowsOnly renderer beside
    /// the body is disabled at death and returns with its mode intact.
    /// </summary>
    [Fact]
    public void CorpseShadowsGoOffAtDeathAndTheStealthBodyIsHidden()
    {
        using var host = new TestHost(Game.Only("CorpseShadows"));
        host.EnterLevel();
        var enemy = Enemy();
        var body = enemy.GetComponentInChildren<SkinnedMeshRenderer>();
        var stealth = Game.New<MeshRenderer>(enemy);
        stealth.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
        Kill(enemy);
        Assert.Equal(ShadowCastingMode.Off, body.shadowCastingMode);
        Assert.False(stealth.enabled);
        host.LeaveLevel();
        Assert.Equal(ShadowCastingMode.On, body.shadowCastingMode);
        Assert.Equal((true, ShadowCastingMode.ShadowsOnly), (stealth.enabled, stealth.shadowCastingMode));
        Assert.Equal("2 1 1", host.Counts("corpse-shadows"));
        Assert.Equal("1 1 1", host.Counts("stealth-body"));
    }

    /// <summary>
    /// With CorpseLifetime = 1 the body is still visible after 50 frames and hidden by 70, so the
    /// hide lands between them; the game's own m_didHide stays false.
    /// </summary>
    [Fact]
    public void FastCorpseHideHidesTheCorpseAfterItsLifetime()
    {
        using var host = new TestHost(Game.Only("FastCorpseHide", "CorpseLifetime = 1"));
        host.EnterLevel();
        var enemy = Kill(Enemy());
        var body = enemy.GetComponentInChildren<Renderer>();
        host.Frames(50);
        Assert.True(body.enabled);
        host.Frames(20);
        Assert.Equal((false, false, ShadowCastingMode.Off), (body.enabled, enemy.GetComponentInChildren<Collider>().enabled, body.shadowCastingMode));
        Assert.False(enemy.Dead.m_didHide);
        host.LeaveLevel();
        Assert.Equal((true, true, ShadowCastingMode.On), (body.enabled, enemy.GetComponentInChildren<Collider>().enabled, body.shadowCastingMode));
        Assert.Contains("\trequested_visible_s=1\t", host.Item("corpse-timer"));
        Assert.Equal("1 1 1", host.Counts("corpse-timer"));
    }

    /// <summary>
    /// With a limit of 2, enabling three ragdolls in order switches off only the first, the oldest.
    /// </summary>
    [Fact]
    public void RagdollCapDisablesTheOldestRagdoll()
    {
        using var host = new TestHost(Game.Only("RagdollCap", "RagdollLimit = 2"));
        host.EnterLevel();
        var dead = Enumerable.Range(0, 3).Select(_ => Kill(Enemy()).Dead).ToArray();
        foreach (var state in dead) state.SetRagdollEnabled(true);
        Assert.Equal(new[] { false, true, true }, dead.Select(state => state.m_isRagdoll));
        host.LeaveLevel();
        Assert.Equal("3 1 0", host.Counts("ragdoll-cap"));
    }

    /// <summary>
    /// One enable then one disable must give exactly one refresh on the moving culler the test
    /// attached.
    /// </summary>
    [Fact]
    public void RagdollNodeRefreshPlacesTheStoppedCorpseInItsNode()
    {
        using var host = new TestHost(Game.Only("RagdollNodeRefresh"));
        host.EnterLevel();
        var enemy = Kill(Enemy());
        var agent = enemy.GetComponent<EnemyAgent>();
        agent.MovingCuller = Game.New<CullingSystem.C_MovingCuller>();
        enemy.Dead.SetRagdollEnabled(true);
        enemy.Dead.SetRagdollEnabled(false);
        Assert.Equal(1, agent.MovingCuller.refreshes);
        host.LeaveLevel();
        Assert.Equal("1 1 0", host.Counts("ragdoll-node-refresh"));
    }

    /// <summary>
    /// After one frame the native decay must end within the 1 second setting (1.0001 allows float
    /// rounding), and 70 more frames let the game's own decay finish and hide the corpse.
    /// </summary>
    [Fact]
    public void CorpseRecycleShortensTheNativeDecay()
    {
        using var host = new TestHost(Game.Only("CorpseRecycle", "CorpseRecycleSeconds = 1"));
        host.EnterLevel();
        var enemy = Kill(Enemy());
        host.Frames();
        var decay = enemy.Dead.m_decay;
        Assert.True(decay.delay < 1f && decay.delay + decay.duration <= 1.0001f);
        host.Frames(70);
        Assert.True(enemy.Dead.m_didHide);
        Assert.False(enemy.GetComponentInChildren<Renderer>().enabled);
        host.LeaveLevel();
        Assert.Equal("1 1 0", host.Counts("corpse-recycle"));
    }

    /// <summary>
    /// The 20 particles still play after 300 frames of a 0.5 decay and are gone 60 frames later, so
    /// clearing happens between those points, not when the decay starts.
    /// </summary>
    [Fact]
    public void DecayCleanupClearsTheDissolveParticlesAfterTheDecay()
    {
        using var host = new TestHost(Game.Only("DecayCleanup"));
        host.EnterLevel();
        var decay = Game.New<Decay>();
        decay.m_particles = Game.New<ParticleSystem>(decay);
        decay.Initialize(Game.New<SkinnedMeshRenderer>(decay), new());
        decay.StartDecay(0.5f);
        decay.m_particles.Emit(20);
        host.Frames(60 * 5);
        Assert.Equal((true, 20), (decay.m_particles.isPlaying, decay.m_particles.particleCount));
        host.Frames(60);
        Assert.Equal((false, 0), (decay.m_particles.isPlaying, decay.m_particles.particleCount));
        host.LeaveLevel();
        Assert.Equal("1 1 0", host.Counts("decay-cleanup"));
    }

    /// <summary>
    /// The decal is checked with ==, which Unity objects overload so that a destroyed one equals
    /// null while still referenced.
    /// </summary>
    [Fact]
    public void LowQualitySpitterBlursItsTexturesAndDropsItsDecal()
    {
        using var host = new TestHost(Game.Only("LowQualitySpitter"));
        host.EnterLevel();
        var spitter = Game.New<InfectionSpitter>();
        var renderer = Game.New<MeshRenderer>(spitter);
        var texture = new Texture2D(4, 4);
        renderer.sharedMaterial = new Material();
        renderer.sharedMaterial.SetTexture("_MainTex", texture);
        var decal = Game.New<Decals.Decal>(spitter);
        spitter.Awake();
        Assert.Equal(10f, texture.mipMapBias);
        Assert.True(decal == null);
        host.LeaveLevel();
        Assert.Equal(0f, texture.mipMapBias);
        Assert.Contains("\tdecals_removed=1", host.Item("low-quality-spitter"));
        Assert.Equal("1 1 1", host.Counts("low-quality-spitter"));
    }

    /// <summary>
    /// Hidden counts include renderers[0], disabled before scheduling; scheduled twice, the corpse
    /// still goes 128, 256, then 300 over three ticks, and BeforeEnemySetup undoes all but that
    /// first renderer and re-enables the collider.
    /// </summary>
    [Fact]
    public void CorpseVisualsKeepTheirBudgetsAndRestoreOnlyTheirOwnChanges()
    {
        using var scene = new TestHost(Game.Only(""));
        var visuals = new LocalCorpseVisuals(1f);
        var big = Kill(Enemy(300));
        var renderers = big.GetComponentsInChildren<Renderer>(true);
        renderers[0].enabled = false;
        visuals.Schedule(big.Dead, 10f, 2f);
        visuals.Schedule(big.Dead, 10f, 2f);
        var now = Time.time + 1f;
        var hidden = new List<int>();
        for (var tick = 0; tick < 3; tick++)
        {
            visuals.Tick(now);
            hidden.Add(renderers.Count(r => !r.enabled));
        }
        Assert.Equal(new[] { 128, 256, 300 }, hidden);
        Assert.False(big.GetComponentInChildren<Collider>().enabled);
        visuals.BeforeEnemySetup(big.GetComponent<EnemyAgent>());
        Assert.Equal(1, renderers.Count(r => !r.enabled));
        Assert.True(big.GetComponentInChildren<Collider>().enabled);

        // With 65 zero-delay corpses the first tick checks 64 and hides 62, the two spared
        // matching many[1], alive again, and many[2], already hidden by the game; the second tick
        // checks the last, giving 65 checked, 63 hidden, 65 seen.
        visuals = new LocalCorpseVisuals(1f);
        var many = Enumerable.Range(0, 65).Select(_ => Kill(Enemy())).ToArray();
        foreach (var corpse in many) visuals.Schedule(corpse.Dead, 0f, 0f);
        many[1].GetComponent<EnemyAgent>().Alive = true;
        many[2].Dead.m_didHide = true;
        visuals.Tick(now);
        Assert.Equal((64L, 62L), (visuals.Checks, visuals.Hidden));
        visuals.Tick(now);
        Assert.Equal((65L, 63L, 65L), (visuals.Checks, visuals.Hidden, visuals.Seen));
    }

    /// <summary>
    /// Enabled returns the id it displaced, 0 meaning none: with room for 2, ids 1 and 2 fit,
    /// enabling 1 again changes nothing, then 3 displaces 1; after Disabled(2) frees a slot, 4 fits
    /// and 5 displaces 3. Id 0 and limits above SheddingPolicy.RagdollLimit are refused.
    /// </summary>
    [Fact]
    public void RagdollOrderDisplacesTheOldest()
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => new RagdollOrder(SheddingPolicy.RagdollLimit + 1));
        var order = new RagdollOrder(2);
        Assert.Equal(0, (int)order.Enabled(1));
        Assert.Equal(0, (int)order.Enabled(2));
        Assert.Equal(0, (int)order.Enabled(1));
        Assert.Equal(1, (int)order.Enabled(3));
        order.Disabled(2);
        Assert.Equal(0, (int)order.Enabled(4));
        Assert.Equal(3, (int)order.Enabled(5));
        Assert.Throws<ArgumentException>(() => order.Enabled(0));
    }
}
