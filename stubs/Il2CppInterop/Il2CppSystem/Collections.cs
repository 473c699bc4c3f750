// Stand-in for Il2CppSystem.Collections.Generic: List (its _items/_size/_version live in the native
// block, as the plug-in reads them), HashSet (elements kept per pointer) and LinkedList (native nodes).
using System.Collections;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace Il2CppSystem.Collections.Generic;

public partial class List<T> : Object, IEnumerable<T>
{
    public List(IntPtr pointer) : base(pointer) { }

    /// <summary>
    /// The backing array here starts with room for 4, whereas the real List starts with an empty
    /// array and first allocates on Add.
    /// </summary>
    public List() => _items = new Il2CppArrayBase<T>(4);

    [Il2CppField(0x10)] public Il2CppArrayBase<T> _items { get => ReadObject<Il2CppArrayBase<T>>(0x10); set => WriteObject(0x10, value); }
    [Il2CppField(0x18)] public int _size { get => Read<int>(0x18); set => Write(0x18, value); }
    [Il2CppField(0x1C)] public int _version { get => Read<int>(0x1C); set => Write(0x1C, value); }

    public int Count => _size;

    public T this[int index]
    {
        get => (uint)index < (uint)_size ? _items[index] : throw new ArgumentOutOfRangeException(nameof(index));
        set
        {
            if ((uint)index >= (uint)_size) throw new ArgumentOutOfRangeException(nameof(index));
            _items[index] = value;
            _version++;
        }
    }

    public void Add(T item)
    {
        var items = _items;
        if (_size == items.Length)
        {
            var grown = new Il2CppArrayBase<T>(items.Length * 2);
            for (var i = 0; i < _size; i++) grown[i] = items[i];
            _items = items = grown;
        }
        items[_size++] = item;
        _version++;
    }

    public int IndexOf(T item)
    {
        for (var i = 0; i < _size; i++) if (Slot<T>.Same(_items[i], item)) return i;
        return -1;
    }

    public bool Remove(T item)
    {
        var index = IndexOf(item);
        if (index >= 0) RemoveAt(index);
        return index >= 0;
    }

    public void RemoveAt(int index)
    {
        if ((uint)index >= (uint)_size) throw new ArgumentOutOfRangeException(nameof(index));
        var items = _items;
        for (var i = index; i < _size - 1; i++) items[i] = items[i + 1];
        items[--_size] = default;
        _version++;
    }

    public void Clear()
    {
        for (var i = 0; i < _size; i++) _items[i] = default;
        _size = 0;
        _version++;
    }

    public IEnumerator<T> GetEnumerator()
    {
        var version = _version;
        // If an item is removed after the last one has been yielded, this loop ends quietly,
        // whereas List's enumerator throws whenever MoveNext sees a changed version.
        for (var i = 0; i < _size; i++)
        {
            if (version != _version) throw new InvalidOperationException("Collection was modified.");
            yield return _items[i];
        }
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public partial class HashSet<T> : Object, IEnumerable<T>
{
    public HashSet(IntPtr pointer) : base(pointer) { }

    public HashSet() { }

    private System.Collections.Generic.List<T> Items
    {
        get
        {
            var items = Get<System.Collections.Generic.List<T>>();
            if (items == null) Set(items = new System.Collections.Generic.List<T>());
            return items;
        }
    }

    public int Count => Items.Count;

    /// <summary>
    /// Items match by native pointer (or by managed equality for structs), not by the type's own
    /// Equals and GetHashCode as in HashSet, so two String objects with the same text count as
    /// different.
    /// </summary>
    public bool Contains(T item) => Items.Exists(x => Slot<T>.Same(x, item));

    public bool Add(T item)
    {
        if (Contains(item)) return false;
        Items.Add(item);
        return true;
    }

    public bool Remove(T item) => Items.RemoveAll(x => Slot<T>.Same(x, item)) > 0;

    public void Clear() => Items.Clear();

    public void CopyTo(Il2CppArrayBase<T> array)
    {
        for (var i = 0; i < Items.Count; i++) array[i] = Items[i];
    }

    /// <summary>
    /// Enumerates a copy, so changing the set while iterating never throws, unlike HashSet's
    /// enumerator.
    /// </summary>
    public IEnumerator<T> GetEnumerator() => Items.ToList().GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public partial class LinkedList<T> : Object, IEnumerable<T>
{
    public LinkedList(IntPtr pointer) : base(pointer) { }

    public LinkedList() { }

    [Il2CppField(0x10)] public LinkedListNode<T> head { get => ReadObject<LinkedListNode<T>>(0x10); set => WriteObject(0x10, value); }
    [Il2CppField(0x18)] public int count { get => Read<int>(0x18); set => Write(0x18, value); }

    public int Count => count;

    public LinkedListNode<T> First => head;

    /// <summary>The nodes form a ring through head, as in the real LinkedList; Next stops at the end.</summary>
    public LinkedListNode<T> AddLast(T value)
    {
        var node = new LinkedListNode<T> { list = this, item = value };
        var first = head;
        if (first == null)
        {
            head = node.next = node.prev = node;
        }
        else
        {
            (node.next, node.prev) = (first, first.prev);
            first.prev.next = node;
            first.prev = node;
        }
        count++;
        return node;
    }

    public void Remove(LinkedListNode<T> node)
    {
        // There is no check that the node belongs to this list, whereas LinkedList.Remove throws
        // InvalidOperationException for a node from another list.
        if (node.next.Pointer == node.Pointer) head = null;
        else
        {
            node.prev.next = node.next;
            node.next.prev = node.prev;
            if (head.Pointer == node.Pointer) head = node.next;
        }
        node.next = node.prev = null;
        node.list = null;
        count--;
    }

    public bool Remove(T value)
    {
        for (var node = First; node != null; node = node.Next)
        {
            if (!Slot<T>.Same(node.Value, value)) continue;
            Remove(node);
            return true;
        }
        return false;
    }

    public IEnumerator<T> GetEnumerator()
    {
        for (var node = First; node != null; node = node.Next) yield return node.Value;
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public partial class LinkedListNode<T> : Object
{
    public LinkedListNode(IntPtr pointer) : base(pointer) { }

    public LinkedListNode() { }

    [Il2CppField(0x10)] public LinkedList<T> list { get => ReadObject<LinkedList<T>>(0x10); set => WriteObject(0x10, value); }
    [Il2CppField(0x18)] public LinkedListNode<T> next { get => ReadObject<LinkedListNode<T>>(0x18); set => WriteObject(0x18, value); }
    [Il2CppField(0x20)] public LinkedListNode<T> prev { get => ReadObject<LinkedListNode<T>>(0x20); set => WriteObject(0x20, value); }
    [Il2CppField(0x28)] public T item { get => Slot<T>.Read(Pointer + 0x28); set => Slot<T>.Write(Pointer + 0x28, value); }

    public T Value => item;

    public LinkedListNode<T> Next => next == null || next.Pointer == list.head.Pointer ? null : next;
}
