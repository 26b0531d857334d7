/*
 * Drives a squadron's attack on a target squadron. It picks a named behaviour, looks up that
 * behaviour's ordered list of maneuver class names, and runs those maneuvers one at a time.
 * OnEnter checks the target, registers this squadron as an attacker, sets captain and weapon
 * focus, then chooses a behaviour and creates the first maneuver by reflection. Each Run tick
 * re-checks the order's validity and may re-choose the behaviour after captain-initiative,
 * capital-movement or profile changes. It then executes the current maneuver; on completion the
 * index advances, wrapping to zero, and the next maneuver is created. OnExit undoes the squadron
 * and target bookkeeping done on entry.
 */
using System;
using System.Collections.Generic;
using Backend.Civilizations;
using Backend.Fleets;
using GameCore.Utils;

namespace Backend.Tactical
{
    //can the desired position be dynamic? Every reparse it might change
    [GameData]
    public class TacticalOrderAttack : TacticalOrderTarget
    {
        /// <summary>
        /// Each behaviour array is an ordered maneuver sequence. Every entry must exactly match a
        /// class name in the Backend.Tactical namespace, because InstantiateManeuver resolves it
        /// with Type.GetType. Run wraps back to the first entry after the last, so a sequence
        /// repeats for as long as the order lives.
        /// </summary>
        public static string[] behaviorOrionGuardian =
        {
            "TacticalSquadronManeuverMonsterOrion"
        };
        
        /// <summary>
        /// The squid, amoeba and eel sequences are identical: close to the nearest range, move to
        /// the flank, then orbit while firing.
        /// </summary>
        public static string[] behaviorMonsterSquid =
        {
            "TacticalSquadronManeuverMonsterApproachToClosestRange",
            "TacticalSquadronManeuverFlankOrbit",
            "TacticalSquadronManeuverOrbitFireSupport"
        };
        
        public static string[] behaviorMonsterAmoeba =
        {
            "TacticalSquadronManeuverMonsterApproachToClosestRange",
            "TacticalSquadronManeuverFlankOrbit",
            "TacticalSquadronManeuverOrbitFireSupport"
        };

        /// <summary>
        /// Monster behaviours are only reached through the hull's behaviour string in
        /// CalculateBehaviourToUse, so that string must equal one of the keys below.
        /// </summary>
        public static string[] behaviorMonsterDragon = {
            "TacticalSquadronManeuverApproachToFirePosition",
            "TacticalSquadronManeuverStaticFrontalSupportFire"
        };
        
        public static string[] behaviorMonsterEel =
        {
            "TacticalSquadronManeuverMonsterApproachToClosestRange",
            "TacticalSquadronManeuverFlankOrbit",
            "TacticalSquadronManeuverOrbitFireSupport"
        };

        public static string[] behaviorStaticSupportFire =
        {
            "TacticalSquadronManeuverApproachToFirePosition",
            "TacticalSquadronManeuverStaticSupportFire"
        };

        public static string[] behaviorOrbitSupportFire =
        {
            "TacticalSquadronManeuverApproachToFirePosition",
            "TacticalSquadronManeuverFlankOrbit",
            "TacticalSquadronManeuverOrbitFireSupport"
        };
        
        /// <summary>
        /// RotateReEntry brings the squadron back around after FlyAway, so looping to DirectEngage
        /// produces repeated attack runs.
        /// </summary>
        public static string[] behaviorRotateEngage =
        {
            "TacticalSquadronManeuverDirectEngage",
            "TacticalSquadronManeuverFlyAway",
            "TacticalSquadronManeuverRotateReEntry"
        };
        
        public static string[] behaviorFlipEngage =
        {
            "TacticalSquadronManeuverDirectEngage",
            "TacticalSquadronManeuverFlyAway"
        };
        
        public static string[] behaviorFlankingZigZag =
        {
            "TacticalSquadronManeuverApproachToFlankPosition",
            "TacticalSquadronManeuverRearZigZag"
        };
        
        public static string[] behaviorAdmiralOffEngage =
        {
            "TacticalSquadronManeuverApproachToFirePosition",
            "TacticalSquadronManeuverStaticEngage"
        };

        /// <summary>
        /// Used for blitzers and for capital matchups that have no range advantage; the sequence
        /// ends in RotateReEntry before wrapping to GoToFlank.
        /// </summary>
        public static string[] behaviorFlankEngage =
        {
            "TacticalSquadronManeuverGoToFlank",
            "TacticalSquadronManeuverPullOut",
            "TacticalSquadronManeuverPullOutEscape",
            "TacticalSquadronManeuverRotateReEntry"
        };

        public static string[] behaviorSniper =
        {
            "TacticalSquadronManeuverApproachToFirePosition"
        };
        
        /// <summary>
        /// Keys are the values stored in currentBehavior. If a key is absent, InstantiateManeuver
        /// returns without creating anything and leaves currentManeuver as it was.
        /// </summary>
        private static Dictionary<string, string[]> behaviors = new Dictionary<string, string[]>
        {
            { "behaviorOrionGuardian", behaviorOrionGuardian },
            { "behaviorMonsterSquid", behaviorMonsterSquid },
            { "behaviorMonsterDragon", behaviorMonsterDragon },
            { "behaviorMonsterAmoeba", behaviorMonsterAmoeba },
            { "behaviorMonsterEel", behaviorMonsterEel },
            { "behaviorStaticSupportFire", behaviorStaticSupportFire },
            { "behaviorOrbitSupportFire", behaviorOrbitSupportFire },
            { "behaviorRotateEngage", behaviorRotateEngage },
            { "behaviorFlipEngage", behaviorFlipEngage },
            { "behaviorFlankingZigZag", behaviorFlankingZigZag },
            { "behaviorAdmiralOffEngage", behaviorAdmiralOffEngage },
            { "behaviorFlankEngage", behaviorFlankEngage },
        };

        /// <summary>
        /// Null until the first CalculateBehaviourToUse call.
        /// </summary>
        public string currentBehavior = null;
        TacticalSquadronManeuver currentManeuver = null;
        /// <summary>
        /// Index into behaviors[currentBehavior]. It is reset to 0 whenever the behaviour name
        /// changes, so a new sequence starts at its first maneuver.
        /// </summary>
        private int maneuverIdx = 0;
        /// <summary>
        /// When set, SetFocus aims at this ship (looked up by ID on the battlefield) instead of the
        /// target squadron's lead ship.
        /// </summary>
        public int? baseTargetId;  // target baseship of a squadron

        /// <summary>
        /// The squadron the target was attacking when last checked; CheckEnemyTarget compares
        /// against it to detect a change.
        /// </summary>
        [NonSerialized]
        public TacticalSquadron enemyTarget;
        /// <summary>
        /// Copied from the admiral's moveCapitalShips in OnEnter; afterwards Run only ever switches
        /// it to true.
        /// </summary>
        [NonSerialized]
        public bool moveCapital;

        //state
        public bool focusFire;
        /// <summary>
        /// When focusFire is false, this must be a valid index into ship.weapons for every ship in
        /// the squadron, because SetFocus indexes with it directly.
        /// </summary>
        public int? slotID; // focus target for single ship, unused if focusFire
        public TacticalShip targetShip;
        /// <summary>
        /// Only assigned in OnEnter. Once the squadron's profile differs, Run calls
        /// CalculateBehaviourToUse every tick, which still re-instantiates only when the behaviour
        /// name changes.
        /// </summary>
        TacticalSquadron.Profile executedProfile;

        public TacticalOrderAttack()
        {
        }

        /// <summary>
        /// Stores only IDs; targetSquadron must not be null. baseTargetId stays null when no base
        /// ship is given.
        /// </summary>
        public TacticalOrderAttack(TacticalSquadron targetSquadron, TacticalShip baseTarget, bool focusFire, int? slotID) : base(null)
        {
            targetID = targetSquadron.ID;
            if(baseTarget != null)
                baseTargetId = baseTarget.ID;
            this.focusFire = focusFire;
            this.slotID = slotID;
        }

        /// <summary>
        /// Same as the constructor above, but also binds the order to the acting squadron through
        /// the base constructor.
        /// </summary>
        public TacticalOrderAttack(TacticalSquadron squadron, TacticalSquadron targetSquadron, TacticalShip baseTarget, bool focusFire, int? slotID = null) : 
            base(squadron, null)
        {
            
            targetID = targetSquadron.ID;

            if(baseTarget != null)
                baseTargetId = baseTarget.ID;
            
            this.focusFire = focusFire;
            this.slotID = slotID;
        }

        /// <summary>
        /// Walks a fixed priority chain and returns true only when the chosen name differs from the
        /// previous one. For example, a ship without Sides power, with effective range 800 against
        /// a target's 1000, with neither lead ship capital and a profile that is not sniper,
        /// brawler or blitzer, gets behaviorRotateEngage. It does not create a maneuver; callers do
        /// that.
        /// </summary>
        bool CalculateBehaviourToUse()
        {
            string localBehaviour = currentBehavior;

            // Checked first, so a side whose captain initiative is turned off uses the admiral
            // behaviour regardless of owner, hull or profile.
            if (squadron.battlefield.turnOffCaptainIniciativeCivID == squadron.taskforce.owner.ID)
            {
                currentBehavior = "behaviorAdmiralOffEngage";
            }
            else if (squadron.leadShip.owner is OrionCivilization)
            {
                currentBehavior = "behaviorOrionGuardian";
            }
            else if (squadron.leadShip.owner is MonsterCivilization)
            {
                // The monster hull's own behaviour string becomes the dictionary key.
                currentBehavior = squadron.leadShip.blueprint.hull.behaviour;
            }
            else if (squadron.leadShip.blueprint.hull.isStructure)
            {
                currentBehavior = "behaviorStaticSupportFire";
            }
            //Sniper, Artillery and Brawler ships will skirmish, Blitzer and others will behave like torpedo boats
            else if (squadron.currentProfile == TacticalSquadron.Profile.sniper
                || squadron.currentProfile == TacticalSquadron.Profile.brawler)
            {
                // Ships whose power is on the sides orbit to bring broadsides to bear; all others
                // hold a static firing position.
                if (squadron.leadShip.powerSide == TacticalShip.Side.Sides)
                {
                    currentBehavior = "behaviorOrbitSupportFire";
                }
                else
                {
                    currentBehavior = "behaviorStaticSupportFire";
                }
            }
            else if(squadron.currentProfile == TacticalSquadron.Profile.blitzer)
            {
                currentBehavior = "behaviorFlankEngage";
            }    
            else
            {
                if(squadron.leadShip.powerSide == TacticalShip.Side.Sides)
                {
                    currentBehavior = "behaviorOrbitSupportFire";
                }
                else if (squadron.leadShip.weaponsEffectiveRange > target.leadShip.weaponsEffectiveRange)
                {
                    currentBehavior = "behaviorStaticSupportFire";
                }
                else
                {
                    // If either lead ship is a capital ship the squadron flanks; otherwise it
                    // makes rotating attack runs.
                    if (squadron.leadShip.IsCapitalShip() || target.leadShip.IsCapitalShip())
                        currentBehavior = "behaviorFlankEngage";
                    else
                        currentBehavior = "behaviorRotateEngage";
                }
            }

            // Compared against the value captured on entry. The index is reset so that a switched
            // behaviour does not resume partway through the new sequence.
            bool behaviourChanged = localBehaviour != currentBehavior;
            if (behaviourChanged)
                maneuverIdx = 0;
            return behaviourChanged;
        }


        void SetFocus()
        {
            // The ship referenced by baseTargetId takes precedence over the target squadron's lead
            // ship.
            TacticalShip squadronTarget = baseTargetId != null ? squadron.battlefield.GetObject<TacticalShip>(baseTargetId.Value) : target.leadShip;
            // With no focus fire and no slot, objective assignment is left to the squadron.
            // Otherwise every captain gets the same objective, and specific weapons are pointed at
            // it.
            if (focusFire == false && slotID == null)
            {
                squadron.AssignSquadObjectives(squadronTarget);
            }
            else
            {
                foreach (TacticalShip ship in squadron.ships)
                {
                    ship.captain.captainObjective = squadronTarget;
                    if (focusFire == true)
                    {
                        foreach (TacticalShip.WeaponState wpn in ship.weapons)
                        {
                            // Point-defence weapons and bombard-capable modules are skipped, so
                            // they keep whatever focusTarget they had.
                            if (wpn.IsPointDefense() || wpn.Module.isSpecialPointDefense || wpn.Module.CanBombard(ColonyAttackType.AnyBomb))
                                continue;
                            wpn.focusTarget = squadronTarget;
                            // fireOnce takes the weapon's current readiness, so only weapons ready
                            // at this moment are flagged.
                            wpn.fireOnce = wpn.ReadyToFire();
                        }
                    }
                    else
                    {
                        // Only the single weapon at slotID is redirected; the ship's other weapons
                        // are left unchanged.
                        TacticalShip.WeaponState wpn = ship.weapons[(int)slotID];
                        wpn.focusTarget = squadronTarget;
                        wpn.fireOnce = wpn.ReadyToFire();
                    }
                }
            }
        }
        
        public override void OnEnter()
        {
            // An invalid target means nothing is registered; OnExit removing from attackerList is
            // then a no-op on the list.
            if (!IsStillValid())
            {
                return;
            }
            if (squadron.onCoordinatedMove)
            {
                // The squadron leaves the admiral's coordinated move so that it no longer follows
                // that movement while attacking.
                squadron.taskforce.admiral.RemoveFromCoordinatedList(squadron);
            }
            squadron.targetSquadron = target;
            SetFocus();
            squadron.isFreeToEngage = false;
            
            // Records whom the target is already fighting, as the baseline for CheckEnemyTarget.
            if (target.targetSquadron != null)
                enemyTarget = target.targetSquadron;
            
            moveCapital = squadron.taskforce.admiral.moveCapitalShips;
            
            // Paired with the Remove in OnExit.
            target.attackerList.Add(squadron); 

            // The profile must be recorded before the behaviour is chosen, so that Run only reacts
            // to later profile changes.
            this.executedProfile = squadron.currentProfile;
            // The return value is ignored here because a maneuver must be created on entry even if
            // the behaviour name is unchanged.
            CalculateBehaviourToUse();
            InstantiateManeuver();
        }

        void InstantiateManeuver()
        {
            string[] maneuverSequence;
            // An unknown behaviour key leaves currentManeuver untouched.
            if (!behaviors.TryGetValue(currentBehavior, out maneuverSequence))
                return;

            // Clamps a stale index left over from a longer sequence.
            if (maneuverIdx >= maneuverSequence.Length)
                maneuverIdx = 0;

            // The namespace prefix plus the array entry gives the full type name. The class needs
            // a constructor that accepts (squadron, target).
            Type t = Type.GetType("Backend.Tactical." + maneuverSequence[maneuverIdx]);
            currentManeuver = Activator.CreateInstance(t, squadron, target) as TacticalSquadronManeuver;
            currentManeuver.OnEnter();
        }

        /// <summary>
        /// Clears the squadron's target, resets ship orders and navigation notes, and unregisters
        /// from the target only if the target still exists.
        /// </summary>
        public override void OnExit(bool orderOverride = false)
        {
            squadron.targetSquadron = null;
            squadron.isFreeToEngage = false;
            CleanMinionOrders();
            squadron.navigationNotes.Clear();
            if (target != null)
            {
                target.attackerList.Remove(squadron);
            }
        }

        //here we remove left over behaviour orders
        public void CleanMinionOrders()
        {
            // Each captain returns to following orders, and desiredRot is cleared so that a
            // maneuver's rotation does not persist after the order ends.
            foreach (TacticalShip tShip in squadron.ships)
            {
                tShip.captain.SetFollowingOrders();
                tShip.desiredRot = null;
            }
        }

        public override bool IsStillValid()
        {
            // Invalid when there is no target, the target has no lead ship, its lead ship is
            // untargetable, or it has no ships left.
            if (target == null)
            {
                return false;
            }

            if (target.leadShip == null || this.target.leadShip.HasState(TacticalObject.State.Untargeteable))
            {
                return false;
            }
            
            return target.ships.Count > 0 && target.leadShip != null;
        }


        // to update behaviour
        public void CheckEnemyTarget()
        {
            // Reads whom the target squadron is attacking now and compares that with the stored
            // value.
            TacticalSquadron enemyTarget = null;
            bool updateManeuver = false;
            if (target.targetSquadron != null)
                enemyTarget = target.targetSquadron;

            if (this.enemyTarget != enemyTarget)         // Targeted squadron changed
            {
                // Only the orbit support-fire case can apply with the behaviours defined in the
                // dictionary above.
                if (currentBehavior == "behaviorFlankingFullSpeed")
                {
                    if (this.enemyTarget == squadron)
                        updateManeuver = true;
                }
                else if (currentBehavior == "behaviorOrbitSupportFire" && this.enemyTarget != squadron)
                {
                    // The condition tests the previously stored enemyTarget, not the new one.
                    updateManeuver = true;  // De-Target, turn off orbit Fire Support
                }

                if (updateManeuver)
                {
                    // Old navigation notes are cleared so the new maneuver starts fresh.
                    // InstantiateManeuver then runs even if the behaviour name is unchanged,
                    // restarting the current maneuver at the same index.
                    squadron.navigationNotes.Clear();
                    CalculateBehaviourToUse();
                    InstantiateManeuver();
                }
                // Updated in every case, so each change triggers at most one re-evaluation.
                this.enemyTarget = enemyTarget;
            }
        }

        public override bool Run(float deltaTime)
        {
            // Returning true ends the order; returning false keeps it for the next tick.
            if (!IsStillValid())
            {
                    return true;
            }

            if (finishOrder)
            {
                return true;
            }

            // Dies when the Squadron is target (Pirates recognition)
            if (squadron.leadShip.HasState(TacticalObject.State.Untargeteable))
            {
                // While the squadron's own lead is untargetable, the order stays alive but does
                // nothing this tick.
                return false;
            }
            
            if (squadron == null)
            {
                return false;
            }

            // With captain initiative on, a non-capital lead, or one allowed to move capitals,
            // re-chooses its behaviour every tick. A capital lead waits until the admiral enables
            // capital movement, then latches moveCapital to true.
            if (squadron.battlefield.turnOffCaptainIniciativeCivID != squadron.taskforce.owner.ID)
            {
                //not sure how this behaves when squadron goes from capital to non-capital, in which case they wont move capital anymore
                //??? leads to a weird behavior of bypassing flankengage when lead goes back and forth from capital, should we block changes based in maneuvers or done at leadship level?
                if(!squadron.leadShip.IsCapitalShip() || moveCapital)
                {
                    //if lead ship is dead just switch anyway, the squadron loses tactical support but what can you do ¯\_(ツ)_/¯
                    if(CalculateBehaviourToUse())
                    {
                        InstantiateManeuver();
                    }
                }
                else if(!moveCapital && squadron.taskforce.admiral.moveCapitalShips)
                {
                    moveCapital = true;
                    if(CalculateBehaviourToUse())
                    {
                        InstantiateManeuver();
                    }
                }
            }
            else
            {
                // With initiative off, an automatic order ends once the enemy lead is beyond
                // squadron.maxRange. For example, maxRange 1500 at a distance of 1600 returns
                // true.
                if (!isUserOrder)
                {
                    TacticalShip leadShip = squadron.leadShip;
                    TacticalShip enemyLeadShip = target.leadShip;

                    Vec3 dist = enemyLeadShip.position - leadShip.position;
                    float lenDist = dist.Length();

                    if (lenDist > squadron.maxRange)
                    {
                        return true; // Removes this move to attack from the list
                    }
                }
            }
            
            // check for profile changes that could arise from module repairs
            if (squadron.currentProfile != executedProfile)
            {
                // This also covers profile changes caused by repairs, as noted above.
                if (CalculateBehaviourToUse())
                {
                    InstantiateManeuver();
                }
            }
            
            // early out because no maneuver was instantiated (done at new/switch behaviour only!)
            if (currentManeuver == null)
                return false;
            
            //run the maneuver for behaviour
            if (currentManeuver.Execute(deltaTime))
            {
                currentManeuver.OnExit();
                maneuverIdx++;
                if (maneuverIdx == behaviors[currentBehavior].Length)
                {
                    maneuverIdx = 0;
                }

                InstantiateManeuver();
            }


            return false;
        }

		/// <summary>
		/// Reports the order as free to engage unconditionally.
		/// </summary>
		public override bool IsFreeToEngage()
		{
			return true;
		}

    }
}
