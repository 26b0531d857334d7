/*
 * Keeps one civilization's tutorial state: suppressed keys, shown-key history, pending queued
 * tutorials and a per-screen history. ShowAdvice checks ShouldShowAgain, queues a record with its
 * parameters turned into strings, then dispatches a show message, records history and suppresses
 * unique tutorials. ShouldShowAgain refuses under automatic play, suppresses tutorials flagged for
 * the guided tutorial while it runs, and otherwise shows unseen keys. The queue is trimmed by key
 * or by the clearedOnNextTurn flag, and the per-screen history answers count, index and position
 * queries.
 */
using System;
using System.Collections.Generic;
using Backend.Core;
using Backend.Civilizations;

namespace Backend.Tutorials
{
	[GameData]
	public class TutorialManager
	{
		[GameData]
		public class QueuedTutorial
		{
			public string tutorialKey;

			public int targetID;

			public List<string> parameters;

			public bool clearedOnNextTurn;
		}

		public Civilization owner;

		/// <summary>
		/// A missing key means "show"; a stored false means suppressed. Only false values are
		/// written by this class.
		/// </summary>
		public Dictionary<string, bool> showAgainDictionary = new Dictionary<string, bool>();

		public List<string> tutorialHistory = new List<string>();

		public List<QueuedTutorial> queuedTutorials = new List<QueuedTutorial>();

		public Dictionary<Tutorial.TargetScreen, List<string>> historyPerStage = new Dictionary<Tutorial.TargetScreen, List<string>>();

		public TutorialManager() { }

		public TutorialManager(Civilization owner)
		{
			this.owner = owner;
		}

		public void ShowAdvice(string tutorialKey)
		{
			// Uses -1 as the target and passes no parameters.
			ShowAdvice(tutorialKey, -1, new object[0]);
		}

		private void ShowAdviceNotQueueable(string tutorialKey, int targetID, params object[] parameters)
		{
			if (ShouldShowAgain(tutorialKey))
			{
				Tutorial tutorial = SerializedData<Tutorial>.Get(tutorialKey);
				// Tutorials that are not immediate go out as a delayed message carrying the target
				// ID. Immediate ones use a message without it.
				if (!tutorial.inmediate)
				{
					owner.universe.DispatchMessage(new MessageDelayedShowTutorial(owner.ID, tutorial, targetID, parameters));
				}
				else
				{
					owner.universe.DispatchMessage(new MessageShowTutorial(owner.ID, tutorial, parameters));
				}
				bool isUnique = tutorial.isUnique;
				if (isUnique)
				{
					// A unique tutorial is suppressed right after its first dispatch, so later
					// ShowAdvice calls stop at ShouldShowAgain.
					DontShowAgain(tutorial.key);
				}
				// tutorialHistory keeps one entry per key, while historyPerStage appends on every
				// showing. A repeatable tutorial shown twice on one screen therefore appears twice
				// there.
				bool notInHistory = !tutorialHistory.Contains(tutorialKey);
				if (notInHistory)
				{
					tutorialHistory.Add(tutorialKey);
				}
				bool hasStageHistory = historyPerStage.ContainsKey(tutorial.targetScreen);
				if (hasStageHistory)
				{
					historyPerStage[tutorial.targetScreen].Add(tutorialKey);
				}
				else
				{
					List<string> list = new List<string>();
					list.Add(tutorialKey);
					historyPerStage.Add(tutorial.targetScreen, list);
				}
			}
		}

		/// <summary>
		/// The queue record is added before the dispatch. Both this method and
		/// ShowAdviceNotQueueable run ShouldShowAgain.
		/// </summary>
		internal void ShowAdvice(string tutorialKey, int targetID, params object[] parameters)
		{
			if (ShouldShowAgain(tutorialKey))
			{
				QueuedTutorial queuedTutorial = new QueuedTutorial();
				queuedTutorial.tutorialKey = tutorialKey;
				queuedTutorial.targetID = targetID;
				queuedTutorial.parameters = new List<string>();
				Tutorial tutorial = SerializedData<Tutorial>.Get(tutorialKey);
				queuedTutorial.clearedOnNextTurn = tutorial.clearedOnNextTurn;
				foreach (object parameter in parameters)
				{
					// Parameters are stored as their ToString text, so only string forms are kept
					// in the queue.
					queuedTutorial.parameters.Add(parameter.ToString());
				}
				queuedTutorials.Add(queuedTutorial);
				ShowAdviceNotQueueable(tutorialKey, targetID, parameters);
			}
		}

		public bool ShouldShowAgain(string tutorialKey)
		{
			// This follows the local player's automaticPlay flag, not any setting of the owner.
			bool isAutomaticPlay = Client.GetLocalPlayer().automaticPlay;
			bool result;
			if (isAutomaticPlay)
			{
				result = false;
			}
			else
			{
				bool runningGuidedTutorial = owner.universe.runningGuidedTutorial;
				if (runningGuidedTutorial)
				{
					Tutorial tutorial = SerializedData<Tutorial>.Get(tutorialKey);
					bool dontShowIfDrivenTutorialOn = tutorial.dontShowIfDrivenTutorialOn;
					if (dontShowIfDrivenTutorialOn)
					{
						// While the guided tutorial runs, a flagged tutorial is suppressed
						// permanently, not just skipped this time.
						DontShowAgain(tutorialKey);
						return false;
					}
				}
				bool isUnseenKey = !showAgainDictionary.ContainsKey(tutorialKey);
				// Unseen keys show; seen keys follow their stored flag.
				result = (isUnseenKey || showAgainDictionary[tutorialKey]);
			}
			return result;
		}

		public void DontShowAgain(string tutorialKey)
		{
			bool isUnseenKey = !showAgainDictionary.ContainsKey(tutorialKey);
			if (isUnseenKey)
			{
				showAgainDictionary.Add(tutorialKey, false);
			}
			else
			{
				showAgainDictionary[tutorialKey] = false;
			}
		}

		public void Dequeue(string tutorialKey)
		{
			// Only the first matching entry is removed; later duplicates with the same key stay
			// queued.
			int queuedIndex = queuedTutorials.FindIndex((QueuedTutorial t) => t.tutorialKey == tutorialKey);
			bool isQueued = queuedIndex != -1;
			if (isQueued)
			{
				queuedTutorials.RemoveAt(queuedIndex);
			}
		}

		public void DequeueAll()
		{
			// Only entries marked clearedOnNextTurn are removed; all others stay queued.
			queuedTutorials.RemoveAll((QueuedTutorial q) => q.clearedOnNextTurn);
		}

		public int TutorialsForStageCount(Tutorial.TargetScreen screen)
		{
			int result = 0;
			bool hasStageHistory = historyPerStage.ContainsKey(screen);
			if (hasStageHistory)
			{
				result = historyPerStage[screen].Count;
			}
			return result;
		}

		public string GetTutorialForStageAtIndex(Tutorial.TargetScreen screen, int index)
		{
			int stageCount = TutorialsForStageCount(screen);
			// An index at or past the count returns null; for example, with 3 entries, index 3
			// gives null.
			bool inRange = stageCount > 0 && index < stageCount;
			string result;
			if (inRange)
			{
				result = historyPerStage[screen][index];
			}
			else
			{
				result = null;
			}
			return result;
		}

		public int GetTutorialIndex(Tutorial.TargetScreen screen, string key)
		{
			bool hasStageHistory = historyPerStage.ContainsKey(screen);
			int result;
			if (hasStageHistory)
			{
				// Returns the last position because a key can appear more than once for a screen.
				// It gives -1 when the key or the screen is absent.
				result = historyPerStage[screen].FindLastIndex((string t) => t == key);
			}
			else
			{
				result = -1;
			}
			return result;
		}
	}
}
