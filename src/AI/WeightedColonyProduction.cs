/*
 * Plain holder of five integer values: base_score, early, developed, mature and current. It has no
 * logic, and every field defaults to 0.
 */
using Backend;
using Backend.Civilizations;
using Backend.Settlements;

namespace AI
{
    //=================================================================================

    public class WeightedColonyProduction
    {
        public int base_score;
        public int early;
        public int developed;
        public int mature;
        public int current;

        public WeightedColonyProduction()
        {

        }
    }

    //=================================================================================
}
