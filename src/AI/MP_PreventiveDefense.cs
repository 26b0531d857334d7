/*
 * Queues the same five tasks as MP_ClamDefense, in the same order, when this plan begins.
 */
using UnityEngine;

namespace AI
{
	[GameData]
	public class MP_PreventiveDefense : Plan
	{
		public override string ToString()
		{
			return "Preventive Defense";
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
