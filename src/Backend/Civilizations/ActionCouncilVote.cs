/*
 * Records a civilization's vote in the galactic council, with the council as the action target. It
 * keeps the voter ID and the chosen candidate's ID, or -1 when there is no candidate.
 * GetTelemetryClientEvent builds a "CouncilVote" telemetry event only for a vote cast by the local
 * player's civilization.
 */
using Backend.Core;
using static Telemetry;

namespace Backend.Civilizations
{
    [GameData]
    public class ActionCouncilVote : GameAction
    {
        // source is the voter (some civ)
        // target is a galacticCouncil
        public int voterID;
        public int choiceID = -1;

        public ActionCouncilVote()
        {
        }

        public ActionCouncilVote(Civilization voter, Civilization candidate, GalacticCouncil council)
            : base( ActionType.CouncilVote, council.ID )
        {
            this.voterID = voter.ID;
            // A null candidate is stored as -1, and the telemetry then reports "none".
            this.choiceID = candidate != null ? candidate.ID : -1;
        }

        public override TelemetryEvent GetTelemetryClientEvent(Core.Universe universe)
        {
            Civilization voter = universe.GetCivilizationByID(voterID);
            // No event unless a local player exists (ID above 0) and the voter is the local
            // civilization, so each client reports only its own votes.
            if (universe.GetLocalPlayerID() <= 0 || voter.ID != universe.GetLocalCivID())
            {
                return null; // it's not valid
            }

            TelemetryEvent telemetryEvent = Telemetry.CreateTelemetryEvent( "CouncilVote" );
            if (telemetryEvent == null)
            {
                return null; // telemetry is disabled
            }

            telemetryEvent.Add( "game_id", Client.Get().GetGameID() );
            string raceKey = voter.race.key;
            if ( voter.race.isCustom ) raceKey = voter.race.stereotype; //for custom races, we use the stereotype key as the race Key.
            telemetryEvent.Add( "player_race_key", raceKey );
            telemetryEvent.Add( "is_custom_race", voter.race.isCustom );
            telemetryEvent.Add( "is_artificial_intelligence", voter.IsAIControlled() );
            telemetryEvent.Add( "turn_number", universe.turn );

            if(choiceID != -1)
            {
                Civilization candidate = universe.GetCivilizationByID(choiceID);
                // The candidate is reported by its race key as it is, without the stereotype
                // substitution used for the voter.
                telemetryEvent.Add( "candidate_voted_race_key", candidate.race.key );
            } else
            {
                telemetryEvent.Add( "candidate_voted_race_key", "none" );
            }
            
            return telemetryEvent;
        }
    }
}
