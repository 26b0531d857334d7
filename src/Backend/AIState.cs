/*
 * AI run states valued 0 to 2: start, running, done.
 */
using Backend.AI;
using UnityEngine.Assertions;

namespace Backend
{
	namespace AI
	{
		public enum AIState
		{
			Start,
			Running,
			Done,
		}
	}
}
