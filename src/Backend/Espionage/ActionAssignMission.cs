/*
 * Records an order that sends a spy agent on a mission against a chosen target, and can describe
 * that order as an analytics event. The constructor passes the agent's ID to the base class as the
 * action target. It copies the mission's target ID and mission type out of an AvailableAssignment.
 * GetTelemetryClientEvent looks the agent up again and fills the target fields from a planet, a
 * major civilization, or the text "null", depending on the mission's location type.
 */
using Backend.Civilizations;
using Backend.Core;
using Backend.Galaxy;

namespace Backend.Espionage
{
	[GameData]
	public class ActionAssignMission : GameAction
	{
		/// <summary>
		/// ID of the planet or civilization the mission is aimed at, kept apart from the inherited
		/// targetID, which holds the agent.
		/// </summary>
		public int espionageTargetID;

		public MissionType mission;

		public ActionAssignMission()
		{
		}

		public ActionAssignMission(SpyAgent agent, AvailableAssignment assignment)
			: base(ActionType.AssignMission, agent.ID)
		{
			espionageTargetID = assignment.targetID;
			mission = assignment.missionType;
		}

		public override Telemetry.TelemetryEvent GetTelemetryClientEvent(Universe universe)
		{
			// targetID here is the agent's ID set by the base constructor, not espionageTargetID.
			SpyAgent oldAgent = universe.GetObject(targetID) as SpyAgent;
			// Returns null unless a local player ID above zero exists and the agent serves the
			// local civilization.
			if (0 < universe.GetLocalPlayerID() && oldAgent.Alegiance.ID == universe.GetLocalCivID())
			{
				Telemetry.TelemetryEvent telemetryEvent = Telemetry.CreateTelemetryEvent("AssignSpy");
				if (telemetryEvent != null)
				{
					telemetryEvent.Add("game_id", Client.Get().GetGameID());
					string value = oldAgent.Alegiance.race.key;
					// Custom races report their stereotype rather than their own key.
					if (oldAgent.Alegiance.race.isCustom)
					{
						value = oldAgent.Alegiance.race.stereotype;
					}
					telemetryEvent.Add("player_race_key", value);
					telemetryEvent.Add("is_custom_race", oldAgent.Alegiance.race.isCustom);
					telemetryEvent.Add("is_artificial_intelligence", oldAgent.Alegiance.IsAIControlled());
					telemetryEvent.Add("turn_number", universe.turn);
					if (mission.LocationType == MissionLocationType.Colony)
					{
						if (universe.GetObject(espionageTargetID) is Planet planet)
						{
							telemetryEvent.Add("target_planet_name", planet.Name);
							if (planet.Settlement != null && planet.Settlement.Owner != null)
							{
								telemetryEvent.Add("target_race_key", planet.Settlement.Owner.race.key);
							}
							else
							{
								// A planet with no settlement or no owner still sends the target
								// race field, as the literal string "null".
								telemetryEvent.Add("target_race_key", "null");
							}
						}
						else
						{
							telemetryEvent.Add("target_planet_name", "null");
							telemetryEvent.Add("target_race_key", "null");
						}
					}
					else if (mission.LocationType == MissionLocationType.Empire)
					{
						if (universe.GetObject(espionageTargetID) is MajorCivilization majorCivilization)
						{
							telemetryEvent.Add("target_planet_name", majorCivilization.Name);
							telemetryEvent.Add("target_race_key", majorCivilization.race.key);
						}
						else
						{
							telemetryEvent.Add("target_planet_name", "null");
							telemetryEvent.Add("target_race_key", "null");
						}
					}
					else
					{
						telemetryEvent.Add("target_planet_name", "null");
						telemetryEvent.Add("target_race_key", "null");
					}
					return telemetryEvent;
				}
			}
			return null;
		}
	}
}
