/*
 * Records the outcome of a tactical battle (the winner, per-ship resolutions and involved fleet
 * IDs for each side, plus the processed combat statistics) and turns it into a telemetry event
 * when the local player fought in it. GetTelemetryClientEvent reads statistics side 0 as the
 * attacker and side 1 as the defender. For each side it builds three maps: orbital defense counts
 * by hull at the battle node's settlement, ship counts by hull across the involved fleets, and a
 * string map of combat statistics. In that map, "initial" totals come from the ships the fleets
 * hold when the event is built, and "result" totals come from resolutions marked neither destroyed
 * nor retreated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Backend.Core;
using Backend.Civilizations;
using Backend.Fleets;
using Backend.Galaxy;
using Backend.Settlements;
using static Backend.Tactical.Battlefield;

namespace Backend.Tactical
{
	/// <summary>
	/// Action dispatched with type TacticalBattleResolution; its fields carry the battle data that
	/// the telemetry builders below read.
	/// </summary>
	[GameData]
	public class ActionTacticalBattleResolution : ActionTacticalBase
	{
		/// <summary>
		/// Navigation node of the battle; the telemetry event reads its name and settlement, so it
		/// must resolve to a NavigationNode.
		/// </summary>
		public int battleNodeID;
		public bool attackerWon;
		public int winnerCivID;
		public bool isSimulating;
		public TacticalCombatResult.ProcessedResult tacticalProcessedResult;

		/// <summary>
		/// Assigned by neither constructor; it is reported as internal_turns_duration, so it stays
		/// zero unless set elsewhere.
		/// </summary>
		public int internalTurns;

		/// <summary>
		/// These lists are initialised here so the constructor's AddRange calls have a target and
		/// the parameterless constructor still yields empty lists.
		/// </summary>
		public List<BattleResolutionInfo> attackerResolutions = new List<BattleResolutionInfo>();
		public List<BattleResolutionInfo> defenderResolutions = new List<BattleResolutionInfo>();
		public List<int> attackerFleetsInvolved = new List<int>();
		public List<int> defenderFleetsInvolved = new List<int>();

		public ActionTacticalBattleResolution(){}

		public ActionTacticalBattleResolution(bool isSimulating, int battleNodeID, List<BattleResolutionInfo> attackerResolutions, List<BattleResolutionInfo> defenderResolutions, List<int> attackerFleetsInvolved, List<int> defenderFleetsInvolved, bool attackerWon, int winnerCivID, TacticalCombatResult tacticalCombatResult) : base (ActionType.TacticalBattleResolution)
		{
			this.isSimulating = isSimulating;
			this.battleNodeID = battleNodeID;
			// AddRange copies the entries into this instance's own lists, so later adds or removes
			// on the caller's lists don't change this record.
			this.attackerResolutions.AddRange(attackerResolutions);
			this.defenderResolutions.AddRange(defenderResolutions);
			this.attackerFleetsInvolved.AddRange(attackerFleetsInvolved);
			this.defenderFleetsInvolved.AddRange(defenderFleetsInvolved);
			this.attackerWon = attackerWon;
			this.winnerCivID = winnerCivID;
			this.tacticalProcessedResult = GameSerializer.Clone(tacticalCombatResult.ProcessedResultData);
		}

		/// <summary>
		/// Returns null when there is no local player (ID 0 or below), when the local civilization
		/// owns neither side, or when CreateTelemetryEvent yields null; otherwise it fills one
		/// event with shared fields and then a block for each side.
		/// </summary>
		public override Telemetry.TelemetryEvent GetTelemetryClientEvent(Universe universe)
		{
			// Stats must hold at least two entries, with the attacker at index 0 and the defender
			// at index 1.
			var attackerResult = tacticalProcessedResult.stats[0];
			var defenderResult = tacticalProcessedResult.stats[1];

			// Ignore if player didn't control either side
			if (universe.GetLocalPlayerID() <= 0 ||
			    (attackerResult.ownerID != universe.GetLocalCivID() && defenderResult.ownerID != universe.GetLocalCivID())) {
				return null;
			}

			var evt = Telemetry.CreateTelemetryEvent("TacticalBattleResult");

			if (evt == null) {
				return null;
			}

			var node = universe.GetObject<NavigationNode>(battleNodeID);

			evt.Add("game_id", Client.Get().GetGameID());
			evt.Add("turn_number", universe.turn);
			evt.Add("internal_turns_duration", internalTurns);
			// winnerCivID must resolve to a civilization, or reading its race fails.
			evt.Add("winner_race_key", universe.GetCivilizationByID(winnerCivID).race.key);
			evt.Add("is_simulated_battle", isSimulating);

			evt.Add("battle_node", node.Name);

			// Both sides query the same settlement by owner ID, so at most the side that owns it
			// gets a non-empty map.
			evt.Add("attacker_initial_orbital_defenses", CreateOrbitalDefensesMap(universe, node, attackerResult.ownerID));
			evt.Add("attacker_initial_fleet", CreateFleetMap(universe, attackerFleetsInvolved));
			evt.Add("attacker_stats", CreateInterestStatsMap(universe, attackerResult, attackerResolutions, attackerFleetsInvolved));

			evt.Add("defender_initial_orbital_defenses", CreateOrbitalDefensesMap(universe, node, defenderResult.ownerID));
			evt.Add("defender_initial_fleet", CreateFleetMap(universe, defenderFleetsInvolved));
			evt.Add("defender_stats", CreateInterestStatsMap(universe, defenderResult, defenderResolutions, defenderFleetsInvolved));

			return evt;
		}

		/// <summary>
		/// Counts the settlement's orbital defenses by hull key, for example three defenses with
		/// hulls A, A and B give {A: 2, B: 1}; it returns an empty map when there is no settlement,
		/// the owner differs, or it has no defenses.
		/// </summary>
		private Dictionary<string, int> CreateOrbitalDefensesMap(Universe universe, NavigationNode battleNode, int ID)
		{
			var initialOrbitalDefenses = new Dictionary<string, int>();
			var battleSettlement = battleNode.GetSettlement();

			if (battleSettlement != null && battleSettlement.Owner.ID == ID && battleSettlement.HasOrbitalDefenses()) {
				var defenses = battleSettlement.GetOrbitalDefenses();
				for (var i = 0; i < defenses.Count; i++) {
					var h = defenses[i].blueprint.hull.key;
					if (initialOrbitalDefenses.ContainsKey(h)) {
						initialOrbitalDefenses[h]++;
					} else {
						initialOrbitalDefenses.Add(h, 1);
					}
				}
			}

			return initialOrbitalDefenses;
		}

		/// <summary>
		/// Every value is stored as a string; the keys come in a fixed order and each key is added
		/// once, since Add would throw on a duplicate.
		/// </summary>
		private Dictionary<string, string> CreateInterestStatsMap(Universe universe, TacticalCombatResult.ProcessedResult.StatsBySide result, List<BattleResolutionInfo> resolution, List<int> fleetsInvolved)
		{
			var map = new Dictionary<string, string>();
			var ownerCiv = universe.GetCivilizationByID(result.ownerID);

			var raceKey = ownerCiv.race.key;
			// Custom races report their stereotype in place of their own key, and is_custom_race
			// marks that substitution.
			if (ownerCiv.race.isCustom) {
				raceKey = ownerCiv.race.stereotype;
			}

			map.Add("race_key", raceKey);
			map.Add("is_custom_race", ownerCiv.race.isCustom.ToString());

			// A civilization without a player is always reported as AI; one with a player reports
			// its IsAIControlled result.
			if (ownerCiv.player != null) {
				map.Add("is_artificial_intelligence", universe.GetCivilizationByID(result.ownerID).IsAIControlled().ToString());
			} else {
				map.Add("is_artificial_intelligence", "true");
			}

			map.Add("damage_dealt", result.damageDealt.ToString());
			// Fractions are scaled to percentages before formatting, for example damageReceived
			// 0.125 becomes "12.5".
			map.Add("damage_receive_percent", FormatTo2Decimals(result.damageReceived * 100));

			map.Add("total_casualties", result.totalCasualties.ToString());
			map.Add("most_effective_weapon", result.mostEffectiveWeapon ?? "NaN");
			string bestDesign = "NaN";
			// A design ID of -1 means no effective design was recorded, and it is reported as
			// "NaN" just like a missing weapon.
			if (result.mostEffectiveDesign != -1) {
				var bp = universe.GetObject<ShipBlueprint>(result.mostEffectiveDesign);
				bestDesign = bp.GetName();
			}
			map.Add("most_effective_design", bestDesign);
			map.Add("missile_accuracy_persent", FormatTo2Decimals(result.missileAccuracy * 100));
			map.Add("beam_accuracy_persent", FormatTo2Decimals(result.beamAccuracy * 100));
			map.Add("torpedo_accuracy_persent", FormatTo2Decimals(result.torpedoAccuracy * 100));
			map.Add("pd_efficiency_persent", FormatTo2Decimals(result.pdEfficiency * 100));

			var fleets = fleetsInvolved.Select(r => universe.GetObject<Fleet>(r)).ToList();
			// This counts the fleet IDs given, and each ID must resolve to a fleet for the sums
			// below.
			map.Add("fleets_involved", fleets.Count.ToString());
			
			var destroyedShips = resolution.Where(r => r.destroyed).Select(r => universe.GetObject<Ship>(r.shipID)).ToList();
			map.Add("destroyed_ships", destroyedShips.Count.ToString());

			var retreatedShips = resolution.Where(r => r.retreated).Select(r => universe.GetObject<Ship>(r.shipID)).ToList();
			map.Add("retreated_ships", retreatedShips.Count.ToString());

			var initialTotalHitpoints = 0f;
			// This sums each current ship's total hull times its hullIntegrity, for example ships
			// of 100 hull at 1.0 and 0.5 give 150.
			initialTotalHitpoints = fleets.SelectMany(m => m.Ships).Sum(m => m.blueprint.GetTotalHull() * m.hullIntegrity);
			map.Add("initial_total_hitpoints", initialTotalHitpoints.ToString());

			var initialCommandPoints = 0f;
			initialCommandPoints = fleets.SelectMany(m => m.Ships).Sum(m => m.blueprint.GetSupportCost());
			map.Add("initial_command_points", initialCommandPoints.ToString());

			var initialAttackRating = 0f;
			initialAttackRating = fleets.SelectMany(m => m.Ships).Sum(m => m.blueprint.GetAttackRating(null, null));
			map.Add("initial_attack_rating", initialAttackRating.ToString());

			var initialDefenseRating = 0f;
			initialDefenseRating = fleets.SelectMany(m => m.Ships).Sum(m => m.blueprint.GetDefenseRating());
			map.Add("initial_defense_rating", initialDefenseRating.ToString());

			// Both lists come from the same filter over the same resolutions in the same order, so
			// index i in each refers to one ship; survivor hitpoints use the resolution's
			// hullIntegrity, not the ship's.
			var survivedShips = resolution.Where(r => !r.destroyed && !r.retreated).Select(r => universe.GetObject<Ship>(r.shipID)).ToList();
			var res = resolution.Where(r => !r.destroyed && !r.retreated).ToList();
			var resultTotalHitpoints = 0f;
			for (var i = 0; i < res.Count; i++) {
				resultTotalHitpoints += survivedShips[i].blueprint.GetTotalHull() * res[i].hullIntegrity;
			}
			map.Add("result_total_hitpoints", resultTotalHitpoints.ToString());

			var resultCommandPoints = 0f;
			resultCommandPoints = survivedShips.Sum(m => m.blueprint.GetSupportCost());
			map.Add("result_command_points", resultCommandPoints.ToString());

			var resultAttackRating = 0f;
			resultAttackRating = survivedShips.Sum(m => m.blueprint.GetAttackRating(null, null));
			map.Add("result_attack_rating", resultAttackRating.ToString());

			var resultDefenseRating = 0f;
			resultDefenseRating = survivedShips.Sum(m => m.blueprint.GetDefenseRating());
			map.Add("result_defense_rating", resultDefenseRating.ToString());
			return map;
		}

		/// <summary>
		/// Gathers the ships of every involved fleet into one list, then counts them by hull key,
		/// for example two fleets with hulls A, B and A give {A: 2, B: 1}.
		/// </summary>
		private Dictionary<string, int> CreateFleetMap(Universe universe, List<int> fleetsInvolved)
		{
			var initialFleet = new Dictionary<string, int>();
			var ships = new List<Ship>();

			for (var i = 0; i < fleetsInvolved.Count; i++) {
				var f = universe.GetObject<Fleet>(fleetsInvolved[i]);
				ships.AddRange(f.Ships);
			}

			for (var i = 0; i < ships.Count; i++) {
				var h = ships[i].blueprint.hull.key;
				if (initialFleet.ContainsKey(h)) {
					initialFleet[h]++;
				} else {
					initialFleet.Add(h, 1);
				}
			}
			return initialFleet;
		}

		/// <summary>
		/// Formats with one or two decimals and drops a zero fraction by falling back to the
		/// integer part, for example 42 gives "42.0" and then "42", while 7.25 stays "7.25".
		/// </summary>
		private string FormatTo2Decimals(float value)
		{
			var formatResult = StringEnrichment.Format("{0:0.0#}", value);
			if (formatResult.EndsWith("00") || formatResult.EndsWith(".0")) {
				formatResult = ((int)value).ToString();
			}
			return formatResult;
		}
	} // class ActionTacticalBattleResolution
} // namespace Backend.Tactical
