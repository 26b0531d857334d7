using UnityEngine;
using Backend.Core;


namespace Backend.MatchSetup
{
	/// <summary>
	/// Informs the match setup about readiness.
	/// </summary>
	[GameData]
	public class ActionSetReady : GameAction
	{
		public bool ready;

		public ActionSetReady()
		{
		}

		/// <summary>
		/// The parameterless constructor leaves the action type unset; only this constructor passes
		/// ActionType.SetReady to the base.
		/// </summary>
		public ActionSetReady(bool ready)
            : base(ActionType.SetReady)
        {
			this.ready = ready;
		}
	}


	[GameData]
	public class ActionSetPlayerName : GameAction
	{
		public string name;


		public ActionSetPlayerName()
		{
		}


		public ActionSetPlayerName(string name)
            : base(ActionType.SetPlayerName)
        {
			// Clamp the name length to at most MAX_LEN characters.
			const int MAX_LEN = 32;
			// A 40-character name keeps its first 32 characters; names of 32 or fewer pass through
			// unchanged.
			if (name.Length > MAX_LEN)
			{
				name = name.Substring(0, MAX_LEN);
			}

			this.name = name;
		}
	}
}
