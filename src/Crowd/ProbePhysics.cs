/*
 * Builds a one-off, semicolon-separated key=value snapshot of the scene's physics load. A single
 * Read call first reports global physics and timestep settings. It then scans the scene for
 * rigidbodies, colliders and enemy agents, grouping colliders by owner, layer, type, trigger flag
 * and body kind. Last, it breaks down the colliders and bodies beneath the first enemy found. Each
 * scan is a full FindObjectsOfType search, so one call costs time in proportion to the scene's
 * object count.
 */
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace ForgePerformance.Crowd;

internal static class ProbePhysics
{
    internal static string Read()
    {
        var builder = new StringBuilder();
        // Timestep values use four and three decimals in invariant culture, so the snapshot reads
        // the same in any locale.
        builder.Append("auto_sync=").Append(Physics.autoSyncTransforms ? 1 : 0)
            .Append(";auto_simulation=").Append(Physics.autoSimulation ? 1 : 0)
            .Append(";reuse_callbacks=").Append(Physics.reuseCollisionCallbacks ? 1 : 0)
            .Append(";solver_iterations=").Append(Physics.defaultSolverIterations)
            .Append(";fixed_dt=").Append(Time.fixedDeltaTime.ToString("0.####", CultureInfo.InvariantCulture))
            .Append(";max_dt=").Append(Time.maximumDeltaTime.ToString("0.###", CultureInfo.InvariantCulture));
        var bodies = 0;
        var awake = 0;
        var kinematic = 0;
        var kinematicAwake = 0;
        // Sleeping is read once per body; kinematic_awake counts only kinematic bodies that are
        // awake, a subset of both bodies_awake and kinematic.
        foreach (var body in UnityEngine.Object.FindObjectsOfType<Rigidbody>())
        {
            bodies++;
            var sleeping = body.IsSleeping();
            if (!sleeping) awake++;
            if (!body.isKinematic) continue;
            kinematic++;
            if (!sleeping) kinematicAwake++;
        }
        builder.Append(";bodies=").Append(bodies).Append(";bodies_awake=").Append(awake)
            .Append(";kinematic=").Append(kinematic).Append(";kinematic_awake=").Append(kinematicAwake);
        var colliders = UnityEngine.Object.FindObjectsOfType<Collider>();
        var groups = new Dictionary<string, int>();
        foreach (var collider in colliders)
        {
            // The enemy test comes before the player test, so a collider under both counts as
            // enemy; anything else is other.
            var owner = collider.GetComponentInParent<Enemies.EnemyAgent>() != null
                ? "enemy"
                : collider.GetComponentInParent<Player.PlayerAgent>() != null
                    ? "player"
                    : "other";
            var body = collider.attachedRigidbody;
            // Example: a trigger SphereCollider under an enemy, on a layer named Foo, with a
            // kinematic body gives enemy/Foo/SphereCollider/trigger/kinematic.
            var key = owner + "/" + LayerMask.LayerToName(collider.gameObject.layer) + "/" +
                collider.GetIl2CppType().Name + (collider.isTrigger ? "/trigger" : "") +
                (body == null ? "/static" : body.isKinematic ? "/kinematic" : "/dynamic");
            groups[key] = groups.TryGetValue(key, out var count) ? count + 1 : 1;
        }
        builder.Append(";colliders=").Append(colliders.Length).Append(";groups=");
        var keys = new List<string>(groups.Keys);
        // Largest groups come first and only the top 24 are written, each followed by a comma,
        // e.g. b:9,a:5, for counts 9 and 5.
        keys.Sort((a, b) => groups[b].CompareTo(groups[a]));
        for (var i = 0; i < keys.Count && i < 24; i++) builder.Append(keys[i]).Append(':').Append(groups[keys[i]]).Append(',');
        // The first enemy found becomes the sample for the breakdown below.
        var activeEnemies = 0; var shown = 0; var animatorsOn = 0; var full = 0; var sampleEnemy = (Enemies.EnemyAgent?)null;
        foreach (var enemy in UnityEngine.Object.FindObjectsOfType<Enemies.EnemyAgent>())
        {
            activeEnemies++;
            sampleEnemy ??= enemy;
            var culler = enemy.MovingCuller;
            if (culler != null && culler.IsShown) shown++;
            // Enemies without a locomotion animator still count toward enemies and enemies_shown,
            // but not toward the animator figures.
            var animator = enemy.Locomotion?.m_animator;
            if (animator == null) continue;
            if (animator.enabled) animatorsOn++;
            if (animator.cullingMode == AnimatorCullingMode.CullCompletely) full++;
        }
        builder.Append(";enemies=").Append(activeEnemies).Append(";enemies_shown=").Append(shown)
            .Append(";animators_on=").Append(animatorsOn).Append(";cull_completely=").Append(full);
        if (sampleEnemy != null)
        {
            // Passing true includes inactive children.
            var allColliders = sampleEnemy.GetComponentsInChildren<Collider>(true);
            var allBodies = sampleEnemy.GetComponentsInChildren<Rigidbody>(true);
            var localBodies = 0; var localKinematic = 0; var triggers = 0;
            // sample_with_body counts colliders that have an attached body, so a body shared by
            // several colliders counts once per collider, while sample_bodies counts Rigidbody
            // components.
            foreach (var collider in allColliders)
            {
                if (collider.isTrigger) triggers++;
                var body = collider.attachedRigidbody;
                if (body == null) continue;
                localBodies++;
                if (body.isKinematic) localKinematic++;
            }
            builder.Append(";sample=").Append(sampleEnemy.name)
                .Append(";sample_colliders=").Append(allColliders.Length)
                .Append(";sample_with_body=").Append(localBodies)
                .Append(";sample_kinematic=").Append(localKinematic)
                .Append(";sample_triggers=").Append(triggers)
                .Append(";sample_bodies=").Append(allBodies.Length);
        }
        return builder.ToString();
    }
}
