/*
 * Per-frame hook: Update advances the crowd probe and ticks any current controller; destruction,
 * unless the plugin is quitting, ends its level.
 */
using System;
using UnityEngine;

namespace ForgePerformance.LoadShedding;

public sealed class LoadSheddingWatch(IntPtr pointer) : MonoBehaviour(pointer) {
    public void Update() {
        Crowd.Probe.Frame();
        LoadSheddingController.Current?.Tick();
    }
    public void OnDestroy() {
        if (!Plugin.Quitting) LoadSheddingController.Current?.EndLevel();
    }
}
