/*
 * Models one civilization's group of ships and where it sits on the navigation graph: either
 * orbiting a node, or partway along a jump in travelPath, located by lastPathNodeIndex and
 * currentJumpProgress. ProcessMovement advances one step per call, and arrival runs through
 * OnTargetReached, which updates orbit lists, visits and the owner's knowledge. Per-ship status
 * flags are folded by RefreshFleetStatus into a fleet-wide any-mask (status) and all-mask
 * (statusAll), so every change to the ship list or to ship flags must be followed by that call.
 * Detection works both ways: scannersByCiv holds the foreign scanners that currently see this
 * fleet, and UpdateVisibilityRange asks the owner to scan outward from it. Fleet and settlement
 * combat is resolved here, then dispatched as messages, and ships are removed only through
 * DestroyShip and DestroyFleet.
 */
using Backend.Achievements;
using Backend.Civilizations;
using Backend.Core;
using Backend.Diplomacy;
using Backend.Galaxy;
using GameCore.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Backend.Settlements;
using Backend.Leaders;
using System.Linq;
using Debug = UnityEngine.Debug;
using Mathf = UnityEngine.Mathf;

namespace Backend.Fleets
{
	/// <summary>
	/// Acts as a detectable target (IPositionDetectable), a scanner (IPositionScanner), a receiver
	/// of player and AI actions (IActionHandler through RunAction) and a checksummed object whose
	/// sub-checksums are its ships.
	/// </summary>
	[GameData]
	public class Fleet : ObjectBase, IPositionDetectable, IPositionScanner, IActionHandler, IChecksum
	{
		/// <summary>
		/// Stays -1 until the owner-and-node constructor stamps it with universe.turn; it is shown
		/// by ToString and included in the checksum fields.
		/// </summary>
		public int turnOfCreation = -1;
		public Civilization owner;
		/// <summary>
		/// Route layout: while travelling, travelPath[lastPathNodeIndex] is the node last departed
		/// and travelPath[lastPathNodeIndex + 1] is the next one. After every final arrival, and on
		/// creation, the list holds only the current node, so a single entry means there are no
		/// orders.
		/// </summary>
		public List<NavigationNode> travelPath = new List<NavigationNode>();
		/// <summary>
		/// Null exactly while the fleet is between nodes: ProcessMovement clears it on departure
		/// and OnTargetReached sets it on arrival. Many queries return empty results or null when
		/// it is null.
		/// </summary>
		public NavigationNode orbiting;
		public NavigationNode retreatNode;
		/// <summary>
		/// The node the fleet last left orbit from. It is passed to the path finder and to
		/// CanMoveAcross as the node the fleet came from, it is the first choice in
		/// GetRetreatNavNode, and CanMergeWith compares its star system.
		/// </summary>
		public NavigationNode lastNode;
		public int lastPathNodeIndex;
		/// <summary>
		/// Fraction of the current jump already covered, from 0 up to at least 1; ProcessMovement
		/// adds 1 / jumpLength per call and resets it to 0 on arrival.
		/// </summary>
		public float currentJumpProgress;
		public float previousJumpProgress;
		public NavigationNode origin;
		/// <summary>
		/// Turns needed for the current jump, computed when the fleet leaves orbit. For example,
		/// jumpLength 4 makes progress go 0.25, 0.5, 0.75, 1.0, so arrival happens on the fourth
		/// ProcessMovement call.
		/// </summary>
		public float jumpLength;
		/// <summary>
		/// Turn of the last movement or action, stamped by SetActivity; GetIdleTime measures from
		/// it.
		/// </summary>
		public int lastActivity;
		/// <summary>
		/// One bit per civilization index; IsVisibleTo reads it and CS_Visible hashes it into the
		/// checksum.
		/// </summary>
		public BitField visible;
		/// <summary>
		/// Cached position; it changes only when CalculatePosition runs, so code that edits the
		/// route or progress must call it before Position is read.
		/// </summary>
		protected Vec3 position;
		/// <summary>
		/// Read by IsObjectInVisibilityRange and cleared when the fleet's last ship is destroyed.
		/// </summary>
		protected HashSet<ObjectBase> objectsInVisibilityRange = new HashSet<ObjectBase>();
		[NonSerialized]
		private Dictionary<Civilization, List<IPositionScanner>> scannersByCiv = new Dictionary<Civilization, List<IPositionScanner>>();
		/// <summary>
		/// Backing list of ships. The Ships property hands out copies, so every change goes through
		/// the add, remove, split and destroy methods here, which keep SetFleet, messages and
		/// RefreshFleetStatus in step.
		/// </summary>
		List<Ship> ships = new List<Ship>();
		public Star homeStar;
		/// <summary>
		/// Any-mask: the OR of the flags of every non-deleted ship, so a bit is set when at least
		/// one ship has it.
		/// </summary>
		private FleetStatus status;
		/// <summary>
		/// All-mask: the AND of the flags of every non-deleted ship, so a bit is set only when
		/// every ship has it. For ships {Guard} and {Guard, AlreadyMoved}, status is
		/// Guard|AlreadyMoved and statusAll is Guard.
		/// </summary>
		private FleetStatus statusAll;
		public bool statusDirty = true;
		/// <summary>
		/// Set when the next jump leaves the current star system; ProcessMovement clears it on
		/// every arrival.
		/// </summary>
		public bool useFTLEngines;
		public int passiveEnemyInitialTurn = 0;
		public int passiveEnemyID = -1;
		/// <summary>
		/// While true, PlotPath returns the current route unchanged, MoveTo refuses new orders and
		/// RunAction ignores flag, move and attack actions. ProcessMovement sets it on departure
		/// towards an anomaly and for the trip back from one, and clears it on a normal final
		/// arrival.
		/// </summary>
		public bool automaticPathActive = false;
		/// <summary>
		/// Turn stamped by OnTargetReached on each arrival, including teleports; part of the
		/// checksum.
		/// </summary>
		public int arrivedOnTurn = 0;
		/// <summary>
		/// Cached largest scanner bonus of any ship, recomputed in the constructor and in OnTurn
		/// and added to the owner's base range by GetScannerRange.
		/// </summary>
		public float scannerRangeBonus = 0.0f;
		/// <summary>
		/// -1 means not computed yet; GetFleetTravelSpeed computes it lazily, and ProcessMovement
		/// recomputes it before every step so ship changes are picked up.
		/// </summary>
		public float travelSpeed = -1f;
		/// <summary>
		/// Static, so one checksum description is built on the first GetChecksumObject call and
		/// shared by every fleet.
		/// </summary>
		private static CheckSum checksum;

		/// <summary>
		/// Leaves every field at its initializer with no owner, node or ships, so members that read
		/// owner, orbiting or travelPath cannot run until those are filled in.
		/// </summary>
		public Fleet()
		{
		}

		/// <summary>
		/// Sets only the universe through the base constructor; owner, node and ships still have to
		/// be filled in.
		/// </summary>
		public Fleet(Universe localUniverse)
			: base(localUniverse)
		{
		}

		/// <summary>
		/// Builds a fleet of initialShips in orbit at s. The order matters: orbiting must be set
		/// before CalculatePosition, ships must be attached before RefreshFleetStatus, and the
		/// scanner bonus must be computed before UpdateVisibilityRange reads GetScannerRange.
		/// </summary>
		public Fleet(Civilization o, NavigationNode s, List<Ship> initialShips)
			: base(o.universe)
		{
			// The owner registers the fleet first, so the creation message below and the owner's
			// scanning already include it.
			o.AddFleet(this);
			// Only the owner's bit is set here; other civilizations' bits are not set in this
			// constructor.
			visible.Set(o.index);
			owner = o;
			orbiting = s;
			origin = s;
			lastNode = s;
			// travelPath is still empty and currentJumpProgress is 0, so InTransit is false and
			// the position is simply the node's.
			CalculatePosition();
			s.AddOrbitingFleet(this);
			turnOfCreation = universe.turn;
			// homeStar is null when the node's root is not a Star, because the cast uses 'as'.
			homeStar = orbiting.Root as Star;
			// The route starts as the single current node, which is the 'no orders' layout that
			// InTransit and the ETA methods expect.
			travelPath.Add(orbiting);
			// The list is copied, so later changes to the caller's list do not touch this fleet.
			ships = new List<Ship>(initialShips);
			foreach (Ship s2 in initialShips)
			{
				// Each ship is pointed at this fleet; the constructor does not take the ships out
				// of any earlier fleet's list.
				s2.SetFleet(this);
			}

			// Status masks must be built from the attached ships before the created message goes
			// out, so listeners read correct any and all flags.
			RefreshFleetStatus();
			// The reason is ByFleetSplitting for every fleet built through this constructor,
			// whatever the caller.
			owner.universe.DispatchMessage(new MessageOnFleetCreated(this, MessageOnFleetCreated.Reason.ByFleetSplitting));

			// With the deep scanner achievement the whole parent system is revealed through
			// DeepScanOrbit instead of only visiting the node.
			if (owner.HasAchievement("techachievement_deep_scanner"))
			{
				DeepScanOrbit();
			}
			else
			{
				s.Visit(this);
			}
			// The bonus must be ready before UpdateVisibilityRange, because the scans it starts
			// use GetScannerRange.
			scannerRangeBonus = CalculateScannerRangeBonus();
			UpdateVisibilityRange();
		}

		public NavigationNode LastSafeNode
		{
			get
			{
				// The node the fleet is at, or while in transit the node it last departed; it is
				// null only when neither exists.
				return orbiting != null ? orbiting : LastDepartedNode;
			}
		}

		public NavigationNode LastDepartedNode
		{
			get
			{
				// Outside transit this is null. When a fleet orbits at the start of a route with
				// orders, InTransit is true, so this returns travelPath[0], the node it is still
				// orbiting.
				return InTransit() ? travelPath[lastPathNodeIndex] : null;
			}
		}

		public NavigationNode NextDestination
		{
			get
			{
				// Reads the entry after lastPathNodeIndex, so it needs a route with at least one
				// node after the current index.
				return InTransit() ? travelPath[lastPathNodeIndex + 1] : null;
			}
		}

		public NavigationNode FinalDestination
		{
			get
			{
				// The last entry of the route; null outside transit, even though travelPath then
				// still holds the current node.
				return InTransit() ? travelPath[travelPath.Count - 1] : null;
			}
		}

		public NavigationNode PredictedPosition
		{
			get
			{
				// The start node for path searches: the orbited node, or during a jump the node
				// being approached, since the jump in progress cannot be undone.
				return orbiting != null ? orbiting : NextDestination;
			}
		}

		/// <summary>
		/// Includes Anomaly, Planet and Star classes.
		/// POSSIBLE NULL RETURN
		/// </summary>
		/// <returns></returns>
		public NavigationNode GetCurrentNavigationNode()
		{
			return orbiting;
		}

		public void DetectionBeganBy(IPositionScanner scanner, bool iAmMoving)
		{
			// A null scanner is logged and ignored, so neither the map nor the scanner's owner
			// changes.
			if (scanner == null)
			{
				Client.LogError("Invalid Parameter. Trying to detect " + this);
				return;
			}
			Civilization scannerCiv = scanner.GetOwner();
			List<IPositionScanner> scanners;
			// A civilization's scanner list is created on its first detection.
			if (!scannersByCiv.TryGetValue(scannerCiv, out scanners))
			{
				scanners = new List<IPositionScanner>();
				scannersByCiv[scannerCiv] = scanners;
			}

			// Registering the same scanner twice is logged and ignored, so OnEnemyFleetDetected
			// fires once per scanner.
			if (scanners.Contains(scanner))
			{
				Client.LogError("Invalid Parameter. Trying to detect " + this);
				return;
			}

			scanners.Add(scanner);
			// The owner is told only after the add, so IsInScannerRange already reports true while
			// the callback runs.
			scannerCiv.OnEnemyFleetDetected(this, scanner, iAmMoving);
		}

		/// <summary>
		/// This method is called when the owner of the scanner (how you know the scanner instance) is no longer considering us as something to scan for.
		/// </summary>
		public void DetectionEndedBy(IPositionScanner scanner)
		{
			// Null scanners, unknown owners and scanners never registered are all logged and leave
			// the map unchanged.
			if (scanner == null)
			{
				Client.LogError("Invalid Parameter. Trying to end detection of " + this);
				return;
			}
			Civilization scannerCiv = scanner.GetOwner();
			List<IPositionScanner> scanners;
			if (!scannersByCiv.TryGetValue(scannerCiv, out scanners))
			{
				Client.LogError("Unable to end node (" + this + ") detection. Scanner owner doesn't found.");
				return;
			}

			if (!scanners.Contains(scanner))
			{
				Client.LogError("Unable to end node (" + this + ") detection. never detected in first place.");
				return;
			}

			scanners.Remove(scanner);

			// The key is dropped with its last scanner, so ScanningCivilizations and
			// IsInScannerRange list only civilizations that still see the fleet.
			if (scanners.Count == 0)
			{
				scannersByCiv.Remove(scannerCiv);
			}

			// The callback comes after removal, so during it IsInScannerRange is already false if
			// this was the civilization's last scanner.
			scannerCiv.OnEnemyFleetLost(this, scanner);
		}

		/// <summary>
		/// // a Node is detectable by byCiv if on my list, there is a scanner that is mine which in return calls 'this.IsInScannerRange' to obtain whether it can be scanned or not
		/// </summary>
		public bool IsInScannerRange(Civilization byCiv)
		{
			// Omniscient civilizations always count as scanning, whether or not they registered a
			// scanner.
			if (byCiv.IsOmniscient())
			{
				return true;
			}
			List<IPositionScanner> scanners;
			// Since empty lists are removed in DetectionEndedBy, a key normally means at least one
			// scanner; the count check still covers an empty list.
			if (!scannersByCiv.TryGetValue(byCiv, out scanners))
			{
				return false;
			}
			return scanners.Count > 0;
		}

		public IEnumerable<Civilization> ScanningCivilizations
		{
			get
			{
				// This is the dictionary's live key collection, so scannersByCiv must not be
				// changed while a caller iterates it; .NET dictionaries throw
				// InvalidOperationException in that case.
				return scannersByCiv.Keys;
			}
		}

		/// <summary>
		/// Use this when asking to see if a particular pscanner that was previously added to the collector repetitively.
		/// </summary>
		public bool IsAlreadyDetectedBy(IPositionScanner scanner)
		{
			if (scanner == null)
			{
				Client.LogError("Invalid Parameter. Trying to end node (" + this + ") detection and scanner is null.");
				return false;
			}
			// Looks the scanner up only under its own owner's list, so the same scanner is never
			// counted under two civilizations.
			Civilization scannerCiv = scanner.GetOwner();
			List<IPositionScanner> scanners;
			if (!scannersByCiv.TryGetValue(scannerCiv, out scanners))
			{
				return false;
			}
			return scanners.Contains(scanner);
		}

		/// <summary>
		/// NEVER RETURNS NULL
		/// </summary>
		public List<IPositionScanner> GetAllScanningMe(Civilization civ)
		{
			// Returns a new list, so callers may change it freely; a null civ collects scanners
			// from every civilization.
			var result = new List<IPositionScanner>();
			if (civ != null)
			{
				List<IPositionScanner> civScanners;
				if (scannersByCiv.TryGetValue(civ, out civScanners))
				{
					result.AddRange(civScanners);
				}
			}
			else
			{
				foreach (List<IPositionScanner> scanners in scannersByCiv.Values)
				{
					result.AddRange(scanners);
				}
			}
			return result;
		}

		/// <summary>
		/// Returns the number of scanners of a certain civilization detecting this fleet (optionally excluding omniscience bonus).
		/// </summary>
		/// <returns></returns>
		public int GetScannersCount(Civilization civ, bool ignoreOmniscient = false)
		{
			// With ignoreOmniscient, OmniscientModule scanners are skipped. For example, a
			// civilization seeing the fleet with one fleet scanner and one OmniscientModule gives
			// 2 normally and 1 with the flag; a null civ sums over all civilizations.
			if (civ != null)
			{
				var scanners = new List<IPositionScanner>();
				if (scannersByCiv.TryGetValue(civ, out scanners))
				{
					return ignoreOmniscient ? scanners.Count(s => !(s is OmniscientModule)) : scanners.Count;
				}
				return 0;
			}
			else
			{
				int count = 0;
				foreach (List<IPositionScanner> scanners in scannersByCiv.Values)
				{
					count += ignoreOmniscient ? scanners.Count(s => !(s is OmniscientModule)) : scanners.Count;
				}
				return count;
			}
		}

		/// <summary>
		/// Returns whether a particular civ is already detecting this fleet by scanners coming from our fleets.
		/// </summary>
		/// <returns></returns>
		public bool AlreadyDetectedByFleets(Civilization civ)
		{
			// True only when at least one of the civ's scanners here is itself a Fleet, so
			// scanners of any other kind do not count.
			List<IPositionScanner> scanners;
			if (!scannersByCiv.TryGetValue(civ, out scanners))
			{
				return false;
			}
			foreach (IPositionScanner ps in scanners)
			{
				if (ps is Fleet)
				{
					return true;
				}
			}
			return false;
		}

		public void UpdateVisibilityRange()
		{
			// Outward scanning from this fleet runs first (nodes, then enemy fleets), then every
			// other civilization's scanners are checked against this fleet, so both directions
			// reflect the current position.
			owner.ScanNavigationNodesInRange(this);
			owner.ScanEnemyFleetsInRange(this);
			ReevaluateOthersScanDetectionOfMe();
		}

		public bool IsObjectInVisibilityRange(ObjectBase obj)
		{
			return objectsInVisibilityRange.Contains(obj);
		}

		public void ReevaluateOthersScanDetectionOfMe(bool isMoving = false)
		{
			// Hands each foreign civilization's full scanner list to the overload below; the
			// owner's own scanners are skipped.
			foreach (Civilization otherCiv in universe.civilizations)
			{
				if (owner.ID == otherCiv.ID)
				{
					continue;
				}
				ReevaluateOthersScanDetectionOfMe(otherCiv.GetAllScanners(), isMoving);
			}
		}

		public BitField CalculateCurrentVisibilityStatus()
		{
			BitField visible;
			visible = new BitField();
			// Builds a fresh mask with one bit per foreign civilization that has at least one live
			// scanner which its owner says sees this fleet. The owner's own bit is never set here;
			// the result is sent with moved and reaching messages.
			foreach (Civilization otherCiv in universe.civilizations)
			{
				if (owner.ID == otherCiv.ID)
					continue;

				List<IPositionScanner> scanners = otherCiv.GetAllScanners();
				foreach (IPositionScanner scanner in scanners)
				{
					// Both sides must be undeleted and belong to different owners before the
					// scanner owner's IsFleetVisibleBy is consulted.
					bool isInScannerRange = !scanner.IsDeleted() && !IsDeleted() && scanner.GetOwner().ID != owner.ID;
					if (isInScannerRange && scanner.GetOwner().IsFleetVisibleBy(this, scanner))
					{
						visible.Set(otherCiv.index);
					}
				}
			}

			return visible;
		}

		public void ReevaluateOthersScanDetectionOfMe(IEnumerable<IPositionScanner> scannersToEvaluate, bool isMoving = false)
		{
			if (scannersToEvaluate == null)
			{
				Client.Log("InvalidParameter. scannersToEvaluate==null");
				return;
			}
			foreach (IPositionScanner scanner in scannersToEvaluate)
			{
				// Only the precondition (both alive, different owners) is computed here; the range
				// decision and any detection change are left to the scanner owner's
				// EvaluateScanDetection. Once this fleet is deleted, the flag is false for every
				// scanner.
				bool isInScannerRange = !scanner.IsDeleted() && !IsDeleted() && scanner.GetOwner().ID != owner.ID;
				scanner.GetOwner().EvaluateScanDetection(scanner, isInScannerRange, this, isMoving);
			}
		}

		/// <summary>
		/// Get all anomalies within scope and have owner tracked them for later access
		/// </summary>
		private void UpdateAnomaliesInVisibilityRange()
		{
			foreach (Anomaly anomaly in universe.anomalies)
			{
				// Consumed anomalies are skipped before the range test, so they never trigger
				// detection again.
				if (anomaly.consumed)
				{
					// we no longer track consumed anomalies
					continue;
				}
				bool b = DetectPosition(anomaly.position);
				bool a = owner.knownAnomalies.Find(st => st.ID == anomaly.ID) != null;
				// Fires only for anomalies inside scanner range that the owner does not already
				// list in knownAnomalies, so each anomaly is reported once.
				bool detected = b && !a;
				if (detected)
					owner.OnAnomalyDetected(anomaly, this);
			}
		}

		public NavigationNode GetLastOrbiting()
		{
			if (orbiting != null)
			{
				return orbiting;
			}
			// Unlike GetCorrectedOrbitingNode, which returns null, this throws when there is
			// neither an orbited node nor a departed node.
			NavigationNode lastDepartedNode = LastDepartedNode;
			if (lastDepartedNode == null)
			{
				throw new InvalidOperationException("last departed node is null");
			}
			return lastDepartedNode;
		}

		public Vec3 Position
		{
			get
			{
				return position;
			}
		}

		protected void CalculatePosition()
		{
			if (InTransit())
			{
				// Linear interpolation between the departed and next nodes. For example, departing
				// (0,0,0) towards (10,0,0) with progress 0.3 gives (3,0,0); at the start of a
				// route progress is 0, so the position is the departed node's.
				position = LastDepartedNode.Position + (NextDestination.Position - LastDepartedNode.Position) * currentJumpProgress;
			}
			else
			{
				// Orbiting and not in transit: the position snaps to the node.
				position = orbiting.Position;
			}
		}

		public FleetStatus GetStatus()
		{
			return status;
		}

		internal override void PostInit()
		{
			// Visibility is refreshed before the base post-initialization, so scans run on the
			// fully set-up fleet.
			UpdateVisibilityRange();
			base.PostInit();
		}

		public List<Ship> Ships
		{
			get
			{
				// Returns a copy, so adding to or removing from the result does not change the
				// fleet; use the add and remove methods instead.
				return new List<Ship>(ships);
			}
		}

		/// <summary>
		/// POSSIBLE NULL RETURN (if no ship found with ID).
		/// </summary>
		public Ship GetShipByID(int id)
		{
			foreach (Ship s in ships)
			{
				if (s.ID == id)
				{
					return s;
				}
			}
			return null;
		}

		/// <summary>
		/// Ships will never get null owner or null fleet.
		/// </summary>
		/// <param name="shipToAdd"></param>
		public void AddSingleShip(Ship shipToAdd)
		{
			// The ship must be in the list before the status refresh and detection re-check,
			// because both read ships directly (detection distance uses the largest hull). Nothing
			// here takes the ship out of a previous fleet's list.
			ships.Add(shipToAdd);
			shipToAdd.SetFleet(this);
			universe.DispatchMessage(new MessageOnFleetAltered(this, null));
			RefreshFleetStatus();
			ReevaluateOthersScanDetectionOfMe();
		}

		/// <summary>
		/// Ships will never get null owner or null fleet.
		/// </summary>
		/// <param name="shipsToAdd"></param>
		public void AddMultipleShips(List<Ship> shipsToAdd, Fleet commingFromThisFleet = null)
		{
			// An empty list returns early, so no altered message or detection pass is sent for a
			// no-op.
			if (shipsToAdd.Count == 0)
			{
				return;
			}
			ships.AddRange(shipsToAdd);
			foreach (Ship s in shipsToAdd)
			{
				s.SetFleet(this);
			}
			// The source fleet, if any, travels with the altered message.
			universe.DispatchMessage(new MessageOnFleetAltered(this, commingFromThisFleet));
			RefreshFleetStatus();
			ReevaluateOthersScanDetectionOfMe();
		}

		/// <summary>
		/// If ships.Count == 0, the fleet must be immediately discarded and "properly destroyed" using DestroyFleet().
		/// </summary>
		/// <param name="shipsToRemove"></param>
		public void RemoveMultipleShips(List<Ship> shipsToRemove, Fleet goingToThisFleet = null)
		{
			// An empty list returns early. Removed ships keep their fleet reference; SplitFleet
			// and RunActionBlockNode re-point them by adding them to the receiving fleet.
			if (shipsToRemove.Count == 0)
			{
				return;
			}
			foreach (Ship ship in shipsToRemove)
			{
				ships.Remove(ship);
			}
			// The altered message names the fleet the ships go to, which may be null.
			universe.DispatchMessage(new MessageOnFleetAltered(this, goingToThisFleet));

			// When no colonize action remains after the removal, the colony-ship indicator for
			// this fleet is switched off.
			if (!HasTurnActionColonize())
			{
				universe.DispatchMessage(new MessageGalaxyIndicator(false, GalaxyIndicator.ColonyShipArrived, this, owner, -1));
			}

			// The masks are rebuilt after the removal, and others re-evaluate detection because
			// the largest hull detection range may have dropped.
			RefreshFleetStatus();
			ReevaluateOthersScanDetectionOfMe();
		}

		/// <summary>
		/// Appends the ship info of this fleet's ships to the list.
		/// </summary>
		/// <param name="shipInfoList"></param>
		public void AppendShipInfoToList(ref List<ShipInfo> shipInfoList)
		{
			FleetHelper.AddShipsToShipInfoList(ref shipInfoList, ships);
		}

		/// <summary>
		/// Returns the number of ships per blueprint type.
		/// </summary>
		public Dictionary<int, int> GetShipsCountByBlueprints()
		{
			return FleetHelper.ShipsCountByBlueprintType(ships);
		}

		/// <summary>
		/// Counts ships matching this blueprint through FleetHelper over the whole ship list.
		/// </summary>
		public int GetShipsCountByBlueprint(ShipBlueprint blueprint)
		{
			return FleetHelper.GetShipsCountByBlueprint(blueprint, ships);
		}

		/// <summary>
		/// Returns a list of ships with 'blueprint'.
		/// </summary>
		public List<Ship> GetShipsByBlueprint(ShipBlueprint blueprint)
		{
			var result = new List<Ship>();
			foreach (Ship ship in ships)
			{
				if (ship.blueprint.ID == blueprint.ID)
				{
					result.Add(ship);
				}
			}
			return result;
		}

		public int GetActiveShipsCount()
		{
			// Only ships not yet deleted are counted, unlike ships.Count.
			return ships.Count(m => !m.IsDeleted());
		}

		/// <summary>
		/// Used to generate "adding to queue" entries. Return split for the first 'blueprint' found.
		/// MIGHT RETURN NULL.
		/// Will not return SplitData if no ships found with 'blueprint'
		/// Will only return at most 'maxShips' ships. Give 0 to return all ships without limit.
		/// </summary>
		public Split GetSplitDataForBluePrint(ShipBlueprint blueprint, int maxShips = 0)
		{
			// A null blueprint returns null. Matching here compares blueprint references, not IDs.
			// For example, 5 matching ships with maxShips 3 return count 3 as soon as the third is
			// found; maxShips 0 returns 5; no matches returns null.
			if (blueprint == null)
			{
				return null;
			}
			var split = new Split();
			foreach (Ship ship in ships)
			{
				if (ship.blueprint == blueprint)
				{
					split.count++;
					split.blueprintID = blueprint.ID;

					if (maxShips != 0 && split.count >= maxShips)
					{
						return split;
					}
				}
			}
			if (split.count > 0)
			{
				return split;
			}
			return null;
		}

		public bool ContainsShip(int id)
		{
			// Linear search over the ship list by ship ID.
			foreach (Ship s in ships)
			{
				if (s.ID == id)
				{
					return true;
				}
			}
			return false;
		}

		public bool IsUsingFTLEngines
		{
			get
			{
				// Reads the flag set by MoveTo and ProcessMovement for jumps that leave the
				// current star system.
				return useFTLEngines;
			}
		}

		/// <summary>
		/// Method returns null if the ship is between star systems.
		/// POSSIBLE NULL RETURN.
		/// </summary>
		public NavigationNode StarSystemNode
		{
			// While orbiting, this is the orbited node's root. In transit, it is the shared root
			// only when both ends of the current jump have the same root.
			get
			{
				if (orbiting != null)
				{
					return orbiting.Root;
				}
				// SYSTEM TO SYSTEM, will return NULL.
				return LastDepartedNode.Root == NextDestination.Root ? LastDepartedNode.Root : null;
			}
		}

		public Vec3 GetScannerPosition()
		{
			// The scanner origin is the cached position, so it lags behind until CalculatePosition
			// runs.
			return position;
		}

		public bool CanBeSplitted()
		{
			// Needs an orbited node and at least two ships, so both halves of a split can be
			// non-empty.
			return orbiting != null && ships.Count > 1;
		}

		public bool HasTurnActionEngageCombat()
		{
			// Short-circuits left to right, so the cheaper settlement checks can make the fleet
			// scans unnecessary.
			return CanBombardSettlement() || CanInvadeSettlement() || CanAttackColonyDefenses() || CanAttackFleet();
		}

		public bool HasTurnActionDestroyPlanet()
		{
			// Needs a stellar converter ship, at least one ship not yet flagged AlreadyBombed, and
			// an orbited planet suitable for a colony that is empty or not settled by the owner.
			return (CanDestroyPlanets() && CanBombardAny()) &&
				   orbiting is Planet && (orbiting as Planet).IsSuitableForColony()
				   && ((orbiting as Planet).Settlement == null || ((orbiting as Planet).Settlement.Owner != owner));
		}

		public bool HasTurnActionAny()
		{
			// True when any of the five per-turn actions is available; used to tell whether the
			// fleet still has something to do.
			return HasTurnActionColonize() || HasTurnActionEngageCombat() || HasTurnActionUnshipPopulation() || HasTurnActionBlock() || HasTurnActionBuild();
		}

		public Dictionary<ShipBlueprint, int> GetFleetBlueprintCount()
		{
			// Keys by blueprint object and counts every ship in the list, with no check for
			// deleted ships.
			var counter = new Dictionary<ShipBlueprint, int>();
			foreach (Ship ship in ships)
			{
				if (counter.ContainsKey(ship.blueprint))
				{
					++counter[ship.blueprint];
				}
				else
				{
					counter.Add(ship.blueprint, 1);
				}
			}
			return counter;
		}

		public void AssignStatus(FleetStatus newStatusToAssign)
		{
			// Assigns the flags to every ship and always refreshes and sends the status message,
			// even if nothing changed; ChangeStatus skips those cases.
			foreach (Ship ship in ships)
			{
				ship.AssignStatus(newStatusToAssign);
			}
			RefreshFleetStatus();
			universe.DispatchMessage(new MessageOnFleetStatusChanged(this));
		}

		public void ClearStatus(FleetStatus statusToClear)
		{
			// Skips an empty fleet, and skips when no ship carries any of the bits (checked on the
			// any-mask), so no redundant message is sent.
			if (ships.Count == 0 || !CheckStatusAny(statusToClear))
			{
				return;
			}

			foreach (Ship ship in ships)
			{
				ship.ClearStatus(statusToClear);
			}
			RefreshFleetStatus();
			universe.DispatchMessage(new MessageOnFleetStatusChanged(this));
		}

		public void ChangeStatus(FleetStatus newStatusToAssign, FleetStatus statusToClear)
		{
			if (ships.Count == 0)
			{
				return;
			}

			// Assign only when some ship still lacks a requested bit: with statusAll = Guard,
			// requesting Guard does nothing, while requesting Guard|AlreadyMoved assigns both.
			bool doAssignment = (statusAll & newStatusToAssign) != newStatusToAssign;
			// Clear only when some ship has any of the bits, judged from the any-mask.
			bool doClear = (status & statusToClear) != 0;

			if (doAssignment)
			{
				foreach (Ship ship in ships)
				{
					ship.AssignStatus(newStatusToAssign);
				}
			}

			// Clearing runs after assignment, so a bit passed in both masks ends up cleared.
			if (doClear)
			{
				foreach (Ship ship in ships)
				{
					ship.ClearStatus(statusToClear);
				}
			}

			// The refresh and message happen once, and only when something actually changed.
			if (doAssignment || doClear)
			{
				RefreshFleetStatus();
				universe.DispatchMessage(new MessageOnFleetStatusChanged(this));
			}
		}

		public void SetMilitaryStatusGuard()
		{
			FleetStatus statusToClear = FleetStatus.Sleep | FleetStatus.Skipping;
			// Decided before the loop from the fleet-wide any-mask, so the refresh below still
			// happens when the loop only clears.
			bool doClear = CheckStatusAny(statusToClear);

			bool doAssignment = false;
			foreach (Ship ship in ships)
			{
				// Only ships whose blueprint has the ATTACK property and lack Guard are flagged;
				// unarmed ships never get Guard here.
				bool doCurrentAssignment = ship.blueprint.HasProperty(ShipBlueprint.Property.ATTACK) && !ship.CheckStatus(FleetStatus.Guard);
				doAssignment |= doCurrentAssignment;
				if (doCurrentAssignment)
				{
					ship.AssignStatus(FleetStatus.Guard);
				}
				// Sleep and Skipping are cleared on every ship, armed or not.
				ship.ClearStatus(statusToClear);
			}

			if (doAssignment || doClear)
			{
				RefreshFleetStatus();
				universe.DispatchMessage(new MessageOnFleetStatusChanged(this));
			}
		}

		public void RefreshFleetStatus()
		{
			// First pass ORs live ships' flags into the any-mask; if every ship is deleted, both
			// masks end as None.
			status = FleetStatus.None;
			foreach (Ship s in ships)
			{
				if (!s.IsDeleted())
				{
					status |= s.GetStatus();
				}
			}
			// The all-mask starts from the any-mask and is ANDed with each live ship, so only bits
			// shared by every live ship survive and deleted ships cannot clear a bit.
			statusAll = status;
			foreach (Ship s in ships)
			{
				if (!s.IsDeleted())
				{
					statusAll &= s.GetStatus();
				}
			}
		}

		public bool CheckStatusAll(FleetStatus statusToCheck)
		{
			// Tests the all-mask, so this is true only when every live ship has the bits.
			return FleetHelper.CheckStatus(statusAll, statusToCheck);
		}

		public bool CheckStatusAny(FleetStatus statusToCheck)
		{
			// Tests the any-mask, so this is true when at least one live ship has the bits.
			return FleetHelper.CheckStatus(status, statusToCheck);
		}

		public bool CanMoveAny()
		{
			// True while at least one ship has not yet moved this turn.
			return !CheckStatusAll(FleetStatus.AlreadyMoved);
		}

		public bool CanMoveAll()
		{
			// True only while no ship has moved this turn.
			return !CheckStatusAny(FleetStatus.AlreadyMoved);
		}

		public bool CanAttack()
		{
			return true;
		}

		public bool CanInvadeAll()
		{
			// False as soon as any ship has invaded this turn.
			return !CheckStatusAny(FleetStatus.AlreadyInvaded);
		}

		public bool CanBombardAny()
		{
			// True while at least one ship has not yet bombed this turn.
			return !CheckStatusAll(FleetStatus.AlreadyBombed);
		}

		public FleetStatus AutoMergeValidStatus
		{
			get
			{
				// Only the bits in MaskAutoMergeCompareStatus of the any-mask take part in
				// auto-merge comparisons.
				return FleetStatus.MaskAutoMergeCompareStatus & status;
			}
		}

		/// <summary>
		/// This should be called only by the server (or in local, the client needs to recalculate on his own).
		/// </summary>
		void ResetTurnStatus()
		{
			// Clears every bit outside MaskTurnCleanStatus, so only bits inside that mask survive
			// into the next turn; ClearStatus sends no message if none were set.
			ClearStatus(~FleetStatus.MaskTurnCleanStatus);
		}

		/// <summary>
		/// NEVER RETURNS NULL, might return empty list.
		/// </summary>
		public List<Colony> GetCombatableColonies()
		{
			// Returns at most one colony: the enemy colony of the orbited planet; other node kinds
			// give an empty list.
			var result = new List<Colony>();
			if (orbiting == null)
			{
				return result;
			}
			if (orbiting is Planet)
			{
				Colony colony = (orbiting as Planet).Colony;
				if (colony != null && colony.Owner != owner)
				{
					result.Add(colony);
				}
			}
			return result;
		}

		/// <summary>
		/// List of own fleets attacking at the same node.
		/// NEVER RETURNS NULL, might return empty list.
		/// </summary>
		public List<Fleet> GetAttackingFleets()
		{
			// The result includes this fleet when it is in the node's orbit list, because fleets
			// are filtered only by owner ID and CanAttack.
			var fleets = new List<Fleet>();
			if (orbiting == null || IsDeleted())
			{
				return fleets;
			}
			foreach (Fleet f in orbiting.OrbitingFleets)
			{
				// Deleted entries are skipped, so fleets whose last ship died earlier in the same
				// combat are never picked up.
				if (f == null || f.IsDeleted() || !f.CanAttack())
				{
					continue;
				}
				if (f.owner.ID == owner.ID)
				{
					fleets.Add(f);
				}
			}
			return fleets;
		}

		/// <summary>
		/// List of own fleets bombing at the same node.
		/// NEVER RETURNS NULL, might return empty list.
		/// </summary>
		public List<Fleet> GetBombardingFleets()
		{
			// Same gathering as GetAttackingFleets, but each fleet must still have a ship that has
			// not bombed this turn.
			var fleets = new List<Fleet>();
			if (orbiting == null || IsDeleted())
			{
				return fleets;
			}
			foreach (Fleet f in orbiting.OrbitingFleets)
			{
				if (f == null || f.IsDeleted() || !f.CanBombardAny())
				{
					continue;
				}
				if (f.owner.ID == owner.ID)
				{
					fleets.Add(f);
				}
			}
			return fleets;
		}

		/// <summary>
		/// List of own fleets invading at the same node.
		/// NEVER RETURNS NULL, might return empty list.
		/// </summary>
		public List<Fleet> GetInvadingFleets()
		{
			// Same gathering, but each fleet must have no ship that has already invaded this turn.
			var fleets = new List<Fleet>();
			if (orbiting == null || IsDeleted())
			{
				return fleets;
			}
			foreach (Fleet f in orbiting.OrbitingFleets)
			{
				if (f == null || f.IsDeleted() || !f.CanInvadeAll())
				{
					continue;
				}
				if (f.owner.ID == owner.ID)
				{
					fleets.Add(f);
				}
			}
			return fleets;
		}

		/// <summary>
		/// NEVER RETURNS NULL, might return empty list.
		/// </summary>
		public List<Fleet> GetFleetGroup()
		{
			// This fleet always comes first, followed by other live fleets of the same owner at
			// the node; a deleted fleet gets an empty list and a travelling one gets only itself.
			var fleets = new List<Fleet>();
			if (IsDeleted())
			{
				return fleets;
			}
			fleets.Add(this);
			if (orbiting == null)
			{
				return fleets;
			}
			foreach (Fleet f in orbiting.OrbitingFleets)
			{
				if (f == null || f.IsDeleted())
				{
					continue;
				}
				if (f != this)
				{
					if (f.owner.ID == owner.ID)
					{
						fleets.Add(f);
					}
				}
			}
			return fleets;
		}

		/// <summary>
		/// NEVER RETURNS NULL, might return empty list.
		/// </summary>
		public List<Fleet> GetMovableMilitaryFleetGroup()
		{
			// This fleet is added without the movement and military checks applied to the others,
			// so it is included even if it cannot move.
			var fleets = new List<Fleet>();
			if (orbiting == null || IsDeleted())
			{
				return fleets;
			}
			fleets.Add(this);
			foreach (Fleet f in orbiting.OrbitingFleets)
			{
				if (f == null || f.IsDeleted() || !f.CanMoveAny())
				{
					continue;
				}
				// Fleets without live military ships are skipped, so pure civilian groups are left
				// behind.
				if (!f.HasMilitaryShips())
				{
					continue;
				}
				if (f != this)
				{
					if (f.owner.ID == owner.ID)
					{
						fleets.Add(f);
					}
				}
			}
			return fleets;
		}

		/// <summary>
		/// List of enemy fleets at the same node that we can attack
		/// NEVER RETURNS NULL, might return empty list.
		/// SHOULD NEVER RETURN OWN FLEET (FOR NOW)
		/// </summary>
		public List<Fleet> GetCombatableFleets(Civilization onlyFromCivilization = null)
		{
			// Returns every live fleet of another owner at the node, whatever the diplomatic
			// state; onlyFromCivilization narrows it to one owner.
			var fleets = new List<Fleet>();
			if (orbiting == null || IsDeleted())
			{
				return fleets;
			}
			foreach (Fleet fleet in orbiting.OrbitingFleets)
			{
				if (fleet == null || fleet.IsDeleted())
				{
					continue;
				}
				if (onlyFromCivilization != null && onlyFromCivilization != fleet.owner)
				{
					// not looking so hard for him
					continue;
				}
				if (fleet.owner != owner)
				{
					// ppl of hostilities will be checked on engage action!
					fleets.Add(fleet);
				}
			}
			return fleets;
		}

		/// <summary>
		/// The last departed node is preferred unless it is the battle node itself. Otherwise
		/// candidates come from orbiting's connections, so this needs orbiting to be set.
		/// </summary>
		public NavigationNode GetRetreatNavNode(NavigationNode battleNode)
		{
			if (lastNode != null && lastNode != battleNode)
			{
				return lastNode;
			}
			var validNodes = new List<NavigationNode>();
			if (orbiting.connections.Count > 0)
			{
				NavigationNode node = null;
				for (int i = orbiting.connections.Count; --i >= 0; )
				{
					node = orbiting.connections[i];
					// Colonized planets and anomalies are avoided; if that leaves nothing, every
					// connection becomes a candidate again.
					if ((node is Planet && (node as Planet).Colony != null) || node is Anomaly)
					{
						continue;
					}
					validNodes.Add(node);
				}
				if (validNodes.Count == 0)
				{
					validNodes.AddRange(orbiting.connections);
				}
			}
			// The battle node and anything CanTravelTo rejects are removed after the fallback, so
			// the result can still be null.
			validNodes = validNodes.Where(n => n.ID != battleNode.ID && CanTravelTo(n)).ToList();

			if (validNodes.Count == 0)
			{
				return null;
			}
			// One survivor is picked at random; the reversed loop above fixes the list order that
			// the random index is applied to.
			return validNodes[GetRandom(0).Next(0, validNodes.Count)];
		}

		public void Merge(Fleet incomingFleet)
		{
			// Ships move over through AddMultipleShips, which re-points them at this fleet and
			// names the incoming fleet as their source in the altered message.
			AddMultipleShips(incomingFleet.ships, incomingFleet);
			RefreshFleetStatus();

			// The incoming list is emptied directly instead of through RemoveMultipleShips, so
			// DestroyFleet below sees zero ships and only finalizes the fleet without deleting the
			// ships that now belong to this one.
			incomingFleet.ships.Clear();
			incomingFleet.RefreshFleetStatus();
			// Both fleets are passed along as the fleets involved, for the destroyed message.
			incomingFleet.DestroyFleet(owner, DestroyReason.Merged, new List<Fleet>() { this, incomingFleet });
		}

		public void CleanupShips()
		{
			//DELETED SHIPS ARE ALWAYS FILTERED FROM NORMAL LIST
			ships.RemoveAll(ship => ship == null || ship.IsDeleted());
		}

		public bool SplitShips(List<int> departingIds, ref List<Ship> staying, ref List<Ship> departing)
		{
			// The ID list is copied so the caller's list is not touched; IDs not found in the
			// fleet are ignored.
			departingIds = new List<int>(departingIds);
			CleanupShips();
			foreach (Ship ship in ships)
			{
				// Every live ship lands in exactly one of the two lists; both are appended to, not
				// cleared. Returns false when no listed ID matched.
				if (departingIds.Contains(ship.ID))
				{
					departing.Add(ship);
				}
				else
				{
					staying.Add(ship);
				}
			}
			return departing.Count > 0;
		}

		public bool SplitMovableShips(List<Split> fsd, ref List<Ship> staying, ref List<Ship> departing)
		{
			CleanupShips();
			// Every live ship starts as staying and is moved across as it is picked.
			staying.AddRange(ships); // list of ships to stay will not include the new ones to split here
			// The split list is cloned because its counts are decremented below, which would
			// otherwise change the caller's data.
			List<Split> shipsToMove = GameSerializer.Clone(fsd);
			foreach (Split sp in shipsToMove)
			{
				for (int i = 0; i < ships.Count; i++)
				{
					Ship s = ships[i];
					if (s.blueprint.ID != sp.blueprintID)
					{
						continue;
					}
					// Ships that cannot move are skipped, so a request for 2 ships of blueprint 7
					// with three movable ones sends the first two in list order and keeps the
					// third.
					if (!s.CanMove())
					{
						continue;
					}
					if (sp.count > 0)
					{
						departing.Add(s);
						staying.Remove(s);
						sp.count--;
					}
				}
			}
			// Each ship should be in exactly one list, so the two sizes must add up to the fleet
			// size; a mismatch is only logged.
			if (departing.Count + staying.Count != ships.Count)
			{
				Client.LogError("Split error, please verify code");
			}
			return departing.Count > 0;
		}

		public List<Ship> GetShipsBySplit(List<Split> fsd)
		{
			var res = new List<Ship>();
			CleanupShips();
			// Same picking as SplitMovableShips on a cloned list, but without the CanMove filter
			// and without building a staying list.
			List<Split> shipsToMove = GameSerializer.Clone(fsd);
			foreach (Split sp in shipsToMove)
			{
				for (int i = 0; i < ships.Count; i++)
				{
					Ship s = ships[i];
					if (s.blueprint.ID != sp.blueprintID)
					{
						continue;
					}
					if (sp.count > 0)
					{
						res.Add(s);
						sp.count--;
					}
				}
			}
			return res;
		}

		public Fleet SplitFleet(List<Ship> staying, List<Ship> departing, Fleet mergeIntoFleet = null)
		{
			// Splitting needs an orbited node, because the new fleet is created there.
			NavigationNode departingNavNode = orbiting;
			if (departingNavNode == null)
			{
				throw new InvalidOperationException("no departing star");
			}
			// The remaining ships replace the list directly, so the departing ships are already
			// gone before the new fleet takes them.
			ships = staying;
			// If nothing stays, the source fleet is deleted but the split still goes on.
			if (ships.Count == 0)
			{
				Client.LogError("splitting with ALL ships, source fleet deleted, this should not happen.");
				Delete();
			}
			if (departing.Count == 0)
			{
				return null;
			}
			// The new fleet's constructor re-points the departing ships to it, refreshes its
			// status and sends its creation message.
			var newFleet = new Fleet(owner, departingNavNode, departing);
			// The last departed node is copied so the new fleet's retreat choices and merge checks
			// match the old fleet.
			newFleet.lastNode = lastNode;
			// The departing ships are no longer in the list, so the removal changes nothing there;
			// what it adds is the altered message naming the new fleet, the status refresh and the
			// detection re-check.
			RemoveMultipleShips(departing, newFleet);
			return newFleet;
		}

		public bool InTransit()
		{
			// In transit when the route has nodes past the current index, when not orbiting, or
			// when a jump is partly done. For example, orbiting A with route A,B,C at index 0
			// counts as in transit, so orders exist before the fleet actually leaves.
			return (travelPath.Count > 1 && lastPathNodeIndex < travelPath.Count - 1) || orbiting == null || currentJumpProgress != 0.0f;
		}

		public bool ignoreHyperspaceFlux()
		{
			Civilization civ = owner;
			// The trans-dimensional racial perk, or being an AntaranCivilization, lets the fleet
			// ignore hyperspace flux.
			if (civ != null && ((bool)civ.GetRacialPerkValue("perk_trans_dimensional") || civ is AntaranCivilization))
				return true;
			return false;
		}

		public bool IsBlockading()
		{
			// True only when the orbited node's settlement lists this fleet's owner as its
			// blockader.
			return orbiting != null && orbiting.GetSettlement() != null && orbiting.GetSettlement().blockader == owner;
		}

		/////////////////////////////////////////
		// BASIC CONDITIONS THAT ALLOW MOVEMENT

		public bool CanReceiveMoveAction()
		{
			// A move order needs a live fleet orbiting a node that belongs to a star system, with
			// at least one ship that has not moved yet.
			return !IsDeleted() && orbiting != null && orbiting.GetStar() != null && CanMoveAny();
		}

		/////////////////////////////////////////

		/// <summary>
		/// Returns the first ship that is able to colonize something.
		/// </summary>
		/// <returns>POSSIBLE NULL RETURN</returns>
		public Ship GetColonyShip()
		{
			// Returns the first live ship, in list order, whose blueprint can colonize, or null.
			return ships.Where(m => !m.IsDeleted() && m.blueprint.CanColonize()).FirstOrDefault();
		}

		/// <summary>
		/// First live ship that can build an outpost, or null.
		/// </summary>
		public Ship GetOutpostShip()
		{
			return ships.Where(m => !m.IsDeleted() && m.blueprint.CanBuildOutpost()).FirstOrDefault();
		}

		/// <summary>
		/// First live ship that can carry civilians, or null.
		/// </summary>
		public Ship GetFreighterShip()
		{
			return ships.Where(m => !m.IsDeleted() && m.blueprint.CanTransportCivilians()).FirstOrDefault();
		}

		/// <summary>
		/// First live ship that can build structures, or null.
		/// </summary>
		public Ship GetWorkerShip()
		{
			return ships.Where(m => !m.IsDeleted() && m.blueprint.CanBuild()).FirstOrDefault();
		}
		/// <summary>
		/// First live ship that can carry marines, or null.
		/// </summary>
		public Ship GetTransportShip()
		{
			return ships.Where(m => !m.IsDeleted() && m.blueprint.CanTransportMarines()).FirstOrDefault();
		}

		/// <summary>
		/// Returns a list of all ships with the given hull.
		/// </summary>
		public List<Ship> GetShipsByHull(string hull)
		{
			// Live ships whose blueprint uses the named hull; empty list when none do.
			return ships.Where(m => !m.IsDeleted() && m.blueprint.HasHull(hull)).ToList();
		}

		//-----------------------------------------------------------------
		// NAVIGATION METHODS
		//-----------------------------------------------------------------

		/// <summary>
		/// Returns 0 if no path is plotted.
		/// </summary>
		public int GetRemainingETA()
		{
			// ETA is the remainder of the current jump plus the full ETA of each later jump. For
			// example, route A,B,C at index 0 with progress 0.5, and jumps of 4 and 3 turns:
			// ceil(4 × 0.5) = 2, plus 3, gives 5.
			int eta = 0;
			if (travelPath.Count > 1 && lastPathNodeIndex < travelPath.Count)
			{
				eta += GetCurrentJumpRemainingETA();
				// The last index makes GetJumpETA return 0, so the loop needs no bounds
				// adjustment.
				for (int i = lastPathNodeIndex + 1; i < travelPath.Count; i++)
				{
					eta += GetJumpETA(i);
				}
			}
			return eta;
		}

		public int GetRemainingETAByJump(int jumpNumber)
		{
			// Jump 0 means what is left of the current jump.
			if (jumpNumber == 0)
			{
				return GetCurrentJumpRemainingETA();
			}
			// Any other number is read as an absolute index into travelPath, not as an offset from
			// lastPathNodeIndex.
			return GetJumpETA(jumpNumber);
		}

		/// <summary>
		/// Returns 0 if already in destination.
		/// </summary>
		public int GetCurrentJumpRemainingETA()
		{
			if (lastPathNodeIndex < travelPath.Count - 1)
			{
				// Rounded up, so any partial jump costs a whole turn: a 3-turn jump at progress
				// 0.5 gives ceil(1.5) = 2.
				return (int)Math.Ceiling(GetJumpETA(travelPath[lastPathNodeIndex], travelPath[lastPathNodeIndex + 1]) * (1.0f - currentJumpProgress));
			}
			return 0;
		}

		/// <summary>
		/// Returns <b>-1</b> if no path found or route does not exist at all.
		/// </summary>
		public int AI_GetPredictedETAToNode(NavigationNode destination, bool bUseKnownData = false)
		{
			int iResult;
			// From or at an anomaly, or with bUseKnownData, the cheap region check in
			// AI_CanTravelTo is skipped and a real path search decides.
			if ((LastDepartedNode is Anomaly) || (orbiting is Anomaly) || bUseKnownData || AI_CanTravelTo(destination))
			{
				// bUseKnownData is false by default, to plot a path known to the ai
				iResult = GetPredictedETAToNode(destination, bUseKnownData);
			}
			else
			{
				iResult = -1;
			}

			return iResult;
		}

		/// <summary>
		/// Returns <b>-1</b> if no path found or route does not exist at all.
		/// </summary>
		public int GetPredictedETAToNode(NavigationNode destination, bool bUseKnownData = false)
		{
			List<NavigationNode> path;
			bool bResult = bUseKnownData;

			// Any search failure gives -1, even when a partial path was found.
			if (!FindPath(destination, out path, /* bIgnoreAdvancedWarpgates = */ false, /* bIgnoreBlocks = */ false, /* bUseKnownData = */ bResult, /* connectionOmniscient = */ false))
			{
				return -1;
			}

			// take in to account the ETA to leave
			if (orbiting != null)
			{
				// Orbiting: the path starts at the orbited node, so the sum of its jumps is the
				// full ETA.
				return GetTotalETA(path);
			}
			else
			{
				// In transit, FindPath puts the departed node at the front; dropping it makes the
				// sum start at the next node, and the remainder of the current jump is added
				// separately.
				path.RemoveAt(0);
				return GetCurrentJumpRemainingETA() + GetTotalETA(path);
			}
		}

		public int GetTotalETA(List<NavigationNode> plottedPath)
		{
			int totalETA = 0;
			// Sums consecutive pairs, so a path of 0 or 1 nodes gives 0; a -1 from CalcJumpETA is
			// added as -1.
			for (int i = 0; i < plottedPath.Count - 1; i++)
			{
				totalETA += GetJumpETA(plottedPath[i], plottedPath[i + 1]);
			}
			return totalETA;
		}

		public int GetETAToNode(NavigationNode node)
		{
			// Uses PlotPath, so while automaticPathActive this measures the current route whatever
			// node is passed.
			return GetTotalETA(PlotPath(node));
		}

		public int GetJumpETA(int n)
		{
			// Past the last pair, the jump counts as 0 turns.
			if (n < travelPath.Count - 1)
			{
				return GetJumpETA(travelPath[n], travelPath[n + 1]);
			}
			return 0;
		}

		public int GetJumpETA(NavigationNode from, NavigationNode to)
		{
			// Uses this fleet's owner and speed, so jump gates and leader bonuses apply.
			return CalcJumpETA(owner, from, to, GetFleetTravelSpeed());
		}

		public static int GetETAatTravelSpeed(Civilization owner, List<NavigationNode> plottedPath, float speed)
		{
			int totalETA = 0;
			for (int i = 0; i < plottedPath.Count - 1; i++)
			{
				// Static version for a speed not tied to a fleet, such as planning before a fleet
				// exists.
				totalETA += CalcJumpETA(owner, plottedPath[i], plottedPath[i + 1], speed);
			}
			return totalETA;
		}

		public static int CalcJumpETA(Civilization civ, NavigationNode from, NavigationNode to, float travelSpeed)
		{
			// from could be null if is a fleet in transit
			// to is null if the path finding fails or the destination is detected as unreachable for some reason

			if (from == null || to == null)
			{
				// -1 marks an unknown leg and is summed as-is by the callers.
				return -1;
			}

			// Any hop inside one star system costs exactly 1 turn, whatever the distance.
			if (!IsInterstellarTravel(from, to))
			{
				return 1;
			}

			// A star-to-star hop costs 1 turn even between systems.
			if (from is Star && to is Star)
			{
				return 1;
			}

			// Otherwise the cost is distance over speed, rounded up: distance 25 at speed 10 gives
			// ceil(2.5) = 3.
			float distanceToTarget = (to.Position - from.Position).Length();
			if (from.HasJumpGate() && to.HasJumpGate())
			{
				if (from.JumpGateOwner() == to.JumpGateOwner())
				{
					// The gate factor applies only when both ends have gates of the same owner,
					// and that owner is the travelling civilization or allied with it.
					if (from.JumpGateOwner() == civ || (from.JumpGateOwner().HasRelationshipWith(civ) && from.JumpGateOwner().GetRelationshipWith(civ).IsAllied))
					{
						// The same division, multiplied by Civilization.JUMP_GATE_TRAVEL_FACTOR
						// before rounding up.
						return (int)Math.Ceiling(distanceToTarget / travelSpeed * Civilization.JUMP_GATE_TRAVEL_FACTOR);
					}
				}
			}
			return (int)Math.Ceiling(distanceToTarget / travelSpeed);
		}

		public bool HasPendingOrders()
		{
			// True when the fleet has route orders and no ship has moved yet this turn.
			return CanMoveAll() && InTransit();
		}

		public NavigationNode GetCorrectedOrbitingNode()
		{
			// Returns the orbited node, else the departed node, else null; unlike GetLastOrbiting
			// it never throws.
			if (orbiting != null)
			{
				return orbiting;
			}
			if (LastDepartedNode != null)
			{
				return LastDepartedNode;
			}
			return null;
		}

		/// <summary>
		/// Returns the last node of the path plotted towards the target.
		/// POSSIBLE NULL RETURN
		/// </summary>
		public NavigationNode GetLastNodeTowardsTarget(NavigationNode finalDestination)
		{
			// Already orbiting the target: the target itself is returned without a search.
			if (orbiting == finalDestination)
			{
				return finalDestination;
			}
			List<NavigationNode> path = PlotPath(finalDestination);
			// The path may be partial, so the last node can fall short of the target; an empty
			// path gives null.
			return path.Count > 0 ? (path[path.Count - 1]) : null;
		}

		public List<NavigationNode> PlotPath(NavigationNode finalDestination, bool bIgnoreAdvancedWarpgates = false, bool bIgnoreBlocks = false, bool bUseKnownData = false, float hostilesThreshold = 0)
		{
			// While the route is locked, a copy of the current route is returned and the
			// destination and flags are ignored.
			if (automaticPathActive)
			{
				return new List<NavigationNode>(travelPath);
			}
			return FindPath(finalDestination, bIgnoreAdvancedWarpgates, bIgnoreBlocks, bUseKnownData, false, hostilesThreshold);
		}

		/// <summary>
		/// Returns the calculated path, or the partial path if no full path could be found.
		/// </summary>
		public List<NavigationNode> FindPath(NavigationNode finalDestination, bool bIgnoreAdvancedWarpgates = false,
												 bool bIgnoreBlocks = false, bool bUseKnownData = false,
												 bool connectionOmniscient = false, float hostilesThreshold = 0)
		{
			// Discards FindPath's success flag, so callers get the partial path on failure.
			List<NavigationNode> path;
			FindPath(finalDestination, out path, bIgnoreAdvancedWarpgates, bIgnoreBlocks, bUseKnownData, connectionOmniscient, hostilesThreshold);
			return path;
		}

		/// <summary>
		/// Returns the calculated path on the 'outPath' variable;
		/// Returns <c>true</c> if a path could be found, otherwise outPath will be the partial path.
		/// </summary>
		public bool FindPath(NavigationNode finalDestination, out List<NavigationNode> outPath, bool bIgnoreAdvancedWarpgates = false,
												 bool bIgnoreBlocks = false, bool bUseKnownData = false,
												 bool connectionOmniscient = false, float hostilesThreshold = 0)
		{
			// The path finder's graph is shared by every fleet and configured per search by
			// Prepare, so Prepare must run right before each FindPath.
			var map = universe.nodePathFinder.graph as GalaxyMap;
			map.Prepare(this, finalDestination, bIgnoreAdvancedWarpgates, bIgnoreBlocks, bUseKnownData, connectionOmniscient, hostilesThreshold);

			float cost;
			int iters;
			List<AStar.ICell> path;

			Stopwatch stopwatch = Client.UCPStartTimer();
			// The search starts at PredictedPosition and is told the node the fleet came from.
			bool bResult = universe.nodePathFinder.FindPath(PredictedPosition, finalDestination, out path, out cost, out iters, lastNode);
			Client.UCPEndTimer(stopwatch, "Fleet::FindPath::" + ToString() + " headed to " + finalDestination.ToStringShort(), "BasicTimings");
			// Mid-jump, the departed node is put back at the front so the path uses the same
			// layout as travelPath at index 0; orbiting at the start of a route has progress 0, so
			// nothing is inserted.
			if (currentJumpProgress != 0)
			{
				path.Insert(0, travelPath[lastPathNodeIndex]);
			}

			// For a failed search to a star with child nodes, each intermediate entry whose root
			// is the target star's system drops the path's current last element, trimming the
			// tail.
			if (!bResult && finalDestination is Star && finalDestination.ChildsCount > 0)
			{
				// we need to remove the last relocation and add to the path rather than break, in case the star was not reachable:
				for (int i = path.Count - 2; i > 0; i--)
				{
					if ((path[i] as NavigationNode).Root.ID == finalDestination.Root.ID)
					{
						path.Remove(path.Last());
					}
				}
			}
			// The A* cells are cast back to navigation nodes; outPath holds the full or partial
			// path either way.
			outPath = path.Cast<NavigationNode>().ToList();
			return bResult;
		}

		public Dictionary<NavigationNode, int> EstimateTravelTimes(List<NavigationNode> projectedPath)
		{
			var res = new Dictionary<NavigationNode, int>();
			// Maps each node after the first to the ETA of the single jump into it, not a running
			// total. A node appearing twice in the path makes Dictionary.Add throw
			// ArgumentException.
			for (int i = 1; i < projectedPath.Count; i++)
			{
				res.Add(projectedPath[i], GetJumpETA(projectedPath[i - 1], projectedPath[i]));
			}
			return res;
		}

		public static Dictionary<NavigationNode, int> EstimateTravelTimes(Civilization civ, List<NavigationNode> projectedPath, float travelSpeed)
		{
			var res = new Dictionary<NavigationNode, int>();
			for (int i = 1; i < projectedPath.Count; i++)
			{
				// Static version taking the civilization and speed explicitly.
				res.Add(projectedPath[i], CalcJumpETA(civ, projectedPath[i - 1], projectedPath[i], travelSpeed));
			}
			return res;
		}

		/// <summary>
		/// Plot path towards a certain node.
		/// </summary>
		public bool MoveTo(NavigationNode finalDestination, bool bUseKnownData = false)
		{
			// Locked routes refuse new orders, and returning false tells the caller nothing was
			// plotted.
			if (automaticPathActive)
			{
				return false;
			}

			// Moving to the node already orbited is rejected, so the route never becomes a
			// zero-length jump.
			if (finalDestination == orbiting)
			{
				Client.LogWarning("Fleet trying to travel to our current position: " + ToString());
				return false;
			}

			// A worker ship busy at a construction site stops that work before the fleet leaves.
			if (GetWorkerShip() != null && GetWorkerShip().workingPlace != null)
			{
				GetWorkerShip().workingPlace.StopCurrentWork();
			}

			// The route is rebuilt from index 0; a failed search still returns a partial path,
			// which is used as-is.
			travelPath = PlotPath(finalDestination, false, false, bUseKnownData);
			lastPathNodeIndex = 0;

			// The FTL flag is decided from the first leg, since only that leg starts from the
			// current node.
			useFTLEngines = NextDestination == null ? false : IsInterstellarTarget(NextDestination);

			universe.DispatchMessage(new MessageOnFleetRedirect(this));
			// The first step runs at once, so an order given before the fleet moves this turn
			// already advances it; a fleet that moved this turn is stopped by the AlreadyMoved
			// check.
			ProcessMovement();
			RefreshFleetStatus();
			return true;
		}

		/// <summary>
		/// Cancel all movement orders. Partial travel is always completed.
		/// If the fleet is not fully inside some node, a new ETA is plotted to the last node before cancelling the travel.
		/// This permit you to resume the travel from your last node, allowing you to avoid starting from scratch!
		/// </summary>
		public void CancelMovement()
		{
			// A single-node route has no orders to cancel.
			if (travelPath.Count == 1)
			{
				return;
			}
			// Mid-jump the fleet cannot stop in space, so it is re-ordered to finish the current
			// jump at NextDestination.
			if (orbiting == null)
			{
				MoveTo(NextDestination);
			}
			else if (orbiting != null)
			{
				// Orbiting: the route is re-plotted to the current node and progress zeroed, which
				// leaves no pending jump.
				travelPath = PlotPath(orbiting);
				lastPathNodeIndex = 0;
				currentJumpProgress = 0.0f;
				previousJumpProgress = 0.0f;
				universe.DispatchMessage(new MessageOnFleetRedirect(this));
			}
		}

		//-----------------------------------------------------------------
		// Each fleet is responsible of keeping their own point of view, updating
		// their own scanning radius and resolving his own combats
		//-----------------------------------------------------------------
		public void ProcessMovement()
		{
			// Deleted fleets, fleets with any ship already moved this turn and fleets without
			// orders do nothing.
			if (IsDeleted())
			{
				return;
			}
			if (CheckStatusAny(FleetStatus.AlreadyMoved))
			{
				return;
			}
			if (!InTransit())
			{
				return;
			}

			SetActivity();
			// AlreadyMoved is set before moving, so a second call in the same turn stops at the
			// check above; Sleep and Skipping are cleared because the fleet is now acting.
			ChangeStatus(FleetStatus.AlreadyMoved, FleetStatus.Sleep | FleetStatus.Skipping);

			// Speed is recomputed each step so ship losses or leader changes since the last step
			// are picked up.
			CalculateFleetTravelSpeed();
			float travelSpeed = GetFleetTravelSpeed();
			// A zero speed, from an empty fleet, stops movement here instead of dividing by zero
			// later.
			if (travelSpeed <= 0)
			{
				Client.LogError("Invalid speed from GetFleetTravelSpeed. Unable to travel. Speed: " + travelSpeed);
				return;
			}

			bool headedToMoreDistantDestinationAfterFirstJump = travelPath.Count > 1;
			// In transit the fleet can always carry on; in orbit the node decides whether passage
			// from the node it came from to the next node is allowed.
			bool canKeepExtendingTravel = orbiting == null || (orbiting != null && orbiting.CanMoveAcross(lastNode, NextDestination, owner));
			// When the node forbids passage, the orders are dropped and the fleet stays.
			if (headedToMoreDistantDestinationAfterFirstJump && !canKeepExtendingTravel)
			{
				CancelMovement();
				return;
			}

			if (orbiting != null)
			{

				// Heading to an anomaly locks the route so it cannot be changed until the round
				// trip ends.
				if (NextDestination != null && NextDestination is Anomaly)
				{
					automaticPathActive = true;
				}
				// Stored in turns and used below as the divisor of each step.
				jumpLength = GetJumpETA(orbiting, travelPath[lastPathNodeIndex + 1]);
				if (IsInterstellarTravel(orbiting, travelPath[lastPathNodeIndex + 1]))
				{
					// For a jump into another system, the destination's root registers the fleet
					// as in transit; OnTargetReached unregisters it.
					NextDestination.Root.AddInTransitFleet(this);
				}
				useFTLEngines = IsInterstellarTarget(NextDestination);
				// Active hyperspace flux cancels an interstellar departure before the fleet leaves
				// orbit, unless the owner ignores flux.
				if (useFTLEngines && universe.isHyperspaceFluxActive() && !ignoreHyperspaceFlux())
				{
					CancelMovement();
					return;
				}
				// Leaving orbit: remember the node, drop out of its orbit list and clear orbiting,
				// which keeps InTransit true until arrival.
				lastNode = orbiting;
				orbiting.RemoveOrbitingFleet(this);
				orbiting = null;
			}

			previousJumpProgress = currentJumpProgress;
			// One step per call. With jumpLength 3, progress goes 1/3, 2/3, then 1 or more, and
			// the arrival branch runs.
			currentJumpProgress += 1.0f / jumpLength;
			// Incoming ETAs on the route nodes are refreshed after the step so they show the time
			// still left.
			UpdateNavNodeIncomingData();
			CalculatePosition();

			if (currentJumpProgress >= 1.0f)
			{
				// Arrival: lastPathNodeIndex still points at the departed node here, so the target
				// is the next entry.
				NavigationNode NextJumpNodeTarget = travelPath[lastPathNodeIndex + 1];
				if (IsJumpGateTravel(travelPath[lastPathNodeIndex], NextJumpNodeTarget))
				{
					owner.OnAchievementEvent(AchievementEventType.USE_JUMP_GATE, 1);
				}
				// Arrival is processed before the index moves, so handlers still see the departed
				// node at travelPath[lastPathNodeIndex].
				OnTargetReached(NextJumpNodeTarget);
				CalculatePosition();
				// Scanning both ways from the new node, then any detection responses that arrival
				// queued are run.
				UpdateVisibilityRange();
				universe.ExecuteRemainingFleetDetectedResponce();

				// The index moves to the reached node and progress resets, which ends the jump for
				// InTransit.
				lastPathNodeIndex++;
				currentJumpProgress = 0.0f;
				previousJumpProgress = 0.0f;
				// Auto-merge is tried on every arrival, including intermediate stops.
				owner.AutoMergeFleet(this);
				// Final destination reached.
				if (lastPathNodeIndex == travelPath.Count - 1) // destination
				{
					if (orbiting is Anomaly)
					{
						// At an anomaly the route becomes [anomaly, previous node] and stays
						// locked, so the next steps carry the fleet back automatically.
						NavigationNode navnodeFromWhereWeCame = travelPath[lastPathNodeIndex - 1];
						travelPath.Clear();
						travelPath.Add(orbiting);
						lastPathNodeIndex = 0;
						travelPath.Add(navnodeFromWhereWeCame);
						useFTLEngines = NextDestination == null ? false : IsInterstellarTarget(NextDestination);
						automaticPathActive = true;
						universe.DispatchMessage(new MessageOnFleetRedirect(this));
					}
					else
					{
						// Normal final arrival: the route collapses to the current node and the
						// lock is lifted.
						travelPath.Clear();
						travelPath.Add(orbiting);
						lastPathNodeIndex = 0;
						automaticPathActive = false;
					}
				}
				// The FTL flag only covers the jump just finished; the next departure sets it
				// again.
				useFTLEngines = false;
			}
			else
			{
				// Mid-jump: the moved message carries which civilizations see the fleet now, and
				// scanning is refreshed at the new position.
				BitField visible = CalculateCurrentVisibilityStatus();
				universe.DispatchMessage(new MessageOnFleetMoved(this, visible));
				UpdateVisibilityRange();
			}
		}

		//-----------------------------------------------------------------
		// These methods detect and are detected.
		//-----------------------------------------------------------------
		/// <summary>
		/// Used by civilizations to scan for fleets.
		/// </summary>
		public bool DetectPosition(Vec3 posOfInterest)
		{
			// A deleted fleet detects nothing. Otherwise true when the point is within scanner
			// range, boundary included.
			if (IsDeleted())
			{
				return false;
			}
			float myScannerRange = GetScannerRange();
			float distance = (Position - posOfInterest).Length();
			return myScannerRange >= distance;
		}

		/// <summary>
		/// Used by civillizations to scan for fleets
		/// </summary>
		public bool DetectPosition(IPositionDetectable detectable)
		{
			// The target's own detection distance widens the range, then its multiplier scales the
			// sum. For example, range 10, target distance 5 and multiplier 1.2 give (10 + 5) × 1.2
			// = 18.
			if (IsDeleted())
			{
				return false;
			}
			float ourMaximumDetectionRange = (GetScannerRange() + detectable.GetDetectionDistance()) * detectable.GetDetectionRangeMultiplier();
			float distance = (Position - detectable.GetDetectionPosition()).Length();
			return ourMaximumDetectionRange >= distance;
		}

		public float GetDetectionRangeMultiplier()
		{
			// One plus the owner's stealth perk value; the perk value is cast straight to float.
			return 1.0f + (float)owner.GetRacialPerkValue("perk_ship_improvements_stealth");
		}

		public float GetDetectionDistance()
		{
			float largestStructure = 0.0f;

			// A deleted fleet reports 0. Otherwise the largest hull detection range among live
			// ships, or 0 when none are alive.
			if (IsDeleted())
			{
				return 0.0f;
			}

			foreach (Ship ship in ships)
			{
				if (ship.IsDeleted())
				{
					continue;
				}
				if (ship.blueprint.hull.detectionRange > largestStructure)
				{
					largestStructure = ship.blueprint.hull.detectionRange;
				}
			}
			return largestStructure;
		}

		public Vec3 GetDetectionPosition()
		{
			// Detection uses the cached position, the same point as the scanner position.
			return Position;
		}

		//-----------------------------------------------------------------

		/// <summary>
		/// Morph this fleet into an IPositionScanner. For now, that fleet behaviour is only available to Civilization instance or any class derived from that class.
		/// </summary>
		public Civilization GetOwner()
		{
			return owner;
		}

		//-----------------------------------------------------------------
		// Morph into a PositionDetectable for Civilization class...
		//-----------------------------------------------------------------
		public int GetID()
		{
			return ID;
		}

		private void OnTargetReached(NavigationNode target, bool bTeleport = false)
		{
			// orbiting is set first, so InTransit sees an orbited node, and the messages and visit
			// below refer to the new node.
			orbiting = target;
			arrivedOnTurn = universe.turn;
			CalculatePosition();
			// visibility status relative to the owner is maintained by CalculateCurrentVisibilityStatus()
			BitField visible = CalculateCurrentVisibilityStatus();
			// Teleports send a teleport message; normal arrivals send a reaching message carrying
			// the visibility mask.
			if (bTeleport)
			{
				universe.DispatchMessage(new MessageOnFleetTeleport(this, target));
			}
			else
			{
				universe.DispatchMessage(new MessageOnFleetReaching(this, target, visible));
			}
			// The fleet joins the node's orbit list before the visit and the owner's knowledge
			// refresh.
			orbiting.AddOrbitingFleet(this);
			target.Visit(this);
			owner.RefreshKnownNodeData(target as CelestialBody);
			// Undoes the in-transit registration made on departure for interstellar jumps.
			target.Root.RemoveInTransitFleet(this);
			Star star = target.GetStar();
			// For major civilizations, the visit achievement fires only when VisitStar reports a
			// star not visited before.
			if (star != null && owner is MajorCivilization)
			{
				if ((owner as MajorCivilization).VisitStar(star))
				{
					(owner as MajorCivilization).OnAchievementEvent(AchievementEventType.VISIT_SYSTEM, 1);
				}
			}
		}

		/// <summary>
		/// Shows the entire system without stealth wavefront effect
		/// </summary>
		public void DeepScanOrbit()
		{
			// Starts from orbiting's parent: a planet gives its home star and a star gives itself;
			// no parent, or another kind of parent, reveals nothing.
			Star revealedStar = null;
			if (orbiting != null && orbiting.GetParent() != null)
			{
				if (orbiting.GetParent() is Planet)
				{
					revealedStar = (orbiting.GetParent() as Planet).homeStar;
				}
				else if (orbiting.GetParent() is Star)
				{
					revealedStar = orbiting.GetParent() as Star;
				}

				if (revealedStar != null)
				{
					revealedStar.DeepScan(this, GetOwner());
				}
			}
		}

		/// <summary>
		/// Comparison of ships by firepower and cost, most expensive first.
		/// </summary>
		public static int CompareShipsByCost(Ship a, Ship b)
		{
			// Score = military firepower + production cost / 1000, so cost mostly breaks ties. For
			// example, firepower 20 at cost 1500 scores 21.5 and sorts before firepower 20 at cost
			// 500 (20.5).
			float aDPS = FleetCombatHelper.GetShipMilitaryFirepower(a, true) + a.blueprint.GetProductionCost(a.universe) / 1000f;
			float bDPS = FleetCombatHelper.GetShipMilitaryFirepower(b, true) + b.blueprint.GetProductionCost(b.universe) / 1000f;
			// Higher score returns -1, so List.Sort puts the most valuable ship first.
			if (aDPS > bDPS)
			{
				return -1;
			}
			if (aDPS < bDPS)
			{
				return 1;
			}
			return 0;
		}

		public void DestroyFleet(Civilization author, DestroyReason reason, List<Fleet> fleets = null)
		{
			// An empty fleet is finalized only if not already deleted, so a second call on the
			// same fleet does nothing; this path passes no author.
			if (ships.Count == 0)
			{
				if (!IsDeleted())
				{
					OnLastShipDestroyed(reason, fleets);
				}
				return;
			}

			// Ships are deleted from last to first and the owner is told about each, then the list
			// is cleared at once.
			int i = ships.Count; // list manipulation
			while (--i >= 0)
			{
				ships[i].Delete();
				owner.OnShipDestroyed(ships[i], this, author, reason);
			}
			ships.Clear();
			RefreshFleetStatus();
			// The masks are rebuilt on the empty list before finalization, which requires zero
			// ships.
			OnLastShipDestroyed(reason, fleets, author);
		}

		public void DestroyShip(Ship target, Civilization author, DestroyReason reason, bool deleteTarget = true, List<Fleet> fleets = null)
		{
			// With deleteTarget false, the ship object is not deleted but is still removed from
			// the fleet and detached.
			if (deleteTarget)
			{
				target.Delete();
			}
			// The owner is told before the ship leaves the list, so its handlers can still see the
			// ship in this fleet.
			owner.OnShipDestroyed(target, this, author, reason);
			ships.Remove(target);
			target.SetFleet(null);
			RefreshFleetStatus();
			// An altered message goes out only while ships remain; the last loss is reported by
			// the destroyed message instead.
			if (ships.Count > 0)
			{
				universe.DispatchMessage(new MessageOnFleetAltered(this, null));
			}
			// Clears the colony-ship indicator once no colonize action remains.
			if (!HasTurnActionColonize())
			{
				universe.DispatchMessage(new MessageGalaxyIndicator(false, GalaxyIndicator.ColonyShipArrived, this, owner, -1));
			}
			// Losing the last ship finalizes the fleet; otherwise others re-check detection
			// because the largest hull detection range may have fallen.
			if (ships.Count == 0)
			{
				OnLastShipDestroyed(reason, fleets, author);
			}
			else
			{
				ReevaluateOthersScanDetectionOfMe();
			}
		}

		/// <summary>
		/// Do not call this directly! Use DestroyFleet or DestroyShip methods instead.
		/// When we destroy a fleet because we can't split, we pass null on 'author'!
		/// </summary>
		protected void OnLastShipDestroyed(DestroyReason reason, List<Fleet> fleets = null, Civilization author = null)
		{
			// only call from DestroyShip or DestroyFleet!
			if (ships.Count != 0)
			{
				throw new InvalidOperationException("Invoking OnLastShipDestroyed where are still ships left. " + this);
			}

			// check achievement: eliminate a monster
			if (reason == DestroyReason.LostInCombat && owner is MonsterCivilization && author != null)
			{
				// Killing a monster fleet in combat gives the author the monster achievement.
				author.OnAchievementEvent(AchievementEventType.ELIMINATE_MONSTER, 1);
			}
			// Every fleet in the battle list, which can include the loser itself, is told about
			// the monster kill.
			if (reason == DestroyReason.LostInCombat && owner is MonsterCivilization && fleets != null)
			{
				foreach (Fleet f in fleets)
				{
					f.OnMonsterKilled();
				}
			}

			// Leaving the node's orbit list first keeps the node from listing a dead fleet.
			if (orbiting != null)
			{
				orbiting.RemoveOrbitingFleet(this);
			}
			owner.OnFleetDestroyed(this, author);
			// Deletion comes before UpdateVisibilityRange, so the re-check passes 'not in range'
			// to every foreign scanner and they drop this fleet.
			Delete();
			UpdateVisibilityRange();
			// The destroyed message goes out after detection is wound down, followed by clearing
			// the local range set and the owner's final callback.
			universe.DispatchMessage(new MessageOnFleetDestroyed(this, reason, fleets));
			objectsInVisibilityRange.Clear();
			owner.OnLastShipDestroyed(author, reason);
		}

		public override void Delete()
		{
			// Only forwards to the base deletion.
			base.Delete();
		}

		/// <summary>
		/// NEVER RETURNS NULL (empty list when nothing).
		/// </summary>
		public List<Ship> GetTroopTransports()
		{
			// Null and deleted ships are skipped; every ship whose blueprint carries marines
			// counts as a transport.
			var transports = new List<Ship>();
			for (int i = 0; i < ships.Count; i++)
			{
				if (ships[i] == null)
				{
					continue;
				}
				if (ships[i].IsDeleted())
				{
					continue;
				}
				if (ships[i].blueprint.CanTransportMarines())
				{
					// 'Capsule' ships have loaded = true
					transports.Add(ships[i]);
				}
			}
			return transports;
		}

		/// <summary>
		/// Might return an empty list but won't return null.
		/// </summary>
		/// <returns></returns>
		public List<ShipModule> GetAvailableBombs(
			ColonyAttackType bombType = ColonyAttackType.AnyBomb, bool bIgnoreAlreadyBombed = false)
		{
			// Bombs are read from each ship's blueprint for the requested type. Ships flagged
			// AlreadyBombed are skipped unless bIgnoreAlreadyBombed is set, so the result can
			// shrink during a turn.
			var bombs = new List<ShipModule>();
			foreach (Ship ship in ships)
			{
				if (bIgnoreAlreadyBombed || !ship.CheckStatus(FleetStatus.AlreadyBombed))
				{
					bombs.AddRange(ship.blueprint.GetBombs(bombType));
				}
			}
			return bombs;
		}

		public bool HasBombingCapabilities(
			ColonyAttackType bombType = ColonyAttackType.AnyBomb, bool bIgnoreAlreadyBombed = false)
		{
			// True when at least one usable bomb of the type is found under the same rules.
			return GetAvailableBombs(bombType, bIgnoreAlreadyBombed).Count > 0;
		}

		public bool CanDestroyPlanets()
		{
			// True as soon as any ship carries the stellar converter module.
			foreach (Ship s in ships)
			{
				if (s.HasSpecialModule("shipmodule_stellar_converter"))
				{
					return true;
				}
			}
			return false;
		}

		public bool CanAttackColonyDefenses()
		{
			// Needs military ships and an orbited node whose settlement belongs to someone else
			// and has orbital defenses.
			if (GetMilitaryShips().Count == 0)
			{
				return false;
			}

			if (orbiting == null)
			{
				return false;
			}

			var settlement = orbiting.GetSettlement();
			if (settlement != null && settlement.Owner.ID != owner.ID)
			{
				if (settlement.HasOrbitalDefenses())
				{
					return true;
				}
			}
			return false;
		}

		public bool CanAttackFleet()
		{
			// Attackable defenses alone are enough, even when no enemy fleet is present.
			if (GetMilitaryShips().Count == 0)
			{
				return false;
			}
			// Defenses are checked before enemy fleets, so a defended settlement counts as a
			// fleet-combat target.
			if (CanAttackColonyDefenses())
			{
				return true;
			}
			if (GetCombatableFleets().Count == 0)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Will use the orbiting node by default. If civ is provided, the node must be at the same node. Will not count 'defenseless' colonies.
		/// </summary>
		/// <returns></returns>
		public Settlement GetVulnerableEnemySettlement(Civilization civ = null, bool ignoreStarbase = false, NavigationNode atNode = null)
		{
			// With no node given, the orbited node is used; with neither, nothing is vulnerable.
			if (atNode == null)
			{
				atNode = orbiting;
			}
			if (atNode == null)
			{
				return null;
			}
			Settlement settlement = atNode.GetSettlement();
			if (settlement == null)
			{
				return null;
			}
			// With civ given, only a settlement of that owner qualifies.
			if (civ != null && settlement.Owner.ID != civ.ID)
			{
				return null;
			}
			// The owner's own settlement counts only while it is a colony in revolt; otherwise it
			// is never a target.
			if (settlement.Owner.ID == owner.ID)
			{
				if (settlement is Colony && (settlement as Colony).IsInRevolt)
				{
					return settlement;
				}
				return null;
			}
			// Orbital defenses protect the settlement unless ignoreStarbase is set.
			if (!ignoreStarbase && settlement.HasOrbitalDefenses())
			{
				return null;
			}
			// Fleets of the settlement's owner at the node also protect it, so they must be beaten
			// first.
			if (GetCombatableFleets(settlement.Owner).Count > 0)
			{
				return null;
			}
			return settlement;
		}

		/// <summary>
		/// Just a convenient method to get the planet settlement if present.
		/// </summary>
		public Settlement GetOrbitingSettlement()
		{
			if (orbiting == null)
			{
				return null;
			}
			return orbiting.GetSettlement();
		}

		public bool CanDestroyOrbitingPlanet()
		{
			if (!(orbiting is Planet))
			{
				return false;
			}
			// Needs an orbited planet with a vulnerable enemy settlement and a stellar converter.
			Settlement settlement = GetVulnerableEnemySettlement(null, false, orbiting);
			if (settlement == null)
			{
				return false;
			}
			return CanDestroyPlanets();
		}

		public bool CanBombardSettlement(NavigationNode atNode = null)
		{
			// Refused only when every ship has bombed or every ship has invaded; a fleet where
			// only some ships acted can still bombard.
			if (CheckStatusAll(FleetStatus.AlreadyBombed) || CheckStatusAll(FleetStatus.AlreadyInvaded))
			{
				return false;
			}
			if (GetAvailableBombs().Count == 0)
			{
				return false;
			}
			if (GetVulnerableEnemySettlement(null, false, atNode) == null)
			{
				return false;
			}
			return true;
		}

		public bool CanInvadeSettlement()
		{
			Settlement settlement = GetOrbitingSettlement();
			if (settlement == null)
			{
				return false;
			}
			// Refused when every ship has invaded this turn.
			if (CheckStatusAll(FleetStatus.AlreadyInvaded))
			{
				return false;
			}
			if (!(settlement is Colony))
			{
				return false;
			}
			// Only colonies of major civilizations can be invaded.
			if (settlement != null && !settlement.Owner.IsMajorCivilization())
			{
				return false;
			}

			if (GetVulnerableEnemySettlement() == null)
			{
				return false;
			}
			// Needs troop transports, or a ship that can mind control as an alternative.
			if (GetTroopTransports().Count == 0 && !CanMindControl())
			{
				return false;
			}
			return true;
		}

		bool Backend.Civilizations.IPositionScanner.IsDeleted()
		{
			// Both interfaces declare IsDeleted, and both forward to the object's own deletion
			// state.
			return IsDeleted();
		}

		bool Backend.Civilizations.IPositionDetectable.IsDeleted()
		{
			return IsDeleted();
		}

		private bool CanMindControl()
		{
			// True if any blueprint can mind control, with no check for deleted ships.
			foreach (Ship ship in ships)
			{
				if (ship.blueprint.CanMindControl())
					return true;
			}
			return false;
		}

		public bool CanAttackSettlement()
		{
			// Uses non-short-circuit | so all three checks always run.
			return CanInvadeSettlement() | CanBombardSettlement() | CanDestroyOrbitingPlanet();
		}

		public bool CanCombat()
		{
			// Short-circuits, and counts fleet combat where CanAttackSettlement counts planet
			// destruction.
			return CanInvadeSettlement() || CanBombardSettlement() || CanAttackFleet();
		}

		public bool HasTurnActionBuild()
		{
			// No worker ship, no build action.
			if (GetWorkerShip() == null)
			{
				return false;
			}
			// Only celestial bodies can host builds, and never where another civilization owns the
			// settlement.
			if (orbiting is CelestialBody)
			{
				CelestialBody cb = orbiting as CelestialBody;
				if (cb.Settlement != null && cb.Settlement.Owner != owner)
				{
					return false;
				}
				NodeDevelopment brgDev = cb.Settlement as NodeDevelopment;
				if (cb is Planet)
				{
					PlanetBiomeType pbt = (cb as Planet).Biome;
					// Counts structures the owner knows that need a worker and fit this body.
					int buildableStructuresForWorkers = (from s in owner.knownStructures
														 where s.requiresWorker && s.IsCompatible(cb, owner)
														 select s).Count();
					if (buildableStructuresForWorkers > 0)
					{
						// Building is possible when there is no development yet, when the biome
						// allows several structures, or when a structure is in progress.
						if (brgDev == null || pbt.multipleStructures || brgDev.structureInProgress != null)
						{
							// With an existing development there must be no worker on it already
							// and more buildable structures than built ones. For example, 3
							// buildable and 2 built gives true; 2 and 2 gives false.
							return brgDev == null || (!brgDev.HasSomeWorkerShipWorkingOnIt() &&
								buildableStructuresForWorkers >
								(from s in cb.Settlement.structures where !s.nonBuildable select s).Count());
						}
					}
					return false;
				}
				else if (orbiting is Warpgate)
				{
					//Return true if there is not another worker working on
					//the same and it remains anything to build.
					return brgDev == null || (!brgDev.HasSomeWorkerShipWorkingOnIt() &&
						(from s in owner.knownStructures where s.requiresWorker && s.requiresWarpGate select s).Count() > 0
						&& (from s in cb.Settlement.structures where !s.nonBuildable select s).Count() == 0);
				}
			}
			return false;
		}

		public bool HasTurnActionUnshipPopulation()
		{
			// A freighter can unload at a planet only if the owner has a colony there; at any
			// other kind of node, a live freighter is enough.
			Ship freighter = GetFreighterShip();
			if (freighter != null && orbiting != null)
			{
				if (orbiting is Planet && !(orbiting as Planet).HasColony(owner))
				{
					return false;
				}
				return !freighter.IsDeleted();
			}
			return false;
		}

		/// <summary>
		/// Needs an orbited node with no blocker yet, the node's permission for this owner and at
		/// least one military ship.
		/// </summary>
		public bool HasTurnActionBlock()
		{
			// false when already in progress of blocking
			return orbiting != null && orbiting.Blocker == null && orbiting.CanBlock(owner) && HasMilitaryShips();
		}

		/////
		// TURN ACTIONS
		/////

		public bool HasTurnActionColonize()
		{
			// Needs a colony ship and an orbited planet that is colonizable for the owner.
			Ship s;
			if (orbiting != null && (s = GetColonyShip()) != null && orbiting is Planet)
			{
				Planet p = orbiting as Planet;
				if (p != null)
				{
					return p.IsColonizable(owner);
				}
			}
			return false;
		}

		//-----------------------------------------------------------------
		// Helpers used by AttackColony and Colony.cs classes
		//-----------------------------------------------------------------
		public int GetArmorCount()
		{
			// Transports times per-transport capacity: 3 transports with capacity 2 give 6.
			return GetTroopTransports().Count * owner.GetTransportArmorCapacity();
		}

		private float GetAverageBombChance()
		{
			ShipModule bomb = owner.shipBuilder.GetBestModule("shipslot_weapon", "shipmodulesubtype_bomb");
			return bomb.weaponType.maxDamage / 100.0f;
		}

		/// <summary>
		/// COMBAT WITH COLONIES: Attack a colony with bombs.
		/// </summary>
		/// <param name="dropAllOfType">If the attack is previewed only, all allowed bombs should be included in the variable.</param>
		/// <returns>True if the attacker won and occupied the enemy settlement.</returns>
		public bool AttackSettlement(ColonyAttackType dropAllOfType, bool isPreCombat = false)
		{
			// Builds the attack sequence from the fleet's whole arsenal: every nuke, then every
			// biological bomb, then every transport, each group included only if its bit is in
			// dropAllOfType.
			List<ShipModule> nukes = FleetCombatHelper.GetAllFleetBombs(this, ColonyAttackType.NuclearBomb);
			List<ShipModule> bio = FleetCombatHelper.GetAllFleetBombs(this, ColonyAttackType.BiologicalBomb);

			List<Ship> transports = FleetCombatHelper.GetAllFleetTransports(this);

			var seq = new List<ColonyAttackType>();
			// For example, 2 nukes, 1 biological bomb and 3 transports with
			// NuclearBomb|TroopTransport give [N, N, T, T, T].
			if ((dropAllOfType & ColonyAttackType.NuclearBomb) != 0)
			{
				for (int i = 0; i < nukes.Count; i++)
				{
					seq.Add(ColonyAttackType.NuclearBomb);
				}
			}
			if ((dropAllOfType & ColonyAttackType.BiologicalBomb) != 0)
			{
				for (int i = 0; i < bio.Count; i++)
				{
					seq.Add(ColonyAttackType.BiologicalBomb);
				}
			}
			if ((dropAllOfType & ColonyAttackType.TroopTransport) != 0)
			{
				for (int i = 0; i < transports.Count; i++)
				{
					seq.Add(ColonyAttackType.TroopTransport);
				}
			}
			return AttackSettlement(seq, isPreCombat);
		}

		/// <summary>
		/// COMBAT WITH COLONIES: Attack a colony with bombs.
		/// </summary>
		/// <param name="attackSequence">If the attack is previewed only, all allowed bombs should be included in the variable.</param>
		/// <returns>True if the attacker won and occupied the enemy settlement.</returns>
		public bool AttackSettlement(List<ColonyAttackType> attackSequence, bool isPreCombat = false)
		{
			// Resolves one ground attack on the orbited settlement: gather fleets, validate, build
			// the combat message, preview or apply the result, then record war events, consume
			// transports and change ownership.
			Fleet attackerFleet = this;
			Settlement settlement = GetOrbitingSettlement();
			Colony colony = settlement as Colony; // can be null at this point
			var fleets = new List<Fleet>();
			var transports = new List<Ship>();
			// Participating fleets are the bombarding and invading groups merged without
			// duplicates; all of them are flagged as having acted after the attack.
			foreach (Fleet f in GetBombardingFleets())
			{
				if (!fleets.Contains(f))
				{
					fleets.Add(f);
				}
			}
			transports = FleetCombatHelper.GetAllFleetTransports(this);
			foreach (Fleet f in GetInvadingFleets())
			{
				if (!fleets.Contains(f))
				{
					fleets.Add(f);
				}
			}

			// Counts are taken before validation so the checks below can compare them with the
			// sequence.
			int nuclearBombsFleetCount = FleetCombatHelper.GetAllFleetBombs(this, ColonyAttackType.NuclearBomb).Count;
			int bioBombsFleetCount = FleetCombatHelper.GetAllFleetBombs(this, ColonyAttackType.BiologicalBomb).Count;
			int transportsFleetCount = transports.Count;

			if (settlement == null)
			{
				Debug.LogWarning("Trying to attack a null settlement?");
				return false;
			}
			Civilization defender = settlement.Owner;
			if (colony == null && !owner.IsHostileTo(defender) && defender.IsSettlementOwner(colony))
			{
				Debug.LogWarning(owner.Name + ": Trying to attack settlement on " + settlement.Placement.Name + " that is not their enemy: " + settlement.Owner.Name);
			}
			// Outside preview, a colony blockaded by another civilization cannot be attacked.
			if (colony != null && !isPreCombat && colony.IsBlockaded && colony.blockader != owner)
			{
				Debug.LogWarning("Trying to attack a settlement blockaded by another race.");
				return false;
			}
			// Defenses or defending fleets must be gone first, so this reuses the same
			// vulnerability test as the action checks.
			if (GetVulnerableEnemySettlement() == null)
			{
				Debug.LogWarning("Trying to attack settlement directly WITHOUT attacking the orbiting fleet first?");
				return false;
			}

			// The settlement must be on the node the fleet orbits.
			if (orbiting != settlement.Placement)
			{
				Debug.LogWarning("Trying to attack settlement remotely (Fleet is on a different node than the colony)");
				return false;
			}
			// With no transports and no bombs, a sequence asking for both is rejected.
			if (transportsFleetCount == 0)
			{
				if (attackSequence.Any(s => (s & ColonyAttackType.TroopTransport) != 0) && nuclearBombsFleetCount + bioBombsFleetCount == 0)
				{
					if (attackSequence.Any(s => (s & ColonyAttackType.AnyBomb) != 0))
					{
						Debug.LogWarning("Trying to attack settlement with no transports or bombs?");
						return false;
					}
				}
			}
			// The sequence cannot spend more transports than the fleet holds, nor (below) more
			// bombs than it holds.
			if (transportsFleetCount < attackSequence.Count(s => (s & ColonyAttackType.TroopTransport) != 0))
			{
				Debug.LogError("The fleet has less transports than the attack sequence pretends to spend");
				return false;
			}
			if (nuclearBombsFleetCount + bioBombsFleetCount < attackSequence.Count(s => (s & ColonyAttackType.AnyBomb) != 0))
			{
				Debug.LogError("The fleet has less bombs than the attack sequence pretends to spend");
				return false;
			}
			// For non-colony settlements and pirate colonies, transports are taken out of the
			// attack.
			if (colony == null || colony.Owner is PirateCivilization)
			{
				// pirate base does not force marinade landing
				transports.Clear();
				transportsFleetCount = 0;
			}

			var combatMessage = new MessageOnCombat();
			combatMessage.combatType = MessageCombatType.AttackColony;
			combatMessage.targetNavNode = settlement.Placement.ID;
			combatMessage.visibility = settlement.Placement.Visibility;

			combatMessage.attacker.fleetID = ID;
			combatMessage.attacker.civilizationID = owner.ID;
			combatMessage.defender.civilizationID = settlement.Owner.ID;

			// Defender ratings are scaled by the colony's leader bonus: a 20 percent bonus gives a
			// factor of 1.2, shown as rating × 100 rounded to an integer.
			float infLeaderBonus = 1f;
			if (colony != null)
			{
				infLeaderBonus = colony.GetLeaderBonusValue(LeaderBonus.TYPE_GROUND_COMBAT_DEFENSE, 0f) / 100f + 1;
			}
			combatMessage.defender.AddExtraInfo("MARINE_RATING", (settlement.Owner.GetInfantryCombatRating() * 100 * infLeaderBonus).ToString("0"));
			combatMessage.defender.AddExtraInfo("MARINE_HIT_POINTS", (settlement.Owner.GetInfantryHitPoints()).ToString("0"));
			combatMessage.defender.AddExtraInfo("ARMOR_RATING", (settlement.Owner.GetArmorCombatRating() * 100 * infLeaderBonus).ToString("0"));
			combatMessage.defender.AddExtraInfo("ARMOR_HIT_POINTS", (settlement.Owner.GetArmorHitPoints()).ToString("0"));

			// The attacker factor comes from leaders in the invading fleets, with the same
			// percentage formula.
			infLeaderBonus = FleetHelper.GetLeaderBonus(attackerFleet.GetInvadingFleets(), LeaderBonus.TYPE_GROUND_COMBAT_ATTACK, 0f) / 100f + 1;
			combatMessage.attacker.AddExtraInfo("MARINE_RATING", (owner.GetInfantryCombatRating() * 100 * infLeaderBonus).ToString("0"));
			combatMessage.attacker.AddExtraInfo("MARINE_HIT_POINTS", (owner.GetInfantryHitPoints()).ToString("0"));
			if (colony != null)
			{
				combatMessage.defender.AddExtraInfo("SHIELD_NAME", colony.GetShieldName());
			}
			combatMessage.AddInitial("COMBAT_RESULT_NUCLEAR_BOMBS", true, nuclearBombsFleetCount, 0.0f);
			combatMessage.AddInitial("COMBAT_RESULT_BIOLOGICAL_BOMBS", true, bioBombsFleetCount, 0.0f);
			combatMessage.AddInitial("COMBAT_RESULT_MARINES", true, FleetCombatHelper.GetAllFleetInfantry(this), 0.0f);
			if (GetArmorCount() > 0)
			{
				combatMessage.AddInitial("COMBAT_RESULT_ARMOR", true, GetArmorCount(), 0.0f);
			}
			// Shields count only for colonies with a positive total, and are shown as current over
			// total.
			bool isShielded = colony != null && colony.GetTotalShield() > 0;
			if (colony != null)
			{
				combatMessage.AddInitial("COMBAT_RESULT_POPULATION", false, colony.Population, 0.0f);
				combatMessage.AddInitial("COMBAT_RESULT_MARINES", false, (int)colony.MarinesCount, 0.0f);
				combatMessage.AddInitial("COMBAT_RESULT_ARMOR", false, (int)colony.ArmorCount, 0.0f);
			}
			combatMessage.AddInitial("COMBAT_RESULT_STRUCTURES", false, settlement.GetStructures().Count, 0.0f);
			if (isShielded)
			{
				combatMessage.AddInitial("COMBAT_RESULT_SHIELD", false, 1, (float)colony.GetCurrentShield() / colony.GetTotalShield());
			}
			// Preview: the result is built without a sequence and sent with isPreCombat; nothing
			// in the game state changes, and false is returned.
			if (isPreCombat)
			{
				combatMessage.attackColonyResult = new ColonyAttackResult(this, null);
				combatMessage.events = combatMessage.attackColonyResult.destroyedSequence;
				combatMessage.isPreCombat = true;
				combatMessage.ParseQueueableTargets();
				universe.DispatchMessage(combatMessage);
				return false;
			}

			//ALL COMBAT DONE IN THIS METHOD.
			ColonyAttackResult result = new ColonyAttackResult(this, attackSequence);
			// The result holds the outcome; the events shown to the player are its destroyed
			// sequence.
			combatMessage.attackColonyResult = result;
			combatMessage.events = result.destroyedSequence;

			// Losses are applied only if neither the colony nor the planet was destroyed, since
			// destruction removes them anyway.
			if (!result.colonyDestroyed && !result.planetDestroyed)
			{
				if (colony != null)
				{
					// Population drops one unit per call: 8 before and 5 remaining means 3 calls.
					int popToRemove = colony.Population - result.defenderPopulationRemaining;
					for (int i = 0; i < popToRemove; i++)
					{
						colony.DecreasePopulation(false);
					}
					colony.MarinesCount = result.defenderInfantryRemaining;
					colony.ArmorCount = result.defenderArmorRemaining;
					colony.HitShield(result.initialShieldPoints - result.finalShieldPoints); // cause regen cooldown
				}
				for (int i = 0; i < result.destroyedStructures.Count; i++)
				{
					settlement.DemolishStructure(result.destroyedStructures[i].key, Settlement.LostReason.Bombarded, owner, fleets);
				}
			}
			// Every participating fleet is marked as having moved, invaded and bombed, and Sleep
			// and Skipping are cleared.
			for (int i = 0; i < fleets.Count; i++)
			{
				fleets[i].ChangeStatus(
					FleetStatus.AlreadyMoved | FleetStatus.AlreadyInvaded | FleetStatus.AlreadyBombed
					, FleetStatus.Sleep | FleetStatus.Skipping);
			}

			// The attacker wins by destroying or invading the colony; bombing alone does not
			// count.
			combatMessage.attackerWon = result.colonyDestroyed || result.colonyInvaded;

			// Bombing is recorded as a war event only between major civilizations and not against
			// a colony in revolt.
			if (result.nuclearBombsUsed > 0 || result.biologicalBombsUsed > 0)
			{
				if (colony == null || !colony.IsInRevolt)
				{
					if (owner.IsMajorCivilization() && settlement.Owner.IsMajorCivilization())
					{
						BombardmentInfo wie = new BombardmentInfo(owner.universe.turn, orbiting, owner, settlement.Owner);
						wie.destroyedSettlement = result.colonyDestroyed;
						wie.nuclearBombsUsed = result.nuclearBombsUsed;
						wie.nuclearBombsHits = result.nuclearBombsHits;
						wie.nuclearBombsMisses = result.nuclearBombsMisses;
						wie.biologicalBombsUsed = result.biologicalBombsUsed;
						wie.biologicalBombsHits = result.biologicalBombsHits;
						wie.biologicalBombsMisses = result.biologicalBombsMisses;
						wie.destroyedCitizens = result.populationKilled;
						wie.destroyedMarines = result.marinesKilled;
						wie.destroyedArmors = result.armoredDestroyed;
						wie.destroyedStructures = result.structuresDestroyed;
						(owner.GetRelationshipWith(settlement.Owner).GetOrCreateOngoingWarInfo()).RegistryWarEventInfo(wie);
					}
				}
			}

			// Invasions with transports are logged in the ongoing war info between major
			// civilizations.
			if (result.troopTransportsUsed > 0 && colony != null && owner != colony.Owner)
			{
				if (owner.IsMajorCivilization() && colony.Owner.IsMajorCivilization())
				{
					InvasionInfo wie = new InvasionInfo(owner.universe.turn, orbiting, owner, colony.Owner);
					wie.invadedColony = combatMessage.attackerWon;
					wie.transportsUsed = result.troopTransportsUsed;
					owner.GetRelationshipWith(colony.Owner).GetOrCreateOngoingWarInfo().battleLog.Add(wie);
				}
			}

			//REMOVE TRANSPORTS
			for (int i = 0; i < result.troopTransportsUsed; i++)
			{
				// Destroy transports as reserve for fleet merge
				transports[i].GetFleet().DestroyShip(transports[i], owner, DestroyReason.TransportConsumption);
			}

			// Queueable targets are parsed after transports are consumed, so they reflect the
			// fleets that remain.
			combatMessage.ParseQueueableTargets();

			// Non-short-circuit | evaluates both checks; human players can also still destroy
			// planets.
			bool stillCanAct = CanBombardSettlement() | CanInvadeSettlement();
			stillCanAct |= !owner.IsAIControlled() && CanDestroyPlanets();
			// The combat ends when the attacker won or has nothing left to do.
			if (combatMessage.attackerWon || !stillCanAct)
			{
				combatMessage.combatEnded = true;
			}

			// A destroyed planet sends no combat message; on the server, a DestroyPlanet request
			// is sent for this fleet instead.
			if (result.planetDestroyed)
			{
				// This is abnormal mode of combat termination, the planet is just destroyed
				// This DestroyPlanet will cause this combat to end up anyway, so don't show anything in this case
				if (universe.IsServer)
				{
					Client.Send(new DestroyPlanet(attackerFleet));
				}
			}
			else
			{
				// The combat message goes out before destruction or ownership change are applied.
				universe.DispatchMessage(combatMessage);

				//COLONY FALLEN AFTER ATTACK
				if (result.colonyDestroyed)
				{
					// destroy target
					settlement.Placement.DestroySettlement(Settlement.LostReason.Bombarded, owner, fleets);
				}
				else if (result.colonyInvaded)
				{
					// The old owner is saved before ChangeOwner so the conquest tech transfer
					// knows who lost the colony.
					Civilization oldOwner = colony.Owner;
					colony.ChangeOwner(owner, Settlement.LostReason.Invaded, fleets);
					// When marines are required to be transported, the garrison is set to the
					// number of transports landed.
					if (Colony.TRANSPORT_MARINES_REQUIRED && result.troopTransportsUsed != 0)
					{
						colony.MarinesCount = result.troopTransportsLanded;
					}
					owner.OnAchievementEvent(AchievementEventType.INVADE_PLANET, 1);
					(owner as MajorCivilization).ConquerTechApplication(oldOwner, settlement, colony);
				}
			}
			return combatMessage.attackerWon;
		}

		public static List<Ship> GetShips(List<Fleet> fleetList, Dictionary<Ship, Fleet> shipsRefs)
		{
			var shipList = new List<Ship>();
			// A null list gives an empty result; deleted fleets and deleted ships are skipped.
			if (fleetList == null)
			{
				return shipList;
			}
			for (int n = 0; n < fleetList.Count; n++)
			{
				if (fleetList[n].IsDeleted())
				{
					continue;
				}
				List<Ship> ships = fleetList[n].ships;
				for (int i = 0; i < ships.Count; i++)
				{
					if (ships[i].IsDeleted())
					{
						continue;
					}

					if (shipsRefs != null)
					{
						// Records each ship's fleet for later DestroyShip calls; Dictionary.Add
						// throws if the same ship appears twice.
						shipsRefs.Add(ships[i], fleetList[n]);
					}
					shipList.Add(ships[i]);
				}
			}
			return shipList;
		}

		/// <summary>
		/// Returns empty list (not null) if no military ships present.
		/// </summary>
		public List<Ship> GetMilitaryShips()
		{
			// Every ship whose blueprint can attack; empty when none.
			return ships.Where(m => m.blueprint.CanAttack()).ToList();
		}

		/// <summary>
		/// Counts ships whose blueprint cannot attack.
		/// </summary>
		public int GetCivilianShipCount()
		{
			int result = 0;
			foreach (Ship s in ships)
			{
				if (!s.blueprint.CanAttack())
				{
					result++;
				}
			}
			return result;
		}

		/// <summary>
		/// Counts ships whose blueprint can attack.
		/// </summary>
		public int GetMilitaryShipCount()
		{
			int result = 0;
			foreach (Ship s in ships)
			{
				if (s.blueprint.CanAttack())
				{
					result++;
				}
			}
			return result;
		}

		public void RepairFleet()
		{
			float repairPerTurn = 0.0f;
			// The per-turn amount is shared: settlement repair where allowed, plus the racial
			// perk, plus the achievement, plus each assigned leader's percentage divided by 100.
			if (IsOrbitingValidSettlementForRepair())
			{
				repairPerTurn += orbiting.GetSettlement().GetRepairFactor();
			}
			repairPerTurn += (float)owner.GetRacialPerkValue("perk_ship_auto_repair");
			repairPerTurn += owner.GetAchievementValue("techachievement_advanced_damage_control");
			repairPerTurn += ships.Where(m => m.HasAssignedLeader()).Select(m => m.GetAssignedLeader()).Sum(m => m.GetBonusValue(LeaderBonus.TYPE_REPAIR_PER_TURN) / 100f);

			bool damaged = false;
			// Each live ship gets its blueprint's factor plus the shared amount, capped at 1.0.
			// For example, 0.7 with 0.1 + 0.15 becomes 0.95, and 0.95 becomes 1.0.
			for (int i = 0; i < ships.Count; i++)
			{
				if (ships[i].IsDeleted())
				{
					continue;
				}
				float totalRepairFactor = ships[i].blueprint.GetRepairFactor() + repairPerTurn;
				float prevIntegrity = ships[i].hullIntegrity;
				ships[i].hullIntegrity += totalRepairFactor;
				if (ships[i].hullIntegrity > 1.0f)
				{
					ships[i].hullIntegrity = 1.0f;
				}
				// A single message is sent if any ship's integrity changed.
				if (prevIntegrity != ships[i].hullIntegrity)
				{
					damaged = true;
				}
			}
			if (damaged)
			{
				universe.DispatchMessage(new MessageOnFleetAltered(this, null));
			}
		}

		/// <summary>
		/// Returns <c>true</c> if the attacker won.
		/// </summary>
		public bool AttackFleet(List<Fleet> defenderFleets, int randomSeed, bool isPreCombat = false)
		{
			// Resolves a fleet battle statistically: gather both sides, add orbital defenses,
			// compute the victory chance, damage the winner, destroy the loser's ships, record and
			// report. Returns whether the attacker won.
			Settlement settlement = GetOrbitingSettlement();
			List<Fleet> attackerFleets = GetAttackingFleets();
			// An attacking group is needed; the count is read from a second call.
			if (GetAttackingFleets().Count == 0)
			{
				Client.LogWarning("Trying to attack without ships?");
				return false;
			}
			// With no defender fleets there must be a settlement with orbital defenses, or there
			// is nothing to fight.
			if (defenderFleets == null || defenderFleets.Count == 0)
			{
				if (settlement == null || !settlement.HasOrbitalDefenses())
				{
					Client.LogError("Trying to attack null fleet AND null settlement or no starbase (meaning nothing)?");
					return false;
				}
			}
			var combatMessage = new MessageOnCombat();
			combatMessage.combatType = MessageCombatType.AttackFleet;
			combatMessage.attacker.fleetID = ID;
			combatMessage.attacker.civilizationID = owner.ID;
			Civilization defender = null;
			Civilization attacker = owner;
			bool defenderIsMyColony = false;
			// The battle must take place inside a star system.
			if (orbiting == null || orbiting.Root == null)
			{
				return false;
			}
			if (!(orbiting.Root is Star))
			{
				Client.LogWarning("Fleet->AttackFleet: orbiting.Root.owner is not Star");
				return false;
			}
			if (settlement == null && defenderFleets.Count > 0)
			{
				// check that the enemy fleet might be stationed on a planet, where there is no orbital defense
				// because a starbase was not yet built, but the planet was colonized
				Planet orbitingPlanet = defenderFleets[0].orbiting as Planet;
				// With no settlement at the node, a colony on the defenders' planet is used when
				// owned by the defender or the attacker.
				if (orbitingPlanet != null && orbitingPlanet.Colony != null)
				{
					if (orbitingPlanet.Colony.Owner.ID == defenderFleets[0].owner.ID || orbitingPlanet.Colony.Owner.ID == owner.ID)
					{
						settlement = orbitingPlanet.Colony;
					}
				}
			}
			// The defender's identity and the target node come from the first defender fleet.
			if (defenderFleets != null && defenderFleets.Count > 0)
			{
				combatMessage.defender.fleetID = defenderFleets[0].ID;
				defender = defenderFleets[0].owner;
				combatMessage.defender.civilizationID = defender.ID;
				combatMessage.targetNavNode = defenderFleets[0].orbiting.ID;
				combatMessage.visibility = defenderFleets[0].orbiting.Visibility;
			}
			else if (settlement != null)
			{
				defender = settlement.Owner;
				if (settlement is Colony)
				{
					defenderIsMyColony = (settlement.Owner == owner);
				}
				combatMessage.targetNavNode = settlement.Placement.ID;
				combatMessage.defender.civilizationID = defender.ID;
				combatMessage.visibility = settlement.Placement.Visibility;
			}
			// With a null defender list and a settlement present, defenders are the settlement
			// owner's fleets at the node.
			if (defenderFleets == null && settlement != null)
			{
				defenderFleets = FleetCombatHelper.GetNavNodeFleets(orbiting, settlement.Owner);
			}

			// One shared map from ship to fleet for both sides, used when destroying ships at the
			// end.
			var shipsRefs = new Dictionary<Ship, Fleet>();
			List<Ship> attackerShips = GetShips(attackerFleets, shipsRefs);
			List<Ship> defenderShips = GetShips(defenderFleets, shipsRefs);

			List<Ship> attackerMilitaryShips = FleetCombatHelper.GetMilitaryShips(attackerFleets, shipsRefs);
			List<Ship> defenderMilitaryShips = FleetCombatHelper.GetMilitaryShips(defenderFleets, shipsRefs);

			var destroyedAttackerShips = new List<Ship>();
			var destroyedDefenderShips = new List<Ship>();

			// Defenses alone cannot attack; without fleet military ships the combat is
			// invalidated.
			if (attackerMilitaryShips.Count == 0)
			{
				Client.LogWarning("Trying to attack without Military Ships? (Attacking with Orbital Defenses without military ships doesn't count.");
				var combatMessageAgain = new MessageOnCombat();
				combatMessageAgain.combatType = MessageCombatType.InvalidatedCombat;
				universe.DispatchMessage(combatMessageAgain);
				return false;
			}

			// The attacker's own orbital defenses join unless the defender is the attacker's
			// colony; the defender's are always added.
			if (!defenderIsMyColony)
			{
				// if I'm attacking my colony, the starbase should be pushed in just a single message:
				attackerShips = FleetCombatHelper.AddOrbitalDefensesToShips(orbiting, ref attackerShips, owner);
				attackerMilitaryShips = FleetCombatHelper.AddOrbitalDefensesToShips(orbiting, ref attackerMilitaryShips, owner);
			}
			defenderShips = FleetCombatHelper.AddOrbitalDefensesToShips(orbiting, ref defenderShips, defender);
			defenderMilitaryShips = FleetCombatHelper.AddOrbitalDefensesToShips(orbiting, ref defenderMilitaryShips, defender);

			// this sorts from most expensive to cheapest
			attackerShips.Sort(CompareShipsByCost);
			// All four lists are ordered most valuable first, which is the order the ship-type
			// counts record.
			defenderShips.Sort(CompareShipsByCost);
			attackerMilitaryShips.Sort(CompareShipsByCost);
			defenderMilitaryShips.Sort(CompareShipsByCost);
			combatMessage.CountShipTypes(attackerShips, true);
			combatMessage.CountShipTypes(defenderShips, false);

			SimulatedCombatResult result = FleetCombatHelper.GetSimulatedCombatResult(attackerShips, defenderShips, settlement);

			// In preview the chance is sent and nothing is applied.
			combatMessage.victoryChances = FleetCombatHelper.GetChancesAgainst(attackerShips, defenderShips);
			if (isPreCombat)
			{
				combatMessage.isPreCombat = true;
				combatMessage.ParseQueueableTargets();
				universe.DispatchMessage(combatMessage);
				return false;
			}
			combatMessage.isStatistical = true;
			// Attacking fleets are marked as having moved and fought, and Sleep, Skipping and
			// RequestSent are cleared, before resolution.
			for (int i = 0; i < attackerFleets.Count; i++)
			{
				attackerFleets[i].ChangeStatus(
					FleetStatus.AlreadyMoved | FleetStatus.AlreadyAttackedFleet
					, FleetStatus.Sleep | FleetStatus.Skipping | FleetStatus.RequestSent);
			}

			// Every random choice below comes from this one generator seeded by the action, in a
			// fixed order, so its sequence depends only on the seed.
			var rand = new GameRandom(randomSeed);

			bool attackerWon = false;
			// The winner is fixed by the chance alone (0.5 or more means the attacker); randomness
			// only picks which ships take damage and the report order.
			if (combatMessage.victoryChances >= 0.5f)
			{
				attackerWon = true;
			}
			// assign a semi-random amount of damage to the winning side's ships, and storing their statics as well
			if (attackerWon)
			{
				// Damage to the winner is the loser's total attack damage × 120 × min(0.05,
				// chance). For example, loser damage 50 with chance 0.8 gives 50 × 120 × 0.05 =
				// 300.
				float damage = defenderMilitaryShips.Sum(s => s.blueprint.GetTotalAttackDamage()) * 120.0f * Mathf.Min(0.05f, combatMessage.victoryChances);
				while (damage > 0.0f && attackerMilitaryShips.Count >= 1)
				{
					// A random surviving military ship takes the next hit.
					Ship ship = attackerMilitaryShips[(int)(attackerMilitaryShips.Count * rand.NextDouble())];
					float shipHP = ship.blueprint.GetTotalHull() * ship.hullIntegrity;
					// If the hit exceeds the ship's remaining points, the ship is destroyed,
					// except that the last military ship is left at 0.01 integrity and the loop
					// stops, so the winner always keeps one.
					if (shipHP < damage)
					{
						if (attackerMilitaryShips.Count == 1)
						{
							ship.hullIntegrity = 0.01f;
							break;
						}
						ship.hullIntegrity = 0.0f;
						attackerMilitaryShips.Remove(ship);
						// Destroyed structures leave the military list but stay in the ship list
						// and are not counted as destroyed ships.
						if (!ship.blueprint.hull.isStructure)
						{
							attackerShips.Remove(ship);
							destroyedAttackerShips.Add(ship);
						}
					}
					else
					{
						// Otherwise part of the hull is lost, and damage drops by the ship's full
						// points, ending the loop. For example, 300 damage kills a 200-point ship,
						// leaving 100 for the next.
						ship.hullIntegrity -= damage / ship.blueprint.GetTotalHull();
					}
					damage -= shipHP;
				}
			}
			else
			{
				// Mirror of the branch above when the defender wins, using the attacker's damage
				// and 1 - chance.
				float damage = attackerMilitaryShips.Sum(s => s.blueprint.GetTotalAttackDamage()) * 120.0f * Mathf.Min(0.05f, 1.0f - combatMessage.victoryChances);
				while (damage > 0.0f && defenderMilitaryShips.Count >= 1)
				{
					Ship ship = defenderMilitaryShips[(int)(defenderMilitaryShips.Count * rand.NextDouble())];
					float shipHP = ship.blueprint.GetTotalHull() * ship.hullIntegrity;
					if (shipHP < damage)
					{
						if (defenderMilitaryShips.Count == 1)
						{
							ship.hullIntegrity = 0.01f;
							break;
						}
						ship.hullIntegrity = 0.0f;
						defenderMilitaryShips.Remove(ship);
						if (!ship.blueprint.hull.isStructure)
						{
							defenderShips.Remove(ship);
							destroyedDefenderShips.Add(ship);
						}
					}
					else
					{
						ship.hullIntegrity -= damage / ship.blueprint.GetTotalHull();
					}
					damage -= shipHP;
				}
			}

			List<Ship> briefCaseShips = null;

			if (!attackerWon)
			{
				// The loser loses every remaining military ship; its civilian ships are gathered
				// separately and destroyed below.
				destroyedAttackerShips.AddRange(attackerMilitaryShips);
				briefCaseShips = attackerShips.Where(s => !attackerMilitaryShips.Contains(s)).ToList();
				attackerShips.Clear();
				attackerMilitaryShips.Clear();
				// An attacker who loses at its own settlement also loses that settlement's orbital
				// defenses.
				if (settlement != null && settlement.Owner == owner)
				{
					FleetCombatHelper.DemolishOrbitalDefenses(settlement.GetOrbitalDefenses(), settlement, Settlement.LostReason.LostInCombat, attackerFleets);
				}
			}
			else if (attackerWon)
			{
				destroyedDefenderShips.AddRange(defenderMilitaryShips);
				briefCaseShips = defenderShips.Where(s => !defenderMilitaryShips.Contains(s)).ToList();
				defenderShips.Clear();
				defenderMilitaryShips.Clear();
				if (settlement != null && settlement.Owner == defender)
				{
					FleetCombatHelper.DemolishOrbitalDefenses(settlement.GetOrbitalDefenses(), settlement, Settlement.LostReason.LostInCombat, attackerFleets);
				}
			}

			// Battle statistics are kept only between two distinct major civilizations; ship
			// counts are keyed by blueprint name.
			if (owner != defender && owner.IsMajorCivilization() && defender.IsMajorCivilization())
			{
				var wie = new BattleInfo(owner.universe.turn, orbiting, owner, defender);
				foreach (Ship s in attackerShips)
				{
					if (wie.attackerShips.ContainsKey(s.blueprint.GetName()))
					{
						wie.attackerShips[s.blueprint.GetName()] += 1;
					}
					else
					{
						wie.attackerShips[s.blueprint.GetName()] = 1;
					}
				}
				foreach (Ship s in defenderShips)
				{
					if (wie.defenderShips.ContainsKey(s.blueprint.GetName()))
					{
						wie.defenderShips[s.blueprint.GetName()] += 1;
					}
					else
					{
						wie.defenderShips[s.blueprint.GetName()] = 1;
					}
				}
				foreach (Ship s in destroyedAttackerShips)
				{
					if (wie.destroyedAttackerShips.ContainsKey(s.blueprint.GetName()))
					{
						wie.destroyedAttackerShips[s.blueprint.GetName()] += 1;
					}
					else
					{
						wie.destroyedAttackerShips[s.blueprint.GetName()] = 1;
					}
				}
				foreach (Ship s in destroyedDefenderShips)
				{
					if (wie.destroyedDefenderShips.ContainsKey(s.blueprint.GetName()))
					{
						wie.destroyedDefenderShips[s.blueprint.GetName()] += 1;
					}
					else
					{
						wie.destroyedDefenderShips[s.blueprint.GetName()] = 1;
					}
				}
				foreach (Ship s in briefCaseShips)
				{
					// The loser's civilian ships are added to the loser's destroyed counts.
					Dictionary<string, int> shipList = attackerWon ? wie.destroyedDefenderShips : wie.destroyedAttackerShips;
					if (shipList.ContainsKey(s.blueprint.GetName()))
					{
						shipList[s.blueprint.GetName()] += 1;
					}
					else
					{
						shipList[s.blueprint.GetName()] = 1;
					}
				}
				wie.attackerShipsFirepower = FleetCombatHelper.GetShipMilitaryFirepower(attackerShips);
				wie.defenderShipsFirepower = FleetCombatHelper.GetShipMilitaryFirepower(defenderShips);
				wie.destroyedAttackerShipsFirepower = FleetCombatHelper.GetShipMilitaryFirepower(destroyedAttackerShips);
				wie.destroyedDefenderShipsFirepower = FleetCombatHelper.GetShipMilitaryFirepower(destroyedDefenderShips);
				// Recorded only when a relationship exists.
				Relationship rel = owner.GetRelationshipWith(defender);
				if (rel != null)
				{
					rel.RegistryWarEventInfo(wie);
				}
			}

			// Copies are consumed so the originals stay intact for the destruction pass below.
			var lst1 = new List<Ship>(destroyedAttackerShips);
			var lst2 = new List<Ship>(destroyedDefenderShips);
			while (lst1.Count > 0 || lst2.Count > 0)
			{
				bool a;
				// When one loser ship is left, the winner's losses are reported first, so the
				// loser's last ship is the final entry. An empty side forces the other; otherwise
				// a coin flip picks.
				if (attackerWon && lst2.Count == 1 && lst1.Count > 0 || lst2.Count == 0)
				{
					a = true;
				}
				else if (!attackerWon && lst1.Count == 1 && lst2.Count > 0 || lst1.Count == 0)
				{
					a = false;
				}
				else
				{
					a = rand.Next(2) == 0;
				}

				List<Ship> list = a ? lst1 : lst2;
				int index = rand.Next(list.Count);
				Ship shei = list[index];
				shei.hullIntegrity = 0.0f;
				list.Remove(shei);
				combatMessage.ReportShipEvent(shei, a, 1);
			}
			// Civilian ships of the losing side are reported after all military losses.
			for (int i = 0; i < briefCaseShips.Count; i++)
			{
				briefCaseShips[i].hullIntegrity = 0.0f;
				combatMessage.ReportShipEvent(briefCaseShips[i], !attackerWon, 1);
			}

			combatMessage.attackerWon = attackerWon;
			combatMessage.combatEnded = true;
			combatMessage.ParseQueueableTargets();
			universe.DispatchMessage(combatMessage);
			// The defender is told when its own settlement was involved in the fight.
			if (settlement != null && settlement.Owner == defender && owner != settlement.Owner &&
				defender.IsSettlementOwner(settlement) && defender != owner)
			{
				defender.OnSettlementAttacked(owner);
			}

			// Attacker lost: the defender's destroyed ships are removed through their fleets, then
			// every attacking fleet is destroyed whole, civilians included.
			if (!attackerWon)
			{
				// attacker lost: First, destroy all non military ships
				// then: all military ships
				foreach (Ship ship in destroyedDefenderShips)
				{
					if (shipsRefs.ContainsKey(ship))
					{ // battle brought, because battle can include colony shields.
						shipsRefs[ship].DestroyShip(ship, owner, DestroyReason.LostInCombat);
					}
				}
				for (int i = 0; i < attackerFleets.Count; i++)
				{
					attackerFleets[i].DestroyFleet(defender, DestroyReason.LostInCombat, defenderFleets);
				}
				// Surviving defender fleets get altered messages for their damage.
				if (defenderFleets != null)
				{
					for (int i = 0; i < defenderFleets.Count; i++)
					{
						if (defenderFleets[i] != null && !defenderFleets[i].IsDeleted())
						{
							universe.DispatchMessage(new MessageOnFleetAltered(defenderFleets[i], null));
						}
					}
				}
			}
			else if (attackerWon)
			{
				// Attacker won: its destroyed ships are removed and every defender fleet is
				// destroyed whole, but only when a defender list exists.
				if (defenderFleets != null)
				{
					foreach (Ship ship in destroyedAttackerShips)
					{
						if (shipsRefs.ContainsKey(ship))
						{// battle brought, because battle can include colony shields.
							shipsRefs[ship].DestroyShip(ship, defender, DestroyReason.LostInCombat);
						}
					}
					for (int i = 0; i < defenderFleets.Count; i++)
					{
						defenderFleets[i].DestroyFleet(owner, DestroyReason.LostInCombat, attackerFleets);
					}
				}
				for (int i = 0; i < attackerFleets.Count; i++)
				{
					universe.DispatchMessage(new MessageOnFleetAltered(attackerFleets[i], null));
				}
			}

			// Both sides get win and loss callbacks for the node.
			if (attackerWon)
			{
				attacker.OnTacticalBattleWon(defender, orbiting);
				defender.OnTacticalBattleLose(attacker, orbiting);
			}
			else
			{
				attacker.OnTacticalBattleLose(defender, orbiting);
				defender.OnTacticalBattleWon(attacker, orbiting);
			}

			return attackerWon;
		}

		public bool IsDeparting()
		{
			// True for a fleet with orders that has not left orbit yet, at the start of the route
			// with no progress.
			return InTransit() && lastPathNodeIndex == 0 && currentJumpProgress == 0;
		}

		public bool IsInterstellarTarget(NavigationNode target)
		{
			if (target == null)
			{
				Client.LogWarning("IsInterStellarTarget: target is null: " + ToString());
			}
			// Measured from LastSafeNode, so it works both in orbit and in transit.
			return IsInterstellarTravel(LastSafeNode, target);
		}

		/// <summary>
		/// NULL SAFE.
		/// </summary>
		public static bool IsInterstellarTravel(NavigationNode src, NavigationNode dst)
		{
			// Null ends are logged and count as not interstellar; otherwise two nodes are
			// interstellar exactly when their roots differ.
			if (src == null)
			{
				Client.LogWarning("Fleet->IsInterstellarTravel: src is null");
				return false;
			}
			if (dst == null)
			{
				Client.LogWarning("Fleet->IsInterstellarTravel: dst is null: src is " + src.ToString() + " (" + src.position + ")");
				return false;
			}
			return src.Root.ID != dst.Root.ID;
		}

		public static bool IsBlackHoleTravel(NavigationNode src, NavigationNode dst)
		{
			if (src == null || dst == null)
			{
				return false;
			}
			if (src is Star && dst is Star)
			{
				Star srcStar = src as Star;
				Star dstStar = dst as Star;
				// The source must be a portal or a black hole; unless it is a portal, the
				// destination must be a black hole.
				if (!srcStar.IsAntaranPortal() && !srcStar.IsBlackHole())
				{
					return false;
				}
				if (!srcStar.IsAntaranPortal() && !dstStar.IsBlackHole())
				{
					return false;
				}

				// The two stars must be directly connected and different.
				if (!src.connections.Contains(dst))
				{
					Client.LogWarning("Fleet->IsBlackHoleTravel: source and destination are not connected!");
					return false;
				}
				return srcStar != dstStar;
			}
			return false;
		}

		public static bool IsJumpGateTravel(NavigationNode src, NavigationNode dst)
		{
			if (src == null || dst == null)
			{
				return false;
			}
			var isSrcGate = false;
			var isDstGate = false;

			// A jump gate trip needs a direct connection and settlements at both ends with the
			// same owner, each able to provide a hyperjump.
			if (!src.connections.Contains(dst))
			{
				return false;
			}
			var settlementSrc = src.GetSettlement();
			var settlementDst = dst.GetSettlement();

			if (settlementSrc != null && settlementDst != null)
			{
				if (settlementSrc.Owner != settlementDst.Owner)
				{
					return false;
				}
				isSrcGate = settlementSrc.CanProvideHyperjump();
				isDstGate = settlementDst.CanProvideHyperjump();
			}
			if (isSrcGate && isDstGate)
			{
				return true;
			}
			return false;
		}

		internal override void OnPreTurn()
		{
		}

		internal override void OnTurn()
		{
			if (IsDeleted())
			{
				Client.Log("The fleet is trying to update when it was deleted!");
				return;
			}
			// Order matters: flags outside the turn-clean mask are cleared, ships repair, and the
			// scanner bonus is recomputed for the new turn.
			ResetTurnStatus();
			RepairFleet();


			scannerRangeBonus = CalculateScannerRangeBonus();
		}

		//-------------------------------------------

		/// <summary>
		/// Includes friendly reasoning (saying that orbitingning to a civ's ally, is his home colony too).
		/// </summary>
		/// <returns></returns>
		public bool IsOrbitingAlliedSettlement()
		{
			// No settlement, or a deleted one, is never allied.
			if (orbiting == null || orbiting.GetSettlement() == null)
			{
				return false;
			}
			Settlement settlement = orbiting.GetSettlement();
			if (settlement.IsDeleted())
			{
				return false;
			}
			// An independent settlement counts only for the major civilization that protects it.
			if (settlement.Owner is IndependentCivilization)
			{
				if (owner is MajorCivilization)
				{
					return ((IndependentCivilization)settlement.Owner).GetProtector() == owner;
				}

				return false;
			}

			// Otherwise the settlement must be the owner's own or belong to an allied
			// civilization.
			return settlement.Owner == owner
					|| (settlement.Owner.HasRelationshipWith(owner) && settlement.Owner.GetRelationshipWith(owner).IsAllied);
		}

		/// <summary>
		/// Verify if we are orbiting the home colony of a civ.
		/// </summary>
		/// <returns></returns>
		public bool IsOrbitingValidSettlementForRepair()
		{
			if (!IsOrbitingAlliedSettlement())
			{
				return false;
			}
			Settlement settlement = orbiting.GetSettlement();
			// A node development qualifies only when finished (or being upgraded) and it has a
			// structure that allows upgrades or repairs; any other settlement qualifies.
			if (settlement is NodeDevelopment)
			{
				NodeDevelopment development = settlement as NodeDevelopment;
				if (development.IsConstructionNotFinished() && !development.IsUpgrading())
				{
					return false;
				}
				if (settlement.GetStructures().Any(s => s.allowShipBlueprintUpgrade || s.repairFactor > 0))
				{
					return true;
				}
				return false;
			}
			// starbase
			return true;
		}

		public bool IsOrbitingValidSettlementForUpgrade()
		{
			// Same rules as repair, but only structures allowing blueprint upgrades count.
			if (!IsOrbitingAlliedSettlement())
			{
				return false;
			}
			Settlement settlement = orbiting.GetSettlement();
			if (settlement is NodeDevelopment)
			{
				NodeDevelopment development = settlement as NodeDevelopment;
				if (development.IsConstructionNotFinished() && !development.IsUpgrading())
				{
					return false;
				}
				if (settlement.GetStructures().Any(s => s.allowShipBlueprintUpgrade))
				{
					return true;
				}
				return false;
			}
			// starbase
			return true;
		}

		/// <summary>
		/// Will thrown an error if target is null!
		/// </summary>
		public float GetDistanceToTarget(NavigationNode source, NavigationNode destination)
		{
			// Null ends are logged but still read below.
			if (source == null || destination == null)
			{
				Client.LogError("Cannot establish distance from " + (source == null ? " a null source " : source.ToString()) + " to " + (destination == null ? " a null destination" : destination.ToString()));
			}

			// System-to-system distance by roots; inside one system the roots coincide, so the
			// distance between the nodes themselves is used.
			float distance = (source.Root.Position - destination.Root.Position).Length();
			if (distance == 0)
			{
				distance = (source.Position - destination.Position).Length();
			}
			return distance;
		}

		/// <summary>
		/// Will thrown an error if target is null!
		/// </summary>
		public float GetDistanceToTarget(NavigationNode destination)
		{
			if (orbiting != null)
			{
				// Orbiting: same root-first rule as above.
				float distance = (orbiting.Root.Position - destination.Root.Position).Length();
				if (distance == 0)
				{
					distance = (orbiting.Position - destination.Position).Length();
				}
				return distance;
			}

			// In transit: from the current position to the destination's root.
			return (Position - destination.Root.Position).Length();
		}

		private float CalculateScannerRangeBonus()
		{
			float bonus = 0.0f;
			// The largest single ship bonus; the bonuses are not added together, and 0 is the
			// floor.
			foreach (Ship s in ships)
			{
				if (s.GetScannerRangeBonus() > bonus)
				{
					bonus = s.GetScannerRangeBonus();
				}
			}
			return bonus;
		}

		private float GetScannerRangeBonus()
		{
			// Returns the cached value rather than scanning the ships.
			return scannerRangeBonus;
		}

		public float GetScannerRange()
		{
			// Base range of the owner plus the cached bonus.
			return owner.GetBaseScannerRange() + GetScannerRangeBonus();
		}

		public float GetFleetTravelSpeed()
		{
			// this should never happen because fleet travel speed is computed when the fleet is created (fe. before turn events).
			// we leave it as a fallback
			if (travelSpeed == -1)
			{
				// Computed on first use when still -1.
				CalculateFleetTravelSpeed();
			}
			return travelSpeed;
		}

		public void CalculateFleetTravelSpeed()
		{
			// The slowest ship sets the pace, then leader bonuses apply: minimum 8 with a 25
			// percent bonus gives 8 × 1.25 = 10. An empty fleet gives 0.
			travelSpeed = GetMinTravelSpeed(ships);
			var val = new List<Fleet>();
			val.Add(this);
			float leaderBonus = 1.0f + FleetHelper.GetLeaderBonus(val, LeaderBonus.TYPE_TRAVEL_SPEED, 0f) / 100f;
			travelSpeed *= leaderBonus;
		}

		public static float GetMinTravelSpeed(List<Ship> ships)
		{
			// Null or empty input is logged and gives 0.
			if (ships == null || ships.Count == 0)
			{
				Client.LogWarning("GetTravelSpeed(): ships is null or ships.Count is 0");
				return 0.0f;
			}
			float minSpeed = ships[0].GetTravelSpeed();
			foreach (Ship s in ships)
			{
				float currentSpeed = s.GetTravelSpeed();
				if (currentSpeed < minSpeed)
				{
					minSpeed = currentSpeed;
				}
			}
			return minSpeed;
		}

		public bool CanOmnitravel()
		{
			// Omniscient owners can travel without restriction.
			return owner.IsOmniscient();
		}

		/// <summary>
		/// This function understands temporal, black holes, wormholes.
		/// </summary>
		/// <returns></returns>
		public PathResult VerifyTravelTo(NavigationNode destination, out Civilization blocker)
		{
			// Plots ignoring advanced warpgates and blocks, then hands the path to VerifyPath.
			List<NavigationNode> path = PlotPath(destination, true, true, false);
			return NavigationNode.VerifyPath(owner, path, out blocker);
		}

		public PathResult VerifyTravelForFleetTo(NavigationNode destination, out Civilization blocker)
		{
			// Same idea with known data only, checked by the fleet-specific verifier.
			List<NavigationNode> path = PlotPath(destination, true, true, true);
			return NavigationNode.VerifyPathForFleet(this, path, out blocker);
		}

		public bool AI_CanTravelTo(NavigationNode destination)
		{
			// Anomalies and star destinations go through the full path search.
			if ((LastDepartedNode is Anomaly) || (orbiting is Anomaly) || (destination is Star))
				return CanTravelTo(destination);

			// A fleet held in place by another civilization's blocker uses the node it came from
			// as its starting point.
			bool bBlockaded = (orbiting != null && orbiting.Blocker != null && orbiting.Blocker != owner);
			NavigationNode referenceNode = (bBlockaded ? lastNode : GetLastOrbiting());

			// Otherwise reachability is a cheap test: the two nodes' region masks must share a
			// bit.
			bool iCanTravelHere = (referenceNode.regionCacheMask & destination.regionCacheMask) != 0;
			return iCanTravelHere;
		}

		/// <summary>
		/// Returns true if the fleet has a computed path toward the destination. This is never true if fleet is not able to find a path (ex. because of a black hole).
		/// </summary>
		public bool CanTravelTo(NavigationNode destination, bool bUseKnownData = false, float hostilesThreshold = 0)
		{
			// Prepares the shared graph for this fleet before the search, as FindPath does.
			GalaxyMap map = universe.nodePathFinder.graph as GalaxyMap;
			map.Prepare(this, destination, false, false, bUseKnownData, false, hostilesThreshold);

			float cost;
			int iters;
			List<AStar.ICell> path;

			// The search starts at the orbited node, or while in transit at the node last
			// departed.
			bool iCanTravelHere = universe.nodePathFinder.FindPath(orbiting != null ? orbiting : LastDepartedNode, destination, out path, out cost, out iters, lastNode);
			// A fleet in transit with a two-node path, coming from the same system as its departed
			// node while that node is blocked, must also have a path from its next node.
			if (orbiting == null && path.Count == 2 && lastNode.GetStar() == LastDepartedNode.GetStar() && LastDepartedNode.IsBlockedFor(owner)
				&& !universe.nodePathFinder.FindPath(NextDestination, destination, out path, out cost, out iters, lastNode))
			{
				return false;
			}
			// Hyperspace flux forbids interstellar trips for fleets that do not ignore it.
			if (universe.isHyperspaceFluxActive() && IsInterstellarTravel(orbiting, destination) && !ignoreHyperspaceFlux())
			{
				return false;
			}

			// For a star, explored black holes and portals use the search result; any other star
			// counts as reachable when the last node of the path lies in its system.
			if (destination is Star)
			{
				bool destinationBlackHole = (destination as Star).IsBlackHole();
				bool destinationHasBeenTraveledByOwner = (destination as Star).WasExploredBy(owner);
				bool destinationAntaranPortal = (destination as Star).IsAntaranPortal();

				// black hole destination stars are always reachable, even if not in the path list
				if (destinationBlackHole && destinationHasBeenTraveledByOwner)
				{
					return iCanTravelHere;
				}

				// antaran portals are reachable only if experts have been discovered and we know the available path
				if (destinationAntaranPortal && destinationHasBeenTraveledByOwner)
				{
					return iCanTravelHere;
				}

				// in the other cases, we are reaching a star easily if one of its planets is the last node in the path
				return ((path[path.Count - 1] as NavigationNode).Root) == destination;
			}
			// Any other destination uses the search result directly.
			return iCanTravelHere;
		}

		public string ToStringShort()
		{
			string str;
			if (InTransit())
			{
				// In transit the short text names the next node; otherwise the orbited node.
				str = StringEnrichment.Format(owner.Name + " fleet in deep transit to {0}", NextDestination.ToStringShort());
			}
			else
			{
				// { 0} is a NavigationNode
				str = StringEnrichment.Format(owner.Name + " fleet at {0}", orbiting.ToStringShort());
			}
			return str;
		}

		// this is server-side only for debug purposes
		public override string ToString()
		{
			// The full text starts with owner, localized fleet label, ID and creation turn, then
			// adds location and ship count.
			string str = StringEnrichment.Format("{0} {1}({2}, {3} {4})",
				owner.Name, Localization.Get().GetText("GLOBAL_FLEET"), ID, Localization.Get().GetText("FLEET_ALIVE_SINCE"), turnOfCreation);
			if (InTransit())
			{
				str = StringEnrichment.Format("{0} is in deep transit to {1}",
					str, NextDestination.ToString());
			}
			else if (IsDeparting())
			{
				str = StringEnrichment.Format("{0} is in {1} departing to {2}",
					str, orbiting.ToString(), NextDestination.ToString());
			}
			else
			{
				str = StringEnrichment.Format("{0} is stationed in {1}",
					str, orbiting.ToStringShort());
			}
			str = StringEnrichment.Format("{0}, ships={1}", str, ships.Count);
			return str;
		}

		// UCP this is client-side only for debug purposes
		public string ucpToString()
		{
			// Adds ship counts by role and total military firepower to the short text.
			Fleet f = this;
			string str = ToStringShort();
			str += ", military " + f.GetMilitaryShipCount();
			str += ", civilian " + f.GetCivilianShipCount();
			str += ", invasion " + f.GetInvadeCapableShipCount();
			float fp = FleetCombatHelper.GetFleetMilitaryFirepower(this);
			str += " : FP " + fp;
			return str;
		}


		private void SetActivity()
		{
			// Stamps the current turn.
			lastActivity = universe.turn;
		}

		public int GetIdleTime()
		{
			// Turns since the last movement or action.
			return universe.turn - lastActivity;
		}

		public void RunAction(GameAction action)
		{
			// Any action resets idle time before it is handled, even one ignored further down.
			SetActivity();
			switch (action.actionType)
			{
				case ActionType.BlockNode:
					{
						ActionBlockNode abn = action as ActionBlockNode;
						RunActionBlockNode(abn);
						break;
					}
				case ActionType.AutoExplore:
					{
						ActionAutoExplore p = action as ActionAutoExplore;
						var ships = new List<Ship>();
						// An empty ID list means the whole fleet; unknown IDs are skipped.
						if (p.shipIds.Count == 0)
						{
							ships.AddRange(Ships);
						}
						else
						{
							foreach (int id in p.shipIds)
							{
								Ship s = GetShipByID(id);
								if (s != null)
								{
									ships.Add(s);
								}
							}
						}
						// Enabling flags only ships that can auto-explore; major civilizations
						// then start exploring with this fleet.
						if (p.enable)
						{
							foreach (Ship s in ships)
							{
								if (s.blueprint.CanAutoExplore())
								{
									s.AssignStatus(FleetStatus.AutoExplore);
								}
							}
							RefreshFleetStatus();
							if (owner is MajorCivilization)
							{
								(owner as MajorCivilization).RunAutoExplore(this);
							}
						}
						else
						{
							// Disabling cancels movement only when every ship was auto-exploring,
							// then clears the flag.
							if (CheckStatusAll(FleetStatus.AutoExplore))
							{
								CancelMovement();
							}
							ClearStatus(FleetStatus.AutoExplore);
						}
						break;
					}
				case ActionType.FleetFlags:
					{
						// Locked routes ignore flag, move and attack actions.
						if (automaticPathActive)
						{
							return;
						}
						ActionFleetFlags afs = action as ActionFleetFlags;
						RunActionFleetFlags(afs);
						break;
					}
				case ActionType.MoveFleet:
					{
						if (automaticPathActive)
						{
							return;
						}
						// A player move order ends auto-exploring for the whole fleet.
						ClearStatus(FleetStatus.AutoExplore);
						ActionFleetMove afm = action as ActionFleetMove;
						// The target may not be a navigation node; DoMoveShips rejects a null
						// target.
						NavigationNode target = universe.GetObject(afm.targetNodeID) as NavigationNode;
						RunActionMoveFleet(action.senderPlayerID, target, null, afm.split);
						break;
					}
				case ActionType.MoveShips:
					{
						if (automaticPathActive)
						{
							return;
						}
						ActionFleetMoveShips afms = action as ActionFleetMoveShips;
						// Ship moves keep auto-explore when the order itself comes from
						// auto-explore.
						if (!afms.bAutoExplore)
						{
							ClearStatus(FleetStatus.AutoExplore);
						}
						NavigationNode target = universe.GetObject(afms.targetNodeID) as NavigationNode;
						RunActionMoveFleet(action.senderPlayerID, target, afms.shipsToMove, null, afms.bUseKnownData);
						break;
					}
				case ActionType.AttackFleet:
					{
						if (automaticPathActive)
						{
							return;
						}
						ActionFleetAttack afa = action as ActionFleetAttack;
						RunActionAttackFleet(afa);
						break;
					}
				case ActionType.AttackSettlement:
					{
						if (automaticPathActive)
						{
							return;
						}
						ActionAttackSettlement ba = action as ActionAttackSettlement;
						RunActionAttackSettlement(ba);
						break;
					}
				case ActionType.FleetChangeOrigin:
					{
						// The origin is replaced with no checks; an ID that is not a navigation
						// node gives null.
						origin = universe.GetObject((action as ActionFleetChangeOrigin).newOriginID) as NavigationNode;
						break;
					}
				default:
					{
						// Unknown action types are logged and ignored.
						Client.LogError(owner.Name + "'s " + ID + " fleet received an action it cannot handle! ->" + action.actionType);
						break;
					}
			}
		}

		private void RunActionBlockNode(ActionBlockNode abn)
		{
			// No ship list means the whole fleet guards or stops guarding.
			if ((abn.ships == null) || (abn.ships.Count == 0))
			{
				// whole selected fleet
				if (abn.tryToGuard)
				{
					DoGuardNode();
				}
				else
				{
					DoUngardNode();
				}
			}
			else
			{
				// SPLITTING
				var ships = abn.ships;
				var remainingShips = new List<Ship>();
				var affectedShips = new List<Ship>();
				var shipInfoList = new List<ShipInfo>();
				// The listed ships are split from the rest, and the flags shared by all of them
				// decide which existing fleet could take them in.
				SplitShips(ships, ref remainingShips, ref affectedShips);
				FleetHelper.AddShipsToShipInfoList(ref shipInfoList, affectedShips);
				FleetStatus currentFlagsAllOfTheSplit = FleetHelper.CollectStatusFlagsAll(shipInfoList);
				if (abn.tryToGuard)
				{
					// An existing fleet at the node whose flags match the split plus Guard
					// receives the ships.
					Fleet potentialGuardingFleet = orbiting.GetValidFleetToMergeWithStatus(owner, this, currentFlagsAllOfTheSplit
											| FleetStatus.Guard);
					if (potentialGuardingFleet != null)
					{
						FleetHelper.AssignStatus(affectedShips, FleetStatus.Guard);
						RemoveMultipleShips(affectedShips);
						potentialGuardingFleet.AddMultipleShips(affectedShips);
					}
					else
					{
						// Otherwise the ships become a new fleet, and the returned new fleet, not
						// this one, takes up guard.
						Fleet mainFleet = SplitFleet(remainingShips, affectedShips);
						if (mainFleet != null)
						{
							mainFleet.DoGuardNode();
						}
						ReevaluateOthersScanDetectionOfMe();
					}
				}
				else
				{
					// For unguarding, the match is the split's flags without Guard.
					Fleet potentialUnguardingFleet = orbiting.GetValidFleetToMergeWithStatus(owner, this, currentFlagsAllOfTheSplit
											& ~FleetStatus.Guard);
					if (potentialUnguardingFleet != null)
					{
						FleetHelper.ClearStatus(affectedShips, FleetStatus.Guard);
						RemoveMultipleShips(affectedShips);
						potentialUnguardingFleet.AddMultipleShips(affectedShips);
					}
					else
					{
						Fleet mainFleet = SplitFleet(remainingShips, affectedShips);
						if (mainFleet != null)
						{
							mainFleet.DoUngardNode();
						}
						ReevaluateOthersScanDetectionOfMe();
					}
				}
			}
		}

		private void RunActionFleetFlags(ActionFleetFlags aff)
		{
			FleetStatus statusToSet = aff.statusToSet;
			// An empty ship list applies the flag to the whole fleet.
			if (aff.shipsToChange.Count == 0)
			{
				DoApplyStayStatus(statusToSet);
			}
			else
			{
				// partial application of the flag
				var ships = aff.shipsToChange;
				var remainingShips = new List<Ship>();
				var affectedShips = new List<Ship>();
				var shipInfoList = new List<ShipInfo>();
				SplitShips(ships, ref remainingShips, ref affectedShips);
				FleetHelper.AddShipsToShipInfoList(ref shipInfoList, affectedShips);
				FleetStatus currentFlagsAllOfTheSplit = FleetHelper.CollectStatusFlagsAll(shipInfoList);
				// A matching fleet at the node receives the changed ships; otherwise they split
				// off and the new fleet gets the flag.
				Fleet potentialFleetToMerge = orbiting.GetValidFleetToMergeWithStatus(owner, this, currentFlagsAllOfTheSplit | statusToSet);
				if (potentialFleetToMerge != null)
				{
					FleetHelper.AssignStatus(affectedShips, statusToSet);
					RemoveMultipleShips(affectedShips);
					potentialFleetToMerge.AddMultipleShips(affectedShips);
				}
				else
				{
					Fleet mainFleet = SplitFleet(remainingShips, affectedShips);
					if (mainFleet != null)
					{
						mainFleet.DoApplyStayStatus(statusToSet);
					}
					ReevaluateOthersScanDetectionOfMe();
				}
			}
		}

		private void DoApplyStayStatus(FleetStatus statusToSet)
		{
			// Sleep ends skipping and auto-explore and drops any route.
			if (statusToSet == FleetStatus.Sleep)
			{
				ChangeStatus(FleetStatus.Sleep, FleetStatus.Skipping | FleetStatus.AutoExplore);
				CancelMovement();
			}
			else if (statusToSet == FleetStatus.Skipping)
			{
				// Skipping ends sleep but keeps the route.
				ChangeStatus(FleetStatus.Skipping, FleetStatus.Sleep);
			}
			// Any other status only triggers an auto-merge attempt.
			owner.AutoMergeFleet(this);
		}

		/// <summary>
		/// Can't be parallelized by browsing the list in random manner because market trade ignores combats, this isn't safe at all
		/// </summary>
		private void DoGuardNode()
		{
			// The return value of ReportWarning decides whether the missing node aborts the
			// action.
			if (orbiting == null && universe.ReportWarning("Can't block a node that is not orbiting any node."))
			{
				return;
			}
			bool fleetHasMilitaryShips = HasMilitaryShips();
			// Priority goes blockade, then block, then plain guard; the first two need military
			// ships.
			if (fleetHasMilitaryShips && FleetHelper.HasActionBlockadeAtNode(owner, orbiting))
			{
				// we are sure orbiting is Planet because command area tells us it is a valid blockade target
				if (TryToBlockade())
				{
					ChangeStatus(FleetStatus.Guard, FleetStatus.Sleep | FleetStatus.Skipping | FleetStatus.AutoExplore);
					CancelMovement();
					owner.AutoMergeFleet(this);
				}
			}
			else if (fleetHasMilitaryShips && FleetHelper.HasActionBlockAtNode(owner, orbiting))
			{
				// even the node forbids guard and blocking?
				if (FleetHelper.areFleetsMine(orbiting.OrbitingFleets.ToList(), owner))
				{
					// Blocking happens only when every fleet at the node is the owner's, and war
					// may be declared first; Guard is set either way.
					PrepareToWarAction(orbiting.GetSettlement());
					orbiting.SetBlocker(owner, this);
				}
				ChangeStatus(FleetStatus.Guard, FleetStatus.Sleep | FleetStatus.Skipping | FleetStatus.AutoExplore);
				CancelMovement();
				owner.AutoMergeFleet(this);
			}
			else if (FleetHelper.HasActionGuard(owner, orbiting))
			{
				// guard any otherNode...
				ChangeStatus(FleetStatus.Guard, FleetStatus.Sleep | FleetStatus.Skipping | FleetStatus.AutoExplore);
				CancelMovement();
				owner.AutoMergeFleet(this);
			}
			else
			{
				// None of the three applies, so only a warning is reported.
				universe.ReportWarning("[" + orbiting + "] Can't guard, block or blockade this node. The frontend or IA is wrong if calling this action here.");
			}
		}

		/// <summary>
		/// Returns false when we cannot do ActionBlockade on that node.
		/// Returns TRUE even if this was already done (i.e: TRUE if colony is already blockaded by our civilization)
		/// </summary>
		private bool TryToBlockade()
		{
			// Blockaded orbiting is a Planet, must be, verified at CanSetBlockade()
			Planet myPlanet = orbiting as Planet;
			// Assumes the orbited node is a planet with a colony; the caller checked a blockade is
			// possible.
			Civilization otherCiv = myPlanet.Colony.Owner;

			// Already blockading counts as success.
			if (myPlanet.Colony.blockader == owner)
			{
				return true; // already blockaded
			}

			// Military presence of the colony owner blocks the action when ReportWarning returns
			// true.
			if (myPlanet.HasMilitaryPresence(otherCiv))
			{
				// frontend should disable this
				if (universe.ReportWarning("[" + orbiting + "] Can't blockade a node with military presence that belongs to the colony owner. "))
				{
					return false;
				}
			}

			// A non-aggression deal with the colony owner forbids the blockade.
			if (owner.HasNonAgressionDealWith(otherCiv))
			{
				universe.ReportError("Blockade action is invalid due to diplomatic state!");
				return false;
			}

			// block everything travelling to and from that planet
			PrepareToWarAction(myPlanet.Colony);
			// War preparation comes first, then the blockade is set.
			myPlanet.Colony.SetBlockade(owner);
			return true;
		}

		private void PrepareToWarAction(Settlement settlement)
		{
			// Only the server declares war; clients skip the check.
			if (!universe.IsServer)
			{
				return;
			}
			if (settlement == null)
			{
				return;
			}
			// Colonies in revolt and unfinished developments on hold never trigger a declaration.
			if (settlement is Colony && (settlement as Colony).IsInRevolt)
			{
				return;
			}
			if (settlement is NodeDevelopment && (settlement as NodeDevelopment).IsBuildingOnHold() && !(settlement as NodeDevelopment).IsUpgrading()
			)
			{
				// in "unfinished" state the settlement cannot be destroyed, so there is no reason to declare war when blocking it
				return;
			}
			Civilization destCiv = settlement.Owner;
			// War is declared only when not already hostile and the relationship says an attack on
			// this settlement implies war.
			if (!owner.IsHostileTo(destCiv) && owner.HasRelationshipWith(destCiv)
				&& owner.GetRelationshipWith(destCiv).AttackImpliesWarDeclaration(settlement))
			{
				if (owner.diplomacy.SendWarDeclaration(destCiv, new WarDeclarationInformation(Relationship.WarDeclarationType.INVALID, true, -1, -1, false, false, true)))
				{
					universe.ReportLog("Trying to Blockade a colony that is not my enemy. Automatically Declare War.");
				}
				else
				{
					universe.ReportWarning("RunActionBlockNode is invalid: " + owner.Name + " can't declare war to " + destCiv.Name);
				}
			}
		}

		/// <summary>
		/// Can't be parallelized by browsing the list in random manner because market trade ignores combats, this isn't safe at all
		/// </summary>
		private void DoUngardNode()
		{
			// Like DoGuardNode, the ReportWarning result decides whether each failed precondition
			// aborts.
			if (orbiting == null && universe.ReportWarning("Trying to remove Guard and the fleet is no orbiting a node." + ToString()))
			{
				return;
			}
			if (!CheckStatusAny(FleetStatus.Guard) && universe.ReportWarning("Trying to remove Guard and the fleet has no ships with the guard flag? Something wrong." + ToString()))
			{
				return;
			}
			// Blockade case: the blockade is lifted only when the blockading civilization has no
			// guarding fleets left there, then guard is removed from its remaining fleets.
			if (FleetHelper.HasActionBlockadeAtNode(owner, orbiting))
			{
				Planet myPlanet = orbiting as Planet;
				Colony colony = orbiting.GetSettlement() as Colony;
				if (colony.blockader == null && universe.ReportWarning("Trying to unguard a colony without a blockader. " + ToString() + " over " + colony.DebugShortName()))
				{
					return;
				}
				if (colony.blockader.ID != owner.ID && universe.ReportWarning("Trying to unguard a colony with a diferent blockader. Fleet: " + ToString() + ". blockader: " + colony.blockader.DebugShortName()))
				{
					return;
				}
				Civilization guardCiv = colony.blockader;
				ClearStatus(FleetStatus.Guard);
				if (!myPlanet.HasGuardingFleetsLeft(guardCiv))
				{
					colony.RemoveBlockade();
				}
				myPlanet.RemoveRemainingFleetsGuard(guardCiv);
				owner.AutoMergeFleet(this);
			}
			else if (FleetHelper.HasActionBlockAtNode(owner, orbiting))
			{
				// Block case: guard is cleared, the blocker is reset if no valid one remains, and
				// other fleets of this owner stop guarding.
				ClearStatus(FleetStatus.Guard);
				if (!orbiting.HasValidBlocker())
				{
					orbiting.SetBlocker(null, this);
				}
				orbiting.RemoveRemainingFleetsGuard(owner);
				owner.AutoMergeFleet(this);
			}
			else if (FleetHelper.HasActionGuard(owner, orbiting))
			{
				// Plain guard only clears the flag.
				ClearStatus(FleetStatus.Guard);
				owner.AutoMergeFleet(this);
			}
		}

		private bool IsValidNodeToBlockade(NavigationNode node)
		{
			if (node == null && universe.ReportWarning("Invalid parameter. node==null." + ToString()))
			{
				return false;
			}
			if (!(node is Planet))
			{
				return false;
			}
			Planet myPlanet = node as Planet;
			// cant blockade self
			return myPlanet.HasColony()
					// PIRATE COLONIES ARE NOT ALLOWED TO BE BLOCKADED
					&& myPlanet.Colony.Owner.ID != owner.ID && !(myPlanet.Colony.Owner is PirateCivilization);
		}

		private bool IsValidNodeToGuard(NavigationNode node)
		{
			if (node == null && universe.ReportWarning("Invalid parameter. node==null." + ToString()))
			{
				return false;
			}
			if (!(node is Planet))
			{
				return false;
			}
			Planet myPlanet = node as Planet;
			return myPlanet.HasColony() && myPlanet.Colony.Owner.ID == owner.ID && !myPlanet.Colony.IsBlockaded;
		}

		public void OnBlockadeInterrupted()
		{
			// Only an orbiting fleet with some guarding ship gives up guard.
			if (orbiting == null)
			{
				return;
			}
			if (CheckStatusAny(FleetStatus.Guard))
			{
				ClearStatus(FleetStatus.Guard);
			}
		}

		private void RunActionMoveFleet(int playerID, NavigationNode targetNode, List<int> shipsToMove, List<Split> splitData, bool bUseKnownData = false)
		{
			// The masks are rebuilt before any check so split decisions see current flags.
			RefreshFleetStatus();

			//	CHECK INTEGRITY: MUST BE OWNED BY US
			if (universe.IsServer && playerID != owner.playerID)
			{
				Client.LogWarning("Fleet is not controlled by this player [af.playerID = " + playerID + " owner.playerID = " + owner.playerID);
				return;
			}

			// Server-side ownership was checked; the shared movement logic does the rest.
			DoMoveShips(targetNode, shipsToMove, splitData, bUseKnownData);
		}

		/// <summary>
		/// Can be used from Console commands
		/// </summary>
		/// <param name="targetNode"></param>
		/// <param name="shipsToMove"></param>
		/// <param name="splitData"></param>
		public void DoMoveShips(NavigationNode targetNode, List<int> shipsToMove, List<Split> splitData, bool bUseKnownData = false)
		{
			// Checks run in order: a target is required, the current node is not a target, and the
			// target must be reachable.
			if (targetNode == null)
			{
				Client.LogWarning("Invalid target (targetNode == null)");
				return;
			}

			if (orbiting != null && orbiting.ID == targetNode.ID)
			{
				Client.LogWarning("nothing to do, already in destination, just ignore action");
				return;
			}
			else if (!CanTravelTo(targetNode, bUseKnownData))
			{
				// Unreachable targets are logged and no split takes place.
				Client.LogWarning("Target out of range (Fleet: " + ID + " - " + owner.Name + ") to " + (targetNode != null ? targetNode.ToString() : "null"));
				return;
			}
			else if (splitData == null && shipsToMove == null)
			{
				// Move ALL SHIPS
				MoveTo(targetNode, bUseKnownData);
				// Moving all ships needs no split.
				RefreshFleetStatus();
			}
			else
			{
				// This action can be received from frontend of a player that doesn't actually controls the ships of this fleet there because of 'ship goods visuals', let it run like that, don't restrict it here
				var staying = new List<Ship>();
				var departing = new List<Ship>();
				// ID lists and split data both append to the same staying and departing lists; a
				// split that moves nothing ends the action.
				if ((shipsToMove != null) && !SplitShips(shipsToMove, ref staying, ref departing))
				{
					return;
				}

				if ((splitData != null) && !SplitMovableShips(splitData, ref staying, ref departing))
				{
					return;
				}

				// When nothing stays, the whole fleet moves instead of splitting.
				if (staying.Count == 0)
				{
					// if we use d/x splitting, this is reachable
					MoveTo(targetNode, bUseKnownData);
					RefreshFleetStatus();
				}
				else // split fleet if not all shipsToMove are present
				{
					// Otherwise the departing ships become a new fleet that receives the move
					// order, and others re-check detection of the smaller fleet.
					Fleet newFleet = SplitFleet(staying, departing);
					if (newFleet != null)
					{
						newFleet.MoveTo(targetNode, bUseKnownData);
						newFleet.RefreshFleetStatus();
						ReevaluateOthersScanDetectionOfMe();
					}
					RefreshFleetStatus();
				}
			}
		}

		private void RunActionAttackSettlement(ActionAttackSettlement bc)
		{
			// With no sequence, a bulk attack type is required.
			if (bc.sequence == null || bc.sequence.Count == 0)
			{
				if (bc.dropAllOfType == ColonyAttackType.None)
				{
					Client.LogWarning("Null attack type at " + orbiting);
					return;
				}
			}
			// Without a settlement at the node, or without an owner, the action does nothing.
			Settlement settlement = GetOrbitingSettlement();
			if (settlement == null)
			{
				return;
			}

			Civilization defender = settlement.Owner;
			if (defender == null)
			{
				Client.LogWarning("Trying to bombard a colony that has no owner!");
				return;
			}
			// A colony blockaded by another civilization cannot be attacked.
			Colony colony = settlement as Colony;
			if (colony != null && colony.IsBlockaded && colony.blockader != owner)
			{
				Debug.LogWarning("Trying to attack a settlement blockaded by another race.");
				return;
			}
			// Colonies in revolt skip the diplomacy checks.
			if (!(settlement is Colony) || !(settlement as Colony).IsInRevolt)
			{
				// A truce blocks the attack.
				if (defender.HasRelationshipWith(owner) && defender.GetRelationshipWith(owner).HasTruce())
				{
					Client.LogError("BOMBARD COLONY ACTION IS INVALID DUE TO DIPLOMATIC STATE!");
					return;
				}
				// On the server, an attack on a living major civilization that is not yet hostile
				// may declare war automatically.
				if (universe.IsServer && defender is MajorCivilization && defender.IsAlive && !owner.IsHostileTo(defender)
					&& owner.HasRelationshipWith(defender) && owner.GetRelationshipWith(defender).AttackImpliesWarDeclaration(settlement))
				{
					if (owner.diplomacy.SendWarDeclaration(defender, new WarDeclarationInformation(Relationship.WarDeclarationType.INVALID, true, -1, -1, false, false, true)))
					{
						Client.Log("Trying to bombard a colony that is not my enemy. Automatically Declare War.");
					}
					else
					{
						Client.LogWarning("RunActionBombardColony is invalid: " + owner.Name + " can't declare war to " + defender.Name);
					}
				}
			}
			// The explicit sequence is used when present; otherwise the bulk type.
			if (bc.sequence != null)
			{
				AttackSettlement(bc.sequence, false);
			}
			else
			{
				AttackSettlement(bc.dropAllOfType, false);
			}
			// Leaders gain experience whatever the outcome.
			OnGroundCombatFinished(settlement);
			if (defender.IsSettlementOwner(settlement) && defender != owner)
			{
				defender.OnSettlementAttacked(owner);
			}

			// Biological weapons used through either form are reported to diplomacy.
			if (bc.sequence != null && bc.sequence.Contains(ColonyAttackType.BiologicalBomb) || bc.dropAllOfType == ColonyAttackType.BiologicalBomb)
			{
				owner.diplomacy.UsedBiologicalWeaponsOn(defender);
			}

			// Bombarding a pirate colony counts towards its achievement.
			if (defender is PirateCivilization) owner.OnAchievementEvent(AchievementEventType.PIRATE_COLONY_BOMBARDED, 1);
		}

		private void RunActionAttackFleet(ActionFleetAttack af)
		{
			// attack the first target fleet at orbiting node
			Fleet fleetToAttack = af.targetFleetIDs.Count > 0 ? universe.GetObject(af.targetFleetIDs[0]) as Fleet : null;
			// Any failed check invalidates the combat, and an InvalidatedCombat message is sent
			// instead.
			bool invalid = false;

			Settlement settlementToAttack = GetOrbitingSettlement();
			if (fleetToAttack == null && settlementToAttack == null)
			{
				Client.LogWarning("Attacking a null fleet AND null settlement?");
				invalid = true;
			}
			if (fleetToAttack != null && fleetToAttack.IsDeleted())
			{
				Client.LogWarning("Attacking a deleted fleet?");
				invalid = true;
			}
			if (fleetToAttack != null && fleetToAttack.orbiting != orbiting)
			{
				Client.LogWarning("Attacking a fleet from a different node");
				invalid = true;
			}
			if (settlementToAttack != null && settlementToAttack.Placement != orbiting)
			{
				invalid = true;
			}
			if (invalid)
			{
				var message = new MessageOnCombat();
				message.combatType = MessageCombatType.InvalidatedCombat;
				universe.DispatchMessage(message);
				return;
			}
			// The defenders are the whole group of the first target fleet at this node.
			List<Fleet> defenderFleets = fleetToAttack != null ? fleetToAttack.GetFleetGroup() : null;

			AttackFleet(defenderFleets, af.randomSeed);
			// fleet could be destroyed in attack or defense
			if (!IsDeleted())
			{
				OnFleetCombatFinished(defenderFleets);
			}
		}

		public bool IsDefendingColony()
		{
			// True when orbiting, not travelling, a planet whose colony is the owner's.
			return !InTransit() && orbiting is Planet && (orbiting as Planet).Colony != null && (orbiting as Planet).Colony.Owner.ID == owner.ID;
		}

		/// <summary>
		/// returns true if any of the ships has battle/attack ability
		/// </summary>
		/// <returns></returns>
		public bool HasMilitaryShips()
		{
			// True as soon as any live ship can attack.
			foreach (Ship s in ships)
			{
				if (!s.IsDeleted() && s.blueprint.CanAttack())
				{
					return true;
				}
			}
			return false;
		}
		public bool OnlyScoutShips()
		{
			// An empty fleet also returns true, since no ship rules it out.
			foreach (Ship s in ships)
			{
				if (!s.IsDeleted())
				{
					// Any live armed ship, or one that cannot auto-explore, makes the fleet more
					// than scouts.
					if (s.blueprint.CanAttack() || !s.blueprint.CanAutoExplore())
					{
						return false;
					}
				}
			}
			return true;
		}

		private bool IsSplitting(List<Split> fsd)
		{
			// True when the split data asks for fewer ships than the fleet holds.
			CleanupShips();
			int count = 0;
			foreach (Split sp in fsd)
			{
				count += sp.count;
			}
			return count < ships.Count;
		}

		/// <summary>
		/// Updates the travel ETA at each known navNode along the full path.
		/// </summary>
		private void UpdateNavNodeIncomingData()
		{
			// Each upcoming node is given the running total. For example, 2 turns left on this
			// jump and later jumps of 3 and 1 give the nodes 2, 5 and 6.
			int currentETA = 0;
			if (travelPath.Count > 1 && lastPathNodeIndex < travelPath.Count - 1)
			{
				// get the ETA from the node that we are leaving, to the next one, since last jump
				int ETA = GetCurrentJumpRemainingETA();
				currentETA += ETA;
				travelPath[lastPathNodeIndex + 1].SetIncomingFleet(this, currentETA);
				for (int i = lastPathNodeIndex + 1; i < travelPath.Count - 1; i++)
				{
					int ETA2 = GetJumpETA(i);
					currentETA += ETA2;
					travelPath[i + 1].SetIncomingFleet(this, currentETA);
				}
			}
		}

		/// <summary>
		/// O(n)
		/// </summary>
		public int CountBlueprint(ShipBlueprint bp)
		{
			// Matches by blueprint ID across all ships, deleted ones included.
			int i = 0;
			foreach (Ship s in ships)
			{
				if (s.blueprint.ID == bp.ID)
				{
					i++;
				}
			}
			return i;
		}

		public float GetOrbitalDefenseRating()
		{
			if (orbiting != null)
			{
				// Only a settlement of the fleet's own owner at the node counts.
				Settlement settlement = orbiting.GetSettlementFrom(owner);
				if (settlement != null)
				{
					return settlement.GetOrbitalDefenseRating();
				}
			}
			return 0.0f;
		}

		public Settlement GetOwnSettlement()
		{
			// The owner's settlement at the orbited node, or null.
			if (orbiting != null)
			{
				return orbiting.GetSettlementFrom(owner);
			}
			return null;
		}

		public bool IsWorking()
		{
			// True if any ship is working.
			return (from s in ships
					where s.IsWorking()
					select s).Count() > 0;
		}

		/// <summary>
		/// Number of ships able to invade.
		/// </summary>
		/// <returns></returns>
		public int GetInvadeCapableShipCount()
		{
			// A deleted fleet reports zero; otherwise live ships whose blueprint can invade.
			if (IsDeleted())
			{
				return 0;
			}
			int count = 0;
			foreach (Ship s in ships)
			{
				if (!s.IsDeleted() && s.blueprint.CanInvade())
				{
					count++;
				}
			}
			return count;
		}

		/// <summary>
		/// Teleport this fleet to another node, showing a warp effect on the frontend
		/// </summary>
		public void Teleport(NavigationNode target, NavigationNode fakedCommingFrom)
		{
			// Teleporting to the current node is ignored. The fleet must be orbiting, because the
			// old node's orbit list is changed.
			if (orbiting == target)
			{
				return;
			}
			// Any route is cancelled first.
			bool onTurn = travelPath.Count > 1;
			if (onTurn)
			{
				CancelMovement();
			}

			// The node passed in is recorded as where the fleet came from.
			lastNode = fakedCommingFrom; // fake we came from this node, at full speed...
			orbiting.RemoveOrbitingFleet(this);
			// Arrival goes through the normal handler with the teleport flag, so visits and orbit
			// lists update the same way.
			OnTargetReached(target, true);
			CalculatePosition();
			UpdateVisibilityRange();
			universe.ExecuteRemainingFleetDetectedResponce();

			// The route then resets to the new node, like a final arrival.
			currentJumpProgress = 0.0f;
			previousJumpProgress = 0.0f;
			owner.AutoMergeFleet(this);
			travelPath.Clear();
			travelPath.Add(orbiting);
			lastPathNodeIndex = 0;
			automaticPathActive = false;
		}

		public bool ShouldGoToNode(NavigationNode node, HashSet<NavigationNode> skipNodes)
		{
			// The final destination is always allowed, even if it is in the skip set.
			return node == FinalDestination || !skipNodes.Contains(node);
		}

		public bool CanMergeWith(Fleet f)
		{
			// Merging needs the same owner, the same orbited node, the same final destination and,
			// for fleets in transit, the same speed.
			Fleet f1 = this;
			// do not merge different civ fleets
			if (owner != f.owner)
			{
				return false;
			}

			// do not merge fleets that are not orbiting (we never use merge of fleets in travel)
			if (orbiting == null)
			{
				// Travelling fleets are never merged.
				return false;
			}

			// do not merge fleets that aren't orbiting the same node
			if (orbiting != f.orbiting)
			{
				return false;
			}

			// do not merge fleets that have different FinalDestination (could merge fleet1 that is stationed with fleet2 that is traveling towards the same FinalDestination)
			if (FinalDestination != f.FinalDestination)
			{
				return false;
			}

			// do not merge fleets with different travel speed
			if (InTransit() && travelSpeed != f.travelSpeed)
			{
				return false;
			}

			// if blockaded
			if (orbiting.IsBlockedFor(owner))
			{
				// if we blockade a node, it is because we are travelling towards or in front of a black hole, and the node is the last before entering the black hole
				// since orbiting and final destination are the same, we need to differentiate which are the fleets in transit coming from the blackhole or the ones
				// coming from a different star system
				Star f1LastNodeStarSystem = lastNode != null ? lastNode.GetStar() : null;
				// At a blocked node, fleets from different star systems stay apart.
				Star f2LastNodeStarSystem = f.lastNode != null ? f.lastNode.GetStar() : null;

				if (f1LastNodeStarSystem != f2LastNodeStarSystem)
				{
					return false;
				}
			}

			// if both are guard, just merge the fleets:
			if (f1.CheckStatusAll(FleetStatus.Guard) && f.CheckStatusAll(FleetStatus.Guard))
			{
				// Two fleets where every ship is guarding always merge.
				return true;
			}

			// are fleets sharing relevant flags (currently only auto-explore)?
			if (((int)f1.GetStatus() & 1) != ((int)f.GetStatus() & 1))
			{
				// Only bit 0 of the two any-masks is compared.
				return false;
			}

			return true;
		}

		public override string DebugShortName()
		{
			// Names the owner, ID and LastSafeNode when known.
			return owner.Name + " fleet(" + ID + ")" + (LastSafeNode != null ? " at " + LastSafeNode.DebugShortName() : string.Empty);
		}

		public bool IsVisibleTo(Civilization civ)
		{
			// Reads this civilization's bit in the visibility mask.
			return visible.Get(civ.index);
		}

		public bool CanUpgradeBlueprints()
		{
			// Needs a live fleet at a settlement that allows upgrades.
			return !IsDeleted() && IsOrbitingValidSettlementForUpgrade();
		}

		public CheckSum GetChecksumObject()
		{
			// The description is built once and lists the checksum methods and fields by name.
			if (checksum == null)
			{
				checksum = new CheckSum();
				checksum.AddMethod(this, "CS_ShipCount");
				checksum.AddMethod(this, "CS_Firepower");
				checksum.AddMethod(this, "CS_Orbiting");
				checksum.AddMethod(this, "CS_Origin");
				checksum.AddMethod(this, "CS_RetreatNode");
				checksum.AddMethod(this, "CS_PositionX");
				checksum.AddMethod(this, "CS_PositionY");
				checksum.AddMethod(this, "CS_PositionZ");
				checksum.AddMethod(this, "CS_Status");
				checksum.AddMethod(this, "CS_Visible");
				checksum.AddField(this, "arrivedOnTurn");
				checksum.AddField(this, "currentJumpProgress");
				checksum.AddField(this, "jumpLength");
				checksum.AddField(this, "lastActivity");
				checksum.AddField(this, "lastPathNodeIndex");
				checksum.AddField(this, "turnOfCreation");
			}
			return checksum;
		}

		public int CS_ShipCount()
		{
			return ships.Count;
		}

		public int CS_Firepower()
		{
			return (int)FleetCombatHelper.GetFleetMilitaryFirepower(this);
		}

		public int CS_Orbiting()
		{
			return orbiting != null ? orbiting.ID : -1;
		}

		public int CS_Origin()
		{
			return origin != null ? origin.ID : -1;
		}

		public int CS_RetreatNode()
		{
			return retreatNode != null ? retreatNode.ID : -1;
		}

		public int CS_PositionX()
		{
			return (int)position.x;
		}

		public int CS_PositionY()
		{
			return (int)position.y;
		}

		public int CS_PositionZ()
		{
			return (int)position.z;
		}

		public int CS_Status()
		{
			// The AlreadyMoved bit is left out of the status checksum.
			return (int)status & ~(int)FleetStatus.AlreadyMoved;
		}

		public int CS_Visible()
		{
			// The visibility mask contributes its hash code.
			return visible.GetHashCode();
		}

		public List<IChecksum> GetSubChecksums()
		{
			// Each ship adds its own checksum.
			var result = new List<IChecksum>();
			foreach (Ship s in ships)
			{
				result.Add(s);
			}
			return result;
		}

		public string GetChecksumName()
		{
			// The ID makes each fleet's checksum entry distinct.
			return StringEnrichment.Format("Fleet:{0}", ID);
		}

		//-----

		/// <summary>
		/// Called when an anomaly is being collected.
		/// The list of leaders belonging to the fleet will receive expereince.
		/// </summary>
		/// <param name="anomaly"></param>
		public void OnAnomalyCollected(Anomaly anomaly)
		{
			// Each assigned leader gains the anomaly-exploration experience.
			var leaders = FleetHelper.GetAssignedLeaders(this);
			foreach (var leader in leaders)
			{
				leader.ProvideExperience(Leader.LEADERS_XP_EXPLORE_ANOMALY);
			}
		}

		/// <summary>
		/// Called when a planet is being explored (discovered).
		/// The list of leaders belonging to the fleet will receive expereince.
		/// </summary>
		/// <param name="planet"></param>
		public void OnPlanetExplored(Planet planet)
		{
			// Each assigned leader gains the planet-discovery experience.
			var leaders = FleetHelper.GetAssignedLeaders(this);
			foreach (var leader in leaders)
			{
				leader.ProvideExperience(Leader.LEADERS_XP_DISCOVER_PLANET);
			}
		}

		/// <summary>
		/// Called when a party contacts a live civilization.
		/// The list of leaders belonging to the fleet will receive expereince.
		/// </summary>
		public void OnCivilizationContact()
		{
			// Each assigned leader gains the first-contact experience.
			var leaders = FleetHelper.GetAssignedLeaders(this);
			foreach (var leader in leaders)
			{
				leader.ProvideExperience(Leader.LEADERS_XP_CONTACT_CIVILIZATION);
			}
		}

		/// <summary>
		/// Called when a fleet has finished a fleet combat.
		/// The list of leaders belonging to the fleet will receive expereince.
		/// </summary>
		public void OnFleetCombatFinished(List<Fleet> enemyFleets)
		{
			// Each assigned leader gains the battle experience; the enemy list is not read.
			var leaders = FleetHelper.GetAssignedLeaders(this);
			foreach (var leader in leaders)
			{
				leader.ProvideExperience(Leader.LEADERS_XP_BATTLE_PARTICIPATION);
			}
		}

		/// <summary>
		/// Called when a fleet has finished a ground combat.
		/// The list of leaders belonging to the fleet will receive expereince.
		/// </summary>
		public void OnGroundCombatFinished(Settlement targetSettlement)
		{
			// Each assigned leader gains the same battle experience after ground combat.
			var leaders = FleetHelper.GetAssignedLeaders(this);
			foreach (var leader in leaders)
			{
				leader.ProvideExperience(Leader.LEADERS_XP_BATTLE_PARTICIPATION);
			}
		}

		/// <summary>
		/// Called when the fleet has killed an Orion Guardian.
		/// The list of leaders belonging to the fleet will receive expereince.
		/// </summary>
		internal void OnGuardianKilled()
		{
			// Each assigned leader gains the guardian-kill experience.
			var leaders = FleetHelper.GetAssignedLeaders(this);
			foreach (var leader in leaders)
			{
				leader.ProvideExperience(Leader.LEADERS_XP_KILL_ORION_GUARDIAN);
			}
		}

		internal void OnMonsterKilled()
		{
			// applying upon orion's specific values because they're almost non-related for now:
			var leaders = FleetHelper.GetAssignedLeaders(this);
			// Monster kills award the same guardian-kill experience.
			foreach (var leader in leaders)
			{
				leader.ProvideExperience(Leader.LEADERS_XP_KILL_ORION_GUARDIAN);
			}
		}

		/// <summary>
		/// Passed through DestroyFleet and DestroyShip to the owner callbacks and destroyed
		/// messages; LostInCombat against a monster owner triggers the monster achievement, Merged
		/// is used by Merge, and TransportConsumption by ground attacks.
		/// </summary>
		public enum DestroyReason
		{
			Scrap,
			Merged,
			LostInCombat,
			RetreatedInCombat,
			ColonyConsumption,
			TransportConsumption,
			OutpostConsumption,
			FreighterConsumption,
			CivilizationDestroyed,
			UniverseDestroyed,
			Supernova,
			Shipwreck,
			AntaranAttackSuccess,
		}
	}
}
