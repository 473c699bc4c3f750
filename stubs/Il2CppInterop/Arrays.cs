// Stand-in for Il2CppInterop's native arrays: a 32-byte header (class, monitor, bounds, length) and
// then the elements, object pointers for wrapped types and the values themselves for structs.
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime
{
    /// <summary>How one element of T sits in native memory.</summary>
    internal static unsafe class Slot<T>
    {
        private static readonly bool IsObject = typeof(Il2CppObjectBase).IsAssignableFrom(typeof(T));
        internal static readonly int Size = IsObject ? IntPtr.Size : Unsafe.SizeOf<T>();

        internal static T Read(IntPtr at) => IsObject ? (T)(object)Il2CppRuntime.Wrap(typeof(T), Marshal.ReadIntPtr(at)) : Unsafe.Read<T>((void*)at);

        internal static void Write(IntPtr at, T value)
        {
            if (IsObject) Marshal.WriteIntPtr(at, ((Il2CppObjectBase)(object)value)?.Pointer ?? IntPtr.Zero);
            else Unsafe.Write((void*)at, value);
        }

        internal static bool Same(T a, T b) => IsObject ? ((Il2CppObjectBase)(object)a)?.Pointer == ((Il2CppObjectBase)(object)b)?.Pointer : EqualityComparer<T>.Default.Equals(a, b);
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    /// <summary>
    /// Il2CppInterop's class is abstract and also implements IList&lt;T&gt;; this one can be
    /// created directly, as List does here, and only enumerates.
    /// </summary>
    public class Il2CppArrayBase<T> : Il2CppObjectBase, IEnumerable<T>
    {
        private const int HeaderSize = 32;

        public Il2CppArrayBase(IntPtr pointer) : base(pointer) { }

        protected internal Il2CppArrayBase(long length) : base(Il2CppRuntime.Block(HeaderSize + length * Slot<T>.Size))
        {
            Il2CppRuntime.Adopt(this);
            Marshal.WriteInt64(Pointer, 24, length);
        }

        public int Length => (int)Marshal.ReadInt64(Pointer, 24);

        public T this[int index]
        {
            get => Slot<T>.Read(At(index));
            set => Slot<T>.Write(At(index), value);
        }

        private IntPtr At(int index) => (uint)index < (uint)Length ? Pointer + HeaderSize + index * Slot<T>.Size : throw new IndexOutOfRangeException();

        public IEnumerator<T> GetEnumerator()
        {
            for (var i = 0; i < Length; i++) yield return this[i];
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public static explicit operator T[](Il2CppArrayBase<T> array) => array?.ToArray();

        protected void Fill(T[] values)
        {
            for (var i = 0; i < values.Length; i++) this[i] = values[i];
        }
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        public Il2CppReferenceArray(IntPtr pointer) : base(pointer) { }

        public Il2CppReferenceArray(long size) : base(size) { }

        // Where IntPtr is nint (net7+ callers), an int would otherwise pick the pointer constructor.
        public Il2CppReferenceArray(int size) : base(size) { }

        public Il2CppReferenceArray(T[] values) : base(values.Length) => Fill(values);

        public static implicit operator Il2CppReferenceArray<T>(T[] values) => values == null ? null : new(values);
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        public Il2CppStructArray(IntPtr pointer) : base(pointer) { }

        public Il2CppStructArray(long size) : base(size) { }

        // Where IntPtr is nint (net7+ callers), an int would otherwise pick the pointer constructor.
        public Il2CppStructArray(int size) : base(size) { }

        public Il2CppStructArray(T[] values) : base(values.Length) => Fill(values);

        public static implicit operator Il2CppStructArray<T>(T[] values) => values == null ? null : new(values);
    }
}
