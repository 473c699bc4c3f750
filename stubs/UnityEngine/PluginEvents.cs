// Stand-in for what the probe reads and issues in Unity: frame limits, GL plug-in events and the plug-in
// event of a command buffer.
namespace UnityEngine
{
    public sealed partial class Application
    {
        public static int targetFrameRate { get; set; } = -1;
    }

    public sealed partial class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }

    public sealed unsafe partial class GL : Il2CppSystem.Object
    {
        public GL(IntPtr pointer) : base(pointer) { }

        public GL() { }

        /// <summary>There is no render thread here, so the native callback runs at once, on the caller's thread.</summary>
        public static void IssuePluginEvent(IntPtr callback, int eventID) => ((delegate* unmanaged[Cdecl]<int, void>)callback)(eventID);
    }
}

namespace UnityEngine.Rendering
{
    public sealed partial class CommandBuffer
    {
        // The stand-in records no commands and renders no camera, so the event is never issued.
        public void IssuePluginEventAndData(IntPtr callback, int eventID, IntPtr data) { }
    }
}
