namespace Cytanor.Com
{
    /// <summary>
    /// A part of a packet that reads or writes itself through the packet's IO methods.
    /// </summary>
    public interface IPacketNewItem
    {
        void IO(PacketNew packet);
    }
}
