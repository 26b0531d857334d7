/*
 * Defines two game actions for research: choosing a branch of a technology node, and researching a
 * technology. Each action stores the acting civilization's ID, the technology's key and a branch
 * index, and ActionResearch also stores a forced flag. Both actions build a client telemetry event
 * with the same gate and the same fields, and only the event name differs. That event is produced
 * only on the client of the player who owns the civilization. It carries the game ID, the race,
 * whether the race is custom, AI control, the turn, the technology key and the branch index.
 */
using Backend.Core;
using Backend.Research;

namespace Backend.Civilizations
{
    [GameData]
    public class ActionSelectNodeBranch : GameAction
    {
        /// <summary>
        /// ID of the acting civilization. It is also passed to the base constructor, and the
        /// telemetry methods compare it with the local civilization.
        /// </summary>
        public int civID;
        /// <summary>
        /// Only the technology's key is kept here, not the Technology object, so the action refers
        /// to the node by its key.
        /// </summary>
        public string technologyKey;
        public int branch;

        public ActionSelectNodeBranch()
        {
        }

        /// <summary>
        /// The techArea argument is read only for its key.
        /// </summary>
        public ActionSelectNodeBranch(Technology techArea, int branch, int civID)
            : base(ActionType.SelectNodeBranch, civID)
        {
            this.civID = civID;
            this.technologyKey = techArea.key;
            this.branch = branch;
        }

        public override Telemetry.TelemetryEvent GetTelemetryClientEvent(Universe universe)
        {
            // Telemetry comes only from the owner's own client. No event is produced when the
            // local player ID is zero or negative, or when this action belongs to a civilization
            // other than the local one.
            if(universe.GetLocalPlayerID() <= 0 || civID != universe.GetLocalCivID())
                return null;

            var telemetryEvent = Telemetry.CreateTelemetryEvent("ResearchSelectBranch");
            // CreateTelemetryEvent may return null, and in that case nothing is reported.
            if (telemetryEvent == null)
                return null;

            var civ = universe.GetCivilizationByID(civID) as MajorCivilization;
            telemetryEvent.Add("game_id", Client.Get().GetGameID());
            string shortRaceKey = civ.race.key;
            // A custom race reports its stereotype key instead of its own key, so the reported
            // value is always one of the stereotype or built-in keys.
            if (civ.race.isCustom)
                shortRaceKey = civ.race.stereotype;
            telemetryEvent.Add("player_race_key", shortRaceKey);
            telemetryEvent.Add("is_custom_race", civ.race.isCustom);
            telemetryEvent.Add("is_artificial_intelligence", civ.IsAIControlled());
            telemetryEvent.Add("turn_number", universe.turn);
            telemetryEvent.Add("technology_key", this.technologyKey);
            telemetryEvent.Add("branch_idx", this.branch);
            return telemetryEvent;
        }
    }



    [GameData]
    public class ActionResearch : GameAction
    {
        public int civID;
        public string technologyKey;
        /// <summary>
        /// Set from the optional constructor argument, which defaults to false. It is not included
        /// in the telemetry.
        /// </summary>
        public bool forced;
        public int branch;

        public ActionResearch()
        {
        }

        public ActionResearch(Technology techArea,int branch, int civID, bool forced = false)
            : base(ActionType.Research, civID)
        {
            this.civID = civID;
            this.technologyKey = techArea.key;
            this.forced = forced;
            this.branch = branch;
        }

        public override Telemetry.TelemetryEvent GetTelemetryClientEvent(Universe universe)
        {
            if(universe.GetLocalPlayerID() <= 0 || civID != universe.GetLocalCivID())
                return null;

            // The fields match those of ActionSelectNodeBranch, but the event is named "Research".
            var telemetryEvent = Telemetry.CreateTelemetryEvent("Research");
            if (telemetryEvent == null)
                return null;

            var civ = universe.GetCivilizationByID(civID) as MajorCivilization;
            telemetryEvent.Add("game_id", Client.Get().GetGameID());
            string shortRaceKey = civ.race.key;
            if (civ.race.isCustom)
                shortRaceKey = civ.race.stereotype;
            telemetryEvent.Add("player_race_key", shortRaceKey);
            telemetryEvent.Add("is_custom_race", civ.race.isCustom);
            telemetryEvent.Add("is_artificial_intelligence", civ.IsAIControlled());
            telemetryEvent.Add("turn_number", universe.turn);
            telemetryEvent.Add("technology_key", this.technologyKey);
            telemetryEvent.Add("branch_idx", this.branch);
            return telemetryEvent;
        }
    }
}
