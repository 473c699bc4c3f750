/*
 * Wires the wind guards into the game through Harmony. The constructor builds a capacity guard, a
 * nearest-affector trim, or both, from the settings. Install checks the native assembly and
 * pointer layout, then patches affector enable and disable to feed both guards, and patches the
 * camera's volume update to run through Before and After. The patches reach one instance through a
 * static field that Install sets and Dispose clears. Leaving a level logs each guard's counters
 * and clears its state.
 */
namespace ForgePerformance.LoadShedding;

using BepInEx.Logging;
using GTFO.API;
using HarmonyLib;
using WindVolume;

internal sealed class WindCapacityProtection : IDisposable
{
    private static WindCapacityProtection? _current;
    private readonly WindCapacityGuard? _guard, _trim;
    private readonly ManualLogSource _log;
    private readonly SheddingSettings _settings;
    private readonly Harmony _harmony = new("EvtaNix.ForgePerformance.WindCapacity");

    internal WindCapacityProtection(ManualLogSource log, SheddingSettings settings)
    {
        _log = log;
        _settings = settings;
        // The capacity guard ignores the nearest setting, so its limit is the game's full
        // capacity.
        if (settings.WindCapacityProtection) _guard = new(settings with { WindNearest = false });
        // A trim is built when it cuts below the capacity, or when no capacity guard exists to
        // hold the limit.
        if (settings.WindNearest && (settings.WindLimit < SheddingPolicy.WindCapacity || _guard is null))
            _trim = new(settings);
    }

    internal void Install()
    {
        if (_guard is null && _trim is null) return;
        // Patching stops unless the game module's fingerprint is verified, and the reported
        // problem goes into the exception.
        if (NativeModuleFingerprint.Verified("GameAssembly.dll",
            "C6A5C3CD8CA5FE2A8C1A71A3D107663E8CBF01404820DBBDA2EA10C4BFD7BF55", out var fingerprintProblem) == IntPtr.Zero)
            throw new InvalidOperationException($"WindVolume refuses an unverified game assembly: {fingerprintProblem}");
        // The native offsets assume 64-bit pointers and the same capacity the guards size their
        // arrays with.
        if (IntPtr.Size != sizeof(ulong) || WindVolumeCamera.MAX_AFFECTOR_COUNT != SheddingPolicy.WindCapacity)
            throw new InvalidOperationException("The WindVolume fixed capacity does not match the checked version.");
        // Set before patching, so patched calls already reach this instance.
        _current = this;
        try
        {
            foreach (var patch in (Type[])[typeof(WindEnable), typeof(WindDisable), typeof(WindUpdate)])
                if (!Crowd.EntryAdmission.PatchClass(_harmony, patch, line => _log.LogError(line), true))
                    throw new InvalidOperationException($"WindVolume refuses a native entry it cannot patch: {patch.Name}");
            EventAPI.OnGameStateChanged += OnStateChanged;
        }
        catch
        {
            // A partial install is undone before the error propagates.
            Dispose();
            throw;
        }
    }

    private void OnStateChanged(eGameStateName oldState, eGameStateName newState)
    {
        // Only a move out of a level ends the session.
        if (oldState == eGameStateName.InLevel && newState != eGameStateName.InLevel) Finish();
    }

    internal void Finish()
    {
        if (_guard is not null) Write("wind-capacity", _guard);
        if (_trim is not null) Write("wind-nearest", _trim);
        _guard?.Clear();
        _trim?.Clear();
    }

    /// <summary>
    /// Builds a tab-separated key=value line; counters are zeroed even when the summary log is off.
    /// </summary>
    private void Write(string item, WindCapacityGuard guard)
    {
        var message = "type=load_shedding" + "\titem=" + item +
            "\tlimit=" + guard.Limit + "\tguard_calls=" + guard.Calls + "\tsnapshot_copies=" + guard.SnapshotCopies +
            "\tdistance_reads=" + guard.DistanceReads + "\tselection_writes=" + guard.SelectionWrites +
            "\trefused_updates=" + guard.Refused + "\trestored_calls=" + guard.Restored + "\tpeak=" + guard.Peak +
            "\trefresh_budget=" + WindCapacityGuard.RefreshBudget;
        if (_settings.SummaryLog) _log.LogInfo(message);
        guard.Calls = guard.SnapshotCopies = guard.DistanceReads = guard.SelectionWrites = 0;
        guard.Refused = guard.Restored = 0;
        guard.Peak = 0;
    }

    internal bool Before(WindVolumeCamera camera, out WindState state)
    {
        state = default;
        var started = Crowd.Probe.Begin();
        // The trim runs first and the guard second, and a trim refusal means the guard is not
        // asked. Once the trim has installed its selection, the guard sees a set within the
        // capacity and lets the update through.
        var allowed = (_trim is null || _trim.Prefix(camera, out state.Trim)) &&
            (_guard is null || _guard.Prefix(camera, out state.Capacity));
        Crowd.Probe.End(Crowd.ProbePoint.OwnWind, started);
        return allowed;
    }

    internal Exception? After(WindState state, Exception? error)
    {
        // Reverted in reverse order: the guard's swap, made last, is undone first, so the trim
        // restores the game's own set.
        if (_guard is not null) error = _guard.Finalizer(state.Capacity, error);
        return _trim?.Finalizer(state.Trim, error) ?? error;
    }

    internal struct WindState
    {
        /// <summary>
        /// Each scope is null when its guard did not swap; Harmony passes this state from the
        /// prefix to the finalizer.
        /// </summary>
        internal WindCapacityGuard.Scope Capacity, Trim;
    }

    public void Dispose()
    {
        EventAPI.OnGameStateChanged -= OnStateChanged;
        _guard?.Clear();
        _trim?.Clear();
        _harmony.UnpatchSelf();
        _current = null;
    }

    /// <summary>
    /// Each enable reaches both guards, so each keeps its own index of the same affectors.
    /// </summary>
    private static void Register(WindVolumeAffector affector)
    {
        _current?._guard?.Register(affector);
        _current?._trim?.Register(affector);
    }

    private static void Unregister(WindVolumeAffector affector)
    {
        _current?._guard?.Unregister(affector);
        _current?._trim?.Unregister(affector);
    }

    [HarmonyPatch(typeof(WindVolumeAffector), nameof(WindVolumeAffector.OnEnable))]
    private static class WindEnable
    {
        /// <summary>
        /// Runs after the game's OnEnable.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(WindVolumeAffector __instance) => Register(__instance);
    }

    [HarmonyPatch(typeof(WindVolumeAffector), nameof(WindVolumeAffector.OnDisable))]
    private static class WindDisable
    {
        [HarmonyPostfix]
        private static void Postfix(WindVolumeAffector __instance) => Unregister(__instance);
    }

    [HarmonyPatch(typeof(WindVolumeCamera), nameof(WindVolumeCamera.UpdateVolume))]
    private static class WindUpdate
    {
        [HarmonyPrefix]
        private static bool Prefix(WindVolumeCamera __instance, out WindState __state)
        {
            // Without an installed instance the game's update runs as normal.
            __state = default;
            return _current?.Before(__instance, out __state) ?? true;
        }

        /// <summary>
        /// Runs whether the update ran, was skipped or threw; Harmony rethrows the returned
        /// exception, and null means none.
        /// </summary>
        [HarmonyFinalizer]
        private static Exception? Finalizer(WindState __state, Exception? __exception) =>
            _current?.After(__state, __exception) ?? __exception;
    }
}
