// Stand-in for the game's effect systems: ambient motes, air particles, the visor liquid, decay, shells, repellers, spitters.
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;
using UnityEngine.Rendering;

public partial class AmbientParticles : MonoBehaviour
{
    public AmbientParticles(IntPtr pointer) : base(pointer) { }
    public AmbientParticles() { }

    public int instanceCount { get => Get(0); set => Set(value); }
    /// <summary>Seconds of mote motion simulated since the last reset.</summary>
    public float simulatedTime { get => Get(0f); set => Set(value); }

    public void Start() => ResetSystem();
    public void Update() => UpdateSystem(Time.deltaTime);
    public void UpdateSystem(float deltaTime) => simulatedTime += deltaTime;
    public void ResetSystem() => simulatedTime = 0f;
}

namespace AirParticleSystem
{
    public partial class AirParticleSystem : MonoBehaviour
    {
        public AirParticleSystem(IntPtr pointer) : base(pointer) { }
        public AirParticleSystem() { }

        public float m_throttle { get => Get(1f); set => Set(value); }
        public int m_maxParticles { get => Get(0); set => Set(value); }
        /// <summary>Particles the buffers are sized for, and draw commands collected so far.</summary>
        public int m_bufferParticles { get => Get(0); set => Set(value); }
        public int m_commands { get => Get(0); set => Set(value); }

        public void Start() => InitializeAndPrewarmBuffers();
        public void InitializeAndPrewarmBuffers() => NotifyConfigChange();
        public void NotifyConfigChange() => m_bufferParticles = (int)(m_maxParticles * m_throttle);
        public void CollectCommands(CommandBuffer opaque, CommandBuffer transparent) => m_commands += m_bufferParticles > 0 ? 1 : 0;
    }
}

/// <summary>The screen liquid on the visor: two render textures bound to the HUD material.</summary>
public partial class GlassLiquidSystem : MonoBehaviour
{
    public GlassLiquidSystem(IntPtr pointer) : base(pointer) { }
    public GlassLiquidSystem() { }

    public Material HUDMaterial { get => Get<Material>(); set => Set(value); }
    public RenderTexture rtParams { get => Get<RenderTexture>(); set => Set(value); }
    public RenderTexture rtColor { get => Get<RenderTexture>(); set => Set(value); }
    public int m_commands { get => Get(0); set => Set(value); }

    public void Setup(int resolution, float quality)
    {
        var size = Math.Max(1, (int)(resolution * quality));
        rtParams = new RenderTexture(size, size, 0);
        rtColor = new RenderTexture(size, size, 0);
        if (HUDMaterial == null) return;
        HUDMaterial.SetTexture("_GlassLiquids_Params", rtParams);
        HUDMaterial.SetTexture("_GlassLiquids_Colour", rtColor);
    }

    public void CollectCommands(CommandBuffer buffer) => m_commands++;
}

/// <summary>Ejected shells: each ejection runs a coroutine that spawns one shell and lets it settle.</summary>
public partial class WeaponShellManager : MonoBehaviour
{
    public WeaponShellManager(IntPtr pointer) : base(pointer) { }
    public WeaponShellManager() { }

    public static readonly List<GameObject> Shells = new();

    public static _EjectShellInternal_d__11 EjectShell(Vector3 position) => new() { position = position };

    [Il2CppName("<EjectShellInternal>d__11")]
    public partial class _EjectShellInternal_d__11 : Il2CppSystem.Object
    {
        public _EjectShellInternal_d__11(IntPtr pointer) : base(pointer) { }
        public _EjectShellInternal_d__11() { }

        [Il2CppField(0x10, Name = "<>1__state")]
        public int __1__state { get => Read<int>(0x10); set => Write(0x10, value); }
        public Vector3 position { get => Get<Vector3>(); set => Set(value); }
        public GameObject shell { get => Get<GameObject>(); set => Set(value); }

        public bool MoveNext()
        {
            switch (__1__state)
            {
                case 0:
                    shell = new GameObject("Shell");
                    shell.transform.position = position;
                    Shells.Add(shell);
                    __1__state = 1;
                    return true;
                case 1:
                    Shells.Remove(shell);
                    UnityEngine.Object.Destroy(shell);
                    __1__state = -1;
                    return false;
                default: return false;
            }
        }
    }
}

public enum eFogRepellerSphereState { Initializing, Idle, Active, Depleting, Destroyed }

/// <summary>A thrown fog repeller: once spent it stays in the world, still rendered.</summary>
public partial class FogRepeller_Sphere : MonoBehaviour
{
    public FogRepeller_Sphere(IntPtr pointer) : base(pointer) { }
    public FogRepeller_Sphere() { }

    public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Renderer> m_renderers { get => Get<Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Renderer>>(); set => Set(value); }
    public eFogRepellerSphereState m_currentState { get => Get(eFogRepellerSphereState.Initializing); set => Set(value); }

    public void ChangeState(eFogRepellerSphereState state) => m_currentState = state;
}

/// <summary>A corpse's decay effect: once the decay has run, the renderer may be despawned, but its particles linger.</summary>
public partial class Decay : MonoBehaviour
{
    public Decay(IntPtr pointer) : base(pointer) { }
    public Decay() { }

    public ParticleSystem m_particles { get => Get<ParticleSystem>(); set => Set(value); }
    public SkinnedMeshRenderer m_renderer { get => Get<SkinnedMeshRenderer>(); set => Set(value); }
    public Il2CppSystem.Action OnDecaySafeToDespawnRenderer { get => Get<Il2CppSystem.Action>(); set => Set(value); }
    public float m_remaining { get => Get(-1f); set => Set(value); }

    public void Initialize(SkinnedMeshRenderer renderer, Il2CppSystem.Collections.Generic.List<IRF.InstancedRenderFeature> features)
    {
        m_renderer = renderer;
        m_remaining = -1f;
    }

    public void StartDecay(float duration)
    {
        m_remaining = duration;
        m_particles?.Play();
    }

    public void Update()
    {
        if (m_remaining < 0f) return;
        m_remaining -= Time.deltaTime;
        if (m_remaining > 0f) return;
        m_remaining = -1f;
        OnDecaySafeToDespawnRenderer?.Invoke();
    }
}

/// <summary>A wall spitter: its textures are shared by every spitter of the level.</summary>
public partial class InfectionSpitter : MonoBehaviour
{
    public InfectionSpitter(IntPtr pointer) : base(pointer) { }
    public InfectionSpitter() { }

    public Renderer m_renderer { get => Get<Renderer>(); set => Set(value); }

    public void Awake() => m_renderer ??= GetComponentInChildren<Renderer>(true);
}

/// <summary>A flyer's animation: its flesh bulbs own a material of their own.</summary>
public partial class FlyerAnimationController : MonoBehaviour
{
    public FlyerAnimationController(IntPtr pointer) : base(pointer) { }
    public FlyerAnimationController() { }

    public FleshBulbs m_fleshBulbs { get => Get<FleshBulbs>(); set => Set(value); }
}

public partial class FleshBulbs : Il2CppSystem.Object
{
    public FleshBulbs(IntPtr pointer) : base(pointer) { }
    public FleshBulbs() { }

    public Material m_material { get => Get<Material>(); set => Set(value); }
}

/// <summary>The lightning curves the weather loads the first time a level with lightning is generated.</summary>
public static class AnimationCurves
{
    public static AnimationCurve[] s_lightningStrikes;
    public static int loads;

    public static AnimationCurve[] LightningStrikes => s_lightningStrikes ??= LoadLightning();

    private static AnimationCurve[] LoadLightning()
    {
        loads++;
        var curves = new AnimationCurve[3];
        for (var i = 0; i < curves.Length; i++) curves[i] = new AnimationCurve();
        return curves;
    }
}

namespace FX_EffectSystem
{
    /// <summary>The effect manager: its reset empties the light lists but leaves the pooled point lights alive.</summary>
    public partial class FX_Manager : MonoBehaviour
    {
        public FX_Manager(IntPtr pointer) : base(pointer) { }
        public FX_Manager() { }

        public static Il2CppSystem.Collections.Generic.List<FX_PointLight> s_effectPointLights = new();
        public static Il2CppSystem.Collections.Generic.List<FX_PointLight> s_activeLights = new();
        public static Il2CppSystem.Collections.Generic.List<FX_PointLight> s_freeLights = new();

        public static void ResetManager()
        {
            foreach (var light in s_activeLights) if (light != null) s_freeLights.Add(light);
            s_activeLights.Clear();
            s_effectPointLights = new();
        }
    }

    public partial class FX_PointLight : MonoBehaviour
    {
        public FX_PointLight(IntPtr pointer) : base(pointer) { }
        public FX_PointLight() { }
    }
}
