// Stand-in for the animator and skinning members decoration shedding reads and writes: root motion,
// clip events, state machine behaviours and off-screen skinning.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public partial class Animator
{
    public bool applyRootMotion { get => Get(false); set => Set(value); }
    public RuntimeAnimatorController runtimeAnimatorController { get => Get<RuntimeAnimatorController>(); set => Set(value); }

    /// <summary>The behaviours on the controller's states (the stand-in's controller keeps them in a list).</summary>
    public Il2CppArrayBase<T> GetBehaviours<T>() where T : StateMachineBehaviour =>
        new Il2CppReferenceArray<T>((runtimeAnimatorController?.behaviours ?? new()).OfType<T>().ToArray());
}

public partial class RuntimeAnimatorController : Object
{
    public RuntimeAnimatorController(IntPtr pointer) : base(pointer) { }
    public RuntimeAnimatorController() { }

    public Il2CppReferenceArray<AnimationClip> animationClips { get => Get<Il2CppReferenceArray<AnimationClip>>() ?? new(0); set => Set(value); }
    public List<StateMachineBehaviour> behaviours => Table<List<StateMachineBehaviour>>("<behaviours>");
}

public partial class AnimationClip : Object
{
    public AnimationClip(IntPtr pointer) : base(pointer) { }
    public AnimationClip() { }

    public Il2CppReferenceArray<AnimationEvent> events { get => Get<Il2CppReferenceArray<AnimationEvent>>() ?? new(0); set => Set(value); }
}

public partial class AnimationEvent : Il2CppSystem.Object
{
    public AnimationEvent(IntPtr pointer) : base(pointer) { }
    public AnimationEvent() { }
}

public partial class StateMachineBehaviour : Object
{
    public StateMachineBehaviour(IntPtr pointer) : base(pointer) { }
    public StateMachineBehaviour() { }
}

public partial class SkinnedMeshRenderer
{
    public bool updateWhenOffscreen { get => Get(false); set => Set(value); }
}
