/*
 * Holds a chances value and two pairs of defender and attacker point values from a simulated
 * combat.
 */
using Backend.Galaxy;
using UnityEngine;

namespace Backend.Fleets {
    public struct SimulatedCombatResult {
        public float chances;
        public float expDefenderPoints;
        public float expAttackerPoints;
        public float defenderPoints;
        public float attackerPoints;
    }
}
