// Stand-in for Il2CppInterop's Il2CppObjectBase: every wrapped game object owns a block of native
// memory (Pointer). The first pointer-sized word holds its class pointer, as in IL2CPP; fields the
// plug-in reads natively live in the block at the offsets their [Il2CppField] attribute names, and
// all other state is kept per pointer, so every wrapper made with new T(pointer) sees the same object.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Il2CppInterop.Runtime.InteropTypes;

public class Il2CppObjectBase
{
    public IntPtr Pointer { get; }

    /// <summary>Wraps an object that already lives at <paramref name="pointer"/>.</summary>
    public Il2CppObjectBase(IntPtr pointer)
    {
        Pointer = pointer;
    }

    /// <summary>Creates a new object of this wrapper's runtime type in native memory.</summary>
    protected Il2CppObjectBase()
    {
        Pointer = Il2CppRuntime.Allocate(this);
    }

    public T TryCast<T>() where T : Il2CppObjectBase => Il2CppRuntime.TryCast<T>(Pointer);

    /// <summary>Managed state of this object, shared by every wrapper of the same pointer.</summary>
    protected T Get<T>(T fallback = default, [CallerMemberName] string name = "") =>
        Il2CppRuntime.State(Pointer).TryGetValue(name, out var value) ? (T)value : fallback;

    protected void Set<T>(T value, [CallerMemberName] string name = "") => Il2CppRuntime.State(Pointer)[name] = value;

    /// <summary>A value field that lives in the native block.</summary>
    protected unsafe T Read<T>(int offset) where T : unmanaged => *(T*)(Pointer + offset);

    protected unsafe void Write<T>(int offset, T value) where T : unmanaged => *(T*)(Pointer + offset) = value;

    /// <summary>An object field that lives in the native block as a pointer.</summary>
    protected T ReadObject<T>(int offset) where T : Il2CppObjectBase => Il2CppRuntime.Wrap<T>(Marshal.ReadIntPtr(Pointer, offset));

    protected void WriteObject(int offset, Il2CppObjectBase value) => Marshal.WriteIntPtr(Pointer, offset, value?.Pointer ?? IntPtr.Zero);
}

/// <summary>
/// Marks a field or property whose value lives in the native block at <see cref="Offset"/>; the
/// class registry reads these to answer IL2CPP.GetIl2CppField and il2cpp_field_get_offset.
/// <see cref="Name"/> gives the IL2CPP name where it differs (e.g. "&lt;IsOpen&gt;k__BackingField").
/// </summary>
[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public sealed class Il2CppFieldAttribute : Attribute
{
    public Il2CppFieldAttribute(int offset = 0) => Offset = offset;

    public int Offset { get; }
    public string Name { get; set; }
}

/// <summary>The IL2CPP name of a type where it differs from the wrapper's (e.g. "&lt;DecayDelayed&gt;d__20").</summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum)]
public sealed class Il2CppNameAttribute : Attribute
{
    public Il2CppNameAttribute(string name) => Name = name;

    public string Name { get; }

    /// <summary>The image the type belongs to, where it is not the wrapper's assembly name + ".dll".</summary>
    public string Image { get; set; }
}
