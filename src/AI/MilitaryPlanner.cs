/*
 * Adds only a DEPRECATED_focusEnemy civilization and its integer timer to the base Planner,
 * constructed with the name Military.
 */
using UnityEngine;
using Backend;
using Backend.Civilizations;
using Backend.Settlements;

namespace AI
{
    [GameDataAttribute]
    public class MilitaryPlanner : Planner
    {
        public Civilization DEPRECATED_focusEnemy;
        public int DEPRECATED_focusEnemyTimer;

        public MilitaryPlanner() { }
        public MilitaryPlanner(AIPlayer player) : base(player, "Military") { }
    }
}
