// The probe (jobs 52 and 53): its session log, the control channel, the native companion's capture and
// finish, and the switch rules the channel rests on.
using System.IO.Pipes;
using System.Text.RegularExpressions;
using ForgePerformance.Crowd;
using ForgePerformance.LoadShedding;
using Player;
using Unity.Jobs.LowLevel.Unsafe;
using UnityEngine;
using Xunit;

namespace ForgePerformance.Tests;

public sealed class ProbeTests
{
    /// <summary>
    /// Lines are matched on "type=" plus the name plus a tab, so asking for "perf_probe" does not
    /// also pick up "perf_probe_session" or "perf_probe_switch" records.
    /// </summary>
    private static string[] Records(string file, string type) =>
        File.ReadAllLines(file).Where(line => line.StartsWith("type=" + type + "\t")).ToArray();

    [Fact]
    public void ProbeWritesWindowsAndKeepsTheNewestSessions()
    {
        // Windows of a quarter second, so the 0.7 s loop below must close at least two of them.
        using var host = new TestHost("Probe = true\nProbeSeconds = 0.25", true, typeof(GTFO.API.APIPlugin));
        var logs = Directory.CreateDirectory(Path.Combine(host.Game, "BepInEx", "PerformanceLogs")).FullName;
        // Twelve empty session files named for days 01 to 12 of one month. Their names differ only
        // in the day digits, so ordinal order is also age order.
        for (var day = 1; day <= 12; day++) File.WriteAllText(Path.Combine(logs, $"ForgePerformance_200001{day:00}_000000_000.log"), "");
        // The plug-in starts only after the old files exist, so pruning sees all twelve.
        host.Loader.Execute(typeof(Plugin));
        // One GameStateManager instance, which is why each window below must report a
        // GameStateUpdate peak of exactly 1.
        var state = new GameObject().AddComponent<GameStateManager>();
        var frames = 0;
        // Pumps frames for about 0.7 s with 10 ms sleeps and counts every call in frames.
        for (var until = DateTime.UtcNow.AddSeconds(0.7); DateTime.UtcNow < until; Thread.Sleep(10), frames++) host.Frames();
        host.Unload();
        // Twelve old sessions and the new one: the ten newest stay.
        var sessions = Directory.GetFiles(logs, "*.log").Order().ToArray();
        Assert.Equal(10, sessions.Length);
        // Thirteen files less the three oldest (days 01, 02 and 03) leaves day 04 as the first
        // name in order.
        Assert.EndsWith("ForgePerformance_20000104_000000_000.log", sessions[0]);
        // The new session sorts after every day-numbered old name, so it is the last one.
        var session = sessions[^1];
        // The text before unload is kept to prove that nothing is appended later.
        var text = File.ReadAllText(session);
        Assert.Single(Records(session, "perf_probe_session"));
        var windows = Records(session, "perf_probe");
        Assert.True(windows.Length >= 2);
        // Every window line must carry, in this order, a positive frame count, a positive
        // GameStateUpdate count, a peak of 1, a millisecond time and a positive native_frame_n.
        Assert.All(windows, line => Assert.Matches(@"\tframes=[1-9]\d*\t.*\tGameStateUpdate_n=[1-9]\d*\tGameStateUpdate_peak=1\tGameStateUpdate_ms=[\d.]+\t.*\tnative_frame_n=[1-9]", line));
        // Every frame but the first, which starts the clock, is in a window; unloading closed the last one.
        Assert.Equal(frames - 1, windows.Sum(line => int.Parse(Regex.Match(line, @"\tframes=(\d+)\t").Groups[1].Value)));
        // Unloaded, the probe writes no more and the session file is closed.
        host.Frames();
        // A line sent after unload must not reach the file, so the text still equals the copy read
        // before.
        Probe.Line("type=late");
        Assert.Equal(text, File.ReadAllText(session));
        Assert.False(Probe.On);
        UnityEngine.Object.Destroy(state.gameObject);
    }

    [Fact]
    public void ChannelAnswersEachCommandFromTheMainThread()
    {
        // IrfPhysicsHalfRate is off here, and the refusal asserted below depends on that.
        using var host = new TestHost("Probe = true\nSpawnFrameDefer = true\nIrfPhysicsHalfRate = false");
        // Connects to the local named pipe "ForgePerformance". Connect waits at most 5 s for the
        // server.
        using var pipe = new NamedPipeClientStream(".", "ForgePerformance", PipeDirection.InOut);
        pipe.Connect(5000);
        var reader = new StreamReader(pipe);
        // AutoFlush sends each command line down the pipe without an explicit Flush.
        var writer = new StreamWriter(pipe) { AutoFlush = true };
        // Send writes one command line. It asserts that no reply comes while no frame runs, then
        // pumps frames until the reply arrives.
        string Send(string command)
        {
            writer.WriteLine(command);
            var reply = reader.ReadLineAsync();
            // The reply comes only once a frame has run the command.
            Assert.False(reply.Wait(20));
            // Each step waits 1 ms for the reply, then runs a frame. The assert fails the test
            // once the 10 s deadline has passed.
            for (var deadline = DateTime.UtcNow.AddSeconds(10); !reply.Wait(1); host.Frames()) Assert.True(DateTime.UtcNow < deadline);
            return reply.Result;
        }
        // Set answers with name=value, and the static switch has already changed by the time the
        // reply is read.
        Assert.Equal("SpawnFrameDefer=false", Send("Set SpawnFrameDefer false"));
        Assert.False(CrowdSwitches.SpawnFrameDefer);
        // An option that was off at start is refused, even when the request is to turn it on.
        Assert.Equal("refused: IrfPhysicsHalfRate was off at start", Send("Set IrfPhysicsHalfRate true"));
        Assert.Equal("AvoidanceType=0", Send("Value AvoidanceType 0"));
        Assert.Equal(0, CrowdSwitches.AvoidanceType);
        Assert.Equal("refused: unknown command Jump high", Send("Jump high"));
        // A Set without its value and a Chase with a non-numeric count are both bad arguments.
        // Only the reply prefix is checked.
        Assert.StartsWith("refused: bad arguments", Send("Set SpawnFrameDefer"));
        Assert.StartsWith("refused: bad arguments", Send("Chase ten 15"));
        // Mark echoes the label, spaces included, and logs a perf_probe_mark record that is
        // checked at the end.
        Assert.Equal("label=warm up", Send("Mark warm up"));
        // Limits reports Application.targetFrameRate. It is put back to -1 afterwards so later
        // commands and tests see the default.
        Application.targetFrameRate = 90;
        Assert.Equal("target_fps=90;vsync=1;max_dt=0.333", Send("Limits"));
        Application.targetFrameRate = -1;
        // With no HUD pass present the answer is unavailable. Once a pass camera exists, its mask
        // is printed as eight hex digits: 42 becomes 0x0000002a.
        Assert.Equal("hud=unavailable", Send("HudMask"));
        UI_Core.UIPassHUD = new GameObject().AddComponent<UI_Pass>();
        UI_Core.UIPassHUD.Camera = new GameObject().AddComponent<Camera>();
        UI_Core.UIPassHUD.Camera.cullingMask = 42;
        Assert.Equal("hud_culling_mask=0x0000002a", Send("HudMask"));
        Assert.Equal("asked=1;foreground=0", Send("Background"));
        Assert.Equal("asked=1;foreground=1", Send("Foreground"));
        // The worker count is saved first. Workers 2 sets it to two, and Workers 0 puts the
        // original count back, as the reply after Read shows.
        var cores = JobsUtility.JobWorkerCount;
        Assert.Equal("job-workers=2;original=" + cores, Send("Workers 2"));
        Assert.Equal(2, JobsUtility.JobWorkerCount);
        // Read begins with the worker counts, the full CrowdSwitches.Describe() text and probe=on.
        // Only this prefix is compared.
        Assert.StartsWith("workers=2;original=" + cores + ";switches=" + CrowdSwitches.Describe() + ";probe=on;", Send("Read"));
        Assert.Equal("job-workers=" + cores + ";original=" + cores, Send("Workers 0"));
        // A single non-kinematic, awake rigidbody makes Physics report bodies=1, bodies_awake=1
        // and zero kinematic bodies.
        new GameObject().AddComponent<Rigidbody>();
        Assert.Contains(";bodies=1;bodies_awake=1;kinematic=0;kinematic_awake=0;", Send("Physics"));
        // A local player agent lets Chase start. The reply echoes the count of 10 and the radius
        // of 15 m.
        new GameObject().AddComponent<LocalPlayerAgent>();
        Assert.Equal("chase=started;expected=10;radius_m=15", Send("Chase 10 15"));
        // Nothing has spawned, so ChaseState is still waiting with every count at zero and
        // farthest_m=0.0.
        Assert.Matches(@"^waiting;seconds=[\d.]+;near=0;alive=0;not_arrived=0;farthest_m=0\.0$", Send("ChaseState"));
        Assert.Equal("capture=idle;labels=0", Send("CaptureState"));
        // A one-frame capture starts. Finish then reports finished=1 and a samples count.
        Assert.StartsWith("capture=started;frames=1;labels=", Send("Capture 1"));
        Assert.StartsWith("finished=1;samples=", Send("Finish"));
        // This host wrote exactly one session file, and Single fails the test if there are more.
        var session = Directory.GetFiles(Path.Combine(host.Game, "BepInEx", "PerformanceLogs"), "*.log").Single();
        // The earlier Set SpawnFrameDefer false left a switch record naming the option and its new
        // value.
        Assert.Contains("type=perf_probe_switch\toption=SpawnFrameDefer\tvalue=false", Records(session, "perf_probe_switch"));
        Assert.Single(Records(session, "perf_probe_mark"), line => line.Contains("\tlabel=warm up\t"));
    }

    [Fact]
    public void CaptureLabelsTheCamerasForItsFrames()
    {
        using var host = new TestHost("Probe = true");
        // An added camera. Labels are counted as 25 per camera in the scene, so any other cameras
        // raise the expected total.
        var camera = new GameObject().AddComponent<Camera>();
        host.Frames();
        var labels = 25 * UnityEngine.Object.FindObjectsOfType<Camera>().Length;
        Assert.Equal("capture=started;frames=2;labels=" + labels, PerformanceControl.Capture(2));
        // This camera carries 25 command buffers, one per label, while the capture runs.
        Assert.Equal(25, camera.commandBufferCount);
        // A second capture is refused while the first still has frames left.
        Assert.Equal("refused: a capture is running", PerformanceControl.Capture(1));
        host.Frames();
        // After the first of the two frames, one frame is left and the labels stay on.
        Assert.Equal("capture=running;frames_left=1;labels=" + labels, PerformanceControl.CaptureState());
        host.Frames();
        // The companion saw both frames: the capture is over and the labels are off the cameras.
        Assert.Equal("capture=idle;labels=0", PerformanceControl.CaptureState());
        Assert.Equal(0, camera.commandBufferCount);
        // A zero-frame capture is refused outright.
        Assert.Equal("refused: Capture needs at least one frame", PerformanceControl.Capture(0));
    }

    [Fact]
    public void FinishStopsTheSamplerAndWritesTheJitMap()
    {
        using var host = new TestHost("Probe = true");
        // The 100 ms pause gives the sampler time to take samples before Finish is called.
        Thread.Sleep(100);
        host.Frames();
        // The reply is split on ';' into finished=1, samples=N and jit_map=path. The range slices
        // drop the key prefixes.
        var finished = PerformanceControl.Finish().Split(';');
        var samples = long.Parse(finished[1]["samples=".Length..]);
        Assert.True(samples > 0);
        Assert.True(File.Exists(finished[2]["jit_map=".Length..]));
        // A further pause would let a running sampler add samples. The second Finish must report
        // the same count and jit_map=none.
        Thread.Sleep(100);
        // Stopped: no further samples, and the map was written once.
        Assert.Equal("finished=1;samples=" + samples + ";jit_map=none", PerformanceControl.Finish());
    }

    [Fact]
    public void SwitchRules()
    {
        // Probe is on, IrfPhysicsHalfRate is on, AvoidanceType is 1 and
        // PathfindingIterationsPerFrame is 100. Every other option keeps its default.
        var settings = new SheddingSettings { Probe = true, IrfPhysicsHalfRate = true, AvoidanceType = 1, PathfindingIterationsPerFrame = 100 };
        CrowdSwitches.Configure(settings, false);
        // Without the crowd patches only the session-wide switches are taken.
        Assert.Equal("refused: crowd options are not installed in this session", CrowdSwitches.Set("SpawnFrameDefer", true));
        Assert.Equal("refused: crowd options are not installed in this session", CrowdSwitches.Value("AvoidanceType", 2));
        // IrfPhysicsHalfRate was on at start, so it may be switched, here to off.
        Assert.Equal("IrfPhysicsHalfRate=false", CrowdSwitches.Set("IrfPhysicsHalfRate", false));
        // IrfOffscreenSkip and TentacleLimitErrorFold keep their default off values in these
        // settings, so even turning them off is refused.
        Assert.Equal("refused: IrfOffscreenSkip was off at start", CrowdSwitches.Set("IrfOffscreenSkip", false));
        Assert.Equal("refused: TentacleLimitErrorFold was off at start", CrowdSwitches.Set("TentacleLimitErrorFold", false));
        // The probe lets these two be switched though their own options were off.
        Assert.Equal("ShadowProxyHold=false", CrowdSwitches.Set("ShadowProxyHold", false));
        Assert.Equal("VoiceFrameSkipFilter=false", CrowdSwitches.Set("VoiceFrameSkipFilter", false));
        // The with-copy turns Probe off and marks the crowd patches installed. ShadowProxyHold now
        // follows its own option, which was off.
        CrowdSwitches.Configure(settings with { Probe = false }, true);
        Assert.Equal("refused: ShadowProxyHold was off at start", CrowdSwitches.Set("ShadowProxyHold", false));
        // Turning the throttle on needs a hook on EnemyTransformSync.Update, and none exists here.
        // Turning it off is always taken in this test.
        Assert.Equal("refused: EnemyTransformSync.Update is not hooked", CrowdSwitches.Set("ClientHiddenSyncThrottle", true));
        Assert.Equal("ClientHiddenSyncThrottle=false", CrowdSwitches.Set("ClientHiddenSyncThrottle", false));
        // Turning the lookup on is refused while the corpse options that use it are off.
        Assert.Equal("refused: the corpse options that use the lookup are off", CrowdSwitches.Set("SetupRendererLookup", true));
        Assert.Equal("AvoidanceQuality=true", CrowdSwitches.Set("AvoidanceQuality", true));
        Assert.Equal("refused: unknown option Jump", CrowdSwitches.Set("Jump", true));
        // AvoidanceType accepts 4 but refuses 5. PathfindingIterationsPerFrame refuses 0, and
        // HiddenSyncInterval is not a name that Value knows.
        Assert.Equal("AvoidanceType=4", CrowdSwitches.Value("AvoidanceType", 4));
        Assert.Equal("refused: AvoidanceType cannot be 5", CrowdSwitches.Value("AvoidanceType", 5));
        Assert.Equal("refused: PathfindingIterationsPerFrame cannot be 0", CrowdSwitches.Value("PathfindingIterationsPerFrame", 0));
        Assert.Equal("refused: unknown value HiddenSyncInterval", CrowdSwitches.Value("HiddenSyncInterval", 2));
        // Default settings with the crowd patches marked absent, so the static switches do not
        // carry into other tests.
        CrowdSwitches.Configure(new SheddingSettings(), false);
    }
}
