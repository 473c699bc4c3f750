// Stand-in for UnityEngine.SceneManagement: the plug-in imports the namespace and calls nothing in it.
namespace UnityEngine.SceneManagement;

public sealed partial class SceneManager : Il2CppSystem.Object
{
    public SceneManager(IntPtr pointer) : base(pointer) { }

    public SceneManager() { }
}
