/*
 * Effects an espionage mission can have, from defensive ones such as raising security or hiding to
 * intelligence, infiltration, theft, sabotage and assassination.
 */
namespace Backend.Espionage {
    public enum MissionEffect {
        IncreaseSecurity,
        Hide,
        BasicIntelligence,
        InfiltrateResearch,
        InfiltrateFarming,
        InfiltrateIndustry,
        InfiltrateGovernment,
        StealTech,
        SabotateResearch,
        SabotageBuilding,
        SabotageProduction,
        SabotageFoodSurplus,
        ReducePopulation,
        SabotageDiplomacy,
        InciteRevolt,
        RevealColonies,
        StealCharts,
        Assassination,

        /// <summary>
        /// MissionEffectCount is not an effect: its value equals the number of effects above (18),
        /// so it can size arrays or bound loops.
        /// </summary>
        MissionEffectCount
    }
}
