/*
 * Colony planner with a focus choice that defaults to Balanced and a flag to force it; Run only
 * performs the base Planner run.
 */
using UnityEngine;
using Backend;
using Backend.Settlements;

namespace AI
{
    [GameDataAttribute]
    public class ColonyPlanner : Planner
    {
        public Colony.FocusType focusType = Colony.FocusType.Balanced;
        public bool forceFocus = false;

        public ColonyPlanner() { }
        public ColonyPlanner(AIPlayer player) : base(player, "Colony") { }

        public override void Run()
        {
            base.Run();
        }
    }
}
