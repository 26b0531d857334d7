/*
 * Counts down the remaining turns of active mission effects, keyed by effect. Callers set counts
 * through Add or the indexer and call OnTurn once per turn. OnTurn decrements every positive
 * count, drops the entries that have reached zero and returns the dropped effects.
 */
using System.Collections.Generic;
using System.Linq;

namespace Backend.Espionage
{
	[GameData]
	public class MissionEffectTracker
	{
		private Dictionary <MissionEffect, int> data = new Dictionary<MissionEffect, int>();

		public MissionEffectTracker()
		{
		}

		public int this[MissionEffect key] {
			get{ return data[key]; }
			set{ data[key] = value; }
		}

		public bool ContainsKey(MissionEffect key)
		{
			return data.ContainsKey(key);
		}

		public void Add(MissionEffect key, int value)
		{
			data.Add(key, value);
		}

		/// <summary>
		/// Example: {A: 2, B: 1} becomes {A: 1} and returns [B]. An entry that is already 0 is also
		/// removed, and a negative one is never changed or removed.
		/// </summary>
		public MissionEffect[] OnTurn()
		{
			List <MissionEffect> removed = new List<MissionEffect>();
            
			// Iterates over a snapshot of the keys, because writing values while enumerating the
			// live key collection throws.
			foreach (MissionEffect key in data.Keys.ToList())
			{
				if (data[key] > 0)
				{
					data[key]--;
				}
                    
				if (data[key] == 0)
				{
					removed.Add(key);
				}
			}

			foreach (MissionEffect key in removed)
			{
				Remove(key);
			}
            
			return removed.ToArray();
		}

		public bool Remove(MissionEffect key)
		{
			return data.Remove(key);
		}

		public MissionEffect[] Keys { get{ return data.Keys.ToArray(); } }
	}
}
