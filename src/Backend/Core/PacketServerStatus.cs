/*
 * Wraps a single ServerState value; the default constructor leaves state at its zero value.
 */
namespace Backend.Core
{
	[GameDataAttribute]
	public class PacketServerStatus : Packet
	{
		public ServerState state;

		public PacketServerStatus() : base(PacketType.ServerStatus) { }
	
		public PacketServerStatus(ServerState state) : base(PacketType.ServerStatus)
		{
			this.state = state;
		}
	}
}
