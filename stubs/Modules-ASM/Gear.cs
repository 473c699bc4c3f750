// Stand-in for the game's gear (namespace Gear): the first-person melee weapon, whose every setup
// registers a new network hit packet.
using SNetwork;
using UnityEngine;

namespace Gear;

public struct pMeleeHitPacketStruct
{
}

public partial class MeleeWeaponFirstPerson : MonoBehaviour
{
    public MeleeWeaponFirstPerson(IntPtr pointer) : base(pointer) { }
    public MeleeWeaponFirstPerson() { }

    public SNet_BroadcastAction<pMeleeHitPacketStruct> m_hitPacket { get => Get<SNet_BroadcastAction<pMeleeHitPacketStruct>>(); set => Set(value); }

    public void Setup() => m_hitPacket = SNet_BroadcastAction<pMeleeHitPacketStruct>.Create("MeleeHit");
}
