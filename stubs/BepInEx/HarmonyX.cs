// Stand-in for the two HarmonyX members Lib.Harmony lacks, handing on to Lib.Harmony.
namespace HarmonyLib;

public static class HarmonyXExtensions
{
    /// <summary>Removes every patch this instance's Id placed.</summary>
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);

    /// <summary>The Harmony attributes a patch class carries.</summary>
    public static List<HarmonyMethod> GetFromType(this Type type) => HarmonyMethodExtensions.GetFromType(type);
}
