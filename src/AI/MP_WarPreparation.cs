/*
 * Queues army building, defence, engagement, bombardment and invasion tasks when the plan begins,
 * and logs the civilization when it begins and ends. Run is overridden to do nothing on each call.
 */
using Backend.Core;
using UnityEngine;

namespace AI
{
	[GameData]
	public class MP_WarPreparation : Plan
	{
		public override string ToString()
		{
			return "War Preparation";
		}

		public override void OnBegin()
		{
			Client.Log("AI|" + this.player.civilization + " WarPreparation Started");
			this.planner.AddTask(new T_BuildArmy());
			this.planner.AddTask(new T_Defend());
			this.planner.AddTask(new T_Engage());
			this.planner.AddTask(new T_Bombard());
			this.planner.AddTask(new T_Invade());
		}

		public override void Run()
		{
		}

		public override void OnEnd()
		{
			Client.Log("AI|" + this.player.civilization + " WarPreparation Ended");
		}
	}
}
