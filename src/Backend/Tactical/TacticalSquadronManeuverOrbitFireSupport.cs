/*
 * Orbits a target that is stationary or a structure at a chosen distance while each ship turns its
 * powered side toward the captain's objective. It finishes when the target becomes invalid or the
 * lead ship drifts beyond maxRange. OnEnter fixes the distance, the orbit direction and the power
 * angle, Execute steers every frame, and OnExit clears ship rotations and the "orbitToRight" note.
 * When the target squadron targets this squadron and carries an "orbitToRight" note, that note's
 * direction is copied instead of choosing one at random.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using GameCore.Utils;
using Backend.Civilizations;

namespace Backend.Tactical
{
	[GameDataAttribute]
	public class TacticalSquadronManeuverOrbitFireSupport : TacticalSquadronManeuver
	{

		public float desiredDistance;
		public float forwardDirection;

		public bool turnToRight;
		public float powerFullAngle;

		public TacticalSquadronManeuverOrbitFireSupport()
			: base()
		{
		}

		public TacticalSquadronManeuverOrbitFireSupport(TacticalSquadron squadron, TacticalSquadron target)
			: base(squadron, target)
		{ }

		public override void OnEnter()
		{
			TacticalShip leadShip = squadron.leadShip;

			if (leadShip.owner is MonsterCivilization) {

				// Monster civilizations orbit at their shortest weapon range; with no weapons, the
				// distance stays at float.MaxValue.
				float minRange = float.MaxValue;
				foreach (TacticalShip.WeaponState weapon in squadron.leadShip.weapons)
				{
					minRange = weapon.Range < minRange ? weapon.Range : minRange;
				}

				desiredDistance = minRange;
            } else
            {
                // Other owners use the middle of the range band: 10 and 30 give 20.
                desiredDistance = (squadron.minRange + squadron.maxRange) * 0.5f;
            }

			bool inverse = false;
			if (target.targetSquadron != null) {
				inverse = (squadron == target.targetSquadron);
			}

            // Removing any old note first keeps the Add calls below from hitting a duplicate key.
            if (squadron.navigationNotes.ContainsKey("orbitToRight"))
            {
                squadron.navigationNotes.Remove("orbitToRight");
            }

            if (inverse && target.navigationNotes.ContainsKey("orbitToRight"))
            {
                forwardDirection = Utils.ParseFloat(target.navigationNotes["orbitToRight"]);
                squadron.navigationNotes.Add("orbitToRight", forwardDirection.ToString());
            }
            else
            {
                // When GetRandomNumber returns 0 or 1, this gives −π/2 or +π/2; only the sign is
                // used later.
                forwardDirection = ((squadron.battlefield.GetRandomNumber(0, 2) * 2.0f) - 1.0f) * (Mathf.PI * 0.5f);
                squadron.navigationNotes.Add("orbitToRight", forwardDirection.ToString());
            }

			switch (leadShip.powerSide) {
			case TacticalShip.Side.Sides:
				powerFullAngle = (Mathf.PI * 0.5f);
                    break;
			case TacticalShip.Side.Rear:
				powerFullAngle = (Mathf.PI * 1.0f);
				break;
			default:
					powerFullAngle = 0.0f;
					break;
			}
		}

		public bool IsStillValid() {

			if(target == null)
            {
                return false;
            }

			if (target.leadShip == null || target.leadShip.HasState(TacticalObject.State.Untargeteable))
            {
                return false;
            }

			// A moving target that is not a structure (speed over 0.01) makes this maneuver
			// invalid.
			if (!target.leadShip.blueprint.hull.isStructure && target.leadShip.velocity.Length() > 0.01f)
            {
                return false;
            }

            if (target.ships.Count > 0)
                return true;

            return false;
        }

		/// <summary>
		/// Rotates (x, z) by angle radians in the horizontal plane and drops y: angle π/2 maps (1,
		/// 0, 0) to (0, 0, 1).
		/// </summary>
		public static Vec3 RotateOrbit(Vec3 v, float angle)
		{
			float cosa = Mathf.Sin(angle);
			float sina = Mathf.Cos(angle);

			float tx = v.x;
			float tz = v.z;

			float rx = (sina*tx) - (cosa*tz);
			float rz = (cosa*tx) + (sina*tz);

			return new Vec3(rx, 0.0f, rz);
		}

		public override bool Execute(float deltaTime)
        {

			if (!IsStillValid()) {
				finishExecute = true;
				return finishExecute;
			}

			TacticalShip leadShip = squadron.leadShip;

			Vec3 dir = leadShip.position - target.leadShip.position;
			float dirMag = dir.Length();
	
			// Example with desiredDistance 20: the base point is 16 units from the target along
			// the current bearing.
			Vec3 baseDir = target.leadShip.position + ( (dir.Normal()) * (desiredDistance * 0.8f));
			// Adds 4 units (20%) along the bearing, rotated by 45 times the sign of
			// forwardDirection, which pushes the aim point around the circle.
			Vec3 finalDir = baseDir + RotateOrbit(dir.Normal(), 45.0f * Math.Sign(forwardDirection)) * (desiredDistance * 0.2f);

			leadShip.SetDestiny(finalDir);

            Vec3 centerToLook = Vec3.zero;

			if(leadShip.captain.captainObjective != null)
            {
                if (!leadShip.captain.captainObjective.ownerSquadron.IsDeleted())
                {
                    foreach (TacticalShip ship in leadShip.captain.captainObjective.ownerSquadron.ships)
                    {
                        centerToLook += ship.position;
                    }

                    centerToLook /= leadShip.captain.captainObjective.ownerSquadron.ships.Count;
                } else
                {
                    centerToLook = leadShip.captain.captainObjective.position;
                }
            }

			foreach (TacticalShip ship in squadron.ships)
			{
				Rot2 angleTo;

				if (leadShip.powerSide == TacticalShip.Side.Sides) {
					// Side-powered ships aim the broadside on the forwardDirection side, a quarter
					// turn minus 0.1 rad off the heading, at the look point.
					angleTo = ship.rotation + TacticalHelpers.DeltaAngleTo (ship.position, ship.rotation + new Rot2 ((Mathf.PI * 0.5f - 0.1f) * Math.Sign (forwardDirection), 0.0f), centerToLook);
				} else
					angleTo = ship.rotation + TacticalHelpers.DeltaAngleTo (ship.position, ship.rotation - new Rot2 (powerFullAngle, 0.0f), centerToLook);
               
				angleTo.pitch = 0;
				ship.desiredRot = angleTo;
			}

			// Only the distance from the target ends the orbit here; the flank window used by
			// FlankOrbit is not applied.
			if (dirMag > squadron.maxRange)
                finishExecute = true;

            return finishExecute;
		}

		public override void OnExit()
		{
			foreach (TacticalShip ship in squadron.ships) {
				ship.desiredRot = null;		
			}

            if (squadron.navigationNotes.ContainsKey("orbitToRight"))
            {
                squadron.navigationNotes.Remove("orbitToRight");
            }
        }
	}
}
