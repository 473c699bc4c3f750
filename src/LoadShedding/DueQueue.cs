namespace ForgePerformance.LoadShedding;

/// <summary>A fixed-capacity queue releasing items whose due time has come, in slot order,
/// swapping the last entry into a taken entry's slot.</summary>
internal sealed class DueQueue<T> where T : class
{
    private readonly T[] _items;
    private readonly float[] _due;
    private readonly int[] _tags;

    internal DueQueue(int capacity)
    {
        if (capacity <= 0) throw new ArgumentOutOfRangeException(nameof(capacity));
        _items = new T[capacity];
        _due = new float[capacity];
        _tags = new int[capacity];
    }

    internal int Count { get; private set; }
    internal int Capacity => _items.Length;

    /// <returns>Whether the item was queued; a full queue returns false rather than growing.</returns>
    internal bool Enqueue(T item, float due, int tag = 0)
    {
        if (item is null) throw new ArgumentNullException(nameof(item));
        // A full queue rejects the item and leaves existing entries untouched.
        if (Count == _items.Length) return false;
        _items[Count] = item;
        _due[Count] = due;
        _tags[Count] = tag;
        ++Count;
        return true;
    }

    /// <summary>Removes and returns one item due at or before <paramref name="now"/>; order is not
    /// insertion order after removals (the last slot is swapped down).</summary>
    internal bool TryTakeDue(float now, out T item, out int tag)
    {
        for (var i = 0; i < Count; ++i)
        {
            // This releases the first due slot in index order, not the earliest due time.
            if (_due[i] > now) continue;
            item = _items[i];
            tag = _tags[i];
            var last = --Count;
            _items[i] = _items[last];
            _due[i] = _due[last];
            _tags[i] = _tags[last];
            // Clearing the vacated slot drops its reference so the item can be collected. When i
            // is the last slot, the self-copy above is harmless.
            _items[last] = null!;
            return true;
        }
        item = null!;
        tag = 0;
        return false;
    }

    /// <summary>Drops everything.</summary>
    internal void Clear()
    {
        // Only the first Count slots hold references. Stale due times and tags past Count are
        // never read.
        Array.Clear(_items, 0, Count);
        Count = 0;
    }
}
