// Stand-in for the IL2CPP runtime itself: the class registry built from the stand-in's own wrapper
// types, object allocation in native memory, and the pointer -> wrapper table.
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime;

public static class Il2CppRuntime
{
    private static readonly Dictionary<IntPtr, Il2CppObjectBase> Objects = new();
    private static readonly Dictionary<IntPtr, Dictionary<string, object>> States = new();

    internal static IntPtr Allocate(Il2CppObjectBase wrapper)
    {
        var type = wrapper.GetType();
        var size = Math.Max(16, InstanceSize(type));
        var pointer = Marshal.AllocHGlobal(size);
        unsafe { new Span<byte>((void*)pointer, size).Clear(); }
        Marshal.WriteIntPtr(pointer, Class(type));
        Objects[pointer] = wrapper;
        return pointer;
    }

    /// <summary>Every object allocated so far, through the wrapper that created it (destroyed ones included).</summary>
    public static IEnumerable<Il2CppObjectBase> Live => Objects.Values;

    /// <summary>Allocates a new T and makes it through its (IntPtr) constructor, as injected classes are.</summary>
    public static T Create<T>() where T : Il2CppObjectBase => (T)Create(typeof(T));

    public static Il2CppObjectBase Create(Type type)
    {
        var size = Math.Max(16, InstanceSize(type));
        var pointer = Marshal.AllocHGlobal(size);
        unsafe { new Span<byte>((void*)pointer, size).Clear(); }
        Marshal.WriteIntPtr(pointer, Class(type));
        var wrapper = (Il2CppObjectBase)Activator.CreateInstance(type, pointer);
        Objects[pointer] = wrapper;
        return wrapper;
    }

    /// <summary>
    /// Starts the stand-in runtime for a game folder: writes and maps its GameAssembly.dll and makes
    /// the kernel32/user32/GameAssembly imports answer. The loader calls it before any plug-in loads.
    /// </summary>
    public static void Start(string gameFolder) => throw new NotImplementedException();

    internal static Dictionary<string, object> State(IntPtr pointer)
    {
        if (!States.TryGetValue(pointer, out var state)) States[pointer] = state = new Dictionary<string, object>();
        return state;
    }

    /// <summary>The wrapper first made for this pointer when it is a T, else a new T(pointer); null for zero.</summary>
    public static T Wrap<T>(IntPtr pointer) where T : Il2CppObjectBase
    {
        if (pointer == IntPtr.Zero) return null;
        if (Objects.TryGetValue(pointer, out var known) && known is T same) return same;
        return (T)Activator.CreateInstance(typeof(T), pointer);
    }

    /// <summary>Follows the object's real class, read from its native block.</summary>
    public static T TryCast<T>(IntPtr pointer) where T : Il2CppObjectBase
    {
        if (pointer == IntPtr.Zero) return null;
        var actual = TypeOf(Marshal.ReadIntPtr(pointer));
        return actual != null && typeof(T).IsAssignableFrom(actual) ? Wrap<T>(pointer) : null;
    }

    // TODO(runtime): class registry (class blocks, fields, methods, images), sizes from [Il2CppField].
    public static IntPtr Class(Type type) => throw new NotImplementedException();

    public static Type TypeOf(IntPtr klass) => throw new NotImplementedException();

    internal static int InstanceSize(Type type) => throw new NotImplementedException();
}
