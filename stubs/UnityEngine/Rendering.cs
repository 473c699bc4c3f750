// Stand-in for UnityEngine.Rendering: command buffers, camera events and shadow casting modes.
namespace UnityEngine.Rendering;

public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }

public enum CameraEvent
{
    BeforeDepthTexture, AfterDepthTexture, BeforeDepthNormalsTexture, AfterDepthNormalsTexture, BeforeGBuffer,
    AfterGBuffer, BeforeLighting, AfterLighting, BeforeFinalPass, AfterFinalPass, BeforeForwardOpaque,
    AfterForwardOpaque, BeforeImageEffectsOpaque, AfterImageEffectsOpaque, BeforeSkybox, AfterSkybox,
    BeforeForwardAlpha, AfterForwardAlpha, BeforeImageEffects, AfterImageEffects, AfterEverything,
    BeforeReflections, AfterReflections, BeforeHaloAndLensFlares, AfterHaloAndLensFlares,
}

public sealed partial class CommandBuffer : Il2CppSystem.Object
{
    public CommandBuffer(IntPtr pointer) : base(pointer) { }

    public CommandBuffer() { }

    public string name { get => Get(""); set => Set(value); }

    // The stand-in records no commands, so there is no native buffer to release.
    public void Dispose() { }
}
