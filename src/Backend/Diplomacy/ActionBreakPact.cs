/*
 * Game action recording that a civilization broke a pact inside a relationship. It targets the
 * Relationship's ID and carries the broken pact's Type, the breaker's ID and the deal's ID, which
 * callers read through the getters. Telemetry builds a BreakPact event only on the client whose
 * civilization owns that relationship.
 */
using Backend.Core;
using Backend.Civilizations;
using System;
using static Telemetry;

namespace Backend.Diplomacy
{
	[GameData()]
	public class ActionBreakPact : GameAction
	{
		private Type brokePactType;
		/// <summary>
		/// Both IDs stay -1 when the parameterless constructor is used.
		/// </summary>
		private int breakerID = -1;
		private int dealID = -1;

		public ActionBreakPact() : base()
		{
		}

		public ActionBreakPact(Relationship target, Type brokePactType, int breakerID, int dealID) : base(ActionType.ActionBreakPact, target.ID)
		{
			this.brokePactType = brokePactType;
			this.breakerID = breakerID;
			this.dealID = dealID;
		}

		public Type GetPactType()
		{
			return brokePactType;
		}

		public int GetBreakerID()
		{
			return breakerID;
		}

		public int GetDealID()
		{
			return dealID;
		}

		#region TELEMETRY
		public override TelemetryEvent GetTelemetryClientEvent(Universe universe)
		{
			Relationship relationship = universe.GetObject(targetID) as Relationship;

			// With no local player, or when another civilization owns the relationship, no event
			// is produced.
			if (universe.GetLocalPlayerID() <= 0 || relationship.owner.ID != universe.GetLocalCivID())
				return null;

			TelemetryEvent e = Telemetry.CreateTelemetryEvent("BreakPact");

			if (e == null)
				return null;

			MajorCivilization civ = relationship.owner;

			e.Add("game_id", Client.Get().GetGameID());

			string raceKey = civ.race.key;
			// A custom race reports its stereotype in place of its own key, so the race key field
			// keeps to the set of built-in keys.
			if (civ.race.isCustom)
			{
				raceKey = civ.race.stereotype;
			}

			e.Add("player_race_key", raceKey);
			e.Add("is_custom_race", civ.race.isCustom);
			e.Add("is_artificial_intelligence", civ.IsAIControlled());
			e.Add("turn_number", universe.turn);
			e.Add("receiver_race_key", relationship.target.race.key);

			// The pact is recorded through Type.ToString, which gives the type's full name.
			e.Add("brokenPactType", brokePactType.ToString());

			return e;
		}
		#endregion //TELEMETRY
	}
}
