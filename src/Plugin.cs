/*
 * Entry point of a BepInEx IL2CPP plugin. Load reads the settings and then installs wind
 * protection and load shedding, each inside its own try/catch, so a failure only turns that one
 * feature off. It also configures the crowd switches and, when enabled, the probe and the crowd
 * patches. A quit handler is registered only when wind protection or load shedding installed
 * successfully. Unload does nothing once quitting has begun. Otherwise it tears down each part in
 * turn and collects any failures to rethrow at the end.
 */
using System;
using Agents;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using ForgePerformance.Crowd;
using ForgePerformance.LoadShedding;
using UnityEngine.AI;

namespace ForgePerformance;

[BepInPlugin("EvtaNix.ForgePerformance", "Forge Performance", "1.0.3")]
[BepInDependency("dev.gtfomodding.gtfo-api", ">=0.6.1")]
public sealed class Plugin : BasePlugin
{
    /// <summary>
    /// Set by OnQuitting. Unload then returns immediately.
    /// </summary>
    internal static bool Quitting;

    private Il2CppSystem.Action _quitHandler;
    private LoadSheddingController _shedding;
    private LoadSheddingWatch _sheddingWatch;
    private WindCapacityProtection _wind;

    public override void Load()
    {
        Quitting = false;
        FileHashCache.Store = System.IO.Path.Combine(BepInEx.Paths.CachePath, "ForgePerformance", "file-sha256.txt");

        var settings = SheddingConfiguration.Read(Config, line => Log.LogInfo(line));

        // If Install fails, the field is set back to null so the quit and unload paths skip wind
        // protection.
        if (settings.WindCapacityProtection || settings.WindNearest)
        {
            _wind = new WindCapacityProtection(Log, settings);
            try
            {
                _wind.Install();
            }
            catch (Exception ex)
            {
                Log.LogError("performance-install-failed: wind protection is off: " + ex);
                _wind = null;
            }
        }

        CrowdSwitches.Configure(settings, settings.CrowdHooks);
        if (settings.Probe)
        {
            Probe.Start(BepInEx.Paths.BepInExRootPath, settings.ProbeSeconds, CrowdSwitches.Describe, line => Log.LogError(line));
        }
        // Same condition CrowdLoad uses to capture sync pointers. Each patch log line goes to both
        // the error log and the probe.
        if (settings.Probe || settings.ClientHiddenSyncThrottle)
        {
            CrowdPatches.Install(settings, line =>
            {
                Log.LogError(line);
                Probe.Line(line);
            });
        }

        var plan = SheddingHookPlan.Create(settings);
        if (plan.HasShedding)
        {
            _shedding = new LoadSheddingController(Log, plan);
            try
            {
                _shedding.Install();
                // The watch component is added only after Install succeeds.
                _sheddingWatch = AddComponent<LoadSheddingWatch>();
            }
            catch (Exception ex)
            {
                Log.LogError("performance-install-failed: load shedding is off: " + ex);
                _shedding = null;
            }
        }

        if (_wind == null && _shedding == null)
        {
            return;
        }

        // The converted delegate is kept in a field so Unload can unsubscribe the same instance.
        _quitHandler = Il2CppInterop.Runtime.DelegateSupport.ConvertDelegate<Il2CppSystem.Action>(new Action(OnQuitting));
        UnityEngine.Application.quitting += _quitHandler;
    }

    private void OnQuitting()
    {
        Quitting = true;
        try
        {
            _wind?.Finish();
        }
        catch (Exception ex)
        {
            Log.LogError("Wind capacity quit cleanup failed: " + ex);
        }
        try
        {
            _shedding?.EndLevel();
        }
        catch (Exception ex)
        {
            Log.LogError("Load shedding quit restore failed: " + ex);
        }
    }

    public override bool Unload()
    {
        if (Quitting)
        {
            return true;
        }
        Exception failure = null;
        // Runs one teardown step. Each exception is folded into failure, so two failures become
        // AggregateException(first, second). The return value lets callers null a field only when
        // its step succeeded.
        bool TryStep(Action action)
        {
            try
            {
                action();
                return true;
            }
            catch (Exception ex)
            {
                failure = failure == null ? ex : new AggregateException(failure, ex);
                return false;
            }
        }
        if (_wind != null)
        {
            if (TryStep(_wind.Dispose))
            {
                _wind = null;
            }
        }
        if (_shedding != null)
        {
            if (TryStep(_shedding.Dispose))
            {
                _shedding = null;
            }
        }
        // The object cast makes this a plain reference check and bypasses Unity's overloaded null
        // comparison.
        if ((object)_sheddingWatch != null)
        {
            if (TryStep(() => _sheddingWatch.enabled = false))
            {
                _sheddingWatch = null;
            }
        }
        TryStep(CrowdPatches.Uninstall);
        TryStep(Probe.Stop);
        if (_quitHandler != null)
        {
            if (TryStep(() => UnityEngine.Application.quitting -= _quitHandler))
            {
                _quitHandler = null;
            }
        }
        // The exception is thrown only after every step has run, so one failure does not skip the
        // remaining teardown.
        if (failure != null)
        {
            throw failure;
        }
        return true;
    }
}
