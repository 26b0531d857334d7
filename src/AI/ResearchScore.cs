namespace AI
{
	/// <summary>
	/// How much the AI wants research of each kind.
	/// </summary>
	[GameDataAttribute]
	public class ResearchScore
	{
		public float military;
		public float research;
		public float social;
		public float economy;
	}
}
