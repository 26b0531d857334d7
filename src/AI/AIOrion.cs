/*
 * Plays an Orion civilization as a computer player. Play walks a copy of the civilization's
 * fleets. For each fleet that orbits a body and can attack, it takes the first hostile fleet
 * reported at that body and passes the pair to Attack. Attack flags the attacker and the
 * civilization's fleets at that body with RequestSent. It then either queues a locked attack
 * request or sends an attack action at once, depending on the server's combat-lock rule.
 */
using System.Collections.Generic;
using System.Linq;
using Backend.Civilizations;
using Backend.Core;
using Backend.Fleets;
using GameCore.Utils;
using Backend;

namespace AI
{
    [GameDataAttribute]
    public class AIOrion : Backend.AI.AIPlayerBase
    {
        public OrionCivilization mciv;

        public AIOrion()
        {
        }

        public AIOrion(OrionCivilization owner) : base(owner)
        {
            Client.Log("AI|Creating Orion AI for " + owner.Name);
            this.mciv = owner;
        }

        public override void Start()
        {
        }

        public override bool Play()
        {
            // Works on a copy so the civilization's fleet list may change while attack actions are
            // issued.
            List<Fleet> fleetList = new List<Fleet>(this.mciv.fleets);
            foreach (var fleet in fleetList)
            {
                if (fleet.IsDeleted() || fleet.orbiting == null)
                {
                    continue;
                }
                if (!fleet.CanAttack())
                {
                    continue;
                }
                List<Fleet> fleets = new List<Fleet>();
                fleets = fleet.orbiting.AI_GetOrbitingHostileFleets(this.mciv);
                Fleet targetFleet = null;
                if (fleets.Count > 0)
                {
                    targetFleet = fleets.First();
                    if (fleet.CanAttack() && fleet.orbiting == targetFleet.orbiting)
                    {
                        Attack(fleet, targetFleet);
                    }
                    else
                    {
                        continue;
                    }
                }
            }
            return true;
        }

        private void Attack(Fleet source, Fleet target)
        {
            // The flags set below cover this civilization's fleets at the same body, so once one
            // of them has requested an attack, the others there return here.
            if (source.CheckStatusAll(FleetStatus.RequestSent))
            {
                return;
            }

            source.AssignStatus(FleetStatus.RequestSent);

            foreach (var orbitingFleet in source.orbiting.GetOrbitingFleets(this.mciv))
            {
                orbitingFleet.AssignStatus(FleetStatus.RequestSent);
            }

            // With a lock, the lock ID for the target civilization travels inside a queued
            // request; otherwise an ActionFleetAttack is sent directly with iaCombat set.
            if (Server.Get().ShouldLockForCombat(target.owner.player))
            {
                int lockId = civilization.universe.PushAILock(target.owner.ID);
                EnqueueAction(new ActionFleetAttackRequest(source, target, lockId, null));
            }
            else
            {
                Send(new ActionFleetAttack(source,
                    target,
                    null,
                    iaCombat: true));
            }
        }
    }
}
