/*
 * Groups tactical ships under one lead ship, lays them out in formations and runs the squadron's
 * per-tick AI. Adding or removing ships picks the first ship in `ships` as leader. It then builds
 * slot positions keyed by ship ID in `squadronPositionInfoList`, using a private shape method
 * found by reflection from the formation's `shape` name. `ReOrder` then matches slots to the
 * nearest ships and `CalculateFormationBox` derives the bounding box. Each `Process` tick
 * validates targets, pulls the head of the `admiralOrders` queue, steps the `State` machine and
 * may switch formation by threat and range. The `...Frontend` properties show pending orders on
 * top of current values, reading the queues under a lock on `battlefield`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using GameCore.Utils;
using Backend.Core;
using Backend.Fleets;

namespace Backend.Tactical
{
	/// <summary>
	/// The squadron is an `IActionHandler`, but `RunAction` reacts to one action type only:
	/// creating a formation. Every other action is ignored.
	/// </summary>
	[GameDataAttribute]
	public class TacticalSquadron : TacticalObjectBase, IActionHandler
	{
		/// <summary>
		/// The default formation is used in three places: the constructor, `CheckFormation` when
		/// the objective is beyond weapon range, and leaving a defensive formation in that same
		/// case.
		/// </summary>
		public const string DEFAULT_FORMATION = "formation_arrow";

		/// <summary>
		/// `AddShip` reads a ship's blueprint profile from this enum to pick the range band.
		/// `CurrentProfileFrontend` maps pending profile keys onto it, and any unrecognised key
		/// maps to `engage`.
		/// </summary>
		public enum Profile
		{
			none = 0,
			sniper,
			blitzer,
			brawler,
			supportFire,
			engage,
			count
		}

		/// <summary>
		/// `Process` dispatches on this value each tick. `Idle` is resolved by `ResolveState` into
		/// one of the other states, and finished or missing orders fall back to `Idle`.
		/// </summary>
		public enum State
		{
			Idle = 0,
			SelectingObjective,
			FollowOrder,
			CheckRange,
			Brawling
		}

		/// <summary>
		/// `SetCurrentOrderByOrder` sets this from the type of the active queued order. Order types
		/// it does not list leave the previous value in place.
		/// </summary>
		public enum UserOrderState {
			None = 0,
			Moving,
			Attacking,
			Defend,
			HoldPosition
		}
		public enum Flank{Center = 0, Left, Right, none}

		/// <summary>
		/// A formation slot. `relativeSquadronPosition` is in the leader's frame and is turned into
		/// world space by rotating it with the leader's `objectiveRotation`. A `distanceFromLeader`
		/// of exactly 0 marks the slot whose ship `ReOrder` queues for promotion to lead.
		/// </summary>
		public class SquadronPositionInfo
		{
			public Vec3 relativeSquadronPosition;
			public float distanceFromLeader;
		}

		public TaskForce taskforce;
		public List<TacticalShip> ships;
		public TacticalShip leadShip;

		public TacticalFormationType currentFormation;
		public Vec3 leadPositionFromCenter = Vec3.zero;

		/// <summary>
		/// Keyed by ship ID, one slot per ship. Every shape method clears and refills it. It is
		/// created only by the `TaskForce` constructor, not the parameterless one.
		/// </summary>
		[NonSerialized]
		public Dictionary<int, SquadronPositionInfo> squadronPositionInfoList;
		public float randomYMagnitude = 2.5f; //The lead squadron's amplitude from it's center to 'nod' up and down.
		public float randomYFrequency = 0.1f; //Frequency of the lead squadron's to 'nod' up and down.
		public float randomYTimer = 10.0f; //Timer of the lead squadron's to 'nod' up and down.
		/// <summary>
		/// The slowest `maxVelocity` in the squadron, recomputed by `CreateGroups` on every
		/// formation build.
		/// </summary>
		public float minMaxSpeed;
		/// <summary>
		/// The smallest `weaponsMinRange` in the squadron, recomputed alongside `minMaxSpeed` by
		/// `CreateGroups`.
		/// </summary>
		public float squadronMinRange;
		public bool isFreeToEngage;
		/// <summary>
		/// `formationBoxWidth` and `formationBoxHeight` are spacing units that `CreateGroups` takes
		/// from the largest-hull ship. They are separate from `formationBox`, which holds the
		/// laid-out extent.
		/// </summary>
		public float formationBoxWidth;
		public float formationBoxHeight;
		/// <summary>
		/// Rebuilt by `CalculateFormationBox`. `GetDefensiveRadio` measures from its hypotenuse and
		/// `DefensiveCircleFormation` centres rings on it.
		/// </summary>
		public Box2D formationBox;
		/// <summary>
		/// Links defender squadrons into a chain ending at the protected squadron.
		/// `ReOrderDefenders` builds the chain and `GetDefensiveRadio` walks it recursively.
		/// </summary>
		public TacticalSquadron squadronDefended;
		public List<TacticalSquadron> defenderList;
		/// <summary>
		/// `defensiveFormationWidth` and `defensiveRingsCount` are written by
		/// `DefensiveCircleFormation` as ring spacing and number of rings used. The next defender
		/// outward adds their product to its radius.
		/// </summary>
		public float defensiveFormationWidth;
		public float defensiveRingsCount;
		public int shipThatNeedRepost;
		[NonSerialized]
		public bool isEscort = false;
		/// <summary>
		/// Enemy squadrons attacking this one. `CheckFormation` sums their ship counts to judge
		/// threat, and escorts in `SelectObjective` pick targets from these lists.
		/// </summary>
		[NonSerialized]
		public List<TacticalSquadron> attackerList;
		public bool BlackHoleUsed;

		/// <summary>
		/// Pending order envelopes. `ProcessUserOrders` runs the first one flagged as a user or
		/// admiral order, `TakeOrder(envelope)` decides where new ones go, and `RunOrder` removes
		/// one when it completes.
		/// </summary>
		public List<TacticalOrderEnvelope> admiralOrders;
		public TacticalSquadronOrder currentOrder;
		public State squadronState;
		public UserOrderState userOrderState;
		public TacticalSquadron targetSquadron;
		public Dictionary<string,string> navigationNotes;
		/// <summary>
		/// `DefensiveMovement` issues one forward move while this is 0 and increments it. From then
		/// on it only issues hold-position orders.
		/// </summary>
		public int movementStep;
		/// <summary>
		/// Set by `AddShip` from the first ship only, so later ships do not change the band.
		/// `maxRange` is also the scan radius of `GetTargetInRange`.
		/// </summary>
		public float minRange, maxRange;
		private bool cloaked;
		public bool onCoordinatedMove;
		public Flank initialFlank = Flank.Center;
		public int squadronFromLineCenter = 0;
		/// <summary>
		/// Set when `CheckFormation` switches to the circle under threat. While set,
		/// `CheckFormation` only checks whether to leave it.
		/// </summary>
		public bool onDefensiveFormation = false;
		/// <summary>
		/// While non-null, `Brawling` steers toward this forward point instead of the admiral's
		/// brawl position.
		/// </summary>
		private Vec3? advancePos;

		[NonSerialized]
		private List<int> targetedShips = new List<int>();

		[NonSerialized]
		public bool attackPriority = true;

		public static float avoidDistance = 10f;
		public static float avoidLayerChangeDistance = 5f;
		public static int avoidMaxLayers = 7;

		public Profile currentProfile = Profile.supportFire;
		/// <summary>
		/// Turned off in the constructor for the civilisation with captain initiative disabled.
		/// `CheckFormation` does nothing while it is false.
		/// </summary>
		public bool automaticFormation = true;

		[NonSerialized]
		protected List<TacticalShip> toOrderShips = new List<TacticalShip>();
		[NonSerialized]
		protected List<TacticalShip> orderedShips = new List<TacticalShip>();
		[NonSerialized]
		protected List<SquadronPositionInfo> orderedPositions = new List<SquadronPositionInfo>();

		/// <summary>
		/// Row f gives (x, z) multipliers, scaled by 0.3, for the f-th ship of a three-ship fighter
		/// group in `SetCrossGroup`. Row 0 sits on the group origin and the other two sit one step
		/// back on either side.
		/// </summary>
		public static int[,] CrossPosition = new int[3, 2]
		{
			{ 0, 0 },
			{ -1, -1 },
			{ -1, 1 }
		};

		public static int[,] FighterFormationGroupOffset = new int[4, 2]
		{
			{ 0, 0 },
			{ 0, -2 },
			{ -1, -1 },
			{ 1, -1 }
		};

		private const int SHIPS_PER_GROUP = 3;
		/// <summary>
		/// `LineFormation` starts a new rank behind the first after this many ships in one rank.
		/// </summary>
		public const int LINE_BREAK = 999;

		/// <summary>
		/// Only `ships` is created here. The slot dictionary, defender, attacker and order lists
		/// are created by the `TaskForce` constructor.
		/// </summary>
		public TacticalSquadron()
		{
			ships = new List<TacticalShip>();
		}

		/// <summary>
		/// The battlefield comes from the task force. The squadron starts in the default formation
		/// with no leader until `AddShip` runs `ChooseLeader`.
		/// </summary>
		public TacticalSquadron(TaskForce taskforce) : base(taskforce.battlefield)
		{
			currentFormation = SerializedData<TacticalFormationType>.Get(DEFAULT_FORMATION);
			this.taskforce = taskforce;
			ships = new List<TacticalShip>();
			leadShip = null;

			squadronPositionInfoList = new Dictionary<int, SquadronPositionInfo>();

			defenderList = new List<TacticalSquadron>();

			navigationNotes = new Dictionary<string,string>();

			admiralOrders = new List<TacticalOrderEnvelope>();

			attackerList = new List<TacticalSquadron>();

			// When this owner's captain initiative is off, formation changes are left to the
			// player. `ResolveState` likewise sends the squadron to `CheckRange` instead of
			// choosing objectives.
			if (battlefield.turnOffCaptainIniciativeCivID == taskforce.owner.ID)
			{
				automaticFormation = false;
			}
		}

		/// <summary>
		/// Returns the profile the squadron will have once pending change-profile orders run. It
		/// reads the last such order found by `GetUnprocessedOrders`, so user orders beat queued
		/// ones and queued ones beat the running order. For example, pending keys "blitzer" then
		/// "brawler" give `brawler`, while "supportFire" or any unknown key gives `engage`.
		/// </summary>
		public Profile CurrentProfileFrontend
		{
			get
			{
				Profile aux = currentProfile;

				TacticalOrderChangeProfile order = GetUnprocessedOrders<TacticalOrderChangeProfile>().LastOrDefault();
				if (order != null)
				{
					string pr = order.profileKey;
					switch (pr)
					{
					case "sniper":
						aux = Profile.sniper;
						break;
					case "blitzer":
						aux = Profile.blitzer;
						break;
					case "brawler":
						aux = Profile.brawler;
						break;
					default:
						aux = Profile.engage;
						break;
					}
				}
				return aux;
			}
		}

		/// <summary>
		/// Same scheme as the profile: the last unprocessed change-formation order's key is looked
		/// up as a formation type, else `currentFormation` is returned.
		/// </summary>
		public TacticalFormationType CurrentFormationFrontend
		{
			get
			{
				TacticalFormationType aux = currentFormation;

				TacticalOrderChangeFormation order = GetUnprocessedOrders<TacticalOrderChangeFormation>().LastOrDefault();
				if (order != null)
				{
					aux = SerializedData<TacticalFormationType>.Get(order.formationKey);
				}
				return aux;
			}
		}

		/// <summary>
		/// Only `MINIMUM`-type range orders count here. The last one's range overrides `minRange`,
		/// in the same precedence as `GetUnprocessedOrders`.
		/// </summary>
		public float MinRangeFrontend
		{
			get
			{
				float aux = minRange;

				TacticalOrderAttackRange order = GetUnprocessedOrders<TacticalOrderAttackRange>().Where(o => o.type == TacticalOrderAttackRange.Type.MINIMUM).LastOrDefault();
				if(order != null)
				{
					aux = order.range;
				}
				return aux;

			}
		}

		/// <summary>
		/// The `MAXIMUM`-type counterpart of `MinRangeFrontend`, overriding `maxRange`.
		/// </summary>
		public float MaxRangeFrontend
		{
			get
			{
				float aux = maxRange;

				TacticalOrderAttackRange order = GetUnprocessedOrders<TacticalOrderAttackRange>().Where(o => o.type == TacticalOrderAttackRange.Type.MAXIMUM).LastOrDefault();
				if(order != null)
				{
					aux = order.range;
				}
				return aux;
			}
		}


		/// <summary>
		/// Gets a list of orders that are still to be processed.
		/// This will look in both the current order, the Admiral Orders and the ship's User Set Orders (if any ship was passed as a parameter).
		/// </summary>
		/// <returns>The unprocessed orders.</returns>
		/// <param name="ship">Ship.</param>
		/// <typeparam name="T">The 1st type parameter.</typeparam>
		public List<T> GetUnprocessedOrders<T>(TacticalShip ship = null) where T : TacticalSquadronOrder
		{
			// The list is built in precedence order: the running order, then the admiral queue in
			// queue order, then user orders that name the ship. Callers using `LastOrDefault`
			// therefore see the newest user order first.
			List<T> list = new List<T>();

			// With no ship given, user orders addressed to the leader are gathered. If the leader
			// is also null, as after `Destroy`, user orders are skipped.
			if (ship == null)
			{
				ship = leadShip;
			}

			//adding the current order
			if (currentOrder is T)
			{
				list.Add(currentOrder as T);
			}

			// The interface reads the queues on the main thread while the battle's thread changes them
			lock (battlefield)
			{
				//adding all orders from the admiral list
				list.AddRange(admiralOrders.Where(o => o.order is T).Select(o => o.order as T));

				//add all user orders of the specified ship
				if (ship != null)
				{
					// Filtra las ordenes de usuario que afecten al squadron
					list.AddRange(
						ship.ownerForce.userOrders.Where(u => u.ships.Any(s => s == ship.ID)).Where(o => o.order is T).Select(o => o.order as T)
					);
				}
			}

			return list;
		}

		/// <summary>
		/// The setter acts only when the value changes. Uncloaking clears both cloak states and the
		/// status effects of both cloak modules from every ship, whichever one was applied.
		/// </summary>
		public bool Cloaked
		{
			get
			{
				return cloaked;
			}
			set
			{
				if (cloaked != value)
				{
					cloaked = value;
					for (int i = 0; i < ships.Count; i++)
					{
						if (cloaked)
						{
							// Ships with a phasing cloak become Concealed and the rest become
							// Obscured.
							ships[i].AssignState(ships[i].phasingCloak ? TacticalObject.State.Concealed : TacticalObject.State.Obscured);
						}
						else
						{
							// Both states are cleared unconditionally because ships may hold
							// either, depending on `phasingCloak`.
							ships[i].ClearState(TacticalObject.State.Concealed);
							ships[i].ClearState(TacticalObject.State.Obscured);
							ships[i].ClearStatusEffect(SerializedData<Backend.Fleets.ShipModule>.Get("shipmodule_phasing_cloak").weaponType);
							ships[i].ClearStatusEffect(SerializedData<Backend.Fleets.ShipModule>.Get("shipmodule_cloaking_device").weaponType);
						}
					}
				}
			}
		}


		public void AddDefender(TacticalSquadron squadron)
		{
			defenderList.Add(squadron);
		}

		public void RemoveDefender(TacticalSquadron squadron)
		{
			defenderList.Remove(squadron);
		}

		/// <summary>
		/// The leader must move first because `GetSquadronOffset` places followers relative to
		/// `leadShip.position`. Each ship's destiny is set one unit ahead along its facing and
		/// `stop` is set, so the squadron holds its new spot.
		/// </summary>
		public void SetPosition(Vec3 position)
		{
			leadShip.position = position;
			// Multiplying `Vec3.forward` by the rotation gives the facing direction, so the
			// destiny lies just ahead of the ship.
			leadShip.SetDestiny(leadShip.position + Vec3.forward * leadShip.rotation);
			leadShip.stop = true;

			foreach (TacticalShip ship in ships)
			{
				if (ship.IsLeader(false))
				{
					continue;
				}

				ship.position = GetSquadronOffset(ship);
				ship.SetDestiny(ship.position + Vec3.forward * ship.rotation);
				ship.stop = true;
			}

			CalculateFormationBox();
		}
			
		/// <summary>
		/// Only the first ship added to an empty squadron sets the range band, as fractions of its
		/// `weaponsEffectiveRange`. For example, a sniper with range 20 gets min 15 and max 19. A
		/// non-capital brawler with range 20 gets 7 and 11.
		/// </summary>
		public virtual void AddShip(TacticalShip ship, bool reOrder = true)
		{
			if (ships.Count == 0)
			{
				if (ship.blueprint.profile == Profile.sniper)
				{
					minRange = ship.weaponsEffectiveRange * 0.75f;
					maxRange = ship.weaponsEffectiveRange * 0.95f;
				}
				else if (ship.blueprint.profile == Profile.blitzer)
				{
					minRange = ship.weaponsEffectiveRange * 0.5f;
					maxRange = ship.weaponsEffectiveRange * 0.75f;
				}
				else if (ship.blueprint.profile == Profile.brawler)
				{
					// Brawlers use 0.35 for the minimum whether capital or not. Only the maximum
					// differs: 0.6 for capital ships and 0.55 otherwise.
					minRange = ship.weaponsEffectiveRange * (ship.IsCapitalShip() ? 0.35f : 0.35f);
					maxRange = ship.weaponsEffectiveRange * (ship.IsCapitalShip() ? 0.6f : 0.55f);
				}
				else if (ship.IsCapitalShip())
				{
					minRange = ship.weaponsEffectiveRange * 0.4f;
					maxRange = ship.weaponsEffectiveRange * 0.8f;
				}
				else
				{
					minRange = ship.weaponsEffectiveRange * 0.4f;
					maxRange = ship.weaponsEffectiveRange * 0.8f;
				}
			}

			// Ownership is set before the formation rebuild, which is triggered by `ChooseLeader`
			// and `CreateFormation` and reads every ship in `ships`.
			ship.ownerSquadron = this;

			ships.Add(ship);
			// `ChooseLeader` picks `ships[0]`, so the leader changes only if the list order has
			// changed, for example after `ReOrder`.
			ChooseLeader();
			CreateFormation(currentFormation, reOrder);
		}

		/// <summary>
		/// Same rules as the single-ship overload, using `shipList[0]` for the range band. An empty
		/// list still re-runs leader choice and the formation build.
		/// </summary>
		public virtual void AddShip(List<TacticalShip> shipList, bool reOrder = true)
		{
			if (ships.Count == 0 && shipList.Count > 0)
			{
				if (shipList[0].blueprint.profile == Profile.sniper)
				{
					minRange = shipList[0].weaponsEffectiveRange * 0.75f;
					maxRange = shipList[0].weaponsEffectiveRange * 0.95f;
				}
				else if (shipList[0].blueprint.profile == Profile.blitzer)
				{
					minRange = shipList[0].weaponsEffectiveRange * 0.5f;
					maxRange = shipList[0].weaponsEffectiveRange * 0.75f;
				}
				else if (shipList[0].blueprint.profile == Profile.brawler)
				{
					minRange = shipList[0].weaponsEffectiveRange * (shipList[0].IsCapitalShip() ? 0.35f : 0.35f);
					maxRange = shipList[0].weaponsEffectiveRange * (shipList[0].IsCapitalShip() ? 0.6f : 0.55f);
				}
				else if (shipList[0].IsCapitalShip())
				{
					minRange = shipList[0].weaponsEffectiveRange * 0.4f;
					maxRange = shipList[0].weaponsEffectiveRange * 0.8f;
				}
				else
				{
					minRange = shipList[0].weaponsEffectiveRange * 0.4f;
					maxRange = shipList[0].weaponsEffectiveRange * 0.8f;
				}
			}

			for (int i = 0; i < shipList.Count; i++)
			{
				shipList[i].ownerSquadron = this;
			}

			ships.AddRange(shipList);
			ChooseLeader();
			CreateFormation(currentFormation, reOrder);
		}

		/// <summary>
		/// Removing the last ship dissolves the squadron. The notification reads `leadShip`, which
		/// still refers to the removed ship because `Destroy` nulls it only afterwards.
		/// </summary>
		public virtual void RemoveShip(TacticalShip ship, bool reOrder = true, bool pushDestroyMsg = false)
		{
			ships.Remove(ship);

			if (ships.Count == 0)
			{
				// Only squadrons of human-controlled forces post the destroyed notification, and
				// only when the caller asks for it.
				if (pushDestroyMsg)
					if (!leadShip.ownerForce.isAIControlled)
						battlefield.PushMessage(new MessageTacticalNotification("squadron_is_destroyed", leadShip.blueprint.GetName(), "", ID), false);

				if (currentOrder != null)
					currentOrder.OnExit(false);

				Destroy();

				// Fighters are skipped here. Other squadrons leave the admiral's escort or
				// attacker list, and both admirals re-analyse their enemy fleets.
				if (!(ship is TacticalFighter))
				{
					if (isEscort)
						taskforce.admiral.escortList.Remove(this);
					else
						taskforce.admiral.attackerList.Remove(this);

					taskforce.admiral.AnalizeEnemyFleet();
					taskforce.GetEnemyAdmiral().AnalizeEnemyFleet();
				}

				return;
			}

			// A new leader is picked only when the removed ship led. Otherwise `leadShip` keeps
			// its value.
			if (leadShip == ship)
			{
				ChooseLeader();
				CopyOrdersToNewLeader(ship);
			}

			// During deployment the formation is always rebuilt. In battle it is rebuilt only when
			// the count drops below the formation's minimum. Otherwise only the lost ship's slot
			// is dropped, and `ReOrder` re-matches the remaining slots to the remaining ships.
			if (taskforce.battlefield.battleState == Battlefield.BattleState.Deploy)
			{
				CreateFormation(currentFormation, reOrder);
			}
			else
			{
				if (ships.Count < currentFormation.minimunShips)
				{
					CreateFormation(currentFormation, reOrder);
				}
				else
				{
					squadronPositionInfoList.Remove(ship.ID);

					if (reOrder)
					{
						ReOrder();
					}
				}
			}
		}

		/// <summary>
		/// Detaches ships and returns them for the caller to place; their `ownerSquadron` still
		/// points here. Given IDs, those ships are taken in reverse ID-list order. With none, half
		/// the squadron is taken, rounded down, so 5 ships gives 2. A squadron of 0 or 1 ship
		/// returns null.
		/// </summary>
		public List<TacticalShip> Split(List<int> shipIDs)
		{
			List<TacticalShip> newShips = null;
			// An empty `shipIDs` list means "split in half". For one ship, integer division gives
			// 0 and the method returns null.
			int numShipsInNewSquadron = shipIDs.Count > 0 ? shipIDs.Count : (ships.Count / 2);
			if (numShipsInNewSquadron == 0)
				return null;
			newShips = new List<TacticalShip>(numShipsInNewSquadron);

			if (shipIDs.Count > 0)
			{
				for (int i = shipIDs.Count; --i >= 0;)
				{
					TacticalShip ship = ships.Find(s => s.ID == shipIDs[i]);
					ship.ownerSquadron.RemoveShip(ship, true, false);
					newShips.Add(ship);
				}
			}
			else
			{
				// `i` starts at the last index and drops by one as each removal shrinks the list,
				// so it always points to the current last ship. This holds even if `RemoveShip`'s
				// `ReOrder` has reshuffled the list.
				int i = ships.Count - 1;
				for (int j = 0; j < numShipsInNewSquadron; ++j)
				{
					TacticalShip ship = ships[i];
					ship.ownerSquadron.RemoveShip(ship, true, false);
					newShips.Add(ship);
					--i;
				}
			}
			return newShips;
		}

		/// <summary>
		/// Only the create-formation action is handled. It rebuilds with the named formation type
		/// and the default `reOrder` of true.
		/// </summary>
		public void RunAction(GameAction action)
		{
			ActionType type = action.actionType;

			switch (type)
			{
				case ActionType.TacticalCreateSquadronFormation:
					CreateFormation(SerializedData<TacticalFormationType>.Get((action as ActionTacticalCreateSquadronFormation).formationKey));
					break;
			}
		}

		/// <summary>
		/// Returns the leader's vertical bob. For example, with timer 10 and magnitude 2.5 this is
		/// sin(10)·2.5 ≈ −1.36. `Process` advances the timer by 0.1 per second, giving a period of
		/// about 63 seconds.
		/// </summary>
		public float GetSquadronY()
		{
			float randomYValue = (float)Math.Sin(randomYTimer) * randomYMagnitude;// Math.sin takes radians as it's input

			return randomYValue;
		}

		/// <summary>
		/// Reassigns existing slots to ships so that ships already near a slot take it, seen from
		/// the squadron's current centre facing the destination. The destination is `destiny` if
		/// given, else the leader's `targetPos`. The slot count must not exceed `ships.Count`,
		/// because every slot needs a ship left to claim. Fighter squadrons are skipped.
		/// </summary>
		public void ReOrder(Vec3? destiny = null)
		{
			if (leadShip is TacticalFighter)
				return;

			orderedShips.Clear();
			orderedPositions.Clear();
			toOrderShips.AddRange(ships);

			// Slots are ranked front-most first (largest x), then nearest the centre line
			// (smallest |z|). The greedy match below lets these slots choose their ships first.
			var orderedIndex = squadronPositionInfoList.Values.OrderByDescending((spi) => spi.relativeSquadronPosition.x)
				.ThenBy((spi) => Math.Abs(spi.relativeSquadronPosition.z)).ToList();

			Vec3 minPos = Vec3.one * 1000;
			Vec3 maxPos = Vec3.one * -1000;
			float averageY = 0;

			for (int i = 0; i < ships.Count; i++)
			{
				Vec3 pos = ships[i].position;

				minPos.x = Math.Min(pos.x, minPos.x);
				minPos.z = Math.Min(pos.z, minPos.z);

				maxPos.x = Math.Max(pos.x, maxPos.x);
				maxPos.z = Math.Max(pos.z, maxPos.z);

				averageY += pos.y;
			}

			averageY /= ships.Count;

			// `off` is the midpoint of the ships' x/z bounding box at their average height. Slots
			// are laid around this point rather than around the leader.
			Vec3 off = (minPos + maxPos) / 2;
			off.y = averageY;

			Rot2 originalLeadShipRot = leadShip.objectiveRotation;
			// The heading used to place candidate slots points from the squadron centre toward the
			// destination.
			Rot2 objectiveRot = destiny.HasValue ? (new Rot2(destiny.Value - off)) : (new Rot2(leadShip.targetPos - off));
			Vec3 centerVec = Vec3.one * 1000;
			Vec3 limitVec = Vec3.one * -1000;
			Vec3 rdv = Vec3.zero;
			// `centerVec` and `limitVec` are the minimum and maximum corners of the slot layout.
			// Their midpoint is subtracted later (`rdv`) so the layout is centred on `off`.
			for (int i = 0; i < orderedIndex.Count; i++)
			{
				SquadronPositionInfo spi = orderedIndex[i];
				Vec3 pos = spi.relativeSquadronPosition;
				centerVec.x = Math.Min(pos.x, centerVec.x);
				centerVec.z = Math.Min(pos.z, centerVec.z);

				limitVec.x = Math.Max(pos.x, limitVec.x);
				limitVec.z = Math.Max(pos.z, limitVec.z);
			}

			// The yaw difference between the new heading and the leader's current
			// `objectiveRotation` is folded into 0..π/2 and normalised into `lerp`. For example,
			// 2.0 rad gives π/2 − (2.0 mod π/2) ≈ 1.142, so `lerp` ≈ 0.727.
			Rot2 rotDeltaAngle = TacticalHelpers.DeltaAngle(objectiveRot, originalLeadShipRot);
			float yawDelta = Math.Abs(rotDeltaAngle.yaw);

			// If it's between 90 and 180 adjust with a triangular function, otherwise just use as is
			if (yawDelta > (Math.PI / 2))
			{
				yawDelta = (float)Math.PI / 2 - yawDelta % ((float)Math.PI / 2);
			}

			float lerp = yawDelta / ((float)Math.PI / 2);

			// The layout is shifted along the new heading by half its z-span, scaled by `lerp`. A
			// squadron turning sharply therefore has its slots pushed further along the new
			// heading, while one keeping its heading gets no shift.
			Vec3 originReverse = new Vec3((limitVec.z - centerVec.z) / 2, 0, 0) * objectiveRot * lerp;

			// `rdv` is minus the slot-layout centre. Adding it to each slot centres the layout on
			// `off` before rotation.
			rdv -= (limitVec + centerVec) / 2;

			for (int i = 0; i < orderedIndex.Count; i++)
			{
				SquadronPositionInfo spi = orderedIndex[i];
				// The slot's world-space target if the squadron were laid out now, facing the
				// destination.
				Vec3 candidatePosition = off + (spi.relativeSquadronPosition + rdv) * objectiveRot + originReverse;

				float minDistance = float.MaxValue;
				int index = -1;

				// Nearest remaining ship by squared distance. Strict `<` means that on a tie the
				// earlier ship in `toOrderShips` wins.
				for (int j = 0; j < toOrderShips.Count; j++)
				{
					TacticalShip ship = toOrderShips[j];

					float sqrDistance = (candidatePosition - ship.position).LengthSq();

					if (sqrDistance < minDistance)
					{
						minDistance = sqrDistance;
						index = j;
					}
				}

				orderedPositions.Add(spi);
				orderedShips.Add(toOrderShips[index]);

				toOrderShips.RemoveAt(index);
			}

			// `ships` is rebuilt in slot-rank order, so `ships[0]`, the future `ChooseLeader`
			// pick, is the ship matched to the top-ranked slot.
			squadronPositionInfoList.Clear();
			ships.Clear();
			ships.AddRange(orderedShips);

			for (int i = 0; i < orderedShips.Count; i++)
			{
				squadronPositionInfoList.Add(orderedShips[i].ID, orderedPositions[i]);
				orderedShips[i].relativeSquadronPos = orderedPositions[i].relativeSquadronPosition;
				// The ship on the zero-distance slot is queued on the battlefield for promotion
				// rather than set as leader here.
				if (orderedPositions[i].distanceFromLeader == 0)
				{
					battlefield.promoteToLead.Add(ships[i]);
				}
			}
		}

		private void CopyOrdersToNewLeader(TacticalShip ship)
		{

		}

		/// <summary>
		/// `Cap` uses this so squadrons split off keep this one's profile and range band.
		/// </summary>
		public void CopyUserSettingsFromSquadron(TacticalSquadron SourceSquadron)
		{
			currentProfile = SourceSquadron.currentProfile;
			minRange = SourceSquadron.minRange;
			maxRange = SourceSquadron.maxRange;
		}

		/// <summary>
		/// Drops `shipID`'s slot while shifting later slots down. When fewer ships remain than
		/// `type` needs, the formation is rebuilt instead. Only the dictionary changes; ships'
		/// `relativeSquadronPos` values are not updated here.
		/// </summary>
		public void UpdateFormation(TacticalFormationType type, int shipID)
		{
			// If the cap process removed some ship of the squadron then recalculate the formation
			if (ships.Count < type.minimunShips)
			{
				// this is checking if the current squadron have the minimum ships to make this formation
				// if it doesnt, then we should recalculate and use other formation
				CreateFormation(type, true);
				return;
			}
			int shipNumber = 0;
			int newShipNumber = 0;

			// Finds `shipID`'s position in the dictionary's enumeration order, which the swap loop
			// below relies on.
			foreach (KeyValuePair<int, SquadronPositionInfo> ship in squadronPositionInfoList)
			{
				if (ship.Key == shipID)
					shipNumber = newShipNumber;
				newShipNumber++;
			}

			// Swaps the removed ship's slot data with each following entry in turn. With entries
			// A, B, C, D holding slots s0–s3 and B removed, C gets s1 and D gets s2. B ends up
			// holding s3, which is then discarded.
			for (int i = shipNumber ; i < squadronPositionInfoList.Count ; i++)
			{
				int a = i + 1;
				if (a >= squadronPositionInfoList.Count)
				{
					break;
				}

				int aux = squadronPositionInfoList.ElementAt(a).Key;

				float distance = squadronPositionInfoList[aux].distanceFromLeader;
				Vec3 position = squadronPositionInfoList[aux].relativeSquadronPosition;

				squadronPositionInfoList[aux].distanceFromLeader = squadronPositionInfoList[shipID].distanceFromLeader;
				squadronPositionInfoList[aux].relativeSquadronPosition = squadronPositionInfoList[shipID].relativeSquadronPosition;

				squadronPositionInfoList[shipID].distanceFromLeader = distance;
				squadronPositionInfoList[shipID].relativeSquadronPosition = position;
			}

			// By now the removed ship's entry holds the last slot's data, so that slot is the one
			// dropped.
			squadronPositionInfoList.Remove(shipID);
		}

		/// <summary>
		/// The leader is always the first ship in `ships`. Leadership follows list order, which
		/// `ReOrder` sets by slot rank.
		/// </summary>
		private void ChooseLeader()
		{
			if (ships.Count == 0)
				return;

			SetLeader(ships[0]);
		}

		/// <summary>
		/// Ignored if the ship already leads or has no ship with its ID in the squadron. The old
		/// leader's speed carries over so the new leader does not change speed abruptly.
		/// </summary>
		public void SetLeader(TacticalShip ship)
		{
			if (leadShip == ship || ships.Find(s => s.ID == ship.ID) == null)
				return;

			TacticalShip oldLeadShip = leadShip;
			leadShip = ship;

			if (oldLeadShip != null)
			{
				leadShip.currentSpeed = oldLeadShip.currentSpeed;
				CopyOrdersToNewLeader(oldLeadShip);
			}
		}

		/// <summary>
		/// Marks the squadron deleted and detaches it from the task force and the battlefield.
		/// `leadShip` is null afterwards, so leader-based calls must not follow.
		/// </summary>
		public virtual void Destroy()
		{
			leadShip = null;
			deleted = true;
			taskforce.RemoveSquadron(this);
			battlefield.RemoveObject(this, true);
		}

		public Vec3 GetRelativeSquadronOffset(TacticalShip ship)
		{
			return ship.relativeSquadronPos;
		}

		/// <summary>
		/// A follower's world position is the leader's position plus its slot rotated by the
		/// leader's `objectiveRotation`, the heading it is turning toward. The leader gets
		/// `Vec3.zero`, so callers skip it, as `SetPosition` and `ForceFormation` do.
		/// </summary>
		public Vec3 GetSquadronOffset(TacticalShip ship)
		{
			if (ship != leadShip)
			{
				return leadShip.position + ship.relativeSquadronPos * leadShip.objectiveRotation;
			}
			else
			{
				return Vec3.zero;
			}
		}

		/// <summary>
		/// Returns 0 for a ship without a slot, the same value as the lead slot.
		/// </summary>
		public float GetDesiredDistanceFromLeader(TacticalShip ship)
		{
			float distance = 0;

			if (squadronPositionInfoList.ContainsKey(ship.ID))
			{
				distance = squadronPositionInfoList[ship.ID].distanceFromLeader;
			}

			return distance;
		}

		#region Formation

		/// <summary>
		/// Builds `type`'s slot layout and matches ships to it. With too few ships, it falls back
		/// to the available type of smallest `minimunShips` that is at least the ship count. If
		/// none qualifies it logs an error and leaves `currentFormation` unchanged. With zero ships
		/// only the formation choice is stored, for later `AddShip` calls.
		/// </summary>
		public void CreateFormation(TacticalFormationType type, bool reOrder = true)
		{
			// this is checking if the current squadron have the minimum ships to make this formation
			// if it doesnt, then we should choose other formation
			if (ships.Count < type.minimunShips)
			{
				// Types are scanned in ascending `minimunShips` order, and the first whose
				// `minimunShips` is at least `ships.Count` is taken.
				type = TacticalFormationType.availableFormationTypes.OrderBy(f => f.minimunShips).FirstOrDefault(f => ships.Count <= f.minimunShips);

				// none valid type has found
				if (type == null)
				{
					Debug.LogError("no suitable formation found! ... whaat!?");
					return;
				}
			}

			currentFormation = type;

			if (ships.Count == 0)
				return;

			ChooseLeader();

			// `type.shape` must be the name of a private parameterless instance method of this
			// class, such as `VFormation` or `LineFormation`. That method fills
			// `squadronPositionInfoList`.
			var method = typeof(TacticalSquadron).GetMethod(type.shape, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
			method.Invoke(this, null);

			if (reOrder)
			{
				ReOrder();
			}
			else
			{
				// Without re-matching, each ship takes the slot stored under its own ID. Every
				// ship must therefore have been given a slot by the shape method.
				foreach (var ship in ships)
				{
					ship.relativeSquadronPos = squadronPositionInfoList[ship.ID].relativeSquadronPosition;
				}
			}

			// The box is recomputed after slots are final, because it depends on the slot extent
			// and current ship positions.
			CalculateFormationBox();
		}

		private void CardFormation()
		{

		}

		/// <summary>
		/// Layers groups ahead of the leader (x grows) in mirrored pairs. After the first group,
		/// every second group (the 2nd, 4th and so on) moves a step forward and widens `midWidth`,
		/// and the group after it reuses those values on the other side. The very first ship
		/// overall takes the origin slot.
		/// </summary>
		private void InvertedVFormation()
		{
			squadronPositionInfoList.Clear();
			List<List<TacticalShip>> groups = CreateGroups();

			bool firstGroup = true;
			bool leadGroup = true;
			bool isNegative = true;
			float distanceFromLeader = 0f;
			float midWidth = 0;

			float x = 0;

			// `isNegative` flips after each group, so groups 1 and 2 share one offset, groups 3
			// and 4 the next, and so on. Only the groups where `isNegative` is false get z
			// negated.
			foreach (var line in groups)
			{
				if (firstGroup)
				{
					firstGroup = false;
					isNegative = false;
				}
				else if (isNegative)
				{
					midWidth += formationBoxWidth * currentFormation.separationXRel + currentFormation.separationXAbs;
					x += formationBoxHeight * currentFormation.separationZRel + currentFormation.separationZAbs;
				}

				int count = 0;
				bool positive = true;

				foreach (var ship in line)
				{
					if (leadGroup)
					{
						leadGroup = false;
						distanceFromLeader = (float)Math.Sqrt(0 + x*x);
						Vec3 relativeSquadronPosition = new Vec3(x, 0f, 0);
						SquadronPositionInfo squadronPositionInfo = new SquadronPositionInfo();
						squadronPositionInfo.distanceFromLeader			= distanceFromLeader;
						squadronPositionInfo.relativeSquadronPosition 	= relativeSquadronPosition;

						squadronPositionInfoList.Add(ship.ID, squadronPositionInfo);
					}
					else
					{
						float z = 0;

						// Example: an odd line of 3 with `longValue` 4, `separationZRel` 1 and
						// `separationZAbs` 1 gives `separationHalf` 5. The first ship sits at
						// `midWidth`, the next at `midWidth` − 5, the next at `midWidth` + 5. Even
						// lines use half the spacing and no centre ship.
						var shipIsPair = line.Count % 2 == 0;
						var separationHalf = ship.longValue * currentFormation.separationZRel + currentFormation.separationZAbs;
						var separation = shipIsPair ? separationHalf / 2 : separationHalf;

						float rightHalf = midWidth - separation;
						float leftHalf = midWidth + separation;

						if (!shipIsPair && count == 0)
						{
							z = midWidth;
						}
						else if (positive)
						{
							z = rightHalf;
							rightHalf -= separationHalf;
						}
						else
						{
							z = leftHalf;
							leftHalf += separationHalf;
						}

						// Negation moves the whole line to the opposite z side, so paired groups
						// mirror each other.
						if (!isNegative)
						{
							z *= -1;
						}

						distanceFromLeader = (float)Math.Sqrt(z*z +  x*x );

						Vec3 relativeSquadronPosition = new Vec3(x, 0f, z);
						SquadronPositionInfo squadronPositionInfo = new SquadronPositionInfo();
						squadronPositionInfo.distanceFromLeader = distanceFromLeader;
						squadronPositionInfo.relativeSquadronPosition = relativeSquadronPosition; ;

						squadronPositionInfoList.Add(ship.ID, squadronPositionInfo);

						positive = !positive;
						count++;
					}
				}

				isNegative = !isNegative;
			}
		}

		/// <summary>
		/// Each group after the first steps back (x falls by 0.6·box height plus `separationXAbs`)
		/// and out by one box width plus `separationZAbs`. Because z is negated at the end, the
		/// rows extend to negative z.
		/// </summary>
		private void EchelonLeft()
		{
			squadronPositionInfoList.Clear();

			List<List<TacticalShip>> groups = CreateGroups();

			bool firstGroup = true;
			bool leadGroup = true;
			float distanceFromLeader = 0f;
			float midWidth = 0;
			float x = 0;
			foreach (var line in groups)
			{
				if (firstGroup)
				{
					firstGroup = false;
				}
				else
				{
					// `midWidth` grows positive, and negation turns it into a negative z offset.
					midWidth += formationBoxWidth + currentFormation.separationZAbs;
					x -= formationBoxHeight * 0.6f + currentFormation.separationXAbs;
				}

				int shipNum = 0;
				foreach (var ship in line)
				{
					if (leadGroup)
					{
						leadGroup = false;
						distanceFromLeader = (float)Math.Sqrt(0 + x * x);
						Vec3 relativeSquadronPosition = new Vec3(x, 0f, 0);
						SquadronPositionInfo squadronPositionInfo = new SquadronPositionInfo();
						squadronPositionInfo.distanceFromLeader = distanceFromLeader;
						squadronPositionInfo.relativeSquadronPosition = relativeSquadronPosition;

						squadronPositionInfoList.Add(ship.ID, squadronPositionInfo);
					}
					else
					{
						float z = 0;
						// Ships after a line's first are spaced by their own length plus the
						// absolute gap, measured inward from `midWidth`.
						float separation = ship.longValue + currentFormation.separationZAbs;
						float leftHalf = separation;
						float rightHalf = midWidth - leftHalf;

						if (shipNum == 0)
						{
							z = midWidth;
						}
						else
						{
							z = rightHalf;
							rightHalf -= separation;
						}

						z *= -1;
						distanceFromLeader = (float)Math.Sqrt(z * z + x * x);

						Vec3 relativeSquadronPosition = new Vec3(x, 0f, z);
						SquadronPositionInfo squadronPositionInfo = new SquadronPositionInfo();
						squadronPositionInfo.distanceFromLeader = distanceFromLeader;
						squadronPositionInfo.relativeSquadronPosition = relativeSquadronPosition;
						squadronPositionInfoList.Add(ship.ID, squadronPositionInfo);

						shipNum++;
					}
				}
			}
		}

		/// <summary>
		/// Mirror of `EchelonLeft`: `midWidth` shrinks, so after negation later rows extend to
		/// positive z.
		/// </summary>
		private void EchelonRight()
		{
			squadronPositionInfoList.Clear();

			List<List<TacticalShip>> groups = CreateGroups();

			bool firstGroup = true;
			bool leadGroup = true;
			float distanceFromLeader = 0f;
			float midWidth = 0;
			float x = 0;
			foreach (var line in groups)
			{
				if (firstGroup)
				{
					firstGroup = false;
				}
				else
				{
					// `midWidth` shrinks here, the reverse of `EchelonLeft`.
					midWidth -= formationBoxWidth + currentFormation.separationZAbs;
					x -= formationBoxHeight * 0.6f + currentFormation.separationXAbs;
				}

				int shipNum = 0;
				foreach (var ship in line)
				{
					if (leadGroup)
					{
						leadGroup = false;
						distanceFromLeader = (float)Math.Sqrt(0 + x * x);
						Vec3 relativeSquadronPosition = new Vec3(x, 0f, 0);
						SquadronPositionInfo squadronPositionInfo = new SquadronPositionInfo();
						squadronPositionInfo.distanceFromLeader = distanceFromLeader;
						squadronPositionInfo.relativeSquadronPosition = relativeSquadronPosition;

						squadronPositionInfoList.Add(ship.ID, squadronPositionInfo);
					}
					else
					{
						float z = 0;
						float separation = ship.longValue + currentFormation.separationZAbs;
						float leftHalf = separation;
						float rightHalf = midWidth + leftHalf;

						if (shipNum == 0)
						{
							z = midWidth;
						}
						else
						{
							z = rightHalf;
							rightHalf -= separation;
						}

						z *= -1;
						distanceFromLeader = (float)Math.Sqrt(z * z + x * x);
						Vec3 relativeSquadronPosition = new Vec3(x, 0f, z);
						SquadronPositionInfo squadronPositionInfo = new SquadronPositionInfo();
						squadronPositionInfo.distanceFromLeader = distanceFromLeader;
						squadronPositionInfo.relativeSquadronPosition = relativeSquadronPosition; ;

						squadronPositionInfoList.Add(ship.ID, squadronPositionInfo);

						shipNum++;
					}
				}
			}
		}

		/// <summary>
		/// A single rank across the leader in `ships` order, spaced by the leader's length. With a
		/// spacing of 5, ships land at z = 0, −5, 5, −10, 10 and so on. `CreateGroups` runs only
		/// for its side effects.
		/// </summary>
		private void LineFormation()
		{
			squadronPositionInfoList.Clear();
			// The group result is discarded. The call still refreshes
			// `formationBoxWidth`/`formationBoxHeight`, `minMaxSpeed` and `squadronMinRange`.
			CreateGroups();
			bool leadGroup = true;
			int count = 0;
			float x = 0;
			bool positive = true;
			// Spacing comes from the leader's length, not each ship's own size.
			float separation = leadShip.longValue * currentFormation.separationZRel + currentFormation.separationZAbs;
			float leftHalf = -separation;
			float rightHalf = separation;
			foreach (var ship in ships)
			{
				float z = 0f;
				float distanceFromLeader = z;

				// After `LINE_BREAK` ships, the next ship starts a new rank one leader-width
				// spacing further back, centred again.
				if (count == LINE_BREAK)
				{
					count = 0;
					leadGroup = true;
					x -= (leadShip.wideValue * currentFormation.separationZRel + currentFormation.separationZAbs);
					leftHalf = -separation;
					rightHalf = separation;
					positive = true; //it's alternate positive and negative at each call
				}

				if (leadGroup)
				{
					leadGroup = false;
					distanceFromLeader = z;
					Vec3 relativeSquadronPosition = new Vec3(x, 0f, 0);
					SquadronPositionInfo squadronPositionInfo = new SquadronPositionInfo();
					// A rank's centre slot stores its x as `distanceFromLeader`, so only the first
					// rank's centre (x = 0) reads 0 for `ReOrder`'s promotion.
					squadronPositionInfo.distanceFromLeader			= x;
					squadronPositionInfo.relativeSquadronPosition	= relativeSquadronPosition;
					squadronPositionInfoList.Add(ship.ID, squadronPositionInfo);
					count++;
				}
				else
				{
					// `leftHalf` and `rightHalf` persist across ships, so successive ships
					// alternate sides and move outward one spacing each time. The side ships store
					// their signed z as `distanceFromLeader`.
					if (positive)
					{
						z = leftHalf;
						leftHalf -= separation;
					}
					else
					{
						z = rightHalf;
						rightHalf += separation;
					}

					distanceFromLeader = z;

					Vec3 relativeSquadronPosition = new Vec3(x, 0f, z);

					SquadronPositionInfo squadronPositionInfo = new SquadronPositionInfo();
					squadronPositionInfo.distanceFromLeader			= distanceFromLeader;
					squadronPositionInfo.relativeSquadronPosition	= relativeSquadronPosition;
					squadronPositionInfoList.Add(ship.ID, squadronPositionInfo);
					positive = !positive;
					count++;
				}
			}
		}

		/// <summary>
		/// Each group is a row at x = `midWidth`, moving forward one box height of spacing per
		/// group. The lead ship takes the first row's centre.
		/// </summary>
		private void AsternFormation()
		{
			squadronPositionInfoList.Clear();
			var groups = CreateGroups();

			float midWidth = 0;
			bool firstGroup = true;
			bool leadGroup = true;
			int lineCount = 0;
			foreach (var line in groups)
			{
				bool positive = true;

				if (firstGroup)
				{
					firstGroup = false;
				}
				else
				{
					midWidth += formationBoxHeight * currentFormation.separationXRel + currentFormation.separationXAbs;
				}

				int count = 0;

				// `positive` is always true here, so `reversed` is false and side ships always
				// take the `leftHalf` branch.
				bool reversed = !positive;
				// The row's spacing comes from its first ship's length. For example, with length
				// spacing 6 in an even row, `leftHalf` starts at −3 and ships land at −3, 3, 9 and
				// so on.
				float lenght = line[0].longValue * currentFormation.separationXRel + currentFormation.separationXAbs;

				bool shipIsPair = line.Count % 2 == 0;

				float separation = shipIsPair ? lenght / 2 : lenght;

				float rightHalf = separation;
				float leftHalf = -separation;

				foreach (var ship in line)
				{
					float z = 0f;
					float distanceFromLeader = z;

					if (leadGroup)
					{
						leadGroup = false;
						distanceFromLeader = (float)Math.Sqrt( 0 + midWidth*midWidth );
						Vec3 relativeSquadronPosition = new Vec3(midWidth, 0f, 0);
						SquadronPositionInfo squadronPositionInfo = new SquadronPositionInfo();
						squadronPositionInfo.distanceFromLeader			= distanceFromLeader;
						squadronPositionInfo.relativeSquadronPosition	= relativeSquadronPosition;

						squadronPositionInfoList.Add(ship.ID, squadronPositionInfo);
					}
					else
					{
						if (!shipIsPair && count == 0)
						{
							z = 0;
						}
						else if (reversed) 
						{
							z = rightHalf;
							rightHalf -= lenght;
						}
						else
						{
							z = leftHalf;
							leftHalf += lenght;
						}

						distanceFromLeader = (float)Math.Sqrt(z*z +  midWidth*midWidth );

						Vec3 relativeSquadronPosition = new Vec3(midWidth, 0f, z);
						SquadronPositionInfo squadronPositionInfo = new SquadronPositionInfo();
						squadronPositionInfo.distanceFromLeader = distanceFromLeader;
						squadronPositionInfo.relativeSquadronPosition = relativeSquadronPosition;

						squadronPositionInfoList.Add(ship.ID, squadronPositionInfo);
						count++;
					}
				}

				lineCount++;
			}
		}

		/// <summary>
		/// Sorts ships by hull class, largest first, and cuts them into lines. The first ship fixes
		/// the box unit: length by length for class 3 and up, else length by width. A new line
		/// starts when the running width reaches that unit or the hull class changes. For example,
		/// first ship width 2 (`lineWidth` 3 ≥ 2, new line), then width 0.8 (1.8, joins), then
		/// width 0.8 (3.6, new line).
		/// </summary>
		private List<List<TacticalShip>> CreateGroups()
		{
			minMaxSpeed = float.MaxValue;
			squadronMinRange = float.MaxValue;

			// `OrderByDescending` keeps the original `ships` order among equal hull classes.
			var sortedShips = ships.OrderByDescending(ship => ship.blueprint.hull.hullClass);

			bool firstShip = true;
			List<List<TacticalShip>> groups = new List<List<TacticalShip>>();
			float lineWidth = 0f;
			List<TacticalShip> group = new List<TacticalShip>();
			int lastHullClass = 0;

			foreach (TacticalShip ship in sortedShips)
			{
				// The largest-class ship sets the spacing units that every shape method reads
				// afterwards.
				if (firstShip)
				{
					if (ship.blueprint.hull.hullClass >= 3)
					{
						formationBoxHeight = ship.longValue;
						formationBoxWidth = ship.longValue;
					}
					else
					{
						formationBoxHeight = ship.longValue;
						formationBoxWidth = ship.wideValue;
					}

					lastHullClass = ship.blueprint.hull.hullClass;
					firstShip = false;
				}

				if (ship.blueprint.hull.hullClass >= 3)
				{
					lineWidth += ship.longValue + 1f;
				}
				else
				{
					lineWidth += ship.wideValue + 1f;
				}

				// The ship that triggers a new line goes into that line, but `lineWidth` is reset
				// to 0, so its own width is not counted there.
				if (lineWidth >= formationBoxWidth || lastHullClass != ship.blueprint.hull.hullClass)
				{
					group = new List<TacticalShip>();
					groups.Add(group);
					lineWidth = 0f;
				}

				group.Add(ship);
				lastHullClass = ship.blueprint.hull.hullClass;

				if (ship.maxVelocity < minMaxSpeed)
				{
					minMaxSpeed = ship.maxVelocity;
				}

				if (ship.weaponsMinRange < squadronMinRange)
				{
					squadronMinRange = ship.weaponsMinRange;
				}
			}

			return groups;
		}

		/// <summary>
		/// Like `InvertedVFormation`, but the paired groups step backward (x falls) from a leader
		/// fixed at the origin. The ship spacing multiplies `longValue` by `separationXAbs`.
		/// </summary>
		private void VFormation()
		{
			squadronPositionInfoList.Clear();
			List<List<TacticalShip>> groups = CreateGroups();

			bool firstGroup = true;
			bool leadGroup = true;
			bool isNegative = true;
			float distanceFromLeader = 0f;
			float midWidth = 0;
			float x = 0;

			foreach (var line in groups)
			{
				if (firstGroup)
				{
					firstGroup = false;
					isNegative = false;
				}
				else if (isNegative)
				{
					midWidth += formationBoxWidth * currentFormation.separationXRel + currentFormation.separationZAbs;
					// Only the groups entered with `isNegative` true step back, so each mirrored
					// pair shares one depth.
					x -= formationBoxHeight * currentFormation.separationZRel + currentFormation.separationXAbs;
				}

				int count = 0;
				bool positive = true;

				foreach (var ship in line)
				{
					if (leadGroup)
					{
						leadGroup = false;
						distanceFromLeader = 0f;
						Vec3 relativeSquadronPosition = new Vec3(0f, 0f, 0f);
						SquadronPositionInfo squadronPositionInfo = new SquadronPositionInfo();
						squadronPositionInfo.distanceFromLeader = distanceFromLeader;
						squadronPositionInfo.relativeSquadronPosition = relativeSquadronPosition;

						squadronPositionInfoList.Add(ship.ID, squadronPositionInfo);
					}
					else
					{
						float z = 0;

						var shipIsPair = line.Count % 2 == 0;
						var separationHalf = ship.longValue * currentFormation.separationXAbs + currentFormation.separationZAbs;
						var separation = shipIsPair ? separationHalf / 2 : separationHalf;

						float rightHalf = midWidth - separation;
						float leftHalf = midWidth + separation;

						if (!shipIsPair && count == 0)
						{
							z = midWidth;
						}
						else if (positive)
						{
							z = rightHalf;
							rightHalf -= separationHalf;
						}
						else
						{
							z = leftHalf;
							leftHalf += separationHalf;
						}

						if (!isNegative)
						{
							z *= -1;
						}

						distanceFromLeader = (float)Math.Sqrt(z * z + x * x);

						Vec3 relativeSquadronPosition = new Vec3(x, 0f, z);
						SquadronPositionInfo squadronPositionInfo = new SquadronPositionInfo();
						squadronPositionInfo.distanceFromLeader = distanceFromLeader;
						squadronPositionInfo.relativeSquadronPosition = relativeSquadronPosition;

						squadronPositionInfoList.Add(ship.ID, squadronPositionInfo);

						positive = !positive;
						count++;
					}
				}

				isNegative = !isNegative;
			}
		}

		/// <summary>
		/// Every third group (index 0, 3, 6 and so on) is a main line, and the rest are side lines
		/// with their own centre and depth. Main lines start on the `rightHalf` side and side lines
		/// on the `leftHalf` side. No z negation is applied.
		/// </summary>
		private void WedgeLeft()
		{
			squadronPositionInfoList.Clear();
			List<List<TacticalShip>> groups = CreateGroups();

			bool firstGroup = true;
			bool leadGroup = true;
			bool mainLine = true;
			bool positive = true;
			float distanceFromLeader = 0f;
			float lineCenter = 0f;
			float sideCenter = 0f;
			float mainCenter = 0f;
			float x = 0f;
			float sideX = 0f;
			float mainX = 0f;
			int groupIndex = 0;

			foreach (var line in groups)
			{
				// Each side line still moves `sideCenter` and `sideX` on its own, so groups 1 and
				// 2 sit one step apart.
				mainLine = groupIndex % 3 == 0;
				positive = mainLine;

				if (firstGroup)
				{
					firstGroup = false;
				}
				else if (mainLine)
				{
					mainCenter += formationBoxWidth * currentFormation.separationZAbs + currentFormation.separationZAbs;
					mainX -= formationBoxHeight * currentFormation.separationXAbs + currentFormation.separationXAbs;
				}
				else
				{
					sideCenter -= formationBoxWidth * currentFormation.separationZRel + currentFormation.separationZAbs;
					sideX -= formationBoxHeight * currentFormation.separationXRel + currentFormation.separationXAbs;
				}

				int count = 0;

				foreach (var ship in line)
				{
					if (leadGroup)
					{
						leadGroup = false;
						distanceFromLeader = (float)Math.Sqrt(0 + x * x);
						Vec3 relativeSquadronPosition = new Vec3(x, 0f, 0);
						SquadronPositionInfo squadronPositionInfo = new SquadronPositionInfo();
						squadronPositionInfo.distanceFromLeader = distanceFromLeader;
						squadronPositionInfo.relativeSquadronPosition = relativeSquadronPosition;

						squadronPositionInfoList.Add(ship.ID, squadronPositionInfo);
					}
					else
					{
						if (!mainLine)
						{
							x = sideX;
							lineCenter = sideCenter;
						}
						else
						{
							x = mainX;
							lineCenter = mainCenter;
						}

						float z = 0;

						var shipIsPair = line.Count % 2 == 0;
						var separationHalf = ship.longValue * currentFormation.separationZRel + currentFormation.separationZAbs;
						var separation = shipIsPair ? separationHalf / 2 : separationHalf;

						float rightHalf = lineCenter - separation;
						float leftHalf = lineCenter + separation;

						if (!shipIsPair && count == 0)
						{
							z = lineCenter;
						}
						else if (positive)
						{
							z = rightHalf;
							rightHalf -= separationHalf;
						}
						else
						{
							z = leftHalf;
							leftHalf += separationHalf;
						}

						distanceFromLeader = (float)Math.Sqrt(z * z + x * x);

						Vec3 relativeSquadronPosition = new Vec3(x, 0f, z);
						SquadronPositionInfo squadronPositionInfo = new SquadronPositionInfo();
						squadronPositionInfo.distanceFromLeader = distanceFromLeader;
						squadronPositionInfo.relativeSquadronPosition = relativeSquadronPosition;

						squadronPositionInfoList.Add(ship.ID, squadronPositionInfo);

						positive = !positive;
						count++;
					}
				}

				groupIndex++;
			}
		}

		/// <summary>
		/// Clears the flag only once no ship is `Concealed`. It writes the field directly,
		/// bypassing the `Cloaked` setter's per-ship clearing.
		/// </summary>
		public void OnShipUncloked()
		{
			if (ships.All(s => !s.HasState(TacticalObject.State.Concealed)))
			{
				cloaked = false;
			}
		}

		/// <summary>
		/// Mirror of `WedgeLeft`. Side lines move their centre toward positive z, and main lines
		/// have z negated.
		/// </summary>
		private void WedgeRight()
		{
			squadronPositionInfoList.Clear();
			List<List<TacticalShip>> groups = CreateGroups();

			bool firstGroup = true;
			bool leadGroup = true;
			bool mainLine = true;
			bool positive = true;
			float distanceFromLeader = 0f;
			float lineCenter = 0f;
			float mainCenter = 0f;
			float sideCenter = 0f;
			float x = 0f;
			float mainX = 0f;
			float sideX = 0f;
			int groupIndex = 0;

			foreach (var line in groups)
			{
				mainLine = groupIndex % 3 == 0;
				positive = mainLine;

				if (firstGroup)
				{
					firstGroup = false;
				}
				else if (!mainLine)
				{
					sideCenter += formationBoxWidth * currentFormation.separationZRel + currentFormation.separationZAbs;
					sideX -= formationBoxHeight * currentFormation.separationXRel + currentFormation.separationXAbs;
				}
				else
				{
					mainCenter += formationBoxWidth * currentFormation.separationZRel + currentFormation.separationZAbs;
					mainX -= formationBoxHeight * currentFormation.separationXRel + currentFormation.separationXAbs;
				}

				int count = 0;

				foreach (var ship in line)
				{
					if (leadGroup)
					{
						leadGroup = false;
						distanceFromLeader = (float)Math.Sqrt(0 + x * x);
						Vec3 relativeSquadronPosition = new Vec3(x, 0f, 0);
						SquadronPositionInfo squadronPositionInfo = new SquadronPositionInfo();
						squadronPositionInfo.distanceFromLeader = distanceFromLeader;
						squadronPositionInfo.relativeSquadronPosition = relativeSquadronPosition;

						squadronPositionInfoList.Add(ship.ID, squadronPositionInfo);
					}
					else
					{
						if (!mainLine)
						{
							x = sideX;
							lineCenter = sideCenter;
						}
						else
						{
							x = mainX;
							lineCenter = mainCenter;
						}

						float z = 0;

						var shipIsPair = line.Count % 2 == 0;
						var separationHalf = ship.longValue * currentFormation.separationZRel + currentFormation.separationZAbs;
						var separation = shipIsPair ? separationHalf / 2 : separationHalf;

						float rightHalf = lineCenter - separation;
						float leftHalf = lineCenter + separation;

						if (!shipIsPair && count == 0)
						{
							z = lineCenter;
						}
						else if (!positive)
						{
							z = leftHalf;
							leftHalf += separationHalf;
						}
						else
						{
							z = rightHalf;
							rightHalf -= separationHalf;
						}

						// Negating only main lines puts them on the opposite side from the side
						// lines.
						if (mainLine)
						{
							z *= -1;
						}

						distanceFromLeader = (float)Math.Sqrt(z * z + x * x);

						Vec3 relativeSquadronPosition = new Vec3(x, 0f, z);
						SquadronPositionInfo squadronPositionInfo = new SquadronPositionInfo();
						squadronPositionInfo.distanceFromLeader = distanceFromLeader;
						squadronPositionInfo.relativeSquadronPosition = relativeSquadronPosition;

						squadronPositionInfoList.Add(ship.ID, squadronPositionInfo);

						positive = !positive;
						count++;
					}
				}

				groupIndex++;
			}
		}

		/// <summary>
		/// A null target clears `targetSquadron` and every ship's objective. Fighter bays send
		/// every ship at the same target. Otherwise the leader takes `target`, and followers draw
		/// random ships from `targetSquadron` as it currently stands; this method does not set it
		/// from `target`.
		/// </summary>
		public void AssignSquadObjectives(TacticalShip target)
		{
			if (target == null)
			{
				targetSquadron = null;
				foreach (TacticalShip ship in ships)
				{
					ship.captain.captainObjective = null;
				}
				return;
			}

			if (this is TacticalFighterBay)
			{
				foreach (TacticalShip ship in ships)
				{
					ship.captain.captainObjective = target;
				}

				return;
			}

			// Seeding with the leader's target makes `GetNewObjective` treat it as taken, so
			// followers tend to spread out.
			targetedShips.Clear();
			targetedShips.Add(target.ID);

			foreach (TacticalShip ship in ships)
			{
				if (ship.IsLeader(false))
				{
					ship.captain.captainObjective = target;
				}
				else
				{
					ship.captain.captainObjective = GetNewObjective();
				}	
			}
		}

		/// <summary>
		/// Places up to three consecutive ships from `shipIdx` around a start point, using
		/// `CrossPosition` × 0.3 on x and z. The y value is the start y plus 0.1 ×
		/// `GetRandomNumber(3)`, with the whole y given a random sign. The method stops early when
		/// `remainingShips` reaches 0, and advances both ref counters for the caller.
		/// </summary>
		private void SetCrossGroup(float startPosX, float startPosY, float startPosZ, ref int shipIdx, ref int remainingShips)
		{
			for (int f = 0; f < 3; f++)
			{
				float shipX = startPosX + (CrossPosition[f, 0] * 0.3f);
				float shipY = startPosY + ((taskforce.battlefield.GetRandomNumber(3)) * 0.1f);
				shipY *= (taskforce.battlefield.GetRandomFloat() > 0.5f) ? 1 : -1;
				float shipZ = startPosZ + (CrossPosition[f, 1] * 0.3f);

				Vec3 pos = new Vec3(shipX, shipY, shipZ);

				// Leader ships get 0 as `distanceFromLeader` and all others 1, so `ReOrder` finds
				// the leader's slot by the zero.
				int shipVelocity = (ships[shipIdx].IsLeader(false)) ? 0 : 1;

				SquadronPositionInfo squadronPositionInfo = new SquadronPositionInfo();
				squadronPositionInfo.distanceFromLeader = shipVelocity;
				squadronPositionInfo.relativeSquadronPosition = pos;
				squadronPositionInfoList.Add(ships[shipIdx].ID, squadronPositionInfo);

				shipIdx++;
				remainingShips--;

				if (remainingShips <= 0)
					break;
			}
		}

		/// <summary>
		/// Picks a random ship of `targetSquadron`. If it is destroyed or already targeted, one
		/// retry is made, and the retry is accepted whenever it is not destroyed. With no target
		/// squadron, or an empty one, every ship's objective is cleared and null is returned.
		/// </summary>
		public TacticalShip GetNewObjective()
		{
			TacticalShip objective = null;

			if (targetSquadron == null || targetSquadron.ships.Count == 0)
			{
				foreach (TacticalShip ship in ships)
				{
					ship.captain.captainObjective = null;
				}
			}
			else
			{
				int targetIndex = leadShip.battlefield.GetRandomNumber(0, targetSquadron.ships.Count);
				TacticalShip possibleTarget = targetSquadron.ships[targetIndex];

				// Only a first-try pick is recorded in `targetedShips`; a retried pick is not
				// added.
				if (possibleTarget.state == TacticalObject.State.Destroyed ||
				  targetedShips.Contains(possibleTarget.ID))
				{
					targetIndex = leadShip.battlefield.GetRandomNumber(0, targetSquadron.ships.Count);
					TacticalShip newPossibleTarget = targetSquadron.ships[targetIndex];

					if (newPossibleTarget.state != TacticalObject.State.Destroyed)
					{
						objective = newPossibleTarget;
					}
				}
				else
				{
					targetedShips.Add(possibleTarget.ID);
					objective = possibleTarget;
				}
			}
			return objective;
		}

		/// <summary>
		/// Splits ships into groups of three laid out in rows. For example, 14 ships gives 5 groups
		/// and `rows` = ceil(√5) = 3, with 1 group per row and 2 extra groups added to two
		/// different random rows.
		/// </summary>
		private void FighterFormation()
		{
			CreateGroups();
			squadronPositionInfoList.Clear();

			// One more group is made for a remainder, so 10 ships gives 4 groups, the last holding
			// 1 ship.
			int groupCount = ships.Count / 3;
			if (ships.Count % 3 != 0) groupCount++;
			int rows = (int)Math.Ceiling(Math.Sqrt(groupCount));
			int groupsInRegularRow = groupCount / rows;
			int extra = groupCount % rows;
			int[] numGroupsPerRow = new int[rows];
			
			List<int> remainingRows = new List<int>();
			for (int i = 0; i < rows; ++i)
			{
				numGroupsPerRow[i] = groupsInRegularRow;
				remainingRows.Add(i);
			}
			
			// Each extra group goes to a different row, because a chosen row is removed from
			// `remainingRows`.
			while (extra > 0)
			{
				int rowToAddOneGroup = taskforce.battlefield.GetRandomNumber(remainingRows.Count);
				int rowIndex = remainingRows[rowToAddOneGroup];

				remainingRows.RemoveAt(rowToAddOneGroup);
				numGroupsPerRow[rowIndex]++;
				--extra;
			}

			int shipIdx = 0;
			int remainingShips = ships.Count;

			int fighterCount = 0;
			int rowCount = 0;

			float posX = 0;
			float posY = 0;
			float posZ = 0;

			int turnAround = 0;

			while (remainingShips > 0)
			{
				float lastStartPosX = posX;

				float posYOffset = (taskforce.battlefield.GetRandomNumber(4)) * 0.1f;
				posYOffset *= (taskforce.battlefield.GetRandomFloat() > 0.5f) ? 1 : -1;

				float posZOffset = (taskforce.battlefield.GetRandomNumber(4)) * 0.1f;
				posZOffset *= (taskforce.battlefield.GetRandomFloat() > 0.5f) ? 1 : -1;

				posY += posYOffset;
				posZ += posZOffset;

				SetCrossGroup(posY, lastStartPosX, posZ, ref shipIdx, ref remainingShips);

				fighterCount++;

				// When a row's group quota is met, `posX` flips sign, and odd-numbered rows push
				// it 0.5 further negative. Starting from 0 this gives −0.5, then 0.5, then −1.0.
				if (fighterCount == numGroupsPerRow[rowCount])
				{
					fighterCount = 0;
					rowCount++;

					posX *= -1;

					if (rowCount % 2 != 0)
					{
						posX -= 0.5f;
					}
				}

				// `turnAround` stays 0, so after every group `posY` becomes 1 − `posY`.
				bool zero = (turnAround % 2 == 0);
				float aux = posY;
				if (zero)
				{
					aux *= -1;
					aux += 1;
				}
				else
				{
					aux *= -1;
				}
				posY = aux;
				lastStartPosX = aux;
			}
		}

		/// <summary>
		/// Radius a defender must stay outside. For an undefended squadron it is half its box
		/// hypotenuse. For a defender it is its defended squadron's radius plus its own ring width
		/// × ring count. For example, a core box hypotenuse of 20 gives 10, and a defender with
		/// width 4 and 2 rings reports 18 to the next defender out.
		/// </summary>
		public float GetDefensiveRadio()
		{
			if (squadronDefended == null)
			{
				return (formationBox.GetHypotenuse() / 2);
			}
			else
			{
				return (squadronDefended.GetDefensiveRadio() + defensiveFormationWidth * defensiveRingsCount);
			}
		}

		/// <summary>
		/// Lays rings around the defended squadron, starting one ship length outside its defensive
		/// radius, so `squadronDefended` must be set. Ring slots all store √2 as
		/// `distanceFromLeader`, so no slot triggers leader promotion. Finally it records its ring
		/// width and count for the next defender out.
		/// </summary>
		private void DefensiveCircleFormation()
		{
			List<List<TacticalShip>> groups = CreateGroups();
			squadronPositionInfoList.Clear();

			float shipWidth = ships[0].wideValue;
			float shipLong = ships[0].longValue;

			// The defended squadron's radius includes any defenders already inside it, so rings
			// stack outward along the chain.
			float minimumSafeRadio = 											squadronDefended.GetDefensiveRadio();

			int currRow = 1;
			int shipsLeft = ships.Count;

			int shipIdx = 0;

			Vec2 center = formationBox.GetCenter();

			while (shipsLeft > 0)
			{
				// Ring n lies n ship lengths beyond the safe radius, and `minAngle` is the angle
				// the ship's width spans at that radius.
				float radio = shipLong * currRow + minimumSafeRadio;

				Vec3 point1 = new Vec3(radio, 0, -shipWidth / 2);
				Vec3 point2 = new Vec3(radio, 0, shipWidth / 2);

				Rot2	r1 = new Rot2(point1);
				Rot2	r2 = new Rot2(point2);

				Rot2	rDelta = TacticalHelpers.DeltaAngle(r1, r2);

				float minAngle = rDelta.yaw;
				float extraAngle = ((float)Math.PI / 2) / 2;

				// If that angle is, say, 0.2 rad, int(2π / 0.2) = 31 ships fit in the ring. When
				// the remaining ships fit, they are spread evenly instead. For example, 5 left
				// gives a step of 2π/5 with no start offset.
				int maxShipsPerRow = ((int)((2 * (float)Math.PI) / minAngle));
				if (maxShipsPerRow >= shipsLeft)
				{
					minAngle = ((2 * (float)Math.PI) / shipsLeft);

					// Start offset for the last ring: π/2 for two ships, π/4 for other even
					// counts, 0 for odd counts.
					if (shipsLeft == 2)
					{
						extraAngle = ((float)Math.PI / 2);
					}
					else if (shipsLeft % 2 == 0)
					{
						extraAngle = ((float)Math.PI / 2) / 2;
					}
					else
					{
						extraAngle = 0;
					}
				}

				for (float angle = 0; angle < 2 * Math.PI; angle += minAngle)
				{
					Vec3 pos = Vec3.forward * radio * new Rot2(angle - extraAngle, 0);
					pos.y = 0;

					// Ring slots never use 0, so none is taken for the leader by `ReOrder`.
					float distanceFromLeader = (float)Math.Sqrt(2);

					SquadronPositionInfo squadronPositionInfo = new SquadronPositionInfo();
					squadronPositionInfo.distanceFromLeader = distanceFromLeader;
					squadronPositionInfo.relativeSquadronPosition = pos + new Vec3(center.x, 0f, center.y); ;
					squadronPositionInfoList.Add(ships[shipIdx].ID, squadronPositionInfo);

					shipIdx++;
					shipsLeft--;

					if (shipsLeft == 0)
					{
						break;
					}
				}
				currRow++;
			}

			// Ring spacing and the number of rings used (`currRow` has already moved one past the
			// last ring) feed `GetDefensiveRadio` for outer defenders.
			defensiveFormationWidth = shipLong;
			defensiveRingsCount = currRow - 1;
		}

		/// <summary>
		/// The first ship in `ships` takes the centre slot with distance 0. The others fill rings
		/// one spaced ship length apart, with the same per-ring angle and start-offset rules as
		/// `DefensiveCircleFormation`.
		/// </summary>
		private void CircleFormation()
		{
			CreateGroups();
			squadronPositionInfoList.Clear();

			float shipWide = ships[0].wideValue * currentFormation.separationXRel + currentFormation.separationXAbs;
			float shipLong = ships[0].longValue * currentFormation.separationZRel + currentFormation.separationZAbs;

			int currentShip = 0;
			int currRow = 1;
			int shipsLeft = ships.Count;

			float distance = 0f;

			// The centre slot's zero distance lets `ReOrder` queue the matched ship for promotion.
			Vec3 posLead = new Vec3(0f, 0f, 0f);
			SquadronPositionInfo squadronPositionInfoLead = new SquadronPositionInfo();
			squadronPositionInfoLead.distanceFromLeader = distance;
			squadronPositionInfoLead.relativeSquadronPosition = posLead;

			squadronPositionInfoList.Add(ships[currentShip].ID, squadronPositionInfoLead);

			currentShip++;
			shipsLeft--;

			while (shipsLeft > 0)
			{
				// Rings are spaced by the separation-scaled ship length, with no safe radius
				// added.
				float radio = shipLong * currRow;

				Vec3 point1 = new Vec3(radio, 0, -shipWide / 2);
				Vec3 point2 = new Vec3(radio, 0, shipWide / 2);

				Rot2 r1 = new Rot2(point1);
				Rot2 r2 = new Rot2(point2);

				Rot2 rDelta = TacticalHelpers.DeltaAngle(r1, r2);

				float minAngle = rDelta.yaw;
				float extraAngle = ((float)Math.PI / 2) / 2;

				int maxShipsPerRow = ((int)((2 * (float)Math.PI) / minAngle));
				if (maxShipsPerRow >= shipsLeft)
				{
					minAngle = ((2 * (float)Math.PI) / shipsLeft);

					if (shipsLeft == 2)
					{
						extraAngle = ((float)Math.PI / 2);
					}
					else if (shipsLeft % 2 == 0)
					{
						extraAngle = ((float)Math.PI / 2) / 2;
					}
					else
					{
						extraAngle = 0;
					}
				}

				for (float angle = 0; angle < 2 * Math.PI; angle += minAngle)
				{
					Vec3 pos = Vec3.forward * radio * new Rot2(angle - extraAngle, 0);
					pos.y = 0;
					distance = (float)Math.Sqrt(2);

					SquadronPositionInfo squadronPositionInfo = new SquadronPositionInfo();
					squadronPositionInfo.distanceFromLeader = distance;
					squadronPositionInfo.relativeSquadronPosition = pos;
					squadronPositionInfoList.Add(ships[currentShip].ID, squadronPositionInfo);

					currentShip++;
					shipsLeft--;

					if (shipsLeft <= 0)
					{
						break;
					}
				}
				currRow++;
			}

		}

		/// <summary>
		/// A square of side ceil(√n). The front row holds the remainder n mod side (or a full
		/// side), and later rows are full and shifted by `offsetMid`. For example, 7 ships: side 3,
		/// front row of 1, then two rows of 3 shifted by (3 − 1)/2 = 1. The front row's middle ship
		/// becomes leader and every other slot is made relative to its slot.
		/// </summary>
		private void ClosedSquareFormation()
		{
			if (ships.Count == 0) return;
			squadronPositionInfoList.Clear();
			CreateGroups();

			Vec3 center = new Vec3(ships[0].wideValue * currentFormation.separationXRel + currentFormation.separationXAbs, 0f, ships[0].longValue * currentFormation.separationZRel + currentFormation.separationZAbs);

			// number of ships per side
			int reconstituteNumber = (int)Math.Ceiling(Math.Sqrt(ships.Count));

			// number of ships per frontal line
			int lineCount = ships.Count % reconstituteNumber;
			// A zero remainder means the square is exactly full, so the front row is a full side.
			if (lineCount == 0)
			{
				lineCount = reconstituteNumber;
			}

			// this is the index of the fleet and is used to retrieve the ship
			int aux = 0;

			for (int i = 0; i < reconstituteNumber; i++)
			{
				for (int j = 0; j < reconstituteNumber; j++)
				{
					if (aux >= ships.Count) continue;

					if (i == 0 && aux >= lineCount) break;

					// this is the shi in the middle
					float offsetMid = i > 0 ? (reconstituteNumber - lineCount) / 2f : 0;

					TacticalShip ship = ships[aux++];
					SquadronPositionInfo squadronPositionInfo = new SquadronPositionInfo();
					squadronPositionInfoList.Add(ship.ID, squadronPositionInfo);
					squadronPositionInfo.relativeSquadronPosition = new Vec3(i * -center.x, 0f, j * center.z - offsetMid);
				}
			}
			TacticalShip currentLeadShip = null;

			if (leadShip != null)
			{
				currentLeadShip = leadShip;
			}

			// this is the index position of the half line
			int halfIndex = lineCount / 2;
			// The leader is set directly, not through `SetLeader`, so no speed is carried over.
			leadShip = ships[halfIndex];

			if (currentLeadShip != null)
			{
				CopyOrdersToNewLeader(currentLeadShip);
			}

			// The leader's own slot keeps `distanceFromLeader` 0 (the default), which `ReOrder`
			// uses to promote it.
			for (int i = 0; i < ships.Count; i++)
			{
				if (i == halfIndex) continue;

				SquadronPositionInfo squadronPositionInfo = squadronPositionInfoList[ships[i].ID];
				squadronPositionInfo.relativeSquadronPosition -= squadronPositionInfoList[leadShip.ID].relativeSquadronPosition;
				squadronPositionInfo.distanceFromLeader = squadronPositionInfo.relativeSquadronPosition.Length();
			}
		}

		/// <summary>
		/// Box size is the slot layout's x/z extent plus one leader length and width. It is placed
		/// using the largest world x and z among ships plus half the leader's length and width, so
		/// it needs a non-null `leadShip`.
		/// </summary>
		private void CalculateFormationBox()
		{
			Vec3 minPos = Vec3.one * 1000;
			Vec3 maxPos = Vec3.one * -1000;

			foreach (SquadronPositionInfo spi in squadronPositionInfoList.Values)
			{
				Vec3 pos = spi.relativeSquadronPosition;
				minPos.x = Math.Min(pos.x, minPos.x);
				minPos.z = Math.Min(pos.z, minPos.z);

				maxPos.x = Math.Max(pos.x, maxPos.x);
				maxPos.z = Math.Max(pos.z, maxPos.z);
			}

			Vec3 maxShipPos = Vec3.one * -1000;

			for (int i = 0; i < ships.Count; i++)
			{
				Vec3 pos = ships[i].position;
				maxShipPos.x = Math.Max(pos.x, maxShipPos.x);
				maxShipPos.z = Math.Max(pos.z, maxShipPos.z);
			}

			// `size.x` pairs slot x-span with leader length and `size.z` pairs z-span with leader
			// width.
			Vec3 size = maxPos - minPos + new Vec3(leadShip.longValue, 0f, leadShip.wideValue);
			formationBox = new Box2D(new Vec2(maxShipPos.x + leadShip.longValue / 2, maxShipPos.z + leadShip.wideValue / 2), size.x, size.z);
		}

		/// <summary>
		/// Reassigns slots by world distance, each slot in dictionary order taking the nearest
		/// unassigned ship. The slot is placed at leader position plus the unrotated offset, unlike
		/// `GetSquadronOffset`. Neither `ships` order nor ships' `relativeSquadronPos` change, and
		/// there must be no more slots than ships.
		/// </summary>
		public void ReasingSquadronPostions()
		{
			List<SquadronPositionInfo> list = new List<SquadronPositionInfo>(squadronPositionInfoList.Values);
			List<TacticalShip> shipList = new List<TacticalShip>();
			shipList.AddRange(ships);
			squadronPositionInfoList.Clear();

			foreach (SquadronPositionInfo pos in list)
			{
				Vec3 worldPosition = leadShip.position + pos.relativeSquadronPosition;

				// Sorting by descending distance and taking `Last` picks the nearest ship. Among
				// equal distances, the stable sort makes it the one listed later.
				TacticalShip shipToAssign = shipList.OrderByDescending(m => (worldPosition - m.position).Length()).Last();
				squadronPositionInfoList.Add(shipToAssign.ID, pos);
				shipList.Remove(shipToAssign);
			}
		}
			
		/// <summary>
		/// Rebuilds the defence chain around `defendedSquadron` from task force squads in its
		/// `defenderList`. Ordered by lead hull class ascending, each defends the next one up, and
		/// the largest class defends the squadron directly. For classes 1, 2, 3, that gives 1→2,
		/// 2→3, 3→protected squadron.
		/// </summary>
		public void ReOrderDefenders(TacticalSquadron defendedSquadron)
		{
			TacticalSquadron leader = defendedSquadron;
			List<TacticalSquadron> defenders = new List<TacticalSquadron>();;

			foreach (TacticalSquadron squadron in taskforce.squads)
			{
				if (leader.defenderList.Contains(squadron))
				{
					defenders.Add(squadron);
				}
			}

			// Smaller hull classes end up further out, since each defender's radius stacks on the
			// one it defends.
			defenders = defenders.OrderBy(x => x.leadShip.blueprint.hull.hullClass).ToList();

			for (int i = 0 ; i<defenders.Count ; i++)
			{
				if ((i+1) == defenders.Count)
				{
					defenders[i].squadronDefended = leader;
				}
				else
				{
					defenders[i].squadronDefended = defenders[i+1];
				}
			}
		}

		/// <summary>
		/// Rebuilds the current formation without the minimum-ship fallback, always re-matches
		/// slots, and then teleports followers onto their slots. `CreateFormation` leaves ships to
		/// move there themselves.
		/// </summary>
		public void ForceFormation()
		{
			ChooseLeader();

			var method = typeof(TacticalSquadron).GetMethod(currentFormation.shape, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
			method.Invoke(this, null);
			ReOrder();
			CalculateFormationBox();

			// The leader is skipped because `GetSquadronOffset` returns zero for it.
			foreach (var ship in ships)
			{
				if (ship.IsLeader(false))
					continue;

				ship.position = GetSquadronOffset(ship);
			}
		}
		#endregion
		#region AI

		/// <summary>
		/// Only runs while a target squadron is set. Ships whose objective is missing or destroyed
		/// draw a fresh one, and `GetNewObjective` may clear all objectives if the target squadron
		/// has no ships.
		/// </summary>
		public virtual void ValidateObjectives()
		{
			if (targetSquadron != null)
			{
				foreach (TacticalShip ship in ships)
				{
					if (ship.captain.captainObjective == null ||
					    ship.captain.captainObjective.state == TacticalObject.State.Destroyed)
					{
						ship.captain.captainObjective = GetNewObjective();
					}
				}
			}
		}

		/// <summary>
		/// Per-tick order: advance the bob timer, fix objectives, adopt queued orders, step the
		/// state machine, then reconsider formation.
		/// </summary>
		public virtual void Process(float deltaTime)
		{
			randomYTimer += randomYFrequency * deltaTime;

			ValidateObjectives();

			// A newly adopted order resets the state to `Idle` before the switch. `ResolveState`
			// then moves to `FollowOrder`, and the order itself first runs on the following tick.
			ProcessUserOrders();

			switch (squadronState)
			{
				case State.Idle:
					{
						ResolveState(deltaTime);
						break;
					}
				case State.SelectingObjective:
					{
						SelectObjective(deltaTime);
						break;
					}
				case State.CheckRange:
					{
						CheckEnemysInRange(deltaTime);
						break;
					}
				case State.FollowOrder:
					{
						RunOrder(deltaTime);
						break;
					}
				case State.Brawling:
					{
						Brawling(deltaTime);
						break;
					}
				default:
					Debug.Log("The squadron AI of squadron " + ID + " is BROKEN");
					break;
			}

			// Formation checks run after the state step, so they see any order or objective chosen
			// this tick.
			CheckFormation();
		}

		/// <summary>
		/// Skipped for fighter bays, manual formations, single ships and coordinated moves.
		/// Otherwise it picks circle, line or default formation from threat and objective distance.
		/// </summary>
		public void CheckFormation()
		{
			if (this is TacticalFighterBay)
				return;

			if (automaticFormation == false)
				return;

			if (ships.Count <= 1)
				return;

			if (onCoordinatedMove == true)
				return;

			// Attacker ship counts are weighted by this squadron's own lead hull class, the same
			// weight as the own-side total. The class cancels, so the threat test amounts to
			// attacker ships ≥ 1.5 × own ships. For example, 4 own ships go defensive once 6
			// attacker ships are counted.
			float enemyFleetSize = 0;
			foreach (TacticalSquadron squadron in attackerList)
			{
				enemyFleetSize += squadron.ships.Count * leadShip.blueprint.hull.hullClass;
			}

			// With no objective the distance stays 0, which is below weapon range, so the line
			// formation is chosen.
			float objectiveDistance = 0; 

			// objectiveDistance is a plain distance, compared with the plain weapon range below.
			if (leadShip.captain.captainObjective != null)
				objectiveDistance = (leadShip.captain.captainObjective.position - leadShip.position).Length();

			// While defensive, the only decision is whether to leave. Once the threat drops below
			// the threshold, the default or line formation is chosen by objective range.
			if (onDefensiveFormation)
			{
				if (enemyFleetSize < ships.Count * leadShip.blueprint.hull.hullClass * 1.5f)
				{
					if (objectiveDistance > leadShip.GetMaxWeaponRange())
					{
						CreateFormation(SerializedData<TacticalFormationType>.Get(DEFAULT_FORMATION), true);
					}
					else
					{
						CreateFormation(SerializedData<TacticalFormationType>.Get("formation_line"), true);
					}

					onDefensiveFormation = false;
				}

				return;
			}

			if (ships.Count >= 3 && enemyFleetSize >= ships.Count * leadShip.blueprint.hull.hullClass * 1.5f)
			{
				CreateFormation(SerializedData<TacticalFormationType>.Get("formation_circle"), true);
				onDefensiveFormation = true;
			}
			else if (objectiveDistance > leadShip.GetMaxWeaponRange() && currentFormation.key != DEFAULT_FORMATION)
			{	
				// Distances exactly equal to max weapon range match neither branch, so the
				// formation is left unchanged.
				CreateFormation(SerializedData<TacticalFormationType>.Get(DEFAULT_FORMATION), true);
			}
			else if (objectiveDistance < leadShip.GetMaxWeaponRange() && currentFormation.key != "formation_line")
			{	
				CreateFormation(SerializedData<TacticalFormationType>.Get("formation_line"), true);
			}
			
		}

		/// <summary>
		/// Adopts the first queued envelope flagged as a user or admiral order; unflagged envelopes
		/// are skipped. `TakeOrder` ignores a repeat of the running order, so calling this every
		/// tick is harmless.
		/// </summary>
		public void ProcessUserOrders()
		{
			TacticalOrderEnvelope envelope = null;

			for (int i = 0; i < admiralOrders.Count; i++)
			{
				if (admiralOrders[i].isUserOrder || admiralOrders[i].isAdmiralOrder)
				{
					envelope = admiralOrders[i];
					break;
				}
			}

			if (envelope != null)
			{
				// Dropping to `Idle` abandons whatever step the previous order was in, so
				// `ResolveState` re-enters `FollowOrder` for the new one.
				if (envelope.order != currentOrder)
				{
					//if new orders are arrived, cancell any running
					squadronState = State.Idle;
				}

				// Order and flags are applied before `userOrderState` is updated from the order's
				// type.
				TakeOrder(envelope.order as TacticalSquadronOrder, envelope.isUserOrder, envelope.isAdmiralOrder);
				SetCurrentOrderByOrder(envelope.order as TacticalSquadronOrder);
			}
		}

		/// <summary>
		/// Counts flagged move orders in the queue, including the one currently running.
		/// </summary>
		public int GetCountOfUserMoveOrders()
		{
			int ret = 0;

			for (int i = 0; i < admiralOrders.Count; i++)
			{
				if (admiralOrders[i].isUserOrder || admiralOrders[i].isAdmiralOrder)
				{
					if (admiralOrders[i].order is TacticalOrderMove)
					{
						ret++;
					}
				}
			}

			return ret;
		}

		/// <summary>
		/// Returns the second flagged move order in the queue, the one after the first (usually
		/// running) move. Returns null when there are fewer than two.
		/// </summary>
		public TacticalOrderMove GetNextUserMoveOrder()
		{
			int found = 0;
			for (int i = 0; i < admiralOrders.Count; i++)
			{
				if (admiralOrders[i].isUserOrder || admiralOrders[i].isAdmiralOrder)
				{
					if (admiralOrders[i].order is TacticalOrderMove)
					{
						if (found > 0)
						{
							return admiralOrders[i].order as TacticalOrderMove;
						}

						found = 1;
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Exits the running order with `true`, binds and flags the new one, then enters it. A null
		/// `order` is not supported, because the flags are written unconditionally.
		/// </summary>
		public void TakeOrder(TacticalSquadronOrder order, bool isUserOrder = false, bool isAdmiralOrder = false)
		{
			if (order == currentOrder)
				return;

			if (currentOrder != null)
				currentOrder.OnExit(true);

			if (order != null)
				order.SetOwner(this);

			// Flags are set before `OnEnter` so the order can read them on entry.
			order.isUserOrder    = isUserOrder;
			order.isAdmiralOrder = isAdmiralOrder;
			currentOrder         = order;

			currentOrder.OnEnter();
		}

		/// <summary>
		/// Queues an envelope without touching `currentOrder`; `ProcessUserOrders` adopts it later.
		/// Enqueued orders append. Priority orders go to the front, first removing same-type
		/// entries if unique. Any other order replaces the whole queue, so [Move, Attack] plus a
		/// plain Move becomes [Move′].
		/// </summary>
		public void TakeOrder(TacticalOrderEnvelope admiralOrder)
		{
			var sqOrder = admiralOrder.order as TacticalSquadronOrder;

			if (sqOrder.enqueue == true)
			{
				admiralOrders.Add(admiralOrder);
			}
			else
			{
				if (sqOrder.IsPriorityOrder())
				{
					if (sqOrder.IsUnique())
					{
						admiralOrders.RemoveAll((TacticalOrderEnvelope o) =>
						{
							return o.GetOrder().GetType() == sqOrder.GetType();
						});
					}

					admiralOrders.Insert(0, admiralOrder);
				}
				else
				{
					// A non-enqueued, non-priority order discards every pending envelope.
					admiralOrders.Clear();
					admiralOrders.Add(admiralOrder);
				}
			}
		}

		/// <summary>
		/// Only move, attack, defend and hold-position orders change `userOrderState`.
		/// </summary>
		public void SetCurrentOrderByOrder(TacticalSquadronOrder order)
		{
			if (order is TacticalOrderMove)
			{
				SetCurrentOrderState(UserOrderState.Moving);
			}
			else if (order is TacticalOrderAttack)
			{
				SetCurrentOrderState(UserOrderState.Attacking);
			}
			else if (order is TacticalOrderDefend)
			{
				SetCurrentOrderState(UserOrderState.Defend);
			}
			else if (order is TacticalOrderHoldPosition)
			{
				SetCurrentOrderState(UserOrderState.HoldPosition);
			}
		}
		
		public void SetCurrentOrderState(UserOrderState state)
		{
			userOrderState = state;
		}

		/// <summary>
		/// `Run` returning true means the order is finished. Its envelope is then dropped from the
		/// queue, it exits with `false`, and the squadron goes back to `Idle`. With no order, the
		/// squadron also returns to `Idle`.
		/// </summary>
		public void RunOrder(float deltaTime)
		{
			if (currentOrder != null)
			{
				if (currentOrder.Run(deltaTime))
				{
					// Envelopes are matched by order reference, so the envelope holding this exact
					// order object is removed.
					TacticalOrderEnvelope	removeOrder = admiralOrders.Find(o => (o.order == currentOrder));
					if (removeOrder != null)
					{
						admiralOrders.Remove(removeOrder);
					}
					
					if (currentOrder != null)
					{
						currentOrder.OnExit(false);

						// A finished profile change refreshes the tactical combat UI if the
						// tactical view stage exists, so the shown profile updates.
						if (currentOrder is TacticalOrderChangeProfile)
						{
							StageTacticalView stageTacticalView = GameStage.Ref.GetStage<StageTacticalView>();
							if (stageTacticalView != null)
							{
								stageTacticalView.uiStateTactical.SWFTacticalCombat.Refresh();
							}
						}
						
						currentOrder = null;
						squadronState = State.Idle;
					}
				}
			}
			else
			{
				squadronState = State.Idle;
			}
		}

		/// <summary>
		/// With no order, a squadron is given a survive order if its leader is unarmed, or if any
		/// ship's base ship has an assigned leader while the admiral sets the lead aside. Otherwise
		/// it chooses objectives, or, when captain initiative is off for this owner, only checks
		/// range. With an order it follows that order.
		/// </summary>
		public void ResolveState(float deltaTime)
		{
			bool takeLeadOrder = false;
			foreach (TacticalShip ship in ships)
			{
				// A single ship with an assigned leader is enough to trigger the survive check.
				if (ship.baseShip != null && ship.baseShip.GetAssignedLeader() != null)
				{
					takeLeadOrder = true;
					break;
				}
			}

			// The survive order is taken before the initiative checks, so it overrides both
			// objective selection and range checking.
			if (currentOrder == null && (leadShip.blueprint.hull.isUnarmed || (takeLeadOrder && taskforce.admiral.setAsideLead)))
			{
				squadronState = State.FollowOrder;
				TakeOrder(new TacticalOrderSurvive(), false, false);
				return;
			}

			if (currentOrder == null && battlefield.turnOffCaptainIniciativeCivID != taskforce.owner.ID)
			{
				squadronState = State.SelectingObjective;
			}
			else if (currentOrder == null && battlefield.turnOffCaptainIniciativeCivID == taskforce.owner.ID)
			{
				squadronState = State.CheckRange;
			}
			else
			{
				squadronState = State.FollowOrder;
			}			
		}

		/// <summary>
		/// Scans enemy ships within `maxRange` of the leader, skipping untargetable and over-killed
		/// ones. A candidate replaces the current pick only if its hull-class gap to the leader is
		/// no larger and it is also closer. Returns the pick's squadron, or null.
		/// </summary>
		public TacticalSquadron GetTargetInRange()
		{
			TacticalShip target = null;
			List<TacticalObject> enemyShips = battlefield.grid.GetEnemyShipsOnRadio(leadShip, maxRange);
			int count = enemyShips.Count;
			while (--count >= 0)
			{
				TacticalShip possibleTarget = enemyShips[count] as TacticalShip;

				if (possibleTarget.HasState(TacticalObject.State.Untargeteable))
					continue;

				if (possibleTarget.IsOverKilled())
					continue;

				// Both conditions must hold, so a candidate with a smaller class gap but greater
				// distance does not replace the current pick.
				if (target == null || Math.Abs(possibleTarget.blueprint.hull.hullClass - leadShip.blueprint.hull.hullClass) <= Math.Abs(target.blueprint.hull.hullClass - leadShip.blueprint.hull.hullClass))
				{
					if (target == null || (leadShip.position - possibleTarget.position).LengthSq() < (leadShip.position - target.position).LengthSq())
					{
						target = possibleTarget;
					}
				}
			}

			if (target != null)
			{
				return target.ownerSquadron;
			}
			return null;
		}

		/// <summary>
		/// Attacks the in-range squadron's leader if one is found, otherwise returns to `Idle`.
		/// `ResolveState` sends it back here on the next tick, so scans run every second tick.
		/// </summary>
		public void CheckEnemysInRange(float deltaTime)
		{
			TacticalSquadron target = GetTargetInRange();

			if (target != null)
			{
				TacticalOrderAttack order = new TacticalOrderAttack(this, target, target.leadShip, false);
				TakeOrder(order);
				squadronState = State.FollowOrder;
			}
			else
			{
				squadronState = State.Idle;
			}
		}

		/// <summary>
		/// Chooses what to attack. Non-structure ships under a defensive task force only advance
		/// and hold. Escorts prefer the nearest enemy attacking any of the admiral's attacker
		/// squadrons, then their own first attacker. Others use the admiral's primary, secondary,
		/// then unarmed objective. With nothing found, the squadron moves a short random way
		/// forward.
		/// </summary>
		public void SelectObjective(float deltaTime)
		{
			// Structures skip defensive movement and always select objectives.
			if (leadShip.blueprint.hull.isStructure == false && taskforce.takeDefensePositions)
			{
				DefensiveMovement();
				return;
			}
			// chequeo si es escort
			TacticalSquadron objective = null;
			// This block only applies while the admiral has attacker squadrons.
			if (isEscort)
			{
				List<TacticalSquadron> admiralAttackers = taskforce.admiral.attackerList;
				if (admiralAttackers.Count > 0)
				{
					TacticalSquadron closest = null;
					foreach (TacticalSquadron squad in admiralAttackers)
					{
						foreach (TacticalSquadron attacker in squad.attackerList)
						{
							if (closest != null)
							{
								if ((leadShip.position - attacker.leadShip.position).LengthSq() >= (leadShip.position - closest.leadShip.position).LengthSq())
									continue;	//not closest
							}								
							closest = attacker;						
						}
					}

					if (closest != null)
					{
						objective = closest;
					}


					if (objective == null && attackerList.Count > 0)
					{
						objective = attackerList.First(); 
					}
						
					// The `Idle` set here does not last, because the fallbacks below always end in
					// `FollowOrder`.
					if (objective == null)
					{
						squadronState = State.Idle;
						foreach (TacticalShip ship in ships)
						{
							ship.Advance(1f);
						}
					}
				}
			}

			if (objective == null)
				objective = taskforce.admiral.GetPrimaryObjective(this);
			if (objective == null)
				objective = taskforce.admiral.GetSecundayObjective(this);
			if (objective == null)
				objective = taskforce.admiral.GetUnarmedObjective(this);

			//check if we select a new target or a new position
			if (objective != null)
			{
				TacticalOrderAttack order = new TacticalOrderAttack(this, objective, objective.leadShip, false);
				TakeOrder(order);
				squadronState = State.FollowOrder;
			}
			else
			{
				int randAng = battlefield.GetRandomNumber(45) * 2 - 45;	//range from -45 to 45 degrees (in integers)
				// The point lies 3 plus half the leader's length ahead within the random angle. A
				// length of 8 gives 7 units.
				Vec3 randomPosition = leadShip.position + (leadShip.rotation + new Rot2(randAng * Mathf.Deg2Rad, 0)).Direction() * (3f + leadShip.longValue / 2);
				TakeOrder(new TacticalOrderMove(this, randomPosition, -1f), false, false);
				squadronState = State.FollowOrder;			
			}
		}

		/// <summary>
		/// Alternates two targets: the admiral's brawl position and a point straight ahead. The
		/// switch happens each time `SetDestiny` returns true.
		/// </summary>
		public void Brawling(float deltaTime)
		{
			if (advancePos != null)
			{
				if (leadShip.SetDestiny(advancePos.Value))
				{
					advancePos = null;
				}
			}
			else
			{
				Vec3 pos = taskforce.admiral.GetBrawlPosition();
				if (leadShip.SetDestiny(pos))
				{
					// The point is half the leader's length plus the larger of a third of max
					// weapon range and 10. For example, length 6 and range 45 give 3 + 15 = 18
					// units ahead.
					advancePos = (leadShip.position + leadShip.rotation.Direction() * (leadShip.longValue / 2 + Math.Max(leadShip.GetMaxWeaponRange() / 3, 10)));
				}
			}
		}

		/// <summary>
		/// Enforces the formation's per-squadron ship cap for the hull type. It creates ceil(n/max)
		/// − 1 new squadrons, each taking floor(n/k) ships from the end, then recurses if this one
		/// still exceeds the cap. For example, 10 ships with cap 3: k = 4, 3 new squadrons of 2, 4
		/// remain; the recursion then splits off 2 more, leaving 2.
		/// </summary>
		public virtual List<TacticalSquadron> Cap(bool pushMessage = true, bool reOrder = true)
		{
			List<TacticalSquadron> createdSquadrons = new List<TacticalSquadron>();

			// chequeo si tiene cap
			int maxShips = GetMaxShips();

			// A cap of 0 means no cap property applies, and the squadron is left whole.
			if (ships.Count <= maxShips || maxShips == 0)
			{
				return createdSquadrons; // esta fine esta ordenado
			}

			// El squadron tiene mas de lo que deberia... busco una division
			int remainder = (int)Math.Ceiling((float)ships.Count / maxShips); //resto de la division
			int shipsPerSquadron = (int)Math.Floor((float)ships.Count / remainder);	//entero, cantidad de barcos por cada squadron nuevo

			//por ahora ignoro el resto
			// creo los squadron esos y la flota
			remainder--; // si sobran 2 squadrons, entonces creo 1 extra... muevo naves del squadron que seobra lo que sobra

			// Each moved ship posts its own split message, followed by one finish marker per new
			// squadron.
			for (int i = 0; i < remainder; i++)
			{
				// el nuevo squadron
				TacticalSquadron np = taskforce.CreateSquadron();
				createdSquadrons.Add(np);

				// transfiero naves al nuevo squadron
				for (int j = 0; j < shipsPerSquadron; j++)
				{
					TacticalShip ship = ships.Last();

					if (pushMessage)
						battlefield.PushMessage(new MessageTacticalSquadronAction(ship.ID, np.ID, ID, MessageTacticalSquadronAction.ActionType.SplitJoinByUserOrder), false);

					RemoveShip(ship, reOrder, false);
					np.AddShip(ship, reOrder);
				}

				if (pushMessage)
					battlefield.PushMessage(new MessageTacticalSquadronAction(-1, -1, -1, MessageTacticalSquadronAction.ActionType.SplitJoinFinished), false);

				np.CreateFormation(currentFormation, true);
				np.CopyUserSettingsFromSquadron(this);
				// para el propio aca
			}
			// This squadron's formation is rebuilt after all transfers, before the recursive
			// check.
			CreateFormation(currentFormation, true);
			// si el creado tiene que ser re-squadroneado... muajajajaja
			createdSquadrons.AddRange(Cap(pushMessage, reOrder));
			// retorno la lista creada de squadrons
			return createdSquadrons;
		}

		/// <summary>
		/// Picks the largest formation for the current ship count under the first ship's max-ships
		/// property, then builds it, re-matching ships to slots.
		/// </summary>
		public void SetLargestFormation()
		{
			TacticalSquadron ts = this;

			int count = ships.Count;

			if (count == 0) return;

			string key = ships[0].blueprint.hull.maxShipsProperty;

			currentFormation = SerializedData<TacticalFormationType>.Get(TacticalFormationType.GetLargestPossibleFormation(count, key));

			ts.CreateFormation(currentFormation);
		}

		/// <summary>
		/// Reads an `int` field of the current formation type whose name is the first ship's hull
		/// `maxShipsProperty`. An empty property name or a non-int value gives 0. The named field
		/// must exist and the squadron must have ships.
		/// </summary>
		private int GetMaxShips()
		{
			int? maxShipsPerSquadron = 0;

			// The property name selects which formation field holds the cap, so different hulls
			// can have different caps in the same formation.
			if (!string.IsNullOrEmpty(ships[0].blueprint.hull.maxShipsProperty))
			{
				System.Reflection.FieldInfo fieldInfo = currentFormation.GetType().GetFields().Where(f => f.Name == ships[0].blueprint.hull.maxShipsProperty).SingleOrDefault();
				maxShipsPerSquadron = fieldInfo.GetValue(currentFormation) as int?;
			}

			return (maxShipsPerSquadron.HasValue ? maxShipsPerSquadron.Value : 0);
		}

		/// <summary>
		/// Starts at a random ship and walks the list cyclically, looking for a non-destroyed ship
		/// with a ready special module of `moduleKey`. For ramming, a ready ramming weapon also
		/// counts. It gives up after n + n/2 attempts, so with 4 ships after 6, and returns null.
		/// </summary>
		public TacticalShip GetShipToUseModule(string moduleKey, out TacticalShip.WeaponState ws)
		{
			ws = null;
			if (ships.Count == 0) return null;

			int randomShip = leadShip.battlefield.GetRandomNumber(0, ships.Count);

			TacticalShip shipToUseModule = null;
			var cant = 0;
			// `ws` holds the weapon state found for the ship being checked. The caller gets the
			// one belonging to the returned ship.
			while (shipToUseModule == null)
			{
				shipToUseModule = ships[randomShip];
				ws = shipToUseModule.specialModules.Find(p => p.weaponSlot.module.key == moduleKey && p.ReadyToFire());
				if(moduleKey == "shipmodule_ramming" && shipToUseModule.rammingWeaponState.ReadyToFire())
					ws = shipToUseModule.rammingWeaponState;

				if (shipToUseModule.HasState(TacticalObject.State.Destroyed) || ws == null)
				{
					shipToUseModule = null;
					randomShip = (randomShip + 1) % ships.Count;
					// The attempt limit exceeds the ship count, so a walk from any start covers
					// every ship at least once.
					if(++cant == ships.Count + (ships.Count/2))
						break;
				}
			}

			return shipToUseModule;
		}

		/// <summary>
		/// The first call moves the leader forward by max(6, |7 − hull class|) units: class 2 gives
		/// 6 and class 15 gives 8. Every later call issues hold position.
		/// </summary>
		private void DefensiveMovement()
		{
			//makes a move forward and then start to hold position
			if (movementStep == 0)
			{
				//movement orders
				float dist = Math.Max(6, Math.Abs(7 - leadShip.blueprint.hull.hullClass));	//1.5 km if they aren't extreme sizes
				Vec3 pos = leadShip.position + leadShip.rotation.Direction() * dist;
				TakeOrder(new TacticalOrderMove(pos, -1f), false, false);
				movementStep++;
			}
			else
			{
				TakeOrder(new TacticalOrderHoldPosition(this, true), false, false);
			}
			// Both branches hand control to the order just taken.
			squadronState = State.FollowOrder;
		}

		#endregion

	}
}
