/*
 * Runs the AI admiral for one side of a tactical battle. SetAdmiralBaseValues runs first: it
 * splits armed from unarmed squadrons, rates both fleets, chooses an opening strategy, deploys the
 * ships and sorts them into center, left and right groups. The first call to TakeActions starts
 * the opening moves. Each completed move reported through ReportMoveOrderComplete then triggers
 * the next step. The current strategy's delegate ends the opening once its groups are in range or
 * ready, and armed squadrons are then handed back to their own objective selection. Target lists
 * built from the enemy's blueprints serve GetPrimaryObjective and the other objective lookups, and
 * CheckRetreat can raise the retreat flag that TakeActions acts on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameCore.Utils;
using Backend.Fleets;
using GameCore;
using Backend.Civilizations;
using Backend.Tactical;

namespace Backend.Tactical
{
	[GameData]
	public class TacticalAdmiralAI
	{
		/// <summary>
		/// Lower and upper bounds of the random percentage of the force's ships that
		/// SetEscortsForCombatFleet marks as escorts during a retreat.
		/// </summary>
		public const int MIN_FLEET_ESCORTS = 20;
		public const int MAX_FLEET_ESCORTS = 40;
		/// <summary>
		/// Smallest forward distance of the first center move; StartCenterFlank uses it when half
		/// the deployment offset is shorter.
		/// </summary>
		public const float MIN_INITIAL_ADVANCE = 15.0f;
		/// <summary>
		/// Length of each stepwise move issued while a group closes on the enemy during the
		/// opening.
		/// </summary>
		public const float MIN_ADVANCE_SEGMENT = 8.0f;

        /// <summary>
        /// One entry per distinct ship blueprint, holding its ship count, its per-ship attack
        /// rating and its share of the enemy fleet's attack.
        /// </summary>
        [GameData]
        public class PriorityBlueprint
        {
            public int blueprintID;
            public float damagePower;
            public int shipCount;
            /// <summary>
            /// Share of the enemy fleet's total attack rating held by this blueprint: shipCount ×
            /// damagePower ÷ total. For the same fleet the shares add up to 1.
            /// </summary>
            public float fleetPower;
            public bool isUnarmed;
            public bool carryBombs;
        }
        /// <summary>
        /// The side this admiral commands; battlefield is taken from it in the constructor.
        /// </summary>
        public TaskForce force;
        public Battlefield battlefield;

        /// <summary>
        /// The three target lists are filled by the active priority delegate and read by the
        /// objective lookups. Like every NonSerialized list here, they are not saved with the
        /// admiral, and the parameterless constructor leaves them null.
        /// </summary>
        [NonSerialized]
        public List<PriorityBlueprint> primaryBlueprints;

        [NonSerialized]
        public List<PriorityBlueprint> secundaryBlueprints;

        [NonSerialized]
        public List<PriorityBlueprint> enemyBlueprints;

        /// <summary>
        /// True only when no allied squadron has an unarmed lead ship below hull class 4;
        /// AnalizeEnemyFleet sets it.
        /// </summary>
        [NonSerialized]
        public bool moveCapitalShips = false;

        /// <summary>
        /// During a retreat this list ends up holding the escorts: MakeGroups swaps it with
        /// escortList after grouping.
        /// </summary>
        [NonSerialized]
        public List<TacticalSquadron> attackerList;

        [NonSerialized]
        public List<TacticalSquadron> escortList;

        [NonSerialized]
        public List<TacticalSquadron> civilianList;

        [NonSerialized]
        public List<TacticalSquadron> allShipsInCombat;

        /// <summary>
        /// Squadrons that TakeActions sends into retreat before the rest of the force while retreat
        /// is set.
        /// </summary>
        [NonSerialized]
        public List<TacticalSquadron> retreatList;

        /// <summary>
        /// Squadrons taking part in the coordinated opening. They are removed one by one as they
        /// reach their goal or when the opening is cleared.
        /// </summary>
        [NonSerialized]
        public List<TacticalSquadron> onCoordinatedMoveList;

        /// <summary>
        /// Center and flank groups built by CreateFlanks. RemoveFromLists drops a squadron from the
        /// one list that matches its initialFlank.
        /// </summary>
        [NonSerialized]
        public List<TacticalSquadron> centerList;

        [NonSerialized]
        public List<TacticalSquadron> leftFlankList;


        [NonSerialized]
        public List<TacticalSquadron> rightFlankList;


        /// <summary>
        /// Strategy hooks. Each Init*Movement swaps in its own handlers, and a null value means
        /// that phase is not running.
        /// </summary>
        delegate void SetTargetPriority();
        delegate void ReportMovementComplete(TacticalSquadron squadron);
        delegate void CheckBreakOpening();

        private SetTargetPriority setTargetPriority;
        private ReportMovementComplete reportMovementComplete;
        private CheckBreakOpening checkBreakOpening;

        /// <summary>
        /// Aggregates gathered by AnalizeOwnFleet and AnalizeEnemyFleet. DecideStrategy compares
        /// the ship counts and average speeds.
        /// </summary>
        private float attackRating;
        private float enemyAttackRating_UNUSED;
        private float defenseRating;
        private float enemyDefenseRating;
        private int shipsCount;
        private int enemyShipsCount;
        private float fleetSpeedAverage;
        private float enemyFleetSpeedAverage;
        private int squadronOnMove_DEPRECATED;
        private int squadronOnDestiny_UNUSED;


        /// <summary>
        /// Opening plans. Line keeps everyone in the center; divide splits into two flanks; horns
        /// adds a slowed center between two flanks; the two defense plans advance next to the
        /// side's star defenses.
        /// </summary>
        public enum OpeningStrategy { none, line, divide, horns, frontDefense, backDefense };
        public OpeningStrategy takenStrategy = OpeningStrategy.none;

        /// <summary>
        /// Makes the first TakeActions call run the one-time opening setup.
        /// </summary>
        [NonSerialized]
        private bool IsFirstCall = true;
        /// <summary>
        /// Set by CheckRetreat and read by MakeGroups and TakeActions. TakeActions clears it only
        /// after it has ordered the whole force to retreat.
        /// </summary>
        public bool retreat = false;
        private float GINI_CHECK = 0.5f;

        public TacticalAdmiralAI() {}

        /// <summary>
        /// Builds every working list. extendRange starts at 1, which makes the range checks use
        /// plain weapon range until the opening handlers widen it.
        /// </summary>
        public TacticalAdmiralAI(TaskForce force)
        {
            this.force = force;
            battlefield = force.battlefield;
            enemyBlueprints = new List<PriorityBlueprint>();
            primaryBlueprints = new List<PriorityBlueprint>();
            secundaryBlueprints = new List<PriorityBlueprint>();
            attackerList = new List<TacticalSquadron>();
            escortList = new List<TacticalSquadron>();
            civilianList = new List<TacticalSquadron>();
            allShipsInCombat = new List<TacticalSquadron>();
            retreatList = new List<TacticalSquadron>();
            onCoordinatedMoveList = new List<TacticalSquadron>();
            centerList = new List<TacticalSquadron>();
            leftFlankList = new List<TacticalSquadron>();
            rightFlankList = new List<TacticalSquadron>();
            unarmedBlueprints = new List<PriorityBlueprint>();
            extendRange = 1;
        }

        #region Opening_Moves
        /// <summary>
        /// Below this many non-fighter ships, DecideStrategy always chooses the line plan.
        /// </summary>
        public static int MIN_SHIPS_FOR_OPENING_MOVES = 8;
        #region Flank_Control

        /// <summary>
        /// Squadrons in each group whose lead ship is furthest forward. The Get*FlankReference
        /// accessors recompute them when they are null or deleted.
        /// </summary>
        public TacticalSquadron frontCenterReference;
        public TacticalSquadron leftFlankReference;
        public TacticalSquadron rightFlankReference;
        /// <summary>
        /// Which enemy group each of our groups heads for; SetFlanksTo fills them. For the line
        /// plan, centerTo still being none makes the first completed move end the opening.
        /// </summary>
        public TacticalSquadron.Flank centerTo = TacticalSquadron.Flank.none;
        public TacticalSquadron.Flank leftFlankTo = TacticalSquadron.Flank.none;
        public TacticalSquadron.Flank rightFlankTo = TacticalSquadron.Flank.none;

        /// <summary>
        /// Readiness of each group. The divide and horns break checks end the opening when all
        /// required groups are ready, and an empty group counts as ready.
        /// </summary>
        public bool centerReady = true;
        public bool leftFlankReady = true;
        public bool rightFlankReady = true;

        public bool forceEndOpeningMove = false;
        public bool coordinateMoveOnProgress = false;

        /// <summary>
        /// Make each flank's ships go back to full throttle only on the first move it resolves.
        /// </summary>
        public bool leftFlankResetSpeed = false;
        public bool rightFlankResetSpeed = false;

        public float initialFleetCombatShipsCount = 0;

        /// <summary>
        /// Facing of the first coordinated squadron's lead ship at setup. AdvanceXDistance moves
        /// along this shared heading, not along each squadron's current facing.
        /// </summary>
        public Rot2 originalRot = new Rot2();

        #endregion

		[NonSerialized]
		public List<PriorityBlueprint> unarmedBlueprints;

		#endregion Opening_Moves
		/// <summary>
		/// The three objective lookups return the nearest visible enemy squadron whose lead
		/// blueprint is in the chosen priority list, or null when none matches.
		/// </summary>
		public TacticalSquadron GetPrimaryObjective(TacticalSquadron squadron)
        {
            return GetCloseTargetFromPriorityList(squadron, primaryBlueprints);
        }

        public TacticalSquadron GetSecundayObjective(TacticalSquadron squadron)
        {
            return GetCloseTargetFromPriorityList(squadron, secundaryBlueprints);
        }

		public TacticalSquadron GetUnarmedObjective(TacticalSquadron squadron)
		{
			return GetCloseTargetFromPriorityList(squadron, unarmedBlueprints);
		}

		/// <summary>
		/// Each call first copies pending user orders into the AI queue. It then gives the
		/// opening's break check a chance to run; when that check clears itself, armed squadrons go
		/// back to choosing their own objectives. Finally it issues retreat orders if a retreat is
		/// pending and the battlefield allows one.
		/// </summary>
		public void TakeActions()
        {
            // The first call starts the opening moves, so SetAdmiralBaseValues has to run before
            // it to build the groups and choose the strategy.
            if (IsFirstCall)
            {
                IsFirstCall = false;
                InitializeAdmiral();
				CheckIfSetAsideLeaders();
			}
            // Makes GetBrawlPosition recompute the enemy centroid once after each call.
            calculateBrawlerPosition = true;
            ProcessUserOrders();

            if (checkBreakOpening != null)
            {
                checkBreakOpening();
                // The break checks set checkBreakOpening to null when the opening ends, so a null
                // value here means it ended during this call.
                if (checkBreakOpening == null)
                {
                    SetSquadronsToState();
                }
            }

            if (setAsideLead)
            {
                CheckIfSetAsideLeaders();
            }

            if (retreat && !battlefield.IsRetreatOnCooldown())
            {
                // While retreatList has squadrons, the flag stays set, so these orders are issued
                // again on each call when retreat is off cooldown. Only the whole-force retreat
                // clears the flag.
                if (retreatList.Count > 0)
                {
                    RetreatList(retreatList);
                }
                else
                {
                    RetreatList(force.squads);
                    retreat = false;
                }
            }
        }

		public bool clearedOpeningMoves = false;

        public bool setAsideLead;

        public float extendRange;

        private void CheckIfSetAsideLeaders()
        {
            setAsideLead = false;
        }

        /// <summary>
        /// Posts a retreat notice for every non-bay squadron and puts into the Retreating state
        /// only those ships whose CanRetreat returns true.
        /// </summary>
        public void RetreatList(List<TacticalSquadron> squadronList)
        {
            foreach (TacticalSquadron squadron in squadronList)
            {
                if (squadron is TacticalFighterBay)
                    continue;

                battlefield.PushMessage(new MessageTacticalNotification("enemy_squadron_attempting_retreat", squadron.leadShip.blueprint.GetName(), string.Empty, squadron.ID), false);
                List<TacticalShip> retreatingShips = squadron.ships.Where(s => s.CanRetreat()).ToList();
                foreach (TacticalShip ship in retreatingShips)
                {
                    ship.AssignState(TacticalObject.State.Retreating);
                }
            }
        }

        /// <summary>
        /// Wraps each queued user order in an envelope, pushes it to the force's AI order queue in
        /// arrival order, then empties the user queue so no order is forwarded twice.
        /// </summary>
        public void ProcessUserOrders()
        {
            for (int i = 0; i < force.userOrders.Count; i++)
            {
                ActionTacticalUserOrder userOrder = force.userOrders[i];
                force.PushAIOrder(new TacticalOrderEnvelope(userOrder.order, false, true));
            }
            force.userOrders.Clear();
        }

        /// <summary>
        /// Sends admiral-level orders to their handlers by runtime type. Any other type is only
        /// logged.
        /// </summary>
        public void TakeOrder(TacticalAdmiralOrder order)
        {
            if (order is TacticalAdmiralOrderMatchSpeed)
            {
                MatchSpeedOrderTake(order as TacticalAdmiralOrderMatchSpeed);
            }
            else if (order is TacticalOrderToggleAdmiral)
            {
                ToggleAdmiral();
            }
            else if (order is TacticalAdmiralOrderForceAutocast)
            {
                ForceSpecialsAutocast(order as TacticalAdmiralOrderForceAutocast);
            }
            else
            {
                Backend.Core.Client.LogError("Unknown order type: " + order);
            }
        }

        /// <summary>
        /// Toggles whether this civilization has captain initiative turned off. The battlefield
        /// stores the ID of the civilization that turned it off, and -1 when none has.
        /// </summary>
        public void ToggleAdmiral()
        {
            if (battlefield.turnOffCaptainIniciativeCivID == force.owner.ID)
            {
                // Turning initiative back on sets every non-bay squadron to Idle with automatic
                // formations again.
                battlefield.turnOffCaptainIniciativeCivID = -1;
                foreach (TacticalSquadron squadron in force.GetAlliedSquadrons())
                {
                    if (squadron is TacticalFighterBay)
                        continue;

                    squadron.squadronState = TacticalSquadron.State.Idle;
                    squadron.automaticFormation = true;
                }
            }
            else
            {
                battlefield.turnOffCaptainIniciativeCivID = force.owner.ID;
                foreach (TacticalSquadron squadron in force.GetAlliedSquadrons())
                {
                    if (squadron is TacticalFighterBay)
                        continue;

                    squadron.automaticFormation = false;
                    // If a coordinated opening is still running at battle time zero, the whole
                    // opening is cleared and the method returns at once, so the remaining
                    // squadrons are not visited in this call.
                    if (squadron.onCoordinatedMove && battlefield.time == 0f)
                    {
                        ClearOpeningMoves();
                        return;
                    }
                    if (squadron.currentOrder is TacticalOrderAttack)
                    {
                        // Reissues the squadron's attack order on its current target as a fresh
                        // admiral order.
                        squadron.TakeOrder(new TacticalOrderEnvelope(new TacticalOrderAttack(squadron, squadron.targetSquadron, squadron.targetSquadron.leadShip, false, null), true, false));
                    }
                }
            }
        }

        /// <summary>
        /// Runs when the opening ends. Unless this civilization has turned captain initiative off,
        /// every armed non-bay squadron is set to select its own objective with automatic formation
        /// on.
        /// </summary>
        public void SetSquadronsToState()
        {
            if (battlefield.turnOffCaptainIniciativeCivID != force.owner.ID)
            {
                foreach (TacticalSquadron squadron in force.GetAlliedSquadrons())
                {
                    if (squadron is TacticalFighterBay)
                        continue;

                    if (!squadron.leadShip.blueprint.hull.isUnarmed)
                    {
                        squadron.squadronState = TacticalSquadron.State.SelectingObjective;
                        squadron.automaticFormation = true;
                    }
                }
            }
        }

        public void ForceSpecialsAutocast(TacticalAdmiralOrderForceAutocast order)
        {
            force.forceAutocast = order.forceAutocast;
        }

        /// <summary>
        /// Runs at most once. It drops each allied squadron's current order and its matching
        /// admiral envelope, takes the squadron out of the opening lists and stops every ship where
        /// it stands at full throttle. It then disables the break check so TakeActions no longer
        /// runs it.
        /// </summary>
        public void ClearOpeningMoves()
        {
            if (!clearedOpeningMoves)
            {
                foreach (TacticalSquadron squadron in force.GetAlliedSquadrons())
                {
                    if (squadron.currentOrder != null)
                    {
                        TacticalOrderEnvelope currentEnvelope = squadron.admiralOrders.Find(o => o.order == squadron.currentOrder);
                        if (currentEnvelope != null)
                        {
                            squadron.admiralOrders.Remove(currentEnvelope);
                        }
                        squadron.currentOrder = null;
                    }
                    squadron.squadronState = TacticalSquadron.State.Idle;
                    RemoveFromCoordinatedList(squadron);
                    foreach (TacticalShip ship in squadron.ships)
                    {
                        ship.targetPos = ship.position;
                        ship.targetRot = ship.rotation;
                        ship.desiredRot = null;
                        ship.currentSpeed = 1.0f;
                        ship.stop = true;
                    }
                }
                checkBreakOpening = null;
                clearedOpeningMoves = true;
            }
        }

        /// <summary>
        /// Gives every listed squadron the same absolute speed, the lowest minMaxSpeed among them.
        /// IDs that do not resolve to a squadron are skipped.
        /// </summary>
        public void MatchSpeedOrderTake(TacticalAdmiralOrderMatchSpeed order)
        {
            List<TacticalSquadron> squadronList = new List<TacticalSquadron>(order.squadronIDList.Count);
            float lowestMaxSpeed = float.MaxValue;
            foreach (int squadronID in order.squadronIDList)
            {
                TacticalSquadron squadron = battlefield.GetObject<TacticalSquadron>(squadronID);
                if (squadron != null)
                {
                    // Each squadron's minMaxSpeed is compared and stored. The same applies in
                    // MatchSquadSpeeds.
                    if (squadron.minMaxSpeed < lowestMaxSpeed)
                    {
                        lowestMaxSpeed = squadron.minMaxSpeed;
                    }
                    squadronList.Add(squadron);
                }
            }
            MatchSpeeds(squadronList, lowestMaxSpeed);
        }

        /// <summary>
        /// Sets each ship's throttle to speed ÷ maxVelocity. For example, a shared speed of 3 gives
        /// a ship with maxVelocity 6 a throttle of 0.5, and a ship with maxVelocity 3 a throttle of
        /// 1.
        /// </summary>
        private void MatchSpeeds(List<TacticalSquadron> squadronList, float speed)
        {
            foreach (TacticalSquadron squadron in squadronList)
            {
                foreach (TacticalShip ship in squadron.ships)
                {
                    ship.currentSpeed = speed / ship.maxVelocity;
                }
            }
        }

        /// <summary>
        /// The order of steps matters. The counts from SeparateCivilianShips and AnalizeForces feed
        /// DecideStrategy; the strategy picks the deployment; MakeGroups needs both the strategy
        /// and allShipsInCombat; SetStartReferences reads the groups that MakeGroups built.
        /// </summary>
        public void SetAdmiralBaseValues()
        {
            SeparateCivilianShips();
            AnalizeForces();
            DecideStrategy();
            // Baselines for CheckRetreat: the starting non-fighter ship count, and the firepower
            // of the armed non-fighter ships.
            initialShips = force.GetAlliedShips().Count(s => !(s is TacticalFighter));
            List<Ship> combatShips = force.GetAlliedShips().Where(s => !(s is TacticalFighter) && !s.blueprint.hull.isUnarmed).Select(s => s.baseShip).ToList();
            initialMilitaryRating = FleetCombatHelper.GetShipMilitaryFirepower(combatShips, true, false);
            // The divide and horns plans use the strong-middle deployment. Every other plan
            // deploys as a phalanx.
            if (takenStrategy == OpeningStrategy.horns || takenStrategy == OpeningStrategy.divide)
            {
                battlefield.tacticalDeployment.StrongMidDeploy(force.squads, force.side == TaskForce.BattlefieldSide.Attacker);
            }
            else
            {
                battlefield.tacticalDeployment.PhalanxDeploy(force.squads, force.side == TaskForce.BattlefieldSide.Attacker);
            }
            MakeGroups();
            SetStartReferences();
        }

        /// <summary>
        /// Appends every squadron with an unarmed lead ship to civilianList and every other
        /// squadron to allShipsInCombat, adding its ship count to the initial combat total. Nothing
        /// is cleared first.
        /// </summary>
        public void SeparateCivilianShips()
        {
            foreach (TacticalSquadron squadron in force.squads)
            {
                if (squadron.leadShip.blueprint.hull.isUnarmed)
                {
                    civilianList.Add(squadron);
                }
                else
                {
                    allShipsInCombat.Add(squadron);
                    initialFleetCombatShipsCount += squadron.ships.Count;
                }
            }
        }

        public float initialMilitaryRating = 0;

        public int initialShips = 0;

		/// <summary>
		/// Retreat is forced if the main attacker ships are destroyed and only support ships remain.
		/// </summary>
		public void CheckRetreat()
        {
            // Only non-fighter ships that have a base ship are counted. With either side empty
            // there is nothing to compare.
            List<Ship> allyShips = force.GetAlliedShips().Where(s => !(s is TacticalFighter) && s.baseShip != null).Select(s => s.baseShip).ToList();
            List<Ship> enemyShips = force.GetEnemyShips().Where(s => !(s is TacticalFighter) && s.baseShip != null).Select(s => s.baseShip).ToList();

            if (allyShips.Count == 0 ||
                enemyShips.Count == 0)
            {
                return;
            }

            int supportShipCount = allyShips.Count(s => s.blueprint.hull.isUnarmed);
            int militaryShipCount = allyShips.Count(s => !s.blueprint.hull.isUnarmed);

            // A force that started with ships and now has only unarmed support ships left always
            // retreats.
            bool needForcedRetreat = (initialShips > 0) && (supportShipCount > 0) && (militaryShipCount == 0);

            if (needForcedRetreat)
            {
                retreat = true;
                return;
			}

			int minShipNumberForRetreat = 4;
			int minMilitaryShipNumberForRetreat = 2;

			// Small battles are exempt from the chance-based retreat: fewer than 4 ships at the
			// start, or fewer than 2 now.
			if (initialShips < minShipNumberForRetreat || (militaryShipCount + supportShipCount) < minMilitaryShipNumberForRetreat)
			{
				return;
			}

			List<Ship> combatShips = force.GetAlliedShips().Where(s => !(s is TacticalFighter) && !s.blueprint.hull.isUnarmed).Select(s => s.baseShip).ToList();
            float shipMilitaryFirepower = FleetCombatHelper.GetShipMilitaryFirepower(combatShips, true);
            float justificationCoeficient = 0.2f;
            // When remaining firepower has dropped below 20% of the starting rating, the force
            // does not retreat. For example, a start of 100 and 15 now gives 0.15 < 0.2, so the
            // method returns here.
            bool antyRetreatCondition = (initialMilitaryRating > 0) && (shipMilitaryFirepower / initialMilitaryRating < justificationCoeficient);

            if (!force.profile.canRetreat || antyRetreatCondition)
            {
                return;
            }

            // second condition -> chances of winning against enemy.

            float predictedChanceOfSuccessOnRetreat = FleetCombatHelper.GetChancesAgainst(allyShips, enemyShips, GetTacticalShipIntegrity);

			// The chance estimate uses live hull and shield values through
			// GetTacticalShipIntegrity, and it is compared to the profile's threshold.
			if (predictedChanceOfSuccessOnRetreat < force.profile.minRetreatValue)
            {
                retreat = true;
            }
        }

        /// <summary>
        /// Integrity callback for FleetCombatHelper. It reads the tactical ship's current hull and
        /// shield when the base ship is mapped on the battlefield; otherwise it uses the base
        /// ship's hull and assumes full shields.
        /// </summary>
        private void GetTacticalShipIntegrity(Ship ship,
                                              out float hullIntegrity,
                                              out float shieldIntegrity)
        {
            if (battlefield.shipToTacticalShip.ContainsKey(ship))
            {
                hullIntegrity = battlefield.shipToTacticalShip[ship].hullIntegrity;
                shieldIntegrity = battlefield.shipToTacticalShip[ship].shieldIntegrity;
            }
            else
            {
                hullIntegrity = ship.hullIntegrity;
                shieldIntegrity = 1.0f;
            }
        }
        /// <summary>
        /// The priority delegate has to be chosen before AnalizeEnemyFleet, because that method
        /// calls it. Only AI-controlled forces with the Bombers profile target bomb carriers first.
        /// </summary>
        public void AnalizeForces()
        {
            setTargetPriority = PriorizeTargetingByAttackPower;
            if (force.isAIControlled && force.profile.priority == TacticalProfile.Priority.Bombers)
            {
                setTargetPriority = PriorizeTargetingByBombCarriers;
            }
            AnalizeOwnFleet();
            AnalizeEnemyFleet();
        }

        /// <summary>
        /// Adds each non-fighter ship's ratings to the running fields and averages their maximum
        /// speed. The fields are added to, not reset.
        /// </summary>
        public void AnalizeOwnFleet()
        {
            List<TacticalShip> ownShips = new List<TacticalShip>();

            ownShips = force.ships;

            float averageVelocity = 0;
            foreach (TacticalShip ship in ownShips)
            {
                if (ship is TacticalFighter)
                    continue;

                attackRating += ship.blueprint.GetAttackRating();
                defenseRating += ship.blueprint.GetDefenseRating();
                averageVelocity += ship.maxVelocity;
                shipsCount++;
            }

            fleetSpeedAverage = averageVelocity / shipsCount;
        }

        /// <summary>
        /// Sorting by blueprint ID puts equal blueprints next to each other, so one
        /// PriorityBlueprint is made per run of IDs. For example, IDs 3, 3, 7 give an entry for 3
        /// with two ships and one for 7 with one ship.
        /// </summary>
        public void AnalizeEnemyFleet()
        {
            enemyBlueprints.Clear();
            List<TacticalShip> enemyShips = new List<TacticalShip>();

            enemyShips = force.GetEnemyShips();

            var enemyShipOrdered = enemyShips.OrderBy(ships => ships.blueprint.ID);

            int lastBlueprintID = -1;
            PriorityBlueprint newPriority = new PriorityBlueprint();

            float shipAttackRating = 0;
            float fleetAttackAccumulate = 0;
            float shipDefenseRating = 0;
            float fleetSpeed = 0;
            float fleetSpeedAccumulate = 0;

            enemyShipsCount = 0;

            foreach (TacticalShip ship in enemyShipOrdered)
            {
                int shipBlueprintID = ship.blueprint.ID;
                if (shipBlueprintID != lastBlueprintID)
                {
                    newPriority = new PriorityBlueprint();
                    newPriority.blueprintID = shipBlueprintID;

                    shipAttackRating = ship.blueprint.GetAttackRating();
                    shipDefenseRating = ship.blueprint.GetDefenseRating();
                    fleetSpeed = ship.maxVelocity;

                    newPriority.damagePower = shipAttackRating;
                    lastBlueprintID = shipBlueprintID;
                    newPriority.isUnarmed = ship.blueprint.hull.isUnarmed;
                    enemyBlueprints.Add(newPriority);
                }

                // Counts and totals are added for every ship, so a blueprint's rating is added
                // once for each ship of that design.
                newPriority.shipCount++;
                fleetAttackAccumulate += shipAttackRating;
                enemyDefenseRating += shipDefenseRating;
                fleetSpeedAccumulate += fleetSpeed;
                enemyShipsCount++;
            }

            enemyAttackRating_UNUSED = fleetAttackAccumulate;
            enemyFleetSpeedAverage = fleetSpeedAccumulate / enemyShipsCount;

            // PriorityBlueprint is a class, so setting fleetPower through auxPriority changes the
            // entry in enemyBlueprints. For example, if blueprint 3 rates 10 and blueprint 7 rates
            // 20, the total is 40, and blueprint 3 gets 2 × 10 ÷ 40 = 0.5.
            foreach (PriorityBlueprint priority in enemyBlueprints)
            {
                float powerPercentage = (priority.shipCount * priority.damagePower) / fleetAttackAccumulate;
                PriorityBlueprint auxPriority = priority;
                auxPriority.fleetPower = powerPercentage;
            }

            // Sorts the finished entries into primary, secondary and unarmed target lists.
            if (setTargetPriority != null)
                setTargetPriority();

            int unarmedSquadronCount = 0;
            foreach (TacticalSquadron ourSquadron in force.GetAlliedSquadrons())
            {
                if (ourSquadron.leadShip == null)
                    continue;
                
                if (ourSquadron.leadShip.blueprint.hull.hullClass < 4 &&
                    ourSquadron.leadShip.blueprint.hull.isUnarmed)
                {
                    unarmedSquadronCount++;
                }
            }

            if (unarmedSquadronCount > 0)
            {
                moveCapitalShips = false;
            }
            else
            {
                moveCapitalShips = true;
            }

            // Only AI-controlled forces whose faction can retreat check for retreat here, and only
            // while no retreat is already pending.
            if (force.isAIControlled && !retreat && force.faction.canRetreat)
            {
                CheckRetreat();
            }
        }

		/// <summary>
		/// Unarmed blueprints are moved to their own list by walking the sorted list backwards, so
		/// a removal never shifts an entry that has not been checked yet. The rest are dealt
		/// alternately: the strongest remaining goes to primary, the weakest remaining to
		/// secondary.
		/// </summary>
		private void PriorizeTargetingByAttackPower()
        {
            primaryBlueprints.Clear();
            secundaryBlueprints.Clear();
			unarmedBlueprints.Clear();

			var priorityOrdered = enemyBlueprints.OrderByDescending(b => b.fleetPower).ToList();

			int i = priorityOrdered.Count;
			while (--i >= 0)
			{
				PriorityBlueprint p = priorityOrdered[i];
				if (p.isUnarmed)
				{
					unarmedBlueprints.Add(p);
					priorityOrdered.Remove(p);
				}
			}

			// For example, shares A 0.4, B 0.3, C 0.2, D 0.1 give primary A, secondary D, primary
			// B, secondary C. With an odd count, primary gets the extra entry.
			bool toPrimary = true;

            while (priorityOrdered.Count > 0)
            {
                PriorityBlueprint auxPriority;
                if (toPrimary)
                {
                    auxPriority = priorityOrdered.First();
                    primaryBlueprints.Add(auxPriority);
                }
                else
                {
					auxPriority = priorityOrdered.Last();
                    secundaryBlueprints.Add(auxPriority);
                }
                priorityOrdered.Remove(auxPriority);
                toPrimary = !toPrimary;
            }
        }

        /// <summary>
        /// Keeps the original order. A blueprint flagged as carrying bombs goes to primary even if
        /// it is also unarmed.
        /// </summary>
        private void PriorizeTargetingByBombCarriers()
        {
            primaryBlueprints.Clear();
            secundaryBlueprints.Clear();
            unarmedBlueprints.Clear();

            foreach (PriorityBlueprint p in enemyBlueprints)
            {
                if (p.carryBombs)
                {
                    primaryBlueprints.Add(p);
                }
                else if (p.isUnarmed)
                {
                    unarmedBlueprints.Add(p);
                }
                else
                {
                    secundaryBlueprints.Add(p);
                }
            }
        }

        /// <summary>
        /// Chooses no opening when this civilization has captain initiative off, when openings are
        /// disabled, or when the owner is a monster or Orion civilization. Star defenses decide
        /// between the two defense plans.
        /// </summary>
        public void DecideStrategy()
        {
            if (battlefield.turnOffCaptainIniciativeCivID == force.owner.ID ||
                Battlefield.DISABLE_OPENING_MOVES ||
                force.owner is Backend.Civilizations.MonsterCivilization||
                force.owner is Backend.Civilizations.OrionCivilization
                )
            {
                takenStrategy = OpeningStrategy.none;
                return;
            }
            bool behind;
            if (force.HasStarDefenses(out behind))
            {
                if (behind)
                {
                    takenStrategy = OpeningStrategy.backDefense;
                }
                else
                {
                    takenStrategy = OpeningStrategy.frontDefense;
                }
                return;
            }
            // A smaller-or-equal fleet that is not faster, or a fleet under the minimum size,
            // holds a line. For example, 10 ships against 12 with average speeds 5 against 6
            // chooses line.
            if ((shipsCount <= enemyShipsCount && fleetSpeedAverage <= enemyFleetSpeedAverage) || shipsCount < MIN_SHIPS_FOR_OPENING_MOVES)
            {
                takenStrategy = OpeningStrategy.line;
            }
            else
            {
                // A larger or faster fleet splits. A wide spread of ship speeds gives horns, and
                // an even spread gives divide.
                float fleetGINI = GetSpeedGINI();
                if (fleetGINI > Battlefield.GINI_BREAK_VALUE)
                {
                    takenStrategy = OpeningStrategy.horns;
                }
                else
                {
                    takenStrategy = OpeningStrategy.divide;
                }
            }
        }

        /// <summary>
        /// Without a retreat, every non-bay, non-structure squadron in allShipsInCombat joins the
        /// coordinated opening. With a retreat, SetEscortsForCombatFleet has already removed the
        /// escorts from allShipsInCombat and put every other squadron into attackerList, so the
        /// squadrons visited here go to retreatList.
        /// </summary>
        public void MakeGroups()
        {
            if (retreat)
            {
                SetEscortsForCombatFleet();
            }
            foreach (TacticalSquadron squadron in allShipsInCombat)
            {
                if (squadron is TacticalFighterBay)
                    continue;

                if (retreat)
                {
                    if (squadron.leadShip.blueprint.hull.isUnarmed || attackerList.Contains(squadron))
                    {
                        retreatList.Add(squadron);
                        continue;
                    }
                    else
                    {
                        squadron.isEscort = false;
                    }
                }

                if (squadron.leadShip.blueprint.hull.isStructure)
                    continue;

                onCoordinatedMoveList.Add(squadron);
            }
            CreateFlanks();

            // After grouping, the escorts become the attacker list and the escort list is emptied.
            if (retreat)
            {
                attackerList.Clear();
                attackerList.AddRange(escortList);
                escortList.Clear();
            }
        }

        /// <summary>
        /// Only divide and horns use flanks. Every other plan places all coordinated squadrons in
        /// the center.
        /// </summary>
        private void CreateFlanks()
        {
            //Setting initial flank value
            if (takenStrategy == OpeningStrategy.divide)
            {
                SetFlanksForDivideStrategy();
            }
            else if (takenStrategy == OpeningStrategy.horns)
            {
                SetFlanksForHornsStrategy();
            }
            else
            {
                foreach (TacticalSquadron squadron in onCoordinatedMoveList)
                {
                    squadron.initialFlank = TacticalSquadron.Flank.Center;
                    centerList.Add(squadron);
                }
            }
        }

        /// <summary>
        /// A squadron that already has a Left or Right initialFlank keeps it. Any other squadron
        /// goes to the smaller flank, and ties go right. For example, 2 left and 2 right sends it
        /// right, while 2 left and 3 right sends it left.
        /// </summary>
        private void SetFlanksForDivideStrategy()
        {
            foreach (TacticalSquadron squadron in onCoordinatedMoveList)
            {
                if (squadron.initialFlank == TacticalSquadron.Flank.Left)
                {
                    leftFlankList.Add(squadron);
                }
                else if (squadron.initialFlank == TacticalSquadron.Flank.Right)
                {
                    rightFlankList.Add(squadron);
                }
                else
                {
                    if (leftFlankList.Count < rightFlankList.Count)
                    {
                        leftFlankList.Add(squadron);
                        squadron.initialFlank = TacticalSquadron.Flank.Left;
                    }
                    else
                    {
                        rightFlankList.Add(squadron);
                        squadron.initialFlank = TacticalSquadron.Flank.Right;
                    }
                }
            }
        }

        /// <summary>
        /// Squadrons are ordered by hull class, largest first, then by squadronFromLineCenter,
        /// ascending. The center takes from the front of that order and the flanks take from the
        /// back, alternately. For example, five ordered squadrons S1 to S5 give center S1, flank
        /// S5, center S2, flank S4, center S3.
        /// </summary>
        private void SetFlanksForHornsStrategy()
        {
            IOrderedEnumerable<TacticalSquadron> squadronOrdered = onCoordinatedMoveList.OrderByDescending(squadron => squadron.leadShip.blueprint.hull.hullClass).ThenBy(squadron => squadron.squadronFromLineCenter);
            List<TacticalSquadron> squadronOrderedList = new List<TacticalSquadron>();
            squadronOrderedList.AddRange(squadronOrdered);

            bool toCenter = true;
            TacticalSquadron deployingSquadron = null;
            while (squadronOrderedList.Count > 0)
            {

                if (toCenter)
                {
                    deployingSquadron = squadronOrderedList.First();
                    // A center pick has any earlier flank assignment overwritten.
                    deployingSquadron.initialFlank = TacticalSquadron.Flank.Center;
                    centerList.Add(deployingSquadron);
                }
                else
                {
                    deployingSquadron = squadronOrderedList.Last();
                    if (deployingSquadron.initialFlank == TacticalSquadron.Flank.Left)
                    {
                        leftFlankList.Add(deployingSquadron);
                    }
                    else if (deployingSquadron.initialFlank == TacticalSquadron.Flank.Right)
                    {
                        rightFlankList.Add(deployingSquadron);
                    }
                    else
                    {
                        if (leftFlankList.Count < rightFlankList.Count)
                        {
                            leftFlankList.Add(deployingSquadron);
                            deployingSquadron.initialFlank = TacticalSquadron.Flank.Left;
                        }
                        else
                        {
                            rightFlankList.Add(deployingSquadron);
                            deployingSquadron.initialFlank = TacticalSquadron.Flank.Right;
                        }
                    }
                }
                squadronOrderedList.Remove(deployingSquadron);

                toCenter = !toCenter;
            }
        }

        /// <summary>
        /// Captures the shared forward heading and the first reference squadron of each group. When
        /// the center group is empty under the backDefense plan, the first structure squadron
        /// stands in as the center reference.
        /// </summary>
        public void SetStartReferences()
        {
            if (onCoordinatedMoveList.Count > 0)
            {
                originalRot = onCoordinatedMoveList[0].leadShip.rotation;
            }
            if (!SetCenterReference())
            {
                if (takenStrategy == OpeningStrategy.backDefense || 
                    takenStrategy == OpeningStrategy.backDefense)
                {
                    foreach (TacticalSquadron squad in force.squads)
                    {
                        if (squad.leadShip.blueprint.hull.isStructure)
                        {
                            frontCenterReference = squad;
                            break;
                        }
                    }
                }
            }
            SetLeftFlankReference();
            SetRightFlankReference();
        }

        /// <summary>
        /// Chooses each group's target from our plan and the enemy admiral's plan and flank sizes,
        /// so the enemy's groups must already be built. A line facing a divided enemy turns its
        /// center toward the larger enemy flank, with ties going right.
        /// </summary>
        public void SetFlanksTo()
        {
            TacticalAdmiralAI foe = force.GetEnemyAdmiral();
            TacticalAdmiralAI.OpeningStrategy foeStartegy = foe.takenStrategy;
            if (takenStrategy == OpeningStrategy.none)
            {
                return;
            }

            if (takenStrategy == OpeningStrategy.line)
            {
                if (foeStartegy == OpeningStrategy.divide)
                {
                    if (foe.leftFlankList.Count > foe.rightFlankList.Count)
                    {
                        centerTo = TacticalSquadron.Flank.Left;
                    }
                    else
                    {
                        centerTo = TacticalSquadron.Flank.Right;

                    }
                }
                else
                {
                    centerTo = TacticalSquadron.Flank.Center;

                }
            }
            else
            if (takenStrategy == OpeningStrategy.divide)
            {
                // Dividing against a line sends only our larger flank at the enemy center, with
                // ties going to the right flank; the other flank keeps none and will advance
                // straight.
                if (foeStartegy == OpeningStrategy.line)
                {
                    if (leftFlankList.Count > rightFlankList.Count)
                    {
                        leftFlankTo = TacticalSquadron.Flank.Center;
                    }
                    else
                    {
                        rightFlankTo = TacticalSquadron.Flank.Center;
                    }
                }
                else
                if (foeStartegy == OpeningStrategy.divide ||
                    foeStartegy == OpeningStrategy.horns)
                {
                    // Against a split enemy, each of our flanks targets the opposite-named enemy
                    // flank.
                    leftFlankTo = TacticalSquadron.Flank.Right;
                    rightFlankTo = TacticalSquadron.Flank.Left;
                }
            }
            else
            if (takenStrategy == OpeningStrategy.horns)
            {
                if (foeStartegy == OpeningStrategy.divide)
                {
                    leftFlankTo = TacticalSquadron.Flank.Right;
                    rightFlankTo = TacticalSquadron.Flank.Left;
                    if (foe.leftFlankList.Count > foe.rightFlankList.Count)
                    {
                        centerTo = TacticalSquadron.Flank.Left;
                    }
                    else
                    {
                        centerTo = TacticalSquadron.Flank.Right;

                    }
                }
                else
                if (foeStartegy == OpeningStrategy.horns)
                {
                    leftFlankTo = TacticalSquadron.Flank.Right;
                    rightFlankTo = TacticalSquadron.Flank.Left;
                    centerTo = TacticalSquadron.Flank.Center;
                }
                else
                {
                    centerTo = TacticalSquadron.Flank.Center;
                }
            }
        }

        public bool SetCenterReference()
        {
            frontCenterReference = GetReferenceElement(centerList, (force.side == TaskForce.BattlefieldSide.Attacker));
            return (frontCenterReference != null);
        }

        public bool SetLeftFlankReference()
        {
            leftFlankReference = GetReferenceElement(leftFlankList, (force.side == TaskForce.BattlefieldSide.Attacker));
            return (leftFlankReference != null);
        }

        public bool SetRightFlankReference()
        {
            rightFlankReference = GetReferenceElement(rightFlankList, (force.side == TaskForce.BattlefieldSide.Attacker));

            return (rightFlankReference != null);
        }

        /// <summary>
        /// Returns the squadron whose lead ship has the largest x for the attacker side or the
        /// smallest x for the defender, which is the direction CheckIfFlankPassFlankReference
        /// treats as forward. An empty list gives null.
        /// </summary>
        private TacticalSquadron GetReferenceElement(List<TacticalSquadron> squadronList, bool high)
        {
            TacticalSquadron selectedReference = null;
            float objectivePosition = 0;
            foreach (TacticalSquadron squad in squadronList)
            {
                float squadPosition = squad.leadShip.position.x;
                if (selectedReference == null)
                {
                    selectedReference = squad;
                    objectivePosition = squadPosition;
                    continue;
                }
                if (high)
                {
                    if (squadPosition > objectivePosition)
                    {
                        selectedReference = squad;
                        objectivePosition = squadPosition;
                    }
                }
                else
                {
                    if (squadPosition < objectivePosition)
                    {
                        selectedReference = squad;
                        objectivePosition = squadPosition;
                    }
                }
            }
            return selectedReference;
        }

        public void InitializeAdmiral()
        {
            StartOpeningMoves();
        }

        /// <summary>
        /// The case without an opening sets target priority back to attack power, which replaces a
        /// bomber priority chosen in AnalizeForces. Flank squadrons get arrow formations unless
        /// this civilization has captain initiative off.
        /// </summary>
        public void StartOpeningMoves()
        {
            switch (takenStrategy)
            {
                case OpeningStrategy.frontDefense:
                {
                    InitFrontDefenseMovement();
                    break;
                }
                case OpeningStrategy.backDefense:
                {
                    InitBackDefenseMovement();
                    break;
                }
                case OpeningStrategy.line:
                    {
                        InitLineMovement();
                        break;
                    }
                case OpeningStrategy.divide:
                    {
                        InitDivideMovement();
                        break;
                    }
                case OpeningStrategy.horns:
                    {
                        InitHornMovement();
                        break;
                    }
                default:
                    {
                        setTargetPriority = PriorizeTargetingByAttackPower;
                        break;
                    }

            }
            if (battlefield.turnOffCaptainIniciativeCivID != force.owner.ID)
            {
                SetInitialsFormations();
            }
        }

        public void SetInitialsFormations()
        {
            foreach (TacticalSquadron squadron in leftFlankList)
            {
                squadron.CreateFormation(SerializedData<TacticalFormationType>.Get("formation_arrow"), true);
            }
            foreach (TacticalSquadron squadron in rightFlankList)
            {
                squadron.CreateFormation(SerializedData<TacticalFormationType>.Get("formation_arrow"), true);
            }
        }

        public void RemoveFromCoordinatedList(TacticalSquadron squadron)
        {
            squadron.onCoordinatedMove = false;
            RemoveFromLists(squadron);
        }

        /// <summary>
        /// Only the flank list that matches the squadron's initialFlank is searched.
        /// </summary>
        public void RemoveFromLists(TacticalSquadron squadron)
        {
            onCoordinatedMoveList.Remove(squadron);

            if (squadron.initialFlank == TacticalSquadron.Flank.Center)
            {
                centerList.Remove(squadron);
            }
            else
            if (squadron.initialFlank == TacticalSquadron.Flank.Left)
            {
                leftFlankList.Remove(squadron);
            }
            else
            if (squadron.initialFlank == TacticalSquadron.Flank.Right)
            {
                rightFlankList.Remove(squadron);
            }

        }

        /// <summary>
        /// Entry point for a squadron that has finished a move. It hands the squadron to the
        /// running strategy's handler, which issues the next step, and does nothing once the
        /// opening has ended.
        /// </summary>
        public void ReportMoveOrderComplete(TacticalSquadron squadron)
        {
            if (reportMovementComplete != null)
                reportMovementComplete(squadron);
        }

        private void InitFrontDefenseMovement()
        {
            reportMovementComplete = OnDefenseMovementComplete;
            checkBreakOpening = checkBreakDefenseOpening;

            coordinateMoveOnProgress = true;

            // Finds the widest structure on our side. The zero comparison lets the first structure
            // seen set the starting value.
            float biggestBaseWide = 0;
            foreach (TacticalSquadron squad in force.squads)
            {
                if (squad.leadShip.blueprint.hull.isStructure)
                {
                    if (biggestBaseWide == default(int) ||
                        squad.leadShip.wideValue > biggestBaseWide)
                    {
                        biggestBaseWide = squad.leadShip.wideValue;
                    }
                }
            }

            foreach (TacticalSquadron squad in centerList)
            {
                // Distance is the lead's distance from x = 0 plus that width, minus its hull
                // class. For example, x = -30, width 5 and class 3 give 32 units along the lead's
                // facing.
                float advanceDistance = System.Math.Abs(squad.leadShip.position.x) + biggestBaseWide;
                float adjustedAdvance = advanceDistance - squad.leadShip.blueprint.hull.hullClass;
                
                Vec3 desiredPosition = squad.leadShip.position + (squad.leadShip.rotation.Direction() * adjustedAdvance);
                Vec3 destiny = GetDestinyWithOutAsteroids(desiredPosition, squad.leadShip.cachedBounds);
                squad.TakeOrder(new TacticalOrderEnvelope(new TacticalOrderMove(squad, destiny, true),true,false));
                squad.onCoordinatedMove = true;
            }
        }

        private void InitBackDefenseMovement()
        {
            reportMovementComplete = OnDefenseMovementComplete;
            checkBreakOpening = checkBreakDefenseOpening;

            coordinateMoveOnProgress = true;

            // Each center squadron moves max(6, |7 − hull class|) along its facing. For example,
            // class 2 moves 6 and class 14 moves 7.
            foreach (TacticalSquadron squad in centerList)
            {
                float minimalAdvance = 6;
                float adjustedAdvance = System.Math.Max(minimalAdvance, System.Math.Abs(7 - squad.leadShip.blueprint.hull.hullClass));
                Vec3 desiredPosition = squad.leadShip.position + (squad.leadShip.rotation.Direction() * adjustedAdvance);
                Vec3 destiny = GetDestinyWithOutAsteroids(desiredPosition, squad.leadShip.cachedBounds);
                squad.TakeOrder(new TacticalOrderEnvelope(new TacticalOrderMove(squad, destiny, true),true,false));
                squad.onCoordinatedMove = true;
            }
        }

        /// <summary>
        /// A defense squadron that arrives holds position, and its order is flagged as part of the
        /// coordinated move.
        /// </summary>
        private void OnDefenseMovementComplete(TacticalSquadron squadron)
        {
            TacticalOrderHoldPosition holdorder = new TacticalOrderHoldPosition(squadron);
            holdorder.coordinatedMoveOrder = true;
            squadron.TakeOrder(new TacticalOrderEnvelope(holdorder, true, false));
        }
        
        // Leaves Coordinating move if enemy Squadrons are attacking.
        public void checkBreakDefenseOpening()
        {
            // The defense opening ends as soon as any ship in a non-bay squadron has incoming
            // potential damage. The coordinated squadrons then leave their current orders.
            bool enemyAttackned = false;
            foreach (TacticalSquadron thisSquadron in force.squads)
            {
                if (thisSquadron is TacticalFighterBay)
                    continue;
                foreach (TacticalShip ship in thisSquadron.ships)
                {
                    if (ship.incomingPotentialDamage > 0) enemyAttackned = true;
                }
            }
            if (enemyAttackned)
            {
                foreach (TacticalSquadron squadron in onCoordinatedMoveList)
                {
                    if (squadron == null)
                    {
                        continue;
                    }
                    squadron.onCoordinatedMove = false;
                    if(squadron.currentOrder != null)
                    {
                        squadron.currentOrder.LeaveOrder();
                    }
                }
                // Clearing the hooks ends the opening, and TakeActions sees the null check and
                // releases the squadrons.
                checkBreakOpening = null;
                reportMovementComplete = null;
                coordinateMoveOnProgress = false;
            }
        }

        /// <summary>
        /// The whole coordinated group moves at the speed of its slowest squadron, so the line
        /// stays together.
        /// </summary>
        private void InitLineMovement()
        {
            reportMovementComplete = OnLineMovementComplete;
            checkBreakOpening = checkBreakLineOpening;

            coordinateMoveOnProgress = true;

            StartCenterFlank();
            MatchSquadSpeeds(onCoordinatedMoveList, 1);
        }

        /// <summary>
        /// While any obstacle overlaps the destination scaled by the ship's bounds, the point moves
        /// one unit along x in the side's forward direction (+x for the attacker, −x for the
        /// defender) and is checked again. For example, an attacker point at x = 10 inside an
        /// obstacle reaching 12.4 ends at x = 13.
        /// </summary>
        private Vec3 GetDestinyWithOutAsteroids(Vec3 desiredDestiny, Vec3 bounds)
        {
            foreach (TacticalObstacle obstacle in battlefield.tacticalObstacles)
            {
                if(obstacle.CheckPointCollisionScaled(desiredDestiny, Vec3.one, bounds))
                {
                    int tartetSigned = (force.side == TaskForce.BattlefieldSide.Attacker) ? 1 : -1;
                    desiredDestiny += new Vec3(1 * tartetSigned,0,0);
                    return GetDestinyWithOutAsteroids(desiredDestiny, bounds);
                }
            }
            return desiredDestiny;
        }

        private void OnLineMovementComplete(TacticalSquadron squadron)
        {
            if (!coordinateMoveOnProgress)
                return;

            // Each completed step widens the range test. After two steps extendRange is 2, so the
            // test allows √2 times weapon range.
            extendRange = extendRange + 0.5f;

            // With no target chosen, the squadron makes one 8-unit move forward, and the next
            // break check ends the opening.
            if (centerTo == TacticalSquadron.Flank.none)
            {
                Vec3 fowardOffset = squadron.leadShip.position + (originalRot.Direction() * 8);
                squadron.TakeOrder(new TacticalOrderEnvelope(new TacticalOrderMove(squadron, fowardOffset, true),true,false));
                squadron.onCoordinatedMove = true;
                forceEndOpeningMove = true;
                return;
            }
            ResolveCenterFlank(squadron);
        }

        /// <summary>
        /// Passing an empty enemy group counts as in range, so a group with nothing to meet stops
        /// there. A test against the enemy center uses only the distance to its reference squadron
        /// when that reference is a structure.
        /// </summary>
        private bool CheckIfisInRangeOfEnemyLine(TacticalSquadron squadron, TacticalSquadron.Flank line)
        {
            List<TacticalSquadron> squadList;
            if (line == TacticalSquadron.Flank.Left)
            {
                squadList = force.GetEnemyAdmiral().leftFlankList;
            }
            else
            if (line == TacticalSquadron.Flank.Right)
            {
                squadList = force.GetEnemyAdmiral().rightFlankList;
            }
            else
            {
                TacticalSquadron enemyReference = force.GetEnemyAdmiral().GetCenterFlankReference();
                if(enemyReference != null && enemyReference.leadShip.blueprint.hull.isStructure)
                {
                    Vec3 diff = force.GetEnemyAdmiral().GetCenterFlankReference().leadShip.position - squadron.leadShip.position;
                    float distSquare = diff.LengthSq();
                    // Squared distances are compared with range² × extendRange. For example, range
                    // 10 and extendRange 1.5 accept distances up to about 12.2.
                    if (distSquare <= squadron.leadShip.weaponsMaxRange * squadron.leadShip.weaponsMaxRange * extendRange)
                    {
                        return true;
                    }
                    return false;
                }
                squadList = force.GetEnemyAdmiral().centerList;
            }

            if (squadList.Count() == 0)
                return true;

            foreach (TacticalSquadron squad in squadList)
            {
                Vec3 diff = squad.leadShip.position - squadron.leadShip.position;
                float distSquare = diff.LengthSq();
                if (distSquare <= squadron.leadShip.weaponsMaxRange * squadron.leadShip.weaponsMaxRange * extendRange)
                {
                    return true;
                }
            }
            return false;

        }

        /// <summary>
        /// The line opening ends when forced, or when more than half the center group is holding
        /// position. For example, 5 center squadrons need 3 holding, because 5 / 2 is 2 in integer
        /// division.
        /// </summary>
        private void checkBreakLineOpening()
        {
            bool condition = false;

            if (forceEndOpeningMove)
            {
                condition = true;
            }
            else
            {
                int holdingCountPosition = 0;
                foreach (TacticalSquadron squadron in centerList)
                {
                    if (squadron.currentOrder is TacticalOrderHoldPosition)
                        holdingCountPosition++;

                    if (holdingCountPosition > centerList.Count / 2)
                    {
                        condition = true;
                        break;
                    }
                }
            }

            if (condition)
            {
                foreach (TacticalSquadron squadron in onCoordinatedMoveList)
                {
                    if (squadron == null)
                    {
                        continue;
                    }
                    // The matched throttle is released so ships can move at full speed again.
                    foreach (TacticalShip ship in squadron.ships)
                    {
                        ship.currentSpeed = 1.0f;
                    }
                    squadron.onCoordinatedMove = false;
                    if (squadron.currentOrder != null)
                    {
                        squadron.currentOrder.LeaveOrder();
                    }
                }
                coordinateMoveOnProgress = false;
                checkBreakOpening = null;
                reportMovementComplete = null;
            }
        }

        /// <summary>
        /// Both flanks swing outward, and every coordinated squadron is slowed to the slowest one's
        /// speed.
        /// </summary>
        public void InitDivideMovement()
        {
            
            reportMovementComplete = OnDivideMovementComplete;
            checkBreakOpening = checkBreakDivideOpening;

            coordinateMoveOnProgress = true;
            StartLeftFlank();
            StartRightFlank();

            leftFlankReady = false;
            rightFlankReady = false;

            MatchSquadSpeeds(onCoordinatedMoveList, 1);
        }

        private void OnDivideMovementComplete(TacticalSquadron squadron)
        {
            if (!coordinateMoveOnProgress)
                return;

            // Each completed divide step widens the range test by a quarter of range². A squadron
            // whose flank is not Left is handled as right.
            extendRange = extendRange + 0.25f;

            if (squadron.initialFlank == TacticalSquadron.Flank.Left)
            {
                ResolveLeftFlank(squadron);
                return;
            }
            ResolveRightFlank(squadron);
        }

        /// <summary>
        /// An empty flank counts as ready. Resolving a flank removes squadrons from its list, so
        /// flanks that have fully arrived also end up empty.
        /// </summary>
        private void checkBreakDivideOpening()
        {
            if (leftFlankList.Count == 0)
            {
                leftFlankReady = true;
            }
            if (rightFlankList.Count == 0)
            {
                rightFlankReady = true;
            }

            if (leftFlankReady && rightFlankReady)
            {

                foreach (TacticalSquadron squadron in onCoordinatedMoveList)
                {
                    if (squadron == null)
                    {
                        continue;
                    }
                    foreach (TacticalShip ship in squadron.ships)
                    {
                        ship.currentSpeed = 1.0f;
                    }
                    squadron.onCoordinatedMove = false;
                    if (squadron.currentOrder != null)
                    {
                        squadron.currentOrder.LeaveOrder();
                    }
                }

                coordinateMoveOnProgress = false;
                checkBreakOpening = null;
                reportMovementComplete = null;
            }
        }

        // Use a throttle of 1 if the move has to be precisely synched.
        private void MatchSquadSpeeds(List<TacticalSquadron> squadList, float throttle = 1)
        {
            float lowestMaxSpeed = float.MaxValue;
            foreach (TacticalSquadron squadron in squadList)
            {
                if (squadron.minMaxSpeed < lowestMaxSpeed)
                {
                    lowestMaxSpeed = squadron.minMaxSpeed;
                }
            }
            if(squadList.Count > 1)
            {
                MatchSpeeds(squadList, lowestMaxSpeed * throttle);
            }
            

        }

        private void StartCenterFlank()
        {
            // The first center move covers half the deployment offset along x, but at least
            // MIN_INITIAL_ADVANCE. For example, an offset of −40 gives 20.
            float criticalDistance = System.Math.Max(MIN_INITIAL_ADVANCE, System.Math.Abs(force.deployOffset.x / 2));
            MobilizeFlank(centerList, criticalDistance, 0);
        }

        private void StartLeftFlank()
        {
            // Flanks go out at least 22.5 units. The left flank turns by a positive yaw offset and
            // the right flank by the same offset negated, so they spread apart evenly.
            float criticalDistance = System.Math.Max(22.5f, System.Math.Abs(force.deployOffset.x / 2));
            float criticalAngle = 1.1780972f;
            MobilizeFlank(leftFlankList, criticalDistance, criticalAngle);
        }

        private void StartRightFlank()
        {
            float criticalDistance = System.Math.Max(22.5f, System.Math.Abs(force.deployOffset.x / 2));
            float criticalAngle = -1.1780972f;
            MobilizeFlank(rightFlankList, criticalDistance, criticalAngle);
        }

		/// <summary>
		/// Turns each lead's current rotation by the given yaw offset and orders a move of the
		/// given distance along that heading, after clearing obstacles. An angle of 0 moves
		/// straight ahead.
		/// </summary>
		private void MobilizeFlank(List<TacticalSquadron> flankList, float distance, float angle)
        {
            foreach (TacticalSquadron squad in flankList)
            {
                Rot2 originalTargetRotation = squad.leadShip.rotation;
                originalTargetRotation.yaw += angle;

                Vec3 desiredPosition = squad.leadShip.position + (originalTargetRotation.Direction() * distance);
                Vec3 destiny = GetDestinyWithOutAsteroids(desiredPosition, squad.leadShip.cachedBounds);

                squad.TakeOrder(new TacticalOrderEnvelope(new TacticalOrderMove(squad, destiny, true),true,false));
                squad.onCoordinatedMove = true;
            }
        }

        private void InitHornMovement()
        {
            reportMovementComplete = OnHornsMovementComplete;
            checkBreakOpening = checkBreakHornsOpening;

            coordinateMoveOnProgress = true;
            StartCenterFlank();
            StartLeftFlank();
            StartRightFlank();

            centerReady = false;
            leftFlankReady = false;
            rightFlankReady = false;

            // The center starts at a third of the slowest center speed so the flanks get ahead.
            // The first flank step resolved brings the center back to full matched speed.
            resetCenterSpeed = true;
            MatchSquadSpeeds(centerList, 0.33f);

        }

        private void OnHornsMovementComplete(TacticalSquadron squadron)
        {
            if (!coordinateMoveOnProgress)
                return;

            extendRange = extendRange + 0.25f;

            if(squadron.initialFlank == TacticalSquadron.Flank.Center)
            {
                ResolveCenterFlank(squadron);
                return;
            }

            if (squadron.initialFlank == TacticalSquadron.Flank.Left)
            {
                ResolveLeftFlank(squadron);
                return;
            }
            ResolveRightFlank(squadron);

        }

        /// <summary>
        /// The horns opening ends only when the center and both flanks are ready, with empty groups
        /// counting as ready.
        /// </summary>
        private void checkBreakHornsOpening()
        {
            if(centerList.Count == 0)
            {
                centerReady = true;
            }
            if (leftFlankList.Count == 0)
            {
                leftFlankReady = true;
            }
            if (rightFlankList.Count == 0)
            {
                rightFlankReady = true;
            }

            if(centerReady && leftFlankReady && rightFlankReady)
            {
                foreach (TacticalSquadron squadron in onCoordinatedMoveList)
                {
                    if (squadron == null)
                    {
                        continue;
                    }
                    foreach (TacticalShip ship in squadron.ships)
                    {
                        ship.currentSpeed = 1.0f;
                    }
                    squadron.onCoordinatedMove = false;
                    if (squadron.currentOrder != null)
                    {
                        squadron.currentOrder.LeaveOrder();
                    }
                }
                coordinateMoveOnProgress = false;
                checkBreakOpening = null;
                reportMovementComplete = null;
            }
        }

        private void ResolveCenterFlank(TacticalSquadron squadron)
        {
            float advance = MIN_ADVANCE_SEGMENT;
            // Reaching range makes this squadron hold and marks the whole center ready.
            if (CheckIfisInRangeOfEnemyLine(squadron, centerTo))
            {
                TacticalOrderHoldPosition holdorder = new TacticalOrderHoldPosition(squadron);
                holdorder.coordinatedMoveOrder = true;
                squadron.TakeOrder(new TacticalOrderEnvelope(holdorder, true, false));
                centerReady = true;
                return;
            }
            if (centerTo == TacticalSquadron.Flank.Center)
            {
                AdvanceXDistance(squadron, advance);
                return;
            }
            TacticalSquadron enemyReference;
            if (centerTo == TacticalSquadron.Flank.Left)
            {
                enemyReference = force.GetEnemyAdmiral().GetLeftFlankReference();
            }
            else
            {
                enemyReference = force.GetEnemyAdmiral().GetRightFlankReference();
            }
            // The heading runs from our center reference to the chosen enemy flank reference, so
            // every center squadron turns the same way. Without an enemy reference, the squadron
            // steps straight ahead.
            if(enemyReference != null)
            {
                Rot2 nextTurn = TacticalHelpers.AngleTo(GetCenterFlankReference().leadShip, enemyReference.leadShip);
                MoveXDistanceOnXRot(squadron, advance, nextTurn);
            }
            else
            {
                AdvanceXDistance(squadron, advance);
            }
        }

        /// <summary>
        /// True when any squadron in the list has moved past the reference along this side's
        /// forward x direction.
        /// </summary>
        private bool CheckIfFlankPassFlankReference(List<TacticalSquadron> flankList, TacticalSquadron referenceToCheck)
        {
            bool passedReference = false;
            foreach (TacticalSquadron flank in flankList)
            {
                if (force.side == TaskForce.BattlefieldSide.Attacker)
                {
                    if (flank.leadShip.position.x > referenceToCheck.leadShip.position.x)
                    {
                        passedReference = true;
                        break;
                    }
                }
                else
                {
                    if (flank.leadShip.position.x < referenceToCheck.leadShip.position.x)
                    {
                        passedReference = true;
                        break;
                    }
                }
            }
            return passedReference;
        }
        public bool resetCenterSpeed = false;
        /// <summary>
        /// The first squadron of the flank to arrive marks the whole flank ready, and each arriving
        /// squadron leaves the coordinated lists so it gets no further steps.
        /// </summary>
        private void ResolveLeftFlank(TacticalSquadron squadron)
        {
            if (!leftFlankResetSpeed)
            {
                ResetSpeedOfList(leftFlankList);
                leftFlankResetSpeed = true;
            }
            if (resetCenterSpeed)
            {
                MatchSquadSpeeds(centerList, 1);
                resetCenterSpeed = false;
            }
            float advance = MIN_ADVANCE_SEGMENT;

            bool advanceWithoutEnemy = false;
            // When the targeted enemy flank is empty, or no target was chosen, the flank advances
            // on its own until it passes the enemy center, or else the enemy right flank, or comes
            // in range of it.
            if (leftFlankTo == TacticalSquadron.Flank.Right)
            {
                if (force.GetEnemyAdmiral().rightFlankList.Count > 0)
                {
                    if (CheckIfisInRangeOfEnemyLine(squadron, TacticalSquadron.Flank.Right))
                    {
                        leftFlankReady = true;
                        RemoveFromCoordinatedList(squadron);
                    }
                    else
                    {
                        AdvanceXDistance(squadron, MIN_ADVANCE_SEGMENT);
                    }
                }
                else
                {
                    advanceWithoutEnemy = true;
                }
            }
            else
            if (leftFlankTo == TacticalSquadron.Flank.Center)
            {
                if (force.GetEnemyAdmiral().centerList.Count > 0)
                {
                    if (CheckIfisInRangeOfEnemyLine(squadron, TacticalSquadron.Flank.Center))
                    {
                        leftFlankReady = true;
                        RemoveFromCoordinatedList(squadron);
                    }
                    else
                    {
                        Rot2 orientation = TacticalHelpers.AngleTo(GetLeftFlankReference().leadShip, force.GetEnemyAdmiral().GetCenterFlankReference().leadShip);
                        MoveXDistanceOnXRot(squadron, advance, orientation);
                    }
                }
                else
                {
                    // With no enemy center to meet, the squadron counts as arrived at once.
                    leftFlankReady = true;
                    RemoveFromCoordinatedList(squadron);
                }
            }
            else
            {
                advanceWithoutEnemy = true;
            }

            if (advanceWithoutEnemy)
            {
                TacticalSquadron enemyReference = null;
                if (force.GetEnemyAdmiral().centerList.Count > 0)
                {
                    enemyReference = force.GetEnemyAdmiral().GetCenterFlankReference();
                }
                else if (force.GetEnemyAdmiral().rightFlankList.Count > 0)
                {
                    enemyReference = force.GetEnemyAdmiral().GetRightFlankReference();
                }
                // The range test is taken against the enemy line the reference came from. The
                // flank is also done when no enemy reference exists at all.
                if (enemyReference == null || CheckIfFlankPassFlankReference(leftFlankList, enemyReference) ||
                    CheckIfisInRangeOfEnemyLine(squadron, force.GetEnemyAdmiral().centerList.Count > 0 ? TacticalSquadron.Flank.Center : TacticalSquadron.Flank.Right))
                {
                    leftFlankReady = true;
                    RemoveFromCoordinatedList(squadron);
                }
                else
                {
                    AdvanceXDistance(squadron, advance);
                }
            }
        }
        /// <summary>
        /// Mirror of ResolveLeftFlank, with the enemy left flank as the target or fallback.
        /// </summary>
        private void ResolveRightFlank(TacticalSquadron squadron)
        {
            if (!rightFlankResetSpeed)
            {
                ResetSpeedOfList(rightFlankList);
                rightFlankResetSpeed = true;
            }
            if (resetCenterSpeed)
            {
                MatchSquadSpeeds(centerList, 1);
                resetCenterSpeed = false;
            }
            float advance = MIN_ADVANCE_SEGMENT;

            bool advanceWithoutEnemy = false;
            if (rightFlankTo == TacticalSquadron.Flank.Left)
            {
                if (force.GetEnemyAdmiral().leftFlankList.Count > 0)
                {
                    if (CheckIfisInRangeOfEnemyLine(squadron, TacticalSquadron.Flank.Left))
                    {
                        rightFlankReady = true;
                        RemoveFromCoordinatedList(squadron);
                    }
                    else
                    {
                        AdvanceXDistance(squadron, MIN_ADVANCE_SEGMENT);
                    }
                }
                else
                {
                    advanceWithoutEnemy = true;
                }
            }
            else
            if (rightFlankTo == TacticalSquadron.Flank.Center)
            {
                if (force.GetEnemyAdmiral().centerList.Count > 0)
                {
                    if (CheckIfisInRangeOfEnemyLine(squadron, TacticalSquadron.Flank.Center))
                    {
                        rightFlankReady = true;
                        RemoveFromCoordinatedList(squadron);
                    }
                    else
                    {
                        Rot2 orientation = TacticalHelpers.AngleTo(GetRightFlankReference().leadShip, force.GetEnemyAdmiral().GetCenterFlankReference().leadShip);
                        MoveXDistanceOnXRot(squadron, advance, orientation);
                    }
                }
                else
                {
                    rightFlankReady = true;
                    RemoveFromCoordinatedList(squadron);
                }
            }
            else
            {
                advanceWithoutEnemy = true;
            }

            if (advanceWithoutEnemy)
            {
                TacticalSquadron enemyReference = null;
                if (force.GetEnemyAdmiral().centerList.Count > 0)
                {
                    enemyReference = force.GetEnemyAdmiral().GetCenterFlankReference();
                }
                else if (force.GetEnemyAdmiral().leftFlankList.Count > 0)
                {
                    enemyReference = force.GetEnemyAdmiral().GetLeftFlankReference();
                }
                // The range test uses the enemy line the reference was taken from.
                if (enemyReference == null || CheckIfFlankPassFlankReference(rightFlankList, enemyReference) ||
                    CheckIfisInRangeOfEnemyLine(squadron, force.GetEnemyAdmiral().centerList.Count > 0 ? TacticalSquadron.Flank.Center : TacticalSquadron.Flank.Left))
                {
                    rightFlankReady = true;
                    RemoveFromCoordinatedList(squadron);
                }
                else
                {
                    AdvanceXDistance(squadron, advance);
                }
            }
        }

        /// <summary>
        /// The three reference accessors recompute the reference from the current group when the
        /// stored squadron is null or deleted. They can still return null when that group is empty.
        /// </summary>
        public TacticalSquadron GetCenterFlankReference()
        {
            if (frontCenterReference == null ||
                frontCenterReference.IsDeleted())
            {
                SetCenterReference();
            }
            return frontCenterReference;
        }

        public TacticalSquadron GetLeftFlankReference()
        {
            if (leftFlankReference == null || 
                leftFlankReference.IsDeleted())
            {
                SetLeftFlankReference();
            }
            return leftFlankReference;
        }

        public TacticalSquadron GetRightFlankReference()
        {
            if (rightFlankReference == null ||
                rightFlankReference.IsDeleted())
            {
                SetRightFlankReference();
            }
            return rightFlankReference;
        }

        /// <summary>
        /// Sets every ship in the listed squadrons back to full throttle; null entries are skipped.
        /// </summary>
        private void ResetSpeedOfList(List<TacticalSquadron> squadronList)
        {
            foreach (TacticalSquadron squad in squadronList)
            {
                if (squad == null)
                {
                    continue;
                }
                foreach(TacticalShip ship in squad.ships)
                {
                    ship.currentSpeed = 1;
                }
            }
        }
        private void AdvanceXDistance(TacticalSquadron squadron, float distance)
        {
                MoveXDistanceOnXRot(squadron, distance, originalRot);
        }
        /// <summary>
        /// Moves the squadron the given distance along the given heading, after clearing obstacles.
        /// When that move completes and is reported, the strategy handler issues the next step, so
        /// groups advance in MIN_ADVANCE_SEGMENT steps until a range or pass test stops them.
        /// </summary>
        private void MoveXDistanceOnXRot(TacticalSquadron squadron, float distance, Rot2 rotation)
        {
            Vec3 desiredPosition = squadron.leadShip.position + (rotation.Direction() * distance);
            Vec3 destiny = GetDestinyWithOutAsteroids(desiredPosition, squadron.leadShip.cachedBounds);
            squadron.TakeOrder(new TacticalOrderEnvelope(new TacticalOrderMove(squadron, destiny, true),true,false));
            squadron.onCoordinatedMove = true;
        }

        private void SetEscortsForCombatFleet()
        {
            if (allShipsInCombat.Count <= 0)
            {
                return;
            }
            // Builds one entry per distinct lead blueprint among the combat squadrons, with its
            // attack rating, and sorts the entries strongest first.
            List<PriorityBlueprint> attackerSquadron = new List<PriorityBlueprint>();
            List<PriorityBlueprint> escortSquadron = new List<PriorityBlueprint>();

            var squadOrdered = allShipsInCombat.OrderBy(squadrons => squadrons.leadShip.blueprint.ID);

            PriorityBlueprint newPriority = new PriorityBlueprint();
            int lastBlueprintID = -1;

            foreach (TacticalSquadron squad in squadOrdered)
            {
                int myBlueprintID = squad.leadShip.blueprint.ID;
                if (myBlueprintID != lastBlueprintID)
                {
                    ShipBlueprint ourBlueprint = squad.leadShip.blueprint;
                    newPriority = new PriorityBlueprint();
                    newPriority.blueprintID = myBlueprintID;
                    newPriority.damagePower = ourBlueprint.GetAttackRating();
                    lastBlueprintID = myBlueprintID;
                    attackerSquadron.Add(newPriority);
                }
            }

            List<PriorityBlueprint> tmp = attackerSquadron.OrderByDescending(b => b.damagePower).ToList();
            attackerSquadron.Clear();

            // Entries are dealt alternately, strongest to the first list and weakest to the
            // second. Escorts are then taken from the second list, the weaker half.
            bool toAttacker = true;

            while (tmp.Count > 0)
            {
                PriorityBlueprint auxPriority;
                if (toAttacker)
                {
                    auxPriority = tmp.First();
                    escortSquadron.Add(auxPriority);
                }
                else
                {
                    auxPriority = tmp.Last();
                    attackerSquadron.Add(auxPriority);
                }
                tmp.Remove(auxPriority);
                toAttacker = !toAttacker;
            }

            // Both names refer to the same list, so the shuffle reorders attackerSquadron in
            // place.
            List<PriorityBlueprint> randomizedEscorts = attackerSquadron;

            randomizedEscorts.Shuffle(battlefield.GetRandomNext());

            int combatShipCount = force.ships.Count;

            int escortsCount = battlefield.GetRandomNumber(MIN_FLEET_ESCORTS, MAX_FLEET_ESCORTS);

            // Integer percentage of the force's ships. For example, a roll of 30 with 12 ships
            // gives 30 × 12 / 100 = 3 ships to move.
            int shipsToPush = escortsCount * combatShipCount / 100;

            int squadsPushed = 0;

            // This is the allShipsInCombat field itself, so squadrons removed here are also gone
            // from it when MakeGroups iterates it afterwards.
            List<TacticalSquadron> allCombatSquadrons = allShipsInCombat;

            bool foundFightersPosition = false;

            foreach (PriorityBlueprint escortPriority in randomizedEscorts)
            {
                int i = allCombatSquadrons.Count;
                // Walks the list backwards so removals do not skip entries. Whole squadrons are
                // taken until their total ship count reaches the quota, so the quota can be
                // overshot by the last squadron's size.
                while (--i >= 0)
                {
                    TacticalSquadron squad = allCombatSquadrons[i];
                    if (squad is TacticalFighterBay)
                        continue;
                    
                    // This compares the lead ship's blueprint ID with the escort blueprint ID.
                    if (squad.leadShip.blueprint.ID == escortPriority.blueprintID)
                    {
                        allCombatSquadrons.Remove(squad);
                        squad.isEscort = true;
                        escortList.Add(squad);
                        squadsPushed += squad.ships.Count;

                        if (squadsPushed >= shipsToPush)
                        {
                            foundFightersPosition = true;
                        }
                    }
                    if (foundFightersPosition)
                        break;
                }
                if (foundFightersPosition)
                    break;
            }

            // Everything it's not an escort is an attacker!
            foreach (TacticalSquadron squad in allCombatSquadrons)
            {
                attackerList.Add(squad);
            }
            // Attackers are ordered by hull class, largest first.
            attackerList = attackerList.OrderByDescending(sq => sq.leadShip.blueprint.hull.hullClass).ToList();
        }

        /// <summary>
        /// Walks enemy squadrons from last to first, skipping bays, leaderless squadrons and
        /// concealed leads. It keeps the closest by squared distance; on equal distance the earlier
        /// pick stays.
        /// </summary>
        private TacticalSquadron GetCloseTargetFromPriorityList(TacticalSquadron squadron, List<PriorityBlueprint> priorityBlueprintList)
        {
            TacticalSquadron closestEnemy = null;

            List<TacticalSquadron> enemySquad = force.GetEnemySquadrons();

            int i = enemySquad.Count;
            while (--i >= 0)
            {
                TacticalSquadron target = enemySquad[i];
                if (target is TacticalFighterBay)
                    continue;
                if (target.leadShip == null)
                {
                    continue;
                }
                if (target.leadShip.state == TacticalObject.State.Concealed)
                    continue;

                if (IsBlueprintOnList(target.leadShip.blueprint.ID, priorityBlueprintList))
                {
                    if (closestEnemy == null ||
                        (squadron.leadShip.position - target.leadShip.position).LengthSq() < (squadron.leadShip.position - closestEnemy.leadShip.position).LengthSq())
                    {
                        closestEnemy = target;
                    }
                }
            }
            return closestEnemy;
        }

        private bool IsBlueprintOnList(int blueprintID, List<PriorityBlueprint> priorityBlueprintList)
        {
            foreach (PriorityBlueprint priority in priorityBlueprintList)
            {
                if (blueprintID == priority.blueprintID)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Shuffles the given list in place, then returns the first enemy squadron in enemy-list
        /// order whose lead matches the first blueprint in shuffled order that has any match. It
        /// returns null when none matches.
        /// </summary>
        private TacticalSquadron GetShuffleObjectiveFromList(List<PriorityBlueprint> priorityBlueprintList)
        {
            TacticalSquadron selectedObjective = null;
            List<TacticalSquadron> enemySquad = force.GetEnemySquadrons();
            List<PriorityBlueprint> random = priorityBlueprintList;
            random.Shuffle(battlefield.GetRandomNext());
            bool foundObjective = false;
            foreach (PriorityBlueprint priority in random)
            {
                for (int i = 0; i < enemySquad.Count; i++)
                {
                    if (enemySquad[i].leadShip.blueprint.ID == priority.blueprintID)
                    {
                        selectedObjective = enemySquad[i];
                        foundObjective = true;
                        break;
                    }
                }
                if (foundObjective)
                {
                    break;
                }
            }

            return selectedObjective;
        }

        /// <summary>
        /// A Gini coefficient of the gaps between each ship's speed and the fastest speed plus 0.1:
        /// the mean absolute pairwise difference divided by twice the mean gap. For example, speeds
        /// 2 and 4 give gaps 2.1 and 0.1, a pairwise mean of 1 and a mean gap of 1.1, so the result
        /// is 1 ÷ 2.2 ≈ 0.45.
        /// </summary>
        private float GetSpeedGINI()
        {
            float fleetGINI = 0;

            float acumulatedDifference = 0;
            float acumulatedDistance = 0;
            float unsignedDifference = 0;

            int shpCount = force.ships.Count;

            float maxValue = 0;

            for (int k = 0; k < shpCount; k++)
            {
                if(force.ships[k].maxVelocity > maxValue)
                {
                    maxValue = force.ships[k].maxVelocity;
                }
            }
            // The 0.1 margin keeps the mean gap above zero, so a fleet where every ship has the
            // same speed gets a coefficient of 0 instead of dividing by zero.
            maxValue += 0.1f;

            for (int i = 0; i < shpCount; i++)
            {
                for (int j = 0; j < shpCount; j++)
                {
                    unsignedDifference += System.Math.Abs(maxValue - force.ships[i].maxVelocity - (maxValue - force.ships[j].maxVelocity));
                }
                acumulatedDifference += maxValue - force.ships[i].maxVelocity;
            }

            unsignedDifference /= (shpCount * shpCount);
            fleetGINI = unsignedDifference / (2 * (acumulatedDifference / shpCount));
            return fleetGINI;
        }

        private bool calculateBrawlerPosition;

        private Vec3 brawlPosition = new Vec3(0, 0, 0);

        /// <summary>
        /// Returns the average position of all enemy ships. It is computed once and cached until
        /// TakeActions next sets calculateBrawlerPosition.
        /// </summary>
        public Vec3 GetBrawlPosition()
        {
            if (!calculateBrawlerPosition)
            {
                return brawlPosition;
            }
            Vec3 brawlerPosition = Vec3.zero;

            List<TacticalShip> enemyShips = new List<TacticalShip>();

            enemyShips = force.GetEnemyShips();

            foreach (TacticalShip ship in enemyShips)
            {
                brawlerPosition += ship.position;
            }

            brawlPosition = brawlerPosition / enemyShips.Count;
            calculateBrawlerPosition = false;
            return brawlPosition;
        }
    }
}
