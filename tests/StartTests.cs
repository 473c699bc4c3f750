// Jobs 1 to 4: configuration, the dependency check, the load-shedding lifecycle and entry admission.
using BepInEx;
using BepInEx.Unity.IL2CPP;
using ForgePerformance.Crowd;
using ForgePerformance.LoadShedding;
using System.Runtime.InteropServices;
using HarmonyLib;
using Il2CppInterop.Common;
using Il2CppInterop.Runtime;
using UnityEngine;
using Xunit;

namespace ForgePerformance.Tests;

public sealed class StartTests
{
    [Fact]
    public void ConfigurationBindsDefaultsClampsAndLogsEachSetting()
    {
        // A host without SummaryLog writes no performance_setting lines.
        using (var quiet = new TestHost(gate: false)) Assert.Empty(quiet.Lines("performance_setting"));
        // RagdollLimit 40 lies above its 1 to 12 range, ShadowDistanceFactor 0.1 lies below its
        // floor, and ShellLimit cannot be read as a number.
        using var host = new TestHost("SummaryLog = true\nRagdollLimit = 40\nShadowDistanceFactor = 0.1\nShellLimit = many", gate: false);
        var config = File.ReadAllText(host.ConfigPath);
        // The file is written back with the clamped value of 12 under its type, default and range
        // description.
        Assert.Contains("# Setting type: Int32\n# Default value: 4\n# Acceptable value range: From 1 to 12\nRagdollLimit = 12\n", config);
        Assert.Contains("# Default value: true\nCorpseShadows = true\n", config);
        // Counts the non-comment key = value lines. One fewer setting line is logged than there
        // are keys.
        var keys = config.Split('\n').Count(line => !line.StartsWith('#') && line.Contains(" = "));
        var settings = host.Lines("performance_setting");
        Assert.Equal(keys - 1, settings.Length);
        Assert.Contains(settings, line => line.EndsWith("key=RagdollLimit\tvalue=12"));
        // 0.1 is raised to 0.3, the lowest value the setting takes.
        Assert.Contains(settings, line => line.EndsWith("key=ShadowDistanceFactor\tvalue=0.3"));
        // An unreadable value keeps its default, as BepInEx does, and the plug-in still loads.
        Assert.Contains(settings, line => line.EndsWith("key=ShellLimit\tvalue=6"));
        // The unreadable value is reported with its section, key and the raw text from the file.
        Assert.Contains("type=config_unreadable\tsection=Performance\tkey=ShellLimit\tvalue=many", host.Log);
        // The stand-in image is not the game's build: load shedding and wind refuse to start.
        Assert.Contains("load shedding is off: System.InvalidOperationException: Load shedding refuses an unverified game assembly", host.Log);
        Assert.Contains("wind protection is off: System.InvalidOperationException: WindVolume refuses an unverified game assembly", host.Log);
    }

    /// <summary>
    /// A plug-in declared with the dependency's GUID at 0.6.0, one patch step below the 0.6.1 the
    /// plug-in asks for.
    /// </summary>
    [BepInPlugin("dev.gtfomodding.gtfo-api", "GTFO-API", "0.6.0")]
    public sealed class OlderApi : BasePlugin
    {
        public override void Load() { }
    }

    [Fact]
    public void PluginLoadsOnlyWithGtfoApiAtTheStatedVersion()
    {
        // With no dependency loaded, no plug-in is created, and the log names the dependency, the
        // needed range and found=missing.
        using (var missing = new TestHost("", false, typeof(Plugin)))
        {
            Assert.Null(missing.Plugin);
            Assert.Contains("guid=EvtaNix.ForgePerformance\tdependency=dev.gtfomodding.gtfo-api\tneeds=>=0.6.1\tfound=missing", missing.Log);
        }
        // With OlderApi loaded the plug-in is still refused, and the log reports the version it
        // found.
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
        using (var host = new TestHost("SummaryLog = true\nClientHiddenSyncThrottle = true"))
        {
            Assert.DoesNotContain("install-failed", host.Log);
            // Entering a built level and running five frames turns soft particles off. Leaving the
            // level restores them.
            host.EnterLevel();
            host.Frames(5);
            Assert.False(QualitySettings.softParticles);
            host.LeaveLevel();
            Assert.True(QualitySettings.softParticles);
            // One summary line per cut, e.g. the soft-particles cut, changed and restored.
            var items = host.Lines("load_shedding").Where(line => line.Contains("level_seq=1\t")).Select(line => line.Split('\t')[2]).ToArray();
            // Comparing with Distinct proves that no item appears twice for level 1.
            Assert.Equal(items.Distinct(), items);
            // The soft-particles cut was changed once, never skipped, and restored once.
            Assert.Contains(host.Lines("load_shedding"), line => line.Contains("\titem=soft-particles-off\t") && line.Contains("\tchanged=1\tskipped=0\trestored=1\t"));
            host.EnterLevel();
            host.Frames(5);
            // During the second level the LoadShedding Harmony owner is among the patch owners.
            Assert.Contains("EvtaNix.ForgePerformance.LoadShedding", Harmony.GetAllPatchedMethods().SelectMany(method => Harmony.GetPatchInfo(method).Owners));
            // Unloading inside the level restores soft particles without a LeaveLevel.
            host.Plugin.Unload();
            Assert.True(QualitySettings.softParticles);
            // Lib.Harmony keeps an unpatched method listed with no owner left.
            Assert.DoesNotContain(Harmony.GetAllPatchedMethods().SelectMany(method => Harmony.GetPatchInfo(method).Owners), owner => owner.StartsWith("EvtaNix"));
            // Unloaded while GTFO-API stays, the plug-in no longer follows the game's states.
            var states = host.Lines("performance_state").Length;
            // Leaving after unload must add no performance_state line.
            host.LeaveLevel();
            Assert.Equal(states, host.Lines("performance_state").Length);
        }
        // A moved native field refuses load shedding before any hook goes in.
        using (var moved = new TestHost("", true, typeof(GTFO.API.APIPlugin)))
        {
            // Finds the native field of ES_DeadBase and writes 80 into the int at offset 24 of it.
            // The finally writes 72 back even if Execute throws, so later tests see the unchanged
            // field.
            var didHide = IL2CPP.GetIl2CppField(IL2CPP.GetIl2CppClass("Modules-ASM.dll", "", "ES_DeadBase"), "m_didHide");
            Marshal.WriteInt32(didHide, 24, 80);
            try { moved.Loader.Execute(typeof(Plugin)); }
            finally { Marshal.WriteInt32(didHide, 24, 72); }
            // The refusal names the field, and no patched method has the LoadShedding owner.
            Assert.Contains("load shedding is off: System.InvalidOperationException: Load shedding native layout mismatch: m_didHide", moved.Log);
            Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), method => Harmony.GetPatchInfo(method).Owners.Contains("EvtaNix.ForgePerformance.LoadShedding"));
        }
        // Started inside a built level, the level begins at once.
        using var quit = new TestHost("", true, typeof(GTFO.API.APIPlugin));
        // The level is entered before the plug-in runs, so no EnterLevel follows. The five frames
        // alone apply the cuts, and Quit restores them.
        quit.EnterLevel();
        quit.Loader.Execute(typeof(Plugin));
        quit.Frames(5);
        Assert.False(QualitySettings.softParticles);
        quit.Quit();
        Assert.True(QualitySettings.softParticles);
    }

    [Fact]
    public void NativeHooksAreAdmittedThroughTheGameImage()
    {
        // In this host the image fails the check, so the EnemyTransformSync.Update hook is refused
        // with a reason that begins unsupported_GameAssembly.dll_sha256.
        using (var closed = new TestHost("ClientHiddenSyncThrottle = true", gate: false))
            Assert.Contains("\tstate=refused\tcode=native-hook-prologue-refused\ttarget=Enemies.EnemyTransformSync.Update\treason=unsupported_GameAssembly.dll_sha256:", closed.Log);
        using var host = new TestHost("ClientHiddenSyncThrottle = true", true, typeof(GTFO.API.APIPlugin));
        // Three entries to refuse: one that decodes to pop; ret, one outside game code, one changed outside Harmony.
        var refused = new[] { SheddingHookId.ShellMove, SheddingHookId.GardenShadow, SheddingHookId.DecalReturn };
        // Reads each method-info pointer from the generated field for the hook's target. The first
        // pointer-sized slot of it is taken as the entry address.
        var infos = refused.Select(id => (nint)Il2CppInteropUtils.GetIl2CppMethodInfoPointerFieldForGeneratedMethod(EntryAdmission.Target(SheddingHooks.PatchType(id))).GetValue(null)).ToArray();
        var bodies = infos.Select(info => Marshal.ReadIntPtr(info)).ToArray();
        var outside = Marshal.AllocHGlobal(64);
        // The first entry is moved 17 bytes into its body, and the second is pointed at a 64-byte
        // unmanaged block. The third body has every bit of byte 10 flipped.
        Marshal.WriteIntPtr(infos[0], bodies[0] + 17);
        Marshal.WriteIntPtr(infos[1], outside);
        var code = Marshal.ReadByte(bodies[2], 10);
        Marshal.WriteByte(bodies[2], 10, (byte)~code);
        // The finally restores both entry pointers and the flipped byte and frees the block,
        // whether or not Execute throws.
        try { host.Loader.Execute(typeof(Plugin)); }
        finally { Marshal.WriteIntPtr(infos[0], bodies[0]); Marshal.WriteIntPtr(infos[1], bodies[1]); Marshal.WriteByte(bodies[2], 10, code); Marshal.FreeHGlobal(outside); }
        var lines = host.Lines("perf_native_hook");
        // Exactly three hook lines, one refused line for each of the three reasons below.
        Assert.Equal(3, lines.Length);
        foreach (var reason in new[] { "unsupported-native-prologue:Return@1", "entry-outside-game-code", "entry-patched-outside-harmony" })
            Assert.Single(lines, line => line.Contains("\tstate=refused\t") && line.EndsWith("\treason=" + reason));
        // Rebuilds the plan from the live config. Every hook except the three refused ones must be
        // patched by LoadShedding, and an unpatched target (null info) counts as false.
        var plan = SheddingHookPlan.Create(SheddingConfiguration.Read(host.Plugin.Config, _ => { }));
        Assert.NotEmpty(plan.Hooks);
        foreach (var hook in plan.Hooks)
            Assert.Equal(!refused.Contains(hook), Harmony.GetPatchInfo(EntryAdmission.Target(SheddingHooks.PatchType(hook)))?.Owners.Contains("EvtaNix.ForgePerformance.LoadShedding") == true);
        // A detour that writes past the six-byte window is taken out again.
        var (errors, wide, patch) = (new List<string>(), new Harmony("wide"), SheddingHooks.PatchType(refused[2]));
        // The first 8 bytes are saved, because the patch action overwrites them with all ones
        // after patching.
        var original = Marshal.ReadInt64(bodies[2]);
        // Admission sees 8 changed bytes, returns false, reports one error and removes the "wide"
        // patch. The original bytes are written back before the checks.
        Assert.False(EntryAdmission.Patch(EntryAdmission.Target(patch), "wide", wide, () => { wide.CreateClassProcessor(patch).Patch(); Marshal.WriteInt64(bodies[2], -1); }, errors.Add));
        Marshal.WriteInt64(bodies[2], original);
        Assert.EndsWith("\ttarget=wide\treason=detour changed 8 bytes", Assert.Single(errors));
        Assert.DoesNotContain("wide", Harmony.GetPatchInfo(EntryAdmission.Target(patch))?.Owners ?? []);
    }

    /// <summary>
    /// Each hex prologue is padded with zeros to 64 digits (32 bytes) and checked. Null means
    /// accepted; otherwise the reason names the rejected instruction kind and its byte offset.
    /// </summary>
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
