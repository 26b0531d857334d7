/*
 * Game action carrying a match configuration, optional available race keys (null when omitted) and
 * a notify flag. Because of the field initializer, the flag is true after either constructor.
 */
using Backend.Core;
using System.Collections.Generic;

namespace Backend.MatchSetup
{
	[GameDataAttribute]
	public class ActionConfigGame : GameAction
	{
		public ConfigGame config;
		public List<string> availableRaces;
		public bool bNotify = true;
		
		// Needed for serialization
		public ActionConfigGame ()
		{
		}
		
		public ActionConfigGame(ConfigGame config, List<string> availableRaces = null, bool bNotify = true) : base(ActionType.ConfigGame)
		{
			this.config = config;
			this.availableRaces = availableRaces;
			this.bNotify = bNotify;
		}
	}
}
