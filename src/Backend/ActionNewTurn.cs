/*
 * Game action that broadcasts the turn-cycle state: a server status, the universe checksum and,
 * while processing, the ID of the civilization being handled. Three constructors cover those
 * cases, and each zeroes the fields that don't apply. When telemetry is on and the status is
 * ProcessingComplete, GetTelemetryClientEvent builds one "EndTurn" event and adds a payload for
 * each major civilization. Each payload holds scores, credits, command points, ship and structure
 * counts, colony output, taxation, diplomacy and exploration figures. Two private helpers tally
 * ships by hull key and structures by structure key into count maps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Backend.Fleets;
using Backend.Civilizations;
using Backend.Settlements;
using Backend.Diplomacy;
using Backend.Espionage;
using Backend.Galaxy;
using UnityEngine;
namespace Backend
{
	namespace Core
	{
		[GameDataAttribute]
		public class ActionNewTurn : GameAction
		{
			public int universeChecksum;
			public Universe.ServerStatus status;  // If the server is starting, stop or is processing a new turn
			public int currentCivID;   // Only used if the server status is Processing
	
			public ActionNewTurn ()
			{
			}

			/// <summary>
			/// Used for stages that carry a checksum; currentCivID keeps its default of 0.
			/// </summary>
			public ActionNewTurn(int universeChecksum, Universe.ServerStatus stage)
				: base (ActionType.NewTurn, 0)
			{
				this.status = stage;
				this.universeChecksum = universeChecksum;
			}
			/// <summary>
			/// Marks that the server is working through one civilization's actions, so only the civ
			/// ID matters and the checksum is zeroed.
			/// </summary>
			public ActionNewTurn(int currentCivID)
				: base (ActionType.NewTurn, 0)
			{
				this.status = Universe.ServerStatus.Processing;
				this.currentCivID = currentCivID;
				universeChecksum = 0;   // Not relevant when the server is processing current civ actions
			}
			/// <summary>
			/// Status-only form: both the civ ID and the checksum are zeroed.
			/// </summary>
			public ActionNewTurn(Universe.ServerStatus status)
				: base (ActionType.NewTurn, 0)
			{
				this.status = status;
				this.currentCivID = 0;  // Not relevant, since not processing
				universeChecksum = 0;   // Not relevant when not processing current civ actions
			}

			/// <summary>
			/// Returns null in three cases: telemetry is off, the status is not ProcessingComplete,
			/// or event creation fails. Otherwise it returns the single event, holding one payload
			/// per major civilization.
			/// </summary>
			public override Telemetry.TelemetryEvent GetTelemetryClientEvent (Universe universe)
			{
				if (!Telemetry.UseTelemetry ()) {
					return null;
				}

				if (this.status != Universe.ServerStatus.ProcessingComplete) {
					return null;
				}

				Telemetry.TelemetryEvent telemetryEvent = Telemetry.CreateTelemetryEvent ("EndTurn");
				if (telemetryEvent == null) {
					return null;
				}

				bool isDebug = false;

				//An event payload will be sent for each major civ
				foreach (MajorCivilization civ in universe.MajorCivilizations) {
					// The same keys are added on every pass; EndPayLoad at the end of the loop
					// body closes off each civ's values.
					telemetryEvent.Add ("game_id", Client.Get ().GetGameID ());
					telemetryEvent.Add ("is_tutorial", universe.runningGuidedTutorial);

					string raceKey = civ.race.key;
					// For custom races, the base race is stored in the Stereotype field
					if (civ.race.isCustom) {
						raceKey = civ.race.stereotype;
					}


					telemetryEvent.Add ("player_race_key", raceKey);
					telemetryEvent.Add ("is_custom_race", civ.race.isCustom);
					telemetryEvent.Add ("is_artificial_intelligence", civ.IsAIControlled ());
					telemetryEvent.Add ("turn_number", universe.turn);
					telemetryEvent.Add ("is_debug", isDebug);

					Dictionary<string, int> stats = new Dictionary<string, int> ();

					// Each score figure comes from its own GetScore call, and the six values are
					// grouped under the nested "stats" key.
					stats.Add ("general_score", civ.GetScore ().GetTotalScore ());
					stats.Add ("army_score", civ.GetScore ().GetMilitaryScore ());
					stats.Add ("colonies", civ.GetScore ().colonies);
					stats.Add ("population", civ.GetScore ().population);
					stats.Add ("scientific_score", civ.GetScore ().GetScientificScore ());
					stats.Add ("diplomatic_score", civ.GetScore ().GetDiplomaticScore ());

					telemetryEvent.Add ("stats", stats);

					Dictionary<string, int> credits = new Dictionary<string, int> ();

					credits.Add ("credits_score", civ.GetScore ().GetEconomicScore ());
					credits.Add ("credits_inventory", (int)civ.GetInventoryCredits ());
					credits.Add ("credits_earned", (int)civ.GetEarnedCredits ());

					//Calculating the income balance
					float totalIncome = 0;
					// Each component is rounded toward positive infinity before summing, so 12.2
					// and -3.5 become 13 and -3, giving a balance of 10; the sum is then cast to
					// int.
					float incomeColoniesSettlements = Mathf.CeilToInt (civ.CalculateTotalIncome ());
					float incomeColoniesExpenses = Mathf.CeilToInt (civ.CalculateColonyUpKeep () + civ.CalculateColonyLogisticsCost ());
					float incomeRelationships = Mathf.CeilToInt (civ.diplomacy.GetCreditsUpkeep ());
					float incomeStructuresExpenses = Mathf.CeilToInt (civ.CalculateNodeDevelopmentUpKeep (true) + civ.CalculateStarbaseLogisticsCost (0));
					float incomeFleetLogistics = Mathf.CeilToInt (civ.CalculateNetFleetUpkeep ());
					totalIncome = incomeColoniesSettlements + incomeColoniesExpenses + incomeFleetLogistics + incomeStructuresExpenses + incomeRelationships;

					credits.Add ("credits_balance", (int)totalIncome);

					telemetryEvent.Add ("credits_data", credits);

					//Fleet support - Command point data
					Dictionary<string, int> commandPoint = new Dictionary<string, int> ();

					float supportPts = civ.CalculateFleetSupport (true);
					float usedSupportPts = civ.CalculateTotalFleetSupportCost ();

					// Both values are truncated to int and then made non-negative, so -7.8 is
					// reported as 7.
					commandPoint.Add ("command_points_total", System.Math.Abs ((int)supportPts));
					commandPoint.Add ("command_points_used", System.Math.Abs ((int)usedSupportPts));

					telemetryEvent.Add ("command_points_data", commandPoint);

					Dictionary<string, int> ships = CreateFleetMap (universe, civ.fleets);

					telemetryEvent.Add ("ships_owned", ships);

					Dictionary<string, int> structures = CreateStructureMap (universe, civ);

					telemetryEvent.Add ("structures_owned", structures);

					//Calculate total amounts from colonies production
					Dictionary<string, int> colonies = new Dictionary<string, int> ();

					int total = 0;
					// Each colony's output is floored before summing, so 2.7 and 3.9 food give 2 +
					// 3 = 5, not 6; an empty colony list gives 0.
					total = civ.colonies.Sum ((m) => {
						return (int)System.Math.Floor (m.GetFoodProduction ());
					});

					colonies.Add ("total_food", total);

					total = civ.colonies.Sum ((m) => {
						return (int)System.Math.Floor (m.GetResearchPoints ());
					});

					colonies.Add ("total_research", total);

					total = civ.colonies.Sum ((m) => {
						return (int)System.Math.Floor (m.GetProductionPoints ());
					});

					colonies.Add ("total_production", total);

					telemetryEvent.Add ("colonies_output", colonies);

					total = 0;
					total = civ.colonies.Sum ((m) => {
						return m.Strikers;
					});

					telemetryEvent.Add ("total_strikes", total);

					//Add Taxation data
					int taxation = 0;

					// The cast applies to civ.taxation alone and the int is then multiplied by 10,
					// so a level of 3 is sent as 30.
					taxation = (int)civ.taxation * 10;

					telemetryEvent.Add ("taxationLevel", taxation);

					bool taxationEnabled = false;

					// True if at least one colony has taxing capacity; false when the civ has no
					// colonies.
					taxationEnabled = civ.colonies.Any ((m) => {
						return m.HasTaxingCapacity ();
					});

					telemetryEvent.Add ("taxationCapacity", taxationEnabled);

					//Diplomacy data
					Dictionary<string,int> diplomacy = new Dictionary<string,int> ();

					// Counts relationships whose target is a major civilization, while the war
					// count below takes at-war relationships with any target.
					int knownRaces = civ.diplomacy.relationships.Values.Where(m => m.target.IsMajorCivilization()).Count();

					diplomacy.Add ("known_races", knownRaces);

					//This is the number of known independent races
					int knownIndependentRaces = civ.knownIndependentCivilizations.Count();

					diplomacy.Add ("known_independent_races", knownIndependentRaces);

					int wars = civ.diplomacy.relationships.Values.Where(m => m.IsAtWar).Count();

					diplomacy.Add ("warfronts", wars);

					telemetryEvent.Add ("diplomacy_stats", diplomacy);

					//Exploration data
					Dictionary<string,int> exploration = new Dictionary<string, int> ();

					int knownPlanets = civ.GetKnownPlanets ().Where(m => m.IsExplored()).Count();

					exploration.Add ("known_planets", knownPlanets);

					// Counts known planets whose exploration turn equals the universe's current
					// turn, that is, the planets explored this turn.
					int planetsFounded = civ.GetKnownPlanets ().Where(m => m.GetTurnExplorated()==civ.universe.turn).Count();

					exploration.Add ("planets_discovered_during_turn", planetsFounded);

					telemetryEvent.Add ("exploration_stats", exploration);

					float elapsedSeconds = Telemetry.Instance.GetLastEndTurnElpasedInSeconds ();

					// Sent as a string, unlike the other numeric fields.
					telemetryEvent.Add ("turn_duration_sec", elapsedSeconds.ToString ());
				
					// Ends this civ's payload before the loop moves on to the next civ.
					telemetryEvent.EndPayLoad ();
				}

				return telemetryEvent;
			}

			/// <summary>
			/// Creates a Dictionary data structure containing how many ships are owned,
			/// by ship hull of a particular race
			/// </summary>
			private Dictionary<string, int> CreateFleetMap (Universe universe, List<Backend.Fleets.Fleet> fleets)
			{
				// Counts every ship in every fleet under its hull key, so fleets holding 2 and 1
				// ships of the same hull give that key 3.
				Dictionary<string, int> map = new Dictionary<string, int> ();

				foreach (Fleet fleet in fleets) {
					for (int i = 0; i < fleet.Ships.Count; i++) {
						string key = fleet.Ships [i].blueprint.hull.key;

						if (map.ContainsKey (key)) {
							map [key] = map [key] + 1;
						} else {
							map.Add (key, 1);
						}
					}
				}

				return map;
			}

			/// <summary>
			/// Creates a Dictionary data structure containing how many structures are owned,
			/// by structure type of a particular race
			/// </summary>
			private Dictionary<string, int> CreateStructureMap (Universe universe, Civilization civ)
			{
				// Colony structures and node-development structures go into one map, so a key
				// found in both adds up: 2 in colonies plus 1 in developments gives 3.
				Dictionary<string, int> map = new Dictionary<string, int> ();

				foreach (Colony colony in civ.Colonies) {
					foreach (ColonyStructureType structure in colony.structures) {
						string key = structure.key;

						if (map.ContainsKey (key)) {
							map [key] = map [key] + 1;
						} else {
							map.Add (key, 1);
						}
					}
				}

				foreach (NodeDevelopment structure1 in civ.developments) {
					foreach (ColonyStructureType structure2 in structure1.structures) {
						string key = structure2.key;

						if (map.ContainsKey (key)) {
							map [key] = map [key] + 1;
						} else {
							map.Add (key, 1);
						}
					}
				}

				return map;
			}
		}
	}
}
