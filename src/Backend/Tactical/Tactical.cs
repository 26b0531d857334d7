/*
 * Defines the data carried through a tactical battle and the objects living in it. Action classes
 * package player and simulation messages, each copying its input lists into its own fields. Orders
 * travel either in a TacticalOrderEnvelope or inside an ActionTacticalUserOrder. A TacticalFaction
 * groups TaskForces, and each TaskForce turns fleets into TacticalShips and reports per-ship
 * results when combat ends. Asteroid obstacles move, collide, take damage and split into smaller
 * asteroids, while nebulae are sized once and then stay inert; every tactical object registers
 * itself with its Battlefield when it is built.
 */
using Backend.Civilizations;
using Backend.Core;
using Backend.Fleets;
using Backend.Galaxy;
using GameCore;
using GameCore.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using static Backend.Tactical.TurnEvent;

namespace Backend.Tactical
{
#region ACTIONS
	#region TACTICAL

	[GameData]
	public class ActionTacticalBattleEnded : ActionTacticalBase
	{
		/// <summary>
		/// Civilization index of the player the battle ended for, set only by the one-argument
		/// constructor.
		/// </summary>
		public int playerCiv;

		/// <summary>
		/// Leaves every field at its default; only the other constructor passes an ActionType to
		/// the base.
		/// </summary>
		public ActionTacticalBattleEnded()
		{
		}

		public ActionTacticalBattleEnded(int playerCiv) : base(ActionType.TacticalBattleEnded)
		{
			this.playerCiv = playerCiv;
		}
	}

	[GameData]
	public class ActionTacticalCreateSquadronFormation : ActionTacticalBase
	{
		public string formationKey;
		public int squadronID;

		public ActionTacticalCreateSquadronFormation()
		{
		}

		public ActionTacticalCreateSquadronFormation(int squadronID, string formationKey) : base(ActionType.TacticalCreateSquadronFormation)
		{
			// Marks the action as immediate, a flag shared only with IntroEnded and Step in this
			// code.
			immediate = true;
			this.squadronID = squadronID;
			this.formationKey = formationKey;
		}
	}

	[GameData]
	public class ActionTacticalDeployEnded : ActionTacticalBase
	{
		public Dictionary<int, Vec3> positions = new Dictionary<int, Vec3>();

		public ActionTacticalDeployEnded()
		{
		}

		/// <summary>
		/// Keys are copied one by one into this action's own dictionary, so later edits to the
		/// caller's dictionary don't reach the action; a null argument throws on Keys.
		/// </summary>
		public ActionTacticalDeployEnded(Dictionary<int, Vec3> positions) : base(ActionType.TacticalDeployEnded)
		{
			foreach(int index in positions.Keys)
			{
				this.positions.Add(index, positions[index]);
			}
		}
	}

	[GameData]
	public class ActionTacticalEndSimulated : ActionTacticalBase
	{
		public ActionTacticalEndSimulated() : base(ActionType.TacticalEndSimulated)
		{
		}
	}

	[GameData]
	public class ActionTacticalIntroEnded : ActionTacticalBase
	{
		public bool admiralAIEnabled;

		public ActionTacticalIntroEnded()
		{
		}

		public ActionTacticalIntroEnded(bool admiralAIEnabled) : base(ActionType.TacticalIntroEnded)
		{
			immediate = true;
			this.admiralAIEnabled = admiralAIEnabled;
		}
	}

	[GameData]
	public class ActionTacticalJoinSquadron : ActionTacticalBase
	{
		public int squadronID;
		public int squadronToJoinID;

		public ActionTacticalJoinSquadron()
		{
		}

		public ActionTacticalJoinSquadron(int squadronID, int squadronToJoinID) : base(ActionType.TacticalJoinSquadron)
		{
			this.squadronID = squadronID;
			this.squadronToJoinID = squadronToJoinID;
		}
	}

	[GameData]
	public class ActionTacticalShipSetup : ActionTacticalBase
	{
		public Vec3 hullBoundsSize;
		public Vec3 hullOffset;

		public Vec3 shieldBoundsSize;
		public Vec3 shieldOffset;
		public int shipID;
		/// <summary>
		/// Filled with AddRange in the constructor, so a null list argument throws
		/// ArgumentNullException.
		/// </summary>
		public List<Vec3> weaponSidesFirePoints = new List<Vec3>();

		public ActionTacticalShipSetup()
		{
		}

		public ActionTacticalShipSetup(int shipID, List<Vec3> weaponSidesFirePoints, Vec3 shieldBoundsSize,
			Vec3 shieldOffset, Vec3 hullBoundsSize, Vec3 hullOffset) : base(ActionType.TacticalShipSetup)
		{
			this.shipID = shipID;
			this.weaponSidesFirePoints.AddRange(weaponSidesFirePoints);
			this.shieldBoundsSize = shieldBoundsSize;
			this.shieldOffset = shieldOffset;
			this.hullBoundsSize = hullBoundsSize;
			this.hullOffset = hullOffset;
		}
	}

	[GameData]
	public class ActionTacticalShipUpdate : ActionTacticalBase
	{
		public Vec3 hullBoundsSize;
		public Vec3 hullOffset;

		public Vec3 shieldBoundsSize;
		public Vec3 shieldOffset;
		public int shipID;
		public List<Vec3> weaponSidesFirePoints = new List<Vec3>();

		public ActionTacticalShipUpdate()
		{
		}

		/// <summary>
		/// Unlike ShipSetup, only the ship ID and fire points are filled; the bounds and offsets
		/// stay at their defaults.
		/// </summary>
		public ActionTacticalShipUpdate(int shipID, List<Vec3> weaponSidesFirePoints) : base(ActionType
			.TacticalShipUpdate)
		{
			this.shipID = shipID;
			this.weaponSidesFirePoints.AddRange(weaponSidesFirePoints);
		}
	}

	[GameData]
	public class ActionTacticalSimulatedTimeout : ActionTacticalBase
	{
		public ActionTacticalSimulatedTimeout() : base(ActionType.TacticalSimulatedTimeOut)
		{
		}
	}

	[GameData]
	public class ActionTacticalSplitSquadron : ActionTacticalBase
	{
		public List<int> shipIDs = new List<int>();
		public int squadronID;

		public ActionTacticalSplitSquadron()
		{
		}

		public ActionTacticalSplitSquadron(int squadronID) : base(ActionType.TacticalSplitSquadron)
		{
			this.squadronID = squadronID;
		}

		/// <summary>
		/// Chains to the single-ID constructor for the ActionType, then appends the ship IDs; the
		/// shorter form leaves shipIDs empty.
		/// </summary>
		public ActionTacticalSplitSquadron(int squadronID, List<int> shipIDs) : this(squadronID)
		{
			this.shipIDs.AddRange(shipIDs);
		}
	}

	[GameData]
	public class ActionTacticalStep : ActionTacticalBase
	{
		public List<TacticalOrderEnvelope> orders = new List<TacticalOrderEnvelope>();

		public List<TurnEvent> events = new List<TurnEvent>();

		public ActionTacticalStep()
		{
		}

		/// <summary>
		/// Copies both lists and marks the step as both immediate and broadcast, the only action
		/// here that sets both flags.
		/// </summary>
		public ActionTacticalStep(List<TacticalOrderEnvelope> orders, List<TurnEvent> events) : base(ActionType
			.TacticalStep)
		{
			this.orders.AddRange(orders);
			this.events.AddRange(events);
			immediate = true;
			broadcast = true;
		}
	}

	[GameData]
	public class TacticalOrderEnvelope : IOrderContainer
	{
		public bool isAdmiralOrder;

		public bool isUserOrder;

		public TacticalOrder order;

		public TacticalOrderEnvelope()
		{
		}

		/// <summary>
		/// Both flags default to false, so an envelope built with just an order counts as neither
		/// an admiral nor a user order.
		/// </summary>
		public TacticalOrderEnvelope(TacticalOrder order, bool isAdmiralOrder = false, bool isUserOrder = false)
		{
			this.order = order;
			this.isAdmiralOrder = isAdmiralOrder;
			this.isUserOrder = isUserOrder;
		}

		public bool IsUserOrder()
		{
			return isUserOrder;
		}

		public bool IsAdmiralOrder()
		{
			return isAdmiralOrder;
		}

		public TacticalOrder GetOrder()
		{
			return order;
		}

		/// <summary>
		/// Uses a direct cast, so asking for the wrong subclass throws InvalidCastException, while
		/// a null order comes back as null.
		/// </summary>
		public T GetOrder<T>() where T : TacticalOrder
		{
			return (T) order;
		}
	}

	[GameData]
	public class TurnEvent
	{
		public float payload;

		public Type type;

		/// <summary>
		/// Not set by either constructor, so it stays 0 unless assigned afterwards.
		/// </summary>
		public int turn;

		public TurnEvent()
		{
		}

		/// <summary>
		/// The payload defaults to 0 when a type needs no value.
		/// </summary>
		public TurnEvent(Type type, float payload = 0f)
		{
			this.type = type;
			this.payload = payload;
		}

		public enum Type
		{
			TIME_COMPRESSION,
			FALLBACK_SIMULATED
		}
	}

	[GameData]
	public class ActionTacticalStepDone : ActionTacticalBase
	{
		public ActionTacticalStepDone() : base(ActionType.TacticalStepDone)
		{
			// Explicitly clears the broadcast flag, in contrast to ActionTacticalStep which sets
			// it.
			broadcast = false;
		}
	}

	[GameData]
	public class ActionTacticalTimeCompression : ActionTacticalBase
	{
		public float compression;

		public ActionTacticalTimeCompression()
		{
		}

		public ActionTacticalTimeCompression(float compression) : base(ActionType.TacticalTimeCompression)
		{
			this.compression = compression;
		}
	}

	[GameData]
	public class ActionTacticalUserOrder : ActionTacticalBase, IOrderContainer
	{
		public TacticalOrder order;

		public List<int> ships = new List<int>();

		public ActionTacticalUserOrder()
		{
		}

		/// <summary>
		/// The enqueue flag is stored only when the order is a TacticalSquadronOrder; for any other
		/// order type it is dropped.
		/// </summary>
		public ActionTacticalUserOrder(List<int> ships, TacticalOrder order, bool enqueue) : base(ActionType
			.TacticalUserOrder)
		{
			this.ships.AddRange(ships);
			this.order = order;

			if (this.order is TacticalSquadronOrder squadronOrder)
				squadronOrder.enqueue = enqueue;
		}

		public TacticalOrder GetOrder()
		{
			return order;
		}

		/// <summary>
		/// Always true and IsAdmiralOrder always false, whatever the flags on the wrapped order
		/// say.
		/// </summary>
		public bool IsUserOrder()
		{
			return true;
		}

		public bool IsAdmiralOrder()
		{
			return false;
		}
	}

	#endregion
#endregion

#region ORDERS
	#region TACTICAL
	[GameData]
	public abstract class TacticalOrder
	{
		/// <summary>
		/// Both flags default to false and are not set by any constructor shown.
		/// </summary>
		public bool isAdmiralOrder;

		public bool isUserOrder;

		public TacticalOrder()
		{
		}

		public bool IsUserOrder()
		{
			return isUserOrder;
		}

		public bool IsAdmiralOrder()
		{
			return isAdmiralOrder;
		}

	}

	[GameData]
	public abstract class TacticalSquadronOrder : TacticalOrder
	{
		public bool enqueue;

		public bool finishOrder;

		public int squadronID;

		/// <summary>
		/// Marked NonSerialized, so after deserialization only squadronID remains and Squadron
		/// returns null until SetOwner is called again.
		/// </summary>
		[NonSerialized] protected TacticalSquadron squadron;

		public TacticalSquadronOrder()
		{
			enqueue = false;
		}

		/// <summary>
		/// With a null squadron, squadronID keeps its default of 0 and the owner reference stays
		/// unset.
		/// </summary>
		public TacticalSquadronOrder(TacticalSquadron squadron)
		{
			if(squadron != null)
				squadronID = squadron.ID;
		}

		public TacticalSquadron Squadron => squadron;

		public virtual void SetOwner(TacticalSquadron owner)
		{
			squadron = owner;
		}

		public abstract bool Run(float deltaTime);

		public virtual void OnEnter()
		{
		}

		public virtual void OnExit(bool orderOverride = false)
		{
		}

		public virtual bool IsPriorityOrder()
		{
			return false;
		}

		public virtual bool IsUnique()
		{
			return false;
		}

		public virtual Vec3 GetObjectivePosition()
		{
			return Vec3.zero;
		}

		public virtual Vec3 GetFinalPosition()
		{
			return Vec3.zero;
		}

		/// <summary>
		/// Only raises finishOrder; the order does no other cleanup here.
		/// </summary>
		public virtual void LeaveOrder()
		{
			finishOrder = true;
		}

		public abstract bool IsFreeToEngage();
	}

	#endregion

	#region TACTICAL AMOEBA
	#endregion

	#region ASTEROID
	[GameData]
	[Serializable]
	public class TacticalObstacle : TacticalObject
	{
		public TacticalObject hitAgainst;

		/// <summary>
		/// Stays -1 for an obstacle placed directly and holds the parent's ID for fragments made in
		/// BreakInto.
		/// </summary>
		public int creatorID = -1;

		public Vec3 finalVisualScale;
		public float hp;

		public TacticalObstacleType type;

		public TacticalObstacle()
		{
		}

		public TacticalObstacle(Battlefield battlefield, TacticalObstacleType type) : base(battlefield)
		{
			this.type = type;
			AssignPhysicalProperties();
		}

		public override void AssignPhysicalProperties()
		{
			hp = type.hp;

			// Each axis gets its own factor of 0.75 plus half a random float, so for a random
			// float in 0..1 every axis lies between 0.75 and 1.25 times visualScale.
			finalVisualScale = new Vec3(0.75f + battlefield.GetRandomFloat() * 0.5f,
							 0.75f + battlefield.GetRandomFloat() * 0.5f,
							 0.75f + battlefield.GetRandomFloat() * 0.5f) *
							type.visualScale;

			// The collision sizes use type.visualScale only, not the random per-axis factors, so
			// two asteroids of one type always collide at the same distance.
			longValue = type.tacticalLong * type.visualScale;

			tallValue = type.tacticalTall * type.visualScale;

			wideValue = type.tacticalWide * type.visualScale;

			friction = type.friction;

			physicsType = PhysicsType.Friction;

			CalculateAvoidBox(1.0f, 1.1f);

			base.AssignPhysicalProperties();
		}

		public override void Process(float deltaTime)
		{
			// Ignored or destroyed obstacles neither move nor check for hits.
			if(HasState(State.IgnoreProcess))
				return;

			if(HasState(State.Destroyed))
				return;

			base.Process(deltaTime);

			//Check asteroid collision
			if(velocity.Length() > 0.1f)
			{
				for(int j = 0; j < battlefield.tacticalObstacles.Count; j++)
				{
					TacticalObstacle a = battlefield.tacticalObstacles[j];
					// Skips every obstacle sharing this creatorID, which covers itself, its
					// sibling fragments, and between two unbroken asteroids (both -1) every pair.
					if(creatorID == a.creatorID)
						continue;

					Vec3 d = position - a.position;
					// Hit when centers are closer than half the summed widths, e.g. widths 4 and 6
					// collide below a distance of 5; both are destroyed and the method returns at
					// the first hit.
					if(d.Length() < (a.wideValue + wideValue) / 2.0f)
					{
						hitAgainst = a;
						OnDestroyed();
						a.OnDestroyed();
						return;
					}
				}

				for(int q = 0; q < battlefield.squadrons.Count; q++)
				{
					TacticalSquadron b = battlefield.squadrons[q];
					for(int j = 0; j < b.ships.Count; j++)
					{
						TacticalShip a = b.ships[j];

						// Ships are hit when closer than 0.3 of the summed long values, e.g.
						// lengths 10 and 20 give a threshold of 9.
						if((a.position - position).Length() < (a.longValue + longValue) * 0.3f)
						{
							hitAgainst = a;
							WeaponSlot w;
							WeaponType wt = SerializedData<WeaponType>.Get("weapontype_null");
							// A fresh WeaponType copies key, model and className from the null
							// weapon type, so writing the impact damage leaves the object returned
							// by Get untouched.
							WeaponType wt2 = new WeaponType();
							wt2.key = wt.key;
							wt2.model = wt.model;
							wt2.className = wt.className;
							// Damage scales with hull class ratio, speed and obstacle hp:
							// hullClass 2 against a class 4 hull at speed 3 with hp 10 gives
							// 2/4*3*10 = 15, used as both min and max.
							wt2.minDamage = (float) type.hullClass / a.blueprint.hull.hullClass *
											velocity.Length() * type.hp;
							wt2.maxDamage = wt2.minDamage;
							wt2.shieldPenetration = true;
							ShipModule sm = new ShipModule();
							sm.key = SerializedData<ShipModule>.Get("shipmodule_null").key;
							sm.weaponType = wt2;
							w = new WeaponSlot();
							w.module = sm;

							// The projectile is created against the ship and then the obstacle
							// destroys itself, so one asteroid damages at most one ship.
							new TacticalNullProjectile(this, w, a);

							OnDestroyed();

							return;
						}
					}
				}
			}
		}

		public override DamageResult TakeDamage(TacticalProjectile projectile)
		{
			DamageResult dr = new DamageResult();
			dr.weaponSlot = projectile.weapon;
			dr.attacker = projectile.owner;
			dr.target = this;
			dr.tacticalTarget = this;

			// An already destroyed obstacle returns a result with no damage and does not push it
			// to combatResult.
			if(HasState(State.Destroyed))
				return dr;

			float damage = projectile.Damage;
			dr.incomingDamage = damage;

			// hp may go below zero; e.g. hp 30 hit for 40 ends at -10, counts as destroyed and
			// breaks apart.
			hp -= damage;

			dr.targetDestroyed = hp <= 0;
			// Destroy stuff and skip damage processing
			if(dr.targetDestroyed)
			{
				OnDestroyed();
			}

			battlefield.combatResult.Push(dr);

			return dr;
		}

		public override void OnDestroyed()
		{
			// Breaking runs first, while position and ID are still those of this asteroid, then it
			// is marked destroyed and removed through the base.
			Break(1.0f);
			AssignState(State.Destroyed);
			base.OnDestroyed();
		}

		public void Break(float speedMultiplier = 1.0f)
		{
			// An asteroid of hullClass 3 (the big one) becomes 2–4 medium and 2–4 small pieces, and
			// one of hullClass 2 (the medium) becomes 3–5 small pieces. No other class splits. The upper bound
			// of GetRandomNumber depends on Battlefield and is not shown here.
			if(type.hullClass == 3) //Medium
			{
				BreakInto(SerializedData<TacticalObstacleType>.Get("obstacle_asteroid_medium"),
					battlefield.GetRandomNumber(2, 4), speedMultiplier);
				BreakInto(SerializedData<TacticalObstacleType>.Get("obstacle_asteroid_small"),
					battlefield.GetRandomNumber(2, 4), speedMultiplier);
			}
			else if(type.hullClass == 2) //Small
			{
				BreakInto(SerializedData<TacticalObstacleType>.Get("obstacle_asteroid_small"),
					battlefield.GetRandomNumber(3, 5), speedMultiplier);
			}
		}

		public void BreakInto(TacticalObstacleType t, int parts, float speedMultiplier = 1.0f)
		{
			// Splits Rot2.PI2 into equal gaps and rotates the whole pattern by a random start
			// angle.
			float sepa = Rot2.PI2 / parts;
			float start = Rot2.PI2 * battlefield.GetRandomFloat();

			for(int j = 0; j < parts; j++)
			{
				TacticalObstacle part = new TacticalObstacle(battlefield, t);

				part.creatorID = ID;

				// Each fragment's angle adds a jitter of (random - 0.5) * sepa / 2; for a random
				// float in 0..1 that stays within a quarter gap either side, e.g. 4 parts give
				// gaps of PI2/4 and jitter up to PI2/16.
				Vec3 dir = new Rot2(start + (j * sepa + (battlefield.GetRandomFloat() - 0.5f) * sepa / 2.0f), 0).Direction();
				// Fragments start half their own type's tacticalLong away from the parent center
				// and fly outward along the same direction.
				part.position = position + dir * (t.tacticalLong / 2.0f);
				// Speed is the fragment type's explosionSpeed times a factor between 0.75 and 1.25
				// for a random float in 0..1, times speedMultiplier.
				part.velocity = dir * part.type.explosionSpeed * (0.75f + (float)battlefield.GetRandomFloat() * 0.5f) *
								speedMultiplier;
				part.angularVelocity = new Rot2(battlefield.GetRandomFloat(), battlefield.GetRandomFloat()) *
									   part.type.explosionAngularSpeed *
									   speedMultiplier;
			}
		}
		public override Vec3? GetCollisionOffest()
		{
			return null;
		}

		public override Vec3? GetCollisionBounds()
		{
			return null;
		}
	}

	[GameData]
	public class TacticalFaction
	{
		public List<TaskForce> forces = new List<TaskForce>();

		/// <summary>
		/// Defaults to true, so a faction may retreat unless something clears this.
		/// </summary>
		public bool canRetreat = true;

		public bool wonCombat;
		public TaskForce.BattlefieldSide side;
		public float deploymentWidth;

		public float deploymentHeight;
		public int fleetMissileAvoidance;

		public float beamDefenseLeaderBonus;
		public float shieldRestoriationLeaderBonus;

		public float beamDamageLeaderBonus;
		public float missileDamageLeaderBonus;
		public float weaponMaxDamageLeaderBonus;
		public float specialMissileDamageLeaderBonus;
		public float specialBeamDefenseLeaderBonus;

		public float colonyLeaderBeamAttackBonus;

		public TacticalFaction()
		{
		}

		public TacticalFaction(TaskForce.BattlefieldSide side)
		{
			this.side = side;
		}

		public void AddTaskForce(TaskForce force)
		{
			forces.Add(force);
		}

		public void CombatEnded(ref List<Battlefield.BattleResolutionInfo> resolutions,
			ref List<int> fleetsInvolved)
		{
			for(int i = 0; i < forces.Count; i++)
				forces[i].CombatEnded(ref resolutions, ref fleetsInvolved);
		}

		/// <summary>
		/// Collects destroyed ships from all task forces; a faction that did not win also loses the
		/// civil ships of every fleet its forces were involved with.
		/// </summary>
		public List<Ship> GetDestroyedShips()
		{
			List<Ship> destroyedShips = new List<Ship>();
			for(int i = 0; i < forces.Count; i++)
			{
				destroyedShips.AddRange(forces[i].destroyedShips.Select(s => s.baseShip).ToList());
				if(!wonCombat)
				{
					destroyedShips.AddRange(FleetCombatHelper.GetTacticalCivilShips(forces[i].fleetsInvolved));
				}
			}

			return destroyedShips;
		}

		public List<Ship> GetRetreatedShips()
		{
			List<Ship> retreatedShips = new List<Ship>();
			for(int i = 0; i < forces.Count; i++)
			{
				retreatedShips.AddRange(forces[i].retreatedShips.Select(s => s.baseShip).ToList());
			}

			return retreatedShips;
		}

		/// <summary>
		/// True for a faction with no task forces, since the loop never finds an unready one.
		/// </summary>
		public bool IsReady()
		{
			for(int i = 0; i < forces.Count; i++)
				if(!forces[i].isReady)
					return false;
			return true;
		}
	}

	[GameData]
	public class TaskForce : TacticalObjectBase
	{
		public enum BattlefieldSide
		{
			/// <summary>
			/// Attacker and Defender are 0 and 1 and index the battlefield's per-side lists; Count
			/// is 2, None is -1 and All is 3.
			/// </summary>
			Attacker,
			Defender,

			Count,

			None = -1,
			All = Count + 1
		}

		public TacticalAdmiralAI admiral;

		public TacticalFaction faction;


		public List<Fleet> fleetsInvolved;
		public int gameStepIndex;

		public bool isAIControlled;
		public bool isReady;
		public Civilization owner;

		public List<TacticalShip> ships;
		public List<TacticalSquadron> squads;
		public List<TacticalShip> destroyedShips;
		public List<TacticalShip> retreatedShips;
		public List<ActionTacticalUserOrder> userOrders;
		public List<TacticalOrderEnvelope> orders;

		public NavigationNode battleNode;

		public TacticalProfile profile;

		public bool takeDefensePositions;
		public Vec3 startPoint = new Vec3(0, 0, 0);

		public float maxRowLenght;
		public bool startDeployOnCenter;
		public Vec3 deployOffset = new Vec3(20,0,0);
		public Vec3 deploySize = new Vec3(70, 40, 0);

		public Vec3 separationFactor = new Vec3(20,0,0);
		public bool forceAutocast;
		public float starbaseBackOffset = 35;
		public float totalHull;

		public TaskForce()
		{
		}

		public TaskForce(Battlefield battlefield, TacticalFaction faction, List<Fleet> fleets, NavigationNode battleNode)
		: base(battlefield)
		{
			this.battleNode = battleNode;
			this.faction = faction;
			fleetsInvolved = fleets;

			squads = new List<TacticalSquadron>();
			List<Ship> tacticalShips = FleetCombatHelper.GetTacticalShips(fleets);
			ships = new List<TacticalShip>(tacticalShips.Count);
			//Fleets can be empty? Not sure, fleets list may be a fallback?
			if(fleets.Count > 0)
			{
				if(fleets[0] != null)
					owner = fleets[0].owner;
				else
					Debug.LogError("Fleet[0] is NULL !");
			}
			else
			{
				if(battleNode.GetSettlement() != null)
					owner = battleNode.GetSettlement().GetOwner();
				else
					Debug.LogError("No ships and no settlement to attack?");
			}

			// Orbital defenses join the ship list only at a settlement and outside debug battles.
			if(battleNode != null && battleNode.GetSettlement() != null && !battlefield.isDebugBattle)
				FleetCombatHelper.AddOrbitalDefensesToShips(battleNode, ref tacticalShips, owner);
			for(int i = 0; i < tacticalShips.Count; i++)
			{
				TacticalShip tShip = null;
				
				// Ships with the amoeba hull get a TacticalAmoeba, every other ship a plain
				// TacticalShip.
				if (tacticalShips[i].blueprint.hull.key == "hull_amoeba")
					tShip = new TacticalAmoeba(battlefield, this, tacticalShips[i]);
				else
					tShip = new TacticalShip(battlefield, this, tacticalShips[i]);
				
				ships.Add(tShip);
			}

			destroyedShips = new List<TacticalShip>();
			retreatedShips = new List<TacticalShip>();
			userOrders = new List<ActionTacticalUserOrder>();
			orders = new List<TacticalOrderEnvelope>();

			admiral = new TacticalAdmiralAI(this);

			// when human has no player
			if(owner.player == null || owner.player.type == PlayerType.AI)
			{
				isAIControlled = true;
				isReady = true;
			}
		}

		public BattlefieldSide side => faction.side;

		public void PushUserOrder(ActionTacticalUserOrder userOrder)
		{
			userOrders.Add(userOrder);
		}

		public void PushAIOrder(TacticalOrderEnvelope order)
		{
			orders.Add(order);
		}

		public void OnGameStepDone()
		{
			gameStepIndex += 1;
		}

		public void CombatEnded(ref List<Battlefield.BattleResolutionInfo> resolutions,
			ref List<int> fleetsInvolved)
		{
			fleetsInvolved.AddRange(this.fleetsInvolved.Select(f => f.ID));

			int i = squads.Count;
			// Walks squads and their ships backwards so that removing a ship does not skip the
			// next one in the list.
			while(--i >= 0)
			{
				int j = squads[i].ships.Count;
				while(--j >= 0)
				{
					squads[i].RemoveShip(squads[i].ships[j], false, false);
				}
			}

			//Update ship states
			foreach(TacticalShip tShip in ships)
			{
				// Every ship in this force gets one entry with its current hull integrity before
				// any flags are set.
				Battlefield.BattleResolutionInfo bri = new Battlefield.BattleResolutionInfo();
				bri.shipID = tShip.baseShip.ID;
				bri.hullIntegrity = tShip.hullIntegrity;
				resolutions.Add(bri);
			}

			//We mark destroyed those ships from the fleets that nobody has registered as alive or gone 
			if(!faction.wonCombat || battlefield.isDebugBattle)
			{
				for(int j = 0; j < this.fleetsInvolved.Count; j++)
				{
					if(this.fleetsInvolved[j].IsDeleted())
						continue;

					List<Ship> shipsInvolved = this.fleetsInvolved[j].Ships;
					int k = shipsInvolved.Count;
					while(--k >= 0)
					{
						Ship s = shipsInvolved[k];
						if(s.IsDeleted() || retreatedShips.Find(r => r.baseShip.ID == s.ID) != null) continue;
						Battlefield.BattleResolutionInfo resolutionInfo =
							resolutions.Find(r => r.shipID == s.ID);
						if(resolutionInfo == null)
						{
							resolutionInfo = new Battlefield.BattleResolutionInfo();
							resolutionInfo.shipID = s.ID;
							resolutions.Add(resolutionInfo);
						}

						resolutionInfo.destroyed = true;
					}
				}
			}

			// OnShipDestroyed only accepts members of ships, so each destroyed ship already has an
			// entry from the earlier loop.
			for(int m = 0; m < destroyedShips.Count; m++)
			{
				TacticalShip ship = destroyedShips[m];
				Battlefield.BattleResolutionInfo resolutionInfo =
					resolutions.Find(r => r.shipID == ship.baseShip.ID);
				resolutionInfo.destroyed = true;
			}

			for(int n = 0; n < retreatedShips.Count; n++)
			{
				TacticalShip ship = retreatedShips[n];
				Battlefield.BattleResolutionInfo resolutionInfo =
					resolutions.Find(r => r.shipID == ship.baseShip.ID);
				resolutionInfo.retreated = true;
			}
		}

		public void OnShipDestroyed(TacticalShip ship)
		{
			// Fighters and ships from outside this force are not counted as destroyed.
			if(!(ship is TacticalFighter) && ships.Find(s => s.ID == ship.ID) != null)
				destroyedShips.Add(ship);
		}

		public void OnShipRetreated(TacticalShip ship)
		{
			retreatedShips.Add(ship);
			// A retreated ship's squadron is dropped from the admiral's retreat list.
			admiral.retreatList.Remove(ship.ownerSquadron);
		}

		/// <summary>
		/// Returns blueprint IDs, so two destroyed ships of one design yield the same ID twice.
		/// </summary>
		public List<int> GetDestroyedShipsByID()
		{
			List<int> ids = new List<int>();
			foreach(TacticalShip s in destroyedShips)
			{
				ids.Add(s.blueprint.ID);
			}

			return ids;
		}

		public List<TacticalShip> GetAlliedShips()
		{
			return battlefield.ships[(int)side];
		}

		public List<TacticalShip> GetEnemyShips()
		{
			// The enemy index is Count - side - 1: Attacker (0) maps to 1 and Defender (1) maps to
			// 0, so only these two sides give a valid index.
			return battlefield.ships[((int)BattlefieldSide.Count) - (int)side - 1];
		}

		public List<TacticalSquadron> GetAlliedSquadrons()
		{
			// we take forces[0] because the only possible form of combat is 1v1
			return battlefield.factions[(int)side].forces[0].squads;
		}

		public List<TacticalSquadron> GetEnemySquadrons()
		{
			return battlefield.factions[((int)BattlefieldSide.Count) - (int)side - 1].forces[0].squads;
		}

		public TacticalAdmiralAI GetEnemyAdmiral()
		{
			return battlefield.factions[((int)BattlefieldSide.Count) - (int)side - 1].forces[0].admiral;
		}

		/// <summary>
		/// The new squadron is added to squads before it is returned, so callers need not add it
		/// again.
		/// </summary>
		public TacticalSquadron CreateSquadron()
		{
			TacticalSquadron sq = new TacticalSquadron(this);
			squads.Add(sq);
			return sq;
		}

		public void RemoveSquadron(TacticalSquadron sq)
		{
			// Also removes the squadron from the admiral's lists so the AI stops tracking it.
			squads.Remove(sq);
			admiral.RemoveFromLists(sq);
		}

		/// <summary>
		/// Stops at the first structure hull; isOutpost reflects only that structure, set when it
		/// is not deployed on center.
		/// </summary>
		public bool HasStarDefenses(out bool isOutpost)
		{
			isOutpost = false;

			foreach(TacticalShip s in ships)
			{
				if(s.blueprint.hull.isStructure)
				{
					if(!s.blueprint.hull.deployOnCenter)
						isOutpost = true;
					return true;
				}
			}

			return false;
		}
	}

	[GameData]
	public class TacticalObjectBase
	{
		public bool deleted;
		/// <summary>
		/// Holds -1 until AssignID gives a value.
		/// </summary>
		public int id = -1;


		public Battlefield battlefield;

		public TacticalObjectBase()
		{
		}

		public TacticalObjectBase(Battlefield battlefield)
		{
			if(battlefield == null)
				Debug.LogException(new ArgumentNullException("battlefield",
					"A TacticalObjectBase instanciation was attempted without a battlefield!"));
			this.battlefield = battlefield;
			// Every object built with a battlefield registers itself through ReportObject in this
			// constructor.
			this.battlefield.ReportObject(this);
		}

		public void AssignID(int newId)
		{
			id = newId;
		}

		public int ID => id;

		public bool IsDeleted()
		{
			return deleted;
		}

		/// <summary>
		/// Removes the object from the battlefield first, then marks it deleted; Delete alone only
		/// sets the flag.
		/// </summary>
		public virtual void OnDestroyed()
		{
			battlefield.RemoveObject(this, true);
			Delete();
		}

		public virtual void Delete()
		{
			deleted = true;
		}

		public virtual string DebugShortName()
		{
			return GetType().Name;
		}
	}

	#endregion

	#region TACTICAL SINGULARITY

	#endregion
#endregion

#region TACTICAL NEBULAE
	[GameData(order = 2)]
	[Serializable]
	public class TacticalNebulae : TacticalObject
	{
		public static float NEBULAE_AOE = 25;
		public static float NEBULAE_RANDOM_SIZE;
		public float finalSize;

		public TacticalNebulae()
		{
		}

		public TacticalNebulae(Battlefield battlefield) : base(battlefield)
		{
			AssignPhysicalProperties();
		}

		public override void AssignPhysicalProperties()
		{
			// A random float of 0 gives finalSize 1, so each dimension is 25, and larger draws
			// grow it by up to TACTICAL_NEBULAE_SIZE times the random float.
			finalSize = 1.0f + battlefield.GetRandomFloat() * Battlefield.TACTICAL_NEBULAE_SIZE;

			longValue = NEBULAE_AOE * finalSize;

			tallValue = NEBULAE_AOE * finalSize;

			wideValue = NEBULAE_AOE * finalSize;

			base.AssignPhysicalProperties();
		}

		/// <summary>
		/// Left empty, so a nebula never moves or checks for collisions after creation.
		/// </summary>
		public override void Process(float deltaTime)
		{
		}

		public override void OnDestroyed()
		{
			base.OnDestroyed();
		}

		public override Vec3? GetCollisionOffest()
		{
			return null;
		}

		public override Vec3? GetCollisionBounds()
		{
			return null;
		}
	}

	#endregion
}
