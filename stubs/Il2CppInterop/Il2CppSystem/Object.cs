// Stand-in for the game's Il2CppSystem corlib: Object (root of every wrapped IL2CPP object), String,
// Type, GC and the delegates, whose invocation lists hold converted managed delegates.
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppSystem;

public partial class Object : Il2CppObjectBase
{
    public Object(IntPtr pointer) : base(pointer) { }

    public Object() { }

    public static implicit operator Object(string value) => (String)value;

    /// <summary>
    /// Each call makes a new Type object, so two calls for one class give different pointers,
    /// whereas IL2CPP hands back the same Type object for a class each time.
    /// </summary>
    public Type GetIl2CppType() => new() { Klass = Marshal.ReadIntPtr(Pointer) };
}

public sealed partial class String : Object
{
    public String(IntPtr pointer) : base(pointer) { }

    public static implicit operator String(string value) => value == null ? null : new String(IL2CPP.ManagedStringToIl2Cpp(value));

    public static implicit operator string(String value) => value == null ? null : IL2CPP.Il2CppStringToManaged(value.Pointer);

    public override string ToString() => this;
}

public partial class Type : Object
{
    public Type(IntPtr pointer) : base(pointer) { }

    public Type() { }

    internal IntPtr Klass { get => Get<IntPtr>(); set => Set(value); }

    public string Name => Il2CppRuntime.ByClass[Klass].Name;

    /// <summary>
    /// Any declaring class is ignored, so a nested class never gets the Outer+Inner form that
    /// System.Type.FullName gives.
    /// </summary>
    public string FullName => Il2CppRuntime.ByClass[Klass] is var info && info.Namespace != "" ? info.Namespace + "." + info.Name : info.Name;
}

public static class GC
{
    // The stand-in's heap is the CLR's: its wrappers and object state are collected there.
    public static int GetCollectionCount(int generation) => System.GC.CollectionCount(generation);
}

public partial class Delegate : Object
{
    public Delegate(IntPtr pointer) : base(pointer) { }

    public Delegate() { }

    internal System.Delegate Body { get => Get<System.Delegate>(); set => Set(value); }

    internal Delegate[] Leaves { get => Get<Delegate[]>() ?? new[] { this }; set => Set(value); }

    protected void Call(params object[] args)
    {
        foreach (var leaf in Leaves)
        {
            try { leaf.Body?.DynamicInvoke(args); }
            catch (TargetInvocationException error) { ExceptionDispatchInfo.Capture(error.InnerException!).Throw(); }
        }
    }

    protected static T Combine<T>(T a, T b) where T : Delegate => a == null ? b : b == null ? a : Make(a.Leaves.Concat(b.Leaves).ToArray(), a);

    /// <summary>Removes the last run of b's invocation list from a's, as System.Delegate.Remove does.</summary>
    protected static T Remove<T>(T a, T b) where T : Delegate
    {
        if (a == null || b == null) return a;
        var (all, run) = (a.Leaves, b.Leaves);
        for (var i = all.Length - run.Length; i >= 0; i--)
        {
            if (!run.Select((leaf, j) => leaf.Pointer == all[i + j].Pointer).All(same => same)) continue;
            var rest = all.Take(i).Concat(all.Skip(i + run.Length)).ToArray();
            return rest.Length == 0 ? null : Make(rest, a);
        }
        return a;
    }

    private static T Make<T>(Delegate[] leaves, T like) where T : Delegate
    {
        if (leaves.Length == 1) return (T)leaves[0];
        var combined = (T)Il2CppRuntime.Create(like.GetType());
        combined.Leaves = leaves;
        return combined;
    }
}

public partial class MulticastDelegate : Delegate
{
    public MulticastDelegate(IntPtr pointer) : base(pointer) { }

    public MulticastDelegate() { }
}

public sealed partial class Action : MulticastDelegate
{
    public Action(IntPtr pointer) : base(pointer) { }

    public void Invoke() => Call();

    public static Action operator +(Action a, Action b) => Combine(a, b);

    public static Action operator -(Action a, Action b) => Remove(a, b);
}

public sealed partial class Action<T> : MulticastDelegate
{
    public Action(IntPtr pointer) : base(pointer) { }

    public void Invoke(T obj) => Call(obj);

    public static Action<T> operator +(Action<T> a, Action<T> b) => Combine(a, b);

    public static Action<T> operator -(Action<T> a, Action<T> b) => Remove(a, b);
}

public sealed partial class Action<T1, T2> : MulticastDelegate
{
    public Action(IntPtr pointer) : base(pointer) { }

    public void Invoke(T1 arg1, T2 arg2) => Call(arg1, arg2);

    public static Action<T1, T2> operator +(Action<T1, T2> a, Action<T1, T2> b) => Combine(a, b);

    public static Action<T1, T2> operator -(Action<T1, T2> a, Action<T1, T2> b) => Remove(a, b);
}
