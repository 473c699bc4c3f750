/*
 * Turns a door status byte, plus damage and drop-in flags, into a portal action; any status other
 * than the four constants counts as covering the opening.
 */
namespace ForgePerformance.LoadShedding;

internal static class DoorCullingPolicy
{
    internal const byte StatusNone = 0;
    internal const byte StatusOpen = 10;
    internal const byte StatusDestroyed = 11;
    internal const byte StatusOpening = 16;

    internal enum Portal
    {
        Open,
        Close,
        CloseWhenAnimationEnds,
        Release
    }

    internal static bool Covers(byte status) =>
        !(status == StatusNone || status == StatusOpen || status == StatusDestroyed || status == StatusOpening);

    internal static Portal OnState(byte previous, byte status, bool damaged, bool dropIn)
    {
        if (damaged || status == StatusDestroyed)
            return Portal.Release;
        if (!Covers(status))
            return Portal.Open;
        // The close is deferred only when the previous status was open, opening or destroyed and
        // the change is not a drop-in; a previous status of none closes at once.
        if (!dropIn && previous != StatusNone && !Covers(previous))
            return Portal.CloseWhenAnimationEnds;
        return Portal.Close;
    }
}
