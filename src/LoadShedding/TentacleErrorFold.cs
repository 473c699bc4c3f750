using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using System;

namespace ForgePerformance.LoadShedding;

internal static class TentacleErrorFold {
  internal const string Code = "perf.tentacle-limit-reached";
  internal const string Message = "MovingEnemyTentacleBase, Could not allocate GPUCurvy-tentacle, Global limit is met, unable to spawn curvy thing";
  internal static bool Enabled;
  private static IntPtr _literal;
  private static long _count;

  /// <summary>
  /// The class is checked before conversion, so only native strings are converted and compared, and
  /// only an exact match counts.
  /// </summary>
  private static bool IsMessage(IntPtr pointer) => IL2CPP.il2cpp_object_get_class(pointer) == Il2CppClassPointerStore<string>.NativeClassPtr && IL2CPP.Il2CppStringToManaged(pointer) == Message;
  /// <summary>
  /// The Debug.LogError prefix's test: the tentacle limit message is let through once a level (until
  /// Take) and held after that, every one counted. The literal's pointer is remembered, so repeats
  /// skip the string conversion.
  /// </summary>
  internal static bool Hold(Il2CppSystem.Object? message) {
    if (!Enabled || message == null) return false;
    var pointer = message.Pointer;
    if (pointer != _literal) {
      if (!IsMessage(pointer)) return false;
      _literal = pointer;
    }
    return ++_count > 1;
  }
  /// <summary>
  /// Returns the count since the last call and zeroes it, so each total covers only new errors.
  /// </summary>
  internal static long Take() { var n = _count; _count = 0; return n; }
  internal static void Reset() { Enabled = false; _count = 0; }
}
