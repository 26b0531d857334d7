/*
 * Drives a Scaleform espionage screen by reading the local civilization, its spy agents and the
 * selection held by a UIStateEspionage, packing them into FlashString buffers and passing them to
 * the movie through CallSWFMethod. FillEspionageScreen is the entry point: it caches the UI state
 * in currentUIState, and only when FillGeneralInfo reports no error does it fill the training
 * panel, the agent list, the mission list and the selection brief, in that order. Each top-level
 * fill clears the shared FlashString, while FillFutureAgent, FillAgentData, FillMissionData and
 * FillSelectedMissionBrief only append, so they must run inside a parent fill that clears and
 * sends the buffer. Movie callbacks play a sound and forward to the UI state, and a
 * training-started message refreshes the training panel, the agent list and the top bar's credits.
 */
using Backend;
using Backend.Civilizations;
using Backend.Core;
using Backend.Espionage;
using Backend.Galaxy;
using Scaleform;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class SWFEspionage : SWFMovie {
	/// <summary>
	/// Localization keys for the train button label, sent as the second field of SetTrainData.
	/// </summary>
	private const string TRAIN_BUTTON_NO_SPY_CENTER = "TRAIN_BUTTON_NO_SPY_CENTER";
	private const string TRAIN_BUTTON_NO_CASH = "TRAIN_BUTTON_NO_CASH";
	private const string TRAIN_BUTTON_IN_PROGRESS = "TRAIN_BUTTON_IN_PROGRESS";
	private const string TRAIN_BUTTON_MAX_AGENTS = "TRAIN_BUTTON_MAX_AGENTS";
	private const string TRAIN_BUTTON_TRAIN_AGENT = "TRAIN_BUTTON_TRAIN_AGENT";

	/// <summary>
	/// Label, icon and tooltip keys for the hold action in an agent's action list; the disabled
	/// tooltip is used when the hold is not allowed.
	/// </summary>
	private const string SLEEP_AGENT_NAME = "FE_SPY_MISSION_HOLD_NAME";
	private const string SLEEP_ICON_PATH = "assets/espionage/icon_hide.png";
	private const string SLEEP_TOOLTIP_ID = "SPY_SLEEP_TOOLTIP_ID";
	private const string SLEEP_DISABLED_ID = "SPY_SLEEP_DISABLED_TOOLTIP_ID";

	private const string TRAIN_STATE_NAME = "FE_SPY_IN_TRAINING";
	private const string TRAIN_ICON_PATH = "assets/espionage/icon_training.png";
	private const string TRAIN_TOOLTIP_ID = "SPY_TRAIN_TOOLTIP_ID";

	private const string RECALL_AGENT_NAME = "RECALL_AGENT_NAME";
	private const string RECALL_ICON_PATH = "assets/espionage/icon_recall.png";
	public const string RECALL_TOOLTIP_ID = "SPY_RECALL_TOOLTIP_ID";
	public const string RECALL_DISABLED_ID = "SPY_RECALL_DISABLED_TOOLTIP_ID";

	private const string RELOCATE_AGENT_NAME = "RELOCATE_AGENT_NAME";
	private const string RELOCATE_ICON_PATH = "assets/espionage/icon_goto_colony.png";
	public const string RELOCATE_TOOLTIP_ID = "SPY_RELOCATE_TOOLTIP_ID";

	private const string MISSIONS_AGENT_NAME = "AGENT_MISSIONS_NAME";
	private const string MISSIONS_ICON_PATH = "assets/espionage/icon_missions.png";
	public const string MISSIONS_TOOLTIP_ID = "SPY_MISSIONS_TOOLTIP_ID";

	private const string NEGOTIATE_AGENT_NAME = "NEGOTIATE_AGENT_NAME";
	private const string NEGOTIATE_ICON_PATH = "assets/espionage/icon_negotiate.png";
	private const string NEGOTIATE_TOOLTIP_ID = "NEGOTIATE_SPY_TOOLTIP_ID_OWN";

	private const string DISMISS_ICON_PATH = "assets/espionage/icon_dismiss.png";
	private const string DISMISS_TOOLTIP_ID = "DISMISS_SPY_TOOLTIP_ID";
	/// <summary>
	/// Set by FillEspionageScreen and null before it; every handler except OnSpySelected
	/// dereferences it without a check, so the screen must be filled first.
	/// </summary>
	private UIStateEspionage currentUIState;
	/// <summary>
	/// Starts at 420 and is overwritten with the movie's width by OnResized.
	/// </summary>
	public float windowWidth = 420f;

	public SWFEspionage(string swfPath) : base(swfPath, ScaleModeType.SM_NoScale) {
	}

	public override SWFMouseButton AcceptMouseEvents() {
		return SWFMouseButton.ALL;
	}

	/// <summary>
	/// Registration here is paired with removal in OnRemoved; both skip the call when no Client
	/// exists.
	/// </summary>
	public override void OnAdded(UIState byState) {
		base.OnAdded(byState);
		if (Client.Get() != null) {
			Client.Get().RegisterMessageObserver<MessageOnSpyTrainingStarted>(this, -1);
		}
	}

	public override void OnRemoved(UIState byState) {
		base.OnRemoved(byState);
		if (Client.Get() != null) {
			Client.Get().UnregisterMessageObserver<MessageOnSpyTrainingStarted>(this, -1);
		}
	}

	public override void OnMessage(Message msg) {
		base.OnMessage(msg);
		// A new training job changes the agent list, the train button and the credits, so all
		// three are refreshed together.
		if (msg.IsType<MessageOnSpyTrainingStarted>()) {
			FillTrainData();
			FillAgentList();
			UIManager.Get().DispatchMessage<SWFEmpireTopBar>(new Message("UpdateEmpireCredits"));
		}
	}

	/// <summary>
	/// Order matters: FillGeneralInfo reads the cached state, and the other fills run only on an
	/// empty error key, so an error screen shows just the general info.
	/// </summary>
	public void FillEspionageScreen(List<SpyAgent> agents, int focusAgentID = -1) {
		currentUIState = UIManager.Get().GetState<UIStateEspionage>();
		string errorMessage = this.FillGeneralInfo(agents);
		if (errorMessage == string.Empty) {
			this.FillTrainData();
			this.FillAgentList();
			this.FillMissionList();
			this.FillSelectionInfo();
		}
	}

	/// <summary>
	/// Returns an error key, or an empty string when the screen can be shown. A lone live major
	/// civilization wins over a missing spy center; the spy center error needs both no center and
	/// zero agents, so a civ that lost its center still sees its agents. The movie gets the success
	/// flag, the prisoner flag and the key.
	/// </summary>
	public string FillGeneralInfo(List<SpyAgent> agents) {
		bool hasPrisoners = currentUIState.HasPrisoners;
		string errorMessage = string.Empty;
		if (Client.GetUniverse().LiveMajorCivs.Count() == 1) {
			errorMessage = "FE_NO_ENEMY_RACES";
		} else if (currentUIState.LocalCiv.GetSpyCenterLocation() == null && agents.Count == 0) {
			errorMessage = "FE_NO_SPY_CENTER";
		}
		CallSWFMethod("FillGeneralInfo", errorMessage == string.Empty, hasPrisoners, errorMessage);
		return errorMessage;
	}

	public void FillTrainData() {
		MajorCivilization player = currentUIState.LocalCiv;
		FlashString.Clear();
		// First field: the button is enabled only when training is possible, nothing is already
		// training and the agent is affordable.
		FlashString.Append(player.CanTrainAgents() && !player.IsTrainingAgent() && player.CanAffordAgent());

		if (player.CanTrainAgents()) {
			// Branch order sets the label priority: an ongoing training is reported before a lack
			// of credits.
			if (player.IsTrainingAgent()) {
				FlashString.Append(TRAIN_BUTTON_IN_PROGRESS);
			} else if (player.billionCredits < player.GetAgentTrainingCost()) {
				FlashString.Append(TRAIN_BUTTON_NO_CASH);
			} else {
				FlashString.Append(TRAIN_BUTTON_TRAIN_AGENT);
			}

		} else if (player.GetSpyCenterLocation() == null) {
			FlashString.Append(TRAIN_BUTTON_NO_SPY_CENTER);
		} else if (player.GetAgentCount() == player.GetMaxAgentCount()) {
			FlashString.Append(TRAIN_BUTTON_MAX_AGENTS);
		} else {
			FlashString.Append(string.Empty);
			Debug.LogError("Unhandled case for train agent button!");
		}

		FlashString.Append(player.GetAgentTrainingCost());
		int etaToNextAgent = player.GetETAToNextAgent();
		// An ETA of zero or less is shown as "-".
		if (etaToNextAgent > 0) {
			FlashString.Append(etaToNextAgent);
		} else {
			FlashString.Append("-");
		}
		FlashString.Append(player.GetStartingSpyLevel());
		// While an agent is in training it already uses agentIndex (see FillFutureAgent), so the
		// preview shows the next index. Example: agentIndex 3 while training gives index 4, name
		// AGENT_NAMES[4 % length] and portrait 4 % 15 + 1 = "5.png".
		int newAgentIndex;
		if (!player.IsTrainingAgent()) {
			newAgentIndex = player.agentIndex;
		} else {
			newAgentIndex = player.agentIndex + 1;
		}
		FlashString.Append(SpyAgent.AGENT_NAMES[newAgentIndex % SpyAgent.AGENT_NAMES.Length]);
		FlashString.Append(GetFullPortraitPath(player.race, (newAgentIndex % 15 + 1) + ".png"));
		CallSWFMethod("SetTrainData", FlashString.ToString());
	}

	/// <summary>
	/// The training placeholder, when present, is written before the real agents so it heads the
	/// list; the maximum agent count is sent alongside the list.
	/// </summary>
	public void FillAgentList() {
		MajorCivilization player = currentUIState.LocalCiv;
		FlashString.Clear();
		if (player.IsTrainingAgent()) {
			FillFutureAgent();
		}
		foreach (SpyAgent agent in player.GetSpyAgents()) {
			FillAgentData(agent);
		}
		// An empty entry follows the last agent record, as in the mission lists and action lists.
		FlashString.Append(string.Empty);
		CallSWFMethod("FillAgents", FlashString.ToString(), player.GetMaxAgentCount());
	}

	/// <summary>
	/// Writes a placeholder record with ID 0 in the same field order as FillAgentData;
	/// FillSelectionInfo treats agent ID 0 as this entry. Its action list holds only a
	/// cancel-training action, and its type field is 2 where real agents send 0 or 1.
	/// </summary>
	public void FillFutureAgent() {
		MajorCivilization player = currentUIState.LocalCiv;
		FlashString.PushStruct();
		FlashString.Append(0);
		string agentName = SpyAgent.AGENT_NAMES[player.agentIndex % SpyAgent.AGENT_NAMES.Length];
		FlashString.Append(agentName);
		FlashString.Append(GetFullPortraitPath(player.race, (player.agentIndex % 15 + 1) + ".png"));
		FlashString.Append(player.Name + ", " + Localization.Get().GetText(GetSpyStateLocalization(SpyState.Training)));
		FlashString.Append(player.GetETAToNextAgent());
		FlashString.Append(player.GetAgentTrainingProgress());
		FlashString.Append(player.GetNextTurnTrainingProgress());
		FlashString.Append(player.race.logo);
		FlashString.Append(player.race.color);
		FlashString.Append(true);
		FlashString.Append(false);
		FlashString.Append(player.GetStartingSpyLevel());
		FlashString.Append(0);
		// The outer struct is the action list; each inner struct holds the callback name, icon,
		// tooltip key and enabled flag.
		FlashString.PushStruct();
		FlashString.PushStruct();
		FlashString.Append("OnCancelTrainingClicked");
		FlashString.Append(DISMISS_ICON_PATH);
		FlashString.Append(DISMISS_TOOLTIP_ID);
		FlashString.Append(true);
		FlashString.PopStruct();
		FlashString.Append(string.Empty);
		FlashString.PopStruct();
		FlashString.Append(2);
		FlashString.Append("0");
		string spyStateLocalization = Localization.Get().GetText(GetSpyStateLocalization(SpyState.Training));
		FlashString.Append(spyStateLocalization);
		FlashString.Append(player.Name + "," + spyStateLocalization);
		FlashString.PopStruct();
	}

	/// <summary>
	/// Appends one agent record: ID, name, portrait, status line, state ETA and progress, local
	/// authority logo and colour, captive flag, level and level progress, an action list, a type
	/// flag, the level as text, the assignment and a location-plus-assignment string.
	/// </summary>
	public void FillAgentData(SpyAgent agent) {
		SpyState agentState = agent.GetAgentState();
		FlashString.PushStruct();
		FlashString.Append(agent.ID);
		FlashString.Append(agent.Name);
		FlashString.Append(GetFullPortraitPath(agent.Alegiance.race, agent.PortraitKey));
		// Captives show their state instead of a mission even when one is still assigned.
		if (agent.GetCurrentMission() != null && !agent.IsCaptive) {
			FlashString.Append(agent.GetLocationName() + ", " + Localization.Get().GetText(agent.GetCurrentMission().Name));
		} else {
			FlashString.Append(agent.GetLocationName() + ", " + Localization.Get().GetText(GetSpyStateLocalization(agentState)));
		}
		FlashString.Append(agent.GetStateETA());
		FlashString.Append(agent.GetStateProgress());
		FlashString.Append(agent.GetStateNextProgress());
		FlashString.Append(agent.GetLocalAuthority().logo);
		FlashString.Append(agent.GetLocalAuthority().color);
		FlashString.Append(true);
		FlashString.Append(agent.IsCaptive);
		FlashString.Append(agent.AgentLevel);
		FlashString.Append(agent.LvlProgress);
		FlashString.PushStruct();
		// Free agents get hold and recall actions and captives get negotiate; every agent gets
		// dismiss afterwards.
		if (!agent.IsCaptive) {
			// Hold needs an agent that takes orders, is outside territory held by its own race and
			// is not already sleeping; otherwise the disabled tooltip is shown.
			bool allowHoldAction = agent.CanReceiveOrders()
				&& agent.GetLocalAuthority() != agent.Alegiance.race
				&& !agent.IsSleeping;
			FlashString.PushStruct();
			FlashString.Append("OnHoldClicked");
			FlashString.Append(SLEEP_ICON_PATH);
			FlashString.Append(allowHoldAction ? SLEEP_TOOLTIP_ID : SLEEP_DISABLED_ID);
			FlashString.Append(allowHoldAction);
			FlashString.PopStruct();

			// Recall uses the same rule as hold minus the sleeping test, so a sleeping agent can
			// still be recalled.
			bool allowRecallAction = agent.CanReceiveOrders() && agent.GetLocalAuthority() != agent.Alegiance.race;
			FlashString.PushStruct();
			FlashString.Append("OnRecallClicked");
			FlashString.Append(RECALL_ICON_PATH);
			FlashString.Append(allowRecallAction ? RECALL_TOOLTIP_ID : RECALL_DISABLED_ID);
			FlashString.Append(allowRecallAction);
			FlashString.PopStruct();
		} else {
			FlashString.PushStruct();
			FlashString.Append("OnNegotiateClicked");
			FlashString.Append(NEGOTIATE_ICON_PATH);
			FlashString.Append(NEGOTIATE_TOOLTIP_ID);
			//can't negotiate when either empire refuses treaties
			FlashString.Append(!(bool)agent.Alegiance.GetRacialPerkValue("perk_diplomacy_repulse_treaties")
				&& (agent.GetLocationOwner() == null
				|| !(bool)agent.GetLocationOwner().GetRacialPerkValue("perk_diplomacy_repulse_treaties")));
			FlashString.PopStruct();
		}
		FlashString.PushStruct();
		FlashString.Append("OnDismissClicked");
		FlashString.Append(DISMISS_ICON_PATH);
		FlashString.Append(DISMISS_TOOLTIP_ID);
		// Dismiss is disabled only while the agent is in transit.
		FlashString.Append(!agent.InTransit);
		FlashString.PopStruct();
		FlashString.Append(string.Empty);
		FlashString.PopStruct();
		// Type flag: 0 for captives, 1 for free agents; FillFutureAgent sends 2 for the training
		// entry.
		if (agent.IsCaptive) {
			FlashString.Append(0);
		} else {
			FlashString.Append(1);
		}
		int agentLevel = agent.AgentLevel;
		FlashString.Append(agentLevel.ToString());
		string currentAssignment;
		// Unlike the status line above, this uses the current mission even for a captive.
		if (agent.GetCurrentMission() != null) {
			currentAssignment = Localization.Get().GetText(agent.GetCurrentMission().Name);
		} else {
			currentAssignment = Localization.Get().GetText(GetSpyStateLocalization(agentState));
		}
		FlashString.Append(currentAssignment);
		FlashString.Append(agent.GetLocationName() + "," + currentAssignment);
		FlashString.PopStruct();
	}

	/// <summary>
	/// Sends two sections, empire missions then colony missions. Each section has a header struct
	/// (logo or biome icon, colour, name), or an empty field when nothing is selected, followed by
	/// a mission list ended by an empty entry. Missions are taken from all serialized MissionType
	/// data, keeping only visible ones that target others, sorted by displayOrder.
	/// </summary>
	public void FillMissionList() {
		FlashString.Clear();

		MissionType[] empireMissions = SerializedData<MissionType>.ToArray().Where(mission => !mission.Effects.Contains(MissionEffect.Hide) && mission.Target == MissionTarget.Others && mission.LocationType == MissionLocationType.Empire).OrderBy(mission => mission.displayOrder).ToArray();
		if (currentUIState.SelectedEmpire != null) {
			FlashString.PushStruct();
			FlashString.Append(currentUIState.SelectedEmpire.race.logo);
			FlashString.Append(currentUIState.SelectedEmpire.race.color);
			FlashString.Append(currentUIState.SelectedEmpire.Name);
			FlashString.PopStruct();
		} else {
			FlashString.Append(string.Empty);
		}
		FlashString.PushStruct();
		foreach (MissionType mission in empireMissions) {
			FillMissionData(mission);
		}
		FlashString.Append(string.Empty);
		FlashString.PopStruct();

		MissionType[] colonyMissions = SerializedData<MissionType>.ToArray().Where(mission => !mission.Effects.Contains(MissionEffect.Hide) && mission.Target == MissionTarget.Others && mission.LocationType == MissionLocationType.Colony).OrderBy(mission => mission.displayOrder).ToArray();
		if (currentUIState.SelectedColony != null) {
			FlashString.PushStruct();
			FlashString.Append(currentUIState.SelectedColony.ColonizedPlanet.Biome.icon);
			FlashString.Append(currentUIState.SelectedEmpire.race.color);
			FlashString.Append(currentUIState.SelectedColony.ColonizedPlanet.Name);
			FlashString.PopStruct();
		} else {
			FlashString.Append(string.Empty);
		}
		FlashString.PushStruct();
		foreach (MissionType mission in colonyMissions) {
			FillMissionData(mission);
		}

		FlashString.Append(string.Empty);
		FlashString.PopStruct();
		this.CallSWFMethod("FillMissions", FlashString.ToString());
	}

	/// <summary>
	/// Appends key, name, thumbnail, risk level, length, an available flag and an is-current flag
	/// for one mission.
	/// </summary>
	public void FillMissionData(MissionType mission) {
		FlashString.PushStruct();
		FlashString.Append(mission.key);
		FlashString.Append(mission.Name);
		FlashString.Append(mission.Thumbnail);
		// Starts from the mission's base risk; only with a selected agent and a selected target
		// matching the mission's location type is it replaced by that agent's risk against the
		// empire ID or the colony planet ID.
		float risk = mission.RiskFactor;
		if (currentUIState.SelectedAgent != null) {
			if (mission.LocationType == MissionLocationType.Empire && currentUIState.SelectedEmpire != null) {
				risk = SpyAgent.GetMissionRisk(currentUIState.SelectedAgent, new AvailableAssignment(currentUIState.SelectedEmpire.ID, mission));
			} else if (mission.LocationType == MissionLocationType.Colony && currentUIState.SelectedColony != null) {
				risk = SpyAgent.GetMissionRisk(currentUIState.SelectedAgent, new AvailableAssignment(currentUIState.SelectedColony.ColonizedPlanet.ID, mission));
			}
		}
		FlashString.Append(GetRiskLevel(risk));
		FlashString.Append(mission.Length);
		// Unavailable without a selected agent or when the agent cannot take orders. Empire
		// missions need at least one eligible empire, then BasicIntelligence missions are open and
		// others need the agent infiltrated into an empire. Colony missions are open either for
		// InfiltrateGovernment missions with empire infiltration, or for any colony mission with
		// colony infiltration.
		if (currentUIState.SelectedAgent != null) {
			if (currentUIState.SelectedAgent.CanReceiveOrders() == false) {
				FlashString.Append(false);
			} else if (mission.LocationType == MissionLocationType.Empire && currentUIState.LocalCiv.GetEspionageEligibleEmpires().ToArray().Length > 0) {
				if (mission.Effects.Contains(MissionEffect.BasicIntelligence)) {
					FlashString.Append(true);
				} else if (currentUIState.SelectedAgent.GetInfiltratedEmpireID() != -1) {
					FlashString.Append(true);
				} else {
					FlashString.Append(false);
				}
			} else if (mission.LocationType == MissionLocationType.Colony) {
				if (currentUIState.SelectedAgent.GetInfiltratedEmpireID() != -1 && mission.Effects.Contains(MissionEffect.InfiltrateGovernment)) {
					FlashString.Append(true);
				} else if (currentUIState.SelectedAgent.GetInfiltratedColonyID() != -1) {
					FlashString.Append(true);
				} else {
					FlashString.Append(false);
				}
			} else {
				FlashString.Append(false);
			}
		} else {
			FlashString.Append(false);
		}
		if (currentUIState.SelectedAgent != null) {
			// Marks the mission the selected agent is currently running.
			FlashString.Append(currentUIState.SelectedAgent.GetCurrentMission() == mission);
		} else {
			FlashString.Append(false);
		}
		FlashString.PopStruct();
	}

	/// <summary>
	/// This method either fills up a mission brief for a specific agent or for the selected mission when no agent is selected
	/// Possible cases are as follows:
	/// - no agent is selected. If no mission is selected then display header otherwise display the mission brief for the selected mission
	/// - agents is selected.
	///		- if no mission is selected or the agent is in transit show the agents current assigment information.
	///		- if the agent has not changed his mission target since last update and he has a mission display assignent info
	///		- if the agent has changed his mission display mission brief
	/// </summary>
	public void FillSelectionInfo(int agentID = -1) {
		SpyAgent agent = currentUIState.SelectedAgent;
		MissionType selectedMission = currentUIState.SelectedMission;
		MajorCivilization defenderEmpire = currentUIState.SelectedEmpire;
		KnownColonyData defenderColony = currentUIState.SelectedColony;

		FlashString.Clear();
		// Agent ID 0 is the training placeholder from FillEspionageScreen's agent list; its fields
		// follow the same order as the agent branches below.
		if (agentID == 0) {
			//this is the spy in training
			MajorCivilization player = currentUIState.LocalCiv;
			FlashString.Append(SpyAgent.AGENT_NAMES[player.agentIndex % SpyAgent.AGENT_NAMES.Length]);
			FlashString.Append(player.GetStartingSpyLevel());
			FlashString.Append(0);
			FlashString.Append(GetFullPortraitPath(player.race, (player.agentIndex % SpyAgent.AGENT_NAMES.Length + 1) + ".png"));
			FlashString.Append(false);

			FlashString.Append(TRAIN_ICON_PATH);
			FlashString.Append(TRAIN_STATE_NAME);
			FlashString.Append("-");
			FlashString.Append(true);
			FlashString.Append(string.Empty);
			FlashString.Append(player.GetETAToNextAgent());
			FlashString.Append(player.GetAgentTrainingProgress());
			FlashString.Append(player.GetNextTurnTrainingProgress());

			FlashString.Append(false);
			FlashString.Append(string.Empty);

			FlashString.Append(false);
			FlashString.Append(false);
			FlashString.Append(player.race.color);
			FlashString.Append(player.Name);
			// Maintenance for the trainee's starting level: for starting level 3 this is
			// BASE_MAINTENANCE_COST + 2 * MAINTENANCE_FACTOR, and level 1 pays the base cost only.
			FlashString.Append(SpyAgent.BASE_MAINTENANCE_COST + (player.GetStartingSpyLevel() - 1) * SpyAgent.MAINTENANCE_FACTOR);
		} else if (agent == null && selectedMission == null && defenderEmpire == null && defenderColony == null) {
			FlashString.Append(string.Empty);
		} else {
			MissionType currentMission = null;
			MajorCivilization locationOwner = null;
			KnownColonyData locationOwnerColony = null;
			if (agent != null) {
				currentMission = agent.GetCurrentMission();
				locationOwner = agent.GetLocation() as MajorCivilization;
				// A location that is a CelestialBody is looked up among the colonies known to the
				// agent's civilization, and its owner replaces locationOwner; any other location
				// is tried as a MajorCivilization and is null otherwise.
				locationOwnerColony = agent.GetLocation() is CelestialBody ? agent.Alegiance.GetKnownColony(agent.GetLocation() as CelestialBody) : null;
				if (locationOwnerColony != null) {
					locationOwner = locationOwnerColony.Owner as MajorCivilization;
				}
				//Resumen del agente
				FlashString.Append(agent.Name);
				FlashString.Append(agent.AgentLevel);
				FlashString.Append(agent.LvlProgress);
				FlashString.Append(GetFullPortraitPath(agent.Alegiance.race, agent.PortraitKey));
				FlashString.Append(agent.IsCaptive);
				// && binds tighter than ||, so this reads as (no selected and no current mission)
				// or in transit or captive; transit and captivity always show the state view.
				if (selectedMission == null && currentMission == null || agent.InTransit || agent.IsCaptive) {
					//no mission selected and the agent has no mission assigned
					SpyState agentState = agent.GetAgentState();
					FlashString.Append(GetSpyStateIcon(agentState));
					FlashString.Append(GetSpyStateLocalization(agentState));
					// -1 fills the risk slot, the same value GetRiskLevel gives for negative risk.
					FlashString.Append(-1);
					FlashString.Append(agent.InTransit || agent.IsCaptive ? true : false);
					FlashString.Append(GetSpyStateDescription(agentState));
					// Captives show an ETA of 0; the experience slot below holds an empty string
					// for them and 0 for others.
					FlashString.Append(agent.IsCaptive ? 0 : agent.GetStateETA());
					FlashString.Append(agent.GetStateProgress());
					FlashString.Append(agent.GetStateNextProgress());
					FlashString.Append(false);
					if (agent.IsCaptive) {
						FlashString.Append(string.Empty);
					} else {
						FlashString.Append(0);
					}
					FlashString.Append(false);
					FlashString.Append(false);
				} else if (selectedMission == null || (selectedMission == currentMission && defenderEmpire == locationOwner && defenderColony == locationOwnerColony)) {
					//target of mission unchanged
					//Resumen de asignación actual
					FlashString.Append(currentMission.Icon);
					FlashString.Append(currentMission.Name);
					// Missions targeting the agent's own side show "-" instead of a risk level.
					if (agent.CurrentAssignment.MissionType != null && agent.CurrentAssignment.MissionType.Target == MissionTarget.Self) {
						FlashString.Append("-");
					} else {
						FlashString.Append(GetRiskLevel(agent.CurrentAssignment.GetMissionRisk()));
					}
					FlashString.Append(true);
					FlashString.Append(currentMission.Description);
					FlashString.Append(agent.GetStateETA());
					FlashString.Append(agent.GetStateProgress());
					FlashString.Append(agent.GetStateNextProgress());
					FlashString.Append(currentMission.ProvidesInfiltration);
					// Experience is the reward times the owner's modifier, with at most two
					// decimals: 10 * 1.25 gives "12.5".
					FlashString.Append((currentMission.ExperienceReward * agent.Alegiance.GetSpyExperienceModifier()).ToString("0.##"));
					FlashString.Append(false);
					FlashString.Append(false);
				} else if (selectedMission != null) {
					// Any other selection means a new mission or target is proposed, so its brief
					// is shown.
					FillSelectedMissionBrief(selectedMission);
				}
			} else {//no spy selected
				// Without an agent the five header fields are sent empty.
				FlashString.Append(string.Empty);//agentName
				FlashString.Append(string.Empty);//level
				FlashString.Append(string.Empty);//progress
				FlashString.Append(string.Empty);//agentImage
				FlashString.Append(string.Empty);//is captive
				if (selectedMission == null) {
					FlashString.Append(string.Empty);//stateIcon
					FlashString.Append(string.Empty);//state name
					FlashString.Append(string.Empty);//risk
					FlashString.Append(string.Empty);//state description
					FlashString.Append(string.Empty);//eta
					FlashString.Append(string.Empty);//progress
					FlashString.Append(string.Empty);//next progress
					FlashString.Append(string.Empty);//provides infiltration
					FlashString.Append(string.Empty);//exp gain
					FlashString.Append(string.Empty);
					FlashString.Append(false);
					FlashString.Append(false);
				}else {
					//no agent selected but there is a mission selected -> fill selected mission brief
					FillSelectedMissionBrief(selectedMission);
				}
				FlashString.Append(string.Empty);
			}
			// Target shown: a selected colony first, then a selected empire, then the agent's
			// current colony target, otherwise two empty fields.
			if (defenderColony != null) {
				FlashString.Append(defenderColony.Owner.race.color);
				FlashString.Append(defenderColony.ColonizedPlanet.Name);
			} else if (defenderEmpire != null) {
				FlashString.Append(defenderEmpire.race.color);
				FlashString.Append(defenderEmpire.Name);
			} else if (agent != null && agent.CurrentColonyTarget != null) {
				FlashString.Append(((Planet)agent.CurrentColonyTarget).Colony.Owner.race.color);
				FlashString.Append(((Planet)agent.CurrentColonyTarget).Name);
			} else {
				FlashString.Append(string.Empty);
				FlashString.Append(string.Empty);
			}
			// Maintenance cost is shown only for a selected agent.
			FlashString.Append(agent != null ? agent.GetMaintenanceCost().ToString() : string.Empty);
		}
		this.CallSWFMethod("FillMissionBrief", FlashString.ToString());
	}

	/// <summary>
	/// Appends twelve fields into the current buffer without clearing it, in the slot order of
	/// FillSelectionInfo's state and assignment views. The ETA slot carries the mission length and
	/// both progress slots are 0; risk is worked out as in FillMissionData.
	/// </summary>
	private void FillSelectedMissionBrief(MissionType selectedMission) {
		FlashString.Append(selectedMission.Icon);
		FlashString.Append(selectedMission.Name);
		float risk = selectedMission.RiskFactor;
		if (currentUIState.SelectedAgent != null) {
			if (selectedMission.LocationType == MissionLocationType.Empire && currentUIState.SelectedEmpire != null) {
				risk = SpyAgent.GetMissionRisk(currentUIState.SelectedAgent, new AvailableAssignment(currentUIState.SelectedEmpire.ID, selectedMission));
			} else if (selectedMission.LocationType == MissionLocationType.Colony && currentUIState.SelectedColony != null) {
				risk = SpyAgent.GetMissionRisk(currentUIState.SelectedAgent, new AvailableAssignment(currentUIState.SelectedColony.ColonizedPlanet.ID, selectedMission));
			}
		}
		FlashString.Append(GetRiskLevel(risk));
		FlashString.Append(false);
		FlashString.Append(selectedMission.Description);
		FlashString.Append(selectedMission.Length);
		FlashString.Append(0);
		FlashString.Append(0);
		FlashString.Append(selectedMission.ProvidesInfiltration);
		// The risk variable is reused here for the experience gain; without a selected agent the
		// local empire's modifier is used.
		risk = selectedMission.ExperienceReward * (currentUIState.SelectedAgent != null ? currentUIState.SelectedAgent.Alegiance : currentUIState.LocalCiv).GetSpyExperienceModifier();
		FlashString.Append(risk.ToString("0.##"));
		// The last two flags tell the movie whether the order and change-target buttons are
		// usable.
		FlashString.Append(currentUIState.CanGiveOrder());
		FlashString.Append(currentUIState.CanChangeTarget());
	}

	public void OnBtnBackClicked() {
		currentUIState.OnEscape();
	}

	/// <summary>
	/// This and the other click handlers play the shared SPY_ACTION sound and forward to the UI
	/// state, which performs the action.
	/// </summary>
	public void OnTrainSpyClicked() {
		AudioManager.Ref.Play("SPY_ACTION");
		currentUIState.OnTrainSpy();
	}
	
	public void OnCancelTrainingClicked() {
		AudioManager.Ref.Play("SPY_ACTION");
		currentUIState.OnCancelTraining();
	}

	public void OnBtnViewCapturedClicked() {
		AudioManager.Ref.Play("SPY_ACTION");
		currentUIState.OpenCapturedAgents();
	}

	/// <summary>
	/// The mission list is refilled first because mission risk and availability depend on the
	/// selected agent; agent ID 0 selects the training entry.
	/// </summary>
	public void SetSelectedSpy(int agentID) {
		this.FillMissionList();
		this.FillSelectionInfo(agentID);
		this.CallSWFMethod("SelectSpy", agentID);
	}

	/// <summary>
	/// The only handler that checks currentUIState; without it the selection is dropped and a
	/// warning is logged.
	/// </summary>
	public void OnSpySelected(int spyId) {
		if (currentUIState != null) {
			currentUIState.OnAgentSelected(spyId);
		} else {
			Debug.LogWarning("Unable to find UIStateEspionage in order to select a spy");
		}
	}

	public void OnHoldClicked() {
		AudioManager.Ref.Play("SPY_ACTION");
		currentUIState.OrderHold();
	}

	public void OnRecallClicked() {
		AudioManager.Ref.Play("SPY_ACTION");
		currentUIState.OrderRecall();
	}

	public void OnDismissClicked() {
		AudioManager.Ref.Play("SPY_ACTION");
		currentUIState.DismissAgent();
	}

	public void OnNegotiateClicked() {
		AudioManager.Ref.Play("SPY_ACTION");
		currentUIState.NegotiateCaptive();
	}

	public void OnMissionSelected(string missionKey) {
		AudioManager.Ref.Play("SPY_ACTION");
		currentUIState.OnMissionSelected(missionKey);
		// Once the UI state allows the target to change, choosing a mission moves straight into
		// target selection.
		if (currentUIState.CanChangeTarget()) {
			this.OnChangeTargetClicked();
		}
	}

	public void OnStartMissionClicked() {
		AudioManager.Ref.Play("SPY_ACTION");
		currentUIState.OrderStartMission();
	}

	public void OnChangeTargetClicked() {
		currentUIState.ChooseMissionTarget();
	}

	public void OnResized(double width) {
		this.windowWidth = (float)width;
	}

	/// <summary>
	/// Builds "assets/advisor/&lt;filename&gt;/spy_portrait/&lt;filename&gt;&lt;key&gt;"; filename
	/// "x" with key "5.png" gives "assets/advisor/x/spy_portrait/x5.png".
	/// </summary>
	private string GetFullPortraitPath(RaceType race, string portraitKey) {
		return "assets/advisor/" + race.filename + "/spy_portrait/" + race.filename + portraitKey;
	}

	/// <summary>
	/// Returns a localization key; states without a case fall back to the enum name.
	/// FillSelectionInfo sends this key unlocalized, while the agent lists localize it first.
	/// </summary>
	private string GetSpyStateLocalization(Backend.Espionage.SpyState state) {
		switch (state) {
			case SpyState.Training:
				return TRAIN_STATE_NAME;
			case SpyState.Unassigned:
				return "FE_WAITING_ORDERS";
			case SpyState.Sleeping:
				return "FE_SLEEPING";
			case SpyState.InTransit:
				return "FE_SPY_IN_TRANSIT";
			case SpyState.Captured:
				return "FE_CAPTIVE";
			default:
				return state.ToString();
		}
	}

	/// <summary>
	/// States without a case return the enum name, not an icon path.
	/// </summary>
	private string GetSpyStateIcon(Backend.Espionage.SpyState state) {
		string espionagePath = "assets/espionage/";
		switch (state) {
			case SpyState.Training:
				return espionagePath + "icon_training.png";
			case SpyState.Unassigned:
				return espionagePath + "icon_idle.png";
			case SpyState.Sleeping:
				return espionagePath + "icon_hide.png";
			case SpyState.InTransit:
				return espionagePath + "icon_travelling.png";
			case SpyState.Captured:
				return espionagePath + "icon_captive.png";
			default:
				return state.ToString();
		}
	}
	
	/// <summary>
	/// Training and Captured have no case here, so they fall back to the enum name.
	/// </summary>
	private string GetSpyStateDescription(SpyState currentState) {
		switch (currentState) {
			case SpyState.Unassigned:
				return "FE_WAITING_ORDERS_DESCRIPTION";
			case SpyState.Sleeping:
				return "FE_SPY_MISSION_HOLD_DESCRIPTION";
			case SpyState.InTransit:
				return "FE_IN_TRANSIT_DESCRIPTION";
			default:
				return currentState.ToString();
		}
	}

	/// <summary>
	/// ReturnType has to match the Rango object from EspionageScreen.as -> private function GetRiskLevel
	/// </summary>
	public int GetRiskLevel(float riskFactor) {
		// Lower bounds are inclusive: 0.1 gives 1, 0.25 gives 2, 0.6 and above give 4.
		if (riskFactor < 0) {
			return -1; //Negative Risk (impossible missions)
		} else if (riskFactor < 0.1f) {
			return 0;
		} else if (riskFactor < 0.2f) {
			return 1;
		} else if (riskFactor < 0.3f) {
			return 2;
		} else if (riskFactor < 0.6f) {
			return 3;
		} else {
			return 4;
		}
	}

	/// <summary>
	/// Only the espionage close widget is accepted as a tutorial focus target.
	/// </summary>
	public bool IsValidWidgetKeyToFocus(string key) {
		if (key == "stage_close_espionage") {
			return true;
		}
		return false;
	}

	public void StartGuidedTutorial(MessageGuidedTutorial msgGuidedTutorial) {
		// The focused widget key is sent first, then a struct with the key, a bullet offset and
		// the localized title and description.
		FlashString.Clear();
		FlashString.Append(msgGuidedTutorial.widgetToFocusKey);
		FlashString.PushStruct();
		FlashString.Append(msgGuidedTutorial.widgetToFocusKey);
		FlashString.Append(1);//bullets offset center
		FlashString.Append(Localization.Get().GetText(msgGuidedTutorial.keyHelpTitle));
		FlashString.Append(Localization.Get().GetText(msgGuidedTutorial.keyHelpDescription));
		FlashString.PopStruct();
		CallSWFMethod("SetTutorialState", FlashString.ToString());
	}

	public void DisableGuidedTutorial() {
		this.CallSWFMethod("DisabledTutorial");
	}

	public override void OnUpdate() {
		base.OnUpdate();
		// Only while visible and on the human player's turn; the input event is marked handled
		// before escaping so other handlers do not also react, and escape goes to whichever UI
		// state is current.
		if (this.AcceptMouseEvents() != SWFMouseButton.NONE && this.Visible && VelnotoGame.Get().IsHumanPlayersTurn
			&& GameInput.Get().OnUCPEvent("SWFEspionage::OnUpdate")) {
				GameInput.Get().setUCPEventHandled();
				UIManager.Get().GetCurrentState().OnEscape();
		}
	}
}
