// Stand-in for UnityEngine.Object, Component, Behaviour, MonoBehaviour, GameObject and Transform: objects that
// live on a GameObject hierarchy, compare equal to null once destroyed, and are found while alive.
using System.Reflection;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public partial class Object : Il2CppSystem.Object
{
    private static int _lastId;
    private static readonly Dictionary<(Type, string), MethodInfo> Messages = new();

    public Object(IntPtr pointer) : base(pointer) { }

    public Object() { }

    public virtual string name { get => Get(""); set => Set(value); }

    /// <summary>A per-object list or table, made on first use.</summary>
    internal T Table<T>(string key) where T : class, new()
    {
        var value = Get<T>(null, key);
        if (value == null) Set(value = new T(), key);
        return value;
    }

    internal bool Destroyed { get => Get(false, "<destroyed>"); set => Set(value, "<destroyed>"); }

    public int GetInstanceID()
    {
        // IDs are handed out lazily, from 1 upward, on first call; Unity assigns one at creation,
        // negative for objects made at runtime.
        var id = Get(0, "<id>");
        if (id == 0) Set(id = ++_lastId, "<id>");
        return id;
    }

    // Unity's null test: a destroyed object equals null, and two wrappers of one object are equal.
    public static bool operator ==(Object a, Object b)
    {
        bool liveA = a, liveB = b;
        return liveA && liveB ? a.Pointer == b.Pointer : liveA == liveB;
    }

    public static bool operator !=(Object a, Object b) => !(a == b);

    public static implicit operator bool(Object o) => o is not null && !o.Destroyed;

    public static void Destroy(Object obj)
    {
        // Destruction happens at once here; Unity defers Destroy to the end of the current frame.
        if (obj) obj.DestroyNow();
    }

    internal virtual void DestroyNow() => Destroyed = true;

    /// <summary>Live objects of T; components and GameObjects only while their GameObject is active.</summary>
    public static Il2CppArrayBase<T> FindObjectsOfType<T>() where T : Object =>
        new Il2CppReferenceArray<T>(Found<T>().ToArray());

    internal static IEnumerable<T> Found<T>() where T : Object =>
        Il2CppRuntime.Live.ToArray().OfType<T>().Where(o => o && (o switch
        {
            GameObject go => go.activeInHierarchy,
            Component c => c.gameObject is not { } go || go.activeInHierarchy,
            _ => true,
        }));

    /// <summary>Calls a parameterless message method (Update, OnDestroy...) declared on the type or a base.</summary>
    internal bool SendMessage(string message)
    {
        var type = GetType();
        if (!Messages.TryGetValue((type, message), out var method))
        {
            for (var t = type; method == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            Messages[(type, message)] = method;
        }
        if (method == null) return false;
        try { method.Invoke(this, null); }
        catch (TargetInvocationException error) { Debug.LogException(error.InnerException ?? error); }
        return true;
    }
}

public partial class Component : Object
{
    // Read by reflection (WindNativePointers) to invoke get_transform on a raw object pointer.
    private static readonly IntPtr NativeMethodInfoPtr_get_transform_Public_get_Transform_0 =
        Il2CppRuntime.Method(typeof(Component).GetProperty(nameof(transform)).GetMethod);

    public Component(IntPtr pointer) : base(pointer) { }

    public Component() { }

    public GameObject gameObject { get => Get<GameObject>(); internal set => Set(value); }

    public Transform transform => this as Transform ?? gameObject?.transform;

    public override string name { get => gameObject?.name ?? base.name; set { if (gameObject is { } go) go.name = value; else base.name = value; } }

    public T GetComponent<T>() where T : Component => gameObject?.GetComponent<T>();

    public T GetComponentInChildren<T>(bool includeInactive = false) where T : Component => gameObject?.GetComponentInChildren<T>(includeInactive);

    public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive = false) where T : Component =>
        gameObject?.GetComponentsInChildren<T>(includeInactive) ?? new Il2CppReferenceArray<T>(0);

    public T GetComponentInParent<T>(bool includeInactive = false) where T : Component => gameObject?.GetComponentInParent<T>(includeInactive);

    internal override void DestroyNow()
    {
        // Unity logs an error when a Transform is destroyed this way; this stub returns silently.
        if (this is Transform && gameObject) return; // a Transform goes only with its GameObject
        if (this is MonoBehaviour) SendMessage("OnDestroy");
        gameObject?.Components.Remove(this);
        base.DestroyNow();
    }
}

public partial class Behaviour : Component
{
    public Behaviour(IntPtr pointer) : base(pointer) { }

    public Behaviour() { }

    public bool enabled { get => Get(true); set => Set(value); }

    public bool isActiveAndEnabled => enabled && gameObject is { } go && go.activeInHierarchy;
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

    public GameObject(string name) => this.name = name;

    internal List<Component> Components => Table<List<Component>>("<components>");

    /// <summary>
    /// The Transform is made on first access, so it need not be first in Components; in Unity every
    /// GameObject has one from creation, listed first.
    /// </summary>
    public Transform transform => Get<Transform>() ?? Attach(new Transform());

    public int layer { get => Get(0); set => Set(value); }

    public bool isStatic { get => Get(false); set => Set(value); }

    public string tag { get => Get("Untagged"); set => Set(value); }

    public bool activeSelf => Get(true, "<active>");

    public bool activeInHierarchy => activeSelf && (Get<Transform>(null, "transform")?.parent?.gameObject is not { } up || up.activeInHierarchy);

    public void SetActive(bool value) => Set(value, "<active>");

    /// <summary>Puts a component made elsewhere (BasePlugin.AddComponent) on this GameObject.</summary>
    public T Attach<T>(T component) where T : Component
    {
        component.gameObject = this;
        Components.Add(component);
        if (component is Transform t && Get<Transform>(null, "transform") == null) Set(t, "transform");
        return component;
    }

    /// <summary>
    /// No Awake or OnEnable is sent, whereas Unity calls them inside AddComponent on an active
    /// GameObject.
    /// </summary>
    public T AddComponent<T>() where T : Component => Attach(Il2CppRuntime.Create<T>());

    public T GetComponent<T>() where T : Component => Components.OfType<T>().FirstOrDefault();

    public T GetComponentInChildren<T>(bool includeInactive = false) where T : Component => InChildren<T>(includeInactive).FirstOrDefault();

    public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive = false) where T : Component =>
        new Il2CppReferenceArray<T>(InChildren<T>(includeInactive).ToArray());

    public T GetComponentInParent<T>(bool includeInactive = false) where T : Component
    {
        for (var go = this; go != null; go = go.transform.parent?.gameObject)
            if ((includeInactive || go.activeInHierarchy) && go.GetComponent<T>() is { } found) return found;
        return null;
    }

    // Depth-first from this object, as Unity orders them; inactive branches only when asked.
    internal IEnumerable<T> InChildren<T>(bool includeInactive) where T : Component
    {
        if (!includeInactive && !activeInHierarchy) return Enumerable.Empty<T>();
        return Components.OfType<T>().Concat(transform.Children.ToArray()
            .SelectMany(child => includeInactive || child.gameObject.activeSelf ? child.gameObject.InChildren<T>(true) : Enumerable.Empty<T>()));
    }

    internal override void DestroyNow()
    {
        var t = transform;
        // As in Unity, the object's own components get OnDestroy while its children are still attached.
        foreach (var component in Components.ToArray()) component.DestroyNow();
        foreach (var child in t.Children.ToArray()) child.gameObject.DestroyNow();
        t.SetParent(null);
        t.Destroyed = true;
        base.DestroyNow();
    }
}

public partial class Transform : Component
{
    public Transform(IntPtr pointer) : base(pointer) { }

    public Transform() { }

    internal List<Transform> Children => Table<List<Transform>>("<children>");

    /// <summary>
    /// Position is stored as given, so moving a parent leaves its children in place here, unlike
    /// Unity.
    /// </summary>
    public Vector3 position { get => Get<Vector3>(); set => Set(value); }

    public Quaternion rotation { get => Get(Quaternion.identity); set => Set(value); }

    public Transform parent { get => Get<Transform>(); set => SetParent(value); }

    /// <summary>
    /// worldPositionStays is ignored; since positions are stored as world values, this acts like
    /// Unity with true.
    /// </summary>
    public void SetParent(Transform parent, bool worldPositionStays = true)
    {
        this.parent?.Children.Remove(this);
        Set(parent, nameof(this.parent));
        parent?.Children.Add(this);
    }
}
