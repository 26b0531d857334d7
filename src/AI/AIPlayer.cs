/*
 * Runs one civilization's computer player by building a set of planners and managers, each handed
 * this object as its host, and by keeping per-status engagement rule tables that the constructor
 * and PostInit build. The constructor also gives the pirate, monster, Orion and Antaran
 * civilizations, when they exist, a fixed engagement status on the blackboard. Play is the
 * per-call driver: in the Start state it clears caches and re-initialises planner tasks, then it
 * always runs manager pre-updates, planner runs (Start state only), planner tasks and manager
 * updates, in that order. Game events call the base handler and then forward to the diplomacy
 * planner's per-civilization task or to the production manager. EvaluateDeal and VoteForCouncil
 * make their own decisions, and the vote is stored in awareness so that other AIs can read it
 * during the same turn.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Logger = Backend.Core.Client;

using Backend;
using Backend.AI;
using Backend.Civilizations;
using Backend.Diplomacy;
using Backend.Espionage;
using Backend.Fleets;
using Backend.Galaxy;
using Backend.Settlements;

using UnityEngine;
using Newtonsoft.Json;

using System.Diagnostics;


namespace AI {
    [GameData]
    public class AIPlayer : AIPlayerBase {

        /// <summary>
        /// VoteForCouncil writes lastVoteTurn and lastVote here, and GetLastVoteTurn and
        /// GetLastVote read them back. ClearCaches also reaches into it, so it must be set before
        /// caches are cleared.
        /// </summary>
        public Awareness awareness;                // Central knowledge keeper for this AI's holding

        public StrategicPlanner  strategicPlanner; // Entry: 1; Top level controls that HAVE to happen, every so often.
        public ExpansionPlanner  expansionPlanner; // Entry: 1.1 Actual expansion decisions
        public ColonyPlanner     colonyPlanner;    // Entry: 2; Performs some overall planning once per turn
        public MilitaryPlanner   militaryPlanner;  // Entry: 3; Handles all the heavy lifting
        public DiplomacyPlanner  diplomacyPlanner; // Entry: 3; Handles all the heavy lifting
        public FleetManager      fleetMan;         // Entry: 4; handles fleets and missions movement
        public ProductionManager proMan;           // Entry: 4; handles construction
        /// <summary>
        /// The parameterless constructor leaves this null, and Play creates it in the Start state
        /// before the first PreUpdate call uses it.
        /// </summary>
        public EconomyManager    economyManager;   // Entry: 4; handles resource and empire wide stuff (stations, luxuery, etc)
        
        /// <summary>
        /// For example, dispositions of 0.75 and 0.6 mean only the first candidate qualifies. A
        /// candidate this civilization is at war with is scored -1 and can never reach the
        /// threshold.
        /// </summary>
        const float DISPOSITION_THRESHOLD_POSITIVE_VOTE = 0.7f; //when not committed to a specific political, be willing to vote for them if they have a relationship at or above this number
        
        /// <summary>
        /// Set by OnStructureConstructionFinished when a structure that can defend, can block and
        /// needs a worker is completed, and reset in Finish. It therefore only records completions
        /// since the last Finish.
        /// </summary>
        public bool bNewWarpgateDefenses;

        /// <summary>
        /// Maps each engagement status to its rule set. SetupEngageProfiles clears and refills it.
        /// </summary>
        public Dictionary<EngageStatus, EngageRules> engageProfile = new Dictionary<EngageStatus, EngageRules>();

        /// <summary>
        /// Looked up by GetTask.
        /// </summary>
        public Dictionary<int, Task> taskRegistry = new Dictionary<int, Task>();

        /// <summary>
        /// Builds no planners, managers or awareness, so those fields stay null. Only the two
        /// dictionaries get empty instances from their initializers.
        /// </summary>
        public AIPlayer() { }
        /// <summary>
        /// Every component receives this object as its host. Awareness is built without preInit, so
        /// its constructor also builds the universe graph and reads the trade demand entries from
        /// the pre-game trade options.
        /// </summary>
        public AIPlayer( Civilization owner ) : base(owner) {
                                                    
            Logger.Log("AI|Creating New AI for " + owner.Name );

            this.awareness         = new Awareness(this);
            this.strategicPlanner  = new StrategicPlanner(this);
            this.expansionPlanner  = new ExpansionPlanner(this);
            this.colonyPlanner     = new ColonyPlanner(this);
            this.militaryPlanner   = new MilitaryPlanner(this);
            this.diplomacyPlanner  = new DiplomacyPlanner(this);
            this.fleetMan          = new FleetManager(this);
            this.proMan            = new ProductionManager(this);
            this.economyManager    = new EconomyManager(this);

            // The profiles are built before the blackboard statuses below are assigned, so each
            // status set here already has a rule set in engageProfile.
            SetupEngageProfiles();

            // Each special-civilization lookup can return null, and a missing civilization simply
            // gets no blackboard entry.
            var pirates = this.civilization.universe.GetPirateCivilization();
            if( pirates != null ) { 
                blackboard.engageStatus[ pirates ] = EngageStatus.PirateWar;
            }
            
            var monsters = this.civilization.universe.GetMonsterCivilization();
            if( monsters != null ) {
                blackboard.engageStatus[ monsters ] = EngageStatus.MonstersWar;
            }

            // Orion gets MonstersWar, the same status as monsters, so both share the monstersWar
            // rule set.
            var orion = this.civilization.universe.GetOrionCivilization();
            if ( orion != null ) {
                blackboard.engageStatus[ orion ] = EngageStatus.MonstersWar;
            }

            var antaran = this.civilization.universe.GetAntaranCivilization();
            if( antaran != null ) {
                blackboard.engageStatus[ antaran ] = EngageStatus.AntaranWar;
            }
        }

        /// <summary>
        /// Builds one EngageRules per status: None, DoNotEngage, ColdWar, DefensiveWar, War,
        /// PirateWar, MonstersWar and AntaranWar. Each entry pairs an engagement type with a
        /// priority, a position, a distance and flags. The dictionary is cleared first because
        /// Dictionary.Add throws on a duplicate key, and this method runs both from the constructor
        /// and from PostInit.
        /// </summary>
        private void SetupEngageProfiles() {
            this.engageProfile.Clear();
            // The None status gets a rule set with no actions at all.
            this.engageProfile.Add( EngageStatus.None, new EngageRules() );

            // Has only two actions, blocking and defensive fleets, and both carry
            // ForbidWarDeclaration.
            EngageRules doNotEngage = new EngageRules();
            // blocking fleets talk above the rules and are always engaged unless explicity disabled, only an issue in extreme circumstances
            doNotEngage.actions.Add( EngageType.BlockingFleet, new EngageAction( EngagePriority.High, EngagePosition.Distant, EngageDistance.Any, EngageAction.Flags.ForbidWarDeclaration ) );
            // defensive fleets are always engaged
            doNotEngage.actions.Add( EngageType.DefensiveToFleet, new EngageAction( EngagePriority.High, EngagePosition.Neighbors, EngageDistance.Any, EngageAction.Flags.ForbidWarDeclaration | EngageAction.Flags.AllowDefensiveShips ) );
            this.engageProfile.Add( EngageStatus.DoNotEngage, doNotEngage );

            // Every ColdWar action carries ForbidWarDeclaration except RogueFleet, which has no
            // flags.
            EngageRules coldWar = new EngageRules();
            // defensive fleets are always engaged, if we're at peace only with this civ don't declar war if we are already at war with someone else, though, you just killed alot of their people
            coldWar.actions.Add( EngageType.DefensiveToFleet, new EngageAction( EngagePriority.High, EngagePosition.Neighbors, EngageDistance.Any, EngageAction.Flags.ForbidWarDeclaration | EngageAction.Flags.AllowDefensiveShips ) );
            // offensive fleets are engaged at a lower priority within our borders
            coldWar.actions.Add( EngageType.OffensiveToFleet, new EngageAction( EngagePriority.Medium, EngagePosition.Neighbors, EngageDistance.Neighbor, EngageAction.Flags.ForbidWarDeclaration ) );
            // independent ships (ie pirates) are engaged low priority within one jump
            coldWar.actions.Add( EngageType.RogueFleet, new EngageAction( EngagePriority.Low, EngagePosition.Neighbors, EngageDistance.LocalSystem, EngageAction.Flags.None ) );
            // Civilian fleets get the same low priority and local-system range as rogue fleets,
            // but unlike them they may not trigger a war declaration.
            coldWar.actions.Add( EngageType.CivilianFleet, new EngageAction( EngagePriority.Low, EngagePosition.Neighbors, EngageDistance.LocalSystem, EngageAction.Flags.ForbidWarDeclaration ) );
            coldWar.actions.Add( EngageType.BlockingFleet, new EngageAction( EngagePriority.High, EngagePosition.Distant, EngageDistance.Any, EngageAction.Flags.ForbidWarDeclaration ) );
            // The three local-war actions use a Distant position at Close range and Medium
            // priority, all without declaring war.
            coldWar.actions.Add( EngageType.LocalWarBombard, new EngageAction( EngagePriority.Medium, EngagePosition.Distant, EngageDistance.Close, EngageAction.Flags.ForbidWarDeclaration ) );
            coldWar.actions.Add( EngageType.LocalWarInvade, new EngageAction( EngagePriority.Medium, EngagePosition.Distant, EngageDistance.Close, EngageAction.Flags.ForbidWarDeclaration ) );
            coldWar.actions.Add( EngageType.LocalWarEngage, new EngageAction( EngagePriority.Medium, EngagePosition.Distant, EngageDistance.Close, EngageAction.Flags.ForbidWarDeclaration ) );
            this.engageProfile.Add( EngageStatus.ColdWar, coldWar );

            // None of the DefensiveWar actions forbid war declaration. DefensiveToFleet rises to
            // Top priority, while colony and settlement attacks are allowed but limited to
            // local-system or close range from a Neighbors position.
            EngageRules defensiveWar = new EngageRules();
            defensiveWar.actions.Add( EngageType.ColonyDestroy, new EngageAction( EngagePriority.Medium, EngagePosition.Neighbors, EngageDistance.Close, EngageAction.Flags.None ) );
            // defensive fleets are always engaged
            defensiveWar.actions.Add( EngageType.DefensiveToFleet, new EngageAction( EngagePriority.Top, EngagePosition.Neighbors, EngageDistance.Any, EngageAction.Flags.AllowDefensiveShips ) );
            // offensive fleets are engaged at a lower priority within our borders
            defensiveWar.actions.Add( EngageType.OffensiveToFleet, new EngageAction( EngagePriority.High, EngagePosition.Neighbors, EngageDistance.Close, EngageAction.Flags.None ) );
            // independent ships (ie pirates) are engaged low priority within one jump
            defensiveWar.actions.Add( EngageType.RogueFleet, new EngageAction( EngagePriority.Low, EngagePosition.Neighbors, EngageDistance.LocalSystem, EngageAction.Flags.None ) );
            defensiveWar.actions.Add( EngageType.CivilianFleet, new EngageAction( EngagePriority.Low, EngagePosition.Neighbors, EngageDistance.LocalSystem, EngageAction.Flags.None ) );
            defensiveWar.actions.Add( EngageType.BlockingFleet, new EngageAction( EngagePriority.High, EngagePosition.Distant, EngageDistance.Any, EngageAction.Flags.None ) );
            // Settlement bombardment and attacks on settlement defences stay at Low priority and
            // local-system range.
            defensiveWar.actions.Add( EngageType.SettlementBombard, new EngageAction( EngagePriority.Low, EngagePosition.Neighbors, EngageDistance.LocalSystem, EngageAction.Flags.None ) );
            defensiveWar.actions.Add( EngageType.SettlementDefenses, new EngageAction( EngagePriority.Low, EngagePosition.Neighbors, EngageDistance.LocalSystem, EngageAction.Flags.None ) );
            defensiveWar.actions.Add( EngageType.ColonyInvadeOrDestroy, new EngageAction( EngagePriority.Medium, EngagePosition.Neighbors, EngageDistance.LocalSystem, EngageAction.Flags.None ) );
            defensiveWar.actions.Add( EngageType.ColonyInvadeOnly, new EngageAction( EngagePriority.Medium, EngagePosition.Neighbors, EngageDistance.LocalSystem, EngageAction.Flags.None ) );
            defensiveWar.actions.Add( EngageType.LocalWarBombard, new EngageAction( EngagePriority.Medium, EngagePosition.Neighbors, EngageDistance.Close, EngageAction.Flags.None ) );
            defensiveWar.actions.Add( EngageType.LocalWarInvade, new EngageAction( EngagePriority.Medium, EngagePosition.Neighbors, EngageDistance.Close, EngageAction.Flags.None ) );
            defensiveWar.actions.Add( EngageType.LocalWarEngage, new EngageAction( EngagePriority.Medium, EngagePosition.Neighbors, EngageDistance.Close, EngageAction.Flags.None ) );
            this.engageProfile.Add( EngageStatus.DefensiveWar, defensiveWar );

            // In War, attacks on colonies and settlements use a Distant position at Any distance,
            // so range does not restrict them. Defence of own fleets uses the Empire position.
            EngageRules war = new EngageRules();
            // any colony assault is engaged at the highest priority, this is an aggressive war or we wouldnt be engaging it
            war.actions.Add( EngageType.ColonyDestroy, new EngageAction( EngagePriority.Top, EngagePosition.Distant, EngageDistance.Any, EngageAction.Flags.None ) );
            war.actions.Add( EngageType.SettlementBombard, new EngageAction( EngagePriority.Medium, EngagePosition.Distant, EngageDistance.Any, EngageAction.Flags.None ) );
            war.actions.Add( EngageType.SettlementDefenses, new EngageAction( EngagePriority.Medium, EngagePosition.Distant, EngageDistance.Any, EngageAction.Flags.None ) );
            // Invasions rank High, above settlement bombardment and defences at Medium, and below
            // ColonyDestroy at Top.
            war.actions.Add( EngageType.ColonyInvadeOrDestroy, new EngageAction( EngagePriority.High, EngagePosition.Distant, EngageDistance.Any, EngageAction.Flags.None ) );
            war.actions.Add( EngageType.ColonyInvadeOnly, new EngageAction( EngagePriority.High, EngagePosition.Distant, EngageDistance.Any, EngageAction.Flags.None ) );
            // defensive fleets are always engaged
            war.actions.Add( EngageType.DefensiveToFleet, new EngageAction( EngagePriority.High, EngagePosition.Empire, EngageDistance.Any, EngageAction.Flags.AllowDefensiveShips ) );
            // offensive fleets are engaged at a lower priority within our borders
            war.actions.Add( EngageType.OffensiveToFleet, new EngageAction( EngagePriority.Medium, EngagePosition.Distant, EngageDistance.Neighbor, EngageAction.Flags.None ) );
            // independent ships (ie pirates) are engaged low priority within one jump
            war.actions.Add( EngageType.RogueFleet, new EngageAction( EngagePriority.Low, EngagePosition.Neighbors, EngageDistance.LocalSystem, EngageAction.Flags.None ) );
            // Civilian fleets are engaged from a Distant position but only within the local
            // system.
            war.actions.Add( EngageType.CivilianFleet, new EngageAction( EngagePriority.Low, EngagePosition.Distant, EngageDistance.LocalSystem, EngageAction.Flags.None ) );
            war.actions.Add( EngageType.BlockingFleet, new EngageAction( EngagePriority.High, EngagePosition.Distant, EngageDistance.Any, EngageAction.Flags.None ) );
            // Compared with ColdWar, local-war bombardment and invasion rise from Medium to High,
            // and all three local-war actions move from Close to Any distance.
            war.actions.Add( EngageType.LocalWarBombard, new EngageAction( EngagePriority.High, EngagePosition.Distant, EngageDistance.Any, EngageAction.Flags.None ) );
            war.actions.Add( EngageType.LocalWarInvade, new EngageAction( EngagePriority.High, EngagePosition.Distant, EngageDistance.Any, EngageAction.Flags.None ) );
            war.actions.Add( EngageType.LocalWarEngage, new EngageAction( EngagePriority.Medium, EngagePosition.Distant, EngageDistance.Any, EngageAction.Flags.None ) );
            this.engageProfile.Add( EngageStatus.War, war );

            // Assigned by the constructor to the pirate civilization. DefensiveToFleet is limited
            // to Close range rather than Any, and ColonyDestroy is the only colony action above
            // Low.
            EngageRules pirateWar = new EngageRules();
            pirateWar.actions.Add( EngageType.ColonyDestroy, new EngageAction( EngagePriority.Medium, EngagePosition.Neighbors, EngageDistance.Close, EngageAction.Flags.AllowDefensiveShips ) );
            // defensive fleets are always engaged
            pirateWar.actions.Add( EngageType.DefensiveToFleet, new EngageAction( EngagePriority.High, EngagePosition.Neighbors, EngageDistance.Close, EngageAction.Flags.AllowDefensiveShips ) );
            // offensive fleets are engaged at a lower priority within our borders
            pirateWar.actions.Add( EngageType.OffensiveToFleet, new EngageAction( EngagePriority.Medium, EngagePosition.Neighbors, EngageDistance.Close, EngageAction.Flags.None ) );
            // independent ships (ie pirates) are engaged low priority within one jump
            pirateWar.actions.Add( EngageType.RogueFleet, new EngageAction( EngagePriority.Low, EngagePosition.Neighbors, EngageDistance.LocalSystem, EngageAction.Flags.None ) );
            // Civilian fleets in pirate war are engaged from the Empire position, unlike the
            // Neighbors position used by the other PirateWar entries.
            pirateWar.actions.Add( EngageType.CivilianFleet, new EngageAction( EngagePriority.Low, EngagePosition.Empire, EngageDistance.LocalSystem, EngageAction.Flags.None ) );
            pirateWar.actions.Add( EngageType.SettlementBombard, new EngageAction( EngagePriority.Low, EngagePosition.Neighbors, EngageDistance.LocalSystem, EngageAction.Flags.None ) );
            pirateWar.actions.Add( EngageType.SettlementDefenses, new EngageAction( EngagePriority.Low, EngagePosition.Neighbors, EngageDistance.LocalSystem, EngageAction.Flags.None ) );
            pirateWar.actions.Add( EngageType.ColonyInvadeOrDestroy, new EngageAction( EngagePriority.Low, EngagePosition.Neighbors, EngageDistance.LocalSystem, EngageAction.Flags.None ) );
            pirateWar.actions.Add( EngageType.ColonyInvadeOnly, new EngageAction( EngagePriority.Low, EngagePosition.Neighbors, EngageDistance.LocalSystem, EngageAction.Flags.None ) );
            this.engageProfile.Add( EngageStatus.PirateWar, pirateWar );

            // Used for both monsters and Orion. It has only three fleet actions, all Low priority
            // at Neighbor range, and none of them carries AllowDefensiveShips.
            EngageRules monstersWar = new EngageRules();
            // defensive fleets are always engaged
            monstersWar.actions.Add( EngageType.DefensiveToFleet, new EngageAction( EngagePriority.Low, EngagePosition.Neighbors, EngageDistance.Neighbor, EngageAction.Flags.None ) );
            // offensive fleets are engaged at a lower priority within our borders
            monstersWar.actions.Add( EngageType.OffensiveToFleet, new EngageAction( EngagePriority.Low, EngagePosition.Neighbors, EngageDistance.Neighbor, EngageAction.Flags.None ) );
            // independent ships (ie pirates) are engaged low priority within one jump
            monstersWar.actions.Add( EngageType.RogueFleet, new EngageAction( EngagePriority.Low, EngagePosition.Neighbors, EngageDistance.Neighbor, EngageAction.Flags.None ) );
            this.engageProfile.Add( EngageStatus.MonstersWar, monstersWar );
                        
            // Holds a single action: defending fleets at Top priority from the Empire position at
            // Close range, with defensive ships allowed.
            EngageRules antaranWar = new EngageRules();
            antaranWar.actions.Add( EngageType.DefensiveToFleet, new EngageAction( EngagePriority.Top, EngagePosition.Empire, EngageDistance.Close, EngageAction.Flags.AllowDefensiveShips ) );
            this.engageProfile.Add( EngageStatus.AntaranWar, antaranWar );
        }

        /// <summary>
        /// Returns null for an unregistered id instead of throwing.
        /// </summary>
        public Task GetTask(int taskID) {
            Task task;
            if (taskRegistry.TryGetValue(taskID, out task)) {
                return task;
            }
            return null;
        }

        /// <summary> One time initialization after UCP.Client has initialized its galaxy </summary>
        public override void Start() {
         
            // One-time start order: select the strategic plan, initialise ships, run awareness,
            // then set move-command priorities. Awareness.Run rebuilds contestedSystems,
            // borderColonies and borderPlusOneSystems from the civilization's ClaimFutureStep
            // result.
            strategicPlanner.SelectPlan();
            fleetMan.InitializeAIShips();
            awareness.Run();
            fleetMan.InitializeMoveCommandPriorities();

        }

        /// <summary>
        /// Rebuilds the engagement profiles, which works on a filled dictionary because
        /// SetupEngageProfiles clears it first, and resets move-command priorities. It does not
        /// create any missing planners.
        /// </summary>
        public override void PostInit() {
            SetupEngageProfiles();
            fleetMan.InitializeMoveCommandPriorities();
        }

        /// <summary>
        /// Clears the base caches and then the universe graph's distance cache held by awareness,
        /// so awareness must not be null here.
        /// </summary>
        public override void ClearCaches() {
            base.ClearCaches();
            awareness.ClearDistanceToEmpireCache();
        }


        #region Turn management 

        /// <summary>
        /// Full replanning by the planners only happens in the first iteration of a turn (Start); task
        /// execution and the manager updates run on every call.
        /// </summary>
        public override bool Play() {

            // The timer is closed at the end of Play under the "BasicTimings" category. Play has
            // no early return, so every call is timed.
            System.Diagnostics.Stopwatch sw = Logger.UCPStartTimer();

            // First turn initialization, performed once on revive
            if (state == AIState.Start) {
                
                // In the Start state, caches are cleared and all four planners' tasks are
                // initialised before ships and awareness are refreshed. This means the planner
                // runs further down see fresh task lists and border data.
                ClearCaches();
                expansionPlanner.InitTasks();
                militaryPlanner.InitTasks();
                colonyPlanner.InitTasks();
                diplomacyPlanner.InitTasks();
                fleetMan.InitializeAIShips();
                awareness.Run();
                // Created here when missing, because the PreUpdate call just below would otherwise
                // be made on null.
                if( economyManager == null ) {
                    economyManager = new EconomyManager( this );
                }
            }

            // Manager pre-updates run on every call, before any planner logic.
            economyManager.PreUpdate();
            fleetMan.PreUpdate();
            proMan.PreUpdate();

            // Full planner runs happen only in the Start state, with the strategic planner first
            // and then diplomacy, expansion, colony and military.
            if ( state == AIState.Start) {
                strategicPlanner.Run();
                diplomacyPlanner.Run();
                expansionPlanner.Run();
                colonyPlanner.Run();
                militaryPlanner.Run();
            }

            // Task execution runs on every call and in a different order from the planner runs
            // above: diplomacy, military, colony, then expansion.
            diplomacyPlanner.RunTasks();
            militaryPlanner.RunTasks();
            colonyPlanner.RunTasks();
            expansionPlanner.RunTasks();

            // Managers update last, after all planner tasks have run in this call.
            economyManager.Update();
            fleetMan.Update();
            proMan.Update();

            Logger.UCPEndTimer( sw, "AIPlayer::Play()::" + civilization.Name, "BasicTimings");

            // Always reports true.
            return true;
        }

        /// <summary>
        /// Clears the warpgate-defence flag so that it only reflects structures completed since the
        /// previous Finish.
        /// </summary>
        public override void Finish() {
            base.Finish();
            bNewWarpgateDefenses = false;
            fleetMan.Finish();
            proMan.Finish();
        }

        #endregion

        #region Action Responses

        /// <summary>
        /// The foiled missions go to the per-civilization diplomacy task of the civilization named
        /// as the allegiance.
        /// </summary>
        public override void OnMissionFoiled(MajorCivilization alegiance, List<Mission> foiledMissions) {
            base.OnMissionFoiled(alegiance, foiledMissions);

            diplomacyPlanner.GetDiplomacyMajorCivTask(alegiance).OnMissionFoiled(foiledMissions);
        }

        public override void OnMissionFoiledSpiesKilled(Mission foiledMission) {
            base.OnMissionFoiledSpiesKilled(foiledMission);

            // The task is chosen by the mission's target empire.
            diplomacyPlanner.GetDiplomacyMajorCivTask(foiledMission.TargetEmpire).OnMissionFoiledSpiesKilled(foiledMission);
        }

        public override void OnForeignClaimedSystem(MajorCivilization claimer, Star star) {
            base.OnForeignClaimedSystem(claimer, star);

            // The claiming civilization's task receives the claimed star.
            diplomacyPlanner.GetDiplomacyMajorCivTask(claimer).OnForeignClaimedSystem(star);
        }

        public override void OnNavigationConnectionsChanged() {
            base.OnNavigationConnectionsChanged();
            
            // Connection changes invalidate distances, so the same cache clear used at turn start
            // runs here, including the awareness graph cache.
            this.ClearCaches();
        }

        public override void OnShipConstructionFinished(Ship ship, Colony colony) {

            base.OnShipConstructionFinished(ship, colony);

            // The production manager is notified only after the base handler has run.
            proMan.OnShipConstructionFinished(ship, colony);
        }

        public override void OnStructureConstructionFinished(ColonyStructureType cst, Settlement s) {
            
            base.OnStructureConstructionFinished(cst, s);

            proMan.OnStructureConstructionFinished(cst, s);

            // All three conditions must hold: the structure can defend, can block and requires a
            // worker.
            if (cst.CanDefend() && cst.canBlock && cst.requiresWorker)
                bNewWarpgateDefenses = true;
        }
        #endregion

        #region Diplomatic reactions

        /// <summary>
        /// The per-civilization task decides whether to accept, and the answer is sent on the
        /// inverse of the caller's relationship.
        /// </summary>
        public override void RequestAudience(Relationship caller) {
            base.RequestAudience(caller);
            bool acceptAudience = diplomacyPlanner.GetDiplomacyMajorCivTask(caller.target).RequestAudience();
            this.Send(new ActionAnswerAudienceRequest(caller.GetInverseRelationship(), acceptAudience));
        }

        /// <summary>
        /// Chooses accept or reject through the per-civilization task, then picks a response type
        /// from the deal's content and from relationship memory, and sends the result through
        /// AcceptDeal or RejectDeal.
        /// </summary>
        public override void EvaluateDeal(Relationship trader, Relationship.DealProposalType dealProposalType, List<DealItem> offer, List<DealItem> demand) {
            base.EvaluateDeal(trader, dealProposalType, offer, demand);
            // Expects strategicPlanner.plan to be an SP_GeneralStrategy. The general strategy is
            // run before the deal is evaluated.
            var sp_gen_strat = this.strategicPlanner.plan as SP_GeneralStrategy;
            sp_gen_strat.Run();
            bool acceptDeal = false;
            // A deal with nothing offered is judged as a pure demand through EvaluateDemand. Any
            // other deal goes through EvaluateDeal.
            if (offer.Count == 0) {
                acceptDeal = diplomacyPlanner.GetDiplomacyMajorCivTask(trader.target).EvaluateDemand(offer, demand, true);
            } else {
                acceptDeal = diplomacyPlanner.GetDiplomacyMajorCivTask(trader.target).EvaluateDeal(offer, demand);
            }


            Relationship relationship = diplomacyPlanner.GetDiplomacyMajorCivTask(trader.target).GetRelationship();

            //
            //  RESPONSE TYPES
            //
            Relationship.DealResponseType dealResponseType = Relationship.DealResponseType.GENERIC;

            // This Deal object is only used to classify the proposal. Its first party is the
            // relationship's target.
            Deal deal = new Deal(trader.target, civilization as MajorCivilization);
            deal.AddItems(offer, Deal.ItemSide.Offer);
            deal.AddItems(demand, Deal.ItemSide.Demand);
            // Settlement warnings come first, then espionage warnings, then gifts. Any of these
            // fixes the response type and skips all the memory-based refinement below.
            if(deal.IsSettlementWarning()) {
                dealResponseType = Relationship.DealResponseType.SETTLEMENT_WARNING;
            } else if(deal.IsEspionageWarning()) {
                dealResponseType = Relationship.DealResponseType.ESPIONAGE_WARNING;
            } else if (deal.IsGift()) {
                dealResponseType = Relationship.DealResponseType.GIFT;
            } else {

                // The memory turn rate and the minimum weight tolerance feed every Memory* query
                // and threshold below.
                int memoryTurnRate = relationship.GetMemoryTurnRate();
                float minWeightTolerance = relationship.GetMinWeightTolerance();

                // The most relevant item sets the base type: offensive pact, defensive pact or
                // cease-fire. Anything else stays GENERIC.
                DealItem mostRelevantDealItem = deal.GetMostRelevantDealItem();

                if (mostRelevantDealItem is OffensivePact) {
                    dealResponseType = Relationship.DealResponseType.OFFENSIVE_PACT;
                } else if (mostRelevantDealItem is DefensivePact) {
                    dealResponseType = Relationship.DealResponseType.DEFENSIVE_PACT;
                } else if (mostRelevantDealItem is CeaseFire) {
                    dealResponseType = Relationship.DealResponseType.CEASE_FIRE;
                }


                // In the accept branch, positive disposition is the largest of four memory scores
                // and negative disposition is the larger of betrayal and attack.
                if (acceptDeal) {
                    float targetAcceptPeaceDisposition = relationship.MemoryTargetAcceptPeace(memoryTurnRate);
                    float expiredDealItemsDisposition = relationship.MemoryHasExpiredDealItems(memoryTurnRate, deal);
                    float pactAgreementDisposition_OFFENSIVE = relationship.MemoryTargetHasAgreedWithPactOnPast<OffensivePact>(memoryTurnRate);
                    float pactAgreementDisposition_DEFENSIVE = relationship.MemoryTargetHasAgreedWithPactOnPast<DefensivePact>(memoryTurnRate);

                    float positiveDisposition = Mathf.Max(new float[] {
                        targetAcceptPeaceDisposition,
                        expiredDealItemsDisposition,
                        pactAgreementDisposition_OFFENSIVE,
                        pactAgreementDisposition_DEFENSIVE
                    });

                    float negativeDisposition = Mathf.Max(
                        relationship.MemoryTargetBetray(memoryTurnRate),
                        relationship.MemoryTargetAttack(memoryTurnRate, true)
                    );

                    float relevantDisposition = Mathf.Max(positiveDisposition, negativeDisposition);

                    // Pure demands keep the base type. For example, positive 0.4, negative 0.2,
                    // tolerance 0.3 and current disposition 0.1 give a relevant value of 0.4,
                    // which passes, and GENERIC becomes GENERIC_GLAD.
                    if (!deal.IsPureDemand() && relevantDisposition > 0.0f && relevantDisposition>minWeightTolerance) {
                        // A tie between positive and negative, or a current disposition that does
                        // not match the winning side, leaves the type unchanged.
                        if (positiveDisposition > negativeDisposition && relationship.GetCurrentDisposition()>0.0f) {
                            switch (dealResponseType) {
                                case Relationship.DealResponseType.GENERIC:
                                    dealResponseType = Relationship.DealResponseType.GENERIC_GLAD;
                                    break;
                                case Relationship.DealResponseType.CEASE_FIRE:
                                    dealResponseType = Relationship.DealResponseType.CEASE_FIRE_GLAD;
                                    break;
                                case Relationship.DealResponseType.OFFENSIVE_PACT:
                                    dealResponseType = Relationship.DealResponseType.OFFENSIVE_PACT_GLAD;
                                    break;
                                case Relationship.DealResponseType.DEFENSIVE_PACT:
                                    dealResponseType = Relationship.DealResponseType.DEFENSIVE_PACT_GLAD;
                                    break;
                                // Only the four base types can reach this switch, because warning
                                // and gift types skip this block. The default only logs.
                                default:
                                    Logger.LogError("DEAL RESPONSE TYPE NOT HANDLED!");
                                    break;

                            }
                        } else if (negativeDisposition > positiveDisposition && relationship.GetCurrentDisposition() < 0.0f) {
                            switch (dealResponseType) {
                                case Relationship.DealResponseType.GENERIC:
                                    dealResponseType = Relationship.DealResponseType.GENERIC_GUARDED;
                                    break;
                                case Relationship.DealResponseType.CEASE_FIRE:
                                    dealResponseType = Relationship.DealResponseType.CEASE_FIRE_GUARDED;
                                    break;
                                case Relationship.DealResponseType.OFFENSIVE_PACT:
                                    dealResponseType = Relationship.DealResponseType.OFFENSIVE_PACT_GUARDED;
                                    break;
                                case Relationship.DealResponseType.DEFENSIVE_PACT:
                                    dealResponseType = Relationship.DealResponseType.DEFENSIVE_PACT_GUARDED;
                                    break;
                                default:
                                    Logger.LogError("DEAL RESPONSE TYPE NOT HANDLED!");
                                    break;

                            }
                        }
                    }
                } else {

                    // From the deal history, this takes rejected items of the same type as the
                    // most relevant item where both the rejecter and the proposer are
                    // trader.owner. It then finds the rejected deals that contain any of those
                    // items.
                    List<DealItem> demandsRejected = relationship.GetDealItemInDealHistory(mostRelevantDealItem.GetType(), DealItem.DealItemStatus.REJECTED).Where(m => m.rejecterID == trader.owner.ID && m.fromID == trader.owner.ID).ToList();
                    List<Deal> rejectedDemandsAlreadyRejected = relationship.GetRejectedDealsInDealHistory().Where(m => m.GetItems().Any(n => demandsRejected.Contains(n))).ToList();

                    // Same search, but for items proposed by trader.target.
                    List<DealItem> offersRejected = relationship.GetDealItemInDealHistory(mostRelevantDealItem.GetType(), DealItem.DealItemStatus.REJECTED).Where(m => m.rejecterID == trader.owner.ID && m.fromID == trader.target.ID).ToList();
                    List<Deal> rejectedOffersAlreadyRejected = relationship.GetRejectedDealsInDealHistory().Where(m => m.GetItems().Any(n => offersRejected.Contains(n))).ToList();

                    // More than one matching rejected deal in either list gives REBUKED. For
                    // example, two earlier rejected deals holding such items give a count of 2.
                    // With only one, the code falls through to the grudge check.
                    if (rejectedDemandsAlreadyRejected.Count() > 1 || rejectedOffersAlreadyRejected.Count() > 1) {
                        switch (dealResponseType) {
                            case Relationship.DealResponseType.GENERIC:
                                dealResponseType = Relationship.DealResponseType.GENERIC_REBUKED;
                                break;
                            case Relationship.DealResponseType.CEASE_FIRE:
                                dealResponseType = Relationship.DealResponseType.CEASE_FIRE_REBUKED;
                                break;
                            case Relationship.DealResponseType.OFFENSIVE_PACT:
                                dealResponseType = Relationship.DealResponseType.OFFENSIVE_PACT_REBUKED;
                                break;
                            case Relationship.DealResponseType.DEFENSIVE_PACT:
                                dealResponseType = Relationship.DealResponseType.DEFENSIVE_PACT_REBUKED;
                                break;
                            default:
                                Logger.LogError("DEAL RESPONSE TYPE NOT HANDLED!");
                                break;

                        }
                    } else {

                        // REACTION BECAUSE MORE RELEVANT PRIOR RELATION
                        float negativeDisposition = Mathf.Max(
                            relationship.MemoryTargetBetray(memoryTurnRate),
                            relationship.MemoryTargetAttackAndCauseWar(memoryTurnRate)
                        );

                        // Here betrayal or attack-and-cause-war memory must exceed both zero and
                        // the tolerance. For example, tolerance 0.25 and betrayal 0.3 turn
                        // CEASE_FIRE into CEASE_FIRE_GRUDGE.
                        if (negativeDisposition > 0.0f && negativeDisposition>minWeightTolerance) {
                            switch (dealResponseType) {
                                case Relationship.DealResponseType.GENERIC:
                                    dealResponseType = Relationship.DealResponseType.GENERIC_GRUDGE;
                                    break;
                                case Relationship.DealResponseType.CEASE_FIRE:
                                    dealResponseType = Relationship.DealResponseType.CEASE_FIRE_GRUDGE;
                                    break;
                                case Relationship.DealResponseType.OFFENSIVE_PACT:
                                    dealResponseType = Relationship.DealResponseType.OFFENSIVE_PACT_GRUDGE;
                                    break;
                                case Relationship.DealResponseType.DEFENSIVE_PACT:
                                    dealResponseType = Relationship.DealResponseType.DEFENSIVE_PACT_GRUDGE;
                                    break;
                                default:
                                    Logger.LogError("DEAL RESPONSE TYPE NOT HANDLED!");
                                    break;

                            }
                        }
                    }

                }
            }


            // Both outcomes send the response type computed above, even when it stayed GENERIC.
            if (acceptDeal) {
                this.AcceptDeal(trader, dealProposalType, dealResponseType, offer, demand);
            } else {
                this.RejectDeal(trader, dealProposalType, dealResponseType, offer, demand);
            }
        }

        private void AcceptDeal(Relationship relationship, Relationship.DealProposalType dealProposalType, Relationship.DealResponseType dealResponseType, List<DealItem> offer, List<DealItem> demand) {
            // The response is sent before the per-civilization task is told, and it carries the
            // accepted flag set to true.
            this.Send(new ActionResponseDeal(relationship.GetInverseRelationship(), dealProposalType, dealResponseType, offer, demand, true));
            diplomacyPlanner.GetDiplomacyMajorCivTask(relationship.target).OnAcceptDeal(relationship, offer, demand);
        }

        private void RejectDeal(Relationship relationship, Relationship.DealProposalType dealProposalType, Relationship.DealResponseType dealResponseType, List<DealItem> offer, List<DealItem> demand) {
            // Same as AcceptDeal, but with the accepted flag set to false and the task notified
            // through OnRejectDeal.
            this.Send(new ActionResponseDeal(relationship.GetInverseRelationship(), dealProposalType, dealResponseType, offer, demand, false));
            diplomacyPlanner.GetDiplomacyMajorCivTask(relationship.target).OnRejectDeal(relationship, offer, demand);

        }

        public override void OnDealAccepted(Relationship relationship, Deal acceptedDeal) {
            // Unlike most handlers here, the task is notified before the base handler runs.
            // OnDealRejected and OnPactBroken follow the same order.
            diplomacyPlanner.GetDiplomacyMajorCivTask(relationship.target).OnDealAccepted(acceptedDeal);
            base.OnDealAccepted(relationship, acceptedDeal);
        }

        public override void OnDealRejected(Relationship relationship, Deal rejectedDeal) {
            diplomacyPlanner.GetDiplomacyMajorCivTask(relationship.target).OnDealRejected(rejectedDeal);
            base.OnDealRejected(relationship, rejectedDeal);
        }

        public override void OnPactBroken(Relationship relationship, DealItem brokenDealItem) {
            diplomacyPlanner.GetDiplomacyMajorCivTask(relationship.target).OnPactBroken(brokenDealItem);
            base.OnPactBroken(relationship, brokenDealItem);
        }

        public override void OnDealFeedbackRequested(Relationship relationship, Deal draft) {
            base.OnDealFeedbackRequested(relationship, draft);

            // The general strategy is run before feedback is produced, just as in EvaluateDeal.
            var sp_gen_strat = this.strategicPlanner.plan as SP_GeneralStrategy;
            sp_gen_strat.Run();

            diplomacyPlanner.GetDiplomacyMajorCivTask(relationship.target).OnDealFeedbackRequested(draft);
        }

        #endregion

        #region Vote For council
        /// <summary>
        /// A civilization that is itself a candidate always votes for itself. Otherwise each
        /// candidate is scored by disposition and may receive the vote if it reaches the threshold.
        /// The vote is moved or withheld when the favoured candidate would already win with this
        /// civilization's votes, and it is finally overridden by the per-civilization task's
        /// EvaluateVoteTo verdict. The outcome is recorded and sent, and null means abstain.
        /// </summary>
        public override void VoteForCouncil(GalacticCouncil council) {
            base.VoteForCouncil(council);

            // get the candidates
            MajorCivilization voteChoice = null;

            if (civilization == council.candidateA) {
                voteChoice = council.candidateA;
            } else if (civilization == council.candidateB) {
                voteChoice = council.candidateB;
            } else {
                // Without a relationship, a candidate's disposition counts as 0 and cannot reach
                // the threshold.
                float candidateADisposition = civilization.HasRelationshipWith(council.candidateA) ? civilization.GetRelationshipWith(council.candidateA).GetCurrentDisposition() : 0;
                float candidateBDisposition = civilization.HasRelationshipWith(council.candidateB) ? civilization.GetRelationshipWith(council.candidateB).GetCurrentDisposition() : 0;

                // War overrides any positive disposition with -1.
                if (civilization.HasRelationshipWith(council.candidateA) && civilization.GetRelationshipWith(council.candidateA).IsAtWar) {
                    candidateADisposition = -1.0f;
                }

                if (civilization.HasRelationshipWith(council.candidateB) && civilization.GetRelationshipWith(council.candidateB).IsAtWar) {
                    candidateBDisposition = -1.0f;
                }

                // When both candidates qualify, a tie goes to candidate B because the comparison
                // is strict.
                if (candidateADisposition >= DISPOSITION_THRESHOLD_POSITIVE_VOTE && candidateBDisposition >= DISPOSITION_THRESHOLD_POSITIVE_VOTE) {
                    if (candidateADisposition > candidateBDisposition) {
                        voteChoice = council.candidateA;
                    } else {
                        voteChoice = council.candidateB;
                    }
                } else if(candidateADisposition >= DISPOSITION_THRESHOLD_POSITIVE_VOTE) {
                    voteChoice = council.candidateA;
                } else if (candidateBDisposition >= DISPOSITION_THRESHOLD_POSITIVE_VOTE) {
                    voteChoice = council.candidateB;
                }

                // Projects candidate A's total: A's own votes plus those of every other member,
                // meaning neither candidate nor this civilization.
                bool hasVotingMajorityA = false;
                int voteTotalA = council.GetMemberVotes(council.candidateA);
                foreach (Civilization member in council.councilMembers.Where(m => m != council.candidateA && m != council.candidateB && m != civilization)) {//member other than these guys vote
                    bool isVoteAKnown = false;
                    MajorCivilization votedForA = null;
                    // A member's vote counts as known only for an AI-controlled member whose last
                    // vote was cast this turn. Older votes are ignored.
                    if (member.HasAIPlayer()) {
                        AIPlayerBase aiPlayer = civilization.universe.GetAIPlayerFor(member);
                        if (aiPlayer.GetLastVoteTurn() == civilization.universe.turn) {
                            isVoteAKnown = true;
                            votedForA = (aiPlayer.GetLastVote());
                        }
                    }

                    if (isVoteAKnown) {
                        //voting for candidate A
                        if (votedForA == council.candidateA) {
                            voteTotalA += council.GetMemberVotes(member);
                        }
                    } else if (council.candidateA.HasRelationshipWith(member) && council.candidateA.GetRelationshipWith(member).IsAllied) {
                        voteTotalA += council.GetMemberVotes(member);
                    }
                }

                // Adds this civilization's votes. For example, A holds 3, a known voter adds 2 and
                // this civilization holds 2; if 7 are needed, 3+2+2=7 and A has a majority.
                if (voteTotalA + council.GetMemberVotes(civilization) >= council.VotesNeededToWin()) {
                    hasVotingMajorityA = true;
                }

                bool hasVotingMajorityB = false;
                int voteTotalB = council.GetMemberVotes(council.candidateB);
                // Repeats the projection for candidate B. The reused variable names isVoteAKnown
                // and votedForA here hold the member's vote in general.
                foreach (Civilization member in council.councilMembers.Where(m => m != council.candidateA && m != council.candidateB && m!=civilization)) {//member other than these guys vote

                    bool isVoteAKnown = false;
                    MajorCivilization votedForA = null;
                    if (member.HasAIPlayer()) {
                        AIPlayerBase aiPlayer = civilization.universe.GetAIPlayerFor(member);
                        if (aiPlayer.GetLastVoteTurn() == civilization.universe.turn) {
                            isVoteAKnown = true;
                            votedForA = (aiPlayer.GetLastVote());
                        }
                    }

                    if (isVoteAKnown) {
                        //voting for candidate B
                        if (votedForA == council.candidateB) {
                            voteTotalB += council.GetMemberVotes(member);
                        }
                    } else if (council.candidateB.HasRelationshipWith(member) && council.candidateB.GetRelationshipWith(member).IsAllied) {
                        voteTotalB += council.GetMemberVotes(member);
                    }
                }

                if (voteTotalB + council.GetMemberVotes(civilization) >= council.VotesNeededToWin()) {
                    hasVotingMajorityB = true;
                }

                // If the favoured candidate would already win with this civilization's votes, the
                // vote moves to the other candidate when that one lacks a majority and still meets
                // the threshold. Otherwise the vote is withheld.
                if (voteChoice == council.candidateA && hasVotingMajorityA) {
                    if (!hasVotingMajorityB && candidateBDisposition >= DISPOSITION_THRESHOLD_POSITIVE_VOTE) {
                        voteChoice = council.candidateB;
                    } else {
                        voteChoice = null;
                    }
                }

                if (voteChoice == council.candidateB && hasVotingMajorityB) {
                    if (!hasVotingMajorityA && candidateADisposition >= DISPOSITION_THRESHOLD_POSITIVE_VOTE) {
                        voteChoice = council.candidateA;
                    } else {
                        voteChoice = null;
                    }
                }

                // A candidate is flagged when a relationship with it exists and its
                // per-civilization task's EvaluateVoteTo returns true. In this branch neither
                // candidate is this civilization, so both checks always run.
                bool isCivilizationLeader = false;
                if (council.candidateA != civilization) {
                    Relationship relationshipToCandidate = civilization.GetRelationshipWith(council.candidateA);
                    if (relationshipToCandidate != null && diplomacyPlanner.GetDiplomacyMajorCivTask(relationshipToCandidate.target).EvaluateVoteTo()) {
                        isCivilizationLeader = true;
                    }
                }

                bool isCandidateBLeader = false;
                if (council.candidateB != civilization) {
                    Relationship relationshipToCandidate = civilization.GetRelationshipWith(council.candidateB);
                    if (relationshipToCandidate != null && diplomacyPlanner.GetDiplomacyMajorCivTask(relationshipToCandidate.target).EvaluateVoteTo()) {
                        isCandidateBLeader = true;
                    }
                }

                // Exactly one flagged candidate overrides every earlier choice, including an
                // abstention. When both or neither are flagged, the earlier choice stands.
                if (isCivilizationLeader && !isCandidateBLeader) {
                    voteChoice = council.candidateA;
                }

                if (!isCivilizationLeader && isCandidateBLeader) {
                    voteChoice = council.candidateB;
                }

            }

            
            // A null choice matches neither candidate and is logged as "abstain".
            string voteChoiceName = voteChoice == council.candidateA ? council.candidateA.Name : voteChoice == council.candidateB ? council.candidateB.Name : "abstain";
            Backend.Core.Client.Log("AI Vote [" + civilization.Name + "] goes to : " + voteChoiceName);

            // Recording the turn and choice lets other AIs voting later in the same turn count
            // this vote as known in their projections.
            this.awareness.lastVoteTurn = civilization.universe.turn;
            this.awareness.lastVote = voteChoice;
            // The vote action is sent even when the choice is null.
            Send(new ActionCouncilVote(civilization, voteChoice, council));
        }

        #endregion

        public override void OnForeignCivVisitColonizablePlanetInScanner(MajorCivilization foreignCivilization, Planet planet) {
            base.OnForeignCivVisitColonizablePlanetInScanner(foreignCivilization, planet);

            diplomacyPlanner.GetDiplomacyMajorCivTask(foreignCivilization).OnForeignCivVisitColonizablePlanetInScanner(planet);
        }

        public override void OnBombardedWithBiologicalWeaponsBy(MajorCivilization majorcivilization) {
            base.OnBombardedWithBiologicalWeaponsBy(majorcivilization);
            diplomacyPlanner.GetDiplomacyMajorCivTask(majorcivilization).OnBombardedWithBiologicalWeaponsBy(majorcivilization);
        }

        public override void ReactToKnownCivilizationUseBiologicalWeapons(MajorCivilization majorcivilization) {
            base.ReactToKnownCivilizationUseBiologicalWeapons(majorcivilization);
            diplomacyPlanner.GetDiplomacyMajorCivTask(majorcivilization).ReactToKnownCivilizationUseBiologicalWeapons(majorcivilization);
        }

        public override void OnPlanetDestroyedWithStellarConverter(MajorCivilization majorcivilization) {
            base.OnPlanetDestroyedWithStellarConverter(majorcivilization);
            diplomacyPlanner.GetDiplomacyMajorCivTask(majorcivilization).OnPlanetDestroyedWithStellarConverter(majorcivilization);
        }

        public override void ReactToKnownCivilizationUseStellarConverter(MajorCivilization majorcivilization) {
            base.ReactToKnownCivilizationUseStellarConverter(majorcivilization);
            diplomacyPlanner.GetDiplomacyMajorCivTask(majorcivilization).ReactToKnownCivilizationUseStellarConverter(majorcivilization);
        }

        public override void OnKnownCivilizationsMakeDeal(Deal deal) {
            base.OnKnownCivilizationsMakeDeal(deal);
            // Both the sender's and the receiver's per-civilization tasks are notified of the
            // deal.
            diplomacyPlanner.GetDiplomacyMajorCivTask(deal.sender).OnKnownCivilizationMakeDeal(deal);
            diplomacyPlanner.GetDiplomacyMajorCivTask(deal.receiver).OnKnownCivilizationMakeDeal(deal);
        }

        /// <summary>
        /// The parameter named civilization hides the inherited field of the same name inside this
        /// method.
        /// </summary>
        public override void OnDispositionChanged(MajorCivilization civilization) {
            base.OnDispositionChanged(civilization);
            diplomacyPlanner.GetDiplomacyMajorCivTask(civilization).OnDispositionChanged();
        }

        public override Relationship.WarDeclarationType GetWarDeclarationReason(MajorCivilization rival) {
            return diplomacyPlanner.GetDiplomacyMajorCivTask(rival).GetWarDeclarationReason();
        }

        public override int GetLastVoteTurn() {
            // Read by other AIs' VoteForCouncil to decide whether this civilization's last vote
            // belongs to the current turn.
            return this.awareness.lastVoteTurn;
        }

        public override MajorCivilization GetLastVote() {
            return awareness.lastVote;
        }
    }
}
