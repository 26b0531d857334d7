using System;
using GameCore.Utils;

namespace Backend.Tactical
{
#if UNITY_EDITOR
    using UnityEditor;
    using UnityEngine;
#endif

    [GameDataAttribute()]
    public class TacticalOrderHoldPosition : TacticalSquadronOrder
    {
        public bool defensiveHoldPosition;
        public bool turnToRight;
        public float powerFullAngle;
        public bool coordinatedMoveOrder;
        public TacticalOrderHoldPosition()
        { }

        public TacticalOrderHoldPosition(TacticalSquadron squadron, bool defensiveHoldPosition = false)
            : base(squadron)
        {
            this.defensiveHoldPosition = defensiveHoldPosition;
        }

        public override void OnEnter()
        {
            squadron.isFreeToEngage = false;

            if (squadron.onCoordinatedMove && !coordinatedMoveOrder)
            {
                squadron.taskforce.admiral.RemoveFromCoordinatedList(squadron);
            }
            if (coordinatedMoveOrder && !squadron.taskforce.admiral.coordinateMoveOnProgress)
            {
                finishOrder = true;
            }

            if (this.squadron.leadShip.powerSide == TacticalShip.Side.Front)
            {
                this.powerFullAngle = 1.5707964f; //Rotacionar 90 graus para lado da proa
            }
            else if (this.squadron.leadShip.powerSide == TacticalShip.Side.Rear)
            {
                this.powerFullAngle = 3.1415927f; //Rotacionar 180 graus para lado da popa
            }

            for (int i = 0; i < this.squadron.ships.Count; i++)
                this.squadron.ships[i].stop = true;
        }

        public override void OnExit(bool orderOverride = false)
        {
            for (int i = 0; i < this.squadron.ships.Count; i++)
                this.squadron.ships[i].stop = false;
        }

        public override bool Run(float deltaTime)
        {
            if (finishOrder)
            {
                return true;
            }

            if (squadron.battlefield.turnOffCaptainIniciativeCivID != squadron.taskforce.owner.ID && (
                defensiveHoldPosition && !squadron.taskforce.takeDefensePositions))
            {
                return true;
            }

            if(!squadron.leadShip.ceaseFire)
            {
                // A target squadron destroyed (no lead ship left) is let go, as the other orders let it go
                if (this.squadron.targetSquadron != null && this.squadron.targetSquadron.leadShip == null)
                    this.squadron.AssignSquadObjectives(null);

                if (this.squadron.targetSquadron == null)
                {
                    var target = this.squadron.GetTargetInRange();
                    if (target != null)
                    {
                        this.squadron.targetSquadron = target;
                        this.squadron.AssignSquadObjectives(target.leadShip);

                        var angleTo = TacticalHelpers.AngleTo(squadron.leadShip.position, target.leadShip.position);
                        var leftAngleTo = angleTo;
                        leftAngleTo.yaw = leftAngleTo.yaw - 1.5707964f;
                        var rightAngleTo = angleTo;
                        rightAngleTo.yaw += 1.5707964f;

                        float leftAngle = Math.Abs(squadron.leadShip.rotation.yaw - leftAngleTo.yaw);
                        float rightAngle = Math.Abs(squadron.leadShip.rotation.yaw - rightAngleTo.yaw);

                        turnToRight = rightAngle > leftAngle;
                    }
                }
                
                if (this.squadron.targetSquadron != null)
                {
                    foreach (var item in this.squadron.ships)
                    {
                        // GetNewObjective leaves a ship without objective when it draws the target squadron's destroyed ships
                        if (item.captain.captainObjective == null)
                            continue;
                        var dirTo = TacticalHelpers.AngleTo(item.position, item.captain.captainObjective.position);
                        if (turnToRight)
                            dirTo.yaw = dirTo.yaw - this.powerFullAngle;
                        else
                            dirTo.yaw = dirTo.yaw + this.powerFullAngle;

                        var rotation = dirTo;
                        rotation.pitch = item.rotation.pitch;

                        item.desiredRot = rotation;
                    }

                    var ship = this.squadron.leadShip;
                    var targetShip = this.squadron.targetSquadron.leadShip;
                    var distance = (targetShip.position - ship.position);
                    var len = distance.Length();
                    if (len > this.squadron.maxRange)
                    {
                        this.squadron.targetSquadron = null;
                        this.squadron.AssignSquadObjectives(null);
                    }
                }
            }

            return false;
        }

        public override bool IsFreeToEngage()
        {
            return true;
        }
    }
}
