/*
 * An order that makes a squadron escort another. It drives toward the guarded squadron's formation
 * centre, and once within APPROACH_DISTANCE it switches to the defensive formation and holds
 * position relative to its lead ship. OnEnter saves the original formation, which is restored
 * whenever the squadron drops back to approaching or the order exits.
 */
using UnityEngine;
using GameCore.Utils;
using Backend.Fleets;

namespace Backend.Tactical
{
	[GameData()]
	public class TacticalOrderDefend : TacticalOrderTarget
	{
		public const string DEFENSIVE_FORMATION = "formation_defensive";

		public enum State
		{
			Approaching,
			Escort
		}
		public State state;
		public TacticalFormationType oldFormation;
		public bool changedFormation;

		public float APPROACH_DISTANCE = 15f;

		public TacticalOrderDefend() : base()
		{
		}

		public TacticalOrderDefend(TacticalSquadron targetSquadron) : base(null)
		{
			this.targetID = targetSquadron.leadShip.ID;
		}

		public TacticalOrderDefend(TacticalSquadron squadron, TacticalSquadron targetSquadron) : base(squadron, null)
		{
			this.targetID = targetSquadron.ID;
		}

		public override void OnEnter()
		{
			squadron.AssignSquadObjectives (null);
			squadron.isFreeToEngage = false;
			squadron.squadronDefended = target;
			oldFormation = squadron.currentFormation;
		}

		public override void OnExit (bool orderOverride = false)
		{
			if (changedFormation) {
				//restore formation
				squadron.CreateFormation (oldFormation, true);
			}
			squadron.squadronDefended = null;
		}

		/// <summary>
		/// The order ends once the defended squadron has no ships left.
		/// </summary>
		public override bool IsStillValid()
		{
			return (target.ships.Count > 0);
		}

		public override bool Run(float deltaTime)
		{
			if (!IsStillValid()) {
				return true;
			}

			TacticalShip myShip = squadron.leadShip;
			TacticalShip targetShip = target.leadShip;
			// The state is recomputed every tick, so drifting beyond 15 units flips it back to
			// approaching and restores the old formation.
			float targetDistance = (targetShip.position - myShip.position).Length();
			if (targetDistance < APPROACH_DISTANCE) {
				state = State.Escort;
			} else {
				state = State.Approaching;
			}

            Vec2 formationCenter = target.formationBox.GetCenter ();
            // The formation box centre (x, y) maps to world (x, 0, y), offset from the target's
            // lead ship position.
            Vec3 basePosition = new Vec3(formationCenter.x, 0f, formationCenter.y) + targetShip.position;
			if (state == State.Approaching) {
				if (changedFormation) {
					changedFormation = false;
					myShip.ownerSquadron.CreateFormation (oldFormation, true);
				}

				myShip.SetDestiny (basePosition);
			} else {
				if (!changedFormation) {
					changedFormation = true;
					squadron.CreateFormation (SerializedData<TacticalFormationType>.Get(DEFENSIVE_FORMATION), true);				
				}

				// A stopped lead holds its squadron offset; otherwise it steers to the lead's
				// target position plus its relative offset rotated by objectiveRotation.
				if (squadron.leadShip.stop) {
					myShip.SetDestiny (myShip.GetSquadronOffset());
				} else {
                    Vec3 aux = squadron.leadShip.targetPos;
					Vec3 offset = squadron.GetRelativeSquadronOffset (myShip);
					myShip.SetDestiny (aux + offset * squadron.leadShip.objectiveRotation, 1.5f);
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
