// Stand-in for Il2CppSystem.Collections.Generic.List<T>.Insert, which puts decoration entries back where they were.

namespace Il2CppSystem.Collections.Generic;

public partial class List<T>
{
    public void Insert(int index, T item)
    {
        if ((uint)index > (uint)_size) throw new ArgumentOutOfRangeException(nameof(index));
        Add(item);
        var items = _items;
        for (var i = _size - 1; i > index; i--) items[i] = items[i - 1];
        items[index] = item;
    }
}
