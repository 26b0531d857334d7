/*
 * Holds one float score per colony concern (economy, defense, food, pollution, morale, production,
 * research, fleet support, security), each starting at zero, plus a readable dump of them.
 */
using Backend.Settlements;
using Backend.Galaxy;
using Backend.Civilizations;
using Backend.Core;

namespace AI
{
    public class StructureScore
    {
        public float economy = 0;
        public float defense = 0;
        public float food = 0;
        public float pollution = 0;
        public float morale = 0;
        public float production = 0;
        public float research = 0;
        public float fleetSupport = 0;
        public float security = 0;

        /// <summary>
        /// Builds one "Label: value" line per field in declaration order, joined by newline
        /// characters.
        /// </summary>
        public string ToString()
        {
            return ("Economy: " + this.economy + "\nDefense: " + this.defense + "\nFood: " + this.food + "\nPollution: " + this.pollution + "\nMorale: " + this.morale + "\nProduction: " + this.production + "\nResearch: " + this.research + "\nFleetSupport: " + this.fleetSupport + "\nSecurity: " + this.security);
        }
    }
}
