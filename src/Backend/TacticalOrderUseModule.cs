/*
 * A squadron order that fires a special module at either a point or a ship. OnEnter picks a ship
 * able to use the module. If the module is not singular, every ship in the squadron fires once
 * when its own ready module has the target in range, and the order completes when every ship has
 * fired. Otherwise only the chosen ship fires, and the order completes when FireAt succeeds. Ship
 * targets are stored by ID and resolved in SetOwner; instant modules make the order a priority.
 */
using System;
using Backend;
using Backend.Fleets;
using Rewired;
using System.Collections.Generic;
using System.Linq;
using GameCore.Utils;

namespace Backend
{
	namespace Tactical
	{
		[GameData]
		public class TacticalOrderUseModule : TacticalSquadronOrder
		{
			public string moduleKey;
			public Vec3 targetPos;
			List<TacticalShip> shipsFiring = new List<TacticalShip>();
			TacticalShip shipFiring;
			TacticalShip.WeaponState weaponStateToUse;
			HashSet<TacticalShip> shipsDone = new HashSet<TacticalShip>();
			bool isInstant;
			/// <summary>
			/// The target is kept as an ID so SetOwner can resolve it from the owning squadron's
			/// battlefield.
			/// </summary>
			int? targetID;
			TacticalShip target;

			public TacticalOrderUseModule() : base()
			{

			}

			public TacticalOrderUseModule(TacticalSquadron squadron, ShipModule module) : this(squadron, module, Vec3.zero)
			{
				
			}

			public TacticalOrderUseModule(TacticalSquadron squadron, ShipModule module, Vec3 targetPos) : base(squadron)
			{
				this.moduleKey = module.key;
				this.targetPos = targetPos;
				this.isInstant = module.isInstant;
			}

			public TacticalOrderUseModule(TacticalSquadron squadron, ShipModule module, TacticalShip target) : base(squadron)
			{
				this.moduleKey = module.key;
				this.targetID = target.ID;
				this.isInstant = module.isInstant;
			}

			public override void SetOwner(TacticalSquadron owner)
			{
				base.SetOwner(owner);

				if (targetID.HasValue)
					target = Squadron.battlefield.GetObject<TacticalShip>(targetID.Value);
			}

			public override bool IsFreeToEngage()
			{
				return true;
			}

			public override void OnEnter()
			{
				// If no ship can use the module, shipFiring stays null and Run reports the order
				// finished at once.
				shipFiring = squadron.GetShipToUseModule(moduleKey, out weaponStateToUse);
				if (shipFiring != null)
				{
					if (!weaponStateToUse.weaponSlot.module.singularShip)
					{ 
						// All squadron ships are added, including the one picked above.
						shipsFiring.AddRange(squadron.ships);
					}

					if (weaponStateToUse.Module.key == "shipmodule_ramming")
					{
						// Ramming ships enter PreRamming as soon as the order starts.
						shipsFiring.ForEach(s => s.AssignState(TacticalObject.State.PreRamming));
					}
				}

				targetPos = squadron.battlefield.ClampPos(targetPos);
			}

			/// <summary>
			/// Advances on every GetTarget call; with 3 ships in the target's squadron, successive
			/// shots go to indices 0, 1, 2, 0.
			/// </summary>
			int lastTargetIdx = 0;

			private TacticalShip GetTarget()
			{
				int numberOfColatteralShips = target.ownerSquadron.ships.Count;
				// An empty squadron falls back to the target ship itself.
				if (numberOfColatteralShips == 0)
					return target;
				else
					return target.ownerSquadron.ships[lastTargetIdx++ % numberOfColatteralShips];
			}

			public override bool Run(float deltaTime)
			{
				bool result = false;

				if (shipFiring == null)
					return true;

				// A ship target's moving position keeps replacing the aim point, clamped to the
				// battlefield.
				if (target != null)
					targetPos = squadron.battlefield.ClampPos(target.position);

				if (!weaponStateToUse.weaponSlot.module.singularShip)
				{
					foreach (TacticalShip ship in shipsFiring)
					{
						if (shipsDone.Contains(ship))
							continue;

						var state = ship.specialModules.Find(p => p.weaponSlot.module.key == moduleKey && p.ReadyToFire());
						
						// Ramming uses the ship's dedicated ramming state instead of searching its
						// special modules.
						if (moduleKey == "shipmodule_ramming")
							state = ship.rammingWeaponState;
							
						if (state != null && CheckRange(ship, state))
						{
							if (target != null)
								state.FireAt(GetTarget());
							else
								state.FireAt(targetPos);

							shipsDone.Add(ship);
						}
					}

					// Completion compares against the current squadron size, so a ship that never
					// gets ready or in range keeps the order running.
					result = (shipsDone.Count == squadron.ships.Count);
				}
				else
				{
					if (shipFiring != null)
					{
						if (CheckRange(shipFiring, weaponStateToUse))
						{
							if (target != null)
								result = weaponStateToUse.FireAt(target);
							else
								result = weaponStateToUse.FireAt(targetPos);
						}
					}
				}

				return result;
			}

			public override bool IsPriorityOrder()
			{
				return isInstant;
			}

			/// <summary>
			/// A module aimed at a ship waits until that ship is in its range and arc; a module aimed
			/// at a point (ramming, jumps) limits the point itself.
			/// </summary>
			private bool CheckRange(TacticalShip ship, TacticalShip.WeaponState state)
			{
				return target == null || state.IsWeaponInRange(target);
			}
		}
	}
}
