/*
 * PirateColony is a plain record that pairs a planet with a target civilization and the turn set
 * for deploying ships. ForceFleetMovement is a game action tagged with a civilization ID. Its only
 * behaviour is building a telemetry event, and it does so only when that civilization is the local
 * player's own.
 */
using Backend.Core;
using Backend.Diplomacy;
using Backend.Fleets;
using Backend.Galaxy;
using Backend.Settlements;
using UnityEngine;

namespace Backend.Civilizations
{
    [GameData]
    public class PirateColony
    {
        public Civilization primaryTarget;
        public int turnForShipDeployment;
        public Planet planet;
    }

    /// <summary>
    /// Forces fleets to actually move on their destination rather than
    /// stopping at first visible colony.
    /// </summary>
    [GameData]
    public class ForceFleetMovement : GameAction
    {
        public int civID;

        /// <summary>
        /// Parameterless constructor, which leaves civID at 0.
        /// </summary>
        public ForceFleetMovement()
        {
        }

        public ForceFleetMovement(int civID) : base(ActionType.ForceFleetMovement, civID)
        {
            this.civID = civID;
        }

        public override Telemetry.TelemetryEvent GetTelemetryClientEvent(Core.Universe universe)
        {
            // Returns no event when there is no positive local player ID, or when the action
            // belongs to another civilization, so only the local player's own actions are
            // reported.
            if (universe.GetLocalPlayerID() <= 0 || this.civID != universe.GetLocalCivID())
            {
                return null;
            }

            Telemetry.TelemetryEvent te = Telemetry.CreateTelemetryEvent("ForceFleetMovement");

            if (te == null)
            {
                return null;
            }
            Civilization civ = universe.GetCivilizationByID(this.civID);
            te.Add("game_id", Client.Get().GetGameID());


            // Custom races report their stereotype in place of their own key, so custom races
            // share key values with the built-in races.
            string raceKey = civ.race.key;
            if (civ.race.isCustom)
            {
                raceKey = civ.race.stereotype;
            }
            te.Add("player_race_key", raceKey);
            te.Add("is_custom_race", civ.race.isCustom);
            te.Add("is_artificial_intelligence", civ.IsAIControlled());
            te.Add("turn_number", universe.turn);
            return te;
        }
    }
}
