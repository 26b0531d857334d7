/*
 * Holds one planet-defense entry loaded as static game data: combat-rating and hit-point bonuses
 * for infantry and armor, an icon, and name and description keys that are turned into display text
 * only when read.
 */
namespace Backend.Civilizations
{
    using System;
    using UnityEngine;

    [GameStaticData]
    public class PlanetDefense : SerializedData<PlanetDefense>
    {
        [NonSerialized]
        public const string POWER_ARMOR = "planetdefense_powered_armor";
        [NonSerialized]
        public const string BATTLEOIDS = "planetdefense_battleoids";
        /// <summary>
        /// These hold keys, not display text. GetName resolves name through Localization and
        /// GetDescription resolves description through StringEnrichment.
        /// </summary>
        protected string name;
        protected string description;
        public string icon;
        public float baseCombatRating;
        public float infantryCombatRatingBonus;
        public float infantryHitPointBonus;
        public float armorHitPointBonus;
        public float armorCombatRatingBonus;

        public string GetName()
        {
            return Localization.Get().GetText(this.name);
        }

        public string GetDescription()
        {
            return StringEnrichment.Get().GetLoc(this.description);
        }

        public string GetIcon()
        {
            return this.icon;
        }
    }
}
