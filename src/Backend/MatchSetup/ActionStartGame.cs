/*
 * Game action for the start sequence. State takes the values 0, 1 and 2 in declaration order, and
 * config and savegame stay null unless they are supplied.
 */
using Backend.Core;

namespace Backend.MatchSetup
{
	[GameDataAttribute]
    public class ActionStartGame : GameAction
    {
		public enum State : int
		{
			RequestStart,
			Starting,
			Start
		}

		public Savegame savegame;
		public ConfigGame config;
		public State state;
		
		public ActionStartGame()
		{
		}

		public ActionStartGame(State state, ConfigGame config = null, Savegame savegame = null) : base(ActionType.StartGame)
		{
			this.state = state;
			this.config = config;
			this.savegame = savegame;
		}
    }
}
