/*
 * Plan that logs its start, then queues army building, engagement, bombardment, invasion and
 * defense tasks on its planner.
 */
using Backend;
using Backend.Core;

namespace AI {
	[GameData]
	public class MP_BattleStance : Plan {
		
		public MP_BattleStance() {
			
		}

		public override string ToString()
		{
			return "Battle Stance";
		}

		public override void OnBegin() {
            Client.Log("AI|" + player.civilization  + " Battle Stance Started");
            planner.AddTask(new T_BuildArmy());
			planner.AddTask(new T_Engage());
			planner.AddTask(new T_Bombard());
			planner.AddTask(new T_Invade());
			planner.AddTask(new T_Defend());
		}
		
	}
}
