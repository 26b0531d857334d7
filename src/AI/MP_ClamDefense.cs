/*
 * Queues five tasks on the planner when the plan begins: army building, defence, engagement,
 * bombardment and invasion, in that order.
 */
using UnityEngine;

namespace AI
{
	[GameData]
	public class MP_ClamDefense : Plan
	{
		public override string ToString()
		{
			return "Clam Defense";
		}

		public override void OnBegin()
		{
			this.planner.AddTask(new T_BuildArmy());
			this.planner.AddTask(new T_Defend());
			this.planner.AddTask(new T_Engage());
			this.planner.AddTask(new T_Bombard());
			this.planner.AddTask(new T_Invade());
		}
	}
}
