/*
 * Runs a space monster civilization's turn, giving each of its fleets one action in priority
 * order. First it attacks a hostile fleet or a defended settlement at the current orbit. Next it
 * bombards a hostile colony in the home star system. Then it moves toward a hostile fleet or
 * colony there, or wanders through the home star's planets. Wander and Attack tag fleets with
 * FleetStatus.RequestSent so that a fleet is not given two requests, and per-fleet wander indexes
 * live in navNodes, which PostInit rebuilds from the current fleets.
 */
using System;
using System.Linq;
using Backend.Fleets;
using System.Collections.Generic;
using Backend.AI;
using Backend.Civilizations;
using Backend.Core;
using Backend.Galaxy;
using Backend.Settlements;

namespace AI
{
    [GameData]
    public class AISpaceMonster : AIPlayerBase
    {
        public MonsterCivilization mciv;

        // IDs used to be strings
        private Dictionary<string, int> navNodesDEPRECATED;
        private Dictionary<string, NavigationNode> nextNodeDEPRECATED;
        private Dictionary<int, int> navNodes;
        private Dictionary<int, NavigationNode> nextNode;

        public AISpaceMonster()
        {
        }

        public AISpaceMonster(MonsterCivilization owner)
            : base(owner)
        {
            Client.Log("AI|Creating Monster AI for " + owner.Name);
            this.mciv = owner;
            // Fresh dictionaries for a newly created AI; PostInit rebuilds them again with one
            // entry per current fleet.
            navNodes = new Dictionary<int, int>();
            nextNode = new Dictionary<int, NavigationNode>();
        }

        public override void Start()
        {
            //do nothing
        }

        public override void PostInit()
        {
            base.PostInit();
            navNodes = new Dictionary<int, int>();
            nextNode = new Dictionary<int, NavigationNode>();

            // Each fleet starts at wander index 0 with no next node; fleets added later are
            // registered lazily in Wander.
            foreach (Fleet fleet in mciv.fleets)
            {
                navNodes.Add(fleet.ID, 0);
                nextNode.Add(fleet.ID, null);
            }
        }

        public override bool Play()
        {
            ClearCaches();

            // Copy fleets because a sub-action can delete an iterated fleet.
            var fleets = new List<Fleet>(mciv.fleets);
            foreach (Fleet fleet in fleets)
            {
                // Fleets that are deleted, or that are not orbiting anything, get no action this
                // turn.
                if (fleet.IsDeleted() || fleet.orbiting == null)
                {
                    continue;
                }

                if (!fleet.CanAttack())
                {
                    continue;
                }

                List<Fleet> orbitingFleets = new List<Fleet>();
                // The empty list made on the line above is replaced here by the hostile fleets at
                // the current orbit; the bombard branch adds more fleets to the same list.
                orbitingFleets = fleet.orbiting.AI_GetOrbitingHostileFleets(mciv);

                //If we find an orbiting target then we're done
                Fleet targetFleet = null;
                if (orbitingFleets.Count > 0)
                {
                    targetFleet = orbitingFleets.First();
                    //Attack targets sitting in orbit
                    if (fleet.CanAttack() && fleet.orbiting == targetFleet.orbiting)
                    {
                        Attack(fleet, targetFleet);
                        continue;
                    }
                }

                //Attack planets
                if (fleet.orbiting.GetSettlement() != null && fleet.orbiting.GetSettlement().orbitalDefenses.Count > 0 &&
                    fleet.CanAttack())
                {
                    Attack(fleet, null, fleet.orbiting.GetSettlement().Owner);
                    continue;
                }

                //Look for star with entire fleet of enemy fleets (fleets and/or planets with any enmity)
                List<Colony> targetColonies = new List<Colony>();

                // Only fleets that can bombard look beyond their orbit; all other fleets stop here
                // for this turn.
                if (fleet.CanBombardAny())
                {
                    var targets = fleet.homeStar.planets;

                    foreach (Planet currPlanet in targets)
                    {
                        // Hostile fleets at every planet of the home star are added to the ones
                        // already found at the current orbit.
                        orbitingFleets.AddRange(currPlanet.AI_GetOrbitingHostileFleets(mciv));

                        if (currPlanet.HasHostileColonyTo(this.mciv))
                        {
                            targetColonies.Add(currPlanet.Colony);
                        }
                    }

                    //Attack Colonies
                    if (fleet.CanAttack() && targetColonies.Count > 0 && targetColonies[0] != null && fleet.CanBombardAny() && fleet.CanBombardSettlement())
                    {
                        // Bombarding does not end processing, so the same fleet can still be sent
                        // to move below.
                        AttackColony(fleet, targetColonies[0]);
                    }

                    if (!fleet.CanReceiveMoveAction())
                    {
                        continue;
                    }

                    // Attack Fleets
                    if (fleet.CanAttack())
                    {
                        if (orbitingFleets.Count > 0 || targetColonies.Count > 0)
                        {
                            // Hostile fleets are chosen before colonies; either way the first
                            // entry found is the destination.
                            var dest = orbitingFleets.Count > 0 ? orbitingFleets.First().GetCurrentNavigationNode() : targetColonies.FirstOrDefault().GetCurrentNavigationNode();

                            if (fleet.orbiting != dest && fleet.CanTravelTo(dest))
                            {
                                Send(new ActionFleetMove(fleet, dest, null));
                                continue; // End fleet processing, this fleet will be updated next turn
                            }
                        }
                    }

                    // Fallback when nothing was attacked or moved to: the fleet moves on to the
                    // next home-star planet.
                    Wander(fleet, fleet.Ships[0]);
                }
            }
            return true;
        }

        /// <summary>
        /// Sends the fleet to its home star's planets one after another, using navNodes as a
        /// per-fleet cursor.
        /// </summary>
        private void Wander(Fleet source, Ship ship)
        {
            // Prevent attempting multiple actions with the same fleet.
            if (source.CheckStatusAll(FleetStatus.RequestSent))
            {
                return;
            }

            source.AssignStatus(FleetStatus.RequestSent);

            var wanderInfo = source.homeStar.planets;

            if (!navNodes.ContainsKey(source.ID))
            {
                navNodes.Add(source.ID, 0);
                nextNode.Add(source.ID, null);
            }

            // The index is raised before it is used, so a new fleet's first trip goes to planet 1.
            // With 3 planets the index runs 1, 2, 0, 1, and with a single planet it goes back to 0
            // each time.
            navNodes[source.ID]++;

            if (navNodes[source.ID] == wanderInfo.Count)
            {
                navNodes[source.ID] = 0;
            }

            NavigationNode dest = wanderInfo[navNodes[source.ID]];

            // When the chosen planet is the current orbit, or it cannot be reached, no move is
            // sent for this turn, but the cursor has still advanced.
            if (source.orbiting != dest && source.CanTravelTo(dest))
            {
                Send(new ActionFleetMove(source, dest, null));
                return;
            }
        }

        /// <summary>
        /// Starts combat against a target fleet or, when owner is given, against that owner's
        /// settlement; the target fleet may be null only when owner is set.
        /// </summary>
        private void Attack(Fleet source, Fleet target, Civilization owner = null)
        {
            if (source.CheckStatusAll(FleetStatus.RequestSent))
            {
                return;
            }

            source.AssignStatus(FleetStatus.RequestSent);

            // Every monster fleet at the same orbit is tagged too, so the whole group joins this
            // one attack and gets no other request this turn.
            foreach (var currentFleet in source.orbiting.GetOrbitingFleets(mciv))
            {
                currentFleet.AssignStatus(FleetStatus.RequestSent);
            }

            // The defender's player is owner's player when owner is given, and otherwise the
            // target fleet owner's player. If the server wants a combat lock for it, an AI lock is
            // pushed and its ID travels with a queued attack request; otherwise the attack is sent
            // directly.
            if (Server.Get().ShouldLockForCombat((owner != null ? owner.player : target.owner.player)))
            {
                int requestID = this.civilization.universe.PushAILock(owner != null ? owner.ID : target.owner.ID);
                EnqueueAction(new ActionFleetAttackRequest(source, target, requestID, new TacticalProfile(false, 0.3f, TacticalProfile.Priority.AttackRating)));
            }
            else
            {
                Send(new ActionFleetAttack(source, target, new TacticalProfile(false, 0.3f, TacticalProfile.Priority.AttackRating)));
            }
        }

        /// <summary>
        /// Sends a settlement attack for the source fleet that allows any bombing type.
        /// </summary>
        private void AttackColony(Fleet source, Colony target)
        {
            Send(new ActionAttackSettlement(source, ColonyAttackType.AnyBomb));
        }
    }
}
