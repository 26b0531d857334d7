/*
 * Describes one network event for a connection: its kind and the connection id, and for packets,
 * the packet type with either a parsed Packet object or raw bytes.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;


namespace Backend.Core
{
    public class TCPNetworkEvent
    {
        public enum EventType
        {
            NewConnection,
            Connected,
            Disconnected,
            ConnectionLost,
            ConnectionFailed,
            Packet
        }

        public EventType type;

        public Packet packet = null;
        public PacketType packetType;

        public int connectionID;

        public byte[] data;

        /// <summary>
        /// Used for status events and parsed packets; data stays null.
        /// </summary>
        public TCPNetworkEvent(EventType type, int connectionID, PacketType packetType = PacketType.None, Packet packet = null)
        {
            this.type = type;
            this.connectionID = connectionID;
            this.packet = packet;
            this.packetType = packetType;
        }

        /// <summary>
        /// Used for raw packet payloads; packet stays null.
        /// </summary>
        public TCPNetworkEvent(EventType type, int connectionID, PacketType packetType, byte[] data)
        {
            this.type = type;
            this.connectionID = connectionID;
            this.packetType = packetType;
            this.data = data;
        }
    }
}
