/*
 * Reads native game state directly through IL2CPP: the static affector set, a wind camera's camera
 * field, and a component's transform. The field handle, the field offset and the getter's method
 * pointer are resolved once when the type loads, and the Wrap methods turn raw pointers into
 * managed wrappers for the guard.
 */
namespace ForgePerformance.LoadShedding;

using System.Reflection;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Runtime;
using Il2CppSystem.Collections.Generic;
using UnityEngine;
using WindVolume;

internal static class WindNativePointers
{
    private static readonly nint InstancesField = IL2CPP.GetIl2CppField(
        Il2CppClassPointerStore<WindVolumeAffector>.NativeClassPtr, "instances");
    /// <summary>
    /// The checked cast makes an offset beyond int range throw when the type loads.
    /// </summary>
    private static readonly int CameraOffset = checked((int)IL2CPP.il2cpp_field_get_offset(
        IL2CPP.GetIl2CppField(Il2CppClassPointerStore<WindVolumeCamera>.NativeClassPtr, "m_camera")));
    /// <summary>
    /// The getter's native method info is read from the generated wrapper's private static field,
    /// and a missing field throws when the type loads.
    /// </summary>
    private static readonly nint TransformMethod = (nint)(typeof(Component)
        .GetField("NativeMethodInfoPtr_get_transform_Public_get_Transform_0",
            BindingFlags.Static | BindingFlags.NonPublic)
        ?? throw new MissingFieldException(typeof(Component).FullName, "get_transform")).GetValue(null)!;

    internal static unsafe nint Registry()
    {
        var pointer = IntPtr.Zero;
        // Copies the static field's current pointer; 0 means no set is stored.
        IL2CPP.il2cpp_field_static_get_value(InstancesField, &pointer);
        return pointer;
    }

    /// <summary>
    /// Reads the pointer stored at the field's offset inside the native object.
    /// </summary>
    internal static nint Camera(WindVolumeCamera owner) => Marshal.ReadIntPtr(owner.Pointer, CameraOffset);

    internal static HashSet<WindVolumeAffector> WrapRegistry(nint pointer) => new(pointer);

    internal static UnityEngine.Camera WrapCamera(WindVolumeCamera owner, nint pointer) => new(pointer);

    internal static Transform WrapTransform(Component component, nint pointer) => new(pointer);

    internal static unsafe nint Transform(Component component)
    {
        var exception = IntPtr.Zero;
        // Calls the native getter directly and turns a native exception into a managed one.
        var result = IL2CPP.il2cpp_runtime_invoke(TransformMethod, component.Pointer, null, ref exception);
        Il2CppException.RaiseExceptionIfNecessary(exception);
        return result;
    }
}
