// Jobs 1 to 4: configuration, the dependency check, the load-shedding lifecycle and entry admission.
using BepInEx;
using BepInEx.Unity.IL2CPP;
using ForgePerformance.Crowd;
using ForgePerformance.LoadShedding;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ForgePerformance.Tests;

public sealed class StartTests
{
    [Fact]
    public void ConfigurationBindsDefaultsClampsAndLogsEachSetting()
    {
        using var host = new TestHost("SummaryLog = true\nRagdollLimit = 40\nShadowDistanceFactor = 0.1", gate: false);
        var config = File.ReadAllText(host.ConfigPath);
        Assert.Contains("# Setting type: Int32\n# Default value: 4\n# Acceptable value range: From 1 to 12\nRagdollLimit = 12\n", config);
        Assert.Contains("# Default value: true\nCorpseShadows = true\n", config);
        var keys = config.Split('\n').Count(line => !line.StartsWith('#') && line.Contains(" = "));
        var settings = host.Lines("performance_setting");
        Assert.Equal(keys - 1, settings.Length);
        Assert.Contains(settings, line => line.EndsWith("key=RagdollLimit\tvalue=12"));
        Assert.Contains(settings, line => line.EndsWith("key=ShadowDistanceFactor\tvalue=0.3"));
        // The stand-in image is not the game's build: load shedding and wind refuse to start.
        Assert.Contains("load shedding is off: System.InvalidOperationException: Load shedding refuses an unverified game assembly", host.Log);
        Assert.Contains("wind protection is off: System.InvalidOperationException: WindVolume refuses an unverified game assembly", host.Log);
    }

    [BepInPlugin("dev.gtfomodding.gtfo-api", "GTFO-API", "0.6.0")]
    public sealed class OlderApi : BasePlugin
    {
        public override void Load() { }
    }

    [Fact]
    public void PluginLoadsOnlyWithGtfoApiAtTheStatedVersion()
    {
        using (var missing = new TestHost("", false, typeof(Plugin)))
        {
            Assert.Null(missing.Plugin);
            Assert.Contains("guid=EvtaNix.ForgePerformance\tdependency=dev.gtfomodding.gtfo-api\tneeds=>=0.6.1\tfound=missing", missing.Log);
        }
        using (var older = new TestHost("", false, typeof(Plugin), typeof(OlderApi)))
        {
            Assert.Null(older.Plugin);
            Assert.Contains("found=0.6.0", older.Log);
        }
        using var current = new TestHost(gate: false);
        Assert.NotNull(current.Plugin);
    }

    [Fact]
    public void LoadSheddingBeginsInABuiltLevelRestoresAtItsEndOnQuitAndUnload()
    {
        using (var host = new TestHost("SummaryLog = true"))
        {
            Assert.DoesNotContain("install-failed", host.Log);
            host.EnterLevel();
            host.Frames(5);
            Assert.False(QualitySettings.softParticles);
            host.LeaveLevel();
            Assert.True(QualitySettings.softParticles);
            Assert.NotEmpty(host.Lines("load_shedding"));
            host.EnterLevel();
            host.Frames(5);
            host.Unload();
            Assert.True(QualitySettings.softParticles);
            // Lib.Harmony keeps an unpatched method listed with no owner left.
            Assert.Empty(Harmony.GetAllPatchedMethods().SelectMany(method => Harmony.GetPatchInfo(method).Owners));
        }
        using var quit = new TestHost();
        quit.EnterLevel();
        quit.Frames(5);
        Assert.False(QualitySettings.softParticles);
        quit.Quit();
        Assert.True(QualitySettings.softParticles);
    }

    [Fact]
    public void NativeHooksAreAdmittedThroughTheGameImage()
    {
        using var host = new TestHost("ClientHiddenSyncThrottle = true");
        Assert.DoesNotContain("type=perf_native_hook", host.Log);
        var plan = SheddingHookPlan.Create(SheddingConfiguration.Read(host.Plugin.Config, _ => { }));
        Assert.NotEmpty(plan.Hooks);
        foreach (var hook in plan.Hooks)
            Assert.Contains("EvtaNix.ForgePerformance.LoadShedding", Harmony.GetPatchInfo(EntryAdmission.Target(SheddingHooks.PatchType(hook))).Owners);
    }

    [Theory]
    [InlineData("4883EC28", null)]
    [InlineData("48895C240857", null)]
    [InlineData("E900000000CC", null)]
    [InlineData("E90000000090", "unsupported-native-prologue:UnconditionalBranch@0")]
    [InlineData("C3", "unsupported-native-prologue:Return@0")]
    [InlineData("0F28C1", "unsupported-native-prologue:Movaps@0")]
    [InlineData("C5F877", "unsupported-native-prologue:Vzeroupper@0")]
    [InlineData("9048B80000000000000000", "unsupported-native-prologue:mov-imm64-straddle@1")]
    [InlineData("FFFF", "invalid-or-truncated-native-prologue")]
    public void PrologueRules(string prologue, string rejection) =>
        Assert.Equal(rejection, EntryAdmission.PrologueRejection(Convert.FromHexString(prologue.PadRight(64, '0'))));
}
