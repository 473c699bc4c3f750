// Stand-in for the game's network layer (SNet_ASM.dll): packets registered in a replicator's slots, the
// slot index every player agrees on, and broadcast actions that own one packet each.
using Il2CppInterop.Runtime.InteropTypes;

namespace SNetwork;

[Il2CppName("SNet_Replicator", Image = "SNet_ASM.dll")]
public partial class SNet_Replicator : Il2CppSystem.Object
{
    public SNet_Replicator(IntPtr pointer) : base(pointer) { }
    public SNet_Replicator() => m_packets = new();

    /// <summary>The replicator broadcast actions register their packets with.</summary>
    public static SNet_Replicator Broadcast => s_broadcast ??= new SNet_Replicator();
    private static SNet_Replicator s_broadcast;

    public Il2CppSystem.Collections.Generic.List<SNet_Packet> m_packets { get => Get<Il2CppSystem.Collections.Generic.List<SNet_Packet>>(); set => Set(value); }

    /// <summary>Gives the packet the next slot; the index travels with every message it sends.</summary>
    public void AddPacket(SNet_Packet packet)
    {
        packet.Replicator = this;
        packet.Index = (byte)m_packets.Count;
        m_packets.Add(packet);
    }
}

[Il2CppName("SNet_Packet", Image = "SNet_ASM.dll")]
public partial class SNet_Packet : Il2CppSystem.Object
{
    public SNet_Packet(IntPtr pointer) : base(pointer) { }
    public SNet_Packet() { }

    [Il2CppField(0x10, Name = "<Replicator>k__BackingField")] public SNet_Replicator Replicator { get => ReadObject<SNet_Replicator>(0x10); set => WriteObject(0x10, value); }
    [Il2CppField(0x18, Name = "<Index>k__BackingField")] public byte Index { get => Read<byte>(0x18); set => Write(0x18, value); }
}

[Il2CppName("SNet_Packet`1", Image = "SNet_ASM.dll")]
public partial class SNet_Packet<T> : SNet_Packet where T : unmanaged
{
    public SNet_Packet(IntPtr pointer) : base(pointer) { }
    public SNet_Packet() { }
}

[Il2CppName("SNet_BroadcastAction`1", Image = "SNet_ASM.dll")]
public partial class SNet_BroadcastAction<T> : Il2CppSystem.Object where T : unmanaged
{
    public SNet_BroadcastAction(IntPtr pointer) : base(pointer) { }
    public SNet_BroadcastAction() { }

    public SNet_Packet<T> m_packet { get => Get<SNet_Packet<T>>(); set => Set(value); }

    public static SNet_BroadcastAction<T> Create(string eventName)
    {
        var action = new SNet_BroadcastAction<T> { m_packet = new SNet_Packet<T>() };
        SNet_Replicator.Broadcast.AddPacket(action.m_packet);
        return action;
    }
}
