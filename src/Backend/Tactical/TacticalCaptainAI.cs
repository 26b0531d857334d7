#if UNITY_EDITOR
using UnityEngine;
#endif
using System;
using System.Collections.Generic;
using GameCore.Utils;
using Backend.Fleets;
using Backend.Core;

namespace Backend.Tactical
{
    [GameDataAttribute()]
    public class TacticalCaptainAI
    {
        public static string[] behaviorFighter = new string[2]
        {
            "TacticalShipManeuverFighterAdvance",
            "TacticalShipManeuverFighterOrbitAttack",
        };

        public static string[] behaviorBomber = new string[3]
        {
            "TacticalShipManeuverBomberDive",
            "TacticalShipManeuverBomberEscape",
            "TacticalShipManeuverFighterReturn"
        };

        public static string[] behaviorHeavyFighter = new string[3]
        {
            "TacticalShipManeuverBomberDive",
            "TacticalShipManeuverFighterAdvance",
            "TacticalShipManeuverFighterOrbitAttack",
        };

        [NonSerialized()]
        static Dictionary<string, string[]> behaviors;

        static TacticalCaptainAI()
        {
            behaviors = new Dictionary<string, string[]>();
            behaviors.Add("behaviorFighter", behaviorFighter);
            behaviors.Add("behaviorBomber", behaviorBomber);
            behaviors.Add("behaviorHeavyFighter", behaviorHeavyFighter);
        }


        public enum CaptainState
        {
            FollowingOrders,
            FreeWill
        }

        public TacticalShip ship;
        public TacticalWeaponsOfficer weaponsOfficer;

        public TacticalShip captainObjective;
        public Dictionary<string, string> navigationNotes;

        public CaptainState captainState;

        [NonSerialized()]
        private string currentBehavior;
        [NonSerialized()]
        private TacticalShipManeuver currentManeuver;
        [NonSerialized()]
        private int maneuverIdx;
        [NonSerialized()]
        public bool[] fightersOnTheWay;
        [NonSerialized()]
        public bool repairDronesOnTheWay;
        public TacticalCaptainAI()
        { }

        public TacticalCaptainAI(TacticalShip ship)
        {
            this.ship = ship;

            this.weaponsOfficer = new TacticalWeaponsOfficer(this);
            this.navigationNotes = new Dictionary<string, string>();

            this.fightersOnTheWay = new bool[16];
        }

        public void Process(float deltaTime)
        {
            if (captainState == CaptainState.FreeWill)
            {
                if (this.currentManeuver.Execute(deltaTime))
                {
                    currentManeuver.OnExit();
                    maneuverIdx++;
                    if (maneuverIdx == behaviors[this.currentBehavior].Length)
                        maneuverIdx = 0;

                    this.InstantiateManeuver();
                }
            }
            else if (captainState == CaptainState.FollowingOrders)
            {
                if (!ship.IsLeader(false))
                {
                        if (ship.ownerSquadron.leadShip.stop)
                        {
                            if (!ship.stop)
                            {
                                ship.SetDestiny(ship.GetSquadronOffset());
                            }
                        }
                        else
                        {
                            try
                            {
                                if (!ship.HasState(TacticalObject.State.Ramming))
                                {
                                    var leadTargetPos = ship.ownerSquadron.leadShip.targetPos;
                                    var relativeSquadronOffset = (ship.ownerSquadron.GetRelativeSquadronOffset(ship) * ship.ownerSquadron.leadShip.objectiveRotation);
                                    var destiny = leadTargetPos + relativeSquadronOffset;
                                    ship.SetDestiny(destiny, 1.5f);
                                }
                            }
                            catch (Exception exception)
                            {
                                throw exception;
                            }
                        }
                }
            }

            this.LimitDestiny();
            this.weaponsOfficer.TakeActions();
        }

        private void LimitDestiny()
        {
            var max = 180;

            if (ship.targetPos.x < -max) ship.targetPos.x = -max;
            if (ship.targetPos.x > max) ship.targetPos.x = max;
            if (ship.targetPos.z < -max) ship.targetPos.z = -max;
            if (ship.targetPos.z > max) ship.targetPos.z = max;
        }

        private void InstantiateManeuver()
        {
            var type = Type.GetType("Backend.Tactical." + behaviors[this.currentBehavior][maneuverIdx]);
            if (Client.isUCPLogOn())
                Client.UCPDebugLog("TacticalCaptainAI::InstantiateManeuver()::" + type.ToString(), "Fighter");

            this.currentManeuver = Activator.CreateInstance(type, this.ship) as TacticalShipManeuver;
            this.currentManeuver.OnEnter();
        }

        public void GiveIndependence()
        {
            this.captainState = CaptainState.FreeWill;
            this.navigationNotes.Clear();

            this.SelectBehavior();
        }

        public void SetFollowingOrders()
        {
            this.captainState = CaptainState.FollowingOrders;
            this.navigationNotes.Clear();
        }

        private void SelectBehavior()
        {
            if (ship is TacticalFighter)
            {
                TacticalFighterBay fighterBay = ship.ownerSquadron as TacticalFighterBay;
                if (fighterBay.isBomberSquadron)
                {
                    this.currentBehavior = "behaviorBomber";
                }
                else if (fighterBay.isHeavyFighterSquadron)
                {
                    this.currentBehavior = "behaviorHeavyFighter";
                }
                else
                {
                    this.currentBehavior = "behaviorFighter";
                }
            }

            this.InstantiateManeuver();
        }
    }
}
