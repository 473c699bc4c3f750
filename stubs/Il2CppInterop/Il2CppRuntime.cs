// Stand-in for the IL2CPP runtime itself: the class registry built from the stand-in's own wrapper
// types, object allocation in native memory, the pointer -> wrapper table, icalls and method infos.
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime;

public static partial class Il2CppRuntime
{
    private static readonly Dictionary<IntPtr, Il2CppObjectBase> Objects = new();
    private static readonly Dictionary<IntPtr, Dictionary<string, object>> States = new();
    private static readonly Dictionary<string, Delegate> ICalls = new();
    internal static readonly Dictionary<Type, ClassInfo> ByType = new();
    internal static readonly Dictionary<IntPtr, ClassInfo> ByClass = new();
    internal static readonly Dictionary<string, ImageInfo> Images = new();
    internal static readonly Dictionary<IntPtr, MemberInfo> Fields = new();
    internal static readonly Dictionary<IntPtr, MethodBase> Methods = new();
    private static readonly Dictionary<MethodBase, IntPtr> Infos = new();
    internal static long AllocatedBytes;

    /// <summary>Every object allocated so far, through the wrapper that created it (destroyed ones included).</summary>
    public static IEnumerable<Il2CppObjectBase> Live => Objects.Values;

    /// <summary>Allocates a new T and makes it through its (IntPtr) constructor, as injected classes are.</summary>
    public static T Create<T>() where T : Il2CppObjectBase => (T)Create(typeof(T));

    public static Il2CppObjectBase Create(Type type)
    {
        var wrapper = (Il2CppObjectBase)Activator.CreateInstance(type, Block(InstanceSize(type)));
        Adopt(wrapper);
        return wrapper;
    }

    internal static IntPtr Allocate(Il2CppObjectBase wrapper)
    {
        var pointer = Block(InstanceSize(wrapper.GetType()));
        Marshal.WriteIntPtr(pointer, Class(wrapper.GetType()));
        Objects[pointer] = wrapper;
        return pointer;
    }

    /// <summary>A zeroed native block; the caller writes its class word (see <see cref="Adopt"/>).</summary>
    internal static unsafe IntPtr Block(long size)
    {
        size = Math.Max(16, size);
        AllocatedBytes += size;
        return (IntPtr)NativeMemory.AllocZeroed((nuint)size);
    }

    /// <summary>Stamps a wrapper's class into its block and makes it the wrapper Wrap returns.</summary>
    internal static void Adopt(Il2CppObjectBase wrapper)
    {
        Marshal.WriteIntPtr(wrapper.Pointer, Class(wrapper.GetType()));
        Objects[wrapper.Pointer] = wrapper;
    }

    internal static Dictionary<string, object> State(IntPtr pointer)
    {
        if (!States.TryGetValue(pointer, out var state)) States[pointer] = state = new Dictionary<string, object>();
        return state;
    }

    /// <summary>The wrapper first made for this pointer when it is a T, else a new T(pointer); null for zero.</summary>
    public static T Wrap<T>(IntPtr pointer) where T : Il2CppObjectBase => (T)Wrap(typeof(T), pointer);

    internal static Il2CppObjectBase Wrap(Type type, IntPtr pointer)
    {
        if (pointer == IntPtr.Zero) return null;
        if (Objects.TryGetValue(pointer, out var known) && type.IsInstanceOfType(known)) return known;
        return (Il2CppObjectBase)Activator.CreateInstance(type, pointer);
    }

    /// <summary>Follows the object's real class, read from its native block.</summary>
    public static T TryCast<T>(IntPtr pointer) where T : Il2CppObjectBase
    {
        if (pointer == IntPtr.Zero) return null;
        var actual = TypeOf(Marshal.ReadIntPtr(pointer));
        return actual != null && typeof(T).IsAssignableFrom(actual) ? Wrap<T>(pointer) : null;
    }

    /// <summary>Makes an icall answer IL2CPP.ResolveICall("Namespace.Type::method"), as the engine registers its own.</summary>
    public static void RegisterICall(string name, Delegate body) => ICalls[name] = body;

    internal static T ResolveICall<T>(string name) where T : Delegate =>
        !ICalls.TryGetValue(name, out var body) ? null : body as T ?? (T)Delegate.CreateDelegate(typeof(T), body.Target, body.Method);

    /// <summary>The native class of a managed type, registered on first use (System.String maps to Il2CppSystem.String).</summary>
    public static IntPtr Class(Type type) => Register(type == typeof(string) ? typeof(Il2CppSystem.String) : type).Block;

    public static Type TypeOf(IntPtr klass) => ByClass.TryGetValue(klass, out var info) ? info.Type : null;

    internal static int InstanceSize(Type type) => Register(type).Size;

    /// <summary>The method info of a managed method: its first word is the native body address once Start has mapped the image.</summary>
    public static IntPtr Method(MethodBase method)
    {
        if (Infos.TryGetValue(method, out var info)) return info;
        var klass = Class(method.DeclaringType);
        if (Infos.TryGetValue(method, out info)) return info;
        // Word 0 body (filled by Start), word 1 invoker, word 2 name, word 3 class, as IL2CPP lays a MethodInfo out.
        info = Block(32);
        Marshal.WriteIntPtr(info, 16, Marshal.StringToHGlobalAnsi(method.Name));
        Marshal.WriteIntPtr(info, 24, klass);
        Methods[info] = method;
        return Infos[method] = info;
    }

    internal static ClassInfo Register(Type type)
    {
        if (ByType.TryGetValue(type, out var info)) return info;
        var attribute = type.GetCustomAttribute<Il2CppNameAttribute>();
        var declaring = type.DeclaringType == null ? null : Register(type.DeclaringType);
        var ns = type.Namespace ?? "";
        var corlib = ns.StartsWith("Il2CppSystem");
        info = new ClassInfo
        {
            Type = type, Declaring = declaring, Block = Block(64),
            Name = attribute?.Name ?? type.Name,
            Namespace = declaring != null ? "" : corlib ? ns[6..] : ns,
            Image = attribute?.Image ?? declaring?.Image ?? (corlib ? "mscorlib.dll" : type.Assembly.GetName().Name + ".dll"),
        };
        ByType[type] = info;
        ByClass[info.Block] = info;
        if (!Images.TryGetValue(info.Image, out var image))
        {
            Images[info.Image] = image = new ImageInfo { Block = Block(16) };
            Marshal.WriteIntPtr(image.Block, Marshal.StringToHGlobalAnsi(info.Image));
        }
        image.Classes.Add(info);
        // Word 0 image, word 2 name, word 3 namespace, as IL2CPP lays a class out.
        Marshal.WriteIntPtr(info.Block, image.Block);
        Marshal.WriteIntPtr(info.Block, 16, Marshal.StringToHGlobalAnsi(info.Name));
        Marshal.WriteIntPtr(info.Block, 24, Marshal.StringToHGlobalAnsi(info.Namespace));
        var parent = type.BaseType;
        info.Parent = parent != null && parent != typeof(Il2CppObjectBase) && typeof(Il2CppObjectBase).IsAssignableFrom(parent) ? Register(parent) : null;
        info.Size = Math.Max(16, info.Parent?.Size ?? 0);
        const BindingFlags declared = BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        foreach (var member in type.GetMembers(declared))
        {
            if (member.GetCustomAttribute<Il2CppFieldAttribute>() is not { } field) continue;
            // Word 0 name, word 2 parent class, int at 24 offset, as IL2CPP lays a FieldInfo out.
            var handle = Block(32);
            Marshal.WriteIntPtr(handle, Marshal.StringToHGlobalAnsi(field.Name ?? member.Name));
            Marshal.WriteIntPtr(handle, 16, info.Block);
            Marshal.WriteInt32(handle, 24, field.Offset);
            Fields[handle] = member;
            info.Fields.Add(handle);
            var (valueType, isStatic) = member is PropertyInfo p ? (p.PropertyType, p.GetMethod.IsStatic) : (((FieldInfo)member).FieldType, ((FieldInfo)member).IsStatic);
            if (!isStatic) info.Size = Math.Max(info.Size, field.Offset + SizeOf(valueType));
        }
        foreach (var method in type.GetMethods(declared))
            if (!method.IsAbstract && !method.IsGenericMethodDefinition && !method.Name.StartsWith('<'))
                info.Methods.Add(Method(method));
        return info;
    }

    internal static int SizeOf(Type type) =>
        !type.IsValueType ? IntPtr.Size : (int)typeof(Unsafe).GetMethod(nameof(Unsafe.SizeOf)).MakeGenericMethod(type).Invoke(null, null);

    internal sealed class ClassInfo
    {
        public Type Type;
        public IntPtr Block;
        public string Name, Namespace, Image;
        public ClassInfo Parent, Declaring;
        public int Size;
        public readonly List<IntPtr> Fields = new(), Methods = new();
    }

    internal sealed class ImageInfo
    {
        public IntPtr Block;
        public readonly List<ClassInfo> Classes = new();
    }
}
