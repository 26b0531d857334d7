using Backend.Civilizations;

namespace AI
{
	/// <summary>
	/// A known planet the AI considers colonizing, with its rating and how far the plan got.
	/// </summary>
	[GameDataAttribute]
	public class PlanetEntry
	{
		public enum PlanetEntryStatus
		{
			NONE,
			ACCEPTED,
			AWAITING_ASSISTANCE,
			COLONIZED,
			REJECTED_ENEMIES_PRESENT,
			REJECTED_UNREACHABLE
		}

		public KnownPlanetData kpd;
		public float rating;
		public PlanetEntryStatus status;
	}
}
