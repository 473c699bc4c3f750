/*
 * Resolves IL2CPP field offsets by name and reads C_Cullable flags as single bytes from object
 * memory, where any nonzero byte means true.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using CullingSystem;
using Il2CppInterop.Runtime;

namespace ForgePerformance.LoadShedding;

internal static unsafe class NativeReads {
    internal static readonly int ArrayHeader = 4 * IntPtr.Size;
    private static readonly nint Cullable = Il2CppClassPointerStore<C_Cullable>.NativeClassPtr;
    private static readonly int Registered = Offset(Cullable, nameof(C_Cullable.IsRegistered));
    private static readonly int Shown = Offset(Cullable, nameof(C_Cullable.IsShown));
    private static readonly int CullBounds = Offset(Cullable, nameof(C_Cullable.Bounds));
    internal static bool IsRegistered(C_Cullable cullable) =>
        Marshal.ReadByte(cullable.Pointer, Registered) != 0;
    internal static bool IsShown(C_Cullable cullable) =>
        Marshal.ReadByte(cullable.Pointer, Shown) != 0;

    /// <summary>
    /// Throws when the class pointer is zero or the field is absent, so a missing field makes the
    /// static initializers that call this fail; the checked cast throws on overflow.
    /// </summary>
    internal static int Offset(nint type, string name) {
        var field = type == IntPtr.Zero ? IntPtr.Zero : IL2CPP.GetIl2CppField(type, name);
        if (field == IntPtr.Zero) throw new MissingFieldException("Load shedding native field missing: " + name);
        return checked((int)IL2CPP.il2cpp_field_get_offset(field));
    }
}
