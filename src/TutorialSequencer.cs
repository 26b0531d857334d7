/*
 * Decides when advisor tutorials appear and holds back the ones that cannot be shown yet. Show
 * requests go through ProcessMessage. It displays a tutorial at once when none is on screen and
 * the current UI state matches its target screen, and otherwise queues it. When a tutorial closes,
 * the first queued one matching the current screen is shown next. currentTutorial tracks the one
 * on screen so it can go back to the front of the queue when another pre-empts it. Observers are
 * registered in Start and removed in OnDestroy.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Backend.Core;
using Backend.Tutorials;
using System.Linq;

public class TutorialSequencer : MonoBehaviour, IMessageReceiver {

	/// <summary>
	/// Order matters: the front entry matching the current screen is always the next one tried.
	/// </summary>
	private List<MessageShowTutorial> queuedTutorials = new List<MessageShowTutorial>();
	private MessageShowTutorial currentTutorial = null;
	
	public virtual void Start () {
		Client.Get().RegisterMessageObserver<MessageShowTutorial>(this);
		VelnotoGame.Get().LateMsgSink.RegisterObserver<MessageOnTutorialClosed>(this);
		Client.Get().RegisterMessageObserver<MessageOnNewTurn>(this);
	}

	public void OnDestroy () {
		Client.Get().UnregisterMessageObserver<MessageShowTutorial>(this);
		VelnotoGame.Get().LateMsgSink.UnregisterObserver<MessageOnTutorialClosed>(this);
		Client.Get().UnregisterMessageObserver<MessageOnNewTurn>(this);
	}
	
	public void OnMessage (Message message) {
		if (message.IsType<MessageOnTutorialClosed>()) {
            MessageOnTutorialClosed closedMessage = (MessageOnTutorialClosed)message;

            // The closed tutorial goes back to the front, marked as already shown, unless it is
            // already queued.
            if (closedMessage.reQueueTutorial && currentTutorial != null && !queuedTutorials.Contains(currentTutorial)) {
                currentTutorial.alreadyShown = true;
                queuedTutorials.Insert(0, currentTutorial);
			}
			
			if ((queuedTutorials.Any(q => IsForCurrentUIState(q.tutorial.targetScreen))) && !closedMessage.ignoreQueued) {
				MessageShowTutorial nextSequentialTutorial = queuedTutorials.Where(q => IsForCurrentUIState(q.tutorial.targetScreen)).First();
				// The entry leaves the queue only when it was actually displayed.
				if (ProcessMessage(nextSequentialTutorial)) {
					queuedTutorials.Remove(nextSequentialTutorial);
				}
			} else {
				currentTutorial = null;
			}
			
		} else if (message.IsType<MessageShowTutorial>()) {
            MessageShowTutorial tutorialMessage = message as MessageShowTutorial;
				
			if (tutorialMessage.IsClientRelevant()) {
				ProcessMessage(message as MessageShowTutorial);
			}
			
		} else if (message.IsType<MessageOnNewTurn>()) {
			// expire tutorials marked as removed at end of turn
			queuedTutorials.RemoveAll(q => q.tutorial.clearedOnNextTurn);
            // Sends a closed message with an empty string, the same message type handled by the
            // first branch above.
            VelnotoGame.Get().DispatchMessage(new MessageOnTutorialClosed(string.Empty));
        }

    }

	/// <summary>
	/// Rebuilds the queue from the local civilization's saved tutorial entries, passing parameters
	/// only when there are any, then tries to show the first match.
	/// </summary>
	public void InitializeQueuedTutorials() {
		this.queuedTutorials.Clear();
		foreach (TutorialManager.QueuedTutorial qT in Client.GetLocalPlayerCivilization().tutorials.queuedTutorials) {
			Tutorial t = SerializedData<Tutorial>.Get(qT.tutorialKey);
			if (qT.parameters != null && qT.parameters.Count > 0) {
				this.queuedTutorials.Add(new MessageShowTutorial(qT.targetID, t, qT.parameters.ToArray()));
			} else {
				this.queuedTutorials.Add(new MessageShowTutorial(qT.targetID, t));
			}
		}
		CheckQueuedTutorial();
	}
	
	public void CheckQueuedTutorial() {
		// Does nothing while a tutorial is on screen.
		if (!UIManager.Get().IsShowingTutorial() && queuedTutorials.Any(q => IsForCurrentUIState(q.tutorial.targetScreen))) {
			MessageShowTutorial nextSequentialTutorial = queuedTutorials.Where(q => IsForCurrentUIState(q.tutorial.targetScreen)).First();
			if (ProcessMessage(nextSequentialTutorial)) {
				queuedTutorials.Remove(nextSequentialTutorial);
			}
		}
	}
	
	/// <returns><c>true</c>, if message was processed, <c>false</c> otherwise.</returns>
	/// <param name="message">Message.</param>
	private bool ProcessMessage(MessageShowTutorial message) {
		// With the advisor disabled outside a guided tutorial, the message is dropped: it is
		// neither shown nor queued.
		if (UserSettings.GetSettings(UserSettings.Type.Gameplay).GetBool("DisableAdvisor") &&
			!Client.Get().IsRunningGuidedTutorial) {
				return false;
		}

		// Display if not already displaying one and its in the correct state and not playing the game automatically
		if (!UIManager.Get().IsShowingTutorial() && IsForCurrentUIState(message.tutorial.targetScreen) && !Client.GetLocalPlayer().automaticPlay) {
			UIManager.Get().AddTutorial(message.tutorial, message.alreadyShown, message.parameters);
			currentTutorial = message;
			return true;
		// Otherwise, queue it
		} else {
			if (message.tutorial.dequeueAll) {
				// dequeueAll discards every queued tutorial for the current screen before this one
				// is handled.
				queuedTutorials.RemoveAll(t => IsForCurrentUIState(t.tutorial.targetScreen));
			}
			
			// alwaysShow puts the tutorial on screen back at the front as already shown, so it
			// reappears after this one.
			if (message.tutorial.alwaysShow && currentTutorial != null) {
				currentTutorial.alreadyShown = true;
				queuedTutorials.Insert(0, currentTutorial);
			}
			
			if (message.tutorial.dequeueAll || message.tutorial.alwaysShow) { //if it's at the top of the stack, show immediately
					// Shown even while another tutorial is displayed; only the screen and
					// automatic play are checked here.
					if (IsForCurrentUIState(message.tutorial.targetScreen) && !Client.GetLocalPlayer().automaticPlay) {
					UIManager.Get().AddTutorial(message.tutorial, message.alreadyShown, message.parameters);
					currentTutorial = message;
					return true;
				}
				// Remove and reinsert moves the message to the front while keeping a single copy.
				queuedTutorials.Remove(message);
				queuedTutorials.Insert(0, message);
			} else { //else, queue it
				if (!queuedTutorials.Contains(message)) {
					queuedTutorials.Add(message);
				}
			}
		}
		// Every path that did not display the tutorial ends here with false.
		return false;
	}
	
	/// <summary>
	/// Matches the target screen against the current UI state's name; a null UIManager or state, or
	/// an unlisted target, gives false.
	/// </summary>
	private bool IsForCurrentUIState(Backend.Tutorials.Tutorial.TargetScreen target) {
		if (UIManager.Get() != null && UIManager.Get().GetCurrentState() != null)
		{
			switch (target) {
			case Backend.Tutorials.Tutorial.TargetScreen.GALAXY_VIEW:
				return UIManager.Get().GetCurrentState().name.Equals("UIStateGalaxy");
			case Backend.Tutorials.Tutorial.TargetScreen.EMPIRE_MANAGEMENT:
				return UIManager.Get().GetCurrentState().name.Equals("UIStateEmpireManagement");
			case Backend.Tutorials.Tutorial.TargetScreen.TECH_TREE:
				return UIManager.Get().GetCurrentState().name.Equals("UIStateTechTree"); 
			case Backend.Tutorials.Tutorial.TargetScreen.COLONY_MANAGEMENT:
				
				// Colony management needs a planet view of a settled planet owned by the local
				// player; any other case falls through to false.
				if (UIManager.Get().GetCurrentState().name.Equals("UIStatePlanet")) {
					UIStatePlanet st = (UIManager.Get().GetCurrentState() as UIStatePlanet);
				
					if (st.currentPlanet.GetSettlement() != null) {
						return st.currentPlanet.GetSettlement().Owner == Client.GetLocalPlayerCivilization();
					}
				}
				break;
			case Backend.Tutorials.Tutorial.TargetScreen.ESPIONAGE:
				return UIManager.Get().GetCurrentState().name.Equals("UIStateEspionage");
			case Backend.Tutorials.Tutorial.TargetScreen.PATH_TO_VICTORY:
				return UIManager.Get().GetCurrentState().name.Equals("UIStatePathToVictory");
			case Backend.Tutorials.Tutorial.TargetScreen.RESEARCH:
				return UIManager.Get().GetCurrentState().name.Equals("UIStateResearch");
			case Backend.Tutorials.Tutorial.TargetScreen.FLEET_MANAGEMENT:
				return UIManager.Get().GetCurrentState().name.Equals("UIStateFleetManagement");
			case Backend.Tutorials.Tutorial.TargetScreen.KNOWN_PLANET_MANAGEMENT:
				return UIManager.Get().GetCurrentState().name.Equals("UIStateKnownPlanets");
			case Backend.Tutorials.Tutorial.TargetScreen.COMBAT:
				return UIManager.Get().GetCurrentState().name.Equals("UIStateCombat");
			case Backend.Tutorials.Tutorial.TargetScreen.TACTICAL:
				return UIManager.Get().GetCurrentState().name.Equals("UIStateTactical");
			}
		}
		
		return false;
	}
	
	/// <summary>
	/// currentTutorial is left untouched.
	/// </summary>
	public void ClearAllQueuedTutorials () {
		queuedTutorials.Clear();
	}
	
}
