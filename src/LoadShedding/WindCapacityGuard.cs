/*
 * Keeps the game's wind update within a fixed number of affectors. When the game's registered set
 * grows past the limit, Prefix installs a per-scope selection of the affectors nearest the camera
 * in the static field, and Finalizer puts the game's set back after the update. Register and
 * Unregister keep a dense entry array and a pointer index in step with enable and disable events,
 * and RefreshSnapshot rebuilds both from the game's set whenever the set or its count changes.
 * Each of these changes bumps a version, and a camera answers a new version with a full distance
 * pass; otherwise its view measures a few entries per update.
 */
namespace ForgePerformance.LoadShedding;

using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppInterop.Runtime.Runtime;
using Il2CppSystem.Collections.Generic;
using UnityEngine;
using WindVolume;

internal sealed class WindCapacityGuard
{
    /// <summary>
    /// Most entries measured per update between full passes; with 40 affectors and no changes, a
    /// pass spreads over three updates that scan 16, 16 and 8.
    /// </summary>
    internal const int RefreshBudget = 16;

    private readonly int _limit;
    internal int Limit => _limit;
    /// <summary>
    /// Per-camera views, keyed by the native pointer of the game's camera component.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<nint, CameraEntry> _cameras = [];
    private readonly Scope[] _scopes = [new(), new(), new(), new()];
    /// <summary>
    /// _registry is the set the entries were last built from; _currentRegistry caches the wrapper
    /// for the static field's pointer, so it is rewrapped only when that pointer moves.
    /// </summary>
    private HashSet<WindVolumeAffector>? _registry, _currentRegistry;
    /// <summary>
    /// Scratch array the game's set is copied into; its slots are cleared after each copy so it
    /// keeps no references.
    /// </summary>
    private Il2CppReferenceArray<WindVolumeAffector> _snapshot = new(SheddingPolicy.InitialAffectorCapacity);
    private Entry[] _entries = new Entry[SheddingPolicy.InitialAffectorCapacity];
    /// <summary>
    /// Maps each affector's native pointer to its slot in the dense range _entries[0.._count).
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<nint, int> _indices = new(SheddingPolicy.InitialAffectorCapacity);
    /// <summary>
    /// Transform wrappers cached by native pointer, so entries for one transform share a wrapper.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<nint, Transform> _transforms = new(SheddingPolicy.InitialAffectorCapacity);
    private int _count, _snapshotVersion;

    /// <summary>
    /// Counters read and zeroed by WindCapacityProtection's summary.
    /// </summary>
    internal long Calls, SnapshotCopies, DistanceReads, SelectionWrites;
    internal long Refused, Restored;
    internal int Peak;

    internal WindCapacityGuard(SheddingSettings settings)
    {
        // Without nearest mode the limit is the game's own capacity, so the guard only acts when
        // the set would overflow its slots.
        _limit = settings.WindNearest ? settings.WindLimit : SheddingPolicy.WindCapacity;
        // A limit of 0 or above the capacity is rejected.
        if (_limit is < 1 or > SheddingPolicy.WindCapacity) throw new ArgumentOutOfRangeException(nameof(settings));
    }

    internal void Register(WindVolumeAffector affector)
    {
        // Each scope holding a saved set gets the affector too, so the set Finalizer puts back
        // includes affectors enabled while a selection stood in.
        foreach (var state in _scopes)
            state.Instances?.Add(affector);
        // The index is maintained incrementally only while the entries come from the live set,
        // directly or through a scope's saved copy; otherwise the next Prefix rebuilds it.
        if (!OwnsCurrentRegistry()) return;
        if (_indices.TryGetValue(affector.Pointer, out var index))
        {
            // The same pointer with another instance ID means the native object now belongs to a
            // different affector, so its entry is rebuilt.
            if (_entries[index].Id != affector.GetInstanceID())
            {
                _entries[index] = CreateEntry(affector);
                ++_snapshotVersion;
            }
            return;
        }
        // With the array full the affector is left out here; if the set Prefix reads has grown,
        // _count lags its count and RefreshSnapshot copies the whole set.
        if (_count == _entries.Length) return;
        _indices.Add(affector.Pointer, _count);
        _entries[_count++] = CreateEntry(affector);
        // A changed population starts a full pass at the next update.
        ++_snapshotVersion;
    }

    internal void Unregister(WindVolumeAffector affector)
    {
        foreach (var state in _scopes)
            state.Instances?.Remove(affector);
        // Nothing changes if the entries are not built from the live set or the affector was never
        // indexed.
        if (!OwnsCurrentRegistry() || !_indices.Remove(affector.Pointer, out var index)) return;
        // Swap-remove: the last entry fills the hole; with five entries and index 1 removed, entry
        // 4 moves to slot 1 and its index is updated.
        var last = --_count;
        if (index != last)
        {
            _entries[index] = _entries[last];
            _indices[_entries[index].Affector.Pointer] = index;
        }
        // Clearing the vacated slot drops its references.
        _entries[last] = default;
        ++_snapshotVersion;
    }

    /// <summary>
    /// True when the entries came from the set now in the static field, or from a set that a scope
    /// saved while its selection stands in.
    /// </summary>
    private bool OwnsCurrentRegistry() =>
        _registry is not null &&
        (_registry.Pointer == WindNativePointers.Registry() || _scopes.Any(state => state.Instances?.Pointer == _registry.Pointer));

    /// <summary>
    /// Skips the copy when the entries already come from this set and the counts agree; otherwise
    /// it rebuilds every entry and the index, and bumps the version.
    /// </summary>
    private void RefreshSnapshot(HashSet<WindVolumeAffector> instances, int count)
    {
        if (_registry?.Pointer == instances.Pointer && _count == count) return;
        EnsureCapacity(count);
        // CopyTo needs an array at least count long, which EnsureCapacity provides.
        instances.CopyTo(_snapshot);
        ++SnapshotCopies;
        _indices.Clear();
        for (var i = 0; i < count; ++i)
        {
            var affector = _snapshot[i];
            // A destroyed object in the set aborts the refresh; Prefix catches the exception and
            // refuses the update.
            if (affector == null) throw new InvalidOperationException("The WindVolume set holds a dead object.");
            _entries[i] = CreateEntry(affector);
            _indices.Add(affector.Pointer, i);
            // The copied reference is dropped at once, leaving _entries as the only holder of the
            // affector.
            _snapshot[i] = null!;
        }
        // When the set shrank, slots between the new and the old count are cleared.
        for (var i = count; i < _count; ++i)
        {
            _entries[i] = default;
            _snapshot[i] = null!;
        }
        _registry = instances;
        _count = count;
        ++_snapshotVersion;
    }

    /// <summary>
    /// Reuses the cached Transform wrapper unless it is missing or Unity reports its object
    /// destroyed; the stored instance ID later tells a reused pointer apart.
    /// </summary>
    private Entry CreateEntry(WindVolumeAffector affector)
    {
        var pointer = WindNativePointers.Transform(affector);
        if (pointer == 0) throw new InvalidOperationException("The WindVolume object has no Transform.");
        if (!_transforms.TryGetValue(pointer, out var transform) || transform == null)
        {
            transform = WindNativePointers.WrapTransform(affector, pointer);
            _transforms[pointer] = transform;
        }
        return new(affector, transform, affector.GetInstanceID());
    }

    private void EnsureCapacity(int count)
    {
        if (count <= _entries.Length) return;
        // Grows to at least double: with 64 slots and 70 affectors the capacity becomes 128, and
        // the snapshot array is replaced because RefreshSnapshot refills it.
        var capacity = Math.Max(count, _entries.Length * 2);
        Array.Resize(ref _entries, capacity);
        _snapshot = new(capacity);
        _indices.EnsureCapacity(capacity);
        _transforms.EnsureCapacity(capacity);
    }

    /// <summary>
    /// An entry counts only if its object is alive, active and enabled, and its pointer's indexed
    /// slot still holds the same instance ID.
    /// </summary>
    private bool IsMember(Entry entry) =>
        entry.Affector != null && entry.Affector.isActiveAndEnabled &&
        _indices.TryGetValue(entry.Affector.Pointer, out var current) && _entries[current].Id == entry.Id;

    /// <summary>
    /// Measures entries from the view's cursor for budget slots, keeping Candidates sorted by
    /// squared distance, then by lower ID, and at most _limit long. When the cursor reaches the
    /// end, members among the candidates become Selected and the cursor returns to 0; until then
    /// Selected keeps the previous pass.
    /// </summary>
    private void Scan(CameraEntry view, int budget)
    {
        var end = view.Cursor + budget;
        while (view.Cursor < end)
        {
            var entry = _entries[view.Cursor];
            if (IsMember(entry))
            {
                var distance = (entry.Transform.position - view.Position).sqrMagnitude;
                // NaN or infinite distances sort last instead of breaking the ordering.
                if (!float.IsFinite(distance)) distance = float.PositiveInfinity;
                ++DistanceReads;
                // An affector already among the candidates is removed first, so its new distance
                // replaces the old one.
                for (var i = 0; i < view.Length; ++i)
                    if (view.Candidates[i].Affector.Pointer == entry.Affector.Pointer)
                    {
                        for (var j = i + 1; j < view.Length; ++j)
                        {
                            view.Candidates[j - 1] = view.Candidates[j];
                            view.Distances[j - 1] = view.Distances[j];
                        }
                        --view.Length;
                        break;
                    }
                var insert = view.Length;
                // Walks back past farther candidates; equal distances order by lower ID, so the
                // result does not depend on the set's order.
                while (insert > 0 && (distance < view.Distances[insert - 1] ||
                    (distance == view.Distances[insert - 1] && entry.Id < view.Candidates[insert - 1].Id))) --insert;
                // An insert point at the limit means the entry is farther than every kept
                // candidate.
                if (insert < _limit)
                {
                    // Shifting starts at the last kept slot, so a full list drops its farthest:
                    // with limit 3, distances 1, 4, 9 and a new 2 give 1, 2, 4.
                    for (var i = Math.Min(view.Length, _limit - 1); i > insert; --i)
                    {
                        view.Candidates[i] = view.Candidates[i - 1];
                        view.Distances[i] = view.Distances[i - 1];
                    }
                    view.Candidates[insert] = entry;
                    view.Distances[insert] = distance;
                    view.Length = Math.Min(view.Length + 1, _limit);
                }
            }
            ++view.Cursor;
        }
        if (view.Cursor != _count) return;
        // Candidates that left or were disabled during the pass are filtered out.
        view.SelectedCount = 0;
        for (var i = 0; i < view.Length; ++i)
            if (IsMember(view.Candidates[i])) view.Selected[view.SelectedCount++] = view.Candidates[i];
        view.Cursor = 0;
    }

    /// <summary>
    /// Returns whether the game's update may run. Past the limit, the camera's nearest affectors
    /// stand in for the game's set until Finalizer puts it back; a selection that cannot be made
    /// refuses the update, so the game never copies more than its slots hold.
    /// </summary>
    internal bool Prefix(WindVolumeCamera camera, out Scope? state)
    {
        state = null;
        ++Calls;
        try
        {
            var pointer = WindNativePointers.Registry();
            // With no static set there is nothing to swap.
            if (pointer == 0) return true;
            if (_currentRegistry?.Pointer != pointer) _currentRegistry = WindNativePointers.WrapRegistry(pointer);
            var instances = _currentRegistry;
            var count = instances.Count;
            Peak = Math.Max(Peak, count);
            // Within the limit the game's set runs untouched and no scope is taken.
            if (count <= _limit) return true;
            // Each scope holds one unfinished update's set; a nested update past four is refused.
            var scope = Array.Find(_scopes, free => free.Instances is null);
            var cameraPointer = WindNativePointers.Camera(camera);
            // Returning false makes the patch skip the game's update.
            if (scope is null || cameraPointer == 0) { ++Refused; return false; }
            _cameras.TryGetValue(camera.Pointer, out var view);
            // Native camera and transform wrappers are reused while their pointers stay the same.
            var native = view?.NativeCamera.Pointer == cameraPointer ? view.NativeCamera : WindNativePointers.WrapCamera(camera, cameraPointer);
            var transformPointer = WindNativePointers.Transform(native);
            if (transformPointer == 0) { ++Refused; return false; }
            var transform = view?.Transform.Pointer == transformPointer ? view.Transform : WindNativePointers.WrapTransform(native, transformPointer);
            // A view is rebuilt when any of its objects was destroyed or replaced, which also
            // resets its cursor, candidates and version.
            if (view is null || !view.Matches(camera, native, transform)) _cameras[camera.Pointer] = view = new(camera, native, transform);
            RefreshSnapshot(instances, count);
            // The position is read once per update, and every distance in this scan uses it.
            view.Position = view.Transform.position;
            // A changed population, or removals that left the cursor past the end, start a full
            // pass at once; otherwise a few candidates are measured per update.
            if (view.Version != _snapshotVersion || view.Cursor > _count)
            {
                view.Version = _snapshotVersion;
                view.Cursor = view.Length = 0;
                Scan(view, _count);
            }
            else Scan(view, Math.Min(RefreshBudget, _count - view.Cursor));
            // The published selection is the last completed pass, checked again for membership.
            scope.Select(view.Selected, view.SelectedCount, this);
            // The static field points to the selection only once it is built, and the scope
            // becomes busy just after.
            WindVolumeAffector.instances = scope.Selection;
            scope.Instances = instances;
            state = scope;
            return true;
        }
        catch (Exception)
        {
            // A failure before the swap refuses the update and leaves the game's set in place.
            ++Refused;
            return false;
        }
    }

    /// <summary>
    /// Puts the game's set back only if the static field still points to this scope's selection,
    /// leaving a replaced field alone; after the check the scope is freed, and a failure is joined
    /// to the update's own exception.
    /// </summary>
    internal Exception? Finalizer(Scope? state, Exception? original)
    {
        // A null scope, or one that was never taken, passes the original exception through.
        if (state?.Instances is null) return original;
        try
        {
            if (WindNativePointers.Registry() == state.Selection.Pointer)
            {
                WindVolumeAffector.instances = state.Instances;
                ++Restored;
            }
            state.Instances = null;
        }
        catch (Exception exception)
        {
            ++Refused;
            return original is null ? exception : new AggregateException(original, exception);
        }
        return original;
    }

    internal void Clear()
    {
        Exception? failure = null;
        // Scopes are undone from last to first, since a nested update takes a later free scope and
        // must be reverted before the outer one.
        for (var i = _scopes.Length - 1; i >= 0; --i)
            failure = Finalizer(_scopes[i], failure);
        // A restore failure is thrown before any cache is dropped.
        if (failure is not null) throw failure;
        _cameras.Clear();
        _registry = _currentRegistry = null;
        _indices.Clear();
        ++_snapshotVersion;
        _transforms.Clear();
        // Only the used prefix needs clearing, because slots past _count are already default.
        Array.Clear(_entries, 0, _count);
        for (var i = 0; i < _count; ++i) _snapshot[i] = null!;
        _count = 0;
        foreach (var state in _scopes) state.Reset();
    }

    /// <summary>
    /// One swapped update: while busy, Instances holds the game's saved set and Selection is the
    /// set installed in its place.
    /// </summary>
    internal sealed class Scope
    {
        internal HashSet<WindVolumeAffector>? Instances;
        internal readonly HashSet<WindVolumeAffector> Selection = new();
        /// <summary>
        /// Records the selection's pointers in order, so an unchanged pass rewrites nothing.
        /// </summary>
        private readonly nint[] _selected = new nint[SheddingPolicy.WindCapacity];
        private readonly Entry[] _valid = new Entry[SheddingPolicy.WindCapacity];
        private int _length;

        /// <summary>
        /// Filters the entries to current members, then rewrites Selection only if the pointers or
        /// their order changed, or the set's count no longer matches, as when members were added to
        /// it.
        /// </summary>
        internal void Select(Entry[] entries, int count, WindCapacityGuard owner)
        {
            var valid = 0;
            for (var i = 0; i < count; ++i)
                if (owner.IsMember(entries[i])) _valid[valid++] = entries[i];
            count = valid;
            entries = _valid;
            var same = count == _length && Selection.Count == count;
            for (var i = 0; same && i < count; ++i) same = _selected[i] == entries[i].Affector.Pointer;
            if (same) return;
            Selection.Clear();
            _length = count;
            for (var i = 0; i < count; ++i)
            {
                Selection.Add(entries[i].Affector);
                _selected[i] = entries[i].Affector.Pointer;
            }
            // Counted only when Selection was actually rewritten.
            ++owner.SelectionWrites;
        }

        internal void Reset()
        {
            Selection.Clear();
            _length = 0;
        }
    }

    /// <summary>
    /// An affector, its Transform wrapper and the instance ID captured when the entry was built.
    /// </summary>
    internal readonly record struct Entry(WindVolumeAffector Affector, Transform Transform, int Id);

    /// <summary>
    /// One camera's distance pass: Candidates and Distances are the sorted working list, Selected
    /// is the last finished pass, Cursor is the next entry to measure, and Version is the snapshot
    /// version the pass started on.
    /// </summary>
    private sealed class CameraEntry(WindVolumeCamera owner, Camera camera, Transform transform)
    {
        private readonly WindVolumeCamera _owner = owner;
        private readonly UnityEngine.Camera _camera = camera;
        internal readonly Transform Transform = transform;
        internal UnityEngine.Camera NativeCamera => _camera;
        internal readonly Entry[] Candidates = new Entry[SheddingPolicy.WindCapacity];
        internal readonly Entry[] Selected = new Entry[SheddingPolicy.WindCapacity];
        internal readonly float[] Distances = new float[SheddingPolicy.WindCapacity];
        /// <summary>
        /// Version -1 differs from the guard's starting version, so the first update runs a full
        /// pass.
        /// </summary>
        internal int Cursor, Length, Version = -1, SelectedCount;
        internal Vector3 Position;
        private readonly int _ownerId = owner.GetInstanceID();
        private readonly int _cameraId = camera.GetInstanceID();
        private readonly int _transformId = transform.GetInstanceID();

        /// <summary>
        /// The wrappers must still be alive, equal to the ones given, and keep the instance IDs
        /// read at construction.
        /// </summary>
        internal bool Matches(WindVolumeCamera owner, UnityEngine.Camera camera, Transform transform) =>
            _owner != null && _camera != null && Transform != null &&
            _owner == owner && _ownerId == owner.GetInstanceID() &&
            _camera == camera && _cameraId == camera.GetInstanceID() &&
            Transform == transform && _transformId == transform.GetInstanceID();
    }
}
