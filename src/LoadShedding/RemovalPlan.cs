/*
 * Records indices and items to remove from a native list, tagged with the list pointer, version
 * and count given at Begin. Matches accepts only a committed plan whose tags still agree.
 */
using System;

namespace ForgePerformance.LoadShedding;

internal sealed class RemovalPlan<T> where T : class {
    private T[] _items = new T[16];
    private int[] _indices = new int[16];
    private nint _list;
    private int _version, _count;
    private bool _valid;

    internal int Length { get; private set; }
    internal int IndexAt(int position) => _indices[position];
    internal T ItemAt(int position) => _items[position];
    internal bool Matches(nint list, int version, int count) =>
        _valid && _list == list && _version == version && _count == count;

    internal void Begin(nint list, int version, int count) {
        Invalidate();
        _list = list;
        _version = version;
        _count = count;
    }

    internal void Add(int index, T item) {
        // Both arrays start at 16 and double whenever they are full.
        if (Length == _items.Length) Array.Resize(ref _items, Length * 2);
        if (Length == _indices.Length) Array.Resize(ref _indices, Length * 2);
        _items[Length] = item;
        _indices[Length] = index;
        Length++;
    }

    internal void Commit() => _valid = true;

    internal void Invalidate() {
        // Clears the stored items so the plan holds no references after invalidation.
        Array.Clear(_items, 0, Length);
        Length = 0;
        _valid = false;
    }

    // Each repeated removal is expected to advance the list version by two.
    internal void Reverted(int versionNow) {
        if (!_valid) return;
        // With three planned removals and a recorded version of 10, only a version of 16 keeps the
        // plan; any other value invalidates it.
        if (versionNow != _version + 2 * Length) {
            Invalidate();
            return;
        }
        _version = versionNow;
    }
}
