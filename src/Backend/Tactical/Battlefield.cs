/*
 * Runs one tactical space battle between an attacking and a defending side, from setup through
 * per-tick simulation to the final resolution. The constructor builds both factions from fleets,
 * applies leader and special-module effects, groups ships into squadrons and scatters nebulae,
 * mines and asteroids. Player input then arrives through RunAction, which turns deploy, intro,
 * order and squadron actions into state changes and per-squadron orders, while Process advances
 * every squadron and object one step and checks for victory. RunAction, Process and message
 * queueing all lock on the instance, so GetMessages can drain messages from another thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Backend.Core;
using Backend.Fleets;
using Backend.Galaxy;
using GameCore.Utils;

namespace Backend.Tactical
{
	[GameData]
    public partial class Battlefield : IActionHandler
    {
        public const int BATTLEFIELD_MAX_SIZE = 600;
        public const int BATTLE_MEDIUM_SCORE = 40;
        public const int BATTLE_LARGE_SCORE = 80;

        /// <summary>
        /// Only the medium and large values are read here: the medium one scales the nebula spacing
        /// test, and the large one is the half-width of the square in which nebulae are placed.
        /// </summary>
        public const float INIT_DISTANCE_SMALL = 45;
        public const float INIT_DISTANCE_MEDIUM = 50;
        public const float INIT_DISTANCE_LARGE = 90;

        public const float BATTLEFIELD_SIZE_FACTOR = 1.35f;

        // Avoid grid constants
        public const int AVOID_CELL_SIZE = 5;
        /// <summary>
        /// With 5-unit cells, a 120 by 120 grid spans 600 units per axis, from -300 to 300, and the
        /// half size shifts the world origin to column and row 60. The per-cell ship cap also
        /// serves as the number of placement attempts for asteroids and mines.
        /// </summary>
        public const int AVOID_GRID_SIZE = 120;
        public const int AVOID_GRID_SIZE_HALF = 60;
        public const int AVOID_MAX_SHIPS_PER_CELL = 50;

        public float width = 60;
        public float height = 60;
        
        public NavigationNode battleNode;

        /// <summary>
        /// Indexed by BattlefieldSide cast to int: slot 0 holds the attacker and slot 1 the
        /// defender, the same order used by the ships array.
        /// </summary>
        [NonSerialized] public TacticalFaction[] factions;

        public bool isSimulatedBattle;
        public bool isIACombat;
        public bool isDebugBattle;
        public bool isRetreatedBattle;

        /// <summary>
        /// These flags are volatile, so a write made while the battle runs is seen by readers on
        /// other threads without taking the instance lock.
        /// </summary>
        public volatile bool attackerWon;
        public int attackerCivID;
        public int defenderCivID;

        [NonSerialized]
        public volatile ActionFleetAttack actionFleetAttack;

        public volatile bool couldntResolveBattle;
        public volatile bool timedOut;

        public BattleState battleState;

        /// <summary>
        /// Keys are the IDs handed out by Register. ID 0 is never issued, which is what lets the
        /// avoid grid use 0 to mean that a cell has no squadron.
        /// </summary>
        public Dictionary<int, TacticalObjectBase> objects; // all tacticalobject (ships, etc) by ID

        public List<TacticalObject> tacticalObjects; // all tactical object (ships, but no squads)
        public List<TacticalObstacle> tacticalObstacles; // all obstacles (hazards)
        public List<TacticalSquadron> squadrons; // all squadrons
        public List<TacticalNebulae> nebulaes; // all nebulaes
        public List<TacticalMine> mines; // all mines

        /// <summary>
        /// Slot 0 is the attacker's list and slot 1 the defender's. The constructor later reads
        /// element 0 of both lists, so each side must hold at least one ship once the factions are
        /// created.
        /// </summary>
        [NonSerialized]
        public List<TacticalShip>[] ships; // all ships by side (attacker/defender)

        [NonSerialized]
        public Dictionary<Ship, TacticalShip> shipToTacticalShip;

        [NonSerialized]
        TacticalRealtime tacticalRealtime;

        [NonSerialized]
        GameRandom tacticalRandom;

        /// <summary>
        /// Messages waiting to be drained by GetMessages. Every add and drain happens under the
        /// instance lock.
        /// </summary>
        [NonSerialized]
        public List<Message> messages;

        /// <summary>
        /// Holds messages pushed with delayed set; Process appends them to messages at the end of
        /// its next call, so they follow every message pushed during that tick.
        /// </summary>
        [NonSerialized]
        List<Message> backMessages;

        [NonSerialized]
        public volatile int internalTurn;

		/// <summary>
		/// Stays -1 while no civilization has disabled its admiral AI. The intro-ended action sets
		/// it to the sender's civilization when the AI is turned off, and the end-simulated action
		/// then toggles that player's admiral before running the battle.
		/// </summary>
		[NonSerialized]
		public int turnOffCaptainIniciativeCivID = -1;

        /// <summary>
        /// Counted after both factions are created but before squadrons and obstacles exist, so it
        /// covers the ships of both sides only.
        /// </summary>
        [NonSerialized]
        public volatile int initialShipCount;

        // Used fot the input processor
        [NonSerialized]
        public bool turnOffShipFire;
        [NonSerialized]
        public bool turnOffShipShields;

        // Battlefield dimensions
        public float x;
        public float y;
        public float boxWidth;
        public float boxHeight;

        public TacticalGrid grid;

        public static bool DEBUG_MINES = false;
        public static int ARTEMIS_MINE_COUNT = 8;

        [NonSerialized]
        public TacticalDeployment tacticalDeployment;

        public TacticalCombatResult combatResult;

        public bool mustChangeToSimulated;

        public Universe universe;

        /// <summary>
        /// Ships queued here are made leaders of their own squadron at the start of the next
        /// Process call, and the list is then cleared; RemoveObject also drops a destroyed ship
        /// from it.
        /// </summary>
        public List<TacticalShip> promoteToLead; // ships to be promoted to (temporary) squadron leaders

        public Dictionary<string, int> weaponCount = new Dictionary<string, int>();
        public Dictionary<int, int> designCount = new Dictionary<int, int>();

        /// <summary>
        /// Starts at 1 and only grows, so ID 0 is never assigned to an object.
        /// </summary>
        public int objectIDIndex = 1;
        /// <summary>
        /// Remains -1 until ProcessVictoryConditions picks a winning side.
        /// </summary>
        public int winnerCivID = -1;

        public static bool IS_BALANCE_DEBUG;

        public Battlefield()
        {
        }		

        public Battlefield(Universe universe)
        {
            this.universe = universe;
        }

        public Battlefield(Universe universe, List<Fleet> attackerFleets, List<Fleet> defenderFleets, NavigationNode battleNode, ActionFleetAttack action) : this(universe, attackerFleets, defenderFleets, action.tacticalProfile, battleNode, action.tacticalSimulate, action.iaCombat, action.retreatedBattle, action.tacticalDebug)
        {
            actionFleetAttack = GameSerializer.Clone(action);
        }

        /// <summary>
        /// The order of steps matters: factions and their ships must exist before special modules,
        /// leader bonuses and profiles are applied, squadrons are built from the per-side ship
        /// lists, and obstacles are placed last so they can avoid the ships already on the grid.
        /// </summary>
        public Battlefield(Universe universe, List<Fleet> attackerFleets, List<Fleet> defenderFleets, TacticalProfile tacticalProfile, NavigationNode battleNode, bool isSimulatedBattle, bool isIACombat = false, bool isRetreatedBattle = false, bool isDebugBattle = false, int seedOffset = 0)
        {
			this.universe = universe;

            this.battleNode = battleNode;
            this.isSimulatedBattle = isSimulatedBattle;
            this.isIACombat = isIACombat;
            this.isRetreatedBattle = isRetreatedBattle;
			this.isDebugBattle = isDebugBattle;

            // The battle's own random stream is seeded from the universe generator, offset by
            // seedOffset, so every GetRandom call below draws from a sequence fixed at
            // construction.
            tacticalRandom = new GameRandom(universe.GetRandom(seedOffset).Next());

            messages = new List<Message>();
            backMessages = new List<Message>();

            grid = new TacticalGrid(this);

            promoteToLead = new List<TacticalShip>();

            for (int d = 0; d < avoidGrid.Length; ++d)
            {
                avoidGrid[d] = new AvoidCell();
            }

            shipToTacticalShip = new Dictionary<Ship, TacticalShip>();
            tacticalObjects = new List<TacticalObject>();
            tacticalObstacles = new List<TacticalObstacle>();
            objects = new Dictionary<int, TacticalObjectBase>();
            nebulaes = new List<TacticalNebulae>();
            mines = new List<TacticalMine>();

            ships = new List<TacticalShip>[2] { new List<TacticalShip>(), new List<TacticalShip>() };

            factions = new TacticalFaction[2];
            factions[0] = CreateFaction(attackerFleets, TaskForce.BattlefieldSide.Attacker, battleNode);
            factions[1] = CreateFaction(defenderFleets, TaskForce.BattlefieldSide.Defender, battleNode);
            CheckSpecialModulesInShips();

            RefreshLeadersBonuses();
            TacticalFaction factionAttacker = GetFaction(TaskForce.BattlefieldSide.Attacker);
            TacticalFaction factionDefender = GetFaction(TaskForce.BattlefieldSide.Defender);
            // A side counts as smart only when its first task force belongs to a major
            // civilization. That side's retreat value is half its personality's retreat
            // inclination; otherwise 0.3 is used, so an inclination of 0.8 gives 0.4.
            bool attackerSmart = (factionAttacker.forces[0].owner is Civilizations.MajorCivilization);
            float attackerRetreat = 0.3f;
            if (factionAttacker.forces[0].owner is Civilizations.MajorCivilization)
                attackerRetreat = (((factionAttacker.forces[0].owner as Civilizations.MajorCivilization).personality.retreatInclination) * 0.5f);

            bool defenderSmart = (factionDefender.forces[0].owner is Civilizations.MajorCivilization);
            // In a star system, the defender stops being smart if it has a settlement on any of
            // the system's planets.
            if (battleNode.Root is Star)
                defenderSmart = defenderSmart && (!(battleNode.Root as Star).planets.Any((p) => { return (p != null && p.GetSettlementFrom(factionDefender.forces[0].owner) != null); }));
            float defenderRetreat = 0.3f;
            if (factionDefender.forces[0].owner is Civilizations.MajorCivilization)
                defenderRetreat = (((factionDefender.forces[0].owner as Civilizations.MajorCivilization).personality.retreatInclination) * 0.5f);
			// A debug battle ignores the supplied profile and builds both sides' profiles from the
			// values above. Otherwise only the attacker may receive the supplied profile; the
			// defender's is always generated.
			if (isDebugBattle)
			{
				factionAttacker.forces[0].profile = new TacticalProfile(attackerSmart, attackerRetreat, TacticalProfile.Priority.AttackRating);
				factionDefender.forces[0].profile = new TacticalProfile(defenderSmart, defenderRetreat, TacticalProfile.Priority.AttackRating);
			}
			else
			{
				factionAttacker.forces[0].profile = tacticalProfile != null ? tacticalProfile : new TacticalProfile(attackerSmart, attackerRetreat, TacticalProfile.Priority.AttackRating);
				factionDefender.forces[0].profile = new TacticalProfile(defenderSmart, defenderRetreat, TacticalProfile.Priority.AttackRating);
			}

            initialShipCount = this.ships[0].Count + this.ships[1].Count;

            // Runs after the profiles are set and before squadrons are built.
            CalculateBattleSize(factionAttacker, factionDefender);

            squadrons = new List<TacticalSquadron>();
            tacticalDeployment = new TacticalDeployment(this); // deployment logic
            MakeSquadrons(factionAttacker);
            MakeSquadrons(factionDefender);

            // Obstacles come after squadrons because DeployObstacles first fills the grid with the
            // existing objects and then rejects positions that collide with them.
            DeployObstacles();

            // Each side's civilization ID is taken from its first ship's owner.
            attackerCivID = this.ships[0][0].baseShip.owner.ID;
            defenderCivID = this.ships[1][0].baseShip.owner.ID;

            combatResult = new TacticalCombatResult(this);

            PushMessage(new MessageTacticalBattlefieldInited());
            Client.Log(" --- " + this.ships[0][0].baseShip.owner.Name + " vs " + this.ships[1][0].baseShip.owner.Name + " - Fighting at: " + battleNode.Name + " --- ");

            battlefieldTimings = Client.UCPStartTimer();

            // A simulated battle starts fighting immediately; otherwise Fight waits until both
            // factions are ready after the intro.
            if (isSimulatedBattle)
            {
                Fight();
            }
		}

		/// <summary>
		/// Lets Fight apply combat profiles and start the admirals only once, even if it is called
		/// again.
		/// </summary>
		private bool firstFightCall = true;

        /// <summary>
        /// Resets each side's retreat permission and missile avoidance, then applies them again
        /// from the ships still present, so the result always matches the current fleet. A warp
        /// dissipater on one side forbids retreat for the opposite side and marks each of that
        /// side's ships with a status effect. A wide area jammer sets its own side's missile
        /// avoidance from the module, with the last jammer found deciding the value. RemoveObject
        /// calls this again after every ship loss.
        /// </summary>
        private void CheckSpecialModulesInShips()
        {
            for (int factionSide = 0; factionSide < 2; ++factionSide)
            {
                GetOppositeFaction((TaskForce.BattlefieldSide)factionSide).canRetreat = true;
                GetFaction((TaskForce.BattlefieldSide)factionSide).fleetMissileAvoidance = 0;
                for (int sid = 0; sid < ships[factionSide].Count; ++sid)
                {
                    TacticalShip ss = ships[factionSide][sid];
                    if (ss.hasWarpDissipater)
                    {
                        TacticalFaction oppositeFaction = GetOppositeFaction((TaskForce.BattlefieldSide)factionSide);
                        oppositeFaction.canRetreat = false;
                        foreach (var currentTacticalShip in oppositeFaction.forces[0].ships)
                        {
                            currentTacticalShip.AssignStatusEffect(SerializedData<ShipModule>.Get("shipmodule_warp_dissipater").weaponType);
                        }
                    }

                    if (ss.hasWideAreaJammer)
                    {
                        TacticalFaction currentFaction = GetFaction((TaskForce.BattlefieldSide)factionSide);
                        currentFaction.fleetMissileAvoidance = (int)ss.blueprint.GetSpecialModule("shipmodule_wide_area_jammer").fleetMissileAvoidance;

                        foreach (var currentTacticalShip in currentFaction.forces[0].ships)
                        {
                            currentTacticalShip.AssignStatusEffect(SerializedData<ShipModule>.Get("shipmodule_wide_area_jammer").weaponType);

                        }
                    }
                }
            }
        }

        // Refreshes bonuses to leaders
        private void RefreshLeadersBonuses()
        {
            // For each side, stores the strongest fleet-wide leader bonus of each weapon and
            // defense type on the faction. It also stores the star-system leader bonus of the
            // first task force's owner, divided by 100.
            for (int factionSide = 0; factionSide < 2; ++factionSide)
            {
                TacticalFaction faction = GetFaction((TaskForce.BattlefieldSide)factionSide);

                faction.beamDamageLeaderBonus = GetLeaderFleetBonus(ships[factionSide], Leaders.LeaderBonus.TYPE_BEAM_DAMAGE);
                faction.beamDefenseLeaderBonus = GetLeaderFleetBonus(ships[factionSide], Leaders.LeaderBonus.TYPE_BEAM_DEFENSE);
                faction.specialBeamDefenseLeaderBonus = GetLeaderFleetBonus(ships[factionSide], Leaders.LeaderBonus.TYPE_BEAM_DEFENSE_SPECIAL);

                faction.missileDamageLeaderBonus = GetLeaderFleetBonus(ships[factionSide], Leaders.LeaderBonus.TYPE_MISSILE_DAMAGE);
                faction.specialMissileDamageLeaderBonus = GetLeaderFleetBonus(ships[factionSide], Leaders.LeaderBonus.TYPE_MISSILE_DAMAGE_SPECIAL);

                faction.shieldRestoriationLeaderBonus = GetLeaderFleetBonus(ships[factionSide], Leaders.LeaderBonus.TYPE_SHIELD_RESTORATION);

                faction.weaponMaxDamageLeaderBonus = GetLeaderFleetBonus(ships[factionSide], Leaders.LeaderBonus.TYPE_WEAPONS_MAX_DAMAGE);

                faction.colonyLeaderBeamAttackBonus = faction.forces[0].owner.GetStarSystemLeaderBonusValue(this.battleNode.GetStar(), Leaders.LeaderBonus.TYPE_ORBITING_ATTACKS) / 100;
            }
        }

        /// <summary>
        /// Keeps the highest value any assigned leader in the list gives for the key, passing the
        /// running best into each leader's lookup. The result is divided by 100 when the configured
        /// salary cost factor of the weapons-max-damage bonus is below 5, and by 10 otherwise; a
        /// best value of 20 with a factor of 3 gives 0.2. With no leaders the result is 0.
        /// </summary>
        public float GetLeaderFleetBonus(List<TacticalShip> ships, string bonusKey)
        {
            float fleetBonus = 0;

            foreach (var currentShip in ships)
            {
                if (currentShip.baseShip != null)
                {
                    Leaders.Leader currentLeader = currentShip.baseShip.GetAssignedLeader();
                    if (currentLeader != null)
                    {
                        fleetBonus = (float)Math.Max(fleetBonus, currentLeader.GetApplicableBonusValue(bonusKey, fleetBonus));
                    }
                }
            }

            return fleetBonus / (SerializedData<Leaders.LeaderBonus>.Get(Leaders.LeaderBonus.TYPE_WEAPONS_MAX_DAMAGE).SalaryCostFactor < 5 ? 100 : 10);
        }

        /// <summary>
        /// Walks the side's ships from last to first and sorts them into two dictionaries by
        /// blueprint ID, one for even and one for odd list positions. Ships of one design therefore
        /// start in two separate squadrons: five ships of a design at positions 0 to 4 give the
        /// groups {4, 2, 0} and {3, 1}.
        /// </summary>
        void MakeSquadrons(TacticalFaction tf)
        {
            Dictionary<int, List<TacticalShip>> shipsByHullClassEvenTurn = new Dictionary<int, List<TacticalShip>>();
            Dictionary<int, List<TacticalShip>> shipsByHullClassOddTurn = new Dictionary<int, List<TacticalShip>>();
            List<TacticalSquadron> newSquads = new List<TacticalSquadron>();

            for (var sid = this.ships[(int)tf.side].Count - 1; sid >= 0; --sid)
            {
                bool isEvenTurn = sid % 2 == 0;
                TacticalShip ss = ships[(int)tf.side][sid];
                // An amoeba piece without a root is left out of every squadron.
                if (ss is TacticalAmoeba && (ss as TacticalAmoeba).root == null)
                {
                    continue;
                }
                List<TacticalShip> shipsByHullClass;

                if (!isEvenTurn)
                {
                    if (!shipsByHullClassOddTurn.ContainsKey(ss.blueprint.ID))
                    {
                        shipsByHullClassOddTurn.Add(ss.blueprint.ID, new List<TacticalShip>());
                    }
                    shipsByHullClass = shipsByHullClassOddTurn[ss.blueprint.ID];
                }
                else
                {
                    if (!shipsByHullClassEvenTurn.ContainsKey(ss.blueprint.ID))
                    {
                        shipsByHullClassEvenTurn.Add(ss.blueprint.ID, new List<TacticalShip>());
                    }
                    shipsByHullClass = shipsByHullClassEvenTurn[ss.blueprint.ID];
                }
                shipsByHullClass.Add(ss);
            }

            // The squadrons returned here are collected but not read again in this method.
            newSquads.AddRange(CreateSquadronWithShips(tf, shipsByHullClassEvenTurn));
            newSquads.AddRange(CreateSquadronWithShips(tf, shipsByHullClassOddTurn));

            var sorted = tf.forces[0];

            // Sets the battlefield x to the first task force's deploy offset, mirrored for the
            // attacker. Because the defender call runs second, its value is the one that remains.
            int sideSign = tf.side == TaskForce.BattlefieldSide.Attacker ? -1 : 1;
            this.x = sorted.deployOffset.x * sideSign;
        }

        /// <summary>
        /// Creates one squadron per blueprint group in the side's first task force. The squadron
        /// itself and any extra squadrons returned by its Cap call make up the result.
        /// </summary>
        List<TacticalSquadron> CreateSquadronWithShips(TacticalFaction tf, Dictionary<int, List<TacticalShip>> shipsByHullClass)
        {
            var squadsResults = new List<TacticalSquadron>();
            foreach (int key in shipsByHullClass.Keys)
            {
                var squad = tf.forces[0].CreateSquadron();
                squadsResults.Add(squad);

                var ships = shipsByHullClass[key];
                int i = ships.Count;
                // The group was filled in reverse order, so walking it backwards adds the ships in
                // ascending list position.
                while (--i >= 0)
                {
                    // Attackers face angle 0 and defenders face pi, so the two sides start out
                    // facing each other.
                    ships[i].rotation = new GameCore.Utils.Rot2(tf.side == TaskForce.BattlefieldSide.Attacker ? 0 : (float)Math.PI, 0);
                    ships[i].objectiveRotation = ships[i].rotation;
                    squad.AddShip(ships[i], false);
                }

                squadsResults.AddRange(squad.Cap(false, false));
            }

            return squadsResults;
        }

        /// <summary>
        /// Resets both admirals to their base values. In a retreated battle the defender's opening
        /// strategy is forced to back defense before the flanks are set, so flank setup can take
        /// that strategy into account.
        /// </summary>
        void StartAdmirals()
        {
            TacticalFaction defender = GetFaction(TaskForce.BattlefieldSide.Defender);
            TacticalFaction attacker = GetFaction(TaskForce.BattlefieldSide.Attacker);
            defender.forces[0].admiral.SetAdmiralBaseValues();
            attacker.forces[0].admiral.SetAdmiralBaseValues();
			if (isRetreatedBattle)
				defender.forces[0].admiral.takenStrategy = TacticalAdmiralAI.OpeningStrategy.backDefense;
            defender.forces[0].admiral.SetFlanksTo();
            attacker.forces[0].admiral.SetFlanksTo();
        }

        [NonSerialized]
        public AvoidCell[] avoidGrid = new AvoidCell[AVOID_GRID_SIZE * AVOID_GRID_SIZE];

        /// <summary>
        /// Layout choices come from a generator seeded only by the battle node ID and the
        /// universe's initial seed, so the same node in the same game always gets the same hazard
        /// amounts, river angle and deploy pattern. Asteroid and mine positions, however, are drawn
        /// from the battle's own random stream.
        /// </summary>
        void DeployObstacles()
        {
            grid.FillGrid(tacticalObjects);

            obstaclesRNG = new System.Random(battleNode.ID * 397 ^ universe.initialSeed);

            float maxAsteroidRiverAngle = (float)Math.PI * 0.25f;
            // The river angle lies in the range minus pi/4 to pi/4.
            asteroidsRiverAngle = (float)(obstaclesRNG.NextDouble() * maxAsteroidRiverAngle * 2 - maxAsteroidRiverAngle);

			// Asteroid amount: +2 if another planet in the system is an asteroid field, +5 if the
			// battle node is one itself, plus 0 or 1 at random. Any total of 5 or more becomes 4
			// (Extreme). A node that is itself a field scores 5 or 6 and ends as Extreme; a system
			// with a field elsewhere scores 2 or 3 (Mild or High).
			int asteroidRatios = 0;
			if ((battleNode.Root is Star) && (battleNode.Root as Star).planets.Sum((p) => { return ((p != null) && (p != battleNode) && (p.IsAsteroidField())) ? 1 : 0; }) >= 1)
			{
				asteroidRatios += 2;
			}
			if ((battleNode is Planet) && (battleNode as Planet).IsAsteroidField())
			{
				asteroidRatios += 5;
			}
			asteroidRatios += obstaclesRNG.Next(2);
			if (asteroidRatios >= 5)
                asteroidRatios = (int)HazzardsAmmount.Count - 1;
			// The config key is the prefix followed by the enum name, for example the prefix plus
			// "Mild".
			asteroidsHazardConfig = SerializedData<TacticalHazardsConfigs>.Get("hazardConfigAsteroids" + ((HazzardsAmmount)asteroidRatios).ToString());
			// The Extreme amount always scatters asteroids fully at random. Lower amounts pick one
			// of the four patterns with equal chance, and Next(4) never yields Count.
			if (asteroidRatios >= (int)HazzardsAmmount.Count - 1)
			{
				asteroidsDeployType = AsteroidsDeployType.FullRandom;
			}
			else 
			{
				asteroidsDeployType = (AsteroidsDeployType)obstaclesRNG.Next(4);
			}

			// Nebula amount: the star type's density, counted twice when the node is a gas giant,
			// plus a random -1 to 2, clamped to 0 to 4. A density of 1 on a gas giant with a draw
			// of 2 gives 4 (Extreme). The gas-giant branch reads the node's root as a star.
			int nebulaeRatios = 0;
			if (!IS_BALANCE_DEBUG)
			{
                if (battleNode.Root is Star)
                    nebulaeRatios += (battleNode.Root as Star).starType.nebulaeDensity;
				if ((battleNode is Planet) && (battleNode as Planet).Biome.key == "biome_gas_giant")
					nebulaeRatios += (battleNode.Root as Star).starType.nebulaeDensity;
			}
			nebulaeRatios += obstaclesRNG.Next(4) - 1;
			if (nebulaeRatios < 0)
			{
				nebulaeRatios = 0;
			}
			if (nebulaeRatios >= (int)HazzardsAmmount.Count)
			{
				nebulaeRatios = (int)HazzardsAmmount.Count - 1;
			}
			nebulaesHazardConfig = SerializedData<TacticalHazardsConfigs>.Get("hazardConfigNebulae" + ((HazzardsAmmount)nebulaeRatios).ToString());
			if (!DISABLE_NEBULAE)
			{
				// A config asking for at least one nebula gets 0 or 1 extra; a config with none
				// stays at none.
				int nebulaeCount = nebulaesHazardConfig.nebulaeCount;
				if (nebulaeCount > 0)
				{
					nebulaeCount += obstaclesRNG.Next(2);
				} 
				for (int i = 0; i < nebulaeCount; i++)
				{
					CreateNebulae();
				}
			}
            // Mines are laid after nebulae and before asteroids.
            CheckAndDeployMines();
			if (!DISABLE_ASTEROIDS)
			{
				for (int i = 0; i < asteroidsHazardConfig.bigCount; i++)
				{
					CreateObstacle("obstacle_asteroid_big");
				}
				for (int i = 0; i < asteroidsHazardConfig.mediumCount; i++)
				{
					CreateObstacle("obstacle_asteroid_medium");
				}
				for (int i = 0; i < asteroidsHazardConfig.smallCount; i++)
				{
					CreateObstacle("obstacle_asteroid_small");
				}
			}
        }

        /// <summary>
        /// Compares the squared distance with the sum of both final sizes times
        /// INIT_DISTANCE_MEDIUM. For sizes 3 and 5 the limit is 8 × 50 = 400, so two nebulae closer
        /// than 20 units count as colliding.
        /// </summary>
        private bool NebulaeCollisionCheck(TacticalNebulae nebulae)
        {
            foreach (var currentNebulae in nebulaes)
            {
                // The new nebula is already in the list; it does not collide with itself.
                if (currentNebulae == nebulae)
                    continue;
                var distanceVector = nebulae.position - currentNebulae.position;
                float distance = distanceVector.LengthSq();
                if (distance < (nebulae.finalSize + currentNebulae.finalSize) * INIT_DISTANCE_MEDIUM)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Tries up to 100 random positions inside a 180 by 180 square centered on the origin,
        /// keeping the first one that passes the spacing test. If every try fails, the last
        /// position drawn remains.
        /// </summary>
        private void CreateNebulae()
        {
            TacticalNebulae nebulae;

            nebulae = new TacticalNebulae(this);

            float newXSpan = INIT_DISTANCE_LARGE;
            float newZSpan = INIT_DISTANCE_LARGE;

            int intentos = 100;

            while (intentos-- > 0)
            {

                nebulae.position.x = -newXSpan + (float)obstaclesRNG.NextDouble() * newXSpan * 2; // random x axis
				// The height is drawn between -18.5 and 6.5.
				nebulae.position.y = -18.5f + (float)obstaclesRNG.NextDouble() * 25; // height
                nebulae.position.z = -newZSpan + (float)obstaclesRNG.NextDouble() * newZSpan * 2; // random z axis

                if (!NebulaeCollisionCheck(nebulae))
                {
                    break;
                }
            }

            if (intentos == 0)
            {
			    nebulae.position.y = -45 - nebulae.finalSize;
                nebulae.position.x = 0;
                nebulae.position.z = 0;
                Client.UCPLog("fallback to 0");
            }

            // The object grid is refilled so that later placement checks see the current objects.
            grid.FillGrid(tacticalObjects);
        }

        private bool NebulaCollisionFilter(TacticalObject obj)
        {
            if (obj is TacticalShip)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Each try draws a position for the current deploy pattern and keeps it once no ship or
        /// obstacle occupies the point. After a failed try the grid is refilled before the next
        /// draw, and after 50 failures the last position stays.
        /// </summary>
        private void CreateObstacle(string key)
        {
            TacticalObstacle obs = new TacticalObstacle(this, SerializedData<TacticalObstacleType>.Get(key));

            int intentos = AVOID_MAX_SHIPS_PER_CELL; // Lets try a few times to randomly deploy an obstacle
            while (intentos-- > 0)
            {
                if (asteroidsDeployType == AsteroidsDeployType.FullRandom)
                {
                    // Random positions are whole numbers, because GetRandomNumber returns an int.
                    obs.position.x = GetRandomNumber(-70, 70); // random x axis
                    obs.position.z = GetRandomNumber(-90, 90); // random z axis
                }
                else if (asteroidsDeployType == AsteroidsDeployType.RiverNarrow)
                {
                    // Narrow river: a strip 20 units wide and 200 long along z, rotated by the
                    // river angle. The spread river below uses an 80-unit-wide strip.
                    obs.position.x = GetRandomNumber(-10, 10);
                    obs.position.z = GetRandomNumber(-100, 100); //asteroids.
                    obs.position = obs.position * new Rot2(asteroidsRiverAngle);
                }
                else if (asteroidsDeployType == AsteroidsDeployType.RiverSpread)
                {
                    obs.position.x = GetRandomNumber(-40, 40);
                    obs.position.z = GetRandomNumber(-100, 100); //asteroids.
                    obs.position = obs.position * new Rot2(asteroidsRiverAngle);
                }
                else if (asteroidsDeployType == AsteroidsDeployType.SemiCircle)
                {
                    // w runs from pi/2 to 3pi/2, so the cosine is never positive. The asteroids
                    // form an arc opening toward +x, centered near x = 60 with a radius of about
                    // 100 to 110. Sine and cosine each get their own radius draw.
                    float w = GetRandomFloat() * (float)Math.PI + (float)Math.PI * 0.5f;
                    obs.position.z = (float)Math.Sin(w) * GetRandomNumber(100, 110);
                    obs.position.x = (float)Math.Cos(w) * GetRandomNumber(100, 110) + 60;
                }
                // The height is a base of 2 or so, plus a random share of a quarter of the
                // obstacle's height.
                obs.position.y = GetRandomNumber(2, 3) + GetRandomNumber(-1, 1) * obs.tallValue / 4;

                if (grid.CheckPointCollisionAgainstAllObjects(obs.position, AsteroidCollisionFilter) == null)
                {
                    break; // no collision found, continue!
                }
                grid.FillGrid(tacticalObjects);
            }
        }

        /// <summary>
        /// Asteroids may not sit on ships or on other obstacles. Mines and nebulae are ignored by
        /// this filter.
        /// </summary>
        private bool AsteroidCollisionFilter(TacticalObject obj)
        {
            if ((obj is TacticalShip) || (obj is TacticalObstacle))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Unless DEBUG_MINES is set, mines appear only when the node has a settlement, one of the
        /// factions' first task forces belongs to the settlement's owner, and that settlement has
        /// the Artemis system net structure. In debug mode the defender owns the mines
        /// unconditionally.
        /// </summary>
        private void CheckAndDeployMines()
        {
            if (!DEBUG_MINES) // DEBUG CODE
            {
                if (battleNode == null)
                {
                    return;
                }
                if (battleNode.GetSettlement() == null)
                {
                    return;
                }
                if (!factions.Any((f) => { return f.forces[0].owner == battleNode.GetSettlement().Owner; }))
                {
                    return;
                }
                if (!battleNode.GetSettlement().HasStructure(SerializedData<Settlements.ColonyStructureType>.Get("structure_artemis_system_net")))
                {
                    return;
                }
            }

            TaskForce owner = null;
            if (DEBUG_MINES) // DEBUG CODE
            {
                owner = GetFaction(TaskForce.BattlefieldSide.Defender).forces[0];
            }
            else
            {
                owner = factions.Where((f) => { return f.forces[0].owner == battleNode.GetSettlement().Owner; }).First().forces[0];
            }

            for (int i = 0; i < ARTEMIS_MINE_COUNT; i++)
            {
                CreateMine(owner, i);
            }
		}

        /// <summary>
        /// Mines are spread along z in equal slots of 100 divided by the mine count. With 8 mines a
        /// slot is 12.5: mine 0 centers at z = -50 and mine 7 at 37.5, each moved by up to ±6.25. x
        /// is drawn from -30 to 30 and the height from 2 to 3. After 50 failed tries the last
        /// position stays.
        /// </summary>
        private void CreateMine(TaskForce force, int index)
        {
            float mineSpace = (float)100 / ARTEMIS_MINE_COUNT;
            TacticalMine mine = new TacticalMine(this, force);
            int attempts = AVOID_MAX_SHIPS_PER_CELL; // Lets try a few times to randomly deploy a mine
            while (attempts-- > 0)
            {
                mine.position.x = GetRandomNumber(-30, 30); // random x axis
                mine.position.y = 2 + GetRandomFloat();
                mine.position.z = mineSpace * index - mineSpace * ARTEMIS_MINE_COUNT / 2 + mineSpace * (GetRandomFloat() - 0.5f); // random z axis
                if (grid.CheckPointCollisionAgainstAllObjects(mine.position, MineCollisionFilter) == null)
                {
                    break; // no collision found, continue!
                }
            }
            grid.FillGrid(tacticalObjects);
        }

        /// <summary>
        /// Mines avoid ships, obstacles and other mines.
        /// </summary>
        private bool MineCollisionFilter(TacticalObject obj)
        {
            if ((obj is TacticalShip) || (obj is TacticalObstacle) || (obj is TacticalMine))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The cap per squadron is twice (7 minus hull class), with a minimum of 1. Half the ship
        /// count is halved again until it fits under the cap and is then rounded up. Hull class 3
        /// with 40 ships: the cap is 8, and 20 → 10 → 5 gives 5.
        /// </summary>
        int GetShipsPerSquadron(int hullClass, int shipCount)
        {
			int squadMax = (7 - hullClass) * 2;
			if (squadMax <= 0)
			{
				squadMax = 1;
			}
			float shipsLeft = shipCount / 2.0f;
			while (shipsLeft > squadMax)
            {
                shipsLeft = shipsLeft / 2.0f;
            }
            return (int)Math.Ceiling(shipsLeft);
        }

        public void DebugAssignProperties()
        {
            foreach (TacticalObject tacticalObject in tacticalObjects)
            {
                if (tacticalObject is TacticalShip)
                {
                    (tacticalObject as TacticalShip).AssignPhysicalProperties();
                }
            }
        }

        public List<Message> GetMessages()
        {
            // The simulation thread pushes while the stage's Update may drain on the main thread.
            lock (this)
            {
                // The caller gets a copy, so it can read the messages outside the lock while new
                // pushes go into the cleared list.
                List<Message> result = new List<Message>(messages);
                messages.Clear();
                return result;
            }
        }

        /// <summary>
        /// Immediate messages go straight to the shared list under the lock. Delayed ones wait in
        /// the back list until the end of the next Process call.
        /// </summary>
        public void PushMessage(Message msg, bool delayed = false)
        {
            if (delayed)
            {
                backMessages.Add(msg);
            }
            else
            {
                lock (this)
                {
                    messages.Add(msg);
                }
            }
        }

        /// <summary>
        /// Groups the fleets by owning civilization and makes one task force per civilization. With
        /// no fleets at all, one empty task force is still added, so forces[0] always exists on
        /// both sides.
        /// </summary>
        public TacticalFaction CreateFaction(List<Fleet> fleets, TaskForce.BattlefieldSide side, NavigationNode battleNode)
        {
            TacticalFaction faction = new TacticalFaction(side);

            Dictionary<Civilizations.Civilization, List<Fleet>> civsWithFleets = new Dictionary<Civilizations.Civilization, List<Fleet>>();

            foreach (var fleet in fleets)
            {
                if (!civsWithFleets.ContainsKey(fleet.owner))
                {
                    civsWithFleets.Add(fleet.owner, new List<Fleet>());
                }
                civsWithFleets[fleet.owner].Add(fleet);
            }

            foreach (var currentCiv in civsWithFleets.Keys)
            {
                faction.AddTaskForce(new TaskForce(this, faction, civsWithFleets[currentCiv], battleNode));
            }

            if (fleets.Count == 0)
            {
                faction.AddTaskForce(new TaskForce(this, faction, fleets, battleNode));
            }

            return faction;
        }

        /// <summary>
        /// Maps the player to a civilization through the universe's player list and returns the
        /// first task force of that civilization on either side, or null. In a debug battle every
        /// player controls the attacker.
        /// </summary>
        public TaskForce GetPlayerTaskForce(int playerID)
        {
            int playerCivID = universe.GetPlayers()[playerID].civilizationID;
            if (isDebugBattle)
                playerCivID = attackerCivID;

            for (int i = 0; i < factions.Length; ++i)
            {
                for (int j = 0; j < factions[i].forces.Count; ++j)
                {
                    if (factions[i].forces[j].owner.ID == playerCivID)
                    {
                        return factions[i].forces[j];
                    }
                }
            }

            return null;
        }

        public TacticalFaction GetFaction(TaskForce.BattlefieldSide side)
        {
            return factions[(int)side];
        }

        public TacticalFaction GetOppositeFaction(TaskForce.BattlefieldSide side)
        {
            // Flips the side: 2 - 0 - 1 gives 1 (defender), and 2 - 1 - 1 gives 0 (attacker).
            return factions[2 - (int)side - 1];
        }

        public TacticalRealtime GetTacticalRealTime()
        {
            return tacticalRealtime;
        }

        /// <summary>
        /// All actions run under the instance lock, the same lock Process takes, so an action never
        /// interleaves with a simulation tick.
        /// </summary>
        public void RunAction(GameAction action)
        {
            lock (this)
            {
                switch (action.actionType)
                {
                    case ActionType.TacticalDeployEnded:
                        {
                            // Marks the sender's task force ready and moves the battle to the
                            // intro state.
                            var tf = GetPlayerTaskForce(action.senderPlayerID);
                            tf.isReady = true;
                            battleState = BattleState.Intro;
                        }
                        break;
					case ActionType.TacticalIntroEnded:
						{
							ActionTacticalIntroEnded introEnded = (ActionTacticalIntroEnded)action;
							var tf = GetPlayerTaskForce(action.senderPlayerID);
							// Turning the admiral AI off records the sender's civilization;
							// leaving it on clears the value to -1.
							turnOffCaptainIniciativeCivID = introEnded.admiralAIEnabled ? -1 : tf.owner.ID;

							// Fighting starts only once both factions report ready, so the first
							// player to finish the intro waits for the other.
							if ((GetFaction(TaskForce.BattlefieldSide.Attacker).IsReady()) && (GetFaction(TaskForce.BattlefieldSide.Defender).IsReady()))
							{
								Fight();
							}
						}
						break;
                    case ActionType.TacticalBattleEnded:
                        // The battle's clock stops before its squadrons are broken up (the resolution that
                        // destroys the battlefield runs after this action), so the view's thread no longer ticks it.
                        if (tacticalRealtime != null)
                            tacticalRealtime.Dispose();
                        OnBattleEnded();
                        break;
                    case ActionType.TacticalUserOrder:
                        {
                            var tf = GetPlayerTaskForce(action.senderPlayerID);
                            ProcessUserOrder((action as ActionTacticalUserOrder), tf);
                        }
                        break;
                    case ActionType.TacticalTimeCompression:
                        {
                            if (battleState != BattleState.Fight)
                            {
                                break;
                            }
                        }
                        break;
                    case ActionType.TacticalStep:
                        {
                            tacticalRealtime.PushStep(action as ActionTacticalStep);
                        }
                        break;
                    case ActionType.TacticalStepDone:
                        {
                            var tf = GetPlayerTaskForce(action.senderPlayerID);
                            tf.OnGameStepDone();
                        }
                        break;
                    case ActionType.TacticalSplitSquadron:
                        {
                            var actionSplit = (ActionTacticalSplitSquadron)action;
                            // An unknown squadron ID, or an ID that belongs to some other object
                            // type, is ignored. When Split returns no ships, nothing changes.
                            var squad = GetObject<TacticalSquadron>(actionSplit.squadronID);
                            if (squad != null)
                            {
                                var newShips = squad.Split(actionSplit.shipIDs);

                                if (newShips != null)
                                {
                                    var tf = GetPlayerTaskForce(actionSplit.senderPlayerID); // get the task force of the owner and create a squad in it
                                    // The split-off ships form a new squadron in the sender's task
                                    // force and inherit the original squadron's user settings.
                                    var newSquad = tf.CreateSquadron();
                                    newSquad.AddShip(newShips);
                                    newSquad.CopyUserSettingsFromSquadron(squad);
                                    PushMessage(new MessageTacticalSquadronAction(newSquad.ID, squad.ID, MessageTacticalSquadronAction.ActionType.Split));
                                }
                            }
                        }
                        break;
                    case ActionType.TacticalJoinSquadron:
                        {
                            var actionSplit = (ActionTacticalJoinSquadron)action;
                            var squad = GetObject<TacticalSquadron>(actionSplit.squadronID);
                            var squadToJoin = GetObject<TacticalSquadron>(actionSplit.squadronToJoinID);
                            // Both squadrons must exist and be led by ships of the same blueprint.
                            if (squad != null && squadToJoin != null && squad.leadShip.blueprint.ID == squadToJoin.leadShip.blueprint.ID) // check if both are the same class
                            {
                                // The ships are copied into a fresh list, so changes to the source
                                // squadron's own list, including its destruction below, don't
                                // touch the list handed over. The join message is pushed before
                                // the source squadron is destroyed.
                                List<TacticalShip> ships = new List<TacticalShip>(squad.ships.Count);
                                ships.AddRange(squad.ships);
                                squadToJoin.AddShip(ships);
                                PushMessage(new MessageTacticalSquadronAction(squadToJoin.ID, squad.ID, MessageTacticalSquadronAction.ActionType.Join));
                                squad.Destroy();
                            }
                        }
                        break;
                    case ActionType.TacticalEndSimulated:
                        {
                            // only the server can do this!
                            // this lets the server know he must simulate the battle immediately
                            if (this.universe.IsServer && !HasBattleEnded())
                            {
                                isSimulatedBattle = true;
								// If a player turned the admiral AI off, the sender's admiral is
								// toggled before the battle is run to its end without that player.
								if (turnOffCaptainIniciativeCivID >= 0)
								{
									var tf = GetPlayerTaskForce(action.senderPlayerID);
									tf.admiral.ToggleAdmiral();
								}
                                TacticalRealtime.RunBattle(tacticalRealtime);
                            }
                        }
                        break;
                    case ActionType.TacticalSimulatedTimeOut:
                        {
                            // Only raises the flag; this method does nothing else with it.
                            timedOut = true; // oh noes! destroy the ai battle!
                        }
                        break;
                    case ActionType.TacticalShipSetup:
                        break;
                    case ActionType.TacticalShipUpdate:
                        break;
                    case ActionType.TacticalCreateSquadronFormation:
                        {
                            var actionReform = (ActionTacticalCreateSquadronFormation)action;
                            // The reform action is forwarded to its squadron, or dropped when that
                            // squadron no longer exists.
                            var squadron = GetObject<TacticalSquadron>(actionReform.squadronID);
                            if (squadron != null)
                            {
                                squadron.RunAction(actionReform);
                            }
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Gives the object a fresh ID and records it in every list that matches its type. During
        /// the fight state, the creation message is delayed to the end of the current Process tick.
        /// </summary>
        public void ReportObject(TacticalObjectBase obj)
        {
            Register(obj);

            if (obj is TacticalObject)
            {
                tacticalObjects.Add(obj as TacticalObject);
                PushMessage(new MessageTacticalObjectCreated(obj as TacticalObject), battleState == BattleState.Fight);
            }

            if (obj is TacticalObstacle)
            {
                tacticalObstacles.Add(obj as TacticalObstacle);
            }

            if (obj is TacticalNebulae)
            {
                nebulaes.Add(obj as TacticalNebulae);
            }

            if (obj is TacticalMine)
            {
                mines.Add(obj as TacticalMine);
            }

            if (obj is TacticalSquadron)
            {
                squadrons.Add(obj as TacticalSquadron);
            }
        }

        /// <summary>
        /// An object can be registered only once: it must arrive with ID -1, and the new ID must be
        /// non-zero and unused, otherwise an InvalidOperationException is thrown.
        /// </summary>
        private void Register(TacticalObjectBase newObject)
        {
            if (newObject.ID != -1)
            {
                throw new InvalidOperationException("cannot add new object, object already has an ID");
            }

            newObject.AssignID(objectIDIndex++);
            if (newObject.ID == 0)
            {
                throw new InvalidOperationException("something went really wrong (id wraparound?), new object ID cannot be 0");
            }

            if (objects.ContainsKey(newObject.ID))
            {
                throw new InvalidOperationException("cannot add new object to map, ID is already registered");
            }

            objects.Add(newObject.ID, newObject);
        }

        /// <summary>
        /// Undoes ReportObject for every matching list. A ship also leaves its side's list and the
        /// promotion queue, is removed from its squadron if that squadron still exists, and has its
        /// leader's status effects cleared from the ships left on its side; retreat and jammer
        /// effects are then recomputed without it.
        /// </summary>
        public void RemoveObject(TacticalObjectBase obj, bool pushDestroyMsg = true)
        {
            objects.Remove(obj.ID);

            if (obj is TacticalObject)
            {
                tacticalObjects.Remove(obj as TacticalObject);
                PushMessage(new MessageTacticalObjectDestroyed(obj as TacticalObject));
            }

            if (obj is TacticalObstacle)
            {
                tacticalObstacles.Remove(obj as TacticalObstacle);
            }

            if (obj is TacticalNebulae)
            {
                nebulaes.Remove(obj as TacticalNebulae);
            }

            if (obj is TacticalMine)
            {
                mines.Remove(obj as TacticalMine);
            }

            if (obj is TacticalShip)
            {
                var ship = obj as TacticalShip;
                ships[(int)ship.ownerForce.side].Remove(ship);

                if (promoteToLead.Contains(ship))
                {
                    promoteToLead.Remove(ship);
                }

                // pushDestroyMsg is passed on to the squadron removal; the object-destroyed
                // message above is always pushed.
                if (!ship.ownerSquadron.IsDeleted())
                    ship.ownerSquadron.RemoveShip(ship, true, pushDestroyMsg);
                if (ship.baseShip != null && ship.baseShip.GetAssignedLeader() != null)
                {
                    foreach (var currentTacticalShip in ships[(int)ship.ownerForce.side])
                    {
                        currentTacticalShip.ClearLeadersStatusEffects(ship.baseShip.GetAssignedLeader());
                    }
                }
				CheckSpecialModulesInShips();
            }
            else if (obj is TacticalSquadron)
            {
                squadrons.Remove(obj as TacticalSquadron);
                PushMessage(new MessageTacticalSquadronDestroyed(obj as TacticalSquadron));
            }
		}

        /// <summary>
        /// Returns null both for an unknown ID and for an object that is not of type T.
        /// </summary>
        public T GetObject<T>(int id) where T : TacticalObjectBase
        {
            TacticalObjectBase foundObject;
            if (!objects.TryGetValue(id, out foundObject))
            {
                return null;
            }
            return foundObject as T;
        }

        private void ProcessUserOrder(ActionTacticalUserOrder action, TaskForce tf)
        {
            // this isn't very nice but adding special "non squadron" versions of each tactical
            // order for each order that we'd want to process with these semantics kind of
            // sucks... i think i like this more, it just runs a bunch of orders that're
            // the same v_v
		    
            // Do splits or jumps of the squadrons and make the users orders with the dibide ships correctly

            if (action.GetOrder() is TacticalAdmiralOrder)
            {
                // Admiral orders go to the task force unchanged, without any regrouping.
                tf.PushUserOrder(action);
                return;
            }

            var order = action.GetOrder();
            // These orders change settings of whole squadrons, so they are sent per squadron and
            // never split any squadron apart.
            if ((order is TacticalOrderAttackRange) || (order is TacticalOrderToggleCeaseFire) || (order is TacticalOrderMatchSpeed) || (order is TacticalOrderChangeSpeed))
            {
                ProcessSquadronUserOrder(action, tf);
                return;
            }

            // Selected ship IDs are grouped by blueprint, and IDs that no longer resolve to ships
            // are skipped.
            Dictionary<int, List<int>> shipsByType = new Dictionary<int, List<int>>();
            foreach (int id in action.ships)
            {
                TacticalShip ship = GetObject<TacticalShip>(id);
                if (ship == null)
                {
                    // shouldn't happen under normal 'play' conditions but custom clients 
                    //  or weird (corrupt, etc) savefiles can reach this point...
                    continue;
                }
                if (!shipsByType.ContainsKey(ship.blueprint.ID))
                {
                    shipsByType.Add(ship.blueprint.ID, new List<int>());
                }
                shipsByType[ship.blueprint.ID].Add(id);
            }

            List<int> squadIdsToMove = null;
            // For each blueprint group, collects the squadrons its ships belong to and the IDs of
            // every ship in those squadrons.
            foreach (var currentSelectedShips in shipsByType.Values)
            {
                List<int> shipIds = new List<int>();
                List<int> currentSquadIds = new List<int>();
                for (int i = 0; i < currentSelectedShips.Count; ++i)
                {
                    var currentSquad = GetObject<TacticalShip>(currentSelectedShips[i]).ownerSquadron;
                    if (!currentSquadIds.Contains(currentSquad.ID))
                    {
                        currentSquadIds.Add(currentSquad.ID);
                        shipIds.AddRange(currentSquad.ships.Select((s) => { return s.ID; }).ToList());
                    }
                }

                // Find if all ships in all squads were selected
                bool isShipCountTheSame = currentSelectedShips.Except(shipIds).ToList().Count == 0 && shipIds.Except(currentSelectedShips).ToList().Count == 0;
                // Whole-squadron case: the selection is exactly one complete squadron. Mixed case:
                // the selection spans several blueprints and this group touches more than one
                // squadron. Both keep the existing squadrons. Selecting all five ships of squadron
                // 12 takes the first path; selecting three of them does not.
                bool isSquadCountSame = isShipCountTheSame && (currentSquadIds.Count == 1);
                bool isMixedSquadShipClass = (shipsByType.Count > 1) && (currentSquadIds.Count > 1);

                if (isSquadCountSame || isMixedSquadShipClass)
                {
                    // Move orders are only collected here and positioned together at the end; any
                    // other order is cloned once per squadron with the squadron ID replaced.
                    if (action.order is TacticalOrderMove)
                    {
                        if (squadIdsToMove == null)
                        {
                            squadIdsToMove = new List<int>();
                        }
                        squadIdsToMove.AddRange(currentSquadIds);
                    }
                    for (int i = 0; i < currentSquadIds.Count; ++i)
                    {
                        if (!(action.order is TacticalOrderMove))
                        {
                            var newOrder = GameSerializer.Clone(action);
                            (newOrder.order as TacticalSquadronOrder).squadronID = currentSquadIds[i];
                            tf.PushUserOrder(newOrder);
                        }
                        PushMessage(new MessageTacticalSquadronAction(-1, currentSquadIds[i], currentSquadIds[i], MessageTacticalSquadronAction.ActionType.SplitJoinByUserOrder));
                    }
                }
                else
                {
                    // Otherwise, the selected ships are pulled out of their squadrons into a new
                    // one, each move announced by a message and the batch closed by a finished
                    // message.
                    var squadsToDo = new List<TacticalSquadron>();
                    var newSquad = tf.CreateSquadron();
                    squadsToDo.Add(newSquad);

                    TacticalSquadron currentSquad = null;
                    for (int i = 0; i < currentSelectedShips.Count; ++i)
                    {
                        var currentShip = GetObject<TacticalShip>(currentSelectedShips[i]);
                        PushMessage(new MessageTacticalSquadronAction(currentShip.ID, newSquad.ID, currentShip.ownerSquadron.ID, MessageTacticalSquadronAction.ActionType.SplitJoinByUserOrder));
                        currentSquad = currentShip.ownerSquadron;
                        currentSquad.RemoveShip(currentShip, true, false);
                        newSquad.AddShip(currentShip);
                    }

                    PushMessage(new MessageTacticalSquadronAction(-1, -1, -1, MessageTacticalSquadronAction.ActionType.SplitJoinFinished));
                    // The new squadron copies the settings of the squadron that gave up the last
                    // selected ship.
                    newSquad.CopyUserSettingsFromSquadron(currentSquad);
                    newSquad.SetLargestFormation();
                    // Cap may split off further squadrons, and those receive the order too.
                    squadsToDo.AddRange(newSquad.Cap(true, true));

                    // Queued user orders whose ship list exactly matches one of the new squadrons
                    // are retargeted to that squadron's ID, so earlier orders follow the regrouped
                    // ships.
                    for (int j = 0; j < tf.userOrders.Count; ++j)
                    {
                        var currentUserOrder = tf.userOrders[j];

                        for (int s = 0; s < squadsToDo.Count; ++s)
                        {
                            var currentSquadShipIds = squadsToDo[s].ships.Select((sh) => { return sh.ID; }).ToList();
                            bool isAllTheSameShips = (currentSquadShipIds.Except(currentUserOrder.ships).ToList().Count == 0)
                                && (currentUserOrder.ships.Except(currentSquadShipIds).ToList().Count == 0);
                            if (isAllTheSameShips)
                            {
                                (currentUserOrder.order as TacticalSquadronOrder).squadronID = squadsToDo[s].ID;
                                break;
                            }
                        }
                    }

                    if (action.order is TacticalOrderMove)
                    {
                        if (squadIdsToMove == null)
                        {
                            squadIdsToMove = new List<int>();
                        }
                        squadIdsToMove.AddRange(squadsToDo.Select((s) => { return s.ID; }).ToList());
                    }
                    else
                    {
                        // Each squadron gets its own copy of the order, limited to that squadron's
                        // ships.
                        for (int i = 0; i < squadsToDo.Count; ++i)
                        {
                            var newOrder = GameSerializer.Clone(action);
                            (newOrder.order as TacticalSquadronOrder).squadronID = squadsToDo[i].ID;
                            newOrder.ships.Clear();
                            newOrder.ships.AddRange(squadsToDo[i].ships.Select((s) => { return s.ID; }));
                            tf.PushUserOrder(newOrder);
                        }
                    }
                }
            }

            // Move orders for every group are positioned together, so squadrons from different
            // groups don't end up stacked on the same spot.
            if (action.order is TacticalOrderMove)
            {
                ProcessUserOrderMove(tf, squadIdsToMove, action);
            }

        }

        /// <summary>
        /// The first squadron takes the destination as given. Each later one starts there and is
        /// pushed in steps of 0.2 units along its own heading (forward for even positions in the
        /// list, backward for odd ones) until none of its ships lands too close to a ship of a
        /// squadron already placed. Each squadron then gets its own move order to its final point.
        /// </summary>
        private void ProcessUserOrderMove(TaskForce tf, List<int> squadronIDs, ActionTacticalUserOrder action)
        {
            Vec3 orderForm = (action.order as TacticalOrderMove).destiny;
            Dictionary<int, Vec3> squadsActionPois = new Dictionary<int, Vec3>();
            for (int a = 0; a < squadronIDs.Count; ++a)
            {
                TacticalSquadron squad = GetObject<TacticalSquadron>(squadronIDs[a]);
                Vec3 currentLeaderPos = squad.leadShip.position;
                Rot2 forward = TacticalHelpers.AngleTo(currentLeaderPos, orderForm);
                // Only the yaw is kept, so the nudging and the formation offsets stay horizontal.
                forward.pitch = 0;

                Vec3 initialOffset;
                if (!squadsActionPois.TryGetValue(squad.ID, out initialOffset))
                {
                    initialOffset = orderForm;
                    squadsActionPois.Add(squad.ID, initialOffset);
                }
                if (a == 0)
                {
                    continue;
                }

                while (true)
                {
                    bool isPosFound = true;
                    foreach (var otherSquadId in squadsActionPois.Keys)
                    {
                        TacticalSquadron currentOtherSquadron = GetObject<TacticalSquadron>(otherSquadId);
                        if (squad.ID == currentOtherSquadron.ID)
                        {
                            continue;
                        }

                        Vec3 currentOtherLeaderPos = currentOtherSquadron.leadShip.position;
                        Rot2 currentForward = TacticalHelpers.AngleTo(currentOtherLeaderPos, orderForm);
                        Vec3 currentOtherinitialOffset = squadsActionPois[otherSquadId];
                        for (int i = 0; i < squad.ships.Count; ++i)
                        {
                            var shipA = squad.ships[i];
                            // A ship's target is the squadron's candidate point plus its formation
                            // offset turned to the squadron's heading. The other squadron's ships
                            // are placed the same way, with that squadron's own heading.
                            Vec3 shipOffset = initialOffset + squad.GetRelativeSquadronOffset(shipA) * forward;
                            float maxSizeA = (float)Math.Max(shipA.wideValue, shipA.longValue);
                            for (int j = 0; j < currentOtherSquadron.ships.Count; ++j)
                            {
                                var shipB = currentOtherSquadron.ships[j];
                                Vec3 currentOtherShipOffset = currentOtherinitialOffset + currentOtherSquadron.GetRelativeSquadronOffset(shipB) * currentForward;
                                float distance = (currentOtherShipOffset - shipOffset).Length();
                                float maxSizeB = (float)Math.Max(shipB.wideValue, shipB.longValue) + 2;
                                // Two ships clash when closer than the hypotenuse of their largest
                                // extents, with 2 added to the other ship's extent. Extents of 3
                                // and 2 give sqrt(9 + 16) = 5.
                                float distanceCondition = (float)Math.Sqrt(maxSizeA * maxSizeA + maxSizeB * maxSizeB);
                                if (distance < distanceCondition)
                                {
                                    isPosFound = false;
                                    break;
                                }
                            }

                            if (!isPosFound)
                            {
                                break;
                            }
                        }
                    }

                    if (isPosFound)
                    {
                        squadsActionPois[squad.ID] = initialOffset;
                        break;
                    }
                    initialOffset += forward.Direction() * ((a & 1) == 0 ? 1 : -1) * 0.2f;
                }
            }

            foreach (var orderTarget in squadsActionPois.Keys)
            {
                var pos = squadsActionPois[orderTarget];
                var newOrder = GameSerializer.Clone(action);
                (newOrder.order as TacticalSquadronOrder).squadronID = orderTarget;
                TacticalSquadron squad = GetObject<TacticalSquadron>(orderTarget);
                newOrder.ships.Clear();
                newOrder.ships.AddRange(squad.ships.Select((s) => { return s.ID; }));
                (newOrder.order as TacticalOrderMove).destiny = pos;
                tf.PushUserOrder(newOrder);
            }

        }

        /// <summary>
        /// Gathers the distinct squadrons of the selected ships, skipping unknown IDs. A
        /// match-speed order becomes one admiral order covering all of them; any other order is
        /// cloned once per squadron with that squadron's ships.
        /// </summary>
        private void ProcessSquadronUserOrder(ActionTacticalUserOrder action, TaskForce tf)
        {
            var order = action.GetOrder();
            HashSet<TacticalSquadron> squadSet = new HashSet<TacticalSquadron>();
            for (int i = 0; i < action.ships.Count; ++i)
            {
                var ship = GetObject<TacticalShip>(action.ships[i]);
                if (ship == null)
                {
                    continue;
                }
                if (!squadSet.Contains(ship.ownerSquadron))
                {
                    squadSet.Add(ship.ownerSquadron);
                }
            }

            if (order is TacticalOrderMatchSpeed) // Run all squads in the same order due to the order needing the same fleet on all squads
            {
                action.order = new TacticalAdmiralOrderMatchSpeed(tf, squadSet.Select((s) => { return s.ID; }).ToList()); // we need handle this admiral order for different squad control
                tf.PushUserOrder(action);
            }
            else
            {
                foreach (var squad in squadSet)
                {
                    var newOrder = GameSerializer.Clone(action);
                    (newOrder.order as TacticalSquadronOrder).squadronID = squad.ID;
                    newOrder.ships.Clear();
                    newOrder.ships.AddRange(squad.ships.Select((s) => { return s.ID; }));
                    tf.PushUserOrder(newOrder);
                }
            }
        }

        /// <summary>
        /// Rebuilds the avoidance grid from scratch: each cell lists up to 50 ships and 30
        /// obstacles whose avoid-box corners fall inside it. Its squadron ID is 0 while the cell is
        /// empty, the single squadron's ID when only one squadron is there, and -1 once ships of
        /// two different squadrons share it. Squadrons led by fighters are left out.
        /// </summary>
        public void UpdateAvoidGrid()
        {
            for (int i = 0; i < avoidGrid.Length; i++)
            {
                AvoidCell c = avoidGrid[i];
                c.squadronID = 0; // no squad
                c.shipsCount = 0; // no ships in this cell
                c.obstaclesCount = 0; // no obstacles in this cell
            }
            HashSet<int> set = new HashSet<int>();
            for (int i = 0; i < squadrons.Count; ++i)
            {
                TacticalSquadron squadron = squadrons[i];
                if (squadron.leadShip is TacticalFighter) continue;

                for (int j = 0; j < squadron.ships.Count; ++j)
                {
                    TacticalShip ship = squadron.ships[j];
                    Vec3 pos = ship.position;
                    // The set is cleared per ship, so one ship is counted once per cell even when
                    // several of its box corners fall into the same cell.
                    set.Clear();
                    for (int p = 0; p < ship.avoidBoxPoints.Length; ++p)
                    {
                        // Ship box corners are turned with the ship's rotation; obstacle corners
                        // further down are used without rotation.
                        Vec3 pos2 = pos + ship.avoidBoxPoints[p] * ship.rotation;
                        // Example: a corner at x = -12, z = 7 gives floor(-2.4) + 60 = 57 and
                        // floor(1.4) + 60 = 61, so the index is 57 + 61 × 120 = 7377. Corners that
                        // yield an index outside the array are skipped.
                        int index = (int)Math.Floor(pos2.x / AVOID_CELL_SIZE) + AVOID_GRID_SIZE_HALF + ((int)Math.Floor(pos2.z / AVOID_CELL_SIZE) + AVOID_GRID_SIZE_HALF) * AVOID_GRID_SIZE;
                        if ((index < 0) || (index >= avoidGrid.Length))
                        {
                            continue;
                        }

                        if (!set.Contains(index))
                        {
                            set.Add(index);
                            AvoidCell currentAvoidCell = avoidGrid[index];
                            if (currentAvoidCell.squadronID == 0)
                            {
                                currentAvoidCell.squadronID = ship.ownerSquadron.ID;
                            } 
                            else if (currentAvoidCell.squadronID != ship.ownerSquadron.ID)
                            {
                                currentAvoidCell.squadronID = -1;
                            }

                            // Once a cell holds 50 ships, further ships are not listed in it,
                            // though the cell's squadron ID is still updated.
                            if (currentAvoidCell.shipsCount != AVOID_MAX_SHIPS_PER_CELL)
                            {
                                currentAvoidCell.ships[currentAvoidCell.shipsCount++] = ship;
                            }
                        }
                    }
                }
            }
            for (int i = 0; i < tacticalObstacles.Count; ++i)
            {
                TacticalObstacle obstacle = tacticalObstacles[i];
                Vec3 pos = obstacle.position;
                set.Clear();
                for (int p = 0; p < obstacle.avoidBoxPoints.Length; ++p)
                {
                    Vec3 pos2 = pos + obstacle.avoidBoxPoints[p];
                    int index = (int)Math.Floor(pos2.x / AVOID_CELL_SIZE) + AVOID_GRID_SIZE_HALF + ((int)Math.Floor(pos2.z / AVOID_CELL_SIZE) + AVOID_GRID_SIZE_HALF) * AVOID_GRID_SIZE;
                    if ((index < 0) || (index >= avoidGrid.Length) || set.Contains(index))
                    {
                        continue;
                    }
                    set.Add(index);
                    AvoidCell c = avoidGrid[index];
                    if (c.obstaclesCount != 30)
                    {
                        c.obstacles[c.obstaclesCount++] = obstacle;
                    }
                }
            }
        }

		/// <summary>
		/// One simulation tick under the instance lock. Promotions queued earlier are applied first
		/// and the collision grid and avoidance grid are rebuilt, so squadrons and objects see the
		/// current positions. Victory is checked only while the battle has not ended, and delayed
		/// messages are appended afterwards.
		/// </summary>
		public void Process(float deltaTime)
		{
			lock (this)
			{
			    foreach (var currentToLeadShip in promoteToLead)
			    {
			        currentToLeadShip.ownerSquadron.SetLeader(currentToLeadShip);
			    }
				promoteToLead.Clear();

				grid.FillGrid(tacticalObjects);

				if (!TacticalShip.DISABLE_AVOIDANCE)
				{
					UpdateAvoidGrid();
				}

				// first logic step
				for (int j = 0; j < squadrons.Count; ++j)
				{
                    squadrons[j].Process(deltaTime); // update squad target and check preferredSpeed
				}
				for (int i = 0; i < tacticalObjects.Count; ++i)
				{
					tacticalObjects[i].Process(deltaTime);
				}

                if (!HasBattleEnded())
                {
                    ProcessVictoryConditions();
                }

                // Feed back messages
                {
                    if (backMessages.Count > 0)
                    {
                        messages.AddRange(backMessages);
                        backMessages.Clear(); // Don't allocate a new list again!
                    }
                }

				time += deltaTime;

				// In a retreated battle, once the retreat cooldown has run out, the player's ships
				// are ordered to retreat. RetreatPlayer clears the flag, so this happens only
				// once.
				if (!IsRetreatOnCooldown() && isRetreatedBattle)
				{
					RetreatPlayer();
				}

				internalTurn++;
			}
		}

        /// <summary>
        /// These tuning values can be replaced at load time through DeSerializeGlobalMapping.
        /// </summary>
        public static float GINI_BREAK_VALUE = 0.5f;
        public static float DRONE_REGENERATE_FACTOR = 0.25f;

        public static float TACTICAL_SCALE_RANGE = 1f;
        public static float TACTICAL_SCALE_ROF = 1f;
        public static float TACTICAL_SCALE_DAMAGE = 1f;
        public static float TACTICAL_SCALE_HEALTH = 1f;
        public static float TACTICAL_SCALE_SPEED = 1f;
		/// <summary>
		/// Battle time, in the units passed to Process, that must pass before a retreated battle
		/// pulls the player's ships out.
		/// </summary>
		public static float COOLDOWN_RETREAT = 50f;

        /// <summary>
        /// Base radii for ClampPos; the battle size picks one, and 20 is added on top.
        /// </summary>
        public static float TACTICAL_GRID_RADIO_SMALL = 62.3f; // radio of the small tactical battle grid
        public static float TACTICAL_GRID_RADIO_MEDIUM = 84.9f; // radio of the medium tactical battle grid
        public static float TACTICAL_GRID_RADIO_BIG = 139.3f; // radio of the huge tactical battle grid

        public static float TACTICAL_NEBULAE_SIZE = 0;
        public static bool DISABLE_OPENING_MOVES;

        /// <summary>
        /// Each call creates a new realtime driver. Combat profiles and admirals are set up only on
        /// the first call, and the profiles are set before the admirals start.
        /// </summary>
        void Fight()
        {
            tacticalRealtime = new TacticalRealtime(this);

		    if (firstFightCall)
		    {
                firstFightCall = false;
                SetCombatProfile();

                StartAdmirals();
            }

		    battleState = BattleState.Fight;
        }

        public bool HasBattleEnded()
        {
            return (battleState == BattleState.End);
        }

        /// <summary>
        /// Sends every non-fighter ship of a human-controlled task force into the retreating state,
        /// then clears the retreated-battle flag.
        /// </summary>
        private void RetreatPlayer()
        {
            for (int i = 0; i < tacticalObjects.Count; ++i)
            {
                var ship = tacticalObjects[i];
                if (ship is TacticalShip && !(ship is TacticalFighter) && !(ship as TacticalShip).ownerForce.isAIControlled)
                {
                    ship.AssignState(TacticalObject.State.Retreating);
                }
            }

            isRetreatedBattle = false;
        }

        /// <summary>
        /// Destroys each ship by firing a null splash weapon at it with minimum and maximum damage
        /// both set to 99999, then processing that projectile once with a 33-unit time step.
        /// </summary>
        public void ObliterateShips(List<TacticalShip> ships)
        {
            foreach (var currentShip in ships)
            {
                TacticalNullProjectile weapon = (TacticalNullProjectile)TacticalHelpers.InstantiateTacticalProjectile(currentShip, TacticalHelpers.CreateSplashWeapon("weapontype_null"), new object[] { currentShip });
                weapon.WeaponType.maxDamage = 99999;
                weapon.WeaponType.minDamage = 99999;
                weapon.InitializeTargetSetup(currentShip);
                weapon.Process(33f);
            }
        }

        public void ProcessVictoryConditions()
        {
            var attacker = GetFaction(TaskForce.BattlefieldSide.Attacker);
            var defender = GetFaction(TaskForce.BattlefieldSide.Defender);
            // A side loses once it has no non-fighter ships left that count. In simulated battles
            // unarmed hulls don't count, so a side with only unarmed ships loses and those
            // survivors are then destroyed. The attacker is checked first, so if both sides are
            // empty the defender wins.
            if (ships[(int)TaskForce.BattlefieldSide.Attacker].Count(s => !(s is TacticalFighter) && (!s.blueprint.hull.isUnarmed || !isSimulatedBattle)) == 0)
            {
                Client.Log(" -- " + universe.name + " - " + defender.forces[0].owner.Name + " wins -- time = " + Client.UCPEndTimerString(battlefieldTimings));
                if (isSimulatedBattle)
                {
                    ObliterateShips(ships[(int)TaskForce.BattlefieldSide.Attacker].Where(s => s.blueprint.hull.isUnarmed && s.hullIntegrity > 0).ToList());
                }
                battleState = BattleState.End;
                defender.wonCombat = true;
                winnerCivID = defender.forces[0].owner.ID;
            }
            else if (ships[(int)TaskForce.BattlefieldSide.Defender].Count(s => !(s is TacticalFighter) && (!s.blueprint.hull.isUnarmed || !isSimulatedBattle)) == 0)
            {
                Client.Log(" -- " + universe.name + " - " + ships[(int)TaskForce.BattlefieldSide.Attacker][0].owner.Name + " wins -- time = " + Client.UCPEndTimerString(battlefieldTimings));
                if (isSimulatedBattle)
                {
                    ObliterateShips(ships[(int)TaskForce.BattlefieldSide.Defender].Where(s => s.blueprint.hull.isUnarmed && s.hullIntegrity > 0).ToList());
                }
                battleState = BattleState.End;
                attackerWon = true;
                attacker.wonCombat = true;
                winnerCivID = attacker.forces[0].owner.ID;
            }

            // After the end is reached, the combat result is processed. A simulated battle
            // resolves right away; otherwise resolution waits for the battle-ended action.
            if (HasBattleEnded())
            {
                combatResult.Process();

                if (isSimulatedBattle)
                {
                    OnBattleEnded();
                }
            }
        }

        /// <summary>
        /// Stops the realtime driver first so it no longer ticks the battle, then deletes every
        /// object and squadron.
        /// </summary>
        public void Destroy()
        {
            if (tacticalRealtime != null)
            {
                tacticalRealtime.Dispose();
            }
            for (int i = 0; i < tacticalObjects.Count; ++i)
            {
                tacticalObjects[i].Delete();
            }
            for (int i = 0; i < squadrons.Count; ++i)
            {
                squadrons[i].Delete();
            }
        }

        /// <summary>
        /// Per-ship outcome sent in the resolution action; shipID -1 and hullIntegrity 1 are the
        /// defaults until the faction fills them in.
        /// </summary>
        [GameData]
        public class BattleResolutionInfo
        {
            public bool destroyed;
            public bool retreated;
            public int shipID = -1;
            public float hullIntegrity = 1;
        }

        /// <summary>
        /// One avoidance grid cell with fixed-size arrays; the counts give how many leading entries
        /// are valid, and the stored references are not cleared between rebuilds.
        /// </summary>
        public class AvoidCell
        {
            public int obstaclesCount;
            public int shipsCount;
            public int squadronID;
            public TacticalObstacle[] obstacles = new TacticalObstacle[30];
            public TacticalShip[] ships = new TacticalShip[AVOID_MAX_SHIPS_PER_CELL];
        }

        /// <summary>
        /// Each faction fills its per-ship outcomes and ship ID lists, and the winner is the
        /// attacker's first owner when attackerWon is set, otherwise the defender's. Outside
        /// balance debugging, the resolution is run and broadcast through the server.
        /// </summary>
        private void OnBattleEnded()
        {
            var attacker = GetFaction(TaskForce.BattlefieldSide.Attacker);
            var defender = GetFaction(TaskForce.BattlefieldSide.Defender);

            var attackerInfos = new List<BattleResolutionInfo>();
            var defenderInfos = new List<BattleResolutionInfo>();

            var attackerShips = new List<int>();
            var defenderShips = new List<int>();

            attacker.CombatEnded(ref attackerInfos, ref attackerShips);
            defender.CombatEnded(ref defenderInfos, ref defenderShips);

            int winnerCiv = attackerWon ? attacker.forces[0].owner.ID : defender.forces[0].owner.ID;

            if (!IS_BALANCE_DEBUG)
            {
                Server.Get().RunAndBroadcast(new ActionTacticalBattleResolution(isSimulatedBattle, battleNode.ID, attackerInfos, defenderInfos, attackerShips, defenderShips, attackerWon, winnerCiv, combatResult));
            }
        }


        public BattleSize battleSize;

		public float time;

        /// <summary>
        /// Pulls a point back onto a circle whose radius is the battle size's grid radius plus 20.
        /// With the default medium radius this is 104.9, so a point 150 units out is scaled to
        /// length 104.9 in the same direction, and nearer points are returned unchanged.
        /// </summary>
        public Vec3 ClampPos(Vec3 pos)
        {
            float radius;
            if (battleSize == BattleSize.Small)
            {
                radius = TACTICAL_GRID_RADIO_SMALL;
            }
            else if (battleSize == BattleSize.Medium)
            {
                radius = TACTICAL_GRID_RADIO_MEDIUM;
            }
            else
            {
                radius = TACTICAL_GRID_RADIO_BIG;
            }

            radius += 20;

            if (pos.Length() > radius)
            {
                return pos.Normal() * radius;
            }

            return pos;
        }

        public enum BattleState
        {
            Deploy,
            Intro,
            Fight,
            End
        }

        public enum BattleSize
        {
            Small,
            Medium,
            Large
        }

        /// <summary>
        /// Hazard configs are looked up by these names, and Count is the exclusive upper bound used
        /// when clamping the amounts.
        /// </summary>
        public enum HazzardsAmmount
        {
            None, // 0
            Low, // 1
            Mild, // 2
            High, // 3
            Extreme, // 4
            Count
        }

        /// <summary>
        /// Seeded per battle node in DeployObstacles and kept apart from the battle's random
        /// stream.
        /// </summary>
        private System.Random obstaclesRNG;
		private TacticalHazardsConfigs asteroidsHazardConfig; 
        private TacticalHazardsConfigs nebulaesHazardConfig;
		private float asteroidsRiverAngle;

        private AsteroidsDeployType asteroidsDeployType;
		public static bool DISABLE_ASTEROIDS;
		public static bool DISABLE_NEBULAE;

		/// <summary>
		/// The first four values are the patterns CreateObstacle can place; Count is only a bound.
		/// </summary>
		public enum AsteroidsDeployType
		{
			RiverSpread,
			RiverNarrow,
			SemiCircle,
			FullRandom,
			Count
		}


        /// <summary>
        /// All of these draw from the battle's random stream, so any change in the number or order
        /// of calls shifts every later result.
        /// </summary>
        public int GetRandomNext()
        {
            return tacticalRandom.Next();
        }

        public int GetRandomNumber(int to)
        {
            return GetRandomNumber(0, to);
        }

        public int GetRandomNumber(int from, int to)
        {
            return tacticalRandom.Next(from, to);
        }

		public float GetRandomFloat()
		{
			return (float) tacticalRandom.NextDouble();
		}

        /// <summary>
        /// Stays true until the battle time passes COOLDOWN_RETREAT, and always while balance
        /// debugging is on, so no forced retreat happens in that mode.
        /// </summary>
        public bool IsRetreatOnCooldown()
        {
            if (IS_BALANCE_DEBUG)
            {
                return true;
            }
            return time <= COOLDOWN_RETREAT;
        }

        /// <summary>
        /// A squadron takes its leader blueprint's profile when one is set. Otherwise lead hulls of
        /// class 2 or lower engage, and larger classes give support fire.
        /// </summary>
        public void SetCombatProfile()
        {
            foreach (var faction in factions)
            {
                foreach (var task in faction.forces)
                {
                    foreach (var squad in task.squads)
                    {
                        if (squad.leadShip.blueprint.profile != TacticalSquadron.Profile.none)
                        {
                            squad.currentProfile = squad.leadShip.blueprint.profile;
                        }
                        else
                        {
                            if (squad.leadShip.blueprint.hull.hullClass <= 2)
                            {
                                squad.currentProfile = TacticalSquadron.Profile.engage;
                            }
                            else
                            {
                                squad.currentProfile = TacticalSquadron.Profile.supportFire;
                            }
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Overrides tuning statics from a YAML mapping by key name; unknown keys are ignored and a
        /// null mapping only logs an error. The mine count uses int.Parse, so a value that is not
        /// an integer throws.
        /// </summary>
        public static void DeSerializeGlobalMapping(QiHe.Yaml.Grammar.Mapping source)
        {
            if (source == null)
            {
                UnityEngine.Debug.LogError("Unable to deserialize null mapping");
                return;
            }

            foreach (var item in source.Entries)
            {
                switch ((item.Key as QiHe.Yaml.Grammar.Scalar).Text)
                {
                    case "TACTICAL_GRID_RADIO_SMALL":
                        TACTICAL_GRID_RADIO_SMALL = Utils.ParseFloat(item.Value.ToString());
                        break;
                    case "TACTICAL_GRID_RADIO_MEDIUM":
                        TACTICAL_GRID_RADIO_MEDIUM = Utils.ParseFloat(item.Value.ToString());
                        break;
                    case "TACTICAL_GRID_RADIO_BIG":
                        TACTICAL_GRID_RADIO_BIG = Utils.ParseFloat(item.Value.ToString());
                        break;
                    case "ARTEMIS_MINE_COUNT":
                        ARTEMIS_MINE_COUNT = int.Parse(item.Value.ToString());
                        break;
                    case "GINI_BREAK_VALUE":
                        GINI_BREAK_VALUE = Utils.ParseFloat(item.Value.ToString());
                        break;
                    case "DRONE_REGENERATE_FACTOR":
                        DRONE_REGENERATE_FACTOR = Utils.ParseFloat(item.Value.ToString());
                        break;
                    case "TACTICAL_NEBULAE_SIZE":
                        TACTICAL_NEBULAE_SIZE = Utils.ParseFloat(item.Value.ToString());
                        break;
                }
            }
        }

		public Stopwatch battlefieldTimings;
    }
}
