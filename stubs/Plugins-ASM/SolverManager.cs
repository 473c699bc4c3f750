// Stand-in for Final IK's RootMotion.SolverManager (Plugins-ASM), whose LateUpdate the probe times.
using UnityEngine;

namespace RootMotion;

public partial class SolverManager : MonoBehaviour
{
    public SolverManager(IntPtr pointer) : base(pointer) { }
    public SolverManager() { }

    public void LateUpdate() { }
}
