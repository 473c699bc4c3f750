// Stand-in for the game's Agents.Agent, the base of enemies and players, and eDimensionIndex.
using UnityEngine;

public enum eDimensionIndex
{
    Reality,
    Dimension_1,
    Dimension_2,
    Dimension_3,
}

namespace Agents
{
    public partial class Agent : MonoBehaviour
    {
        public Agent(IntPtr pointer) : base(pointer) { }
        public Agent() { }

        public Vector3 Position { get => Get<Vector3>(); set => Set(value); }
        public bool Alive { get => Get(false); set => Set(value); }
        public bool m_isBeingDestroyed { get => Get(false); set => Set(value); }
        public eDimensionIndex DimensionIndex { get => Get(eDimensionIndex.Reality); set => Set(value); }
    }
}
