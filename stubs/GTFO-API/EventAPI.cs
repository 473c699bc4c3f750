// Stand-in for GTFO-API: its plug-in (loaded before the mods that depend on it) hooks the game's
// state changes with Harmony and raises EventAPI.OnGameStateChanged, as the real mod API does.
using BepInEx;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;

namespace GTFO.API;

[BepInPlugin("dev.gtfomodding.gtfo-api", "GTFO-API", "0.6.1")]
public sealed partial class APIPlugin : BasePlugin
{
    private Harmony _harmony;

    public override void Load()
    {
        _harmony = new Harmony(Info.GUID);
        _harmony.CreateClassProcessor(typeof(GameStateHook)).Patch();
    }

    public override bool Unload()
    {
        _harmony.UnpatchSelf();
        return true;
    }
}

public static partial class EventAPI
{
    /// <summary>Raised after the game's state changed, with the old and the new state.</summary>
    public static event Action<eGameStateName, eGameStateName> OnGameStateChanged;

    internal static void StateChanged(eGameStateName oldState, eGameStateName newState) => OnGameStateChanged?.Invoke(oldState, newState);
}

[HarmonyPatch(typeof(GameStateManager), nameof(GameStateManager.ChangeState))]
internal static class GameStateHook
{
    private static void Prefix(out eGameStateName __state) => __state = GameStateManager.CurrentStateName;

    private static void Postfix(eGameStateName __state)
    {
        if (GameStateManager.CurrentStateName != __state) EventAPI.StateChanged(__state, GameStateManager.CurrentStateName);
    }
}
