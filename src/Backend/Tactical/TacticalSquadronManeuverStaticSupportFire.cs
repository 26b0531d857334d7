/*
 * On entry every ship is told to stop and a turn side is chosen. Execute re-stops ships as they
 * settle within 0.5 units of their squadron offset until all non-leaders are in place, and on
 * every frame it sets each ship's desiredRot so its powered side faces the captain's objective.
 * The maneuver ends when the target's lead ship is beyond maxRange, and OnExit clears desiredRot.
 */
using System;
using UnityEngine;
using GameCore.Utils;
using Backend.Civilizations;

namespace Backend.Tactical
{
	[GameDataAttribute]
	/// <summary>
	///StaticSupportFire: hold the squadron in formation and keep its strongest side facing the objective while the target stays in range.
	/// </summary>
	public class TacticalSquadronManeuverStaticSupportFire : TacticalSquadronManeuver
	{

		public const float RANGE_FOR_SUPPORT_FIRE = 70f;

		public bool turnToRight;
        /// <summary>
        /// Once true, the formation check in Execute is skipped on later frames.
        /// </summary>
        public bool allShipsOnPosition;
		public float powerFullAngle;

		public TacticalSquadronManeuverStaticSupportFire()
			: base()
		{
		}

		public TacticalSquadronManeuverStaticSupportFire(TacticalSquadron squadron, TacticalSquadron target)
			: base(squadron, target)
		{ }

		public override void OnEnter ()
		{
			allShipsOnPosition = false;

            TacticalShip leadShip = squadron.leadShip;

			switch (leadShip.powerSide) {
			case TacticalShip.Side.Sides:
				powerFullAngle = (Mathf.PI * 0.5f);
				break;
			case TacticalShip.Side.Rear:
				powerFullAngle = (Mathf.PI * 1.0f);
				break;
			}

			Rot2 angleTo = TacticalHelpers.AngleTo (leadShip.position, target.leadShip.position);

			Rot2 left = angleTo;
			left.yaw = left.yaw - (Mathf.PI * 0.5f);

			Rot2 right = angleTo;
			right.yaw = right.yaw + (Mathf.PI * 0.5f);

			float leftDiff = Math.Abs (leadShip.rotation.yaw - left.yaw);
			float rightDiff = Math.Abs (leadShip.rotation.yaw - right.yaw);

			// True when the heading is closer to the bearing minus a quarter turn: a bearing of
			// 1.0 rad and a heading of −0.5 give a left difference of 0.07 and a right difference
			// of 3.07, so the result is true.
			if (rightDiff > leftDiff)
			{
				turnToRight = true;
			}
			else
			{
				turnToRight = false;
			}
		
			foreach (TacticalShip ship in squadron.ships){
				ship.stop = true;
			}
		}

		public override bool Execute (float deltaTime)
        {
			TacticalShip leadShip = squadron.leadShip;

            if (!allShipsOnPosition)
            {
                allShipsOnPosition = true;
                foreach (TacticalShip ship in squadron.ships)
                {
                    // The leader is never tested against its offset.
                    if (ship.IsLeader()) continue;

                    // Tolerance is 0.5 units; a single straggler keeps the check running on the
                    // next frame, while ships already in place are stopped.
                    float diff = (ship.GetSquadronOffset() - ship.position).Length();
                    if (diff > 0.5f)
                    {
                        allShipsOnPosition = false;
					}
					else
						ship.stop = true;
                }

                if (allShipsOnPosition)
                {
                    foreach (TacticalShip ship in squadron.ships)
					{
						ship.stop = true;
					}
                }
            }

			foreach (TacticalShip ship in squadron.ships)
			{
				// Ships without an objective keep whatever desiredRot they already have.
				if (ship.captain.captainObjective == null)
					continue;

				Rot2 angleTo = TacticalHelpers.AngleTo (ship.position, ship.captain.captainObjective.position);

				// With side power and turnToRight, a bearing of 1.0 rad becomes a yaw of about
				// −0.57 rad.
				if (turnToRight)
					angleTo.yaw -= powerFullAngle;
				else
					angleTo.yaw += powerFullAngle;

				// Keeps the ship's current pitch, unlike the orbit maneuvers, which zero it.
				angleTo.pitch = ship.rotation.pitch;
				ship.desiredRot = angleTo;
			}

            Vec3 relPos = target.leadShip.position - leadShip.position;
            float range = relPos.Length();
			// The range is measured between lead ships, so the formation can hold while individual
			// ships sit slightly farther out.
			if (range > squadron.maxRange)
				finishExecute = true;

			return finishExecute;
		}

		public override void OnExit ()
		{
			
			foreach (TacticalShip ship in squadron.ships) {
				ship.desiredRot = null;		
			}

		}



	}
}
