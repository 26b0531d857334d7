using Backend;
using Backend.Core;

namespace AI
{
	[GameData]
	public class Plan
	{
		//Encapsulates an individual, single intention
		public AIPlayer player;
		public Planner planner;
		public Plan ()
		{
		}

		/* Things to do on the start of this unit's plan */
		public virtual void OnBegin () {
		}

		/* How to clean up an order upon its death from completion or ignorance */
		public virtual void OnEnd () {
		}

		/* Runs a unit's plan */
		public virtual void Run () {
		}

		public void AILog (string message)
		{
			// The prefix is "AI|", civilization name, "|", then the turn in brackets, e.g.
			// "AI|Name|[12] message"; player must be set before calling.
			Client.Log ("AI|" + player.civilization.Name + "|[" + player.civilization.universe.turn + "] " + message);
		}
	}
}
