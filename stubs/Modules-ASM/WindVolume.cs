// Stand-in for the game's wind volume: affectors in one static set, and the wind camera that copies
// them into its 64 fixed slots on each update.
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace WindVolume;

// Inside the namespace, so the game's collections win over the implicit System ones.
using Il2CppSystem.Collections.Generic;

public partial class WindVolumeAffector : MonoBehaviour
{
    public WindVolumeAffector(IntPtr pointer) : base(pointer) { }
    public WindVolumeAffector() { }

    [Il2CppField] public static HashSet<WindVolumeAffector> instances { get; set; }

    public void OnEnable() => (instances ??= new()).Add(this);
    public void OnDisable() => instances?.Remove(this);
}

public partial class WindVolumeCamera : MonoBehaviour
{
    public WindVolumeCamera(IntPtr pointer) : base(pointer) { }
    public WindVolumeCamera() { }

    public const int MAX_AFFECTOR_COUNT = 64;

    [Il2CppField(0x18)] public Camera m_camera { get => ReadObject<Camera>(0x18); set => WriteObject(0x18, value); }
    /// <summary>The fixed slots the last update filled, and how many it filled.</summary>
    public WindVolumeAffector[] m_affectors { get { var slots = Get<WindVolumeAffector[]>(); if (slots == null) Set(slots = new WindVolumeAffector[MAX_AFFECTOR_COUNT]); return slots; } }
    public int m_affectorCount { get => Get(0); set => Set(value); }

    public void UpdateVolume()
    {
        var count = 0;
        foreach (var affector in WindVolumeAffector.instances)
            m_affectors[count++] = affector;
        m_affectorCount = count;
    }
}
