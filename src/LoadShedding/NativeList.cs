/*
 * Reads the count, version and item pointers of a native IL2CPP List<T> straight from memory,
 * using field offsets resolved once per T.
 */
namespace ForgePerformance.LoadShedding;

using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppSystem.Collections.Generic;

internal static unsafe class NativeList<T> where T : Il2CppObjectBase {
    private static readonly nint Class = Il2CppClassPointerStore<List<T>>.NativeClassPtr;
    private static readonly int Items = NativeReads.Offset(Class, nameof(List<object>._items));
    private static readonly int Size = NativeReads.Offset(Class, nameof(List<object>._size));
    private static readonly int Version = NativeReads.Offset(Class, nameof(List<object>._version));

    internal static int Count(IntPtr list) =>
        Marshal.ReadInt32(list, Size);

    internal static int VersionOf(IntPtr list) =>
        Marshal.ReadInt32(list, Version);

    /// <summary>
    /// There is no bounds check, so index must be below Count; on 64-bit, index 2 reads 32 + 16 =
    /// 48 bytes into the backing array.
    /// </summary>
    internal static IntPtr Item(IntPtr list, int index) =>
        Marshal.ReadIntPtr(Marshal.ReadIntPtr(list, Items), NativeReads.ArrayHeader + index * IntPtr.Size);
}
