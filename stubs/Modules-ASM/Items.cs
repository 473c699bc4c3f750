// Stand-in for the game's pooled items: the object pool, glue projectiles and their sound, debris.
using UnityEngine;

namespace ObjectPooler
{
    /// <summary>A pool of one prefab: Get hands out a free instance or a new one and lists it as used until Return.</summary>
    public partial class Pool : Il2CppSystem.Object
    {
        public Pool(IntPtr pointer) : base(pointer) { }
        public Pool() { }

        public string m_name { get => Get("Pooled"); set => Set(value); }
        public Il2CppSystem.Collections.Generic.LinkedList<GameObject> m_usedInstances { get => Get<Il2CppSystem.Collections.Generic.LinkedList<GameObject>>(); set => Set(value); }
        private Stack<GameObject> m_freeInstances
        {
            get { var free = Get<Stack<GameObject>>(); if (free == null) Set(free = new Stack<GameObject>()); return free; }
        }

        public GameObject Get(Vector3 position, Quaternion rotation, bool active)
        {
            m_usedInstances ??= new();
            var go = m_freeInstances.Count > 0 ? m_freeInstances.Pop() : new GameObject(m_name);
            go.transform.position = position;
            go.transform.rotation = rotation;
            go.SetActive(active);
            m_usedInstances.AddLast(go);
            return go;
        }

        public void Return(GameObject go)
        {
            if (m_usedInstances == null || !m_usedInstances.Remove(go)) return;
            go.SetActive(false);
            m_freeInstances.Push(go);
        }
    }
}

/// <summary>A sound emitter taken from the sound pool; Recycle hands it back.</summary>
public partial class CellSoundPlayer : Il2CppSystem.Object
{
    public CellSoundPlayer(IntPtr pointer) : base(pointer) { }
    public CellSoundPlayer() { }

    public bool m_recycled { get => Get(false); set => Set(value); }

    public void Recycle() => m_recycled = true;
}

/// <summary>A foam ball: destroying it drops the object but not its sound player.</summary>
public partial class GlueGunProjectile : MonoBehaviour
{
    public GlueGunProjectile(IntPtr pointer) : base(pointer) { }
    public GlueGunProjectile() { }

    public CellSoundPlayer m_sound { get => Get<CellSoundPlayer>(); set => Set(value); }

    public void SyncDestroy() => UnityEngine.Object.Destroy(gameObject);
}

public partial class DestructionObjects : Il2CppSystem.Object
{
    public DestructionObjects(IntPtr pointer) : base(pointer) { }
    public DestructionObjects() { }

    public GameObject m_DestructionObject { get => Get<GameObject>(); set => Set(value); }
}

/// <summary>Breakable debris: a sequence frees every piece and throws it as a moving body.</summary>
public partial class DebrisSpawner : MonoBehaviour
{
    public DebrisSpawner(IntPtr pointer) : base(pointer) { }
    public DebrisSpawner() { }

    public Il2CppSystem.Collections.Generic.List<DestructionObjects> m_destructionObjects { get => Get<Il2CppSystem.Collections.Generic.List<DestructionObjects>>(); set => Set(value); }

    public void RunSequence() => Scatter();

    public void RunSequence(Transform align) => Scatter();

    private void Scatter()
    {
        if (m_destructionObjects == null) return;
        foreach (var entry in m_destructionObjects)
        {
            var go = entry?.m_DestructionObject;
            if (go == null) continue;
            go.SetActive(true);
            var collider = go.GetComponent<MeshCollider>();
            if (collider != null) collider.enabled = true;
            var body = go.GetComponent<Rigidbody>();
            if (body == null) continue;
            body.isKinematic = false;
            body.detectCollisions = true;
            body.velocity = new Vector3(0f, 4f, 0f);
            body.WakeUp();
        }
    }
}
