/*
 * Holds counts of small, medium and big hazards and nebulae as static data.
 */
namespace Backend.Tactical
{
    [GameStaticData]
    public class TacticalHazardsConfigs : SerializedData<TacticalHazardsConfigs>
    {
        public int smallCount;		
        public int mediumCount;
        public int bigCount;
        public int nebulaeCount;
    }
}
