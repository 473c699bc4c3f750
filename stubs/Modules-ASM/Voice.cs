// Stand-in for Dissonance's capture pipeline: the voice chat's microphone capture and encoder chain.
namespace Dissonance.Audio.Capture
{
    /// <summary>Restarting the pipeline stops the microphone and starts a new capture and encoder.</summary>
    public partial class CapturePipelineManager : Il2CppSystem.Object
    {
        public CapturePipelineManager(IntPtr pointer) : base(pointer) { }
        public CapturePipelineManager() { }

        /// <summary>Pipelines started so far.</summary>
        public int m_pipelines { get => Get(0); set => Set(value); }

        /// <summary>Called every frame by the voice comms; a long frame means the microphone lost samples.</summary>
        public void Update(bool muted, float deltaTime)
        {
            if (deltaTime > 0.1f)
                RestartTransmissionPipeline("Detected a frame skip, forcing capture pipeline reset (Delta Time:" + deltaTime + ")");
        }

        public void RestartTransmissionPipeline(string reason) => m_pipelines++;
    }
}
