/*
 * Drives a fighter squadron through a fixed series of squadron maneuvers: advance, attack, then
 * return. OnEnter points the squadron at its target and builds the first maneuver by reflection
 * from its class name. Each Run checks validity, steps the current maneuver and builds the next
 * one when it reports done. The order finishes after the last maneuver. When the target is lost,
 * IsStillValid switches to a nearby enemy squadron or jumps to the return maneuver. isAbleToFire
 * is refreshed from the distance between the leaders, and IsFreeToEngage reports it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameCore.Utils;

namespace Backend.Tactical
{
    [GameData]
    public class TacticalOrderFighterEngage : TacticalOrderTarget
    {
        static public string[] behaviorFighterEngage = new string[]
        {
            "TacticalSquadronManeuverFighterGroupAdvance",
            "TacticalSquadronManeuverFighterAttack",
            "TacticalSquadronManeuverFighterReturn"
        };

        /// <summary>
        /// Index of the return maneuver in behaviorFighterEngage. It must match that array's order.
        /// </summary>
        static public int returnIdx = 2;

        /// <summary>
        /// Here all behaviors that a tac subsquadron can performs are stored.
        /// </summary>
        static Dictionary<string, string[]> behaviors = new Dictionary<string, string[]>()
        {
            { "behaviorFighterEngage", behaviorFighterEngage },
        };

        public string currentBehavior;
        TacticalSquadronManeuver currentManeuver;
        /// <summary>
        /// Starts at 0, so OnEnter builds the advance maneuver first.
        /// </summary>
        int maneuverIdx;
		public bool isAbleToFire;
        static public float FIRE_RANGE = 4f;

        public TacticalOrderFighterEngage() { }

        public TacticalOrderFighterEngage(TacticalSquadron squadron, TacticalSquadron target)
            : base(squadron, target)
        {
            // Later code casts leadShip to TacticalFighter and reads its OwnerShip, so any other
            // lead ship type is rejected here.
            if (!(squadron.leadShip is TacticalFighter))
            {
                throw new Exception("TacticalOrderFighterEngage created on an object that is not Fighter type.");
            }
        }

        public override void OnEnter()
        {
            squadron.targetSquadron = target;
            squadron.AssignSquadObjectives(target.leadShip);
            squadron.isFreeToEngage = false;
            currentBehavior = "behaviorFighterEngage";
            InstantiateManeuver();
        }

        private void InstantiateManeuver() 
        {
            // The name is resolved inside this namespace. The maneuver class needs a constructor
            // taking (squadron, target) for Activator to build it.
            Type maneuverType = Type.GetType("Backend.Tactical." + behaviors[currentBehavior][maneuverIdx]);
            currentManeuver = Activator.CreateInstance(maneuverType, new object[] { squadron, target }) as TacticalSquadronManeuver;
            currentManeuver.OnEnter();
        }

        public override void OnExit(bool orderOverride = false)
        {
        }

        public override bool IsStillValid()
        {

            if (squadron == null || squadron.ships.Count == 0)
            {
                return false;
            }

            TacticalFighter leader = squadron.leadShip as TacticalFighter;
            if (leader.OwnerShip == null || leader.OwnerShip.HasState(TacticalObject.State.Destroyed))
            {
                return false;
            }

            // A lost or untargetable target does not end the order. It is either replaced or the
            // squadron heads back, and the method still returns true.
            if (target == null || target.ships.Count == 0 || target.leadShip == null || target.leadShip.HasState(TacticalObject.State.Untargeteable))
            {
                TacticalSquadron newTarget = GetClosestEnemySquadron();
                if (newTarget == null)
                {
                    StartReturn();
                }
                else 
                {
                    target = newTarget;
                    StartAttack();
                }
            }


            return true;
        }

        private void StartReturn()
        {
            // This guard stops a repeated call from rebuilding the return maneuver on every tick
            // while no new target is found.
            if (maneuverIdx != returnIdx)
            {
                maneuverIdx = returnIdx;
                InstantiateManeuver();
            }
        }

        private void StartAttack() 
        {
            squadron.targetSquadron = target;
            squadron.AssignSquadObjectives(target.leadShip);
        }

        private TacticalSquadron GetClosestEnemySquadron()
        {
            TacticalShip nearestEnemy = null;

            // The search only runs while fewer than half the ships need to go back. For example,
            // with 6 ships at most 2 may (the limit is 6 / 2 = 3).
            if (squadron.shipThatNeedRepost < squadron.ships.Count / 2)
            {
                TacticalFighter leader = squadron.leadShip as TacticalFighter;
                TacticalShip owner = leader.OwnerShip;

                // With sides 0 and 1, 1 - side gives the opposing side. The search radius is a
                // quarter of the owner ship's maximum weapon range.
                List<TacticalObject> enemies = owner.battlefield.grid.GetShipsOnRadio(leader.position, 1 - (int)owner.BattlefieldSide, owner.weaponsMaxRange * 0.25f);

                enemies = enemies.OrderBy(s => (s.position - squadron.leadShip.position).LengthSq()).ToList();
                int count = Math.Min(enemies.Count, 5);

                int n = count;
                // The loop draws count random indices but keeps only the last, which yields one
                // random pick among the five nearest enemies. With no enemies, count is 0 and null
                // is returned.
                while (--n >= 0)
                {
                    nearestEnemy = enemies[owner.battlefield.GetRandomNumber(count)] as TacticalShip;
                }

                if (nearestEnemy != null)
                {
                    return nearestEnemy.ownerSquadron;
                }
            }
            return null;
        }

        public override bool Run(float deltaTime)
        {
            if (!IsStillValid())
            {
                return true;
            }

            if (currentManeuver.Execute(deltaTime))
            {
                currentManeuver.OnExit();
                // When the return maneuver finishes, maneuverIdx reaches the array length (3) and
                // the order completes.
                maneuverIdx++;
                if (maneuverIdx == behaviors[currentBehavior].Length) 
                {
                    return true;
                }

                InstantiateManeuver();
            }

            if (target.leadShip != null)
            {
                Vec3 newPosition = target.leadShip.position - squadron.leadShip.position;
                float distance = newPosition.Length();

                // For example, leaders 3 units apart set isAbleToFire to true; at 4 units or more
                // it is false.
                if (distance < FIRE_RANGE)
                {
                    isAbleToFire = true;
                }else{
                    isAbleToFire = false;
                }
            }

            TacticalFighter leader = squadron.leadShip as TacticalFighter;
            if (leader.OwnerShip.IsDeleted() || leader.OwnerShip.state == TacticalObject.State.Destroyed || leader.OwnerShip == null)
            {
                return true;
            }

            return false;
        }

        public override bool IsFreeToEngage()
        {
            return isAbleToFire;
        }
    }
}
