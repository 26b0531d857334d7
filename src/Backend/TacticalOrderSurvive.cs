/*
 * An evasive squadron order that never completes and never engages. Every 5 seconds it picks a
 * random point in a 100-unit square centred on the origin. When any ship has incoming potential
 * damage, the lead ship heads 10 units along the direction to that ship's attacker offset by 80
 * degrees, or to the random point when no attacker is known.
 */
using System;
using Backend;
using GameCore.Utils;
using Rewired;

namespace Backend
{
	namespace Tactical
	{
		[GameData]
		public class TacticalOrderSurvive : TacticalSquadronOrder
		{
			private const float RANDOM_POS_SELECT_TIME = 5f;

			public Vec3 randomPos;
			public float randomPosTimer;

			public TacticalOrderSurvive() : base()
			{
			}

			public override void OnEnter()
			{
			}

			public override bool Run(float deltaTime)
			{
				randomPosTimer -= deltaTime;
				if (randomPosTimer < 0f)
				{
					randomPosTimer = RANDOM_POS_SELECT_TIME;
					// A random value of 0.5 maps to 0, so each coordinate spans -50 to 50 around
					// the origin.
					randomPos.x = Squadron.battlefield.GetRandomFloat() * 100 - 50;
					randomPos.y = Squadron.battlefield.GetRandomFloat() * 100 - 50;
				}

				bool isAttacking = false;
				TacticalShip attacker = null;
				
				// Only the first ship found under threat decides the attacker.
				foreach(TacticalShip s in Squadron.ships)
				{
					if (s.incomingPotentialDamage > 0f)
					{
						isAttacking = true;
						attacker = s.GetAttacker();
						break;
					}
				}

				if (isAttacking)
				{
					Vec3 destiny;
					if (attacker != null)
						destiny = Squadron.leadShip.position + Vec3.forward * 10f * (new Rot2(attacker.position - Squadron.leadShip.position) + new Rot2(80f * (float)(System.Math.PI / 180f), 0f));
					else
						destiny = randomPos;

					Squadron.leadShip.SetDestiny(destiny);
				}

				return false;
			}

			public override bool IsFreeToEngage()
			{
				return false;
			}
		}
	}
}
