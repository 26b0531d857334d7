/*
 * Defines one node of the galaxy graph and the state it shares with every other node. Nodes form a
 * tree through parent, children and a cached root, which is normally a Star. They also form a
 * separate travel graph through the symmetric connections list, which the region cache, the A*
 * neighbour enumeration and path verification all walk. Each node records which fleets orbit or
 * pass through it, the civilization blocking it, per-civilization discovery and exploration bits,
 * the scanners currently detecting it, and expected fleet arrivals. For saving, PreSerialize swaps
 * child and connection references for IDs, and PostSerialize or UniversePostDeserialize must run
 * afterwards to turn them back into references.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Backend.Core;
using Backend.Settlements;
using UnityEngine.Assertions;
using Backend.Civilizations;
using Backend.Fleets;
using AStar;
using GameCore.Utils;
using QiHe.Yaml.Grammar;
using UnityEngine;

namespace Backend.Galaxy
{
    /// <summary>
    /// All objects in the hierarchy that are not drawn are based in this class.
    /// </summary>
    [GameData]
    public class NavigationNode :ObjectBase,IPositionDetectable, ICell
    {
        /// <summary>
        /// Loaded by DeSerializeGlobalMapping and returned by GetDetectionDistance, but only when
        /// the node is a Star; every other node reports zero.
        /// </summary>
        public static float STAR_DETECTION_DISTANCE;

        /// <summary>
        /// Leaves root null, so GetStar returns null for a node made this way until AddChild gives
        /// it a parent.
        /// </summary>
        public NavigationNode(){

        }
        /// <summary>
        /// A node built with a universe starts as its own root; AddChild replaces this when the
        /// node is placed under a parent.
        /// </summary>
        public NavigationNode(Universe localUniverse): base(localUniverse)
        {
            root=this;
        }

        #region Serialization
        /// <summary>
        /// Turns object links into IDs. Afterwards children and connections are empty, so tree and
        /// travel queries on this node see nothing until PostSerialize or UniversePostDeserialize
        /// restores them. When a list is already empty, its ID list is left as it is.
        /// </summary>
        [GameDataPreSerializeCallback]
        public void PreSerialize()
        {
            if (children.Count > 0)
            {
                // The ID list is cleared first so IDs left from an earlier pass are not
                // duplicated.
                childrenIDs.Clear();
                foreach (NavigationNode child in children)
                {
                    childrenIDs.Add(child.ID);
                }
                // From here until the links are resolved again, only childrenIDs and connectionIDs
                // hold them.
                children.Clear();
            }

            if (connections.Count > 0)
            {
                connectionIDs.Clear();
                foreach (NavigationNode connection in connections)
                {
                    connectionIDs.Add(connection.ID);
                }
                connections.Clear();
            }
        }

        [GameDataPostSerializeCallback]
        public void PostSerialize()
        {
            // Uses the same resolution path that runs when the universe finishes loading.
            UniversePostDeserialize();
        }

        /// <summary>
        /// Rebuilds children and connections by looking up each stored ID with universe.GetObject
        /// in the stored order, so repeated connection entries come back repeated. Whatever
        /// GetObject returns for an ID is added unchanged, so every referenced node must already be
        /// registered in the universe.
        /// </summary>
        public override void UniversePostDeserialize()
        {
            if (childrenIDs.Count > 0)
            {
                children.Clear();
                foreach (int childID in childrenIDs)
                {
                    children.Add(universe.GetObject<NavigationNode>(childID));
                }
                // The ID list is emptied so a second call finds nothing and leaves the rebuilt
                // references untouched.
                childrenIDs.Clear();
            }

            if (connectionIDs.Count > 0)
            {
                connections.Clear();
                foreach (int connectionId in connectionIDs)
                {
                    connections.Add(universe.GetObject<NavigationNode>(connectionId));
                }
                connectionIDs.Clear();
            }
        }
        #endregion

        #region Hierarchy Methods
        /// <summary>
        /// Set only by SetParent, which AddChild calls; it stays null for a node that was never
        /// added as a child.
        /// </summary>
        private NavigationNode parent;

        /// <summary>
        /// Cached top of the tree, computed once in SetParent. If a subtree is attached under a new
        /// parent later, the roots cached in the deeper descendants are not recomputed, so trees
        /// should be built from the top down.
        /// </summary>
        private NavigationNode root = null;
        
        private List<NavigationNode> children = new List<NavigationNode>();

        /// <summary>
        /// Travel links. ConnectNodes, DisconnectNodes and Delete keep both sides in step.
        /// ConnectNodes does not check for an existing link, so the same node can appear more than
        /// once, which the jump-gate checks count.
        /// </summary>
        public List<NavigationNode> connections = new List<NavigationNode>();

        #endregion

        #region Fleets
        /// <summary>
        /// Fleets sitting at this node; blockade, hostility and presence queries read this list.
        /// </summary>
        private List<Fleet> orbitingFleets = new List<Fleet>();

        /// <summary>
        /// Fleets moving through this node. GetAllFleetsInETARange and GetMaxHostileFirepower read
        /// this list on the node's Star.
        /// </summary>
        private List<Fleet> transitFleets = new List<Fleet>();
        #endregion

        #region Basic Properties

        /// <summary>
        /// The base node has no name: the getter returns an empty string and the setter discards
        /// the value, so ToStringShort and DebugShortName depend on overrides.
        /// </summary>
        public virtual string Name
        {
            get
            {
                return string.Empty;
            }
            set
            {

            }
        }
        /// <summary>
        /// Public field behind the read-only Position property, which detection also uses.
        /// </summary>
        public Vec3 position;

        public Vec3 Position
        {
            get { return position; }
        }

        public NavigationNode Parent
        {
            get
            {
                return parent;
            }
        }

        public NavigationNode Root
        {
            get
            {
                return root;
            }
        }
        #endregion

        #region Discovery

        /// <summary>
        /// Bit per civilization, indexed by Civilization.index. Discover and Explore set these
        /// bits; nothing in this class clears them.
        /// </summary>
        private BitField discoverByCivFlags;
        private BitField exploredByCivFlags;

        public BitField DiscoverStatus
        {
            get
            {
                return discoverByCivFlags;
            }
        }

        public BitField ExploreStatus
        {
            get
            {
                return exploredByCivFlags;
            }
        }

        public IEnumerable<NavigationNode> Childs
        {
            get
            {
                return children;
            }
        }

        public IEnumerable<Fleet> OrbitingFleets
        {
            get
            {
                return orbitingFleets;
            }
        }

        public IEnumerable<Fleet> TransitFleets
        {
            get
            {
                return transitFleets;
            }
        }

        public int ChildsCount
        {
            get
            {
                return children.Count;
            }
        }

        public int OrbitingFleetsCount
        {
            get
            {
                return orbitingFleets.Count;
            }
        }

        public int TransitFleetsCount
        {
            get
            {
                return transitFleets.Count;
            }
        }

        /// <summary>
        /// Counts dictionary entries, including ones whose arrival turn has already passed, until
        /// CleanupIncomingFleets removes them.
        /// </summary>
        public int IncomingFleetsCount
        {
            get
            {
                return incomingFleets.Count;
            }
        }

        #endregion
        #region Territory

        /// <summary>
        /// The civilization holding a blockade here. SetBlocker changes it and dispatches a
        /// message; UnsafeSetBlocker changes it silently.
        /// </summary>
        private Civilization blocker;

        public Civilization Blocker
        {
            get
            {
                return blocker;
            }
        }

        /// <summary>
        /// Whether the blocker also claims territory. ClaimedBy reads it, and VerifyPath uses it to
        /// choose between BlockedByBorder and BlockedByShips.
        /// </summary>
        public bool blockerClaimsTerritory=false;
        #endregion

        #region Wipe
        /// <summary>
        /// Tear-down runs in this order: unlink from every neighbour's connection list, delete the
        /// children, detach from the parent, then let the base class delete the object.
        /// </summary>
        public override void Delete()
        {
            for (int i = 0; i < connections.Count ; ++i)
            {
                connections[i].connections.Remove(this);
            }
                
            connections.Clear();

            // Runs backwards because each child's Delete removes it from this list through its
            // parent link. For example, with three children, i=2 deletes the last one, the list
            // shrinks to two, and i=1 is still a valid index.
            for (int i = children.Count - 1; i >= 0; i--)
            {
                NavigationNode f = children[i];
                if (f!=null && !f.IsDeleted())
                    f.Delete();
            }
            // Also drops the null or already deleted children that the loop skipped.
            children.Clear();

            if (parent != null)
            {
                parent.children.Remove(this);
            }
            base.Delete();
        }

        /// <summary>
        /// Only the two fleet lists are passed to Utils.CleanupList; children, connections and
        /// incoming arrivals are left as they are.
        /// </summary>
        public override void Cleanup()
        {
            Utils.CleanupList<Fleet>(ref orbitingFleets);
            Utils.CleanupList<Fleet>(ref transitFleets);
        }
        #endregion 

        public virtual string ToStringShort()
        {
            return Name;
        }
        
        
        #region IDetectable

        public Vec3 GetDetectionPosition()
        {
            return Position;
        }

        public float GetDetectionDistance()
        {
            // Gives Star nodes the configured range and every other node zero.
            return (this is Star) ? STAR_DETECTION_DISTANCE : 0;
        }

        public float GetDetectionRangeMultiplier()
        {
            return 1f;
        }

        /// <summary>
        /// Explicit interface implementation that forwards to the inherited IsDeleted.
        /// </summary>
        bool IPositionDetectable.IsDeleted()
        {
            return IsDeleted();
        }

        public int GetID()
        {
            return this.ID;
        }
        #endregion
        #region Tree Functionality
        /// <summary>
        /// Appends without checking for duplicates or for an existing parent. A node added under a
        /// second parent stays in the first parent's list, while its parent and root now point to
        /// the second.
        /// </summary>
        public virtual void AddChild(NavigationNode newChild)
        {
            if (children == null)
                children = new List<NavigationNode>();
            children.Add(newChild);
            newChild.SetParent(this);
        }

        /// <summary>
        /// The root is recomputed by walking up the new parent chain. Grandchildren already
        /// attached keep their old cached root.
        /// </summary>
        private void SetParent(NavigationNode newParent)
        {
            parent = newParent;
            root=CalculateRoot();
        }

        public NavigationNode GetParent()
        {
            return parent;
        }

        /// <summary>
        /// Recurses up the parent chain and returns the first node that has no parent. For a moon
        /// under a planet under a star: moon, then planet, then star, which has no parent and is
        /// returned.
        /// </summary>
        public NavigationNode CalculateRoot()
        {
            if (parent != null)
                return parent.CalculateRoot();
            return this;
        }

        /// <summary>
        /// A lazy iterator over direct children only, in list order. Adding or removing children
        /// while it is being enumerated makes the List enumerator throw.
        /// </summary>
        public IEnumerable<T> GetChildsOfType<T>() where T : NavigationNode
        {
            foreach (NavigationNode childNode in children)
            {
                if (childNode is T)
                    yield return (T)childNode;
            }
            yield break;
        }

        /// <summary>
        /// Returns the first direct child of type T in list order, or null if there is none.
        /// </summary>
        public T GetFirstOfType<T>() where T : NavigationNode
        {
            foreach (NavigationNode childNode in children)
            {
                if (childNode is T)
                    return childNode as T;
            }
            return null;
        }

        #endregion

        #region Orbiting and In Transit Fleets

        /// <summary>
        /// No duplicate check; adding the same fleet twice leaves two entries, and a single
        /// RemoveInTransitFleet removes only one of them.
        /// </summary>
        public virtual void AddInTransitFleet(Fleet fleetToAdd)
        {
            transitFleets.Add(fleetToAdd);
        }

        public virtual void RemoveInTransitFleet(Fleet fleetToRemove)
        {

            transitFleets.Remove(fleetToRemove);
        }

        public virtual void AddOrbitingFleet(Fleet newFleet)
        {
            orbitingFleets.Add(newFleet);
        }

        /// <summary>
        /// After the fleet is removed, the blockade is checked again. If the departing fleet's
        /// owner was the blocker and nothing still backs the blockade, the blocker is cleared and
        /// Guard is stripped from other civilizations' fleets here. Last, the departing fleet loses
        /// its own Guard status.
        /// </summary>
        public virtual void RemoveOrbitingFleet(Fleet fleet)
        {
            if (!orbitingFleets.Remove(fleet))
                Debug.Log(StringEnrichment.Format("Fleet {0} of the {1} tried to remove itself from {2} where it was not present.", fleet.ID,fleet.owner.Name,ToString()));

            // Must run after the removal so HasValidBlocker no longer counts the departing fleet.
            if (blocker == fleet.owner && !HasValidBlocker())
            {
                SetBlocker(null, fleet);
                RemoveRemainingFleetsGuard(fleet.owner);
            }

            if (fleet.CheckStatusAny(FleetStatus.Guard))
                fleet.ClearStatus(FleetStatus.Guard);
        }

        /// <summary>
        /// With a null argument, Guard is cleared on every orbiting fleet; otherwise the fleets of
        /// exceptFromCiv keep it. Deleted fleets still in the list are processed too.
        /// </summary>
        public void RemoveRemainingFleetsGuard(Civilization exceptFromCiv=null)
        {
            foreach (Fleet orbitingFleet in OrbitingFleets)
            {
                if (exceptFromCiv != null && orbitingFleet.owner==exceptFromCiv)
                {
                    continue;
                }
                if (orbitingFleet.CheckStatusAny(FleetStatus.Guard))
                    orbitingFleet.ClearStatus(FleetStatus.Guard);
            }
        }

        #endregion

        #region Blocker

        /// <summary>
        /// The base node can never be claimed; subclasses override this.
        /// </summary>
        public virtual bool CanBeClaimedBy(Civilization claimer)
        { return false; }

        /// <summary>
        /// Each guard aborts only when the report call returns true; if it returns false, the claim
        /// goes ahead anyway. The claimer itself is not stored: only the flag is set, so the claim
        /// belongs to whoever is the blocker. Territory is rebuilt immediately.
        /// </summary>
        public void ClaimTerritory(Civilization claimer)
        {
            if (blocker != claimer && universe.ReportError("Trying to claim a territory blocked by another race. " + DebugShortName()))
            {
                return;
            }

            if (!(this is Warpgate) && universe.ReportWarning("trying to claim territory and this is not a warpgate. "+DebugShortName()))
            {
                return;
            }
            blockerClaimsTerritory = true;

            universe.BuildTerritoryAndDispatchChanges();

            // The achievement fires when the claimed warpgate is in the same star system as the
            // claimer's main colony.
            if (this is Warpgate && claimer != null && claimer.GetMainColony() != null && this.GetStar()==claimer.GetMainColony().Placement.GetStar())
                claimer.OnAchievementEvent(Achievements.AchievementEventType.BLOCK_HOME_WARP_POINT,1);
        }
        /// <summary>
        /// Clears the claim flag and rebuilds territory. As in ClaimTerritory, each guard aborts
        /// only when the report call returns true.
        /// </summary>
        public void RemoveTerritoryClaiming(Civilization lastClaimer)
        {
            if (lastClaimer==null && universe.ReportWarning())
                return;
            if (!blockerClaimsTerritory && universe.ReportWarning("Trying to remove territory claiming and isn't even claimed. "+DebugShortName()))
                return;
        
            blockerClaimsTerritory = false;
            universe.BuildTerritoryAndDispatchChanges();
        }

        /// <summary>
        /// The base node cannot be blocked; subclasses override this.
        /// </summary>
        public virtual bool CanBeBlocked()
        {
            return false;
        }

        #region Blockade criteria

        /// <summary>
        /// A blockade counts as valid when a blocker is set and something backs it. That can be a
        /// blocking structure in this node's settlement, whose owner is not checked, or a live
        /// fleet of the blocker that has Guard status and military ships.
        /// </summary>
        public bool HasValidBlocker()
        { 
            if (blocker==null)
                return false;

            Settlement currentSettlement = GetSettlement();
            if(currentSettlement!=null && currentSettlement.HaveBlockingStructure())
                return true;

            // Deleted fleets are already filtered out by GetOrbitingFleets.
            List<Fleet> orbbitingFleets = GetOrbitingFleets(blocker, false);
            foreach (Fleet fleet in orbbitingFleets)
            {
                if (fleet.CheckStatusAny(FleetStatus.Guard) && fleet.HasMilitaryShips())
                    return true;
            }

            return false;
        }
        public bool HasBorder()
        {
            Settlement currentSettlement=GetSettlement();
            return (currentSettlement != null && currentSettlement.HaveBorderStructure());
        }

        /// <summary>
        /// No validation, and the message is dispatched on every call even when the blocker does
        /// not change. The fleet is passed along as context and may be null.
        /// </summary>
        public virtual void SetBlocker(Civilization c,Fleet fleet=null)
        {
            blocker=c;
            universe.DispatchMessage(new MessageOnNodeBlockChanged(this,fleet));
        }

        /// <summary>
        /// Will return yes only if c is blocker and claimer..
        /// </summary>
        public virtual bool ClaimedBy(Civilization c)
        {
            return blocker == c && blockerClaimsTerritory;
        }

        /// <summary>
        /// With a null argument this returns true for any node that has no blocker.
        /// </summary>
        public bool BlockedBy(Civilization civ)
        {
            return this.blocker == civ;
        }

        /// <summary>
        /// Returns false whenever any blocker is already set, even if it is civ itself. For
        /// example, a live fleet of another civilization in orbit prevents blocking unless
        /// bIgnoreFleets is true, while a settlement owned by another civilization always prevents
        /// it.
        /// </summary>
        public virtual bool CanBlock(Civilization civ, bool bIgnoreFleets = false)
        {
            // Is already blocked
            if (blocker != null)
                return false;

            // Has foreign fleets in orbit
            if (!bIgnoreFleets)
            {
                foreach (Fleet orbitingFleet in orbitingFleets)
                {
                    if (orbitingFleet.IsDeleted()) continue;
                    if (orbitingFleet.owner != civ)
                        return false;
                }
            }

            // Has foreign colonies
            Settlement settlement = GetSettlement();
            if (settlement != null && settlement.Owner != civ)
                return false;

            return true;
        }

        /// <summary>
        /// True when at least one live fleet of belongsTo in orbit here has military ships.
        /// </summary>
        public bool HasMilitaryPresence(Civilization belongsTo)
        {
            foreach (Fleet orbitingFleet in orbitingFleets)
            {
                if (orbitingFleet.IsDeleted()) continue;
                if (orbitingFleet.owner != belongsTo)
                {                    
                    continue;
                }
                if (orbitingFleet.HasMilitaryShips())
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true if node is blocked for CIV
        /// </summary>
        public bool IsBlockedFor(Civilization civ, bool bUseKnownData = false)
        {
            Civilization localBlocker = blocker;
            if (bUseKnownData)
            {
                KnownNodeData kn = civ.GetKnownNode(ID);
                localBlocker = kn != null ? kn.Blocker : null;
            }
            return localBlocker != null && localBlocker != civ && !localBlocker.HasOpenBordersWith(civ);
        }

        /// <summary>
        /// This should be used for render only.
        /// </summary>
        public bool IsBlocked()
        {
            return blocker != null;
        }
        #endregion
        #endregion

        #region Traveling

        /// <summary>
        /// Only a CelestialBody can hold a settlement; every other node type returns null.
        /// </summary>
        public Settlement GetSettlement()
        {
            CelestialBody cb = this as CelestialBody;
            if (cb != null && cb.Settlement!=null)
            {
                return cb.Settlement;
            }
            return null;
        }

        /// <summary>
        /// A Star returns itself. Any other node returns its cached root if that root is a Star,
        /// and null otherwise, for example for a node whose root was never set.
        /// </summary>
        public Star GetStar()
        {
            if (this is Star)
                return this as Star;
            NavigationNode root = Root;
            return root == null ? null : root as Star;
        }

        /// <summary>
        /// Differs from GetOrbitingHostileFleets by also counting fleets whose owner's AI is
        /// willing to engage toCiv, even when toCiv is not hostile to them.
        /// </summary>
        public List<Fleet> AI_GetOrbitingHostileFleets(Civilization toCiv)
        {
            List<Fleet> orHostFleets = new List<Fleet>();

            foreach (Fleet fleet in orbitingFleets)
            {
                bool isHostile = toCiv.IsHostileTo(fleet.owner) || fleet.owner.AICanEngage(toCiv);
                if (fleet == null || fleet.IsDeleted() || !isHostile)
                {
                    continue;
                }

                orHostFleets.Add(fleet);
            }

            return orHostFleets;
        }

        public List<Fleet> GetOrbitingHostileFleets(Civilization toCiv)
        {
            List<Fleet> orHostFleets = new List<Fleet>();

            foreach (Fleet fleet in orbitingFleets)
            {
                bool isHostile = toCiv.IsHostileTo(fleet.owner);
                if (fleet == null || fleet.IsDeleted() || !isHostile)
                {
                    continue;
                }

                orHostFleets.Add(fleet);
            }

            return orHostFleets;
        }

        /// <summary>
        /// Owners are compared by ID, and null or deleted entries are skipped.
        /// </summary>
        public List<Fleet> GetLocalFleets(Civilization skipCivilization = null)
        {
            List<Fleet> localFleets = new List<Fleet>();

            for (int i = 0; i < orbitingFleets.Count; i++)
            {
                Fleet fleet = orbitingFleets[i];

                if (fleet == null)
                    continue;

                if (fleet.IsDeleted())
                    continue;

                if (skipCivilization != null && fleet.owner.ID == skipCivilization.ID)
                    continue;

                localFleets.Add(fleet);
            }
            return localFleets;
        }

        /// <summary>
        /// Returns the first live fleet of belongingTo rather than a bool, or null when none is
        /// found or the list is empty.
        /// </summary>
        public Fleet HasAnyOrbitingFleet(Civilization belongingTo)
        {
            if (orbitingFleets.Count == 0)
                return null;

            foreach(Fleet fleet in orbitingFleets)
            {
                if (!fleet.IsDeleted() && fleet.owner.ID == belongingTo.ID)
                    return fleet;

            }
            return null;
        }
        /// <summary>
        /// Should return the fleets of the civ on current NavigationNode
        /// </summary>
        /// <param name="belongingTo"></param>
        /// <returns></returns>
        public List<Fleet> GetOrbitingFleets(Civilization belongingTo = null, bool bRecurse = false, Civilization visibleToCiv = null)
        {
            List<Fleet> fleetsList = new List<Fleet>();

            foreach (Fleet fleet in orbitingFleets)
            {
                if (fleet.IsDeleted()) continue;

                // IF we specify a civ for visiblity then apply visibility check
                if (visibleToCiv != null && !fleet.IsVisibleTo(visibleToCiv))
                {
                    continue;
                }

                if (belongingTo == null || fleet.owner.ID == belongingTo.ID)
                    fleetsList.Add(fleet);
            }

            if (bRecurse)
            {
                foreach (NavigationNode node in children)
                {
                    fleetsList.AddRange(node.GetOrbitingFleets(belongingTo, bRecurse, visibleToCiv));
                }
            }

            return fleetsList;
        }
        /// <summary>
        /// Returns the first fleet of belongingTo here whose AutoMergeValidStatus equals the
        /// requested status masked by a fixed constant, and which can merge with sourceFleet.
        /// Returns null when there is none.
        /// </summary>
        public Fleet GetValidFleetToMergeWithStatus(Civilization belongingTo, Fleet sourceFleet, FleetStatus status)
        {
            List<Fleet> fleetsList = GetOrbitingFleets(belongingTo, false);
            foreach(Fleet fleet in fleetsList)
            {
                if ((int)fleet.AutoMergeValidStatus != (894 & (int)status))
                    continue;
                if (!fleet.CanMergeWith(sourceFleet))
                    continue;

                return fleet;
            }
            return null;
        }
        

        /// <summary>
        /// Collects the civilizations present here and in every descendant, through fleets or a
        /// settlement. When byCiv is given, byCiv itself is skipped and the others must be in its
        /// scanner range. Contains only removes duplicates within one node, so a civilization
        /// present at a star and at one of its planets appears twice.
        /// </summary>
        public List<Civilization> GetPresenceInRange(Civilization byCiv = null)
        {
            List<Civilization> listOfCivs = new List<Civilization>();

            foreach (Fleet fleet in orbitingFleets)
            {
                //if fleet is from same civilization as the one detecting then, skip.
                if (byCiv != null && (fleet.owner.ID == byCiv.ID || !fleet.IsInScannerRange(byCiv)))
                    continue;

                if (!listOfCivs.Contains(fleet.owner))
                    listOfCivs.Add(fleet.owner);
            }

            if (this is CelestialBody)
            {
                CelestialBody me = this as CelestialBody;
                if (me.Settlement != null)
                {
                    Settlement settlement = me.Settlement;
                    if (me.Settlement != null && (byCiv == null || (settlement.Owner.ID != byCiv.ID && IsInScannerRange(byCiv))))
                    {
                        if (!listOfCivs.Contains(me.Settlement.Owner))
                            listOfCivs.Add(me.Settlement.Owner);
                    }
                }
            }

            foreach (NavigationNode node in children)
            {
                listOfCivs.AddRange(node.GetPresenceInRange(byCiv));
            }

            return listOfCivs;
        }

        public bool HasOrbitingHostileFleetsTo(Civilization civilization)
        {
            foreach (Fleet fleet in orbitingFleets)
            {
                if (civilization.IsHostileTo(fleet.owner) && fleet.HasMilitaryShips())
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Recursive. Includes both orbiting and transit fleets and does no deleted or null
        /// filtering.
        /// </summary>
        public List<Fleet> GetAllFleets()
        {
            List<Fleet> allFleets = new List<Fleet>();

            allFleets.AddRange(orbitingFleets);
            allFleets.AddRange(transitFleets);

            foreach (NavigationNode node in children)
            {
                allFleets.AddRange(node.GetAllFleets());
            }

            return allFleets;
        }
        
        /// <summary>
        /// Estimates arrival times within this node's star system and keeps the fleets whose
        /// estimate passes the predicate. A fleet orbiting this node counts as 0 and one elsewhere
        /// in the system as 1. A fleet in the star's transit list counts as its remaining jump time
        /// when heading here, and one more otherwise. For example, with e =&gt; e &lt;= 1, a
        /// transit fleet heading elsewhere with 1 turn left gets 2 and is excluded.
        /// </summary>
        public List<Fleet> GetAllFleetsInETARange(Predicate<int> ETARange)
        {
            List<Fleet> allFleets = new List<Fleet>();
            Star star = this.GetStar();

            if (star == null)
            {
                // Without a star, the result is an empty list.
                return new List<Fleet>();
            }

            List<Fleet> starFleets = star.GetOrbitingFleets(null, true);
            foreach(Fleet fleet in starFleets)
            {
                if(fleet.orbiting == this)
                {
                    // fleet in orbit of same star
                    // eta = 0
                    if(ETARange(0))
                    {
                        allFleets.Add(fleet);
                    }
                } else
                {
                    if(ETARange(1))
                    {
                        allFleets.Add(fleet);
                    }
                }
            }

            foreach(Fleet fleet in star.transitFleets)
            {
                // Transit fleets with no next destination have no estimate and are skipped.
                if (fleet.NextDestination == null)
                {
                    continue;
                }

                int eta = fleet.GetCurrentJumpRemainingETA();

                if (fleet.NextDestination == this)
                {
                    if (ETARange(eta))
                    {
                        allFleets.Add(fleet);
                    }
                }else
                    if (ETARange(eta + 1))
                    {
                        allFleets.Add(fleet);
                    }
            }
            return allFleets;
        }
        /// <summary>
        /// Combines hostile orbiting fleets with hostile fleets registered as incoming through
        /// SetIncomingFleet. A fleet is kept only if toCiv's bit is set in its visible field, the
        /// star at its predicted position is unknown or explored by toCiv, and its predicted
        /// position is exactly this node.
        /// </summary>
        public List<Fleet> GetVisibleHostileFleets(Civilization toCiv)
        {
            List<Fleet> visibleHostileFleets = new List<Fleet>();
            List<Fleet> hostileFleetsInOrbit = GetOrbitingHostileFleets(toCiv);

            List<IncomingFleet> incomingFleets = new List<IncomingFleet>();
            GetIncomingFleets(ref incomingFleets);
            hostileFleetsInOrbit.AddRange(incomingFleets.Where(m => m.fleet.owner.IsHostileTo(toCiv)).Select(m => m.fleet).ToList());

            foreach (Fleet fleet in hostileFleetsInOrbit)
            {
                if (fleet.IsDeleted())
                    continue;

                bool isVisibleToMe = false;
                
                if (!isVisibleToMe && !fleet.visible.Get(toCiv.index))
                    continue;

                Star star = fleet.PredictedPosition.GetStar();
                if (star != null && !star.WasExploredBy(toCiv))
                    continue;

                if (fleet.PredictedPosition != this)
                    continue;

                visibleHostileFleets.Add(fleet);
            }
            return visibleHostileFleets;
        }

        /// <summary>
        /// Compares the strongest single visible hostile fleet in orbit against the combined
        /// firepower of all visible hostile fleets in transit at this node's star, and returns the
        /// larger value. For example, orbit fleets of 30 and 50 against transit fleets of 20 and 40
        /// give 60. Orion-owned fleets are skipped only in the orbit part, and only when
        /// bIsIndirection is set.
        /// </summary>
        public float GetMaxHostileFirepower(Civilization toCiv, bool bIsIndirection = false)
        {
            List<Fleet> hostileFleetsInOrbit = GetOrbitingHostileFleets(toCiv);
            float maxFirepower = 0.0f;
            foreach (Fleet fleet in hostileFleetsInOrbit)
            {
                bool isOrion = (fleet.owner is OrionCivilization);
                if (bIsIndirection && isOrion)
                    continue;
                
                if (!fleet.visible.Get(toCiv.index))
                    continue;
                float fleetFirepower = FleetCombatHelper.GetFleetsMilitaryFirepower(fleet.GetFleetGroup(),false);

                if (fleetFirepower > maxFirepower)
                {
                    maxFirepower = fleetFirepower;
                }
            }
            float transitFP = 0.0f;

            Star s = GetStar();
            if(s != null)
            {
                foreach(Fleet fleet in s.transitFleets)
                {
                    if (!fleet.visible.Get(toCiv.index))
                        continue;

                    if (fleet.owner.IsHostileTo(toCiv))
                    {
                        transitFP += FleetCombatHelper.GetFleetMilitaryFirepower(fleet);
                    }
                }
            }

            if (transitFP > maxFirepower)
            {
                maxFirepower = transitFP;
            }


            return maxFirepower;

        }

        public Settlement GetSettlementFrom(Civilization civ)
        {
            Settlement settlement = this.GetSettlement();

            if (settlement != null && settlement.Owner == civ)
            {
                return settlement;
            }

            return null;
        }
        /// <summary>
        /// Returns the settlement's owner if that settlement can provide a hyperjump; otherwise
        /// returns the owner of the node's Planet colony, without checking whether that colony
        /// provides one.
        /// </summary>
        public Civilization JumpGateOwner()
        {
            if (GetSettlement() != null)
                if (GetSettlement().CanProvideHyperjump())
                    return GetSettlement().Owner;

            Colony colony = (this as Planet).Colony;
            return colony == null ? null : colony.Owner;
        }
        
        /// <summary>
        /// True when the Planet's colony or the node's settlement can provide a hyperjump.
        /// </summary>
        public bool HasJumpGate()
        {
            if (this is Planet)
            {
                Colony colony = (this as Planet).Colony;
                if (colony != null && colony.CanProvideHyperjump())
                    return true;
            }
            if (GetSettlement() != null)
                if (GetSettlement().CanProvideHyperjump())
                    return true;

            return false;
        }
        /// <summary>
        /// Labels the regions each fleet of civ can reach with one bit per region in
        /// regionCacheMask. First it clears the masks across the travel graph reachable from a
        /// start node, chosen in order from the first colony, the first fleet's last orbit, or the
        /// home planet. Then, for each fleet whose position is still unlabelled, it floods outward
        /// with a fresh bit. Nodes not connected to the start node keep their previous masks.
        /// </summary>
        public static void CacheCanTravelRegions(Civilization civ)
        {
            NavigationNode start = null;

            if (civ.colonies.Count > 0)
            {
                start = civ.colonies[0].Placement;
            }
            else if (civ.fleets.Count > 0)
            {
                start = civ.fleets[0].GetLastOrbiting();
            }
            else
            {
                start = civ.homePlanet;
            }
            if (start == null)
            { 
            // this is a special case where it happens when you enter a savegame with a color that was not started before the save game. It happens ONLY on exceptional conditions and can be safely ignored
                return;
            }
            
            // parse beginning node and clear all regions by node
            start.CacheClearRegions(new HashSet<NavigationNode>());


            // Static counter shared by every node and civilization. Each flood uses bit 1L <<
            // index. In C# a long shift uses only the low six bits of the count, so index 64 would
            // set bit 0 again.
            regionCacheIndex = 0;
            // foreach fleet of color try parse the fleet region using the special mask
            foreach (Fleet fleet in civ.fleets)
            {
                NavigationNode fleetPosition = fleet.GetLastOrbiting();

                // if the fleet location is not cached yet then do it
                if (fleetPosition.regionCacheMask == 0)
                {
                    fleetPosition.CacheCanTravelRegion(fleet.LastDepartedNode, civ);
                    regionCacheIndex++;
                }
            }
        }

        /// <summary>
        /// Depth-first walk over connections that ignores blockers. It resets each reached node and
        /// its root, because a root may not be reachable through connections.
        /// </summary>
        private void CacheClearRegions(HashSet<NavigationNode> visitedNodes)
        {
            regionCacheMask = 0;
            if (Root != null)
                Root.regionCacheMask = 0;

            visitedNodes.Add(this);
            for (int i = 0; i < connections.Count; i++)
            {
                NavigationNode npath = connections[i];
                if (!visitedNodes.Contains(npath))
                {
                    npath.CacheClearRegions(visitedNodes);
                }
            }
        }

        /// <summary>
        /// Adds the current region bit to this node and, unless the root is a black hole, to its
        /// root star. The flood stops at any node that already had a bit, so a node reached by two
        /// floods carries both bits but spreads only the first. AI civilizations ignore discovery.
        /// Anomalies and Antaran portals are marked but their connections are never followed.
        /// </summary>
        private void CacheCanTravelRegion(NavigationNode parent, Civilization civ)
        {
            bool notDiscoveredNodes = civ.IsAIControlled();
            bool alreadyTravelled = (regionCacheMask != 0);
            regionCacheMask |= (1L << regionCacheIndex);
            if (Root != null && Root is Star && !(Root as Star).IsBlackHole())
                Root.regionCacheMask |= (1L << regionCacheIndex);

            if (alreadyTravelled)
            {
                return;
            }
            
            for (int i = 0; i < connections.Count; i++)
            {
                NavigationNode npath = connections[i];
                // A link between advanced warpgates in different systems is skipped unless civ
                // holds the advanced-navigation achievement.
                if (this.Root != npath.Root && this is Warpgate && npath is Warpgate && (npath as Warpgate).IsAdvanced() && !civ.HasAchievement("techachievement_advanced_navigation"))
                {
                    continue;
                }
                if (CanMoveAcross(parent, npath, civ))
                {
                    if (notDiscoveredNodes || npath.WasDiscovered(civ))
                    {
                        if ((this is Anomaly) || (this is AntaranSpawnPortal))
                            continue;
                        npath.CacheCanTravelRegion(this, civ);
                    }
                }
            }
        }

        /// <summary>
        /// Decides whether a traveller at this node that came from last may continue to
        /// destination. It passes if there is no blocker or the blocker is civ, or if last and
        /// destination are in the same star system. Otherwise, Star and Warpgate nodes allow
        /// passage only with open borders, and other node types never stop it. For example,
        /// entering an enemy-blocked gate from system A, a traveller may go back to A but not on
        /// into the gate's system.
        /// </summary>
        public bool CanMoveAcross(NavigationNode last, NavigationNode destination, Civilization civ, bool bUseKnownData = false)
        {
            Civilization localBlocker = blocker;
            if (bUseKnownData)
            {
                KnownNodeData kn = civ.GetKnownNode(ID);
                localBlocker = kn != null ? kn.Blocker : null;
            }
            
            // A null destination logs a warning and refuses the move.
            if (destination == null)
            {
                UnityEngine.Debug.LogWarning("invalid arguments for NavigationNode.CanMoveAcross (null)");
                return false;
            }

            if (localBlocker == null || localBlocker == civ)
                return true;

            Star lastStar = last != null ? last.GetStar() : null;
            Star destinationStar = destination != null ? destination.GetStar() : null;

            if (destinationStar!=null && lastStar==destinationStar)
                return true;

            if (this is Star || this is Warpgate)
            {
                return localBlocker.HasOpenBordersWith(civ);
            }
            return true;
        }

        #endregion

        #region  A* Cell implementation
        /// <summary>
        /// True when both nodes have gates with the same owner and `to` appears exactly once in
        /// this node's connections.
        /// </summary>
        public bool IsJumpgateConnection(NavigationNode to)
        {
            return this.HasJumpGate() && to.HasJumpGate() && this.JumpGateOwner() == to.JumpGateOwner() && connections.Count(c => c == to) == 1;
        }

        /// <summary>
        /// A* neighbour enumeration. The search settings are read from the GalaxyMap currently held
        /// by universe.nodePathFinder: traveller, start orbit, last safe node, ignore flags,
        /// hostility threshold and travelling fleet. Each connection that passes the filters below
        /// is yielded with cost 1, or with the fleet's jump ETA when a travelling fleet is set.
        /// </summary>
        public IEnumerable<Neighbor> GetNeighbors(NavigationNode target, NavigationNode last)
        {
            GalaxyMap gm = universe.nodePathFinder.graph as GalaxyMap;
            Civilization traveler = gm.traveler;
            if(last==null)
                last=gm.orbiting;

            bool bIgnoreBlocks = gm.bIgnoreBlocks;
            bool bIgnoreAdvancedWarpgates = gm.bIgnoreAdvancedWarpgates;
            bool bCanNavigateAdvancedWarpgates = traveler.HasAchievement("techachievement_advanced_navigation");
            bool bConnectionOmniscient = traveler.IsAIControlled() || gm.bConnectionOmniscient;
            bool bUseKnownData = gm.bUseKnownData;
            float hostilesThreshold = gm.hostilesThreshold;
            global::AI.Awareness aw = null;
            // Awareness is looked up only when a threshold is set and the traveller has an AI
            // player. Later, only its presence is checked; the hostility value itself comes from
            // the star's aiStar data.
            if (hostilesThreshold > 0 && gm.traveler.HasAIPlayer())
                aw = (universe.GetAIPlayerFor(gm.traveler) as global::AI.AIPlayer).awareness;

            Neighbor neighbor = new Neighbor();
            int cost = 1;
            for (int i = 0; i < connections.Count; i++)
            {
                NavigationNode connection = connections[i];

                // skip antaran spawn
                if (connection.GetType() == typeof(AntaranSpawnPortal) && traveler.GetType() != typeof(AntaranCivilization))
                    continue;

                // An exception for leaving a blockade. When the search has no orbiting node and is
                // at its last safe node, which is blocked for the traveller, it may still move to
                // an unblocked node in another star system.
                bool canMoveAcross = (gm.orbiting == null && last == gm.lastSafe && last.IsBlockedFor(traveler, bUseKnownData) && last.GetStar() != connection.GetStar() && !connection.IsBlockedFor(traveler, bUseKnownData));
                if (!bIgnoreBlocks && !CanMoveAcross(last, connection, traveler, bUseKnownData) && !canMoveAcross)
                {
                    continue;
                }
                else
                {
                    bool hasJumpGateConnection = (this.HasJumpGate() && connection.HasJumpGate() && this.JumpGateOwner() == connection.JumpGateOwner());
                    bool isJumpGateConnection = (hasJumpGateConnection && connections.Count(c => c == connection) == 1);
                    bool isJumpGateConnectionFromAlly = hasJumpGateConnection && traveler.HasRelationshipWith(JumpGateOwner()) && traveler.GetRelationshipWith(JumpGateOwner()).IsAllied;

                    // Single-link gate connections owned by someone else may be used only when the
                    // traveller is allied with the gate owner.
                    if (isJumpGateConnection && this.JumpGateOwner() != traveler && !isJumpGateConnectionFromAlly)
                        continue;

                    // Undiscovered nodes are skipped unless the traveller is AI-controlled or the
                    // map is set to know all connections.
                    if (!bConnectionOmniscient && !connection.WasDiscovered(traveler))
                    { 
                        continue;
                    }

                    // Anomalies and Antaran portals are accepted only as the final target, never
                    // as a waypoint.
                    if ((connection is Anomaly && connection != target)
                    || (connection is AntaranSpawnPortal && connection != target))
                    {
                        continue;
                    }

                    bool bMovingThroughDifferentSystems = GetStar() != connection.GetStar();

                    bool hasValidJumpGateConnection = (hasJumpGateConnection && (JumpGateOwner() == traveler || isJumpGateConnectionFromAlly));

                    // A cross-system hop between advanced warpgates is allowed if a usable
                    // jump-gate link exists, the map ignores advanced gates, or the traveller has
                    // the achievement.
                    if (!hasValidJumpGateConnection && !bIgnoreAdvancedWarpgates && !bCanNavigateAdvancedWarpgates)
                    {
                        if (bMovingThroughDifferentSystems && this is Warpgate && connection is Warpgate && (connection as Warpgate).IsAdvanced())
                        {
                            continue;
                        }
                    }
                    // Skips systems whose remembered hostile firepower exceeds the threshold.
                    if (hostilesThreshold > 0 && aw != null && connection.GetStar() != null && connection.GetStar().aiStar.ByCiv(gm.traveler).hostilesMemoryFP > hostilesThreshold)
                        continue;
                }
                if(gm.travelerFleet != null)
                {
                    cost = gm.travelerFleet.GetJumpETA(this, connection);
                }
                neighbor.cell = connection;
                neighbor.cost = cost;
                yield return neighbor;
            }
        }
        #endregion

        #region Discovering Nodes
        /// <summary>
        /// Makes the navigation node aware that a scanner will go through it. The navigation node doesn't "know" about what material it is sending it's visiting
        /// </summary>
        public void Visit(Fleet fleet)
        {
            Civilization scanningCiv = fleet.GetOwner();

            OnNodeVisited(fleet);
            if (universe.isStarted)
            {
                //force scanning one tick ahead of time
                scanningCiv.OnNavigationNodeVisited(this,fleet);

                foreach (Civilization civ in ScanningCivilizations)
                {
                    if (civ.ID == scanningCiv.ID)
                        continue;
                    civ.OnNavigationNodeVisited(this,fleet);
                }
            }

            if (FleetHelper.HasActionTravelThroughBlackHole(this))
            {
                scanningCiv.tutorials.ShowAdvice("advice_blackhole",fleet.ID,GetStar().ID);
            }
        }
        /// <summary>
        /// Marks the star as discovered by specified civilization.
        /// You can pass as civilization argument a null if you pass the scanner argument, as the civilization will be inferred by the scanner argument.
        /// </summary>
        /// <param name="scanner">If outcome is from a probe or other simple scanner that doesn't go trought the node.</param>
        public void Discover(IPositionScanner scanner, Civilization byCiv)
        {
            if (byCiv == null && scanner == null)
            {
                Debug.LogError("Discovering a node (" + this + ") for a null civilization.");
                return;
            }
            if (byCiv == null)
                byCiv = scanner.GetOwner();
            if (byCiv == null)
            {
                Debug.LogError("Discovering a node (" + this + ") for a null civilization.");
                return;
            }

            if (discoverByCivFlags.Get(byCiv.index))
                return;

            discoverByCivFlags.Set(byCiv.index);
            OnNodeDiscovered(scanner);
            byCiv.OnNavigationNodeDiscovered(this,scanner);
        }

        /// <summary>
        /// Marks the star as explored by specified civilization.
        /// You can pass as civilization argument a null if you pass the scanner argument, as the civilization will be inferred by the scanner argument.
        /// </summary>
        /// <param name="scanner">Provides context. If null, parameters by Civ will be used.</param>
        /// <param name="byCiv">Provides context. If null, civilization will be inferred by scanner parameter.</param>
        public void Explore(IPositionScanner scanner, Civilization byCiv = null)
        {
            if (byCiv == null && scanner == null)
            {
                Debug.LogError("Discovering a node (" + this + ") for a null civilization.");
                return;
            }
            if (byCiv == null)
                byCiv = scanner.GetOwner();
            if (byCiv == null)
            {
                Debug.LogError("Discovering a node (" + this + ") for a null civilization.");
                return;
            }

            Discover(scanner, byCiv); // make sure that a node with Explored tag has also discovered one.

            if (exploredByCivFlags.Get(byCiv.index))
                return;
            exploredByCivFlags.Set(byCiv.index);

            OnNodeExplored(scanner);
            byCiv.OnNavigationNodeExplored(this,scanner);
        }
        /// <summary>
        /// Sets the discovery bit and runs the hook with a null scanner, but unlike Discover it
        /// does not call the civilization's discovery callback.
        /// </summary>
        public void DiscoverByShare(Civilization byCiv)
        {
            if (byCiv == null)
            {
                UnityEngine.Debug.LogError("Discovering a node (" + this + ") for a null civilization.");
                return;
            }
            if (discoverByCivFlags.Get(byCiv.index))
                return;
            discoverByCivFlags.Set(byCiv.index);
            OnNodeDiscovered(null);
        }
        /// <summary>
        /// Discovery here goes through Discover, so that step does notify the civilization, and the
        /// final notification uses the share-charts callback.
        /// </summary>
        public void ExploreByShare(Civilization byCiv)
        {
            if (byCiv == null)
            {
                UnityEngine.Debug.LogError("Discovering a node (" + this + ") for a null civilization.");
                return;
            }

            Discover(null, byCiv); // make sure that a node with Explored tag has also discovered one.

            if (exploredByCivFlags.Get(byCiv.index))
                return;
            exploredByCivFlags.Set(byCiv.index);

            OnNodeExplored(null);
            byCiv.OnNavigationNodeExploredByShareCharts(this);
        }
        /// <summary>
        /// This forces child stars to be discovered. ONLY used when doing atmospheric entry (or during share charts)
        /// </summary>
        public void DiscoverChildren(Civilization byCiv)
        {
            foreach(NavigationNode child in Childs)
            {
                child.Discover(null, byCiv);
                List<NavigationNode> interstelarConnection = child.GetAllInterstelarEndPoints().ToList();
                for (int i = 0; i < interstelarConnection.Count; i++)
                {
                    interstelarConnection[i].Discover(null, byCiv);
                }
            }
        }
        /// <summary>
        /// This forces child stars to be explored ONLY used when doing atmospheric entry.
        /// </summary>
        public void ExploreChildren<T1>(Fleet visiter, Civilization byCiv) where T1 : NavigationNode
        {
            foreach(NavigationNode child in Childs)
            {
                if (child is T1)
                {
                    child.Explore(visiter, byCiv);
                }
            }
        }

        /// <summary>
        /// Returns if the star has already been discovered by 
        /// </summary>
        public bool WasDiscovered(Civilization byCiv)
        {
            if (byCiv == null)
            {
                UnityEngine.Debug.LogError("Trying to determinate if node was discovered by a null civilization");
                return false;
            }
            return discoverByCivFlags.Get(byCiv.index);
        }

        /// <summary>
        /// Returns if the star has already been explored by civilization.
        /// </summary>
        public bool WasExploredBy(Civilization byCiv)
        {
            if (byCiv == null)
            {
                UnityEngine.Debug.LogError("Trying to determinate if node was explored by a null civilization");
                return false;
            }
            return exploredByCivFlags.Get(byCiv.index);
        }
        #endregion

        #region Events Management
        protected virtual void OnNodeVisited(Fleet scanner)
        {
        }
        protected virtual void OnNodeDiscovered(IPositionScanner scanner)
        {
        }
        protected virtual void OnNodeExplored(IPositionScanner scanner)
        {
        }

        #endregion
        #region Replication
        /// <summary>
        /// Does nothing before the universe starts; afterwards, every scanning civilization,
        /// including omniscient ones, is told the node changed.
        /// </summary>
        public void ReportChange()
        {
            if (!universe.isStarted)
                return;
            foreach (Civilization civ in ScanningCivilizations)
            {
                civ.OnNavigationNodeChanged(this);
            }
        }

        /// <summary>
        /// Builds a new bit field on each read, with one bit set for each scanning civilization.
        /// </summary>
        public BitField Visibility
        {
            get
            {
                BitField visibility = new BitField();
                foreach (Civilization civ in ScanningCivilizations)
                {
                    visibility.Set(civ.index);
                }

                return visibility;
            }
        }
        #endregion
        #region Detection

        /// <summary>
        /// Registers the scanner under its owner and logs an error if the scanner is already
        /// registered. The owner is told about every new scanner, but ReportChange fires only when
        /// that civilization's list goes from empty to one scanner.
        /// </summary>
        public void DetectionBeganBy(IPositionScanner scanner)
        {
            if (scanner == null)
            {
                Debug.LogError("Invalid Parameter. Trying to end node (" + Name + ") detection and scanner is null.");
                return;
            }
            Civilization civ = scanner.GetOwner();
            List<IPositionScanner> lstScanners;
            if (!scannersByCiv.TryGetValue(civ, out lstScanners))
            {
                lstScanners = new List<IPositionScanner>();
                scannersByCiv[civ] = lstScanners;
            }
            if (lstScanners.Contains(scanner))
            {
                Debug.LogError("Unable to begin node (" + Name + ") detection. Scanner already detecting the node.");
                return;
            }
            lstScanners.Add(scanner);
            civ.OnNavigationNodeDetection(this, scanner);
            if (lstScanners.Count == 1 && universe.isStarted)
            {
                ReportChange();
            }
        }

        /// <summary>
        /// Removes the scanner. When its owner has no scanners left, the owner's entry is removed
        /// and detection loss is reported with the last scanner. Ending detection does not call
        /// ReportChange.
        /// </summary>
        public void DetectionEndedBy(IPositionScanner scanner)
        {
            if (scanner == null)
            {
                Debug.LogError("Invalid Parameter. Trying to end node (" + Name + ") detection and scanner is null.");
                return;
            }
            Civilization civ = scanner.GetOwner();
            List<IPositionScanner> lstScanners;
            if (!scannersByCiv.TryGetValue(civ, out lstScanners))
            {
                Debug.LogError("Unable to end node (" + Name + ") detection. Scanner owner doesn't found.");
                return;
            }
            if (!lstScanners.Contains(scanner))
            {
                Debug.LogError("Unable to end node (" + Name + ") detection. never detected in first place.");
                return;
            }
            lstScanners.Remove(scanner);
            if (lstScanners.Count == 0)
            {
                scannersByCiv.Remove(civ);
                civ.OnNavigationNodeDetectionLost(this, scanner);
            }
        }

        /// <summary>
        /// Omniscient civilizations are always in range. Empty lists are removed in
        /// DetectionEndedBy, so an existing entry normally holds at least one scanner.
        /// </summary>
        public bool IsInScannerRange(Civilization byCiv)
        {
            if (byCiv.IsOmniscient())
                return true;

            List<IPositionScanner> scanners;
            if (!scannersByCiv.TryGetValue(byCiv, out scanners))
            {
                return false;
            }
            return scanners.Count > 0;
        }

        /// <summary>
        /// Marked NonSerialized; its contents come only from DetectionBeganBy and DetectionEndedBy
        /// calls.
        /// </summary>
        [NonSerialized]
        private Dictionary<Civilization, List<IPositionScanner>> scannersByCiv = new Dictionary<Civilization, List<IPositionScanner>>();

        /// <summary>
        /// Civilizations with active scanners come first, then the universe's omniscient
        /// civilizations. A civilization in both groups is listed twice.
        /// </summary>
        public IEnumerable<Civilization> ScanningCivilizations
        {
            get
            {
                List<Civilization> allScanningCivs = new List<Civilization>();
                allScanningCivs.AddRange(scannersByCiv.Keys);
                allScanningCivs.AddRange(universe.OmniscientCivilizations);
                return allScanningCivs;
            }
        }

        /// <summary>
        /// Logs an error and returns false for a null scanner; otherwise reports whether the
        /// scanner is registered under its owner.
        /// </summary>
        public bool IsAlreadyDetectedBy(IPositionScanner scanner)
        {
            if (scanner == null)
            {
                Debug.LogError("Invalid Parameter. Trying to end node (" + Name + ") detection and scanner is null.");
                return false;
            }
            Civilization civ = scanner.GetOwner();
            List<IPositionScanner> lstScanners;
            if (!scannersByCiv.TryGetValue(civ, out lstScanners))
            {
                return false;
            }
            return lstScanners.Contains(scanner);
        }

        /// <summary>
        /// Returns a new list, so callers may end detections while iterating it.
        /// </summary>
        public List<IPositionScanner> GetAllScanningMe()
        {
            List<IPositionScanner> scanners = new List<IPositionScanner>();

            foreach (List<IPositionScanner> scanner in scannersByCiv.Values)
            {
                scanners.AddRange(scanner);
            }
            return scanners;
        }

        /// <summary>
        /// With a civilization given, counts that civilization's scanners; with null, counts the
        /// scanners of all civilizations. ignoreOmniscient leaves out OmniscientModule scanners: a
        /// civilization with two probes and one omniscient module counts 2 rather than 3.
        /// </summary>
        public int GetScannersCount(Civilization civ, bool ignoreOmniscient = false)
        {
            if (civ != null)
            {
                List<IPositionScanner> scanners = new List<IPositionScanner>();
                if (scannersByCiv.TryGetValue(civ, out scanners))
                {
                    if (ignoreOmniscient)
                    {
                        return scanners.Where(s => !(s is OmniscientModule)).Count();
                    }
                    return scanners.Count;
                }
                return 0;
            }

            int res = 0;
            // total count
            foreach (List<IPositionScanner> scanners in scannersByCiv.Values)
            {
                if (ignoreOmniscient)
                {
                    res += scanners.Where(s => !(s is OmniscientModule)).Count();
                    continue;
                }
                res += scanners.Count;
            }
            return res;
        }
        public bool IsDetectable()
        {
            return true;
        }

        /// <summary>
        /// Iterates the fresh list from GetAllScanningMe, so EvaluateScanDetection callbacks can
        /// end detections without breaking the loop.
        /// </summary>
        public void ReevaluateOthersScanDetectionOfMe()
        {
            ReevaluateOthersScanDetectionOfMe(GetAllScanningMe());
        }

        public void ReevaluateOthersScanDetectionOfMe(IEnumerable<IPositionScanner>scannersToEvaluate)
        {
            if(scannersToEvaluate==null)
            {
                Debug.Log("InvalidParameter. scannersToEvaluate==null");
                return;
            }
            foreach (IPositionScanner scanner in scannersToEvaluate)
            {
                // A scanner is reported as invalid when either it or this node has been deleted.
                bool isScannerValid = (!scanner.IsDeleted() && !this.IsDeleted());               
                scanner.GetOwner().EvaluateScanDetection(scanner,isScannerValid, this);                    
                
            }
        }

        /// <summary>
        /// Maps a fleet ID to its absolute arrival turn, that is universe.turn plus the ETA at the
        /// time of registration.
        /// </summary>
        Dictionary<int, int> incomingFleets = new Dictionary<int, int>();
        public List<int> childrenIDs = new List<int>();
        public List<int> connectionIDs = new List<int>();
        /// <summary>
        /// An ETA of zero removes the entry. Any other ETA stores the arrival turn, so an ETA of 3
        /// on turn 10 stores 13 and replaces any earlier value. Expired entries are then pruned.
        /// </summary>
        public void SetIncomingFleet(Fleet f,int eta)
        {
            if(eta==0)
            {
                incomingFleets.Remove(f.ID);
            }
            else
            {
                if(incomingFleets.ContainsKey(f.ID))
                {
                    incomingFleets[f.ID] = universe.turn+eta;
                }
                else
                {
                    incomingFleets.Add(f.ID,universe.turn+eta);
                }
            }
            CleanupIncomingFleets();
        }
        /// <summary>
        /// Removes entries whose arrival turn is at or before the current turn, and entries whose
        /// ID no longer resolves to a Fleet. An entry for turn 13 is dropped once the turn reaches
        /// 13.
        /// </summary>
        public void CleanupIncomingFleets()
        {
            if (incomingFleets.Count==0)
                return;

            List<int> toRemove = new List<int>();
            int curTurn = universe.turn;
            foreach(KeyValuePair<int,int> kvp in incomingFleets)
            {
                if(kvp.Value>curTurn)
                {
                    Fleet f = universe.GetObject(kvp.Key) as Fleet;
                    if(f==null)
                        toRemove.Add(kvp.Key);
                }
                else
                {
                    toRemove.Add(kvp.Key);
                }
            }
            foreach(int i in toRemove)
            {
                incomingFleets.Remove(i);
            }
        }
        /// <summary>
        /// Appends to the caller's list without clearing it. Entries arriving on the current turn
        /// are still reported here, because this test uses &gt;= while cleanup drops them at &lt;=.
        /// </summary>
        public void GetIncomingFleets(ref List<IncomingFleet> incoming)
        {
            int curTurn = universe.turn;
            foreach(KeyValuePair<int,int> kvp in incomingFleets)
            {
                if (kvp.Value >= curTurn)
                {
                    Fleet f = universe.GetObject(kvp.Key) as Fleet;
                    if (f != null)
                        incoming.Add(new IncomingFleet(f, kvp.Value));
                }
            }
        }

        #endregion

        /// <summary>
        /// Links both nodes to each other without a duplicate check; calling it twice leaves two
        /// entries on each side.
        /// </summary>
        public static void ConnectNodes(NavigationNode nodeA, NavigationNode nodeB)
        {
            nodeA.connections.Add(nodeB);
            nodeB.connections.Add(nodeA);            
        }
        /// <summary>
        /// List.Remove removes only the first occurrence on each side.
        /// </summary>
        public static void DisconnectNodes(NavigationNode nodeA,NavigationNode nodeB)
        {
            nodeA.connections.Remove(nodeB);
            nodeB.connections.Remove(nodeA);            
        }
        
        /// <summary>
        /// A null civ collects every live fleet orbiting the directly connected nodes.
        /// </summary>
        public List<Fleet> GetFleetsFromConnectedNodes(Civilization civ)
        {
            List<Fleet> fleetsInConnectedNodes = new List<Fleet>();

            foreach(NavigationNode node in this.connections)
            {
                fleetsInConnectedNodes.AddRange(node.GetOrbitingFleets(civ));
            }

            return fleetsInConnectedNodes;
        }

        #region Connections
        /// <summary>
        /// Lazily yields each distinct star, other than this node's own, that a direct connection
        /// leads into, compared by ID. Yields nothing when this node has no star.
        /// </summary>
        public virtual IEnumerable<Star> GetInterstellarConnections()
        {
            Star source = GetStar();
            HashSet<Star> returnedStars = new HashSet<Star>();
            if (source != null)
            {
                foreach (NavigationNode n in connections)
                {
                    Star target = n.GetStar();
                    if (target == null)
                        continue;

                    if (source.ID != target.ID && !returnedStars.Contains(target))
                    {
                        returnedStars.Add(target);
                        yield return target;
                    }
                }
            }
        }

        /// <summary>
        /// Returns true as soon as any connection resolves to a star, and false when this node has
        /// no star or no connection does.
        /// </summary>
        public bool HasInterstellarConnections()
        {
            Star source = GetStar();
            if (source != null)
            {
                foreach (NavigationNode n in connections)
                {
                    Star target = n.GetStar();
                    if (target == null)
                        continue;


                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Distinct stars of the connections that lead out of this system, in the order they are
        /// first found.
        /// </summary>
        public List<Star> GetConnectedStars()
        {
            List<Star> connectedStars = new List<Star>();

            foreach (NavigationNode node in GetAllInterstelarEndPoints())
            {
                Star star = node.GetStar();
                if (star != null && !connectedStars.Contains(star))
                {
                    connectedStars.Add(star);
                }
            }

            return connectedStars;
        }
        /// <summary>
        /// Lazily filters the connections whose star differs from this node's star; the filter runs
        /// when the result is enumerated.
        /// </summary>
        public IEnumerable<NavigationNode> GetAllInterstelarEndPoints()
        {
            return connections.Where(m => (m.GetStar() != this.GetStar()));
        }

        /// <summary>
        /// Returns the first connection whose star is s, or null if there is none.
        /// </summary>
        public NavigationNode GetConnectionToStar(Star s)
        {
            foreach (NavigationNode node in connections)
            {
                if (node.GetStar() == s)
                    return node;
            }

            return null;
        }
        #endregion

        #region Traveling calls
        /// <summary>
        /// Walks each hop of the path from path[0]. At step i, node i checks the move from node
        /// i-1, or from path[0] when i is 0, to node i+1. The first failure returns the blocker,
        /// and BlockedByBorder if it claims territory or BlockedByShips otherwise. A hop from an
        /// advanced warpgate to another warpgate fails without the achievement. Paths shorter than
        /// two nodes are invalid.
        /// </summary>
        public static PathResult VerifyPath(Civilization traveler, List<NavigationNode> path, out Civilization blocker)
        {
            blocker = null;
            if (path.Count < 2)
            {
                return PathResult.InvalidPath;
            }
            bool advancedNavigation = traveler.HasAchievement("techachievement_advanced_navigation");
            for (int i = 0; i < path.Count - 1; i++)
            {

                if (!path[i].CanMoveAcross(path[Mathf.Max(0,i-1)], path[i + 1], traveler))
                {
                    blocker = path[i].blocker;
                    if (path[i].blockerClaimsTerritory)
                    {
                        return PathResult.BlockedByBorder;
                    }
                    else
                    {
                        return PathResult.BlockedByShips;
                    }
                }

                if (!advancedNavigation && path[i]  is Warpgate && path[i + 1] is Warpgate && (path[i] as Warpgate).IsAdvanced())
                {
                    return PathResult.BlockedByAdvancedWarpgate;
                }
            }

            return PathResult.Passable;
        }
        /// <summary>
        /// Unlike VerifyPath, every step uses path[0] as the origin and the traveller's known
        /// blocker data. The first hop, if it stays inside a system whose start node is known to be
        /// blocked, counts as blocked. The blocker returned is the node's actual blocker.
        /// </summary>
        public static PathResult VerifyPathForFleet(Fleet traveler, List<NavigationNode> path, out Civilization blocker)
        {
            blocker = null;
            if (path.Count < 2)
            {
                return PathResult.InvalidPath;
            }
            bool advancedNavigation = traveler.GetOwner().HasAchievement("techachievement_advanced_navigation");
            for (int i = 0; i < path.Count - 1; i++)
            {
                bool CheckEscapingFromCombat = (i == 0 && path[i].GetStar() == path[i + 1].GetStar() && path[i].IsBlockedFor(traveler.GetOwner(), true));
                if (!path[i].CanMoveAcross(path[0], path[i + 1], traveler.GetOwner(),true) || CheckEscapingFromCombat)
                {
                    blocker = path[i].blocker;
                    if (path[i].blockerClaimsTerritory)
                    {
                        return PathResult.BlockedByBorder;
                    }
                    else
                    {
                        return PathResult.BlockedByShips;
                    }
                }

                if (!advancedNavigation && path[i] is Warpgate && path[i + 1] is Warpgate && (path[i] as Warpgate).IsAdvanced())
                {
                    return PathResult.BlockedByAdvancedWarpgate;
                }
            }

            return PathResult.Passable;
        }

        public static PathResult VerifyTravelTo(Civilization myCiv, NavigationNode from, NavigationNode destination, out Civilization blocker)
        {

            // The path comes from universe.PlotPath; an empty or single-node result makes
            // VerifyPath report InvalidPath.
            List<NavigationNode> path = myCiv.universe.PlotPath(from, destination, myCiv);

            return VerifyPath(myCiv, path, out blocker);

        }

        /// <summary>
        /// Runs the same hop checks as VerifyPathForFleet, but on actual rather than known blocker
        /// data, and returns the first node that stops the path, or null when it is passable or too
        /// short.
        /// </summary>
        public static NavigationNode GetBlocker(Fleet traveler, NavigationNode destination)
        {

            List<NavigationNode> path = traveler.PlotPath(destination,false, true, false);

            if (path.Count < 2)
            {
                return null;
            }
            bool advancedNavigation = traveler.GetOwner().HasAchievement("techachievement_advanced_navigation");
            for (int i = 0; i < path.Count - 1; i++)
            {
                bool CheckEscapingFromCombat = (i == 0 && path[i].GetStar() == path[i + 1].GetStar() && path[i].IsBlockedFor(traveler.GetOwner()));
                if (!path[i].CanMoveAcross(path[0], path[i + 1], traveler.GetOwner(), false) || CheckEscapingFromCombat)
                {
                    if (path[i].blockerClaimsTerritory)
                    {
                        return path[i];
                    }
                    else
                    {
                        return path[i];
                    }
                }

                if (!advancedNavigation && path[i] is Warpgate && path[i + 1] is Warpgate && (path[i] as Warpgate).IsAdvanced())
                {
                    return path[i];
                }
            }

            return null;
        }
        #endregion

        #region Debug
        /// <summary>
        /// Sets the blocker without dispatching the block-changed message that SetBlocker sends.
        /// </summary>
        public void UnsafeSetBlocker(Civilization civ)
        {
            blocker = civ;
        }

        /// <summary>
        /// Produces text such as "Planet X(5)": the type name, the name, then the ID in
        /// parentheses.
        /// </summary>
        public override string DebugShortName()
        {
            return this.GetType().Name + " " + Name + "(" + ID + ")";
        }
        #endregion

        /// <summary>
        /// True if any direct connection leads into star s.
        /// </summary>
        public bool IsConnectedToStar(Star s)
        {
            foreach(NavigationNode node in connections)
            {
                if (node.GetStar() == s)
                    return true;
            }

            return false;
        }


        /// <summary>
        /// One bit per region flood from CacheCanTravelRegions; zero means the node has not been
        /// reached since the last clear.
        /// </summary>
        public long regionCacheMask;

        /// <summary>
        /// Shared by every node: the bit index of the next region flood, reset to zero at the start
        /// of each CacheCanTravelRegions call.
        /// </summary>
        new public static int regionCacheIndex;

        #region Deserializer
        /// <summary>
        /// This deserializes a global mapping from yaml.
        /// </summary>
        static public void DeSerializeGlobalMapping(QiHe.Yaml.Grammar.Mapping source)
        {
            if (source == null)
            {
                UnityEngine.Debug.LogError("Unable to deserialize null mapping");
                return;
            }
            foreach (MappingEntry de in source.Entries)
            {
                switch (((Scalar)de.Key).Text)
                {
                    case "STAR_DETECTION_DISTANCE":
                        STAR_DETECTION_DISTANCE=Utils.ParseFloat( de.Value.ToString());
                        break;
                    default:
                        UnityEngine.Debug.LogWarning("Unknown field " + ((Scalar)de.Key).Text);
                        break;
                }
            }
        }
        #endregion
    }


}
