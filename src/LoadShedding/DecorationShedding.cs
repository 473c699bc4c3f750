/*
 * Takes decoration out of the game's per-frame work and later undoes each change. ScanLevel sorts
 * each LG_Culler once per level: one holding a light becomes a light candidate, and the rest are
 * classified lazily and filed as shadow casters, distance-cull members or animators to cull. Each
 * frame, CameraBefore pulls far members out of their node's native cullable list and CameraAfter
 * puts them back; Shadows takes casters out of a generator's list and ShadowRestore reinserts
 * them; LightsAfter keeps the nearest counted lights. Decals from combat impacts go into a budget
 * that returns them to the pool. Every change runs through the owner's SetupCut, and EndLevel
 * restores what remains, logs the counts and clears all state.
 */
using System.Globalization;
using CullingSystem;
using DecorationShedding;
using FX_EffectSystem;
using LevelGeneration;
using Player;
using UnityEngine;
using Cullables = Il2CppSystem.Collections.Generic.List<CullingSystem.C_Cullable>;
using Object = UnityEngine.Object;

namespace ForgePerformance.LoadShedding;

/// <summary>
/// Sheds confirmed decoration: its shadow casts, its visibility beyond the cull distance, its
/// off-screen animation, decorative lights past the limit, and combat decals past their count or
/// lifetime. Everything changed is put back after each pass or at EndLevel.
/// </summary>
internal sealed class DecorationShedding
{
    private readonly LoadSheddingController _owner;
    private readonly SheddingSettings _settings;
    /// <summary>
    /// Holds one removal plan per native list pointer, shared by the culling and shadow paths, so a
    /// list keeps its plan from frame to frame until EndLevel.
    /// </summary>
    private readonly Dictionary<nint, RemovalPlan<C_Cullable>> _plans = new();
    /// <summary>
    /// Holds the pointers of cullables whose shadow draws are taken out of every shadow generator's
    /// caster list.
    /// </summary>
    private readonly HashSet<nint> _casters = new();
    /// <summary>
    /// Maps each node's native cullable list, keyed by pointer, to its wrapper and the decoration
    /// members that may be culled by distance.
    /// </summary>
    private readonly Dictionary<nint, (Cullables List, List<C_Cullable> Members)> _cullLists = new();
    /// <summary>
    /// Lists that have had entries taken out for the current camera pass; PutBack reinserts them
    /// and empties this list.
    /// </summary>
    private readonly List<(Cullables List, RemovalPlan<C_Cullable> Plan)> _taken = new();
    /// <summary>
    /// A scratch set refilled for each list in CameraBefore.
    /// </summary>
    private readonly HashSet<nint> _beyond = new();
    /// <summary>
    /// Holds the cullables this code set hidden. An entry is dropped once its cullable is back in
    /// range or unregistered, and EndLevel shows only those still here.
    /// </summary>
    private readonly Dictionary<nint, C_Cullable> _hidden = new();
    private readonly List<LightEntry> _lights = new();
    // Filled by the game's light collection scans, which run while the level generates.
    private readonly HashSet<nint> _controlled = new();
    /// <summary>
    /// Holds only the lights this code switched off, so SwitchOn and EndLevel never enable a light
    /// the game disabled.
    /// </summary>
    private readonly Dictionary<nint, Light> _off = new();
    /// <summary>
    /// Keeps each changed animator with its original culling mode for EndLevel to restore.
    /// </summary>
    private readonly List<(Animator Animator, AnimatorCullingMode Mode)> _animators = new();
    private readonly List<SkinnedMeshRenderer> _skins = new();
    private readonly DecalBudget<FX_Decal> _decals;
    // Hooks may hand over a fresh wrapper per call; the budget compares references, so each
    // decal keeps the wrapper it was first tracked with.
    private readonly Dictionary<nint, FX_Decal> _tracked = new();
    private readonly Action<FX_Decal> _overLimit, _expired;
    /// <summary>
    /// Set by the shader check in ScanLevel before any culler is classified, because Classify
    /// passes it to NonOccludingShader.
    /// </summary>
    private bool _shaderVerified;
    /// <summary>
    /// Counts the combat impacts in progress; decals are tracked only while this is above zero.
    /// </summary>
    private int _impacts;
    private long _examined, _skippedDraws, _injections, _classified, _hides, _shown, _lightSeen, _lightsOff, _lightsOn;
    private long _animChanged, _animRestored, _decalSeen, _decalLimited, _decalExpired;

    internal DecorationShedding(LoadSheddingController owner)
    {
        _owner = owner;
        _settings = owner.Settings;
        // The decal limit is read once here, when the budget is made.
        _decals = new(_settings.DecalLimit);
        // The two callbacks are built once, so each Add and Expire passes an existing delegate
        // instead of a new closure.
        _overLimit = decal => { _decalLimited++; Retire(decal); };
        _expired = decal => { _decalExpired++; Retire(decal); };
    }

    /// <summary>
    /// Resets only the counters. The collections are emptied at the end of EndLevel.
    /// </summary>
    internal void BeginLevel() =>
        _examined = _skippedDraws = _injections = _classified = _hides = _shown = _lightSeen = _lightsOff = _lightsOn =
        _animChanged = _animRestored = _decalSeen = _decalLimited = _decalExpired = 0;

    internal void ScanLevel()
    {
        // SetupCut runs its action at once, as Shadows shows by reading the action's result
        // straight after. The shader check is therefore settled before any Classify call below.
        if (_settings.DecorationCulling)
            _owner.SetupCut(SheddingCut.DecorationCulling, () =>
            {
                var reason = ShaderAssetProblem();
                _shaderVerified = reason.Length == 0;
                if (!_shaderVerified) _owner.LogInspectionFailure(reason);
            });
        // When none of the culler-based cuts is on, the culler scan is skipped.
        if (!_settings.DecorationShadows && !_settings.DecorationCulling && !_settings.DecorationAnimation && !_settings.DecorationLights) return;
        foreach (var culler in Object.FindObjectsOfType<LG_Culler>())
        {
            // A culler with any light, even on an inactive child, is only ever a light candidate.
            // It is skipped for shadows, culling and animation even when DecorationLights is off.
            var light = culler.GetComponentInChildren<Light>(true);
            if (light != null)
            {
                if (_settings.DecorationLights) _owner.SetupCut(SheddingCut.DecorationLights, () => ScanLight(culler, light));
                continue;
            }
            // Counts only the cullers that are not lights.
            _examined++;
            // Classified once, on the first use that asks.
            (DecorationClass Identity, DecorationRisk Risks)? found = null;
            // found is captured and filled by the first call, so every cut below shares one
            // Classify result per culler. A culler that no enabled cut asks about is never
            // classified.
            bool Allows(DecorationUse use)
            {
                var (identity, risks) = found ??= Classify(culler);
                return DecorationClassifier.Allows(identity, risks, use);
            }
            var cullable = culler.m_cullable;
            if (_settings.DecorationShadows)
                _owner.SetupCut(SheddingCut.DecorationShadows, () =>
                {
                    // Garden props are GardenShadows' to handle.
                    if (cullable != null && Allows(DecorationUse.Shadow) &&
                        culler.GetComponentInParent<LG_Geomorph>(true)?.m_assignedSubComplexFromZone != Expedition.SubComplex.Garden)
                        _casters.Add(cullable.Pointer);
                });
            if (_settings.DecorationCulling)
                _owner.SetupCut(SheddingCut.DecorationCulling, () =>
                {
                    // Members are grouped by the native list of the culler's node. Later, in
                    // CameraBefore, each list is handled once with all of its members.
                    var list = culler.m_node?.m_cullables;
                    if (cullable == null || list == null || !Allows(DecorationUse.Distance)) return;
                    if (!_cullLists.TryGetValue(list.Pointer, out var entry)) _cullLists[list.Pointer] = entry = (list, new());
                    entry.Members.Add(cullable);
                    _classified++;
                });
            if (_settings.DecorationAnimation)
                _owner.SetupCut(SheddingCut.DecorationAnimation, () => { if (Allows(DecorationUse.Animation)) Animate(culler); });
        }
    }

    /// <summary>The built-in shader asset that holds the non-occluding shader; "" when its SHA-256 is the supported one.</summary>
    private static string ShaderAssetProblem()
    {
        var path = Path.Combine(BepInEx.Paths.GameRootPath, "GTFO_Data", "Resources", "unity_builtin_extra");
        if (!File.Exists(path)) return "shader_asset_missing";
        var actual = FileHashCache.Sha256(path);
        // Gives "" on a match. Otherwise the reason carries the actual hash, so the logged failure
        // shows what was found.
        return actual == DecorationClassifier.ShaderAssetSha256 ? "" : "unsupported_shader_asset_sha256:" + actual;
    }

    /// <summary>
    /// Builds risk flags from colliders, unknown component types, root motion, state machine
    /// behaviours, animation events and renderers without a verified non-occluding shader. The
    /// identity is VisualRotator only when an LG_AnimatorRotator is present, and
    /// DecorationClassifier.Allows gives the verdict.
    /// </summary>
    private (DecorationClass, DecorationRisk) Classify(LG_Culler culler)
    {
        var risks = Risks(culler.gameObject, DecorationClassifier.IsVisualComponent);
        foreach (var animator in culler.GetComponentsInChildren<Animator>(true))
        {
            if (animator.applyRootMotion) risks |= DecorationRisk.RootMotion;
            if (animator.GetBehaviours<StateMachineBehaviour>().Length != 0) risks |= DecorationRisk.StateBehaviour;
            var controller = animator.runtimeAnimatorController;
            if (controller != null)
                foreach (var clip in controller.animationClips)
                    if (clip != null && clip.events.Length != 0) risks |= DecorationRisk.AnimationEvents;
        }
        foreach (var renderer in culler.GetComponentsInChildren<Renderer>(true))
        {
            var material = renderer.sharedMaterial;
            var shader = material == null ? null : material.shader;
            // A renderer with no material or no shader counts as blocking sight.
            if (shader == null || !DecorationClassifier.NonOccludingShader(shader.name, _shaderVerified, shader.isSupported, shader.passCount, shader.renderQueue))
                risks |= DecorationRisk.BlocksSight;
        }
        var identity = culler.GetComponentInChildren<LG_AnimatorRotator>(true) != null ? DecorationClass.VisualRotator : DecorationClass.Unknown;
        return (identity, risks);
    }

    private static DecorationRisk Risks(GameObject root, Func<string?, bool> allowed)
    {
        var risks = DecorationRisk.None;
        // The Collider test comes first, so a collider is flagged as Collider and never also as an
        // unknown component. Inactive children are included.
        foreach (var component in root.GetComponentsInChildren<Component>(true))
            if (component.TryCast<Collider>() != null) risks |= DecorationRisk.Collider;
            else if (!allowed(component.GetIl2CppType().FullName)) risks |= DecorationRisk.UnknownComponent;
        return risks;
    }

    private void Animate(LG_Culler culler)
    {
        // Only settings that this code changes are recorded, with their old values, so EndLevel
        // puts back exactly these.
        foreach (var animator in culler.GetComponentsInChildren<Animator>(true))
            if (animator.cullingMode != AnimatorCullingMode.CullCompletely)
            {
                _animators.Add((animator, animator.cullingMode));
                animator.cullingMode = AnimatorCullingMode.CullCompletely;
                _animChanged++;
            }
        foreach (var skin in culler.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            if (skin.updateWhenOffscreen)
            {
                _skins.Add(skin);
                skin.updateWhenOffscreen = false;
                // Animators and skinned renderers share the one _animChanged count.
                _animChanged++;
            }
    }

    private void ScanLight(LG_Culler culler, Light light)
    {
        _lightSeen++;
        // The light's own component is allowed in addition to the visual components accepted for
        // other decoration.
        var risks = Risks(culler.gameObject, name => name == "UnityEngine.Light" || DecorationClassifier.IsVisualComponent(name));
        if (_controlled.Contains(light.Pointer)) risks |= DecorationRisk.ControlledLight;
        if (culler.GetComponentInParent<PlayerAgent>(true) != null) risks |= DecorationRisk.PlayerLight;
        // A light the culling graph does not know has no visibility to limit it by.
        var cullable = culler.m_cullable;
        if (cullable == null || !NativeReads.IsRegistered(cullable)) risks |= DecorationRisk.UnverifiedLightReceiver;
        // Only a light on a static GameObject gets the StaticGeneralLight identity.
        var identity = light.gameObject.isStatic ? DecorationClass.StaticGeneralLight : DecorationClass.Unknown;
        // The entry's Distance is filled in on each LightsAfter.
        if (DecorationClassifier.Allows(identity, risks, DecorationUse.Light)) _lights.Add(new(light, cullable!));
    }

    internal void CameraBefore()
    {
        // PutBack runs first, so entries left out by a pass whose CameraAfter never ran go back
        // before new ones are taken.
        PutBack();
        var camera = C_Camera.Current;
        if (!_owner.Active || _cullLists.Count == 0 || camera == null || _owner.IsRefused(SheddingCut.DecorationCulling)) return;
        _owner.SetupCut(SheddingCut.DecorationCulling, () =>
        {
            var position = camera.transform.position;
            foreach (var (list, members) in _cullLists.Values)
            {
                _beyond.Clear();
                // A member that is within range, or no longer registered, is dropped from _hidden.
                // Only members beyond the distance are taken out.
                foreach (var cullable in members)
                    if (NativeReads.IsRegistered(cullable) && DecorationPolicy.Beyond((cullable.Bounds.center - position).sqrMagnitude, _settings.CullDistance))
                        _beyond.Add(cullable.Pointer);
                    else _hidden.Remove(cullable.Pointer);
                if (_beyond.Count == 0) continue;
                // The plan is not reused here, because the set of far members changes as the
                // camera moves.
                var plan = Take(list, _beyond, reuse: false);
                // The list is recorded before anything is hidden, so PutBack returns its entries
                // after the camera pass even if hiding fails partway.
                _taken.Add((list, plan));
                // Left out of the pass, a shown cullable would stay shown: hide it here.
                for (var i = 0; i < plan.Length; i++)
                {
                    var cullable = plan.ItemAt(i);
                    // Only members shown at this moment are hidden and counted. For example, a
                    // plan of three with one shown adds 1 to _hides.
                    if (!NativeReads.IsShown(cullable)) continue;
                    cullable.IsShown = false;
                    _hidden[cullable.Pointer] = cullable;
                    _hides++;
                }
            }
        });
    }

    internal void CameraAfter() => PutBack();

    internal void LightsAfter()
    {
        if (!_owner.Active || _lights.Count == 0 || _owner.IsRefused(SheddingCut.DecorationLights)) return;
        _owner.SetupCut(SheddingCut.DecorationLights, () =>
        {
            var camera = C_Camera.Current;
            // Without a camera, distances are measured from the world origin.
            var position = camera != null ? camera.transform.position : Vector3.zero;
            foreach (var entry in _lights) entry.Distance = (entry.Cullable.Bounds.center - position).sqrMagnitude;
            // The nearest visible lights are the ones kept.
            _lights.Sort((a, b) => a.Distance.CompareTo(b.Distance));
            var count = 0;
            foreach (var entry in _lights)
            {
                var light = entry.Light;
                if (light == null) continue;
                // Hidden lights and lights run by the game's light collections do not count toward
                // the limit.
                var counted = NativeReads.IsShown(entry.Cullable) && !_controlled.Contains(light.Pointer);
                // A kept light is switched back on only if this code switched it off, because
                // SwitchOn returns at once for any light not in _off.
                if (DecorationPolicy.KeepLight(counted, ref count, _settings.LightLimit)) SwitchOn(light);
                else if (light.enabled)
                {
                    light.enabled = false;
                    _off[light.Pointer] = light;
                    _lightsOff++;
                }
            }
        });
    }

    /// <summary>
    /// Marks each light of a game light collection as controlled the first time it is seen, and
    /// turns it back on if this code had switched it off.
    /// </summary>
    internal void ControlledLights(LG_LightCollection collection) =>
        _owner.SetupCut(SheddingCut.DecorationLights, () =>
        {
            var lights = collection.m_lights;
            if (lights == null) return;
            foreach (var light in lights)
                if (light != null && _controlled.Add(light.Pointer)) SwitchOn(light);
        });

    private void SwitchOn(Light light)
    {
        if (!_off.Remove(light.Pointer)) return;
        light.enabled = true;
        _lightsOn++;
    }

    /// <summary>
    /// Gives a scope only when casters were actually removed, and the caller must hand that scope
    /// to ShadowRestore after the draw. Each injection adds the plan's length to _skippedDraws.
    /// </summary>
    internal ShadowScope? Shadows(CL_ShadowGenerator generator)
    {
        if (!_owner.Active || _casters.Count == 0 || _owner.IsRefused(SheddingCut.DecorationShadows)) return null;
        ShadowScope? scope = null;
        _owner.SetupCut(SheddingCut.DecorationShadows, () =>
        {
            var list = generator.m_casters;
            if (list == null) return;
            // The plan is reused because the caster set stays fixed for the level. Return reports
            // the list's version after reinsertion to the plan through Reverted.
            var plan = Take(list, _casters, reuse: true);
            if (plan.Length == 0) return;
            scope = new(list, plan);
            _injections++;
            _skippedDraws += plan.Length;
        });
        return scope;
    }

    /// <summary>
    /// Passes the caller's exception through unchanged, so a failed reinsertion refuses the shadow
    /// cut without hiding the original error.
    /// </summary>
    internal Exception? ShadowRestore(ShadowScope? scope, Exception? exception)
    {
        if (scope != null)
            try { Return(scope.List, scope.Plan); }
            catch (Exception failure) { Refuse(SheddingCut.DecorationShadows, failure); }
        return exception;
    }

    /// <summary>Returns 1 for a combat impact, whose decals are capped until ImpactEnd; 0 otherwise.</summary>
    internal int ImpactBegin(FX_GroupName group)
    {
        // The token is 1 only when this call counted an impact, so ImpactEnd undoes exactly that
        // even if Active changes in between. A Begin made while inactive gives 0, and its End
        // subtracts 0.
        if (!_owner.Active || !DecorationClassifier.CombatImpact((int)group)) return 0;
        _impacts++;
        return 1;
    }

    internal void ImpactEnd(int token) => _impacts -= token;

    internal void DecalPlay(FX_Decal decal)
    {
        // Decals are tracked only while an impact is in progress.
        if (!_owner.Active || _impacts <= 0) return;
        try
        {
            decal = _tracked.GetValueOrDefault(decal.Pointer) ?? decal;
            _decalSeen++;
            // A decal with a collider or an unknown component is counted as seen but not tracked.
            if (!DecorationClassifier.Allows(DecorationClass.CombatDecal, Risks(decal.gameObject, DecorationClassifier.IsDecalComponent), DecorationUse.Decal)) return;
            var expires = Time.time + DecorationPolicy.Lifetime(decal.m_lifeTime, _settings.DecalLifetime);
            _tracked[decal.Pointer] = decal;
            // Add is given _overLimit, which returns whichever decal the budget drops to the pool.
            _decals.Add(decal, expires, _overLimit);
        }
        catch (Exception exception) { _owner.LogExtraFailure("combat-decals", exception.GetType().Name + ": " + exception.Message); }
    }

    internal void DecalReturn(FX_Decal decal)
    {
        // Used when the game returns a decal itself. The stored wrapper is what the budget knows,
        // so that is what gets removed.
        if (_tracked.Remove(decal.Pointer, out var known)) _decals.Remove(known);
    }

    internal void TickDecals(float now)
    {
        if (_owner.Active) _decals.Expire(now, _expired);
    }

    /// <summary>
    /// Tracking is removed before ReturnToPool, so a DecalReturn for this decal arriving afterwards
    /// finds nothing and leaves the budget alone.
    /// </summary>
    private void Retire(FX_Decal decal)
    {
        _tracked.Remove(decal.Pointer);
        if (decal != null) decal.ReturnToPool();
    }

    /// <summary>
    /// Takes the targets out of a native list for one pass. A reused plan is kept while the list
    /// stays as it was; otherwise the plan is made anew from the list.
    /// </summary>
    private RemovalPlan<C_Cullable> Take(Cullables list, HashSet<nint> targets, bool reuse)
    {
        var pointer = list.Pointer;
        if (!_plans.TryGetValue(pointer, out var plan)) _plans[pointer] = plan = new();
        var version = NativeList<C_Cullable>.VersionOf(pointer);
        var count = NativeList<C_Cullable>.Count(pointer);
        // The plan is rebuilt whenever reuse is off or the list's version or count no longer
        // matches it.
        if (!reuse || !plan.Matches(pointer, version, count))
        {
            plan.Begin(pointer, version, count);
            for (var i = 0; i < count; i++)
                if (targets.Contains(NativeList<C_Cullable>.Item(pointer, i))) plan.Add(i, list[i]);
            plan.Commit();
        }
        if (plan.Length != 0) ReusePolicy.RemoveMatching(count, i => NativeList<C_Cullable>.Item(pointer, i), list.RemoveAt, targets);
        return plan;
    }

    /// <summary>Puts the plan's entries back at their indices, lowest first, so each lands where it was.</summary>
    private static void Return(Cullables list, RemovalPlan<C_Cullable> plan)
    {
        // Inserting lowest index first restores the order: for [a,c], b goes in at 1 giving
        // [a,b,c], then d at 3 giving [a,b,c,d]. Math.Min appends instead of throwing when the
        // list has shrunk since.
        for (var i = 0; i < plan.Length; i++) list.Insert(Math.Min(plan.IndexAt(i), list.Count), plan.ItemAt(i));
        plan.Reverted(NativeList<C_Cullable>.VersionOf(list.Pointer));
    }

    private void PutBack()
    {
        if (_taken.Count == 0) return;
        // A failure refuses the culling cut, and finally still empties _taken, so no list is
        // returned twice.
        try { foreach (var (list, plan) in _taken) Return(list, plan); }
        catch (Exception exception) { Refuse(SheddingCut.DecorationCulling, exception); }
        finally { _taken.Clear(); }
    }

    // Restores run whether or not their cut is refused; a failing one refuses it through SetupCut.
    private void Refuse(SheddingCut cut, Exception failure) => _owner.SetupCut(cut, () => throw failure);

    internal void EndLevel()
    {
        Exception? error = null;
        // Each restore runs even after an earlier one fails. The first exception is kept and
        // rethrown only after logging and clearing.
        void Step(Action step) { try { step(); } catch (Exception exception) { error ??= exception; } }
        Step(PutBack);
        foreach (var cullable in _hidden.Values)
            Step(() => { if (!NativeReads.IsShown(cullable)) { cullable.IsShown = true; _shown++; } });
        foreach (var light in _off.Values)
            Step(() => { if (light != null) { light.enabled = true; _lightsOn++; } });
        // Values changed since by someone else are left as they are.
        foreach (var (animator, mode) in _animators)
            Step(() => { if (animator != null && animator.cullingMode == AnimatorCullingMode.CullCompletely) { animator.cullingMode = mode; _animRestored++; } });
        foreach (var skin in _skins)
            Step(() => { if (skin != null && !skin.updateWhenOffscreen) { skin.updateWhenOffscreen = true; _animRestored++; } });
        // Reports the failed restoration before the counts are logged.
        if (error != null) _owner.RestorationFailed();
        if (_settings.DecorationShadows)
            _owner.LogItem("decoration-shadows", _examined, _casters.Count, 0,
                "skipped_caster_draws=" + _skippedDraws + "\tinjections=" + _injections + "\trestore=after_each_injection");
        if (_settings.CombatDecals)
            _owner.LogItem("combat-decals", _decalSeen, _decalLimited + _decalExpired, 0,
                "limit=" + _settings.DecalLimit +
                "\tlifetime_s=" + _settings.DecalLifetime.ToString("R", CultureInfo.InvariantCulture) +
                "\treturned_over_limit=" + _decalLimited + "\treturned_expired=" + _decalExpired);
        if (_settings.DecorationCulling)
            _owner.LogItem("decoration-culling", _classified, _hides, _shown,
                "distance_m=" + _settings.CullDistance.ToString("R", CultureInfo.InvariantCulture) +
                "\texamined=" + _examined + "\tshader_asset=" + (_shaderVerified ? "verified" : "unverified"));
        if (_settings.DecorationLights)
            _owner.LogItem("decoration-lights", _lightSeen, _lightsOff, _lightsOn,
                "limit=" + _settings.LightLimit + "\tdecorative=" + _lights.Count + "\tcontrolled=" + _controlled.Count);
        if (_settings.DecorationAnimation)
            _owner.LogItem("decoration-animation", _examined, _animChanged, _animRestored,
                "culling_mode=CullCompletely\tupdate_when_offscreen=false");
        // Clearing comes after logging, which reads _casters, _lights and _controlled.
        _plans.Clear();
        _casters.Clear();
        _cullLists.Clear();
        _hidden.Clear();
        _lights.Clear();
        _controlled.Clear();
        _off.Clear();
        _animators.Clear();
        _skins.Clear();
        _decals.Clear();
        _tracked.Clear();
        // Reset so the next level checks the shader asset again.
        _shaderVerified = false;
        if (error != null) throw error;
    }

    /// <summary>
    /// LightEntry is a class so that the Distance written in LightsAfter's foreach is kept; a
    /// struct element in the foreach would be a copy that can't be assigned.
    /// </summary>
    private sealed class LightEntry(Light light, C_Cullable cullable)
    {
        internal readonly Light Light = light;
        internal readonly C_Cullable Cullable = cullable;
        internal float Distance;
    }
}
