/*
 * Holds up to a fixed number of references in insertion order with expiry times, passing evicted
 * or expired ones to a retire callback. Re-adding a reference moves it to the newest slot with its
 * new time.
 */
using System;

namespace ForgePerformance.LoadShedding;

internal sealed class DecalBudget<T> where T : class
{
    private readonly T[] _values;
    private readonly float[] _expires;
    internal int Count { get; private set; }

    internal DecalBudget(int capacity)
    {
        if (capacity is < 1 or > 4096) throw new ArgumentOutOfRangeException(nameof(capacity));
        _values = new T[capacity];
        _expires = new float[capacity];
    }

    internal void Add(T value, float expires, Action<T> retire)
    {
        Remove(value);
        // When full, the oldest entry, at index 0, is retired first.
        if (Count == _values.Length) Take(0, retire);
        _values[Count] = value;
        _expires[Count++] = expires;
    }

    internal void Expire(float now, Action<T> retire)
    {
        // Walking backward keeps unvisited indices valid as removals shift entries left.
        for (var i = Count - 1; i >= 0; i--)
            if (now >= _expires[i]) Take(i, retire);
    }

    internal void Remove(T value)
    {
        for (var i = 0; i < Count; i++)
            if (ReferenceEquals(_values[i], value)) { RemoveAt(i); return; }
    }

    internal void Clear()
    {
        // Unlike expiry and eviction, clearing never calls retire.
        Array.Clear(_values, 0, Count);
        Count = 0;
    }

    private void Take(int index, Action<T> retire)
    {
        var value = _values[index];
        RemoveAt(index);
        retire(value);
    }

    private void RemoveAt(int index)
    {
        Array.Copy(_values, index + 1, _values, index, Count - index - 1);
        Array.Copy(_expires, index + 1, _expires, index, Count - index - 1);
        // Nulling the vacated last slot drops the array's reference to it.
        _values[--Count] = null!;
    }
}
