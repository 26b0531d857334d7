/*
 * A projectile that flies to a fixed point and, once SetDestiny reports it has arrived, holds an
 * anticloak field there until the weapon's duration runs out. Each frame at the point it diffs the
 * enemy ships inside the splash radius against the ships it already tracks, setting or clearing
 * their anticloaked flag and dispatching a MessageTacticalOnAnticloaked for each change. On
 * impact, every ship still tracked loses the flag. The message class only wraps the affected ship.
 */
using System;
using System.Linq;
using Backend;
using Backend.Fleets;

namespace Backend
{
	namespace Tactical
	{
		[GameData]
		public class TacticalAnticloakingDevice : TacticalProjectile
		{
			/// <summary>
			/// Ships currently flagged by this field; membership decides whether a ship in range is
			/// new or already handled.
			/// </summary>
			System.Collections.Generic.HashSet<TacticalObject> affectedObjects = new System.Collections.Generic.HashSet<TacticalObject>();
			public bool onDestiny;
			GameCore.Utils.Vec3 destiny;
			float time;

			public TacticalAnticloakingDevice() : base()
			{
			}
			
			public TacticalAnticloakingDevice(TacticalObject owner, WeaponSlot weapon, GameCore.Utils.Vec3 targetPos) : base(weapon, owner)
			{
				this.destiny = targetPos;
			}

			protected override void PreTravelingSetup()
			{
				base.PreTravelingSetup();
				rotation = TacticalHelpers.AngleTo(this, destiny);
                // The velocity points along the rotation toward the destination at full speed.
                velocity = (GameCore.Utils.Vec3.forward * maxVelocity) * rotation;
			}
			
			public override void Update(float deltaTime)
            {
				if(SetDestiny(destiny))
				{
					onDestiny = true;
					
					// Time accumulates only while the projectile sits at its destination, so
					// travel time does not consume the duration.
					time += deltaTime;
					if(time >= weapon.WeaponType.duration)
					{
						DoImpact(null);
						return;
					}
					
					var ships = battlefield.grid.GetEnemyShipsOnRadio(this, weapon.WeaponType.splashArea);
					// The loop below removes from affectedObjects, so it walks this copy; removing
					// from a HashSet while enumerating it throws.
					var unaffectedObjects = affectedObjects.ToList();
					
					// Removes units no longer affected
					foreach (var unit in unaffectedObjects)
					{
						if (!ships.Contains(unit))
						{
							(unit as TacticalShip).anticloaked = false;
							affectedObjects.Remove(unit);
                            // The same message is sent when a ship leaves the field as when it
                            // enters, after the flag has already changed.
                            unit.battlefield.universe.DispatchMessage(new MessageTacticalOnAnticloaked(unit as TacticalShip));
						}	
					}
					
					// Adds new units
                    foreach (var ship in ships)
					{
                        // Ships already tracked are skipped, so a message goes out only when a
                        // ship first enters.
                        if (affectedObjects.Contains(ship))
                            continue;
                        
                        (ship as TacticalShip).anticloaked = true;
						affectedObjects.Add(ship);
                        ship.battlefield.universe.DispatchMessage(new MessageTacticalOnAnticloaked(ship as TacticalShip));
					}
				}
			}
			
			public override void OnStateChanged(ProjectileState state)
			{
				base.OnStateChanged(state);

				// Impact ends the field: every ship still in the set is un-flagged here.
				if (state == ProjectileState.Impacted)
				{
					foreach (var unit in affectedObjects)
					{
						(unit as TacticalShip).anticloaked = false;
					}
				}
			}
		}

        public class MessageTacticalOnAnticloaked : MessageTacticalSpecialModule
        {
            public MessageTacticalOnAnticloaked(TacticalShip ship) : base(ship)
            {
            }
        }
	}
}
