/*
 * Adds nothing to the base Planner beyond passing it the name Expansion.
 */
using UnityEngine;

namespace AI
{
    [GameDataAttribute]
    public class ExpansionPlanner : Planner
    {
        public ExpansionPlanner() { }
        public ExpansionPlanner(AIPlayer player) : base(player, "Expansion") { }
    }
}
