using Backend.Settlements;

namespace AI
{
	/// <summary>
	/// A small colony the AI wants to bring settlers to, and how far that migration got.
	/// </summary>
	[GameDataAttribute]
	public class ColonyEntry
	{
		public enum ColonyEntryStatus
		{
			NONE,
			ACCEPTED,
			AWAITING_ASSISTANCE,
			MIGRATED,
			REJECTED_ENEMIES_PRESENT,
			REJECTED_NO_CIVIL_SHIP,
			REJECTED_UNREACHABLE
		}

		public Colony colony;
		public ColonyEntryStatus status;
	}
}
