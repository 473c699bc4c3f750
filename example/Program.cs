// Does the host's part on the stand-ins: loads GTFO-API and the plug-in for a game folder, plays the
// game states of one level over some frames, then quits and unloads.
using BepInEx.Unity.IL2CPP;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: Example <game folder>");
    return 2;
}
var loader = IL2CPPChainloader.Start(args[0], typeof(GTFO.API.APIPlugin), typeof(ForgePerformance.Plugin));
eGameStateName[] level =
{
    eGameStateName.Lobby, eGameStateName.Generating, eGameStateName.ReadyToStopElevatorRide,
    eGameStateName.InLevel, eGameStateName.AfterLevel,
};
foreach (var state in level)
{
    GameStateManager.ChangeState(state);
    for (var frame = 0; frame < 30; frame++) UnityEngine.Application.Frame(1 / 60f);
}
UnityEngine.Application.Quit();
loader.Shutdown();
return 0;
