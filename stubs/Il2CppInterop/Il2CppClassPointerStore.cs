// Stand-in for Il2CppInterop's class pointer store: answers from the stand-in class registry.
namespace Il2CppInterop.Runtime;

public static class Il2CppClassPointerStore<T>
{
    public static IntPtr NativeClassPtr => Il2CppRuntime.Class(typeof(T));
}
