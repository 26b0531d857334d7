/*
 * Plain record of per-government tuning values. The fields from name onward carry initializers, so
 * a new instance starts with a placeholder name, annihilation allowed, multipliers of 1f and a
 * morale multiplier of -0.1 without barracks.
 */
namespace Backend.Civilizations
{
    [GameStaticDataAttribute]
    public class GovernmentType : SerializedData<GovernmentType>
    {
        public string icon;
        public bool isInstantlyAssimilated;
        public bool ignoreMorale;
        public float moraleBonusNoCapitol;
        public float moraleMultiplierBonusWithBarracks;
        public float lifeYieldMultiplierBonus;
        public string name = "No Name";
        public bool canAnnihilate = true;
        public float turnsToAssimilateMultiplier = 1f;
        public float defenseMultiplier = 1f;
        public float spyDefensiveMultiplier = 1f;
        public float moraleMultiplierBonusNoBarracks = -0.1f;
        public float creditYieldMultiplier = 1f;
        public float productionYieldMultiplier = 1f;
        public float researchYieldMultiplier = 1f;
        public float shipCostMultiplier = 1f;
    }
}
