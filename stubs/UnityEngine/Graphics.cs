// Stand-in for Unity's rendering objects: Camera, renderers, lights, materials, shaders, textures, text
// assets, particle systems, animators and curves, holding the state the plug-in reads and writes.
using System.Text;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine;

public sealed partial class Camera : Behaviour
{
    public Camera(IntPtr pointer) : base(pointer) { }

    public Camera() { }

    /// <summary>The first enabled camera tagged "MainCamera", as Unity finds it.</summary>
    public static Camera main => Found<Camera>().FirstOrDefault(c => c.enabled && c.gameObject?.tag == "MainCamera");

    public int cullingMask { get => Get(-1); set => Set(value); }
    public float fieldOfView { get => Get(60f); set => Set(value); }
    /// <summary>
    /// Unity derives aspect from the screen or target texture until it is set; this stub starts at
    /// a fixed 16:9.
    /// </summary>
    public float aspect { get => Get(16f / 9f); set => Set(value); }
    public float nearClipPlane { get => Get(0.3f); set => Set(value); }
    public float farClipPlane { get => Get(1000f); set => Set(value); }

    private List<(CameraEvent Event, CommandBuffer Buffer)> Buffers => Table<List<(CameraEvent, CommandBuffer)>>("<buffers>");

    public int commandBufferCount => Buffers.Count;

    /// <summary>
    /// Buffers are only recorded here and never run, whereas Unity executes each one at its camera
    /// event.
    /// </summary>
    public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer) => Buffers.Add((evt, buffer));

    public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer) =>
        Buffers.RemoveAll(entry => entry.Event == evt && entry.Buffer.Pointer == buffer.Pointer);
}

public partial class Renderer : Component
{
    public Renderer(IntPtr pointer) : base(pointer) { }

    public Renderer() { }

    public bool enabled { get => Get(true); set => Set(value); }
    public ShadowCastingMode shadowCastingMode { get => Get(ShadowCastingMode.On); set => Set(value); }
    public bool forceRenderingOff { get => Get(false); set => Set(value); }
    public Material sharedMaterial { get => Get<Material>(); set => Set(value); }
}

public partial class MeshRenderer : Renderer
{
    public MeshRenderer(IntPtr pointer) : base(pointer) { }

    public MeshRenderer() { }
}

public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }

public partial class SkinnedMeshRenderer : Renderer
{
    public SkinnedMeshRenderer(IntPtr pointer) : base(pointer) { }

    public SkinnedMeshRenderer() { }

    public SkinQuality quality { get => Get(SkinQuality.Auto); set => Set(value); }
    public bool skinnedMotionVectors { get => Get(true); set => Set(value); }
}

public partial class MeshFilter : Component
{
    public MeshFilter(IntPtr pointer) : base(pointer) { }

    public MeshFilter() { }
}

public partial class Light : Behaviour
{
    public Light(IntPtr pointer) : base(pointer) { }

    public Light() { }
}

public partial class Shader : Object
{
    public Shader(IntPtr pointer) : base(pointer) { }

    public Shader() { }

    /// <summary>
    /// Unity reads these three from the compiled shader and gives no setters; here they start at
    /// fixed values and can be set.
    /// </summary>
    public bool isSupported { get => Get(true); set => Set(value); }
    public int passCount { get => Get(1); set => Set(value); }
    public int renderQueue { get => Get(2000); set => Set(value); }
}

public partial class Material : Object
{
    public Material(IntPtr pointer) : base(pointer) { }

    public Material() { }

    public Material(Shader shader) => this.shader = shader;

    private Dictionary<string, Texture> Textures => Table<Dictionary<string, Texture>>("<textures>");

    public Shader shader { get => Get<Shader>(); set => Set(value); }

    // The stand-in's shaders declare no property list, so a property exists once it was set.
    public bool HasProperty(string name) => Textures.ContainsKey(name);

    public Texture GetTexture(string name) => Textures.GetValueOrDefault(name);

    public void SetTexture(string name, Texture value) => Textures[name] = value;
}

public partial class Texture : Object
{
    public Texture(IntPtr pointer) : base(pointer) { }

    public Texture() { }

    /// <summary>Live textures loaded with streaming mipmaps.</summary>
    public static ulong streamingTextureCount => (ulong)Found<Texture2D>().Count(texture => texture.streamingMipmaps);

    public float mipMapBias { get => Get(0f); set => Set(value); }
    public int width { get => Get(0); set => Set(value); }
}

public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }

public partial class Texture2D : Texture
{
    public Texture2D(IntPtr pointer) : base(pointer) { }

    public Texture2D() { }

    /// <summary>
    /// textureFormat and mipChain are ignored and height only sizes the pixel array, whereas
    /// Unity's texture keeps its format, mip count and height.
    /// </summary>
    public Texture2D(int width, int height, TextureFormat textureFormat = TextureFormat.RGBA32, bool mipChain = true)
    {
        this.width = width;
        Set(new Color[width * height], "<pixels>");
    }

    /// <summary>The import setting: whether the texture streams its mipmaps.</summary>
    public bool streamingMipmaps { get => Get(false); set => Set(value); }

    public bool isReadable => Get(true, "<readable>");

    public void SetPixel(int x, int y, Color color) => Pixels()[y * width + x] = color;

    /// <summary>
    /// Unity uploads the pixels to the GPU and rebuilds mipmaps when asked; this stub only records
    /// makeNoLongerReadable.
    /// </summary>
    public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
    {
        if (makeNoLongerReadable) Set(false, "<readable>");
    }

    private Color[] Pixels() => isReadable ? Get<Color[]>(null, "<pixels>") : throw new InvalidOperationException($"Texture '{name}' is not readable.");
}

public partial class RenderTexture : Texture
{
    public RenderTexture(IntPtr pointer) : base(pointer) { }

    public RenderTexture() { }

    /// <summary>
    /// depth and height are ignored here; Unity's render texture keeps both.
    /// </summary>
    public RenderTexture(int width, int height, int depth) => this.width = width;
}

public partial class TextAsset : Object
{
    public TextAsset(IntPtr pointer) : base(pointer) { }

    public TextAsset() { }

    public TextAsset(string text) => this.text = text;

    public string text { get => Get(""); private set => Set(value); }

    public Il2CppStructArray<byte> bytes => new(Encoding.UTF8.GetBytes(text));
}

public partial class ComputeShader : Object
{
    public ComputeShader(IntPtr pointer) : base(pointer) { }

    public ComputeShader() { }
}

public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

public partial class ParticleSystem : Component
{
    public ParticleSystem(IntPtr pointer) : base(pointer) { }

    public ParticleSystem() { }

    public bool isPlaying => Get(true, "<playing>");
    public int particleCount { get => Get(0); private set => Set(value); }

    public void Emit(int count) => particleCount += count;

    public void Play(bool withChildren = true)
    {
        foreach (var system in Systems(withChildren)) system.Set(true, "<playing>");
    }

    public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
    {
        foreach (var system in Systems(withChildren))
        {
            system.Set(false, "<playing>");
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) system.particleCount = 0;
        }
    }

    private IEnumerable<ParticleSystem> Systems(bool withChildren) =>
        withChildren && gameObject ? gameObject.InChildren<ParticleSystem>(true) : new[] { this };
}

public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }

public partial class Animator : Behaviour
{
    public Animator(IntPtr pointer) : base(pointer) { }

    public Animator() { }

    public AnimatorCullingMode cullingMode { get => Get(AnimatorCullingMode.AlwaysAnimate); set => Set(value); }
}

public partial class AnimationCurve : Il2CppSystem.Object
{
    public AnimationCurve(IntPtr pointer) : base(pointer) { }

    public AnimationCurve() { }
}
