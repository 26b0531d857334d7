/*
 * Requests scrapping one structure from a settlement, storing the settlement as the target and the
 * structure by key, and reports it as telemetry for the local civilization. The constructor
 * rejects the request unless the settlement has a positive ID and the structure is non-null, known
 * to the structure registry and present on the settlement.
 */
using System;
using Backend.Settlements;

namespace Backend.Settlements
{

	[GameData]
	public class ScrapStructure : Core.GameAction
	{
		public string structureKey;

		public ScrapStructure()
		{
		}

		public ScrapStructure(Settlement targetSettlement, ColonyStructureType structure) : base(Core.ActionType.ScrapStructure, targetSettlement.ID)
		{
			if (targetSettlement.ID <= 0)
			{
				throw new InvalidOperationException ("target targetSettlement ID is not valid");
			}

			if (structure == null)
			{
				throw new NullReferenceException ("The structure argument cannot be null");
			}
			if (ColonyStructureType.Get(structure.key) == null)
			{
				throw new NullReferenceException (string.Format("Could not retrieve provided structure: {0}", structure.key));
			}

			// A node development also accepts a structure that is still being built, so
			// construction in progress can be scrapped there; any other settlement requires the
			// structure to be already built.
			if (targetSettlement is NodeDevelopment) 
			{
				NodeDevelopment nodeDevelopment = targetSettlement as NodeDevelopment;
				if (!nodeDevelopment.HasStructure (structure) && !nodeDevelopment.IsBuilding (structure)) {
					throw new NullReferenceException ("The Settlement does not have the structure you are trying to destroy!");
				}
			}
			else 
			{
				if (!targetSettlement.HasStructure (structure)) {
					throw new NullReferenceException ("The Settlement does not have the structure you are trying to destroy!");
				}
			}

			// Only the key is stored, and the telemetry event reports it as structure_key.
			structureKey = structure.key;
		}

		public override Telemetry.TelemetryEvent GetTelemetryClientEvent(Core.Universe universe) {
			Settlements.Settlement settlement = universe.GetObject(targetID) as Settlements.Settlement;
			if (universe.GetLocalPlayerID() <= 0 || settlement.Owner.ID != universe.GetLocalCivID()) {
				return null;
			}
			Telemetry.TelemetryEvent evt = Telemetry.CreateTelemetryEvent("ScrapStructure");
			Civilizations.Civilization civ = settlement.Owner;
			if (evt == null) {
				return null;
			}

			evt.Add("game_id", Core.Client.Get().GetGameID());
			string key = civ.race.key;
			if (civ.race.isCustom) {
				key = civ.race.stereotype;
			}
			evt.Add("player_race_key", key);
			evt.Add("is_custom_race", civ.race.isCustom);
			evt.Add("is_artificial_intelligence", civ.IsAIControlled());
			evt.Add("turn_number", universe.turn);
			// The node name is read from the settlement's placement at the moment the event is
			// built.
			evt.Add("node_name", settlement.Placement.Name);
			evt.Add("structure_key", structureKey);

			return evt;
		}
	}
}
