/*
 * Exposes each control-channel command as a static method that returns a one-line text reply,
 * mostly forwarding to CrowdSwitches, Probe, ProbeNative, CrowdLoad and RenderCuts.
 */
using ForgePerformance.LoadShedding;

namespace ForgePerformance.Crowd;

/// <summary>The commands the performance control channel exposes.</summary>
internal static class PerformanceControl
{
    internal static string Set(string option, bool on) => CrowdSwitches.Set(option, on);

    internal static string Value(string option, int value) => CrowdSwitches.Value(option, value);

    internal static string Workers(int count)
    {
        // Zero is accepted; a negative count is refused here, before anything is cut or logged.
        if (count < 0) return "refused: Workers cannot be " + count;
        Probe.Cut();
        // With no RenderCuts instance, the refusal text becomes the reply and is also written as
        // the probe line's value.
        var workers = RenderCuts.Current?.SetValue("job-workers", count)
            ?? "refused: load shedding is not installed";
        Probe.Line("type=perf_probe_switch\toption=Workers\tvalue=" + workers);
        return workers;
    }

    internal static string HudMask()
    {
        var hud = UI_Core.UIPassHUD;
        var camera = hud == null ? null : hud.Camera;
        // Gives eight lowercase hex digits in the invariant culture, e.g. a mask with only bit 5
        // set yields "hud_culling_mask=0x00000020".
        return camera == null ? "hud=unavailable" : "hud_culling_mask=0x" + camera.cullingMask.ToString("x8",
            System.Globalization.CultureInfo.InvariantCulture);
    }

    internal static string Mark(string label)
    {
        Probe.Mark(label);
        return "label=" + label;
    }

    /// <summary>
    /// Tabs become semicolons, the separator Read uses.
    /// </summary>
    internal static string Limits() => Probe.FrameLimits().Replace('\t', ';');

    internal static string Physics() => ProbePhysics.Read();

    internal static string Chase(int expected, float radius) => CrowdLoad.Chase(expected, radius);

    internal static string ChaseState() => CrowdLoad.ChaseState();

    internal static string Capture(int frames) => ProbeNative.Capture(frames);

    internal static string CaptureState() => ProbeNative.CaptureState();

    internal static string Finish() => ProbeNative.Finish();

    internal static string Foreground() => Probe.Foreground();

    internal static string Background() => Probe.Background();

    /// <summary>
    /// Fields are joined with semicolons, and each absent component reports a not-installed text
    /// instead of failing on null.
    /// </summary>
    internal static string Read() =>
        "workers=" + (RenderCuts.Current?.Describe("job-workers") ?? "not-installed") +
        ";switches=" + CrowdSwitches.Describe() +
        ";probe=" + (Probe.On ? "on" : "off") +
        ";enemies=" + Probe.Enemies +
        ";far_skins=" + Probe.FarSkins +
        ";throttled_syncs=" + Probe.ThrottledSyncs +
        ";" + (LoadSheddingController.Current?.CrowdWork?.ReadGlobals() ?? "crowd=not-installed");
}
