using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace ForgePerformance.LoadShedding;

/// <summary>IRF culling extras: redirecting a null cull camera to the main camera, skipping
/// off-screen work and halving physics rate, with their run counters.</summary>
internal static class IrfCulling
{
    internal static bool WorldCameraOnly, OffscreenSkip, PhysicsHalfRate;
    internal const int FeatureForceStatic = 0x39, FeatureDescriptor = 0x40, FeatureDynamicTransforms = 0x48,
        FeatureDisablePhysics = 0x4a, FeatureRenderer = 0x50, FeatureEnemyRoot = 0x58;
    internal const int DescriptorSpringBehaviour = 0x60;
    internal const int RendererStaticBounds = 0x94, RendererUpdatedOnce = 0xc1, RendererFeature = 0x58;
    internal const int RendererGameObjectIsStatic = 0x12c;

    private static Il2CppStructArray<UnityEngine.Plane>? _planeBuffer;
    /// <summary>
    /// Six planes of four floats each make 24 values, the length IrfSkipPolicy.CanSkip requires.
    /// </summary>
    private static readonly float[] Planes = new float[24];
    private static readonly Dictionary<nint, int> SkippedAt = new();
    private static UnityEngine.Camera? _main;
    private static bool _mainResolved;
    private static int _frame;
    private static int _planeState;
    private static float _delta, _previousDelta;
    private static long _physicsUpdates, _physicsSkipped;
    private static float _cameraX, _cameraY, _cameraZ;
    private static long _considered, _skipped, _redirected;
    private static string? _failure;

    /// <summary>Applies the IRF flags from the settings and resets the per-frame state.</summary>
    internal static void Configure(SheddingSettings settings)
    {
        WorldCameraOnly = settings.IrfWorldCameraOnly;
        OffscreenSkip = settings.IrfOffscreenSkip;
        PhysicsHalfRate = settings.IrfPhysicsHalfRate;
        ResetFrame();
    }

    internal static void Reset()
    {
        // Unlike BeginLevel, this also turns every feature flag off.
        PhysicsHalfRate = OffscreenSkip = WorldCameraOnly = false;
        _physicsSkipped = _physicsUpdates = _redirected = _skipped = _considered = 0;
        _failure = null;
        ResetFrame();
    }

    /// <summary>The run counters.</summary>
    internal static (long Considered, long Skipped, long Redirected, string? Failure) Counts
        => (_considered, _skipped, _redirected, _failure);

    /// <summary>The half-rate counters: physics updates evaluated and physics updates skipped.</summary>
    internal static (long PhysicsUpdates, long PhysicsSkipped) PhysicsCounts
        => (_physicsUpdates, _physicsSkipped);

    /// <summary>Clears counters at a level boundary.</summary>
    internal static void BeginLevel()
    {
        // The feature flags are left as configured, and only counters and per-frame state are
        // cleared.
        _physicsSkipped = _physicsUpdates = _redirected = _skipped = _considered = 0;
        _failure = null;
        ResetFrame();
    }

    private static void ResetFrame()
    {
        _main = null; _mainResolved = false; _planeState = 0;
        // Clearing drops per-rigidbody entries before their native pointers can be reused by the
        // next scene.
        _delta = _previousDelta = 0;
        SkippedAt.Clear();
    }

    /// <summary>The per-frame anchor for the half-rate parity test.</summary>
    internal static void NewFrame(int frame, float delta)
    {
        // After this call, _previousDelta holds the prior frame's delta.
        _frame = frame; _previousDelta = _delta; _delta = delta;
        // The camera cache is dropped so each frame resolves Camera.main again.
        _main = null; _mainResolved = false; _planeState = 0;
    }

    /// <summary>Resolved at most once per frame; calls are expensive here and a null result caches
    /// until the next frame.</summary>
    private static UnityEngine.Camera? MainCamera()
    {
        if (_mainResolved) return _main;
        _mainResolved = true;
        var main = UnityEngine.Camera.main;
        // Unity's overloaded == treats a destroyed object as null. Storing a real null lets the
        // later reference tests see it as null.
        _main = main == null ? null : main;
        return _main;
    }

    /// <summary>The prefix's redirect. An already-non-null <c>_cullingCamera</c> is never forced to
    /// the main camera.</summary>
    internal static void RedirectDraw(ref UnityEngine.Camera? camera)
    {
        // This is a reference test, so any non-null reference is left as given.
        if (camera is not null) return;
        var main = MainCamera();
        if (main is null) return;
        camera = main;
        // The counter only increases when a camera was actually substituted.
        ++_redirected;
    }

    /// <summary>The LateUpdate prefix's test: a static feature whose fixed bounds lie wholly outside
    /// the main camera's view skips its update and draw.</summary>
    internal static unsafe bool ShouldSkip(nint feature)
    {
        nint renderer = Marshal.ReadIntPtr(feature, FeatureRenderer);
        if (renderer == 0 || MainCamera() is not { } main) return false;
        // The planes are loaded once a frame: 1 loaded, 2 failed.
        if (_planeState == 0) _planeState = LoadPlanes(main) ? 1 : 2;
        if (_planeState != 1) return false;
        ++_considered;
        var bounds = (float*)(renderer + RendererStaticBounds);
        var skip = IrfSkipPolicy.CanSkip(*(bool*)(feature + FeatureDynamicTransforms),
            Marshal.ReadIntPtr(feature, FeatureEnemyRoot) != IntPtr.Zero, *(bool*)(renderer + RendererUpdatedOnce),
            *(bool*)(feature + FeatureForceStatic) || *(bool*)(renderer + RendererGameObjectIsStatic), Planes,
            _cameraX, _cameraY, _cameraZ, bounds[0], bounds[1], bounds[2], bounds[3], bounds[4], bounds[5]);
        if (skip) ++_skipped;
        return skip;
    }

    /// <summary>The renderer Update prefix: plants compute spring and sway on even frames only, and
    /// the update that runs gets the skipped frame's time added. Returns whether the update runs.</summary>
    internal static unsafe bool PhysicsUpdate(nint renderer, ref float deltaTime)
    {
        nint feature = Marshal.ReadIntPtr(renderer, RendererFeature);
        nint descriptor = feature == 0 ? 0 : Marshal.ReadIntPtr(feature, FeatureDescriptor);
        // Moving transforms, enemy-bound features and those without spring physics keep every frame,
        // as does a renderer that has not yet placed its instances.
        var halved = descriptor != 0 && Marshal.ReadIntPtr(descriptor, DescriptorSpringBehaviour) != IntPtr.Zero
            && !*(bool*)(feature + FeatureDynamicTransforms) && !*(bool*)(feature + FeatureDisablePhysics)
            && Marshal.ReadIntPtr(feature, FeatureEnemyRoot) == IntPtr.Zero && *(bool*)(renderer + RendererUpdatedOnce);
        if (halved && (_frame & 1) != 0)
        {
            SkippedAt[renderer] = _frame;
            ++_physicsSkipped;
            return false;
        }
        if (SkippedAt.Remove(renderer, out var skipped) && skipped == _frame - 1) deltaTime += _previousDelta;
        ++_physicsUpdates;
        return true;
    }

    /// <summary>Loads the camera frustum planes in Plane x/y/z/d order, through a buffer allocated
    /// once per process, and the camera position. A failure is recorded and returns false.</summary>
    private static bool LoadPlanes(UnityEngine.Camera camera)
    {
        try
        {
            // One buffer is reused for every call, which avoids an IL2CPP array allocation per
            // frame.
            _planeBuffer ??= new Il2CppStructArray<UnityEngine.Plane>(IrfSkipPolicy.PlaneCount);
            UnityEngine.GeometryUtility.CalculateFrustumPlanes(camera, _planeBuffer);
            for (var i = 0; i < IrfSkipPolicy.PlaneCount; ++i)
            {
                var plane = _planeBuffer[i];
                var normal = plane.normal;
                Planes[i * 4] = normal.x;
                Planes[i * 4 + 1] = normal.y;
                Planes[i * 4 + 2] = normal.z;
                Planes[i * 4 + 3] = plane.distance;
            }
            // The camera position feeds the distance-scaled margin in IrfSkipPolicy.
            var position = camera.transform.position;
            _cameraX = position.x; _cameraY = position.y; _cameraZ = position.z;
            return true;
        }
        catch (Exception exception)
        {
            // Only the first failure is kept, and later ones do not overwrite it.
            _failure ??= exception.GetType().Name + ": " + exception.Message;
            return false;
        }
    }
}
