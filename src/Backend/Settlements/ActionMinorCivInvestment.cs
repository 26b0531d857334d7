/*
 * Requests an investment in an independent civilization, carrying nothing but that civilization's
 * ID as the action target.
 */
using Backend.Core;
using Backend.Fleets;
using Backend.Civilizations;

namespace Backend.Settlements
{
	[GameData]
	public class ActionMinorCivInvestment : Core.GameAction
	{
		public ActionMinorCivInvestment()
		{
		}

		public ActionMinorCivInvestment(IndependentCivilization civ) : base(Core.ActionType.MinorCivInvest, civ.ID)
		{
		}

	}
}
