// Stand-in for the game's EnemyMaterialFeeder (Assets-ASM), whose Update the probe times.
using UnityEngine;

public partial class EnemyMaterialFeeder : MonoBehaviour
{
    public EnemyMaterialFeeder(IntPtr pointer) : base(pointer) { }
    public EnemyMaterialFeeder() { }

    public void Update() { }
}
