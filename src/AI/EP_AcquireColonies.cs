/*
 * Plan that on begin queues colonization, exploration, settlement building, investment, leadership
 * and Antarans tasks. TargetColonies appears only in its ToString label.
 */
using Backend.Core;

namespace AI {
	[GameData]
    public class EP_AcquireColonies : Plan {

    	public int TargetColonies;

    	public EP_AcquireColonies() {
    		
		}

		public override string ToString() {
			return "Acquire Colonies [" + TargetColonies + "]";
		}

		public override void OnBegin() {
			planner.AddTask(new T_ColonizeWithinVicinity());
			planner.AddTask(new T_Explore());
			planner.AddTask(new T_BuildSettlements());
			planner.AddTask(new T_Invest());
			planner.AddTask(new T_Leadership());
			planner.AddTask(new T_Antarans());
		}
    }
}
