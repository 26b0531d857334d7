/*
 * Tracks one civilization's spy operation against a known colony or a whole empire and moves it
 * forward once per turn. OnTurn picks a default mission type when none is set, rechecks that a
 * colony mission can still run, counts remainingTurns down, and then resolves the turn. A foil
 * happens when the count reaches turnOfFail. Success happens when it reaches zero, and effects are
 * applied every turn once it goes negative. Removing the last agent cancels the mission with its
 * allegiance, colony and target empire, then deletes it. The fate of captured spies arrives as
 * kill or release game actions through RunAction. The static tuning values are shared by every
 * mission and are overwritten from a YAML mapping.
 */
using System;
using QiHe.Yaml.Grammar;
using System.Collections.Generic;
using System.Linq;
using Backend;
using Backend.Achievements;
using Backend.Civilizations;
using Backend.Core;
using Backend.Galaxy;
using Backend.Notifications;
using UnityEngine;

namespace Backend.Espionage
{
	[GameData]
	public class Mission : ObjectBase, IActionHandler
	{
		/// <summary>
		/// Shared by all missions and replaced by DeSerializeGlobalMapping when its key is present.
		/// </summary>
		public static int BASE_DEFENSE_POINTS = 20;

		public const string MISSION_AGENT_RELEASED_DESCRIPTION = "ALLY_SPY_DISCOVERED_DEPORTED";

		public const string MISSION_AGENT_EXECUTED_DESCRIPTION = "ALLY_SPY_DISCOVERED_KILLED";

		public const string MISSION_AGENT_CAPTURED_DESCRIPTION = "ALLY_SPY_DISCOVERED_CAPTURED";

		public const string MISSION_FOILED_DESCRIPTION = "ENEMY_SPY_DISCOVERED_POPUP_LINE_1";

		/// <summary>
		/// AddAgent refuses a new agent once the count equals this value, so with the default of 1
		/// a mission holds only its starting agent.
		/// </summary>
		public static int MAX_AGENTS_PER_MISSION = 1;

		/// <summary>
		/// In GetMissionRisk this scales the agent's offensive rating before it is subtracted from
		/// the target's security.
		/// </summary>
		public static float BASE_SECURITY_FACTOR = 1f;

		public MajorCivilization alegiance;

		public KnownColonyData target;

		public List<SpyAgent> assignedAgents = new List<SpyAgent>();

		private MissionType missionType;

		/// <summary>
		/// SetMissionType sets this to MissionTypeLength, and OnTurn decrements it while it is zero
		/// or more. A length of 3 goes 3→2→1→0, and success comes on the third turn. A length of 0
		/// drops straight to -1, and from then on ApplyEffects runs every turn.
		/// </summary>
		public int remainingTurns;

		public bool isFoiled;

		/// <summary>
		/// This is the remainingTurns value at which OnTurn foils the mission; -1 disables it. For
		/// example, with length 5 and turnOfFail 2, the counts run 4, 3, 2, and the mission is
		/// foiled on the third turn, before success is reached.
		/// </summary>
		public int turnOfFail = -1;

		/// <summary>
		/// Both constructors set this. It stays null for a colony whose owner is not a
		/// MajorCivilization, and ApplyEffects and OnMissionFoiled dereference it.
		/// </summary>
		private MajorCivilization targetEmpire;

		/// <summary>
		/// Queued types that OnMissionSucceded tries to switch to after a success.
		/// </summary>
		public List<MissionType> longTermGoals = new List<MissionType>();

		public MissionType MissionType
		{
			get
			{
				return missionType;
			}
			set
			{
				missionType = value;
			}
		}

		/// <summary>
		/// Scales the type's Length by the allegiance modifier and floors the result, with a
		/// minimum of 1 for any positive length. Length 5 with modifier 0.75 gives 3; length 1 with
		/// modifier 0.5 floors to 0 and is raised to 1. A null or zero length gives 0.
		/// </summary>
		public int MissionTypeLength
		{
			get
			{
				if (MissionType != null && MissionType.Length > 0)
				{
					return Math.Max(1, (int)Math.Floor((double)(MissionType.Length * alegiance.GetMissionLengthModifier())));
				}
				return 0;
			}
		}

		/// <summary>
		/// Starts true. SetMissionType sets it again whenever a non-null type is assigned against
		/// another empire.
		/// </summary>
		public bool IsDirty
		{
			get
			{
				return isDirty;
			}
			set
			{
				isDirty = value;
			}
		}

		private bool isDirty = true;

		public MajorCivilization TargetEmpire
		{
			get
			{
				// Falls back to the colony owner when no empire was stored at construction.
				return targetEmpire != null ? targetEmpire : target.owner as MajorCivilization;
			}
		}

		public MissionType lastExecutedMission;

		public Mission()
		{
		}

		public Mission(KnownColonyData target, SpyAgent startingAgent) : base(startingAgent.universe)
		{
			this.target = target;
			targetEmpire = target.Owner as MajorCivilization;
			assignedAgents.Add(startingAgent);
			alegiance = startingAgent.Alegiance;
		}

		/// <summary>
		/// Empire-wide mission: target stays null, so every colony-specific branch in this class is
		/// skipped.
		/// </summary>
		public Mission(MajorCivilization target, SpyAgent startingAgent) : base(startingAgent.universe)
		{
			targetEmpire = target;
			assignedAgents.Add(startingAgent);
			alegiance = startingAgent.Alegiance;
		}

		/// <summary>
		/// Logs and ignores an agent from another civilization, or one added when the mission is
		/// full.
		/// </summary>
		public void AddAgent(SpyAgent newAgent)
		{
			if (newAgent.Alegiance != alegiance)
			{
				Debug.LogError("Attempting to assign an agent to a mission that belongs to a different civilization, joint efforts are not supported!");
				return;
			}
			if (assignedAgents.Count == MAX_AGENTS_PER_MISSION)
			{
				Debug.LogError("Attempting to assign more agents than the mission can support");
				return;
			}
			assignedAgents.Add(newAgent);
		}

		public void AbortMission()
		{
			lastExecutedMission = null;
			// Walks backwards because RemoveAgent shrinks the list. Removing the final agent also
			// cancels and deletes the mission.
			for (int i = assignedAgents.Count - 1; i >= 0; i--)
			{
				RemoveAgent(assignedAgents[i]);
			}
			if (target != null)
			{
				universe.DispatchMessage(new MessageOnPlanetSpiesChanged(target.ColonizedPlanet.PlanetBase, alegiance));
			}
		}

		/// <summary>
		/// Clears the agent's assignment even when it was not in the list. When the list becomes
		/// empty, the mission detaches from its allegiance, colony and target empire, then deletes
		/// itself.
		/// </summary>
		public void RemoveAgent(SpyAgent removal)
		{
			if (!assignedAgents.Remove(removal))
			{
				Debug.LogError("Attempting to remove an agent that is not assigned to the mission!");
			}
			removal.CurrentAssignment = null;
			if (assignedAgents.Count == 0)
			{
				alegiance.OnMissionCancelled(this);
				if (target != null)
				{
					if (target.ColonyBase != null)
					{
						target.ColonyBase.OnMissionCancelled(this);
					}
					target.ActiveMissions.Remove(this);
				}
				if (targetEmpire != null)
				{
					targetEmpire.OnMissionCancelled(this);
				}
				Delete();
			}
		}

		internal override void OnTurn()
		{
			// A foiled mission stays frozen until its agents are handled through RunAction.
			if (isFoiled)
			{
				return;
			}
			// Reached after OnColonyDestroyed or OnEmpireDestroyed clear the list directly. Unlike
			// RemoveAgent, this path notifies only the colony side, not the allegiance or target
			// empire.
			if (assignedAgents.Count == 0)
			{
				Delete();
				if (target != null)
				{
					if (target.ColonyBase != null)
					{
						target.ColonyBase.OnMissionCancelled(this);
					}
					target.ActiveMissions.Remove(this);
				}
				return;
			}
			// Default order when idle: repeat the last non-infiltration mission, run
			// counter-espionage inside its own empire, hide at a colony, hide at an empire, and
			// otherwise abort.
			if (MissionType == null)
			{
				if (lastExecutedMission != null)
				{
					SetMissionType(lastExecutedMission);
				}
				else if (alegiance == targetEmpire)
				{
					SetMissionType(SerializedData<MissionType>.Get("counter_espionage"));
				}
				else if (target != null)
				{
					SetMissionType(SerializedData<MissionType>.Get("hide"));
				}
				else if (targetEmpire != null)
				{
					SetMissionType(SerializedData<MissionType>.Get("hide_empire"));
				}
				else
				{
					AbortMission();
					return;
				}
			}
			if (MissionType == null)
			{
				Debug.LogError(alegiance.Name + " " + assignedAgents[0].Name + " is idle at " + assignedAgents[0].GetLocationName() + " and should have been given an order");
				return;
			}
			// Only colony missions are rechecked here; empire missions are not revalidated each
			// turn.
			if (target != null && !MissionType.CanPerformMission(alegiance, target.ColonyBase))
			{
				AbortMission();
				return;
			}
			// The foil test comes first, so a matching turnOfFail wins over success. A negative
			// count means effects are reapplied every turn.
			if (remainingTurns >= 0)
			{
				remainingTurns--;
			}
			if (turnOfFail == remainingTurns && turnOfFail != -1)
			{
				OnMissionFoiled();
			}
			else if (remainingTurns < 0)
			{
				ApplyEffects();
			}
			else if (remainingTurns == 0)
			{
				OnMissionSucceded();
			}
		}

		/// <summary>
		/// Appends one report notification for each effect other than StealTech, so a type with two
		/// such effects appends two. The local owner gets a debriefing unless the type steals tech,
		/// sabotages a building or assassinates. Effects are then applied and each agent is told of
		/// the success.
		/// </summary>
		private void OnMissionSucceded()
		{
			if (!MissionType.ProvidesInfiltration)
			{
				lastExecutedMission = MissionType;
			}
			foreach (MissionEffect effect in MissionType.Effects)
			{
				if (effect != MissionEffect.StealTech)
				{
					alegiance.AppendNotification(new NotificationEspionageReport(this, string.Empty, string.Empty, -1), -1);
				}
				if (effect == MissionEffect.BasicIntelligence)
				{
					alegiance.OnAchievementEvent(AchievementEventType.ACQUIRE_DATA, 1);
				}
				if (target != null && effect == MissionEffect.InciteRevolt && !target.Owner.race.isCustom && target.Owner.race.key == "race_darlok")
				{
					alegiance.OnAchievementEvent(AchievementEventType.INCITE_REVOLT_DARLOK, 1);
				}
			}
			// Debriefing data is filled only for basic intelligence and holds the agent name,
			// mission name and target empire name in that order.
			if (alegiance.IsLocal(true) && !MissionType.Effects.Contains(MissionEffect.StealTech) && !MissionType.Effects.Contains(MissionEffect.SabotageBuilding) && !MissionType.Effects.Contains(MissionEffect.Assassination))
			{
				object[] debriefingData = null;
				if (missionType.Effects.Contains(MissionEffect.BasicIntelligence))
				{
					debriefingData = new object[] { assignedAgents[0].Name, MissionType.Name, TargetEmpire.Name };
				}
				universe.DispatchMessage(new MessageMissionDebriefing(assignedAgents[0], this, MessageMissionDebriefing.MissionOutcome.Success, debriefingData));
			}
			ApplyEffects();
			if (target != null)
			{
				if (!target.Owner.race.isCustom && target.Owner.race.key == "race_humans")
				{
					alegiance.OnAchievementEvent(AchievementEventType.SPY_ON_HUMAN, 1);
				}
			}
			else if (targetEmpire != null && !targetEmpire.race.isCustom && targetEmpire.race.key == "race_humans")
			{
				alegiance.OnAchievementEvent(AchievementEventType.SPY_ON_HUMAN, 1);
			}
			if (MissionType != null && MissionType.Length > 0 && MissionType.Target == MissionTarget.Others)
			{
				alegiance.tutorials.ShowAdvice("advice_spy_result");
			}
			for (int i = 0; i < assignedAgents.Count; i++)
			{
				assignedAgents[i].OnMissionSuccessfull(MissionType);
			}
			// SetMissionType does nothing when the queued type equals the current one, and it
			// clears longTermGoals when the type differs.
			if (longTermGoals.Count != 0 && IsAssignmentValid(longTermGoals.First()))
			{
				SetMissionType(longTermGoals.First());
			}
			else
			{
				longTermGoals.Clear();
				MissionType = null;
				alegiance.ReportIdleAgents();
			}
		}

		/// <summary>
		/// Called on success and on every turn of an ongoing mission. It notifies both
		/// civilizations, and on the target's own client it shows a victim message for colony
		/// sabotage, population or revolt effects, or for empire research sabotage.
		/// </summary>
		private void ApplyEffects()
		{
			alegiance.OnMissionSucceded(this);
			targetEmpire.OnMissionCompleted(this);
			if (!universe.IsServer && targetEmpire.IsLocal(true))
			{
				if (missionType.LocationType == MissionLocationType.Colony)
				{
					if (target != null)
					{
						if (MissionType.Effects.Contains(MissionEffect.SabotageDiplomacy) || MissionType.Effects.Contains(MissionEffect.ReducePopulation) || MissionType.Effects.Contains(MissionEffect.InciteRevolt))
						{
							universe.DispatchMessage(new MessageEnemyMissionVictim(target.ColonyBase, MissionType, null));
						}
					}
				}
				else if (missionType.LocationType == MissionLocationType.Empire && targetEmpire != null && MissionType.Effects.Contains(MissionEffect.SabotateResearch))
				{
					universe.DispatchMessage(new MessageEnemyMissionVictim(targetEmpire, MissionType, null));
				}
			}
		}

		/// <summary>
		/// Sets isFoiled so later turns return early. On the owner's client it builds a failure
		/// debriefing whose extra info holds the agent name, mission name, target owner name and
		/// planet name (empty for empire missions). Then the target empire is notified and every
		/// agent is marked captured.
		/// </summary>
		public void OnMissionFoiled()
		{
			lastExecutedMission = null;
			isFoiled = true;
			alegiance.AppendNotification(new NotificationMissionFoiled(this), -1);
			if (!universe.IsServer && alegiance.IsLocal(true))
			{
				MessageMissionDebriefing debriefing = new MessageMissionDebriefing(assignedAgents[0], this, MessageMissionDebriefing.MissionOutcome.Failed, null);
				debriefing.additionalInfo.Add(assignedAgents[0].Name);
				debriefing.additionalInfo.Add(MissionType.Name);
				debriefing.additionalInfo.Add(target != null ? target.Owner.Name : targetEmpire.Name);
				debriefing.additionalInfo.Add(target != null ? target.ColonizedPlanet.Name : string.Empty);
				universe.DispatchMessage(debriefing);
				if (target != null)
				{
					universe.DispatchMessage(new MessageOnPlanetSpiesChanged(target.ColonizedPlanet.PlanetBase, alegiance));
				}
			}
			targetEmpire.OnMissionFoiled(this);
			for (int i = 0; i < assignedAgents.Count; i++)
			{
				assignedAgents[i].OnAgentCaptured();
			}
		}

		/// <summary>
		/// Returns -1 with no type. Ongoing missions with a negative count report 0.
		/// </summary>
		public int GetETA()
		{
			if (MissionType == null)
			{
				return -1;
			}
			return Math.Max(0, remainingTurns);
		}

		/// <summary>
		/// A type that provides infiltration is refused unless the first agent is already
		/// infiltrated. Colony types are checked against the colony, empire types against
		/// targetEmpire, and any other location type is invalid.
		/// </summary>
		public bool IsAssignmentValid(MissionType type)
		{
			if (type.ProvidesInfiltration && !assignedAgents[0].IsInfiltrated)
			{
				return false;
			}
			if (type.LocationType == MissionLocationType.Colony)
			{
				return type.CanPerformMission(alegiance, target.ColonyBase);
			}
			if (type.LocationType == MissionLocationType.Empire)
			{
				return type.CanPerformMission(alegiance, targetEmpire);
			}
			return false;
		}

		/// <summary>
		/// The planet is read before the list is cleared. Only agents with TravelETA 0 are killed;
		/// agents still travelling are just dropped from the list. The mission is not deleted here,
		/// and the next OnTurn removes it because it has no agents.
		/// </summary>
		internal void OnColonyDestroyed()
		{
			Planet planet = target.ColonizedPlanet.PlanetBase;
			if (assignedAgents.Count > 0)
			{
				alegiance.AppendNotification(new NotificationSpyLost(universe, assignedAgents[0]), -1);
			}
			for (int i = assignedAgents.Count - 1; i >= 0; i--)
			{
				if (assignedAgents[i].TravelETA == 0)
				{
					assignedAgents[i].KillAgent();
				}
			}
			assignedAgents.Clear();
			universe.DispatchMessage(new MessageOnPlanetSpiesChanged(planet, alegiance));
			MissionType = null;
		}

		/// <summary>
		/// Same teardown as for a lost colony, minus the planet refresh.
		/// </summary>
		public void OnEmpireDestroyed()
		{
			if (assignedAgents.Count > 0)
			{
				alegiance.AppendNotification(new NotificationSpyLost(universe, assignedAgents[0]), -1);
			}
			for (int i = assignedAgents.Count - 1; i >= 0; i--)
			{
				if (assignedAgents[i].TravelETA == 0)
				{
					assignedAgents[i].KillAgent();
				}
			}
			assignedAgents.Clear();
			MissionType = null;
		}

		/// <summary>
		/// Handles the captor's choice for a foiled mission, which is looked up by the action's ID.
		/// Kill and release both show the owner a failure debriefing with the agents' fate. Kill
		/// then kills the agents, tells the AI owner on the server and awards the captor KILL_SPY.
		/// Release makes the agents retreat and awards DEPORT_SPY.
		/// </summary>
		public void RunAction(GameAction action)
		{
			switch (action.actionType)
			{
				case ActionType.KillSpies:
				{
					ActionKillSpies killAction = action as ActionKillSpies;
					Mission mission = universe.GetObject(killAction.missionID) as Mission;
					if (!universe.IsServer && mission.alegiance.IsLocal(true))
					{
						MessageMissionDebriefing debriefing = new MessageMissionDebriefing(mission.assignedAgents[0], mission, MessageMissionDebriefing.MissionOutcome.Failed, new object[0]);
						debriefing.SetAgentsFate(true);
						debriefing.additionalInfo.Add(assignedAgents[0].Name);
						debriefing.additionalInfo.Add(MissionType.Name);
						debriefing.additionalInfo.Add(target != null ? target.Owner.Name : targetEmpire.Name);
						debriefing.additionalInfo.Add(target != null ? target.ColonizedPlanet.Name : string.Empty);
						universe.DispatchMessage(debriefing);
					}
					for (int i = assignedAgents.Count - 1; i >= 0; i--)
					{
						assignedAgents[i].KillAgent();
						if (alegiance.IsLocal(true) && mission.target != null)
						{
							Planet planet = mission.target.ColonizedPlanet.PlanetBase;
							universe.DispatchMessage(new MessageOnPlanetSpiesChanged(planet, mission.alegiance));
						}
					}
					MajorCivilization captor = mission.TargetEmpire;
					captor.OnPrisonerHandled(alegiance, this);
					if (universe.IsServer && mission.alegiance.HasAIPlayer())
					{
						universe.GetAIPlayerFor(mission.alegiance).OnMissionFoiledSpiesKilled(mission);
					}
					mission.TargetEmpire.OnAchievementEvent(AchievementEventType.KILL_SPY, 1);
					break;
				}
				case ActionType.ReleaseSpies:
				{
					ActionReleaseSpies releaseAction = action as ActionReleaseSpies;
					Mission mission = universe.GetObject(releaseAction.missionID) as Mission;
					if (!universe.IsServer && mission.alegiance.IsLocal(true))
					{
						MessageMissionDebriefing debriefing = new MessageMissionDebriefing(mission.assignedAgents[0], mission, MessageMissionDebriefing.MissionOutcome.Failed, new object[0]);
						debriefing.SetAgentsFate(false);
						debriefing.additionalInfo.Add(assignedAgents[0].Name);
						debriefing.additionalInfo.Add(MissionType.Name);
						debriefing.additionalInfo.Add(target != null ? target.Owner.Name : targetEmpire.Name);
						debriefing.additionalInfo.Add(target != null ? target.ColonizedPlanet.Name : string.Empty);
						universe.DispatchMessage(debriefing);
					}
					for (int i = assignedAgents.Count - 1; i >= 0; i--)
					{
						assignedAgents[i].Retreat();
						if (alegiance.IsLocal(true) && mission.target != null)
						{
							Planet planet = mission.target.ColonizedPlanet.PlanetBase;
							universe.DispatchMessage(new MessageRefreshEspionage(alegiance.ID));
							universe.DispatchMessage(new MessageOnPlanetSpiesChanged(planet, mission.alegiance));
						}
					}
					MajorCivilization captor = mission.TargetEmpire;
					captor.OnPrisonerHandled(alegiance, this);
					mission.TargetEmpire.OnAchievementEvent(AchievementEventType.DEPORT_SPY, 1);
					break;
				}
				default:
					Debug.LogError(string.Format("mission received an action it cannot handle! : {0}", action.GetType().ToString()));
					break;
			}
		}

		/// <summary>
		/// Apart from basic intelligence, an empire mission needs the first agent infiltrated in
		/// some empire. On the local player's client it refreshes notifications, the espionage view
		/// and the next-turn button.
		/// </summary>
		private void SetEmpireMissionType(MissionType assignmentType)
		{
			if (!assignmentType.Effects.Contains(MissionEffect.BasicIntelligence) && assignedAgents[0].GetInfiltratedEmpireID() == -1)
			{
				Debug.LogError("Empire mission for an agent that is not successfully infiltrated in an empire!");
				return;
			}
			if (IsAssignmentValid(assignmentType))
			{
				SetMissionType(assignmentType);
			}
			else
			{
				Debug.LogError("Attempted to set an invalid mission type: " + assignmentType.key + " on " + targetEmpire.Name);
				return;
			}
			if (!universe.IsServer && alegiance == Client.GetLocalPlayerCivilization())
			{
				alegiance.RefreshNotificationValidity();
				universe.DispatchMessage(new MessageRefreshEspionage(ID));
				universe.DispatchMessage(new MessageRefreshNextTurnButton());
			}
		}

		private void SetColonyMissionType(MissionType assignmentType)
		{
			// Set before SetMissionType, which clears the list again if the type actually changes.
			longTermGoals = GetDependancyTree(assignmentType);
			if (IsAssignmentValid(assignmentType))
			{
				SetMissionType(assignmentType);
			}
			else
			{
				Debug.LogError("Attempted to set an invalid mission type: " + assignmentType.key + " on " + target.knownNode.Name);
				return;
			}
			if (!universe.IsServer && alegiance == Client.GetLocalPlayerCivilization())
			{
				alegiance.RefreshNotificationValidity();
				universe.DispatchMessage(new MessageRefreshEspionage(ID));
				universe.DispatchMessage(new MessageRefreshNextTurnButton());
				universe.DispatchMessage(new MessageOnPlanetSpiesChanged(target.ColonizedPlanet.PlanetBase, alegiance));
			}
		}

		/// <summary>
		/// Returns a one-element list holding only the requested type.
		/// </summary>
		public List<MissionType> GetDependancyTree(MissionType targetMission)
		{
			return new List<MissionType> { targetMission };
		}

		/// <summary>
		/// Reassigning the current type does nothing, so the countdown is not reset. A new type
		/// restarts the countdown at MissionTypeLength and is reported to the allegiance.
		/// </summary>
		public void SetMissionType(MissionType newMissionType)
		{
			if (MissionType != newMissionType)
			{
				longTermGoals.Clear();
				MissionType = newMissionType;
				remainingTurns = MissionTypeLength;
				if (newMissionType != null && targetEmpire != alegiance)
				{
					IsDirty = true;
				}
				alegiance.OnMissionAssigned(this);
				if (target != null)
				{
					universe.DispatchMessage(new MessageOnPlanetSpiesChanged(target.ColonizedPlanet.PlanetBase, alegiance));
				}
			}
		}

		/// <summary>
		/// Fraction of turns elapsed: length 4 with 1 remaining gives 0.75. Returns -1 with no type
		/// and 0 for a zero length.
		/// </summary>
		internal float GetProgress()
		{
			if (MissionType == null)
			{
				return -1f;
			}
			if (MissionTypeLength == 0)
			{
				return 0f;
			}
			return (float)(MissionTypeLength - remainingTurns) / MissionTypeLength;
		}

		/// <summary>
		/// Progress after one more decrement: length 4 with 1 remaining gives 1.0.
		/// </summary>
		internal float GetNextProgress()
		{
			if (MissionType == null)
			{
				return -1f;
			}
			if (MissionTypeLength == 0)
			{
				return 0f;
			}
			return (float)(MissionTypeLength - (remainingTurns - 1)) / MissionTypeLength;
		}

		/// <summary>
		/// Scales only positive counts and rounds up. Remaining 3 with +0.5 gives 5; with -0.5 it
		/// gives 2. Zero and negative counts stay as they are.
		/// </summary>
		internal void RefreshLength(float lengthModifier)
		{
			if (remainingTurns > 0)
			{
				remainingTurns = (int)Math.Ceiling((double)(remainingTurns * (1f + lengthModifier)));
			}
		}

		internal float GetRiskFactor()
		{
			if (MissionType == null)
			{
				return -1f;
			}
			return MissionType.RiskFactor;
		}

		/// <summary>
		/// The rating comes from the allegiance, not the agents, and is zero when no agent is
		/// assigned.
		/// </summary>
		public float GetOffensiveRating()
		{
			if (assignedAgents.Count == 0)
			{
				return 0f;
			}
			return alegiance.GetOffensiveRating();
		}

		/// <summary>
		/// A colony target takes precedence over the empire.
		/// </summary>
		public int GetTargetID()
		{
			if (target != null)
			{
				return target.ID;
			}
			return targetEmpire.ID;
		}

		public RaceType GetLocalAuthority()
		{
			if (target != null)
			{
				return target.owner.race;
			}
			return targetEmpire.race;
		}

		/// <summary>
		/// Needs at least one assigned agent, since the first one is read by index. Risk is
		/// RiskFactor * (1 + security - offensive * BASE_SECURITY_FACTOR). For example, 0.5 * (1 +
		/// 0.3 - 0.2 * 1) gives 0.55. Empire types use empire security and others use colony
		/// security, and 0 is returned when that target is missing.
		/// </summary>
		public float GetMissionRisk()
		{
			float risk = 0f;
			SpyAgent agent = assignedAgents[0];
			if (agent == null || MissionType == null)
			{
				return risk;
			}
			float security = 0f;
			if (MissionType.LocationType == MissionLocationType.Empire)
			{
				if (targetEmpire == null)
				{
					return risk;
				}
				security = targetEmpire.GetEmpireSecurity();
			}
			else
			{
				if (target == null || target.ColonyBase == null)
				{
					return risk;
				}
				security = target.ColonyBase.GetSecurityRating();
			}
			risk = MissionType.RiskFactor * (1f + security - agent.OffensiveRating() * BASE_SECURITY_FACTOR);
			return risk;
		}

		/// <summary>
		/// Overwrites the shared static tuning values for every mission. Keys and values are cast
		/// to Scalar, and unknown keys only log a warning.
		/// </summary>
		public static void DeSerializeGlobalMapping(Mapping source)
		{
			if (source == null)
			{
				Debug.LogError("Unable to deserialize null mapping");
				return;
			}
			foreach (MappingEntry entry in source.Entries)
			{
				switch (((Scalar)entry.Key).Text)
				{
					case "BASE_DEFENSE_POINTS":
						BASE_DEFENSE_POINTS = global::Utils.ParseInt(((Scalar)entry.Value).Text, 0);
						break;
					case "MAX_AGENTS_PER_MISSION":
						MAX_AGENTS_PER_MISSION = global::Utils.ParseInt(((Scalar)entry.Value).Text, 0);
						break;
					case "BASE_SECURITY_FACTOR":
						BASE_SECURITY_FACTOR = global::Utils.ParseFloat(((Scalar)entry.Value).Text);
						break;
					default:
						Debug.LogWarning("Unknown property " + ((Scalar)entry.Key).Text + " in " + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.FullName);
						break;
				}
			}
		}
	}
}
