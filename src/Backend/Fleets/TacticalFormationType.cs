/*
 * Describes one tactical formation loaded as static data: stat modifiers, ship spacing, a minimum
 * ship count and a ship cap for each hull class. After an instance is deserialized,
 * PostDeSerializeMapping adds it to the shared static availableFormationTypes list if it is marked
 * available, so the list follows load order. GetLargestPossibleFormation scans that list to pick a
 * formation key from a ship count and a hull cap property name. EnrichText turns a numeric value
 * into localized text highlighted in green.
 */
#region

using System.Collections.Generic;
using QiHe.Yaml.Grammar;
using UnityEngine;

#endregion

namespace Backend.Fleets
{
    [GameStaticData]
    public class TacticalFormationType : SerializedData<TacticalFormationType>
    {
        /// <summary>
        /// Shared by all instances and filled only by PostDeSerializeMapping.
        /// GetLargestPossibleFormation indexes entries 0 to 3 directly, so it needs at least four
        /// entries before that call.
        /// </summary>
        public static List<TacticalFormationType> availableFormationTypes =
            new List<TacticalFormationType>();

        public string shape;

        public string name;

        public string description;

        public string icon;

        public int minimunShips;

        public float formationCooldown;

        public float formationAccuracy;

        public float formationDefense;

        public float formationAoEReduction;

        public float formationPDAccuracy;

        public float formationSpeed;

        public float separationXAbs;

        public float separationZAbs;

        public int maxShipsHullFrigate;

        public int maxShipsHullDestroyer;

        public int maxShipsHullCruiser;

        public int maxShipsHullBattleship;

        public int maxShipsHullTitan;

        public int maxShipsHullDoomstar;

        public bool available = true;

        public float separationXRel = 1f;

        public float separationZRel = 1f;

        public float reorderAt = 135;

        public float clampBy = 180;

        /// <summary>
        /// The Contains check stops an instance being listed twice if it is deserialized again.
        /// Entries whose available flag is false are never added.
        /// </summary>
        public override void PostDeSerializeMapping()
        {
            if (available && !availableFormationTypes.Contains(this))
                availableFormationTypes.Add(this);
        }

        /// <summary>
        /// If modifiedValue does not parse, TryParse leaves v at 0, so "0" is placed in the text. A
        /// parsed value is re-printed in float form, so "1.50" becomes "1.5".
        /// </summary>
        public override string EnrichText(string id, string modifiedValue)
        {
            float v;
            float.TryParse(modifiedValue, out v);

            string text = string.Empty;

            modifiedValue = v.ToString();

            text = StringEnrichment.Get().ParseAlternative(Localization.Get().GetText(id),
                modifiedValue);

            text = StringEnrichment.Get().ToFlashColored(text, Color.green);

            return text;
        }

        /// <summary>
        /// Maps a hull cap property name to its field value. Any other name returns 0.
        /// </summary>
        public int GetMaxShips(string maxShipsProperty)
        {
            if (maxShipsProperty.Equals("maxShipsHullFrigate")) return maxShipsHullFrigate;
            if (maxShipsProperty.Equals("maxShipsHullDestroyer")) return maxShipsHullDestroyer;
            if (maxShipsProperty.Equals("maxShipsHullCruiser")) return maxShipsHullCruiser;
            if (maxShipsProperty.Equals("maxShipsHullBattleship")) return maxShipsHullBattleship;
            if (maxShipsProperty.Equals("maxShipsHullTitan")) return maxShipsHullTitan;
            if (maxShipsProperty.Equals("maxShipsHullDoomstar")) return maxShipsHullDoomstar;
            return 0;
        }

        /// <summary>
        /// Only the first four list entries are compared, and formations needing more ships than
        /// shipCount are skipped. Because of &gt;=, a tie goes to the later entry: with frigate
        /// caps 3, 6, 6, 2 and every minimum met, the third formation wins. Since maxShips starts
        /// at 0, even a qualifying cap of 0 replaces the default, and "formation_defensive" is
        /// returned only when no entry qualifies.
        /// </summary>
        public static string GetLargestPossibleFormation(int shipCount,
            string maxShipsProperty)
        {
            var maxShips = 0;
            string bestFormationKey = "formation_defensive";

            for (int i = 0; i < 4; i++)
            {
                var tempFormation = availableFormationTypes[i];

                if (shipCount < tempFormation.minimunShips) continue;

                int currentMaxShips = tempFormation.GetMaxShips(maxShipsProperty);

                if (currentMaxShips >= maxShips)
                {
                    maxShips = currentMaxShips;
                    bestFormationKey = tempFormation.key;
                }
            }

            Core.Client.UCPLog(bestFormationKey);

            return bestFormationKey;
        }
    }
}
