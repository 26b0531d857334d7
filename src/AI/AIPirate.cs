/*
 * Runs a pirate civilization's turn. Play clears caches and runs a pass for each pirate colony. It
 * then moves the origin of fleets whose home planet is no longer held to the nearest pirate
 * colony, and plays the fleets that have no colony left against every live major civilization.
 * Each colony pass picks target civilizations and hands them, with a copy of the fleet list, to
 * DoPlay. Before issuing an order, the attack wrappers mark every own fleet at the source's orbit
 * as RequestSent. They then either queue a locked attack request or send the attack at once,
 * depending on whether the server locks for combat.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AI
{
    [GameDataAttribute]
    public partial class AIPirate : Backend.AI.AIPlayerBase
    {
        private const int ENGAGE_MAX_TRAVEL = 2;

        /// <summary>
        /// Same object as the base civilization, typed as PirateCivilization so colonies and fleets
        /// can be read. Only the owner constructor sets it; the parameterless constructor leaves it
        /// null.
        /// </summary>
        public Backend.Civilizations.PirateCivilization pciv;

        /// <summary>
        /// 100f forces float division, so the defaults are 0.45 and 0.05 rather than 0. Start
        /// replaces both with the race's values.
        /// </summary>
        public float ENGAGE_CHANCES_BASE = 45 / 100f;
        public float ENGAGE_CHANCES_VARIABILITY = 5 / 100f;

        public AIPirate() { }

        /// <param name="owner">the civ the AI is playing as</param>
        public AIPirate(Backend.Civilizations.PirateCivilization owner)
            : base(owner)
        {
            Backend.Core.Client.Log("AI|Creating New AI for " + owner.Name);
            pciv = owner;
        }

        public override void Start()
        {
            // Race values are percentages, so engageChancesBase 60 becomes 0.6 and
            // engageChancesVariation 5 becomes 0.05.
            ENGAGE_CHANCES_BASE = pciv.race.engageChancesBase / 100f;
            ENGAGE_CHANCES_VARIABILITY = pciv.race.engageChancesVariation / 100f;
        }

        /// <summary>
        /// Always returns true. Caches are cleared first so every pass this iteration reads fresh
        /// data.
        /// </summary>
        public override bool Play()
        {
            ClearCaches();

            foreach (Backend.Civilizations.PirateColony pc in pciv.pirateColonies)
            {
                Play(pc);
            }

            // Recovery and GetOrphanFleets use the same filters but take the two opposite outcomes
            // of GetClosestPirateColony, so no fleet is both re-homed and played as an orphan
            // here.
            RecoverOrphanFleets();
            Play(GetOrphanFleets());

            // True only when iterations lies strictly between 1 and 3, so for a whole-number
            // counter ForceFleetMovement is sent on iteration 2 alone.
            if (iterations < 3 && iterations > 1)
            {
                Send(new Backend.Civilizations.ForceFleetMovement(civilization.ID));
            }

            return true;
        }

        /// <summary>
        /// Returns true for any arguments, including a null settlement.
        /// </summary>
        private bool ShouldEngage(
            List<Backend.Fleets.Fleet> attacker,
            List<Backend.Fleets.Fleet> defender,
            Backend.Settlements.Settlement settlement = null)
        {
            // Pirates always attack.
            return true;
        }

        /// <summary>
        /// Only the attacker's firepower is computed here; the defender's is passed in. Even odds
        /// (chances exactly 0.5) count as worth targeting.
        /// </summary>
        private bool ShouldTarget(Backend.Fleets.Fleet attacker, float defenderFirePower)
        {
            float attackerFirePower = Backend.Fleets.FleetCombatHelper.GetFleetMilitaryFirepower(attacker, false);
            var result = Backend.Fleets.FleetCombatHelper.GetSimulatedCombatResult(attackerFirePower, defenderFirePower);
            return result.chances >= 0.5f;
        }

        #region Attack logic

        /// <summary>
        /// Bundles one candidate objective with its firepower, priority and travel distance, plus
        /// the node to move to.
        /// </summary>
        private class Target
        {
            public float firepower;
            public System.Collections.Generic.List<Backend.Fleets.Fleet> fleets;
            public Backend.Settlements.Settlement settlement;
            public Backend.Galaxy.NavigationNode node;
            public int priority;
            public int distance;

            public Target(System.Collections.Generic.List<Backend.Fleets.Fleet> fleets, Backend.Settlements.Settlement settlement, float firepower, int priority, int distance)
            {
                this.priority = priority;
                this.settlement = settlement;
                this.fleets = fleets;
                this.firepower = firepower;
                this.distance = distance;

                if (fleets != null && fleets.Count > 0)
                {
                    node = fleets[0].PredictedPosition;
                }

                // The settlement is checked after the fleets, so its placement wins when both are
                // given. If neither is given, node stays null.
                if (settlement != null)
                {
                    node = settlement.Placement;
                }
            }
        }

        /// <summary>
        /// Returns true when no structure has a non-default shipTemplate, so a settlement with no
        /// structures can be blockaded. The settlement must not be null.
        /// </summary>
        private bool ShouldBlockade(List<Backend.Fleets.Fleet> attacker, Backend.Settlements.Settlement settlement)
        {
            // Blockade only if there are no structures that can attack ships
            return !settlement.structures.Any(s => s.shipTemplate != default(SerializedData<Backend.Fleets.ShipBlueprintTemplate>));
        }

        #endregion

        #region fleetplay

        /// <summary>
        /// Moves the origin of fleets whose origin planet is no longer held to the closest pirate colony
        /// </summary>
        private void RecoverOrphanFleets()
        {
            foreach (Backend.Fleets.Fleet f in this.pciv.fleets)
            {
                if (f.IsDeleted() || f.InTransit())
                {
                    continue;
                }
                if (f.origin == null || f.orbiting == null)
                {
                    continue;
                }
                Backend.Galaxy.Planet p = f.origin as Backend.Galaxy.Planet;
                if (p == null)
                {
                    //warpgates never own their origin node
                    continue;
                }
                if (p.HasColony(this.pciv))
                {
                    continue; //already in control
                }
                // A planet colonized by another civilization but blockaded by this pirate counts
                // as held, so that fleet keeps its origin.
                if (p.HasColony() && p.Colony.blockader == this.pciv)
                {
                    continue; // just created blockader' 
                }
                // Fleets with no pirate colony to return to are left unchanged here.
                // GetOrphanFleets collects them.
                Backend.Galaxy.NavigationNode closestColony = this.pciv.GetClosestPirateColony(p);
                if (closestColony != null)
                {
                    this.Send(new Backend.Fleets.ActionFleetChangeOrigin(f, closestColony));
                }
            }
        }

        /// <summary>
        /// Applies the same skips as RecoverOrphanFleets but keeps only fleets for which no pirate
        /// colony can be found.
        /// </summary>
        private List<Backend.Fleets.Fleet> GetOrphanFleets()
        {
            List<Backend.Fleets.Fleet> orphanFleets = new List<Backend.Fleets.Fleet>();
            foreach (Backend.Fleets.Fleet f in this.pciv.fleets)
            {
                if (f.IsDeleted() || f.InTransit())
                {
                    continue;
                }
                if (f.origin == null || f.orbiting == null)
                {
                    continue;
                }
                Backend.Galaxy.Planet p = f.origin as Backend.Galaxy.Planet;
                if (p == null)
                {
                    //warpgates never own their origin node
                    continue;
                }
                if (p.HasColony(this.pciv))
                {
                    continue; //already in control
                }
                if (p.HasColony() && p.Colony.blockader == this.pciv)
                {
                    continue; // just created blockader' 
                }
                Backend.Galaxy.NavigationNode closestColony = this.pciv.GetClosestPirateColony(p);
                if (closestColony == null)
                {
                    orphanFleets.Add(f);
                    continue;
                }
            }
            return orphanFleets;
        }

        /// <summary>
        /// Chooses the target civilizations for one colony and plays them from the colony's planet.
        /// </summary>
        public void Play(Backend.Civilizations.PirateColony pc)
        {
            Backend.Core.Universe universe = this.civilization.universe;
            Backend.Galaxy.Star srcStar = pc.planet.GetStar();

            List<Backend.Civilizations.Civilization> pos_targets = new List<Backend.Civilizations.Civilization>();
            // The colony's primary target is used while alive. Otherwise the owner of the nearest
            // major-civ colony is chosen.
            if (pc.primaryTarget.IsAlive)
            {
                pos_targets.Add(pc.primaryTarget);
            }
            else
            {
                List<Backend.Settlements.Colony> pc_targets = new List<Backend.Settlements.Colony>();
                foreach (Backend.Civilizations.Civilization pi in universe.LiveMajorCivs)
                {
                    pc_targets.AddRange(pi.Colonies);
                }


                // With no major-civ colonies anywhere, pos_targets stays empty and DoPlay gets no
                // target civilization.
                if (pc_targets.Any())
                {
                    // Sorts by star separation from this colony's star. For separations 3, 1 and
                    // 2, the colony at 1 comes first and its owner becomes the target. List.Sort
                    // is unstable, so equal distances give no fixed winner.
                    pc_targets.Sort(delegate (Backend.Settlements.Colony a, Backend.Settlements.Colony b)
                    {
                        int a_dist = GetStarSeparationLevels(srcStar, a.Placement.GetStar(), this.civilization, false);
                        int b_dist = GetStarSeparationLevels(srcStar, b.Placement.GetStar(), this.civilization, false);
                        if (a_dist < b_dist)
                        {
                            return -1;
                        }
                        else if (a_dist > b_dist)
                        {
                            return 1;
                        }
                        return 0;
                    });
                    pos_targets.Add(pc_targets[0].Owner);
                }
            }

            // All pirate fleets are offered, not only those near this colony. Copying lets DoPlay
            // change its list without altering pciv.fleets.
            List<Backend.Fleets.Fleet> attackers = new List<Backend.Fleets.Fleet>(pciv.fleets);
            DoPlay(attackers, pos_targets, pc.planet);
        }

        //play orphanFleets
        public void Play(List<Backend.Fleets.Fleet> fleets)
        {
            Backend.Core.Universe universe = this.civilization.universe;
            List<Backend.Civilizations.Civilization> pos_targets = universe.LiveMajorCivs.Cast<Backend.Civilizations.Civilization>().ToList();
            DoPlay(fleets, pos_targets, null);
        }

        /// <summary>
        /// Checks in order: no settlement fails; any bombard-capable ship passes; a defended
        /// settlement passes only if some ship can attack; an undefended Colony passes so it can be
        /// blockaded or camped. For example, a fleet with neither capability is valid against an
        /// empty colony but not against an empty settlement of another kind.
        /// </summary>
        private bool IsValidTarget(Target target, Backend.Fleets.Fleet f)
        {
            if (target.settlement == null)
            {
                return false;
            }

            if (f.Ships.Any(s => s.blueprint.CanBombard(Backend.Fleets.ColonyAttackType.AnyBomb)))
            {
                return true; // can bombard the settlement
            }

            // defended settlement: only with fleets that can attack
            if (target.fleets != null && target.fleets.Count > 0)
            {
                if (f.Ships.Any(s => s.blueprint.CanAttack()))
                {
                    return true;
                }
            }

            if ((target.fleets == null || target.fleets.Count == 0)) // no fleets in here
            {
                if (target.settlement is Backend.Settlements.Colony) // colony --> we can blockade it, camp it 
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Picks a random planet around the colony's home star for fleets to move to
        /// </summary>
        private Backend.Galaxy.NavigationNode PickWanderingTarget(Backend.Civilizations.PirateColony c)
        {
            // Candidates are the colony planet's home star plus its neighbours, so the home star
            // is always among them.
            Backend.Galaxy.Star homeStar = c.planet.homeStar;

            List<Backend.Galaxy.Star> candidates = new List<Backend.Galaxy.Star>();
            candidates.Add(homeStar);
            candidates.AddRange(homeStar.GetNeighbouringStars(null));

            // pick a star
            GameRandom r = this.civilization.GetRandom(1);
            int pickedIndx = r.Next(0, candidates.Count - 1);
            Backend.Galaxy.Star backupStar = candidates[pickedIndx];
            if (backupStar.planets.Count == 0)
            {
                // no planets: target the star's warpgate instead
                return backupStar.GetWarpgates().First();
            }

            int pickedPlanetIndx = r.Next(0, backupStar.planets.Count - 1);
            Backend.Galaxy.Planet backupPlanetGoal = backupStar.planets[pickedPlanetIndx];
            return backupPlanetGoal;
        }

        #endregion

        #region Attack Wrappers

        /// <summary>
        /// Returns early if the source already carries RequestSent. Otherwise every own fleet at
        /// the same orbit is marked, so no other fleet at that node is ordered to attack again this
        /// turn.
        /// </summary>
        private void Attack(Backend.Fleets.Fleet source, Backend.Fleets.Fleet target)
        {
            if (source.CheckStatusAll(Backend.Fleets.FleetStatus.RequestSent))
            {
                return;
            }

            // Set a status so we don't accidentally attack with them again

            foreach (Backend.Fleets.Fleet fleet in source.orbiting.GetOrbitingFleets(this.pciv, false, null))
            {
                fleet.AssignStatus(Backend.Fleets.FleetStatus.RequestSent);
            }

            // When the target's player needs a combat lock, an AI lock is pushed and its tokens
            // travel with a queued attack request. Otherwise the attack action is sent directly.
            if (Backend.Core.Server.Get().ShouldLockForCombat(target.owner.player))
            {
                int sim_advance_tokens = this.civilization.universe.PushAILock(target.owner.ID);
                this.EnqueueAction(new Backend.Fleets.ActionFleetAttackRequest(source, target, sim_advance_tokens, new TacticalProfile(false, 0.3f, TacticalProfile.Priority.AttackRating)));
            }
            else
            {
                this.Send(new Backend.Fleets.ActionFleetAttack(source, target, new TacticalProfile(false, 0.3f, TacticalProfile.Priority.AttackRating), true, false, true, true, false));
            }
        }

        /// <summary>
        /// Works like Attack but aims at the settlement's defenses. It passes no target fleet and
        /// no tactical profile, and takes the lock from the settlement owner.
        /// </summary>
        private void AttackOrbitalDefense(Backend.Fleets.Fleet source, Backend.Settlements.Settlement target)
        {
            if (source.CheckStatusAll(Backend.Fleets.FleetStatus.RequestSent))
            {
                return;
            }

            // See note above

            foreach (Backend.Fleets.Fleet fleet in source.orbiting.GetOrbitingFleets(this.pciv, false, null))
            {
                fleet.AssignStatus(Backend.Fleets.FleetStatus.RequestSent);
            }

            if (Backend.Core.Server.Get().ShouldLockForCombat(target.Owner.player))
            {
                int sim_advance_tokens = this.civilization.universe.PushAILock(target.Owner.ID);
                this.EnqueueAction(new Backend.Fleets.ActionFleetAttackRequest(source, null, sim_advance_tokens, null));
            }
            else
            {
                this.Send(new Backend.Fleets.ActionFleetAttack(source, null, null, false, false, false, false, false));
            }

        }

        private void Bombard(Backend.Fleets.Fleet source, Backend.Settlements.Settlement target)
        {
            // The fleet may have been destroyed earlier in this turn's passes.
            if (source.IsDeleted())
            {
                //already destroyed
                return;
            }

            this.Send(new Backend.Fleets.ActionAttackSettlement(source, Backend.Fleets.ColonyAttackType.AnyBomb));
        }

        private void Blockade(Backend.Fleets.Fleet source, Backend.Settlements.Settlement target)
        {
            // Blockades are issued only in the first iteration of the turn.
            if (state != Backend.AI.AIState.Start)
            {
                return;
            }

            Backend.Settlements.Colony colony = target as Backend.Settlements.Colony;
            // Only a Colony that this civilization is allowed to blockade qualifies; other
            // settlement types are ignored.
            if (source.IsDeleted() || colony == null || !colony.CanBeBlockaded(civilization))
            {
                return;
            }

            this.Send(new Backend.Fleets.ActionBlockNode(source, true, null));
        }

        #endregion Attack Wrappers
    }
}
