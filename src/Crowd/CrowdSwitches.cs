/*
 * Holds the crowd options as static fields that the crowd patches read on each call; Configure
 * seeds them from SheddingSettings, and Set and Value change them at run time. Set first handles
 * five feature toggles that live in other classes, each allowed only if it was on at start. It
 * then handles the crowd booleans, which need Configure to have run with crowd installed. Value
 * does the same for the two numeric options, with range checks. Accepted crowd changes call
 * Probe.Cut before their probe line, and Describe lists what is on.
 */
using ForgePerformance.LoadShedding;

namespace ForgePerformance.Crowd;

/// <summary>Crowd options as session switches for the performance control channel.</summary>
internal static class CrowdSwitches
{
    /// <summary>
    /// Null until Configure runs; while it is null, Set and Value refuse every change.
    /// </summary>
    private static SheddingSettings? _settings;
    private static bool _crowdInstalled;

    internal static bool SetupRendererLookup;
    internal static bool SpawnFrameDefer;
    internal static bool FarSkinQuality;
    internal static bool ClientHiddenSyncThrottle;
    internal static bool UpdateBudgets;
    internal static bool AvoidanceQuality;
    internal static bool PathfindingIterations;

    /// <summary>
    /// Defaults that hold until Configure copies the session settings over them.
    /// </summary>
    internal static int HiddenSyncInterval = 4;
    internal static int AvoidanceType = 1;
    internal static int PathfindingIterationsPerFrame = 100;

    internal static void Configure(SheddingSettings settings, bool crowdInstalled)
    {
        // The settings object is kept as well as copied, because Set later checks start-time
        // values and the corpse options against it.
        _settings = settings;
        _crowdInstalled = crowdInstalled;
        SetupRendererLookup = settings.SetupRendererLookup;
        SpawnFrameDefer = settings.SpawnFrameDefer;
        FarSkinQuality = settings.FarSkinQuality;
        ClientHiddenSyncThrottle = settings.ClientHiddenSyncThrottle;
        UpdateBudgets = settings.UpdateBudgets;
        AvoidanceQuality = settings.AvoidanceQuality;
        PathfindingIterations = settings.PathfindingIterations;
        HiddenSyncInterval = settings.HiddenSyncInterval;
        AvoidanceType = settings.AvoidanceType;
        PathfindingIterationsPerFrame = settings.PathfindingIterationsPerFrame;
    }

    internal static string Describe()
    {
        var text = new System.Text.StringBuilder(160);
        void Add(string name, bool on)
        {
            // A comma goes before every name but the first; e.g. with only SpawnFrameDefer and
            // AvoidanceQuality on and AvoidanceType 2, the text is
            // "SpawnFrameDefer,AvoidanceQuality=2".
            if (on) text.Append(text.Length == 0 ? "" : ",").Append(name);
        }

        Add(nameof(SetupRendererLookup), SetupRendererLookup);
        Add(nameof(SpawnFrameDefer), SpawnFrameDefer);
        Add(nameof(FarSkinQuality), FarSkinQuality);
        Add(nameof(ClientHiddenSyncThrottle), ClientHiddenSyncThrottle);
        Add(nameof(UpdateBudgets), UpdateBudgets);
        // The numeric value appears only while its switch is on.
        Add("AvoidanceQuality=" + AvoidanceType, AvoidanceQuality);
        Add("PathfindingIterations=" + PathfindingIterationsPerFrame, PathfindingIterations);
        Add("IrfPhysicsHalfRate", IrfCulling.PhysicsHalfRate);
        Add("IrfOffscreenSkip", IrfCulling.OffscreenSkip);
        Add("ShadowProxyHold", ShadowProxyHold.Enabled);
        Add("VoiceFrameSkipFilter", VoiceRestartGuard.FrameSkipFilter);
        Add("TentacleLimitErrorFold", TentacleErrorFold.Enabled);
        return text.Length == 0 ? "none" : text.ToString();
    }

    /// <summary>A switch that was off at start is refused; every accepted change writes one probe line.</summary>
    internal static string Set(string name, bool on)
    {
        switch (name)
        {
            // Each guarded case must sit above its plain twin, so a name whose start setting was
            // off is refused before the plain case can apply it; with _settings null, ?. yields
            // null, which is not true, so these are refused too.
            case "IrfPhysicsHalfRate" when _settings?.IrfPhysicsHalfRate != true:
                return "refused: IrfPhysicsHalfRate was off at start";
            case "IrfPhysicsHalfRate":
                IrfCulling.PhysicsHalfRate = on;
                return Switched(name, on);
            case "IrfOffscreenSkip" when _settings?.IrfOffscreenSkip != true:
                return "refused: IrfOffscreenSkip was off at start";
            case "IrfOffscreenSkip":
                IrfCulling.OffscreenSkip = on;
                return Switched(name, on);
            // These two toggles are also allowed when the probe was on at start.
            case "ShadowProxyHold" when _settings?.ShadowProxyHold != true && _settings?.Probe != true:
                return "refused: ShadowProxyHold was off at start";
            case "ShadowProxyHold":
                ShadowProxyHold.Enabled = on;
                return Switched(name, on);
            case "VoiceFrameSkipFilter" when _settings?.VoiceFrameSkipFilter != true && _settings?.Probe != true:
                return "refused: VoiceFrameSkipFilter was off at start";
            case "VoiceFrameSkipFilter":
                VoiceRestartGuard.FrameSkipFilter = on;
                return Switched(name, on);
            case "TentacleLimitErrorFold" when _settings?.TentacleLimitErrorFold != true:
                return "refused: TentacleLimitErrorFold was off at start";
            case "TentacleLimitErrorFold":
                TentacleErrorFold.Enabled = on;
                return Switched(name, on);
        }

        // The five toggles above return before this point, so they need no crowd install; every
        // name that reaches here does.
        if (_settings is null || !_crowdInstalled)
            return "refused: crowd options are not installed in this session";
        // Only switching on is checked here; turning an option off passes both checks.
        if (on && name == nameof(ClientHiddenSyncThrottle) && !CrowdPatches.SyncHooked)
            return "refused: EnemyTransformSync.Update is not hooked";
        if (on && name == nameof(SetupRendererLookup) && !_settings.FastCorpseHide && !_settings.CorpseShadows)
            return "refused: the corpse options that use the lookup are off";

        // Unlike the five toggles above, crowd switches call Probe.Cut before the change is made.
        Probe.Cut();
        switch (name)
        {
            case nameof(SetupRendererLookup):
                SetupRendererLookup = on;
                break;
            case nameof(SpawnFrameDefer):
                SpawnFrameDefer = on;
                break;
            case nameof(FarSkinQuality):
                FarSkinQuality = on;
                break;
            case nameof(ClientHiddenSyncThrottle):
                ClientHiddenSyncThrottle = on;
                break;
            case nameof(UpdateBudgets):
                UpdateBudgets = on;
                break;
            case nameof(AvoidanceQuality):
                AvoidanceQuality = on;
                break;
            case nameof(PathfindingIterations):
                PathfindingIterations = on;
                break;
            default:
                return "refused: unknown option " + name;
        }

        return Switched(name, on);
    }

    private static string Switched(string name, bool on)
    {
        // Writes tab-separated fields, e.g.
        // "type=perf_probe_switch\toption=UpdateBudgets\tvalue=true", while the caller gets just
        // "UpdateBudgets=true".
        Probe.Line("type=perf_probe_switch\toption=" + name + "\tvalue=" + (on ? "true" : "false"));
        return name + "=" + (on ? "true" : "false");
    }

    /// <summary>Numeric options: the navmesh avoidance type and the navmesh iteration budget.</summary>
    internal static string Value(string name, int value)
    {
        if (_settings is null || !_crowdInstalled)
            return "refused: crowd options are not installed in this session";
        switch (name)
        {
            // AvoidanceType must be 0 to 4 and the iteration budget at least 1; an out-of-range
            // value falls to the unguarded labels, e.g. AvoidanceType 5 returns "refused:
            // AvoidanceType cannot be 5". A value can be set while its switch is off.
            case nameof(AvoidanceType) when value is >= 0 and <= 4:
                AvoidanceType = value;
                break;
            case nameof(PathfindingIterationsPerFrame) when value >= 1:
                PathfindingIterationsPerFrame = value;
                break;
            case nameof(AvoidanceType):
            case nameof(PathfindingIterationsPerFrame):
                return "refused: " + name + " cannot be " + value;
            default:
                return "refused: unknown value " + name;
        }

        Probe.Cut();
        Probe.Line("type=perf_probe_switch\toption=" + name + "\tvalue=" + value);
        return name + "=" + value;
    }
}
