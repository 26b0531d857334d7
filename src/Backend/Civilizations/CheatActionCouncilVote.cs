/*
 * Carries a dictionary of council votes, with the council's ID passed to the base as the action's
 * target ID.
 */
using System.Collections.Generic;
using Backend.Core;
using Backend.Diplomacy;

namespace Backend.Civilizations
{
	[GameData]
	public class CheatActionCouncilVote : GameAction
	{
		public Dictionary<int, int> councilVotes;

		public CheatActionCouncilVote() { }

		public CheatActionCouncilVote(Dictionary<int, int> councilVotes, int councilID)
			: base(ActionType.CheatCouncilVote, councilID) 
		{
			this.councilVotes = councilVotes;
		}
	}
}
