/*
 * Blanks the visor liquid on the game's HUD material by swapping its two liquid render textures
 * for one shared 1×1 transparent texture, and puts the originals back later. Suppress binds a
 * material once, keyed by its native pointer, and records the system's textures. BeforeSetup
 * restores and forgets that material before the system sets up again. EndLevel restores every
 * bound material and destroys the shared texture. Any exception switches the feature off through
 * Refuse, either for the level or for the session, and reports the cause through the callback
 * given to the constructor.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ForgePerformance.LoadShedding;

internal sealed class VisorLiquidSuppression {
  private const string ParamsSlot = "_GlassLiquids_Params";
  private const string ColourSlot = "_GlassLiquids_Colour";
  private readonly Action<string, bool> _refuse;
  /// <summary>
  /// Keyed by native pointer, so one material is bound at most once until BeforeSetup or EndLevel
  /// removes it.
  /// </summary>
  private readonly Dictionary<IntPtr, MaterialState> _materials = new();
  private Texture2D? _empty;
  internal int Refusals { get; private set; }
  internal long Seen, Changed, Restored, SkippedCommands;
  /// <summary>
  /// Only the level refusal is cleared by BeginLevel; a session refusal stays in force.
  /// </summary>
  private bool _sessionRefused, _levelRefused;
  internal bool Refused => _sessionRefused || _levelRefused;
  internal VisorLiquidSuppression(Action<string, bool> refuse) => _refuse = refuse;

  internal void BeginLevel() { Seen = Changed = Restored = SkippedCommands = 0; _levelRefused = false; }
  internal void Suppress(GlassLiquidSystem system) {
    if (Refused) return;
    try { Bind(system); } catch (Exception error) { Refuse(error); }
  }

  private void Bind(GlassLiquidSystem system) {
    if (system == null || system.HUDMaterial == null) throw new InvalidOperationException("The game's screen liquid system has no HUD material.");
    Material material = system.HUDMaterial;
    // An already bound material returns early, so Seen and Changed count it only once.
    if (_materials.ContainsKey(material.Pointer)) return;
    // The two textures must both be present and distinct, because each is restored into its own
    // slot.
    if (system.rtParams == null || system.rtColor == null || system.rtParams == system.rtColor) throw new InvalidOperationException("The two texture bindings of the visor liquid material are unavailable.");
    // One shared texture is made on first use; Apply(false, true) uploads it without mipmaps and
    // drops its readable CPU copy.
    if (_empty == null) {
      _empty = new Texture2D(1, 1, TextureFormat.RGBA32, false);
      _empty.SetPixel(0, 0, Color.clear); _empty.Apply(false, true);
    }
    var state = new MaterialState(material, new[] {
      new TextureSlot(ParamsSlot, system.rtParams),
      new TextureSlot(ColourSlot, system.rtColor)
    });
    // The state is recorded before any SetTexture call, so a failure partway through still leaves
    // EndLevel a record to restore.
    _materials.Add(material.Pointer, state); Seen++;
    foreach (var slot in state.Slots) material.SetTexture(slot.Name, _empty);
    Changed++;
  }
  internal void BeforeSetup(GlassLiquidSystem system) {
    if (Refused) return;
    try {
      if (system == null || system.HUDMaterial == null) return;
      // The record is removed after restoring, so the next Suppress binds the material afresh.
      if (_materials.TryGetValue(system.HUDMaterial.Pointer, out var state)) { Restore(state); _materials.Remove(system.HUDMaterial.Pointer); }
    } catch (Exception error) { Refuse(error); }
  }
  /// <summary>
  /// Returns true only once the feature is refused; otherwise it counts one skipped command.
  /// </summary>
  internal bool Collect() { if (Refused) return true; SkippedCommands++; return false; }
  internal void Refuse(Exception error) {
    if (Refused) return; Refusals++;
    // Missing members or failed type loads refuse the feature for the session; every other error
    // refuses it for the level only.
    var session = error is MissingMemberException or TypeLoadException;
    if (session) _sessionRefused = true; else _levelRefused = true;
    var cause = error.GetType().Name + ": " + error.Message;
    // Restores everything at once, and adds any restore failure to the reported cause.
    try { EndLevel(); } catch (Exception restore) { cause += "; restore failed: " + restore.GetType().Name + ": " + restore.Message; }
    try { _refuse(cause, session); } catch (Exception report) { Console.Error.WriteLine("visor-liquid-off refusal report failed: " + cause + "; " + report.GetType().Name + ": " + report.Message); }
  }
  private void Restore(MaterialState state) {
    if (state.Material == null) return;
    foreach (var slot in state.Slots) state.Material.SetTexture(slot.Name, slot.Original);
    Restored++;
  }
  internal void EndLevel() {
    Exception? failure = null;
    foreach (var state in _materials.Values) {
      // A failure does not stop the loop, so the remaining materials are still restored; only the
      // first error is kept.
      try { Restore(state); } catch (Exception error) { failure ??= error; }
    }
    // The records are cleared and the texture destroyed even after a failure, and only then is the
    // first error thrown.
    _materials.Clear(); if (_empty != null) UnityEngine.Object.Destroy(_empty); _empty = null;
    if (failure is not null) throw failure;
  }

  private sealed record TextureSlot(string Name, Texture? Original);
  private sealed record MaterialState(Material? Material, TextureSlot[] Slots);
}
