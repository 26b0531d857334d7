/*
 * Static data for a kind of planetary resource: text keys, icon, output and growth bonuses,
 * tradeability (true by default) and desirability (0.05 by default), with three key constants.
 */
using Backend.Core;

namespace Backend.Galaxy
{
	[GameStaticData]
	public class PlanetaryResourceType : SerializedData<PlanetaryResourceType>
	{
		public const string ARTIFACT = "planetary_resource_artifact";

		public const string GEM = "planetary_resource_gem";

		public const string GOLD = "planetary_resource_gold";

		public string name;

		public string description;

		public string icon;

		public float researchBonus;

		public float productionBonus;

		public float foodBonus;

		public float creditsBonus;

		public float moraleBonus;

		public float populationGrowthPercentualBonus;

		public bool isTradeable = true;

		public float desirability = 0.05f;
	}
}
