// Stand-in for Unity's physics: the Physics settings, LayerMask names, Collider and Rigidbody components.
namespace UnityEngine;

public sealed partial class Physics : Il2CppSystem.Object
{
    public Physics(IntPtr pointer) : base(pointer) { }

    public Physics() { }

    public static bool autoSyncTransforms { get; set; }
    public static bool autoSimulation { get; set; } = true;
    public static bool reuseCollisionCallbacks { get; set; }
    public static int defaultSolverIterations { get; set; } = 6;
}

public partial struct LayerMask
{
    // Unity's built-in layers; the rest are unnamed.
    private static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };

    public int value;

    /// <summary>
    /// Layers 6 and up always give an empty name here; Unity returns the names a project assigns
    /// them.
    /// </summary>
    public static string LayerToName(int layer) => layer >= 0 && layer < Names.Length ? Names[layer] : "";

}

public partial class Collider : Component
{
    public Collider(IntPtr pointer) : base(pointer) { }

    public Collider() { }

    public bool enabled { get => Get(true); set => Set(value); }

    public bool isTrigger { get => Get(false); set => Set(value); }

    /// <summary>The body on this GameObject or the nearest parent, as Unity attaches colliders.</summary>
    public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);
}

public partial class BoxCollider : Collider
{
    public BoxCollider(IntPtr pointer) : base(pointer) { }

    public BoxCollider() { }
}

public partial class MeshCollider : Collider
{
    public MeshCollider(IntPtr pointer) : base(pointer) { }

    public MeshCollider() { }
}

public partial class Rigidbody : Component
{
    public Rigidbody(IntPtr pointer) : base(pointer) { }

    public Rigidbody() { }

    public bool isKinematic { get => Get(false); set => Set(value); }

    public bool detectCollisions { get => Get(true); set => Set(value); }

    public Vector3 velocity { get => Get<Vector3>(); set => Set(value); }

    /// <summary>
    /// Only Sleep and WakeUp change this flag here; Unity's physics also sleeps and wakes bodies by
    /// itself.
    /// </summary>
    public bool IsSleeping() => Get(false, "<sleeping>");

    public void Sleep() => Set(true, "<sleeping>");

    public void WakeUp() => Set(false, "<sleeping>");
}
