/*
 * Makes melee weapons share one hit-packet broadcast action. After each weapon setup, the first
 * valid action is adopted as the shared one. For a later weapon, the shared packet replaces that
 * weapon's own packet in its slot, and the weapon's field is pointed at the shared action.
 * Counters track setups, aliases and adoptions until Reset.
 */
using System;
using Il2CppInterop.Runtime.Injection;
using SNetwork;

namespace ForgePerformance.LoadShedding;

internal static partial class MeleePacketReuse {
    internal const int PacketReplicator = 0x10, PacketIndex = 0x18;
    private static SNet_BroadcastAction<Gear.pMeleeHitPacketStruct>? _shared;
    private static long _setups, _reused, _adopted;

    internal static void Reset() {
        _shared = null;
        _adopted = _reused = _setups = 0;
    }

    internal static (long Setups, long Reused, long Adopted) Counts => (_setups, _reused, _adopted);

    internal static void AfterSetup(Gear.MeleeWeaponFirstPerson weapon) {
        var created = weapon.m_hitPacket;
        if (created == null) return;
        _setups++;
        // This static survives between setups, so only its packet is revalidated.
        if (_shared != null && !SlotOf(_shared.m_packet).HasValue) _shared = null;
        var createdSlot = SlotOf(created.m_packet);
        var action = ReusePolicy.DecideMeleePacket(
            created.Pointer, _shared?.Pointer ?? IntPtr.Zero, createdSlot.HasValue);
        switch (action) {
            case ReusePolicy.MeleePacketAction.Adopt:
                _shared = created;
                _adopted++;
                break;
            case ReusePolicy.MeleePacketAction.Alias:
                // The slot exists here because Alias is only chosen when createdHasSlot was true.
                var (packets, index) = createdSlot!.Value;
                packets[index] = _shared!.m_packet;
                weapon.m_hitPacket = _shared;
                _reused++;
                break;
        }
    }
}
