namespace AI
{
	/// <summary>
	/// One of the AI's self-assessments: valueRaw is this turn's evaluation, value the one the
	/// planners read (it may follow valueRaw gradually).
	/// </summary>
	[GameDataAttribute]
	public class Heuristic
	{
		public HeuristicType type;
		public float value;
		public float valueRaw;

		public Heuristic()
		{
		}

		public Heuristic(HeuristicType type)
		{
			this.type = type;
		}
	}
}
