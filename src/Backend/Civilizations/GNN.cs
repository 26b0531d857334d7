/*
 * Tracks galaxy-wide colony-count milestones and which named events have already been dispatched.
 * The four constant thresholds 3, 5, 8 and 13 each pair with a flag. HasAchievementFor tests
 * whether a count is a milestone, HasAnyoneAchieved reads the flag for that count, and Achieve
 * sets it. Event identifiers in triggeredEventsOnce gate CanTriggerEvent, and
 * RegistryGNNEventDispatched adds a new identifier while raising triggered.
 */
using System;
using System.Collections.Generic;

namespace Backend.Civilizations
{
	[GameData]
	public class GNN
	{
		public const int coloniesAchievement1Count = 3;

		public const int coloniesAchievement2Count = 5;

		public const int coloniesAchievement3Count = 8;

		public const int coloniesAchievement4Count = 13;

		public Dictionary<int, Civilization> colonizeAchievements;

		public bool coloniesAchievement1;

		public bool coloniesAchievement2;

		public bool coloniesAchievement3;

		public bool coloniesAchievement4;

		/// <summary>
		/// Set true the first time any new identifier is registered. The code here never resets it.
		/// </summary>
		public bool triggered;

		public HashSet<string> triggeredEventsOnce = new HashSet<string>();

		/// <summary>
		/// Only the four milestone counts 3, 5, 8 and 13 match.
		/// </summary>
		public bool HasAchievementFor(int colonies)
		{
			return colonies == coloniesAchievement1Count || colonies == coloniesAchievement2Count || colonies == coloniesAchievement3Count || colonies == coloniesAchievement4Count;
		}

		/// <summary>
		/// Counts other than the four milestones fall through to false; for example, 4 returns
		/// false.
		/// </summary>
		public bool HasAnyoneAchieved(int colonies)
		{
			bool result = false;
			switch (colonies)
			{
			case coloniesAchievement1Count:
				result = coloniesAchievement1;
				break;
			case coloniesAchievement2Count:
				result = coloniesAchievement2;
				break;
			case coloniesAchievement3Count:
				result = coloniesAchievement3;
				break;
			case coloniesAchievement4Count:
				result = coloniesAchievement4;
				break;
			}
			return result;
		}

		/// <summary>
		/// Counts that are not milestones leave every flag unchanged.
		/// </summary>
		public void Achieve(int colonies)
		{
			switch (colonies)
			{
			case coloniesAchievement1Count:
				coloniesAchievement1 = true;
				break;
			case coloniesAchievement2Count:
				coloniesAchievement2 = true;
				break;
			case coloniesAchievement3Count:
				coloniesAchievement3 = true;
				break;
			case coloniesAchievement4Count:
				coloniesAchievement4 = true;
				break;
			}
		}

		public bool CanTriggerEvent(string gnnEventIdentify)
		{
			return !triggeredEventsOnce.Contains(gnnEventIdentify);
		}

		/// <summary>
		/// Registering an identifier already present is a no-op, so triggered only changes on a
		/// first registration.
		/// </summary>
		public void RegistryGNNEventDispatched(string gnnEventIdentify)
		{
			if (!triggeredEventsOnce.Contains(gnnEventIdentify))
			{
				triggered = true;
				triggeredEventsOnce.Add(gnnEventIdentify);
			}
		}
	}
}
