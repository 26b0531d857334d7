/*
 * Wraps a ship blueprint together with a race as one buildable item. Nearly all IBuildable calls
 * pass straight through to the blueprint: only the name, icon and identifier add the race, the
 * scrap value is always zero, and the buy price comes from the colony. The constructor taking a
 * key parses the blueprint ID and race key back out of such a string.
 */
using System.Collections.Generic;
using Backend.Civilizations;
using Backend.Core;
using Backend.Fleets;

namespace Backend.Settlements
{
    [GameData]
    public class ShipRaceProductionItem : IBuildable, System.IEquatable<ShipRaceProductionItem> {
        private RaceType race;
        private ShipBlueprint baseBlueprint;

        public ShipRaceProductionItem() {

        }

        public ShipRaceProductionItem(ShipBlueprint baseBlueprint, RaceType race) {
            this.baseBlueprint = baseBlueprint;
            this.race = race;
        }

        /// <summary>
        /// Resolves the blueprint through the universe by its ID. A key without a race part leaves
        /// race null.
        /// </summary>
        public ShipRaceProductionItem(Universe universe, string fullItemKey) {
            baseBlueprint = universe.GetObject(GetBlueprintID(fullItemKey)) as ShipBlueprint;

            string raceKey = GetRaceKey(fullItemKey);
            race = raceKey != string.Empty ? SerializedData<RaceType>.Get(raceKey) : null;
        }

        public ShipBlueprint Blueprint { get { return baseBlueprint; } }
        public RaceType Race { get { return race; } }

        /// <summary>
        /// Parses the digits before the first underscore, so "12_race_a" gives 12. A key with no
        /// underscore must be a plain number.
        /// </summary>
        public static int GetBlueprintID(string buildableKey) {
            if (buildableKey.Contains("_")) {
                return int.Parse(buildableKey.Remove(buildableKey.IndexOf("_")));
            }
            return int.Parse(buildableKey);
        }

        /// <summary>
        /// Returns everything from the first "race", so "12_race_a" gives "race_a". Keys without
        /// "_race" give an empty string.
        /// </summary>
        public static string GetRaceKey(string buildableKey) {
            if (buildableKey.Contains("_race")) {
                return buildableKey.Substring(buildableKey.IndexOf("race"));
            }
            return string.Empty;
        }

        public string GetName() {
            // Needs a race set; the race name is appended in parentheses.
            return baseBlueprint.GetName() + " (" + race.Name + ")";
        }

        public string GetDescription() {
            return baseBlueprint.GetDescription();
        }

        public float GetMaintenanceCost() {
            return baseBlueprint.GetMaintenanceCost();
        }

        public float GetFleetSupportCost() {
            return baseBlueprint.GetSupportCost();
        }

        public float GetBuyoutCost(Colony colony) {
            return colony.GetBuyingPrice(this);
        }

        public float GetScrapValue(Colony colony) {
            return 0.0f;
        }

        public string GetTypeAsString() {
            return baseBlueprint.GetTypeAsString();
        }

        public string GetIdentifierAsString() {
            // Puts the race key after the blueprint identifier, separated by an underscore, which
            // is the form GetBlueprintID and GetRaceKey split apart.
            return ((IBuildable)baseBlueprint).GetIdentifierAsString() + "_" + race.key;
        }

        public string GetIcon(string ownerName, string type) {
            string icon = baseBlueprint.GetIcon(ownerName, type);

            string iconAppend = race.filename.ToLower();
            // Inserts the lower-cased race file name before the first dot of the blueprint's icon
            // path, so "hull.png" with file name "X" becomes "hull_x.png".
            return icon.Insert(icon.IndexOf("."), "_" + iconAppend);
        }

        public float GetProductionCost(Universe universe) {
            return baseBlueprint.GetProductionCost(universe);
        }

        public float GetUpkeepValue() {
            return baseBlueprint.GetUpkeepValue();
        }

        public int GetStructureType(int index = 0) {
            return baseBlueprint.GetStructureType(index);
        }

        public bool GetWorkingStatus() {
            return baseBlueprint.GetWorkingStatus();
        }

        public bool CanBuy() {
            return baseBlueprint.CanBuy();
        }

        public List<string> GetStats() {
            return baseBlueprint.GetStats();
        }

        public List<string> GetStats(bool positives) {
            return baseBlueprint.GetStats(positives);
        }

        #region Generated code
        /// <summary>
        /// Two items are equal when both their blueprints and their races are equal.
        /// </summary>
        public bool Equals(ShipRaceProductionItem other) {
            return Blueprint.Equals(other.Blueprint) && Race.Equals(other.Race);
        }

        public override bool Equals(object other) {
            if (other == null) return false;
            ShipRaceProductionItem otherCasted = other as ShipRaceProductionItem;
            if (otherCasted == null) return false;
            return Equals(otherCasted);
        }

        public override int GetHashCode() {
            // Sums the blueprint ID and the race hash, so both the blueprint and the race must be
            // set.
            return baseBlueprint.ID + race.GetHashCode();
        }
        #endregion
    }
}
