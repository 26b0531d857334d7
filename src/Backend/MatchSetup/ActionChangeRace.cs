/*
 * Match setup action that switches a player to another race, optionally with a custom race
 * configuration.
 */
namespace Backend.MatchSetup
{
    [GameData]
    public class ActionChangeRace : Backend.Core.GameAction
    {
        /// <summary>
        /// Stays -1 when the parameterless constructor is used.
        /// </summary>
        public int sourcePlayerID = -1;
        public string newRaceKey;
        public ConfigGame.ConfigCustomRace customRace; // Only if the race to use is custom

        public ActionChangeRace() { }

        /// <summary>
        /// customRace defaults to null, which leaves the action using newRaceKey alone.
        /// </summary>
        public ActionChangeRace(int playerID, string newRaceKey, ConfigGame.ConfigCustomRace customRace = null)
            : base(Backend.Core.ActionType.ChangeRace, 0)
        {
            this.sourcePlayerID = playerID;
            this.newRaceKey = newRaceKey;
            this.customRace = customRace;
        }
    }
}
