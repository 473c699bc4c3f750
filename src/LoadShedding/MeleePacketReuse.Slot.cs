using System.Runtime.InteropServices;
using Packets = Il2CppSystem.Collections.Generic.List<SNetwork.SNet_Packet>;
using SNetwork;

namespace ForgePerformance.LoadShedding;

internal static partial class MeleePacketReuse {
    /// <summary>
    /// The packet's slot in its replicator, read natively, or null when the slot holds another packet.
    /// </summary>
    private static (Packets Packets, int Index)? SlotOf(SNet_Packet? packet) {
        if (packet == null) return null;
        nint replicator = Marshal.ReadIntPtr(packet.Pointer, PacketReplicator);
        if (replicator == 0) return null;
        int index = Marshal.ReadByte(packet.Pointer, PacketIndex);
        var packets = new SNet_Replicator(replicator).m_packets;
        return packets != null && index < packets.Count && packets[index]?.Pointer == packet.Pointer ? (packets, index) : null;
    }
}
