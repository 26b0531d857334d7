/*
 * Tells a client why it is being removed, using a Reason code plus a message that stays null when
 * omitted.
 */
namespace Backend.Core
{
	[GameDataAttribute]
	public class PacketKick : Packet
	{
		/// <summary>
		/// ConnectionTimeout is 0 and later members follow as 1 to 7, so reordering them changes
		/// what each number means.
		/// </summary>
		public enum Reason: int
		{
			ConnectionTimeout = 0,
			JoinFailedGameAlreadyStarted,
			JoinFailedGameIsFull,
			JoinFailedLeftTheGame,
			JoinFailedRequiresDLC,
			JoinFailedModsMismatch,
			JoinFailedDisableMods,
			Unknown
		}
		
		public Reason reason;
		public string message;

		
		public PacketKick()
		{
			
		}
		
		public PacketKick(PacketKick.Reason reason, string message = null) : base(PacketType.Kick)
		{
			this.reason = reason;
			this.message = message;
		}
	}
}
