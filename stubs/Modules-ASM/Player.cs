// Stand-in for the game's Player namespace: PlayerManager, PlayerAgent and the local player.
using UnityEngine;

namespace Player;

public static partial class PlayerManager
{
    /// <summary>This machine's player: the live LocalPlayerAgent, of which the game has one.</summary>
    public static PlayerAgent GetLocalPlayerAgent()
    {
        foreach (var player in UnityEngine.Object.FindObjectsOfType<LocalPlayerAgent>()) return player;
        return null;
    }
}

public partial class PlayerAgent : Agents.Agent
{
    public PlayerAgent(IntPtr pointer) : base(pointer) { }
    public PlayerAgent() { }
}

public partial class LocalPlayerAgent : PlayerAgent
{
    public LocalPlayerAgent(IntPtr pointer) : base(pointer) { }
    public LocalPlayerAgent() { }

    public void Update() { }

    public void LateUpdate() { }
}
