namespace Backend.Core
{
	/// <summary>
	/// Replaces many constants with differently tunable values, mainly for balancing the game.
	/// </summary>
	[GameStaticData]
	public class GameSpeed : SerializedData<GameSpeed>
	{
		public string name;
		public PopulationGrowthSpeed populationGrowthSpeed;
		public ProductionSpeed productionSpeed;
		public ResearchSpeed researchSpeed;
		/// <summary>
		/// The initializer gives 1 to any instance where nothing else assigns this field.
		/// </summary>
		public float leadersAppearenceSpeed = 1f;
		public bool isDefault;
		public bool isUserDefined;
	};
}
