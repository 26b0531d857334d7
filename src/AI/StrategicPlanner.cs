/*
 * Strategic planner whose plan choice is fixed: SelectPlan always sets SP_GeneralStrategy through
 * the base SetPlan.
 */
using UnityEngine;
using Backend;

namespace AI
{
    [GameDataAttribute]
    public class StrategicPlanner : Planner
    {
        public StrategicPlanner() { }
        public StrategicPlanner(AIPlayer player) : base(player, "Strategic") { }

        public void SelectPlan()
        {
            SetPlan<SP_GeneralStrategy>();
        }
    }
}
