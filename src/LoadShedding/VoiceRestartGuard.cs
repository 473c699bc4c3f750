/*
 * Filters the game's voice restart requests in two separate steps. IgnoreFrameSkip drops restarts
 * whose reason starts with the frame skip text when the frame was shorter than FrameSkipSeconds.
 * Allow spaces out the remaining restarts with a growing delay. Each kind of event logs only its
 * first occurrence, apart from allowed restarts, which log once for each new reason stem. Summary
 * reports the counts, and Reset clears all the shared static state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;

namespace ForgePerformance.LoadShedding;

// Spaces voice restarts out: the n-th restart inside a quiet window waits
// 0.25·2ⁿ⁻¹ s (capped at 5 s) after the previous one. Held-back restarts are
// refused; a quiet window longer than 10 s resets the delay.
internal static class VoiceRestartGuard {
  internal const string Code = "perf.voice-restart-held-back";
  internal const string AllowedCode = "perf.voice-restart-allowed";
  internal const double FirstDelay = 0.25, MaxDelay = 5, QuietSeconds = 10;
  internal static bool Enabled;
  internal static bool FrameSkipFilter;
  internal const string FrameSkipCode = "perf.voice-frame-skip-ignored";
  private const string FrameSkipReason = "Detected a frame skip";
  private static long _skipIgnored;
  private static bool _skipLogged;
  internal static bool IgnoreFrameSkip(string? reason, float deltaTime, Action<string> log) {
    // Example: with the default limit of 0.5 s, a frame skip reason at 0.3 s is ignored, and one
    // at 0.6 s passes on to the normal handling.
    if (!FrameSkipFilter || reason is null || deltaTime >= FrameSkipSeconds || !reason.StartsWith(FrameSkipReason, StringComparison.Ordinal)) return false;
    _skipIgnored++;
    if (!_skipLogged) { _skipLogged = true; log("type=voice_restart_guard\tcode=" + FrameSkipCode + "\tstate=first" +
      "\tframe_s=" + deltaTime.ToString("0.###", CultureInfo.InvariantCulture) + "\tlimit_s=" + FrameSkipSeconds.ToString("0.###", CultureInfo.InvariantCulture)); }
    return true;
  }
  private static long _last;
  private static double _delay;
  private static long _heldBack;
  private static long _ran;
  private static bool _heldBackLogged;

  internal static bool Allow(string? reason, Action<string> log) {
    var now = Stopwatch.GetTimestamp();
    // The first call sees an unlimited quiet time, so it clears the delay and runs at once.
    var quiet = _last == 0 ? double.MaxValue : (now - _last) / (double)Stopwatch.Frequency;
    if (quiet > QuietSeconds) _delay = 0;
    else if (quiet < _delay) {
      _heldBack++;
      if (!_heldBackLogged) { _heldBackLogged = true; log("type=voice_restart_guard\tcode=" + Code + "\tstate=first" +
        "\tdelay_s=" + _delay.ToString("0.##", CultureInfo.InvariantCulture) + "\treason=" + reason); }
      return false;
    }
    else _delay = _delay == 0 ? FirstDelay : Math.Min(MaxDelay, _delay * 2);
    _last = now; _ran++;
    // Group on the reason's stem before " (".
    var stem = reason ?? "";
    var at = stem.IndexOf(" (", StringComparison.Ordinal);
    // At > 0 keeps a reason that begins with " (" whole; a null reason is grouped under the empty
    // string.
    if (at > 0) stem = stem.Substring(0, at);
    _reasons.TryGetValue(stem, out var seen);
    _reasons[stem] = seen + 1;
    // Only the first allowed restart per stem is logged, with its full reason.
    if (seen == 0) log("type=voice_restart_guard\tcode=" + AllowedCode + "\tstate=reason\treason=" + reason);
    return true;
  }
  internal static string Summary() {
    var parts = new List<string>();
    foreach (var kv in _reasons) parts.Add(kv.Key + "=" + kv.Value);
    return "restarts_run=" + _ran + "\trestarts_held_back=" + _heldBack + "\tframe_skips_ignored=" + _skipIgnored + "\treasons=" + string.Join(";", parts);
  }
  internal static float FrameSkipSeconds = 0.5f;
  private static readonly Dictionary<string, int> _reasons = new();
  /// <summary>
  /// Turns both filters off and clears every counter, timestamp and reason.
  /// </summary>
  internal static void Reset() { Enabled = FrameSkipFilter = false; _skipIgnored = 0; _skipLogged = false; _last = 0; _delay = 0; _heldBack = _ran = 0; _heldBackLogged = false; _reasons.Clear(); }
}
