// Stand-in for the game's state machine (GameStateManager, eGameStateName), RundownManager and GS_AfterLevel.
using UnityEngine;

/// <summary>The game's states in the game's order: ReadyToStopElevatorRide through InLevel are a built level.</summary>
public enum eGameStateName
{
    None,
    Startup,
    NoLobby,
    Lobby,
    Generating,
    ReadyToStopElevatorRide,
    StopElevatorRide,
    ReadyToStartLevel,
    InLevel,
    ExpeditionFail,
    ExpeditionAbort,
    ExpeditionSuccess,
    AfterLevel,
}

public partial class GameStateManager : MonoBehaviour
{
    public GameStateManager(IntPtr pointer) : base(pointer) { }
    public GameStateManager() { }

    public static eGameStateName CurrentStateName { get; private set; }

    /// <summary>GTFO-API's stand-in hooks this to raise OnGameStateChanged.</summary>
    public static void ChangeState(eGameStateName nextState)
    {
        CurrentStateName = nextState;
        if (nextState == eGameStateName.AfterLevel) GS_AfterLevel.CleanupAfterExpedition();
    }

    public void Update() { }

    public void FixedUpdate() { }
}

public static partial class RundownManager
{
    public static string ActiveExpeditionUniqueKey { get; set; } = "";
}

public partial class GS_AfterLevel : Il2CppSystem.Object
{
    public GS_AfterLevel(IntPtr pointer) : base(pointer) { }
    public GS_AfterLevel() { }

    /// <summary>Run as the after-level state begins; what it frees is the leak cleanup's concern.</summary>
    public static void CleanupAfterExpedition() { }
}

namespace SNetwork
{
    /// <summary>The game's session: whether this machine is the host (master) of the level.</summary>
    public static partial class SNet
    {
        public static bool IsMaster { get; set; } = true;
    }
}
