/*
 * SP_Idle's Run switches the colony, expansion, military and diplomacy planners each to P_Idle.
 * P_Idle is a plan with no OnBegin or Run of its own.
 */
using UnityEngine;

namespace AI {
    [GameData]
    public class SP_Idle : Plan {
        
        public SP_Idle() {

        }

        public override void Run() {
            player.colonyPlanner.SetPlan<P_Idle>();
            player.expansionPlanner.SetPlan<P_Idle>();
            player.militaryPlanner.SetPlan<P_Idle>();
            player.diplomacyPlanner.SetPlan<P_Idle>();
        }

        public override string ToString() {
			return "Idle";
		}
    }

    [GameData]
    public class P_Idle : Plan {

        public P_Idle() {

        }

		public override string ToString() {
			return "Idle";
		}
    }
}
