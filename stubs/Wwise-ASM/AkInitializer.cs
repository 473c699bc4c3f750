// Stand-in for Wwise's AkInitializer (Wwise-ASM), whose LateUpdate the probe times.
using UnityEngine;

public partial class AkInitializer : MonoBehaviour
{
    public AkInitializer(IntPtr pointer) : base(pointer) { }
    public AkInitializer() { }

    public void LateUpdate() { }
}
