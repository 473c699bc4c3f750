// Stand-in for UnityEngine.Object, Component, Behaviour, MonoBehaviour and GameObject: objects that
// live on a GameObject hierarchy, compare equal to null once destroyed, and are found while alive.
namespace UnityEngine;

public partial class Object : Il2CppSystem.Object
{
    public Object(IntPtr pointer) : base(pointer) { }

    public Object() { }

    public string name { get => Get(""); set => Set(value); }

    // TODO(unity): destroyed state, == null, FindObjectsOfType, Destroy.
}

public partial class Component : Object
{
    public Component(IntPtr pointer) : base(pointer) { }

    public Component() { }

    public GameObject gameObject { get => Get<GameObject>(); internal set => Set(value); }
}

public partial class Behaviour : Component
{
    public Behaviour(IntPtr pointer) : base(pointer) { }

    public Behaviour() { }

    public bool enabled { get => Get(true); set => Set(value); }
}

public partial class MonoBehaviour : Behaviour
{
    public MonoBehaviour(IntPtr pointer) : base(pointer) { }

    public MonoBehaviour() { }
}

public sealed partial class GameObject : Object
{
    public GameObject(IntPtr pointer) : base(pointer) { }

    public GameObject() { }
}

public partial class Transform : Component
{
    public Transform(IntPtr pointer) : base(pointer) { }

    public Transform() { }
}
