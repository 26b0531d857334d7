/*
 * Record of one war. It holds the start turn, an end turn that stays -1 while the war is open,
 * both sides' ratings at the start, a log of war events and per-turn rating snapshots.
 * RegistryWarEventInfo appends events, OnTurn appends a snapshot, and EndWar sets the end turn.
 * The queries filter battleLog by event type (BattleInfo, BombardmentInfo, InvasionInfo) and then
 * sum or count. The parameterless constructor leaves attacker and defender null, and most methods
 * dereference them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Backend.Civilizations;
using Backend.Core;
using Backend.Settlements;

namespace Backend.Diplomacy {
	[GameData]
    public class WarInfo {

		public int turnInitiated;
		/// <summary>
		/// -1 marks a war that has not ended. IsOngoing and ToString both read it.
		/// </summary>
		public int turnEnded = -1;
        public Civilization attacker;
        public Civilization defender;
        public float initialAttackerMilitaryRating;
        public float initialDefenderMilitaryRating;
        public List<WarEventInfo> battleLog = new List<WarEventInfo>();
        public List<WarTurnInfo> turnLog = new List<WarTurnInfo>();
        private bool isColdWar;

        public WarInfo() {
        }

		public WarInfo(int turnInitiated, Civilization attacker, Civilization defender, bool isColdWar = false) {
			this.turnInitiated = turnInitiated;
			this.attacker = attacker;
			this.defender = defender;
			// Ratings are captured once at construction, so they keep the start values while
			// turnLog tracks later ones.
			initialAttackerMilitaryRating = attacker.GetMilitaryRating();
			initialDefenderMilitaryRating = defender.GetMilitaryRating();
            this.isColdWar = isColdWar;
		}
		public void EndWar(int turnEnded) {
			this.turnEnded = turnEnded;
		}

		/// <summary>
		/// A war stops counting as ongoing when either side dies, even if turnEnded is still -1.
		/// </summary>
		public bool IsOngoing() {
			if (!attacker.IsAlive)
				return false;
			if (!defender.IsAlive)
				return false;
			return turnEnded == -1;
		}

		public float GetLostMilitaryRating(Civilization civ) {
			float lostRating = 0;
            foreach (BattleInfo wareventInfo in battleLog.Where(m => m is BattleInfo)) {
				// A civ that is not the battle's attacker is counted with the defender's destroyed
				// firepower.
				float amount = (wareventInfo.attacker == civ) ? wareventInfo.destroyedAttackerShipsFirepower : wareventInfo.destroyedDefenderShipsFirepower;
				lostRating += amount;
			}
			return lostRating;
		}

        public float GetRawLostMilitaryRating(Civilization civ)
        {
            // Same sum as GetLostMilitaryRating, done with a LINQ Sum.
            float lostRating = battleLog.Where(m => (m is BattleInfo)).Sum(m => (m as BattleInfo).attacker == civ ? (m as BattleInfo).destroyedAttackerShipsFirepower : (m as BattleInfo).destroyedDefenderShipsFirepower);
            return lostRating;
        }

        public float GetLostColoniesToBombardment(Civilization civ)
        {
            // Counts bombardments where civ defended and the settlement was destroyed. The count
            // is returned as a float.
            return battleLog.Where(m => (m is BombardmentInfo && m.defender == civ)).Count(m => (m as BombardmentInfo).destroyedSettlement);
        }

        public float GetLostColoniesToInvasion(Civilization civ)
        {
            return battleLog.Where(m => (m is InvasionInfo && m.defender == civ)).Count(m => (m as InvasionInfo).invadedColony);
        }

        public float GetInvadedColonies(Civilization civ)
        {
            return battleLog.Where(m => (m is InvasionInfo && m.attacker == civ)).Count(m => (m as InvasionInfo).invadedColony);
        }

        public int LatestTurnWhenDestroyAnyColony(MajorCivilization civ)
        {
            int latestTurn = -1;
            // battleLog is append-only in this class, so LastOrDefault finds the most recent
            // match. It returns -1 if there is none.
            WarEventInfo foundEvent = battleLog.LastOrDefault(m => m is BombardmentInfo && m.attacker.ID == civ.ID && (m as BombardmentInfo).destroyedSettlement);
            if (foundEvent != null) latestTurn = foundEvent.turn;
            return latestTurn;
        }

        public int LatestTurnWhenUseBiologicalBomb(MajorCivilization civ)
        {
            int latestTurn = -1;
            WarEventInfo foundEvent = battleLog.Where(m => m is BombardmentInfo && m.attacker.ID == civ.ID && (m as BombardmentInfo).UseBiologicalBomb()).LastOrDefault();
            if (foundEvent != null) latestTurn = foundEvent.turn;
            return latestTurn;
        }

		public Civilization GetExpectedWinner() {
			// The attacker is checked first and wins ties in qualification. For example, an
			// attacker fleet of 120 against a defender defense of 100 returns the attacker even if
			// the defender also qualifies. Null means neither side qualifies.
			if (attacker.GetFleetMilitaryRating() > defender.GetDefensiveMilitaryRating())
				return attacker;
			if (defender.GetFleetMilitaryRating() > attacker.GetDefensiveMilitaryRating())
				return defender;
			return null;
		}

        public bool IsColdWar()
        {
            return isColdWar;
        }

		public void RegistryWarEventInfo(WarEventInfo wareventInfo) {
			battleLog.Add(wareventInfo);
		}

		public void OnTurn() {
			// The snapshot turn is taken from the attacker's universe.
			WarTurnInfo turnInfo = new WarTurnInfo(attacker.universe.turn);
			turnInfo.attackerFleetMilitaryRating = attacker.GetFleetMilitaryRating();
			turnInfo.attackerDefensiveMilitaryRating = attacker.GetDefensiveMilitaryRating();
			turnInfo.defenderFleetMilitaryRating = defender.GetFleetMilitaryRating();
			turnInfo.defenderDefensiveMilitaryRating = defender.GetDefensiveMilitaryRating();
			turnLog.Add(turnInfo);
		}

		public override string ToString() {
            // An ongoing war counts turns from the start to now, and an ended one counts from the
            // start to turnEnded. For example, a war started on 10 and ended on 25 gives "lasted
            // 15 turns".
            string result = "[" + turnInitiated + "] " + attacker.Name + "-" + defender.Name + " War" + (IsOngoing() ? ", ongoing for " + (attacker.universe.turn - turnInitiated) + " turns" : ", lasted " + (turnEnded - turnInitiated) + " turns");
            if (isColdWar)
            {
                // The cold war label replaces the whole string and omits both civ names.
                result = "[" + turnInitiated + "] Cold War" + (IsOngoing() ? ", ongoing for " + (attacker.universe.turn - turnInitiated) + " turns" : ", lasted " + (turnEnded - turnInitiated) + " turns");
            }
			return result;
		}
	}
}
