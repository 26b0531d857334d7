/*
 * Two static data records for selectable game speed options, each with a name, a numeric factor
 * and a flag that marks the default.
 */
using Backend.Core;
using Backend;

namespace Backend.Core
{
	[GameStaticData]
	public class ProductionSpeed : SerializedData<ProductionSpeed>
	{
        public string name;
		public float multiplier;
		public bool isDefault;
    }

	[GameStaticData]
	public class PopulationGrowthSpeed : SerializedData<PopulationGrowthSpeed>
	{
        public string name;
		public float value;
		public bool isDefault;
    }
}
