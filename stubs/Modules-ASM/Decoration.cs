// Stand-in for the game's decoration as decoration shedding sees it: level objects in the culling graph,
// rotating props, light collections, shadow generators, and the pooled decals of effect groups.
using CullingSystem;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>Puts a level object into the culling graph: its cullable, registered in the node it stands in.</summary>
public partial class LG_Culler : MonoBehaviour
{
    public LG_Culler(IntPtr pointer) : base(pointer) { }
    public LG_Culler() { }

    public C_Cullable m_cullable { get => Get<C_Cullable>(); set => Set(value); }
    public C_Node m_node { get => Get<C_Node>(); set => Set(value); }

    public void Register(C_Node node, C_Cullable cullable)
    {
        (m_node, m_cullable) = (node, cullable);
        (node.m_cullables ??= new()).Add(cullable);
        cullable.IsRegistered = true;
    }
}

/// <summary>A prop its animator turns (fans, rotating lights); it draws and moves nothing else.</summary>
public partial class LG_AnimatorRotator : MonoBehaviour
{
    public LG_AnimatorRotator(IntPtr pointer) : base(pointer) { }
    public LG_AnimatorRotator() { }
}

/// <summary>A light's shadow map: each injection draws the shadows of its registered casters.</summary>
public partial class CL_ShadowGenerator : MonoBehaviour
{
    public CL_ShadowGenerator(IntPtr pointer) : base(pointer) { }
    public CL_ShadowGenerator() { }

    public Il2CppSystem.Collections.Generic.List<C_Cullable> m_casters { get => Get<Il2CppSystem.Collections.Generic.List<C_Cullable>>(); set => Set(value); }
    /// <summary>The casters whose shadows the last injection drew.</summary>
    public List<C_Cullable> m_drawn { get => Get<List<C_Cullable>>() ?? new(); set => Set(value); }

    public void InjectCommands(CommandBuffer cmd) => m_drawn = m_casters?.Where(caster => caster.IsRegistered).ToList();
}

namespace LevelGeneration
{
    /// <summary>Lights the game drives together (zone lighting, alarms); the scan collects those below it.</summary>
    public partial class LG_LightCollection : MonoBehaviour
    {
        public LG_LightCollection(IntPtr pointer) : base(pointer) { }
        public LG_LightCollection() { }

        public Il2CppSystem.Collections.Generic.List<Light> m_lights { get => Get<Il2CppSystem.Collections.Generic.List<Light>>(); set => Set(value); }

        public void ScanForLights()
        {
            m_lights = new();
            foreach (var light in GetComponentsInChildren<Light>(true)) m_lights.Add(light);
        }
    }
}

namespace Decals
{
    /// <summary>The projector that draws a decal onto the surfaces it covers.</summary>
    public partial class Decal : MonoBehaviour
    {
        public Decal(IntPtr pointer) : base(pointer) { }
        public Decal() { }
    }
}

namespace FX_EffectSystem
{
    /// <summary>Effect groups: 1 to 16 are impacts of shots and hits; 0 and 17 on are scans and markers.</summary>
    public enum FX_GroupName { None, Impact_Bullet, Impact_Blood, Scan_Marker = 17 }

    public partial class FX_Manager
    {
        /// <summary>Each group's pooled decals; playing an effect starts the group's first free one.</summary>
        public static readonly Dictionary<FX_GroupName, List<FX_Decal>> s_decalPools = new();

        public static void PlayEffect(bool sync, FX_GroupName effectGroup, Transform parent, Vector3 position, Quaternion rotation, bool playSound)
        {
            var decal = s_decalPools.GetValueOrDefault(effectGroup)?.FirstOrDefault(pooled => pooled && !pooled.m_playing);
            if (decal == null) return;
            decal.transform.position = position;
            decal.transform.rotation = rotation;
            decal.SetPlayStart();
        }
    }

    /// <summary>A pooled decal: it shows from its play start for its lifetime, then goes back to its pool.</summary>
    public partial class FX_Decal : MonoBehaviour
    {
        public FX_Decal(IntPtr pointer) : base(pointer) { }
        public FX_Decal() { }

        public float m_lifeTime { get => Get(10f); set => Set(value); }
        public float m_playStart { get => Get(0f); set => Set(value); }
        public bool m_playing { get => Get(false); set => Set(value); }

        public void SetPlayStart()
        {
            m_playStart = Time.time;
            m_playing = true;
            gameObject.SetActive(true);
        }

        public void ReturnToPool()
        {
            m_playing = false;
            gameObject.SetActive(false);
        }

        public void Update()
        {
            if (m_playing && Time.time - m_playStart >= m_lifeTime) ReturnToPool();
        }
    }
}
