// Stand-in for the game's instanced render features (IRF): a behaviour placing many instances of one
// mesh (plants, decoration), its renderer (transforms, bounds, spring and sway, draw, shadow command),
// its descriptor and its material controller.
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace IRF;

public partial class InstancedRenderFeature : MonoBehaviour
{
    public InstancedRenderFeature(IntPtr pointer) : base(pointer) { }
    public InstancedRenderFeature() { }

    /// <summary>Features currently enabled, as the game's feature manager holds them.</summary>
    public static readonly List<InstancedRenderFeature> Active = new();

    [Il2CppField(0x39)] public bool ForceStatic { get => Read<bool>(0x39); set => Write(0x39, value); }
    [Il2CppField(0x40)] public InstancedRenderFeatureDescriptor m_descriptor { get => ReadObject<InstancedRenderFeatureDescriptor>(0x40); set => WriteObject(0x40, value); }
    [Il2CppField(0x48)] public bool m_dynamicTransforms { get => Read<bool>(0x48); set => Write(0x48, value); }
    [Il2CppField(0x4a)] public bool m_disablePhysics { get => Read<bool>(0x4a); set => Write(0x4a, value); }
    [Il2CppField(0x50)] public InstancedRenderFeatureRenderer m_renderer { get => ReadObject<InstancedRenderFeatureRenderer>(0x50); set => WriteObject(0x50, value); }
    [Il2CppField(0x58)] public Transform m_enemyRoot { get => ReadObject<Transform>(0x58); set => WriteObject(0x58, value); }
    public InstancedRenderFeatureController m_controller { get => Get<InstancedRenderFeatureController>(); set => Set(value); }
    public List<Vector3> Instances { get => Get<List<Vector3>>(); set => Set(value); }

    public InstancedRenderFeatureRenderer Renderer => m_renderer;

    public void OnEnable() { if (!Active.Contains(this)) Active.Add(this); }

    public void OnDisable() => Active.Remove(this);

    // The renderer's compute shader and the controller's materials stay behind: the leak the plug-in's cleanup frees.
    public void OnDestroy()
    {
        Active.Remove(this);
        Instances = null;
    }

    /// <summary>Steps the instances' spring and sway, refreshes their transforms and draws them.</summary>
    public void LateUpdate()
    {
        var renderer = m_renderer;
        if (renderer == null) return;
        renderer.Update(Time.deltaTime);
        if (!renderer.m_updatedTransformsOnce && Instances is { Count: > 0 } instances)
        {
            Vector3 min = instances[0], max = instances[0];
            foreach (var p in instances)
            {
                min = new Vector3(MathF.Min(min.x, p.x), MathF.Min(min.y, p.y), MathF.Min(min.z, p.z));
                max = new Vector3(MathF.Max(max.x, p.x), MathF.Max(max.y, p.y), MathF.Max(max.z, p.z));
            }
            // Each instance reaches half a metre around its position.
            renderer.m_staticBounds = new Bounds((min + max) * 0.5f, max - min + new Vector3(1, 1, 1));
        }
        renderer.m_updatedTransformsOnce = true;
        renderer.Draw(renderer._cullingCamera);
    }
}

public partial class InstancedRenderFeatureRenderer : Il2CppSystem.Object
{
    public InstancedRenderFeatureRenderer(IntPtr pointer) : base(pointer) { }
    public InstancedRenderFeatureRenderer() { }

    [Il2CppField(0x58)] public InstancedRenderFeature m_irf { get => ReadObject<InstancedRenderFeature>(0x58); set => WriteObject(0x58, value); }
    [Il2CppField(0x94)] public Bounds m_staticBounds { get => Read<Bounds>(0x94); set => Write(0x94, value); }
    [Il2CppField(0xc1)] public bool m_updatedTransformsOnce { get => Read<bool>(0xc1); set => Write(0xc1, value); }
    [Il2CppField(0x12c)] public bool m_gameObjectIsStatic { get => Read<bool>(0x12c); set => Write(0x12c, value); }
    public ComputeShader m_compute { get => Get<ComputeShader>(); set => Set(value); }
    public Camera _cullingCamera { get => Get<Camera>(); set => Set(value); }

    /// <summary>Spring and sway steps computed, and the time they covered.</summary>
    public int physicsSteps { get => Get(0); set => Set(value); }
    public float swayTime { get => Get(0f); set => Set(value); }
    public int draws { get => Get(0); set => Set(value); }
    public Camera drawnCamera { get => Get<Camera>(); set => Set(value); }
    public int shadowCommands { get => Get(0); set => Set(value); }

    /// <summary>Steps the spring and sway of a plant's instances over deltaTime.</summary>
    public void Update(float deltaTime)
    {
        if (m_irf?.m_descriptor?.SpringBehaviour == null || m_irf.m_disablePhysics) return;
        physicsSteps++;
        swayTime += deltaTime;
    }

    /// <summary>Draws the instances into the camera; a null camera draws into every camera that renders the layer.</summary>
    public void Draw(Camera camera)
    {
        draws++;
        drawnCamera = camera;
        InjectShadowDrawCommand();
    }

    public void InjectShadowDrawCommand() => shadowCommands++;
}

public partial class InstancedRenderFeatureDescriptor : Il2CppSystem.Object
{
    public InstancedRenderFeatureDescriptor(IntPtr pointer) : base(pointer) { }
    public InstancedRenderFeatureDescriptor() { }

    /// <summary>The plant's spring and sway; null for instances that never move.</summary>
    [Il2CppField(0x60)] public InstancedSpringBehaviour SpringBehaviour { get => ReadObject<InstancedSpringBehaviour>(0x60); set => WriteObject(0x60, value); }
}

public partial class InstancedSpringBehaviour : Il2CppSystem.Object
{
    public InstancedSpringBehaviour(IntPtr pointer) : base(pointer) { }
    public InstancedSpringBehaviour() { }
}

public partial class InstancedRenderFeatureController : Il2CppSystem.Object
{
    public InstancedRenderFeatureController(IntPtr pointer) : base(pointer) { }
    public InstancedRenderFeatureController() { }

    public Il2CppReferenceArray<Material> Materials { get => Get<Il2CppReferenceArray<Material>>(); set => Set(value); }
}
