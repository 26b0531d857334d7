using System.Collections.Generic;
using Backend.Fleets;
using Backend.Galaxy;
using Backend.Civilizations;
using Backend.Diplomacy;
using Backend.Settlements;
using Backend.Core;
using System;

/// <summary>
/// Contains front-end representation of a fleet,
/// has methods for user interactions, like requestion
/// selection and giving new move orders.
/// </summary>
public class VisualFleet
{
    private Backend.Fleets.Fleet reference;

    // keep some internal copies for when the front-end wants
    // to work a bit independent from the back-end, for example
    // showing an older picture of the fleet they are no longer
    // in sight off but keep the last known position.
    private List<ShipInfo> ships = new List<ShipInfo>();
    private Civilization owner;
    private NavigationNode orbiting;
    private FleetStatus status;

    // if travelling instead of orbiting, this is stored here
    private int travelPathIndex;
    private NavigationNode travelSrc;
    private NavigationNode travelDst;
    private float travelProgressInitial;
    private float travelProgressEnd;
    private int travelRemainingETA;
    private List<NavigationNode> travelPath = new List<NavigationNode>();

    // if destroyed UI gets some feedback
    private Fleet.DestroyReason destroyReason = Fleet.DestroyReason.UniverseDestroyed;

    private BitField radarVisibility = new BitField();
    private int viewAsCivIndex = -1;

    private bool waitingPreCombat = false;

    public VisualFleet(Fleet fleet)
    {
        this.reference = fleet;
        this.owner = reference.owner;

        SetupFromBackend();
    }

    public VisualFleet(Fleet fleet, NavigationNode orbit, List<ShipInfo> ships)
    {
        this.reference = fleet;
        this.owner = reference.owner;

        this.orbiting = orbit;
        this.radarVisibility = reference.visible;
        this.viewAsCivIndex = Client.GetLocalPlayerCivilization().index;
        this.status = fleet.GetStatus();
        this.ChangeContent(ships);
    }

    public Fleet Fleet
    {
        get { return reference; }
    }

    public int ID
    {
        get
        {
            return reference.ID;
        }
    }

    public Civilization Owner
    {
        get { return owner; }
    }

    public List<ShipInfo> Ships
    {
        get { return new List<ShipInfo>(this.ships); }
    }

	public NavigationNode Orbiting
	{
		get { return this.orbiting; }
	}

	// check if fleet is actually in space, which means there's a point source and target dest.
	public NavigationNode TravelSource
	{
		get { return this.travelSrc; }
	}

	public NavigationNode TravelDest
	{
		get { return this.travelDst; }
	}

    /// <summary>
    /// Returns the last node of the current travel path, so where this fleet
    /// is going to in the end, not just the next stop on its way.
    /// </summary>
    public NavigationNode TravelFinalDest
    {
        // A path of a single node is just the current location, so both this and
        // HasTravelDestination need at least two entries before a real destination exists.
        get { return this.travelPath.Count > 1 ? this.travelPath[this.travelPath.Count-1] : null; }
    }

    /// <summary>
    /// Indicates if this fleet has a travel destination with a valid path.  MoveInstruction *may* also be used for orders to the current location. 
    /// </summary>
    public bool HasTravelDestination
    {
        get { return this.travelPath.Count > 1; }
    }

    public NavigationNode LastSafeNode()
    {
        // While travelling there is no orbit, so the node last departed counts as the last safe
        // place; both can be null for a fleet never set up from the backend.
        return Orbiting != null ? Orbiting : TravelSource;
    }

    public int TravelRemainingETA
    {
        get { return this.travelRemainingETA; }
    }

    public List<NavigationNode> TravelPath
    {
        get { return this.travelPath; }
    }

    public Dictionary<NavigationNode, int> EstimatedTravelTimes
    {
        get { return this.reference.EstimateTravelTimes(this.travelPath); }
    }

    public List<NavigationNode> PlotPath(NavigationNode dest)
    {
        return this.reference.PlotPath(dest, false, false, true);
    }

    public int TravelPathIndex
    {
        get { return this.travelPathIndex; }
    }

    public float TravelProgressInitial
    {
        get { return this.travelProgressInitial; }
    }

    public float TravelProgressFinal
    {
        get { return this.travelProgressEnd;  }
    }


    public float TravelProgressFull
    {
        // Whole path steps plus the fraction of the current jump, e.g. index 2 with progress 0.5
        // gives 2.5 along the path.
        get { return this.TravelPathIndex + this.TravelProgressFinal;  }
    }

    public Fleet.DestroyReason DestroyReason
    {
        get { return this.destroyReason; }
    }

    public bool WaitingPrecombat
    {
        get { return this.waitingPreCombat; }
        internal set { this.waitingPreCombat = value; }
    }

    internal bool CheckDestructionPopup()
    {
        // we should have verified prior to this that the user is actually travelling
        // and not orbiting anymore due to the move into combat order issued color
        // the planet in a hostile way
        CelestialBody cbody = this.reference.orbiting as CelestialBody;
        // Only logs; execution continues and the next line dereferences cbody.Settlement, so
        // callers must ensure the fleet orbits a settled body.
        if (cbody == null || cbody.Settlement == null)
        {
            UnityEngine.Debug.LogError("Not orbiting a valid destruction target! code should not have gotten this far!");
        }

        // destruction should not be allowed for players colonies
        Civilization target = cbody.Settlement.Owner;

        // Finally if we are allied against the player, then they are not allowed to destroy it, unless the fleet has been attacked by the target.
        // while players could circumvent this by spamming all the the individual fleets everytime it maps out, also need to keep in mind tutorial scripts, 
        // i.e. destruction of planets like at the start during cutscene. that can allow it
        Relationship rel = null;
        MajorCivilization majorCiv = null;
        if (target.IsMajorCivilization())
        {
            majorCiv = target as MajorCivilization;
            rel = this.owner.GetRelationshipWith(majorCiv);
        }

		// A truce with the settlement's major owner is the first case that returns true.
		if (majorCiv != null && rel != null)
		{
			if (rel.HasTruce())
			{
				return true;
			}	
        }  
        
        // Otherwise a major owner not at war with this fleet's owner also returns true; minor
        // owners and owners at war fall through to false.
        if (target is MajorCivilization && !this.owner.GetCivilizationsAtWarWith().Contains(target)){
            // this action is allowed only when both parties are in war
            return true;
        }

        return false;
    }


    /// <summary>
    /// Check if we could access object data for given player
    /// </summary>
    public bool IsVisible()
    {
        // Consider visible if no player is set -> used by editor?
        return viewAsCivIndex < 0
            || viewAsCivIndex >= 0 && radarVisibility.Get(viewAsCivIndex);
    }

    /// <summary>
    /// Check if given civilization is tracking this fleet.
    /// Note: It might not be "visible" under some conditions like strategic fog rulesets
    /// </summary>
    /// <param name="civ"></param>
    /// <returns></returns>
    public bool IsVisibleBy(Civilization civ)
    {
        // Unlike IsVisible, this ignores the local viewing civ and reads the backend radar bit
        // directly; civ must not be null.
        return radarVisibility.Get(civ.index);
    }

    public bool IsInInterStellarTravel()
	{
        return TravelSource != null && TravelDest != null && Fleet.IsInterstellarTravel(TravelSource, TravelDest);
	}
    
    public bool IsOrbiting()
    {
        return this.orbiting != null;
    }
    
    public bool IsDeparting()
    {
        // Departing means still in orbit, on the first path step, with no progress yet, but
        // already holding a next destination.
        return IsOrbiting() && 
               this.travelPathIndex == 0 &&
               this.TravelProgressInitial == 0f && 
               this.TravelDest != null;
    }

    public bool IsOrbitingWarpgate()
    {
        if (!this.IsOrbiting()){
            return false;
        }
        return this.orbiting is Backend.Galaxy.Warpgate;
    }

    /// <summary>
    /// Is the fleet reaching the destination at the end of this turn?  Indicates users should not interact with the destination icon.
    /// </summary>
    /// <returns></returns>
    public bool IsReaching()
    {
        // Progress 1 means this turn's move ends exactly on the destination node.
        return this.TravelDest != null && this.TravelProgressFinal == 1f;
    }


    public bool CanTravelTo(NavigationNode dest, bool bUseKnownData = false)
    {
        return this.reference.CanTravelTo(dest, bUseKnownData);
    }

    public bool CanBeSplitted()
    {
        return this.IsOrbiting() && this.Fleet.CanBeSplitted();
    }

    public bool CheckStatus(FleetStatus statToCheck)
    {
        return FleetHelper.CheckStatus(this.status, statToCheck);
    }

    // check if fleet can move
    public bool CanMove()
    {
        return this.reference.CanMoveAny();
    }

    // is movement of ALL ships possible
    public bool CanMoveAllShips()
    {
        return this.reference.CanMoveAll();
    }
    
    public bool CanCombat()
    {
        return this.reference.CanCombat();
    }

    public bool CanBombardSettlement()
    {
        return this.reference.CanBombardSettlement();
    }

    public bool CanInvadeSettlement()
    {
        return this.reference.CanInvadeSettlement();
    }
    
    public bool CanAttackColonyDefenses()
    {
        return this.reference.CanAttackColonyDefenses();
    }

    public bool CanAttackFleet()
    {
        return this.reference.CanAttackFleet();
    }

    public bool HasFreighterShip()
    {
        return this.reference.GetFreighterShip() != null;
    }

    public bool HasWorkerShip() 
    {
        return this.reference.GetWorkerShip() != null;
    }

    public bool HasAttackerShips() 
    {
        return this.reference.GetMilitaryShips().Count > 0 || this.reference.GetTroopTransports().Count > 0 || this.reference.HasBombingCapabilities(ColonyAttackType.AnyBomb);
    }

    public Ship GetWorkerShip() 
    {
        return this.reference.GetWorkerShip();
    }

    public string GetFleetStateName()
    {
        return FleetHelper.ExtractShipStateName_DEPRECATED(this.Ships);
    }

    public float GetScannerRange()
    {
        return this.reference.GetScannerRange();
    }

    public string GetShipType()
    {
        return FleetHelper.ExtractShipTypes_DEPRECATED(this.Ships);
    }

    public PathResult VerifyTravel(NavigationNode destination, out Civilization blocker)
    {
        return this.reference.VerifyTravelForFleetTo(destination, out blocker);
    }

    // collect attackable fleets
    public List<Fleet> CollectCombatableFleets()
    {
        return this.reference.GetCombatableFleets();
    }

    /// <summary>
    /// Called when rendering to sprite/place, check if we need to redirect icon from current to next destination
    /// </summary>
    /// <returns></returns>
    public bool IsRedirecting()
    {
        // Check if path rewrote orders, so the fleet is actually departing to a "new" direction
        return this.travelPath.Count > 1 && this.TravelPathIndex > 0;
    }

    /// <summary>
    /// Copies a full snapshot from the backend fleet so later ChangeContent notifications can move
    /// this view independently, e.g. to show a last known position once out of sight.
    /// </summary>
    public void SetupFromBackend()
    {
        this.status = this.reference.GetStatus();
        this.radarVisibility = this.reference.visible;
        this.viewAsCivIndex = Client.GetLocalPlayerCivilization().index;

        // check if orbiting
        this.orbiting = this.reference.orbiting;

        // add path to navigate
        this.travelPath = new List<NavigationNode>(this.reference.travelPath);

        // add travelling segment
        this.travelSrc = this.reference.LastDepartedNode;
        this.travelDst = this.reference.NextDestination;
        // Initial and end progress start equal: no movement is animated until a FleetMoveData
        // update arrives.
        this.travelProgressInitial = this.reference.currentJumpProgress;
        this.travelProgressEnd = this.reference.currentJumpProgress;
        this.travelPathIndex = this.reference.lastPathNodeIndex;
        this.travelRemainingETA = this.reference.GetRemainingETA();

        // cache ships
        this.ships.Clear();
        // ships is refilled in place rather than replaced, so it stays the same list instance.
        this.reference.AppendShipInfoToList(ref ships);
    }

    #region Notifier Methods

    public void ChangeContent(List<NavigationNode> newTravelPath, int remainingEta)
    {
        // The given list is stored, not copied, and ChangeContentFinishTravel later clears and
        // refills it, so callers must not reuse it.
        this.travelPath = newTravelPath;
        this.travelPathIndex = 0;
        this.travelRemainingETA = remainingEta;
    }

    public void ChangeContent(FleetMoveData moveData)
    {
        // if progressFinal == 0, then we're orbiting
        this.orbiting = (moveData.progressFinal == 0.0f) ? moveData.nodeSrc : null;
        this.travelSrc = moveData.nodeSrc;
        this.travelDst = moveData.nodeDst;
        this.travelProgressInitial = moveData.progressInitial;
        this.travelProgressEnd = moveData.progressFinal;
        this.travelPathIndex = moveData.travelPathIndex;
        // One turn is added to the move's eta; ChangeContentFinishTravel takes one off again when
        // the turn ends.
        this.travelRemainingETA = moveData.eta + 1;
    }

    public void ChangeContentFinishTravel()
    {
        this.travelRemainingETA--;
        // Only a fully completed jump lands the fleet in orbit at the destination and advances the
        // path index; partial progress becomes the next turn's starting point.
        if (this.travelProgressEnd == 1)
        {
            this.orbiting = this.travelDst;
            this.travelSrc = null;
            this.travelDst = null;
            this.travelPathIndex++;
            this.travelProgressInitial = this.travelProgressEnd = 0;
        }
        else
            this.travelProgressInitial = this.travelProgressEnd;

        // will mean we reached destination and removed jump/interstellar
        if (this.travelPathIndex == this.travelPath.Count - 1)
        {
            this.travelPath.Clear();
            this.travelPath.Add(this.orbiting);
            this.travelPathIndex = 0;
            this.travelRemainingETA = 0;
        }
    }

    public void ChangeContent(FleetStatus newStatus)
    {
        this.status = newStatus;
    }

    public void ChangeContent(List<ShipInfo> newShipList)
    {
        this.ships.Clear();
        this.ships.AddRange(newShipList);
    }

    public void ChangeContent(Fleet.DestroyReason reason)
    {
        this.destroyReason = reason;
    }

    #endregion

    #region Setup methods

    /// <summary>
    /// Call on every turn to update radar visibility from backend.
    /// Caller must verify if object is sensor gated or "solid" visible.
    /// This call only strips the data up to which civs are supposed to see it according to the backend radar calculation
    /// </summary>
    /// <param name="visibleStatus"></param>
    public bool SetRadarVisibility(BitField visibleStatus)
    {
        // Returns true only when the visible state for the current viewer flips, so callers can
        // refresh cached icons just on change.
        bool wasVisible = IsVisible();
        this.radarVisibility = visibleStatus;
        return wasVisible != IsVisible();
    }

    /// <summary>
    /// Updates the internal player view to the new visibility state by check if `visible` contains the given player ID.
    /// This operation is supposed to run after SetRadarVisibility() call. Will return value on state change for cache refresh
    /// </summary>
    public bool RefreshVisibilityFor(Civilization playerCiv)
    {
        bool wasVisible = IsVisible();

        if (playerCiv == null){
            // -2 rather than -1: a null player means nothing is visible, while -1 (the initial
            // value) means everything is visible.
            this.viewAsCivIndex = -2;
        } else {
            this.viewAsCivIndex = playerCiv.index;
        }

        return wasVisible != IsVisible();
	}

    #endregion

    #region Actions

    /// <summary>
    /// Called by UI to select this fleet, send an event
    /// that will be processed by GameStage.cs
    /// </summary>
    public void RequestSelection(bool forceRefresh = true)
    {
        VelnotoGame.Get().DispatchMessage(new MessageNestedIconSelected(this, false, forceRefresh));
    }

    /// <summary>
    /// Called externally by UI (likely toggled from map panel) to trigger refresh and event that current selection shall be remove.
    /// </summary>
    public static void RequestUnselectAllVisualFleets()
    {
        VelnotoGame.Get().DispatchMessage(new MessageNestedIconSelected(null, false, forceRefresh: false));
    }

    #endregion

    #region FleetAction Methods - Informing Interface

    public bool HasTurnActionSleep()
    {
        // Sleep is only offered when not every ship already sleeps or guards and no automatic path
        // is running.
        return !this.reference.CheckStatusAll(FleetStatus.Sleep) &&
               !this.reference.CheckStatusAll(FleetStatus.Guard) &&
			   !this.reference.automaticPathActive;
    }

    public bool HasTurnActionEngageCombat()
    {
        return this.reference.HasTurnActionEngageCombat();
    }

    public bool HasTurnActionBlock()
    {
        return this.reference.HasTurnActionBlock();
    }

    public bool HasTurnActionColonize()
    {
        return this.reference.HasTurnActionColonize();
    }
    
    public bool HasTurnActionUnshipPopulation()
    {
        return this.reference.HasTurnActionUnshipPopulation();
    }

    public bool HasTurnActionBuild()
    {
        return this.reference.HasTurnActionBuild();
    }

    public bool HasTurnActionDestroyPlanet()
    {
        return this.reference.HasTurnActionDestroyPlanet();
    }

    public bool HasTurnActionAny()
    {
        return this.reference.HasTurnActionAny();
    }

    /// <summary>
    /// Will determine using the internal set of actions if the given fleet can perform any of them at the given node with the current composition
    /// 
    /// NOTE: For performance reason this must be used for actions at node we're currently in. the number of turns should be closer/equal to 1, if node is further
    ///       away use the travel verify that will give ETA as well which automatically includes the necessary checks including this call.
    /// </summary>
    /// <param name="selectedShips"></param>
    /// <param name="node"></param>
    public bool HasTurnActionsAtNode(NavigationNode node, List<ShipInfo> selectedShips)
    {
        // can't perform this on far away node given fleet. 
        if (this.reference.GetETAToNode(node) > 1)
        {
            return false;
        }

        List<ShipBlueprint> blueprints = FleetHelper.ExtractBlueprints(selectedShips);
        bool hasAttackShips = FleetHelper.HasAnyWithProperty(blueprints, ShipBlueprint.Property.ATTACK);

        // Combat is checked first; guard is only offered when it is not already a combat case and
        // the selection has attack ships.
        if (FleetHelper.HasActionEngageCombatAtNode(this.reference.owner, node, blueprints, FleetHelper.CollectStatusFlagsAll(selectedShips))){
            return true;
        }
        // enable guard only if we are really going to attack the node, otherwise it is dumb!
        else if (hasAttackShips && FleetHelper.HasActionGuard(this.reference.owner, node)){
            return true;
        }

        if (hasAttackShips && FleetHelper.HasActionBlockAtNode(this.reference.owner, node)){
            return true;
        }

		if (hasAttackShips && FleetHelper.HasActionBlockadeAtNode(this.reference.owner, node)){
			return true;
		}

        if (FleetHelper.HasActionTravelThroughBlackHole(node)){
			return true;
		}

        // Order matters: destroy, then colonize, build and unship population, each checked only if
        // the earlier ones failed, with unship last since any colony ship allows it.
        if (FleetHelper.HasActionDestroyPlanet(this.reference.owner, node, blueprints)){
            return true;
        } 
        // check this before colonize, since we can build on colonies where we cant colonize on
        else if (FleetHelper.HasActionColonizeAtNode(this.reference.owner, node, blueprints)){
            return true;
        }
        // check before unship pop!
        else if (FleetHelper.HasActionBuildAtNode(this.reference.owner, node, blueprints)){
            return true;
        }

        // do this last since we can do it anytime an colyship is in the fleet
        else if (FleetHelper.HasActionUnshipPopulationAtNode(this.reference.owner, node, blueprints)){
            return true;
		} 
        
        return false;
    }

    public void DoTurnActionSkip(List<ShipInfo> selectedShips)
    {
        Client.Send(new ActionFleetFlags(this.reference, FleetStatus.Skipping, selectedShips));
    }

    public void DoTurnActionSleep(List<ShipInfo> selectedShips)
    {
        Client.Send(new ActionFleetFlags(this.reference, FleetStatus.Sleep, selectedShips));
    }

    public void DoTurnActionContinueBuildWork(String structureKey, bool isStructure)
    {
        // isStructure is not passed on; only the worker ship, current orbit and structure key go
        // into the build action.
        Client.Send(new ActionWorkerBuild(
            this.reference.GetWorkerShip(), 
            this.reference.orbiting, 
            structureKey)
        );
    }

    public void DoTurnActionUnshipPopulation()
    {
        // Assumes the fleet orbits a planet; otherwise planet is null and reading Colony throws.
        Planet planet = this.Orbiting as Planet;
        if (planet.Colony != null)
        {
            // Unship from all available transports in this fleet
            foreach (Ship s in this.reference.Ships)
            {
                // Ships already deleted or unable to carry civilians are skipped, so each
                // remaining transport sends its own unship action.
                if (!s.IsDeleted() && s.blueprint.CanTransportCivilians())
                {
                    Client.Send(new ActionUnshipPopulation(planet.Colony, this.reference, s));
                }
            }
        }
    }

    public void DoTurnActionUnshipPopulationWithShip(Ship ship)
    {
        Planet planet = this.Orbiting as Planet;
        if (planet.Colony != null && !ship.IsDeleted() && ship.blueprint.CanTransportCivilians())
        {
            Client.Send(new ActionUnshipPopulation(planet.Colony, this.reference, ship));
        }
    }

    public void DoTurnActionColonize()
    {
        Client.Send(new ActionColonize(
            this.reference.GetColonyShip(), 
            this.Orbiting as Planet)
        );
    }

    /// <summary>
    /// May require guard toggle -> should not be the default in case of normal warp traffic
    /// </summary>
    public void DoTurnActionBlockNode(List<ShipInfo> selectedShips, bool mustGuard = true)
    {
        Client.Send(new ActionBlockNode(this.reference, mustGuard, selectedShips));
    }

    public void DoTurnActionAutoExplore(List<ShipInfo> ships, bool enabled = true)
    {
        // Keeps only auto-explore capable ships, then only those whose AutoExplore flag differs
        // from the requested state, so the toggle is not sent for ships already in it.
        ships = FleetHelper.CollectWithProperty(ships, ShipBlueprint.Property.AUTOEXPLORE);
        ships = FleetHelper.CollectWithStatus(ships, FleetStatus.AutoExplore, !enabled);
        Client.Send(new ActionAutoExplore(this.reference, enabled, ships));
    }

    public void DoTurnActionTravelThroughBlackHole()
    {
        // NOTE: Action will launch a popup, no need to set RequestUnselectAllVisualFleets()
        Client.Get().DispatchMessage(new MessageOnFleetActionTravelBlackHole(this.reference));
    }

    public void DoTurnActionTravelThroughAntaranPortal()
    {
        // NOTE: Action will launch a popup, no need to set RequestUnselectAllVisualFleets()
        if (this.Orbiting is Star)
        {
            Star star = this.Orbiting as Star;
            if (!star.IsAntaranPortal())
            {
                Client.LogError("[VisualFleet] DoTurnActionTravelThroughAntaranPortal() called in non AntaranPortal Star! return!");
                return;
            }

            AntaranCivilization civ = this.reference.universe.GetAntaranCivilization();
            if (civ != null)
            {
                Client.Send(new ActionAttackAntares(civ, this.reference));
            }
        }

        Client.Get().DispatchMessage(new MessageOnFleetActionTravelAntaranPortal(this.reference));
    }

    public void DoTurnActionDestroyPlanet()
    {
        Client.Send(new DestroyPlanet(this.reference));
    }

    public void DoTurnActionAttack(VisualFleet targetFleet)
    {
        // Fleets of the local civilization are never attacked, and targets not combatable from
        // here are ignored.
        if (targetFleet.Owner.ID == Client.GetLocalCivilizationID())
        {
            return;
        }

        // this is extra security check. first this needs to be checked prior to allow this action!
        // we do not allow for user to attack fleets that are not combatable
        if (!this.reference.GetCombatableFleets().Contains(targetFleet.reference))
        {
            return;
        }

        // waitingPreCombat blocks a second attack order until precombat is resolved; it is cleared
        // through the WaitingPrecombat setter elsewhere.
        if (this.waitingPreCombat)
        {
            UnityEngine.Debug.LogWarning("Trying to attack and this visual fleet already at precombat. ignore order!");
            return;
        }

        this.waitingPreCombat = true;

        // actual attack will trigger the fleet-attack-fleet mixed by combat message to the frontend 
        // that will launch the droneview with proper context and then prompt user with moving into combat. 
        this.reference.AttackFleet(targetFleet.Fleet.GetFleetGroup(), 0, true);
    }

    public void DoTurnActionAttack(Settlement targetSettlement)
    {
        if (this.waitingPreCombat)
        {
            UnityEngine.Debug.LogWarning("Trying to attack and this visual fleet already at precombat. ignore order!");
            return;
        }

        // A foreign settlement with defending fleets or orbital defenses is fought through its
        // defenders first; otherwise the settlement itself is attacked if allowed. Neither case
        // leaves waitingPreCombat unchanged when no attack is made.
        if (targetSettlement.Owner != Client.GetLocalPlayerCivilization() &&
            ( targetSettlement.GetDefendingFleets().Count > 0 || targetSettlement.HasOrbitalDefenses()))
        {
            this.waitingPreCombat = true;
            this.reference.AttackFleet(targetSettlement.GetDefendingFleets(), 0, true);
        }
        else if (this.reference.CanAttackSettlement())
        {
            this.waitingPreCombat = true;
            this.reference.AttackSettlement(ColonyAttackType.All, true);
        }
    }

    public void DoTurnActionMove(NavigationNode dest, List<ShipInfo> selectedShips)
    {
        // The last argument is passed as true to every move order sent from here.
        Client.Send(new ActionFleetMoveShips(this.reference, dest, selectedShips, true));
    }

    #endregion

    // quick access methods

    public NavigationNode GetStarSystemNode()
    {
        // In orbit the star system is the root of the orbited node; in transit it is known only
        // for travel inside one system.
        if (IsOrbiting()){
            return this.orbiting.Root;
        } 
        
        if (TravelSource == null || TravelDest == null){
            UnityEngine.Debug.LogWarning("Can't be! not orbiting and also no travelling? We have a problem here!");
            return null;
        }

        if (Fleet.IsBlackHoleTravel(TravelSource, TravelDest)) {
            return null;
        }

        if (Fleet.IsInterstellarTravel(TravelSource, TravelDest)) {
            return null;
        }

        if (Fleet.IsJumpGateTravel(TravelSource, TravelDest)) {
            return null;
        }

        return this.TravelSource.Root;
    }

    public NavigationNode GetNextDestination(int jumps = 1)
    {
        // Null when there is no real path or the step would run past its end; e.g. a path of 4 at
        // index 2 allows jumps = 1 but not 2.
        if (this.travelPath.Count < 2 || this.travelPath.Count <= this.travelPathIndex + jumps)
        {
            return null;
        }
        return this.travelPath[this.travelPathIndex + jumps];
    }

    public ShipInfo GetShipByID(int shipID)
    {
        foreach (ShipInfo i in this.ships)
        {
            if (i.ID == shipID)
            {
                return i;
            }
        }
        return null;
    }

    /// <summary>
    /// token method to check if fleet is departing to "outer space" - used to inform under which condition we can show the move path tracer
    /// </summary>
    public bool IsDepartingToDeepSpace()
    {
        // either over jump or interstellar, progress 0.
        if (!this.IsOrbiting()){
            return false;
        }
        NavigationNode next = this.GetNextDestination();
        if (next == null){
            return false;
        }
        if (this.TravelProgressInitial != 0f){
            return false;
        }
        // Deep space means an interstellar leg that is neither a black hole nor a jump gate
        // transfer, starting from orbit with no progress yet.
        return Fleet.IsInterstellarTravel(this.orbiting, next) && !Fleet.IsBlackHoleTravel(this.orbiting, next) && !Fleet.IsJumpGateTravel(this.orbiting, next);
    }

    public override String ToString()
    {
        String str = StringEnrichment.Format("{0} {1}({2})", this.owner.Name, Localization.Get().GetText("GLOBAL_FLEET"), this.ID);

        if (!this.IsOrbiting()){
            // Not orbiting is assumed to mean a destination is set; TravelDest null here would
            // throw.
            str = StringEnrichment.Format("{0} is in deep transit to {1}", str, this.TravelDest.ToString());
        }
        else if (this.IsDeparting()){
            str = StringEnrichment.Format("{0} is in {1} departing to {2}", str, this.orbiting.ToString(), this.TravelDest.ToString());
        }
        else {
            str = StringEnrichment.Format("{0} is stationed in {1}", str, this.orbiting.ToStringShort());
        }
        str = StringEnrichment.Format("{0}, ships={1}", str, this.ships.Count);

        return str;
    }

    // used to assign probe tracer based on radar
    public float GetDetectionDistance()
    {
        // aggregate the max value of all ships
        float val = 0f;
        // Takes the largest hull detection range among cached ships; an empty fleet gives 0.
        System.Collections.Generic.IEnumerator<ShipInfo> e = this.ships.GetEnumerator();
        while (e.MoveNext()){
            ShipInfo current = e.Current;
            if (current.Blueprint.hull.detectionRange > val){
                val = current.Blueprint.hull.detectionRange;
            }
        }

        return val;
    }

    public bool IsOrbitingValidSettlementForUpgrade()
    {
        return this.reference.IsOrbitingValidSettlementForUpgrade();
    }
}
