// Stand-in for the game's Il2CppSystem.Object: the root of every wrapped IL2CPP object.
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppSystem;

public partial class Object : Il2CppObjectBase
{
    public Object(IntPtr pointer) : base(pointer) { }

    public Object() { }
}
