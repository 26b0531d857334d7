/*
 * Requests upgrading a list of ships for a civilization and reports, for the local civilization,
 * how many ships left each blueprint name and how many reached each final upgraded blueprint name.
 * The civilization ID serves both as the action target and as civID. GetTelemetryClientEvent
 * passes the stored ship IDs to two counting helpers, which resolve each ID through the universe.
 */
using System.Collections.Generic;

using Backend.Core;
using Backend.Fleets;

using Backend.Civilizations;

namespace Backend.Fleets
{
	[GameData]
	public class ActionUpgradeShips : Backend.Core.GameAction
	{
		public List<int> ships;
		public int civID;
		public bool selectAfterUpgrade;

		public ActionUpgradeShips()
		{
		}

		public ActionUpgradeShips(Civilization civ, List<int> ships, bool selectAfterUpgrade) : base(ActionType.UpgradeShips, civ.ID)
		{
			// The list reference itself is stored, so later changes to the caller's list show up
			// in this action.
			this.ships = ships;
			this.civID = civ.ID;
			this.selectAfterUpgrade = selectAfterUpgrade;
		}

		public override Telemetry.TelemetryEvent GetTelemetryClientEvent(Core.Universe universe) {
			if (universe.GetLocalPlayerID() <= 0 || this.targetID != universe.GetLocalCivID()) {
				return null;
			}

			Telemetry.TelemetryEvent evt = Telemetry.CreateTelemetryEvent("UpgradeShips");
			if (evt == null) {
				return null;
			}

			Civilization civ = universe.GetCivilizationByID(this.targetID);

			evt.Add("game_id", Core.Client.Get().GetGameID());
			string key = civ.race.key;
			if (civ.race.isCustom) {
				key = civ.race.stereotype;
			}
			evt.Add("player_race_key", key);
			evt.Add("is_custom_race", civ.race.isCustom);
			evt.Add("is_artificial_intelligence", civ.IsAIControlled());
			evt.Add("turn_number", universe.turn);
			evt.Add("fromBlueprint", CreateOriginalBlueprintMap(universe, this.ships));
			evt.Add("toBlueprint", CreateUpgradedBlueprintMap(universe, this.ships));

			return evt;
		}

		/// <summary>
		/// Counts ships per current blueprint name; for ships of blueprints A, A and B the result
		/// is {A: 2, B: 1}.
		/// </summary>
		private System.Collections.Generic.Dictionary<string, int> CreateOriginalBlueprintMap(Core.Universe universe, System.Collections.Generic.List<int> ships) {
			System.Collections.Generic.Dictionary<string, int> dict = new System.Collections.Generic.Dictionary<string, int>();
			for (int i = 0; i < ships.Count; i++) {
				Fleets.Ship ship = universe.GetObject(ships[i]) as Fleets.Ship;
				string key = ship.blueprint.GetName();
				if (dict.ContainsKey(key)) {
					dict[key] += 1;
				} else {
					dict.Add(key, 1);
				}
			}
			return dict;
		}

		private System.Collections.Generic.Dictionary<string, int> CreateUpgradedBlueprintMap(Core.Universe universe, System.Collections.Generic.List<int> ships) {
			System.Collections.Generic.Dictionary<string, int> dict = new System.Collections.Generic.Dictionary<string, int>();
			for (int i = 0; i < ships.Count; i++) {
				Fleets.Ship ship = universe.GetObject(ships[i]) as Fleets.Ship;
				// Starts at the blueprint that directly upgrades the ship's one and walks the
				// blueprintUpgradedBy chain to its end, so with A upgraded by B and B by C, a ship
				// of A is counted under C.
				Fleets.ShipBlueprint upgradedToBlueprint = ship.blueprint.blueprintUpgradedBy;
				while (upgradedToBlueprint.blueprintUpgradedBy != null) {
					upgradedToBlueprint = upgradedToBlueprint.blueprintUpgradedBy;
				}
				string key = upgradedToBlueprint.GetName();
				if (dict.ContainsKey(key)) {
					dict[key] += 1;
				} else {
					dict.Add(key, 1);
				}
			}
			return dict;
		}
	}
}
