/*
 * Squadron maneuvers, each set up by OnEnter and then called once per frame through Execute, which
 * returns true once its end condition has been met. Most steer by passing SetDestiny a point built
 * from the lead ships' positions and rotations. The turning maneuvers instead aim a fixed distance
 * ahead at a small angle off the current heading and stop after enough total turn or once aligned
 * with the target. Maneuvers share state through squadron.navigationNotes: Evade reads "toRight",
 * ApproachToFlankPosition writes "goingToOd" on exit, and FlankOrbit reads that note on entry and
 * removes it on exit. Fields set in OnEnter are read by Execute, so OnEnter has to run first.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using GameCore.Utils;
using System.Linq;

namespace Backend.Tactical
{
    /// <summary>
    /// Turns the lead ship steadily to one side until its heading has swept more than 90 degrees in
    /// total; with no note, the side is the opposite of the one RotateReEntry picks for the same
    /// bearing.
    /// </summary>
    [GameDataAttribute]
    public class TacticalSquadronManeuverEvade : TacticalSquadronManeuver
    {
		/// <summary>
		/// Heading seen at the previous Execute; its difference from the current heading is what
		/// accumulates into rotated.
		/// </summary>
		public Rot2 lastRotation;
		public bool turnToRight;
		/// <summary>
		/// Running sum of absolute yaw change in radians since OnEnter.
		/// </summary>
		public float rotated;

		/// <summary>
		/// Static, so one value is shared by every Evade instance: the aim point is offset by this
		/// many radians from the heading and lies TURN_FORWARD_SCALE units ahead.
		/// </summary>
		public static float TURN_ANGLE = 0.15f;
		public static float TURN_FORWARD_SCALE = 5.0f;

        public TacticalSquadronManeuverEvade()
            : base()
        {
        }

        public TacticalSquadronManeuverEvade(TacticalSquadron squadron, TacticalSquadron target)
            : base(squadron, target)
        { }

		/// <summary>
		/// Starting from the current heading with a zero total means the first Execute counts only
		/// turning done after entry.
		/// </summary>
		public override void OnEnter()
		{
			lastRotation = squadron.leadShip.rotation;
			rotated = 0.0f;

			Rot2 angleTo = TacticalHelpers.DeltaAngleTo (squadron.leadShip, target.leadShip);

			// A "toRight" note overrides the geometric choice; its text goes through
			// Boolean.Parse, which throws FormatException unless it reads true or false in any
			// letter case.
			if (squadron.navigationNotes.ContainsKey ("toRight")) {
				turnToRight = Boolean.Parse (squadron.navigationNotes["toRight"]);
			} else {
				// With no note, a non-negative yaw toward the target picks a left turn and a
				// negative yaw picks a right turn.
				turnToRight = (angleTo.yaw >= 0.0f) ? false : true;
			}
		}

		public override bool Execute(float deltaTime)
		{
			TacticalShip leadShip = squadron.leadShip;

			// The aim point is recomputed from the new heading every frame, so it keeps moving
			// ahead of the ship and the ship goes on turning instead of settling on a fixed point.
			Vec3 newPosition = leadShip.position + (leadShip.rotation + new Rot2 ((turnToRight) ? (TURN_ANGLE) : (-TURN_ANGLE), 0.0f)).Direction() * TURN_FORWARD_SCALE;

			Rot2 delta = TacticalHelpers.DeltaAngle (leadShip.rotation, lastRotation);
			// The absolute value makes turns in either direction count toward the total; for
			// example, 0.05 rad per frame passes 90 degrees (about 1.571 rad) on the 32nd frame,
			// at 1.6 rad.
			rotated += Math.Abs (delta.yaw);

			// Target distance is not checked, so evasion ends only on accumulated turn.
			if( (rotated * Mathf.Rad2Deg) > 90.0f)
				finishExecute = true;

			// Updated before returning so the next frame measures only its own change; the
			// destination is still set on the finishing frame.
			lastRotation = leadShip.rotation;
			leadShip.SetDestiny(newPosition);

            return finishExecute;
		}
    }

	/// <summary>
	/// Flies the lead ship to a point fixed on entry, at an angle off its heading, and finishes
	/// when the target is farther away than the midpoint of the squadron's range band or when the
	/// estimated travel time runs out.
	/// </summary>
	[GameDataAttribute]
	public class TacticalSquadronManeuverFlyAway : TacticalSquadronManeuver
	{
		public float timer;
		public float escapeAngle;
		/// <summary>
		/// Set once in OnEnter; Execute keeps steering to this same point and never recomputes it.
		/// </summary>
		public Vec3 newPosition;

		/// <summary>
		/// Overwritten in OnEnter and again in every Execute with minRange plus half the range
		/// band, so the initial 8 lasts only until OnEnter.
		/// </summary>
		public float FLY_AWAY_BASE_DISTANCE = 8.0f;

		public TacticalSquadronManeuverFlyAway()
			: base()
		{
		}

		public TacticalSquadronManeuverFlyAway(TacticalSquadron squadron, TacticalSquadron target)
			: base(squadron, target)
		{ }

		public override void OnEnter()
		{
			// Example: with minRange 10 and maxRange 30, range is 10 and the base distance is 20;
			// at a maxVelocity of 5, the timer starts at 4 seconds.
			float range = (squadron.maxRange - squadron.minRange) / 2.0f;
			FLY_AWAY_BASE_DISTANCE = squadron.minRange + range;

			// A zero maxVelocity with a positive distance gives an infinite timer, and then only
			// the distance check can end the maneuver.
			timer = FLY_AWAY_BASE_DISTANCE / squadron.leadShip.maxVelocity;

			// The yaw is measured toward the target's position plus its Heading(), not toward the
			// target itself.
			Rot2 angleTo = TacticalHelpers.DeltaAngleTo(squadron.leadShip, target.leadShip.position + target.leadShip.Heading());

			// A yaw of a quarter turn or more gives no offset; otherwise the offset is a quarter
			// turn minus the yaw, so 0.5 rad gives about 1.07 rad, and any negative yaw gives more
			// than a quarter turn.
			if (angleTo.yaw >= (Mathf.PI * 0.5f))
				escapeAngle = 0.0f;
			else
				escapeAngle = (Mathf.PI * 0.5f) - angleTo.yaw;

			newPosition = squadron.leadShip.position + (squadron.leadShip.rotation + new Rot2 (escapeAngle, 0.0f)).Direction () * FLY_AWAY_BASE_DISTANCE;
		}

		public override bool Execute(float deltaTime)
		{
			// Recomputed every frame, so a change to the squadron's ranges moves the finish
			// distance while the flight is under way.
			float range = (squadron.maxRange - squadron.minRange) / 2.0f;
			FLY_AWAY_BASE_DISTANCE = squadron.minRange + range;

			Vec3 relPos = target.leadShip.position - squadron.leadShip.position;
			float dist = relPos.Length();

			timer -= deltaTime;

			// finish when target start ir margin or time elapsed
			if (dist > FLY_AWAY_BASE_DISTANCE) {
				finishExecute = true;
			} else if (timer < 0.0f) {
				finishExecute = true;
			}
			else
			{
				
				// Destiny is set only while neither end condition holds; on the finishing frame
				// the ship keeps whatever destiny it already had.
				squadron.leadShip.SetDestiny(newPosition);
			}

			return finishExecute;
		}

	}

	/// <summary>
	/// Works like FlyAway but has no destination: each frame it calls Advance(1.0f) on the lead
	/// ship until the target is beyond the range-band midpoint or the timer expires.
	/// </summary>
	[GameDataAttribute]
	public class TacticalSquadronManeuverPullOutEscape : TacticalSquadronManeuver
	{
		public float timer;

		/// <summary>
		/// Set only in OnEnter, unlike in FlyAway, so the finish distance stays fixed for the whole
		/// maneuver.
		/// </summary>
		public float FLY_AWAY_BASE_DISTANCE = 8.0f;

		public TacticalSquadronManeuverPullOutEscape()
			: base()
		{
		}

		public TacticalSquadronManeuverPullOutEscape(TacticalSquadron squadron, TacticalSquadron target)
			: base(squadron, target)
		{ }

		public override void OnEnter()
		{
			float range = (squadron.maxRange - squadron.minRange) / 2.0f;
			FLY_AWAY_BASE_DISTANCE = squadron.minRange + range;

			// Same timer rule as FlyAway: base distance divided by maxVelocity, counted down by
			// deltaTime in Execute.
			timer = FLY_AWAY_BASE_DISTANCE / squadron.leadShip.maxVelocity;
		}

		public override bool Execute(float deltaTime)
		{
			Vec3 relPos = target.leadShip.position - squadron.leadShip.position;
			float dist = relPos.Length();

			timer -= deltaTime;

			// finish when target start ir margin or time elapsed
			if (dist > FLY_AWAY_BASE_DISTANCE) {
				finishExecute = true;
			} else if (timer < 0.0f) {
				finishExecute = true;
			}
			else
			{
				squadron.leadShip.Advance(1.0f);
			}

			return finishExecute;
		}

	}

	/// <summary>
	/// Makes the same continuous turn and uses the same 90-degree end test as Evade, but the side
	/// comes from the difference between the target's heading and the lead ship's heading instead
	/// of the bearing to the target, and no note is read.
	/// </summary>
	[GameDataAttribute]
	public class TacticalSquadronManeuverPullOut : TacticalSquadronManeuver
	{
		public Rot2 lastRotation;
		public bool turnToRight;
		public float rotated;

		public static float TURN_ANGLE = 0.15f;
		public static float TURN_FORWARD_SCALE = 5.0f;

		public TacticalSquadronManeuverPullOut()
			: base()
		{
		}

		public TacticalSquadronManeuverPullOut(TacticalSquadron squadron, TacticalSquadron target)
			: base(squadron, target)
		{ }

		public override void OnEnter()
		{
			lastRotation = squadron.leadShip.rotation;
			rotated = 0.0f;

			float angle;
			// The target's rotation is passed first and the lead ship's second; a non-negative yaw
			// difference picks a right turn.
			Rot2 angleTo = TacticalHelpers.DeltaAngle (target.leadShip.rotation, squadron.leadShip.rotation);
			angle = angleTo.yaw;

			turnToRight = (angle >= 0.0f) ? true : false;
		}

		public override bool Execute(float deltaTime)
		{
			TacticalShip leadShip = squadron.leadShip;

			Vec3 newPosition = leadShip.position + (leadShip.rotation + new Rot2 ((turnToRight) ? (TURN_ANGLE) : (-TURN_ANGLE), 0.0f)).Direction() * TURN_FORWARD_SCALE;

			Rot2 delta = TacticalHelpers.DeltaAngle (leadShip.rotation, lastRotation);
			rotated += Math.Abs (delta.yaw);

			// Ends after more than 90 degrees of total yaw change, whichever way the ship actually
			// turned.
			if( (rotated * Mathf.Rad2Deg) > 90.0f)
				finishExecute = true;

			lastRotation = leadShip.rotation;
			leadShip.SetDestiny(newPosition);

			return finishExecute;
		}
	}

	/// <summary>
	/// Turns the lead ship continuously and finishes once the bearing to the target's lead ship is
	/// within 1.5 degrees.
	/// </summary>
	[GameDataAttribute]
	public class TacticalSquadronManeuverRotateReEntry : TacticalSquadronManeuver
	{
		public Rot2 lastRotation;
		public bool turnToRight;
		public float rotated;

		public static float TURN_ANGLE = 0.15f;
		public static float TURN_FORWARD_SCALE = 5.0f;

		public TacticalSquadronManeuverRotateReEntry()
			: base()
		{
		}

		public TacticalSquadronManeuverRotateReEntry(TacticalSquadron squadron, TacticalSquadron target)
			: base(squadron, target)
		{ }

		public override void OnEnter()
		{
			lastRotation = squadron.leadShip.rotation;
			rotated = 0.0f;

			Rot2 angleTo = TacticalHelpers.DeltaAngleTo (squadron.leadShip, target.leadShip);
			// A non-negative yaw toward the target picks a right turn; the side stays fixed for
			// the whole maneuver, even if the ship turns past the target.
			turnToRight = (angleTo.yaw >= 0.0f) ? true : false;
		}

		public override bool Execute(float deltaTime)
		{
			TacticalShip leadShip = squadron.leadShip;

			Vec3 newPosition = leadShip.position + (leadShip.rotation + new Rot2 ((turnToRight) ? (TURN_ANGLE) : (-TURN_ANGLE), 0.0f)).Direction() * TURN_FORWARD_SCALE;

			Rot2 angleTo = TacticalHelpers.DeltaAngleTo (squadron.leadShip, target.leadShip);

			// 1.5 degrees is about 0.026 rad; the live bearing is tested every frame, and the
			// destination is still set on the finishing frame.
			if( (Math.Abs(angleTo.yaw)) < (Mathf.Deg2Rad * 1.5f))
				finishExecute = true;

			lastRotation = leadShip.rotation;
			leadShip.SetDestiny(newPosition);

			return finishExecute;
		}
	}

	/// <summary>
	/// Moves the lead ship toward a point next to the target's lead ship until it is within
	/// RANGE_TO_BREAK units, and finishes at once if the target stops being valid.
	/// </summary>
	[GameDataAttribute]
	public class TacticalSquadronManeuverFighterGroupAdvance : TacticalSquadronManeuver
    {
        public TacticalSquadronManeuverFighterGroupAdvance()
            : base()
        {
        }

        public TacticalSquadronManeuverFighterGroupAdvance(TacticalSquadron squadron, TacticalSquadron target)
            : base(squadron, target)
        { }

        /// <summary>
        /// Static, so the same 10-unit break distance applies to every instance.
        /// </summary>
        public static float RANGE_TO_BREAK = 10.0f;

        /// <summary>
        /// The target is valid only when the squadron exists, has a lead ship that is not
        /// Untargeteable, and still holds at least one ship; the checks run in that order so later
        /// checks never touch a null.
        /// </summary>
        public virtual bool IsStillValid()
        {
            if (target == null)
            {
                return false;
            }

            if (target.leadShip == null || target.leadShip.HasState(TacticalObject.State.Untargeteable))
            {
                return false;
            }

            if (target.ships.Count > 0)
                return true;

            return false;
        }

        public override bool Execute(float deltaTime)
        {
            if (IsStillValid())
            {
                Vec3 relPos = target.leadShip.position - squadron.leadShip.position;
                float dist = relPos.Length();

                if (dist > RANGE_TO_BREAK)
                {
                    // Same aim point as DirectEngage: a quarter unit from the target's position,
                    // along its rotation plus a quarter-turn yaw.
                    squadron.leadShip.SetDestiny(target.leadShip.position + ((target.leadShip.rotation + new Rot2(Mathf.PI*0.5f, 0.0f)).Direction() * 0.25f));
                }
                else
                {
                    finishExecute = true;
                }
            }
            else
            {
                finishExecute = true;
            }

            return finishExecute;
        }
    }


    /// <summary>
    /// Releases the squadron to engage on its own for up to 32 seconds, and ends earlier once more
    /// than half of its ships need to repost.
    /// </summary>
    public class TacticalSquadronManeuverFighterAttack : TacticalSquadronManeuver
    {
        [GameDataAttribute]
        public float timer;

        public TacticalSquadronManeuverFighterAttack()
            : base()
        {
        }

        public TacticalSquadronManeuverFighterAttack(TacticalSquadron squadron, TacticalSquadron target)
            : base(squadron, target)
        { }

		public override void OnEnter ()
		{
            timer = 32.0f;

            // Execute issues no movement, so steering during the attack is left to the captains
            // given independence here.
            squadron.isFreeToEngage = true;

            foreach (TacticalShip ship in squadron.ships)
			{
				ship.captain.GiveIndependence();
			}
		}

		public override bool Execute (float deltaTime)
		{	
            timer -= deltaTime;

            if (timer <= 0.0f) {
				Core.Client.UCPLog ("TacticalSquadronManeuverFighterAttack::Execute breaking due to time" );
				finishExecute = true;
			} else  if (squadron.shipThatNeedRepost > (squadron.ships.Count / 2)) {
				finishExecute = true;
			}

			return finishExecute;
		}
	}

	/// <summary>
	/// Brings the fighters back to their owner ship and docks them; Execute always returns false,
	/// so this maneuver never reports itself finished.
	/// </summary>
	[GameDataAttribute]
	public class TacticalSquadronManeuverFighterReturn : TacticalSquadronManeuver
	{
		public TacticalSquadronManeuverFighterReturn()
			: base()
		{
		}

		public TacticalSquadronManeuverFighterReturn(TacticalSquadron squadron, TacticalSquadron target)
			: base(squadron, target)
		{ }

		public override void OnExit()
		{
			base.OnExit ();
		 
		}

		public override void OnEnter()
		{
			// The lead ship must be a TacticalFighter: otherwise the as-cast gives null, and the
			// next line throws NullReferenceException.
			TacticalFighter fighter = squadron.leadShip as TacticalFighter;

			// The owner ship becomes the object the lead fighter's avoidance ignores; Execute
			// steers straight for that owner's position.
			fighter.ignoreAvoidanceAgainst = fighter.OwnerShip;

			// A foreach with TacticalFighter as the element type casts each ship, so any
			// non-fighter in the squadron throws InvalidCastException.
			foreach (TacticalFighter ship in squadron.ships)
			{
				ship.captain.SetFollowingOrders();
			}
		}

		public override bool Execute (float deltaTime)
		{
			TacticalFighter fighter = squadron.leadShip as TacticalFighter;

			Vec3 back = fighter.OwnerShip.position;

			Vec3 relPosMine = back - fighter.position;
			float distMine = relPosMine.Length();

			// The docking radius is the owner's wideValue times FIGHTER_DOCKING_DISTANCE_RATIO;
			// fighters dock once they are within twice that radius.
			float deltaSize = (fighter.OwnerShip.wideValue * TacticalFighter.FIGHTER_DOCKING_DISTANCE_RATIO);

			if (distMine < deltaSize*2)
			{
				foreach (TacticalFighter ship in squadron.ships)
				{
					ship.Dock();
				}

				// After docking, the squadron is marked free to engage, and the method still
				// returns false.
				squadron.isFreeToEngage = true;
				return false;
			}	

			Rot2 angleTo = TacticalHelpers.DeltaAngleTo(fighter.OwnerShip, fighter);

			// A NaN yaw is mapped to 0, which makes the sign 0 and removes the side offset;
			// otherwise the sign is −1 or +1, depending on which side of the owner the fighter
			// lies.
			float sign = Math.Sign(float.IsNaN(angleTo.yaw) ? 0.0f : angleTo.yaw);
			// Any fighter closer than 2 × deltaSize has already docked and returned, so here dist
			// / (1.5 × deltaSize) is at least 4/3, Min clamps it to 1, and the offset is exactly
			// deltaSize along world Vec3.left times the sign.
			Vec3 deltaDir = Vec3.left * sign * deltaSize / Math.Min((distMine / (deltaSize *1.5f)), 1.0f);
			Vec3 newPosition = back + deltaDir;

			fighter.SetDestiny(newPosition);

			return false;
		}
	}

	/// <summary>
	/// Drives the lead ship to the nearer of two points set at yaw offsets of π ∓ OMEGA/2 from the
	/// target's rotation, at the current distance clamped to the squadron's range band, and records
	/// which point was chosen.
	/// </summary>
	[GameDataAttribute]
	public class TacticalSquadronManeuverApproachToFlankPosition : TacticalSquadronManeuver
    {
        public float supportRangeFactor;
        /// <summary>
        /// True when the π − OMEGA/2 candidate was nearer on the last Execute; OnExit stores it as
        /// a note for FlankOrbit.
        /// </summary>
        public bool goingToOd;
        /// <summary>
        /// π/4 radians, which puts the two candidate points 22.5 degrees either side of π.
        /// </summary>
        public float OMEGA = ((float)Math.PI / 4);

        public TacticalSquadronManeuverApproachToFlankPosition()
            : base()
        {
        }

        public TacticalSquadronManeuverApproachToFlankPosition(TacticalSquadron squadron, TacticalSquadron target)
            : base(squadron, target)
        { }

        public override bool Execute(float deltaTime)
        {
            TacticalShip leadShip = squadron.leadShip;
            TacticalShip otherLeadShip = target.leadShip;

            Vec3 vectorRelativeSpace = otherLeadShip.position - leadShip.position;
            float dist = vectorRelativeSpace.Length();
            // Clamp to the range band: with minRange 10 and maxRange 30, a distance of 50 gives 30
            // and a distance of 5 gives 10.
            float anglePerception = Math.Min(Math.Max(dist, squadron.minRange), squadron.maxRange);

            Rot2 leftSideMargin = otherLeadShip.rotation + new Rot2((Mathf.PI - OMEGA * 0.5f), 0);
            Rot2 rightSideMargin = otherLeadShip.rotation + new Rot2((Mathf.PI + OMEGA * 0.5f), 0);

            Vec3 odSideLeft = otherLeadShip.position + (Vec3.forward * anglePerception * leftSideMargin);
            Vec3 odSideRight = otherLeadShip.position + (Vec3.forward * anglePerception * rightSideMargin);

                

            Vec3 bestOdSide;
            // Squared lengths give the same ordering as distances without needing square roots.
            if ((odSideLeft - leadShip.position).LengthSq() < (odSideRight - leadShip.position).LengthSq())
            {
                // The lead ship's own height is kept, so only its horizontal position is steered.
                bestOdSide = new Vec3(odSideLeft.x, leadShip.position.y, odSideLeft.z);
                goingToOd = true;
            } else {
                bestOdSide = new Vec3(odSideRight.x, leadShip.position.y, odSideRight.z);
                goingToOd = false;
            }

            float targetAngle;
            Rot2 deltaAngle = TacticalHelpers.DeltaAngleTo(otherLeadShip, leadShip);
            targetAngle = deltaAngle.yaw;

            // Adding 2π and then taking the remainder maps any yaw above −2π into [0, 2π), so the
            // window test below sees one continuous range around π.
            targetAngle += Mathf.PI * 2;
            targetAngle %= Mathf.PI * 2;

            // The ship is done when it sits between 157.5 and 202.5 degrees relative to the target
            // and dist is below the clamped distance, which happens only while dist is under
            // minRange.
            if (targetAngle > (Mathf.PI - OMEGA * 0.5f) && targetAngle < (Mathf.PI + OMEGA * 0.5f) && dist < anglePerception)
                finishExecute = true;

			// A true result from SetDestiny also ends the maneuver.
			if (leadShip.SetDestiny (bestOdSide))
								finishExecute = true;

            return finishExecute;
        }

        /// <summary>
        /// The note is added only if absent, so an existing "goingToOd" value stays and this choice
        /// is dropped; FlankOrbit removes the note when it exits.
        /// </summary>
        public override void OnExit()
        {
            if (!squadron.navigationNotes.ContainsKey("goingToOd"))
            {
                squadron.navigationNotes.Add("goingToOd", goingToOd.ToString());
            }
        }

    }

    /// <summary>
    /// Picks the flank point the same way as ApproachToFlankPosition but at a fixed 2 units from
    /// the target; it finishes when SetDestiny returns true or the target is within minRange, and
    /// it writes no note.
    /// </summary>
    [GameDataAttribute]
    public class TacticalSquadronManeuverGoToFlank : TacticalSquadronManeuver
    {
        public float supportRangeFactor;
        public bool goingToOd;
        public float OMEGA = ((float)Math.PI / 4);

        public TacticalSquadronManeuverGoToFlank()
            : base()
        {
        }

        public TacticalSquadronManeuverGoToFlank(TacticalSquadron squadron, TacticalSquadron target)
            : base(squadron, target)
        { }

        public override bool Execute(float deltaTime)
        {
            TacticalShip leadShip = squadron.leadShip;
            TacticalShip otherLeadShip = target.leadShip;

			Vec3 vectorRelativeSpace = otherLeadShip.position - leadShip.position;
			float dist = vectorRelativeSpace.Length();
			float supportFactor = 2.0f;

            Rot2 leftSideMargin = otherLeadShip.rotation + new Rot2((Mathf.PI -OMEGA*0.5f), 0);
            Rot2 rightSideMargin = otherLeadShip.rotation + new Rot2((Mathf.PI + OMEGA*0.5f), 0);

            Vec3 odSideLeft = otherLeadShip.position + (Vec3.forward * supportFactor * leftSideMargin);
			Vec3 odSideRight = otherLeadShip.position + (Vec3.forward * supportFactor * rightSideMargin);

            Vec3 bestOdSide;
            if ((odSideLeft - leadShip.position).LengthSq() < (odSideRight - leadShip.position).LengthSq())
            {
                bestOdSide = new Vec3(odSideLeft.x, leadShip.position.y, odSideLeft.z);
                goingToOd = true;
            } else
            {
                bestOdSide = new Vec3(odSideRight.x, leadShip.position.y, odSideRight.z);
                goingToOd = false;
            }

			if (leadShip.SetDestiny (bestOdSide))
				finishExecute = true;

			if (dist <= squadron.minRange) {
				finishExecute = true;
			}

            return finishExecute;
        }

        public override void OnExit()
        {
          
        }
    }


    /// <summary>
    /// Keeps the lead ship circling the target's lead ship at a radius derived from weapons range
    /// while every ship turns its powered side toward the captain's objective. The orbit ends when
    /// the target becomes invalid, leaves the angular window around π, or moves out of weapons
    /// range.
    /// </summary>
    [GameDataAttribute]
    public class TacticalSquadronManeuverFlankOrbit : TacticalSquadronManeuver
    {
        public float supportRangeFactor;
        /// <summary>
        /// Width of the window for the end test: Execute keeps going only while the yaw from the
        /// target to the lead ship stays within OMEGA/2 of π.
        /// </summary>
        public float OMEGA = 2.2046266f;

        /// <summary>
        /// When true, the tangent offset is negated, so the orbit runs the other way.
        /// </summary>
        public bool invertRotation;
        public bool goingOut;

        public bool turnToRight;
        public float powerFullAngle;

        public TacticalSquadronManeuverFlankOrbit()
            : base()
        {
        }

        public TacticalSquadronManeuverFlankOrbit(TacticalSquadron squadron, TacticalSquadron target)
            : base(squadron, target)
        { }

        public override void OnEnter()
        {
            TacticalShip leadShip = squadron.leadShip;
            // The factor grows by 0.1 per hull class: hullClass 2 gives 0.5.
            supportRangeFactor = 0.3f + (0.1f * leadShip.blueprint.hull.hullClass);

			// Any other powerSide leaves powerFullAngle unchanged.
			switch (leadShip.powerSide) {
			case TacticalShip.Side.Sides:
				powerFullAngle = (Mathf.PI * 0.5f);
				break;
			case TacticalShip.Side.Rear:
				powerFullAngle = (Mathf.PI * 1.0f);
				break;
            }

            Rot2 angleTo = TacticalHelpers.AngleTo(leadShip.position, target.leadShip.position);

            Rot2 left = angleTo;
            left.yaw = left.yaw - (Mathf.PI * 0.5f);

            Rot2 right = angleTo;
            right.yaw = right.yaw + (Mathf.PI * 0.5f);

            float leftDiff = Math.Abs(leadShip.rotation.yaw - left.yaw);
            float rightDiff = Math.Abs(leadShip.rotation.yaw - right.yaw);

            if (rightDiff > leftDiff)
            {
                turnToRight = true;
            }
            else
            {
                turnToRight = false;
            }

            if (squadron.navigationNotes.ContainsKey("goingToOd"))
            {
                // Inverts when ApproachToFlankPosition chose the π + OMEGA/2 side (note "False");
                // with no note, invertRotation keeps its current value, and note text other than
                // true or false makes Boolean.Parse throw.
                invertRotation = !Boolean.Parse(squadron.navigationNotes["goingToOd"]);
            }

        }
        /// <summary>
        /// Same checks as FighterGroupAdvance, and in addition a structure hull or a target lead
        /// ship moving at 0.01 or slower makes the orbit invalid, the reverse of the speed test in
        /// OrbitFireSupport.
        /// </summary>
        public bool IsStillValid()
        {

            if (target == null)
            {
                return false;
            }

            if (target.leadShip == null || target.leadShip.HasState(TacticalObject.State.Untargeteable))
            {
                return false;
            }

            if (target.leadShip.blueprint.hull.isStructure || target.leadShip.velocity.Length() <= 0.01f)
            {
                return false;
            }

            if (target.ships.Count > 0)
                return true;

            return false;
        }

        public override bool Execute(float deltaTime)
        {
            if (!IsStillValid())
            {
                finishExecute = true;
                return finishExecute;
            }

            TacticalShip leadShip = squadron.leadShip;
            TacticalShip otherLeadShip = target.leadShip;

			Vec3 vectorRelativeSpace = otherLeadShip.position - leadShip.position;
			float dist = vectorRelativeSpace.Length();
			// Example: an effective range of 50 and a factor of 0.5 give 20; the desired radius is
			// this value, or the current distance if the ship is already closer.
			float supportFactor = leadShip.weaponsEffectiveRange* supportRangeFactor - 5.0f;
			float distToDesired = 0;

			if (dist > supportFactor)
				distToDesired = supportFactor;
			else
				distToDesired = dist;

            // Skipped when the ships nearly coincide (squared distance 0.1 or less), which keeps
            // the division below away from a near-zero length.
            if (vectorRelativeSpace.LengthSq() > 0.1f)
            {
                Vec3 normalizedVector = (vectorRelativeSpace / vectorRelativeSpace.Length());
                Vec3 enemyDestination = (normalizedVector * distToDesired);
                // itemDestination is the part of the separation beyond the desired radius; moving
                // by it puts the ship on the circle around the target.
                Vec3 itemDestination = (vectorRelativeSpace - enemyDestination);

                // (z, y, −x) turns the radius vector a quarter turn about the vertical axis to
                // give the tangent step; for example, (1, 0, 0) becomes (0, 0, −1).
                Vec3 rotatedVector = new Vec3(enemyDestination.z, enemyDestination.y, -enemyDestination.x);

                if (invertRotation)
                    rotatedVector *= -1;

                Vec3 truelyRotatedVector = (itemDestination + rotatedVector);
                // The desired point is the ship's own position plus the gap to the circle plus the
                // tangent step, so the ship moves along the orbit instead of toward the target.
                Vec3 desiredPosition = truelyRotatedVector + leadShip.position;

				leadShip.SetDestiny(desiredPosition);
            }

            // Stays at the world origin when the captain has no objective.
            Vec3 centerToLook = Vec3.zero;

            if (leadShip.captain.captainObjective != null)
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

                Rot2 angleTo = new Rot2 ();

				// Ships powered on the sides pick whichever broadside, heading minus or plus a
				// quarter turn, needs the smaller turn to face the look point.
				if (leadShip.powerSide == TacticalShip.Side.Sides) {

					Rot2 delta1 = TacticalHelpers.DeltaAngleTo (ship.position, ship.rotation - new Rot2 ((Mathf.PI * 0.5f), 0.0f), centerToLook);
					Rot2 delta2 = TacticalHelpers.DeltaAngleTo (ship.position, ship.rotation + new Rot2 ((Mathf.PI * 0.5f), 0.0f), centerToLook);

					if (Math.Abs (delta1.yaw) < Math.Abs (delta2.yaw)) {
						angleTo = ship.rotation + delta1;
					} else {
						angleTo = ship.rotation + delta2;
					}
				} else {
					// Other ships turn so that the direction powerFullAngle from their heading
					// faces the look point.
					angleTo = ship.rotation + TacticalHelpers.DeltaAngleTo (ship.position, ship.rotation - new Rot2(powerFullAngle, 0.0f), centerToLook);
				}
				
                // Pitch is zeroed so that desiredRot turns ships in yaw only.
                angleTo.pitch = 0;
                ship.desiredRot = angleTo;
            }

            float targetAngle;
            Rot2 deltaAngle = TacticalHelpers.DeltaAngleTo(otherLeadShip, leadShip);
            targetAngle = deltaAngle.yaw;

            targetAngle += Mathf.PI*2;
            targetAngle %= Mathf.PI*2;

            // Uses the same wrap to [0, 2π) as ApproachToFlankPosition; leaving the π ± OMEGA/2
            // window ends the orbit.
            if(!(targetAngle > (Mathf.PI-OMEGA*0.5f) && targetAngle < (Mathf.PI+OMEGA*0.5f)))
				finishExecute = true;
			
        

			// Going past full weapons range also ends the orbit, even though the desired radius is
			// smaller than that range.
			if (dist > leadShip.weaponsEffectiveRange) {
				finishExecute = true;
			}

            return finishExecute;
        }

        /// <summary>
        /// Clears every ship's desiredRot and removes the note, so a later approach can record a
        /// new side.
        /// </summary>
        public override void OnExit()
        {
            foreach (TacticalShip ship in squadron.ships)
            {
                ship.desiredRot = null;
            }

            if (squadron.navigationNotes.ContainsKey("goingToOd"))
            {
                squadron.navigationNotes.Remove("goingToOd");
            }
        }
    }

}
