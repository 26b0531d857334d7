/*
 * Asks for a tutorial, identified by its key, to be shown to a civilization. Extra arguments are
 * turned into strings, so the action holds only plain data. When the target is the local player's
 * civilization, it also yields a ShowTutorial telemetry event.
 */
using System.Collections.Generic;

namespace Backend.Tutorials
{
    [GameDataAttribute]
    public class ActionShowTutorial : Backend.Core.GameAction
    {
        public string tutorialKey;
        public int waitForID;
        public bool queueTutorial;

        public List<string> parameters = new List<string>();

        public ActionShowTutorial()
        {
        }

        /// <summary>
        /// waitForID defaults to -1 when not given. It and queueTutorial are stored as passed, with
        /// no checks.
        /// </summary>
        public ActionShowTutorial(int civOwnerID, bool queueTutorial, string tutorialKey, int waitForID = -1, params object[] parameters)
            : base(Backend.Core.ActionType.ShowTutorial, civOwnerID)
        {
            immediate = true;
            this.queueTutorial = queueTutorial;
            this.tutorialKey = tutorialKey;
            this.waitForID = waitForID;

            // The list from the field initializer is replaced here. Each argument is stored as its
            // ToString() text, so (3, "x") becomes ["3", "x"], and a null argument throws a
            // NullReferenceException.
            this.parameters = new List<string>();
            foreach (object param in parameters)
            {
                this.parameters.Add(param.ToString());
            }
        }

        public override Telemetry.TelemetryEvent GetTelemetryClientEvent(Backend.Core.Universe universe)
        {
			if (universe.GetLocalPlayerID() <= 0 || targetID != universe.GetLocalCivID())
            {
                return null;
            }

            Telemetry.TelemetryEvent ev = Telemetry.CreateTelemetryEvent("ShowTutorial");
            if (ev == null)
            {
                return null;
            }

            Backend.Civilizations.Civilization civ = universe.GetCivilizationByID(targetID);
			
            ev.Add("game_id", Backend.Core.Client.Get().GetGameID());

			string playerRaceKey = civ.race.key;

			if (civ.race.isCustom)
            {
				playerRaceKey = civ.race.stereotype;
			}
			ev.Add("player_race_key", playerRaceKey);
			ev.Add("is_custom_race", civ.race.isCustom);
			ev.Add("is_artificial_intelligence", civ.IsAIControlled());

            ev.Add("turn_number", universe.turn);
            // Only the tutorial key is reported, not its parameters.
            ev.Add("tutorial_key", tutorialKey);

            return ev;
        }
    }
}
