/*
 * Builds and carries a fleet attack order. The attacking and target fleets are stored by ID,
 * together with a random seed, a unique combat ID and tactical flags, so the action can be
 * serialized and sent. The single-fleet constructor expands each side to its fleet group and
 * passes both lists to the list constructor. GetTelemetryClientEvent later turns those IDs back
 * into fleets through the universe, reports the attack and counts ships per hull key for each
 * side.
 */
using System;
using System.Collections.Generic;
using Backend.AI;
using Backend.Core;
using UnityEngine;
using System.Linq;

namespace Backend.Fleets
{
	[GameDataAttribute]
	public class ActionFleetAttack : GameAction
	{
		/// <summary>
		/// Attacker IDs keep the order given, and index 0 is used as the lead fleet for telemetry.
		/// </summary>
		public List<int> fleetIDs = new List<int>();
		public List<int> targetFleetIDs = new List<int>();
		public int randomSeed = -1;
		public bool tacticalCombat;
		public bool tacticalDebug;
		public bool tacticalSimulate;
		public bool iaCombat;
		public bool retreatedBattle;
		public long combatID = -1;
		public TacticalProfile tacticalProfile;

		public ActionFleetAttack() : base()
		{
		}

        public ActionFleetAttack(List<Fleet> fleets, List<Fleet> targetFleets, TacticalProfile tacticalProfile,
            bool tacticalCombat = false, bool tacticalDebug = false, bool tacticalSimulate = false,
            bool iaCombat = false, bool retreatedBattle = false)
            : base(ActionType.AttackFleet)
        {
            // On null or empty input the constructor returns early, so the ID lists stay empty,
            // randomSeed and combatID stay -1, the flags stay false and tacticalProfile stays
            // null.
            if (fleets == null || fleets.Count == 0)
            {
                UnityEngine.Debug.LogError("Can't attack with a null fleet!");
                return;
            }

            // The seed is drawn from the first fleet's random stream, so the call order on that
            // stream affects every later draw.
            this.randomSeed = fleets[0].GetRandom().Next();
            bool attackersAreAttacking = FleetCombatHelper.HasAttackingShip(fleets);
            // Defenders count as able to fight if any target fleet has an attacking ship, or if
            // the attacking fleets can attack orbital defenses.
            bool defendersCanAttack = FleetCombatHelper.HasAttackingShip(targetFleets) || FleetCombatHelper.CanAttackOrbitalDefenses(fleets);

            // Only simulate mode can switch tactical combat off, when either side cannot fight.
            // For example, attackers with no attacking ship set tacticalCombat to false, and the
            // assignment below stores that adjusted value.
            if (tacticalSimulate)
            {
                if (!attackersAreAttacking || !defendersCanAttack)
                {
                    tacticalCombat = false;
                }
            }

            fleetIDs.AddRange(fleets.Select(f => f.ID).ToList());
            if (targetFleets != null)
            {
                // Null entries are dropped, and a null list leaves targetFleetIDs empty.
                targetFleetIDs.AddRange(targetFleets.FindAll(f => f != null).Select(f => f.ID).ToList());
            }

            // Reads the first 8 bytes of a new GUID as a long, which gives a combat ID unlikely to
            // repeat that can also be negative.
            combatID = BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0);
            this.tacticalProfile = tacticalProfile;
            this.tacticalCombat = tacticalCombat;
            this.tacticalDebug = tacticalDebug;
            this.tacticalSimulate = tacticalSimulate;
            this.iaCombat = iaCombat;
            this.retreatedBattle = retreatedBattle;
        }
        
		/// <summary>
		/// A null target becomes an empty list, so the attack is built with no target IDs.
		/// </summary>
		public ActionFleetAttack(Fleet fleet, Fleet targetFleet, TacticalProfile tacticalProfile, bool tacticalCombat = false, bool tacticalDebug = false, bool tacticalSimulate = false, bool iaCombat = false, bool retreatedBattle = false) :
            this(fleet.GetFleetGroup(), targetFleet == null ? new List<Fleet>() : targetFleet.GetFleetGroup(), tacticalProfile, tacticalCombat, tacticalDebug, tacticalSimulate, iaCombat, retreatedBattle)
        {
        }
        
        public override Telemetry.TelemetryEvent GetTelemetryClientEvent(Universe universe)
        {
            // Returns null unless there is an attacker, the local player ID is positive and the
            // lead fleet belongs to the local civilization.
            if (fleetIDs.Count < 1) return null;

            var firstFleet = universe.GetObject(fleetIDs[0]) as Fleet;
            if (universe.GetLocalPlayerID() <= 0 || firstFleet.owner.ID != universe.GetLocalCivID()) return null;

            var data = Telemetry.CreateTelemetryEvent("FleetAttack");
            if (data == null) return null;

            Fleet targetFleet = null;
            if (targetFleetIDs.Count > 0)
            {
                targetFleet = universe.GetObject(targetFleetIDs[0]) as Fleet;
            }

            data.Add("game_id", Client.Get().GetGameID());

			// Custom races report their stereotype in place of their own key.
			string raceKey = firstFleet.owner.race.key;
			if (firstFleet.owner.race.isCustom)
			{
				raceKey = firstFleet.owner.race.stereotype;
			}
			data.Add("player_race_key", raceKey);
			data.Add("is_custom_race", firstFleet.owner.race.isCustom);
			data.Add("is_artificial_intelligence", firstFleet.owner.IsAIControlled());
			data.Add("turn_number", universe.turn);
			data.Add("ortibing_place_name", firstFleet.orbiting.Name);

			List<Fleet> fleetsInvolved = new List<Fleet>();
			for (int i = 0; i < fleetIDs.Count; i++)
			{
				var fleet = universe.GetObject(fleetIDs[i]) as Fleet;
				fleetsInvolved.Add(fleet);
			}
			data.Add("fleet", CreateFleetMap(universe, fleetsInvolved));

			// Only the first target fleet's race is reported, and "none" is sent when there is no
			// target.
			if (targetFleet != null)
			{
				data.Add("target_race_key", targetFleet.owner.race.key);
			}
			else
			{
				data.Add("target_race_key", "none");
			}
			List<Fleet> targetFleetsInvolved = new List<Fleet>();
			for (int i = 0; i < targetFleetIDs.Count; i++)
			{
				var fleet = universe.GetObject(targetFleetIDs[i]) as Fleet;
				targetFleetsInvolved.Add(fleet);
			}
			data.Add("target_fleet", CreateFleetMap(universe, targetFleetsInvolved));

			return data;
		}
		
		/// <summary>
		/// Counts ships per hull key across all the given fleets. For example, fleets of 3 and 2
		/// ships sharing one hull give that key 5. An empty list gives an empty map.
		/// </summary>
		Dictionary<string, int> CreateFleetMap(Universe universe, List<Fleet> fleetsInvolved)
		{
			var fleetMap = new Dictionary<string, int>();

			foreach (var fleet in fleetsInvolved)
			{
				for (int j = 0; j < fleet.Ships.Count; j++)
				{
					var shipHullType = fleet.Ships[j].blueprint.hull.key;

					if (fleetMap.ContainsKey(shipHullType))
					{
						fleetMap[shipHullType]++;
					}
					else
					{
						fleetMap.Add(shipHullType, 1);
					}
				}
			}
			return fleetMap;
		}
	}
}
