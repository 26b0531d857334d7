/*
 * Holds one difficulty level's static data: a name, multiplier bonuses for research, credits,
 * command points, colony and food production, espionage and disposition, plus default and
 * hard-unlock flags.
 */
namespace Backend.Core
{
    [GameStaticData]
    public class Difficulty : SerializedData<Difficulty>
    {
        public string name;

        public float research_multiplier_bonus;
        public float credits_multiplier_bonus;
        public float command_points_multiplier_bonus;
        public float colony_production_multiplier_bonus;
        public float food_production_multiplier_bonus;
        public bool isDefault;
        public bool unlocksHard;

        //stealth values
        public float espionage_multiplier_bonus;
        public float disposition_multiplier_bonus;
    }
}
