/*
 * Records an investment of an amount by a civilization. It reports the investment to telemetry
 * when that civilization belongs to the local player.
 */
namespace Backend.Settlements
{
    [GameDataAttribute]
    public class ActionInvest : Core.GameAction
    {
        public int amount;

        public ActionInvest()
        {
        }

        public ActionInvest(Civilizations.Civilization civ, int amount) : base(Core.ActionType.Invest, civ.ID)
        {
            // Civilization IDs of zero or below are rejected with an exception. The amount itself
            // is stored without any range check.
            if (civ.ID <= 0)
            {
                throw new System.InvalidOperationException("target civilization ID is not valid");           
            }
            this.amount = amount;
        }

        public override Telemetry.TelemetryEvent GetTelemetryClientEvent(Core.Universe universe)
        {
			// Null is returned unless a local player exists and this action's target is that
			// player's civilization.
			if (universe.GetLocalPlayerID() <= 0 || targetID != universe.GetLocalCivID())
            {
                return null;
            }

            Telemetry.TelemetryEvent ev = Telemetry.CreateTelemetryEvent("Invest");
            if (ev == null)
            {
                return null;
            }

            Civilizations.Civilization civ = universe.GetCivilizationByID(targetID);
			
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
            // The stored amount is sent unchanged under investment.
            ev.Add("investment", amount);

            return ev;
        }
    }
}
