/*
 * Pure predicates that decide whether a shader, component type or impact group qualifies, and
 * whether a decoration class with given risk flags may be used for a given purpose.
 */
namespace ForgePerformance.LoadShedding;

/// Build-specific helpers for the single supported non-occluding legacy Additive shader.
internal static class DecorationClassifier
{
    internal const string NonOccludingShaderName = "Legacy Shaders/Particles/Additive";
    internal const string ShaderAssetSha256 =
        "3BBBDC31F2D9C0A30BD2098A6710606D72708F6F73986D4D10F5A21EE7490CE6";

    /// <summary>
    /// Every test must pass: a verified, supported, single-pass shader with queue 3000 or more, and
    /// an exact, case-sensitive name match. Queue 2999 fails.
    /// </summary>
    internal static bool NonOccludingShader(string? name, bool verifiedAsset, bool supported,
                                            int passes, int queue)
        => verifiedAsset && supported && passes == 1
        && queue >= 3000
        && name == NonOccludingShaderName;

    internal static bool Allows(DecorationClass identity, DecorationRisk risks, DecorationUse use)
    {
        // Any one of these six risks rejects every use; BlocksSight matters only for Distance, and
        // the light flags only for Light.
        if ((risks & (DecorationRisk.UnknownComponent | DecorationRisk.Gameplay |
                      DecorationRisk.Collider | DecorationRisk.AnimationEvents |
                      DecorationRisk.RootMotion | DecorationRisk.StateBehaviour)) != 0) return false;
        return use switch
        {
            DecorationUse.Shadow => identity == DecorationClass.VisualRotator,
            DecorationUse.Distance => identity == DecorationClass.VisualRotator
                && (risks & DecorationRisk.BlocksSight) == 0,
            DecorationUse.Animation => identity == DecorationClass.VisualRotator
                && (risks & (DecorationRisk.AnimationEvents | DecorationRisk.RootMotion |
                             DecorationRisk.StateBehaviour)) == 0,
            DecorationUse.Decal => identity == DecorationClass.CombatDecal,
            DecorationUse.Light => identity == DecorationClass.StaticGeneralLight
                && (risks & (DecorationRisk.ControlledLight | DecorationRisk.PlayerLight |
                             DecorationRisk.UnverifiedLightReceiver)) == 0,
            _ => false,
        };
    }

    /// <summary>
    /// Only exact full type names match, and null never does.
    /// </summary>
    internal static bool IsVisualComponent(string? type) => type switch
    {
        "UnityEngine.Transform" or "UnityEngine.MeshRenderer" or "UnityEngine.MeshFilter" or
        "UnityEngine.SkinnedMeshRenderer" or "UnityEngine.Animator" or "LG_AnimatorRotator"
        or "LG_Culler" => true,
        _ => false,
    };

    internal static bool IsDecalComponent(string? type) => type switch
    {
        "UnityEngine.Transform" or "FX_EffectSystem.FX_Decal" or "Decals.Decal" => true,
        _ => false,
    };

    /// <summary>
    /// The range is inclusive: groups 1 through 16 qualify, while 0 and 17 do not.
    /// </summary>
    internal static bool CombatImpact(int group) => group is >= 1 and <= 16;
}
