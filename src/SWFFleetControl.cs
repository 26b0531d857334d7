/*
 * Drives a Scaleform panel that lists the fleets at one place, the ships of the selected fleet,
 * that fleet's status and totals, and the order buttons it may use. Show packs five nested
 * FlashString structs plus an ownership flag, title, color and logo into one string and passes it
 * to the movie's "Initialize". Later selection changes rebuild only the affected structs and send
 * them through SetShips, SetFleetData and SetFleetActions. Building the action buttons fills
 * pushedActions, mappedActions and mappedCallbacks, which OnUpdate reads each frame to run the
 * matching public OnMouseUp method by reflection when its key or quick shortcut fires. Guided
 * tutorials lock parts of the panel by pruning those same maps, and every order handler acts on
 * selectedFleet and SelectedShips, so Show must run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using Backend.Fleets;
using Backend.Settlements;
using Backend.Galaxy;
using Backend.Diplomacy;
using Backend.Civilizations;
using Backend.Core;
using Scaleform;


/*
	SWFFleetControl - Script that can be attached to a Scaleform control that shows information about fleet and it production
*/

public class SWFFleetControl : SWFMovie {
                           
    /// <summary>
    /// Letters for fleet labels; FlashString_ParseFleetList uses the 26 entries as digits, so
    /// adding or removing entries changes every label past the first fleet.
    /// </summary>
    private string[] fleetNames = new string[] { "A", "B", "C", "D", "E", "F", "G", "H", "I", "J", "K", "L", "M", "N", "O", "P", "Q", "R", "S", "T", "U", "V", "W", "X", "Y", "Z"};
                             
	/// <summary>
	/// Same list instance that was passed to Show, not a copy; OnFleetButtonClicked indexes into it
	/// with the index the movie sends back.
	/// </summary>
	private List<VisualFleet> fleets;
	/// <summary>
	/// Null until the first Show; StartGuidedTutorial returns early while it is null.
	/// </summary>
	private VisualFleet selectedFleet = null;
	/// <summary>
	/// Ships ticked explicitly by the player; an empty list means the whole fleet (see
	/// SelectedShips). Null until Show runs.
	/// </summary>
	private List<ShipInfo> selectedShips;
    /// <summary>
    /// Set only in Show: true when the fleet orbits something that is not an Anomaly. It is sent
    /// with every ship entry.
    /// </summary>
    private bool canBeSplited = true;
    /// <summary>
    /// Set when a tutorial locks all actions; while true OnUpdate ignores hotkeys and quick
    /// shortcuts.
    /// </summary>
    private bool disableHotKeys;
    /// <summary>
    /// True between Show and Hide; OnUpdate does nothing while it is false.
    /// </summary>
    private bool visible;
    /// <summary>
    /// Falls back to the whole fleet when nothing is ticked. For example, with 0 of 5 ships ticked
    /// it returns all 5, so orders with no explicit selection apply to the fleet. Reading it before
    /// Show dereferences the still-null selectedShips.
    /// </summary>
    public List<ShipInfo> SelectedShips
    {
        get { return selectedShips.Count == 0 ? selectedFleet.Ships : selectedShips; }
    }

    /// <summary>
    /// Kept so that Show can reapply the tutorial locks after rebuilding the movie and the action
    /// maps.
    /// </summary>
    private MessageGuidedTutorial currentTutorial;

    /// <summary>
    /// Next free slot in enabledActions; reset to 0 by Hide and by each action rebuild.
    /// </summary>
    public int currentAction = 0;

    /// <summary>
    /// Pending order from a quick shortcut. OnUpdate treats it like a key press and resets it to
    /// NONE after it runs a matching mapped action.
    /// </summary>
    private GameInput.StrategyActions actionTriggered;

    /// <summary>
    /// Ids of every button sent in the latest action rebuild, enabled or not, in order; the
    /// tutorial uses it to decide which buttons to lock.
    /// </summary>
    private List<string> pushedActions = new List<string>();
    /// <summary>
    /// Action id to input, only for buttons that are enabled and have a defined input. The tutorial
    /// sets entries to NONE to mute them without removing them.
    /// </summary>
    private Dictionary<string, GameInput.StrategyActions> mappedActions = new Dictionary<string, GameInput.StrategyActions>();
    /// <summary>
    /// Action id to the name of the public, parameterless method that OnUpdate invokes by
    /// reflection.
    /// </summary>
    private Dictionary<string, string> mappedCallbacks = new Dictionary<string, string>();
    /// <summary>
    /// When non-empty, only these action ids respond to keys or shortcuts.
    /// </summary>
    private List<string> unlockedActions = new List<string>();

    /// <summary>
    /// State of up to seven action buttons in the order they were emitted: -1 empty, 0 disabled, 1
    /// enabled, 2 disabled attack, 3 enabled attack.
    /// </summary>
    public int[] enabledActions = new int[] { -1, -1, -1, -1, -1, -1, -1 };
    private StageGalaxyView stv;

    /// <summary>
    /// Uses the NoBorder scale mode for the movie.
    /// </summary>
    public SWFFleetControl(string swfPath): base(swfPath, Scaleform.ScaleModeType.SM_NoBorder) {
		Priority	= 	1;	// Priority 0 by default, takes inputs before other contols
	}
	                                  
	//
	// Mouse Management of children control
	//
	public override SWFMouseButton AcceptMouseEvents(){
		// Only the left button is accepted; OnUpdate also checks this against NONE before handling
		// keys.
		return SWFMouseButton.LEFT;
	}
	
	//
	// Mandatory callbacks
	//

	public override void OnAdded(UIState byState) {
		// Calls the base first so the control is registered before the stage and shortcuts are set
		// up.
		base.OnAdded(byState);
		stv = GameStage.Ref.GetStage<StageGalaxyView>();
        // Binds quick shortcut groups Three and Four to four fleet orders each. The lambdas only
        // set actionTriggered, so the order runs on the next OnUpdate through the same mapped path
        // as a key press, and only if that button is currently enabled and mapped. If nothing maps
        // to it, the value stays pending until OnRemoved or a later match.
        GameInput.Get().quickShortcuts.SetupShortcut(QuickShortcuts.Shortcut.Three, "FLEETS ORDERS", new QuickShortcuts.ShortCutAction(() => { TriggerThisAction(GameInput.StrategyActions.FLEET_ACTION_ATTACK); }, GameInput.StrategyActions.FLEET_ACTION_ATTACK.ToString()), new QuickShortcuts.ShortCutAction(() => { TriggerThisAction(GameInput.StrategyActions.FLEET_ACTION_GUARD); }, GameInput.StrategyActions.FLEET_ACTION_GUARD.ToString()), new QuickShortcuts.ShortCutAction(() => { TriggerThisAction(GameInput.StrategyActions.FLEET_ACTION_EXPLORE); }, GameInput.StrategyActions.FLEET_ACTION_EXPLORE.ToString()), new QuickShortcuts.ShortCutAction(() => { TriggerThisAction(GameInput.StrategyActions.FLEET_ACTION_COLONIZE); }, GameInput.StrategyActions.FLEET_ACTION_COLONIZE.ToString()));
        GameInput.Get().quickShortcuts.SetupShortcut(QuickShortcuts.Shortcut.Four, "FLEETS ORDERS", new QuickShortcuts.ShortCutAction(() => { TriggerThisAction(GameInput.StrategyActions.FLEET_ACTION_UPGRADE); }, GameInput.StrategyActions.FLEET_ACTION_UPGRADE.ToString()), new QuickShortcuts.ShortCutAction(() => { TriggerThisAction(GameInput.StrategyActions.FLEET_ACTION_SLEEP); }, GameInput.StrategyActions.FLEET_ACTION_SLEEP.ToString()), new QuickShortcuts.ShortCutAction(() => { TriggerThisAction(GameInput.StrategyActions.FLEET_ACTION_SKIP); }, GameInput.StrategyActions.FLEET_ACTION_SKIP.ToString()), new QuickShortcuts.ShortCutAction(() => { TriggerThisAction(GameInput.StrategyActions.FLEET_ACTION_SCRAP); }, GameInput.StrategyActions.FLEET_ACTION_SCRAP.ToString()));
        // Drops any ship tooltip left from an earlier showing so holding Ctrl does not bring back
        // a stale one.
        ucpTooltip = null;
    }

	public override void OnRemoved(UIState byState) {
		base.OnRemoved(byState);
        // Rebinds the same shortcut slots with null callbacks and the same action names, so the
        // shortcuts do nothing once the panel is removed.
        GameInput.Get().quickShortcuts.SetupShortcut(QuickShortcuts.Shortcut.Three, "FLEETS ORDERS", new QuickShortcuts.ShortCutAction(null, GameInput.StrategyActions.FLEET_ACTION_ATTACK.ToString()), new QuickShortcuts.ShortCutAction(null, GameInput.StrategyActions.FLEET_ACTION_GUARD.ToString()), new QuickShortcuts.ShortCutAction(null, GameInput.StrategyActions.FLEET_ACTION_EXPLORE.ToString()), new QuickShortcuts.ShortCutAction(null, GameInput.StrategyActions.FLEET_ACTION_COLONIZE.ToString()));
        GameInput.Get().quickShortcuts.SetupShortcut(QuickShortcuts.Shortcut.Four, "FLEETS ORDERS", new QuickShortcuts.ShortCutAction(null, GameInput.StrategyActions.FLEET_ACTION_UPGRADE.ToString()), new QuickShortcuts.ShortCutAction(null, GameInput.StrategyActions.FLEET_ACTION_SLEEP.ToString()), new QuickShortcuts.ShortCutAction(null, GameInput.StrategyActions.FLEET_ACTION_SKIP.ToString()), new QuickShortcuts.ShortCutAction(null, GameInput.StrategyActions.FLEET_ACTION_SCRAP.ToString()));
        // Discards a shortcut press that OnUpdate has not consumed yet.
        actionTriggered = GameInput.StrategyActions.NONE;
    }


    /// <summary>
    /// Entry point that rebuilds the whole panel. selectedShips may be null or empty, which means
    /// the whole fleet; isAnimating suppresses the action buttons.
    /// </summary>
    public void Show(List<VisualFleet> fleets, VisualFleet selectedFleet, List<ShipInfo> selectedShips = null,bool isAnimating=false) {
		// With no fleets, nothing is sent and the previous state and visibility stay unchanged.
		if (fleets == null || fleets.Count == 0) {
			ReportWarning("There is no fleets in the list of fleets to show. Unable to recover.");
			return;
		}
		
		// A null or foreign selection is replaced by the first fleet with a warning rather than
		// rejected, so the panel still opens.
		if (selectedFleet == null){ 
			ReportWarning("selectedFleet can't be null. Selecting first one but please check it.");
			selectedFleet = fleets[0];
		}
		
		if (fleets.Contains(selectedFleet) == false){
			ReportWarning("selectedFleet doesn't belong to the list of fleets to show. Selecting first one but please check it.");
			selectedFleet = fleets[0];
		}
		
		// Stored by reference, so later changes to the caller's list affect OnFleetButtonClicked
		// indexing.
		this.fleets = fleets;
		this.selectedFleet = selectedFleet;
		
        // init selected ships as all ships when "selectedShips" parameter is null or an empty list
        this.selectedShips = selectedShips == null ? new List<ShipInfo>() : new List<ShipInfo>(selectedShips);
        // Ships can be split only in orbit of a body that is not an Anomaly; a fleet in transit
        // has no Orbiting and gets false.
        canBeSplited = (selectedFleet.Orbiting != null && (!(selectedFleet.Orbiting is Backend.Galaxy.Anomaly)));

        // The movie's Initialize reads these five structs by position, so their order must not
        // change. The partial updates reuse the same helpers to keep the formats identical.
        FlashString.Clear();
		FlashString.PushStruct();		// Fleet List
		FlashString_ParseFleetList();
		FlashString.PopStruct();
		FlashString.PushStruct();		// Fleet Selection
		FlashString_ParseFleetSelection();
		FlashString.PopStruct();
		FlashString.PushStruct();		// Ship List
		FlashString_ParseShips();
		FlashString.PopStruct();
		FlashString.PushStruct();		// Selected Fleet Info
		FlashString_ParseSelectedFleetInfo();
		FlashString.PopStruct();
		FlashString.PushStruct();		// Fleet Actions
		// While animating, the actions struct holds only an empty string and the key maps are
		// cleared, so no hotkeys work until the next rebuild.
		FlashString_ParseFleetActions(isAnimating);
		FlashString.PopStruct();
		
		Civilization localCiv = Client.GetLocalPlayerCivilization();
		// Tells the movie whether the local player owns the fleet, which the movie can use to
		// enable interaction.
		FlashString.Append(selectedFleet.Owner == localCiv);			// As a boolean flag

		//new string stating the owner of fleet
		string fleetOwnerText = string.Empty;
		// Picks the title: guardian or monster wording for those civilization types, otherwise the
		// race name in singular wording for exactly one ship and plural wording for any other
		// count (for example, 3 ships → plural).
		if(selectedFleet.Owner is OrionCivilization) 
		{
			fleetOwnerText = Localization.Get().GetText(Localization.FE_FLEET_GUARDIAN);
		} 
		else if(selectedFleet.Owner is MonsterCivilization) 
		{
			fleetOwnerText = Localization.Get().GetText(Localization.FE_FLEET_SPACE_MONSTER);
		} 
		else if(selectedFleet.Ships.Count == 1) 
		{
			fleetOwnerText = Localization.Format(Localization.FE_FLEET_RACE_SINGULAR, new string[] {selectedFleet.Owner.race.Name});
		} 
		else 
		{
			fleetOwnerText = Localization.Format(Localization.FE_FLEET_RACE_PLURAL, new string[] {selectedFleet.Owner.race.Name});
		}

		// Upper-cased here so the movie receives the final display text.
		FlashString.Append(fleetOwnerText.ToUpper());				// Fleet title
		FlashString.Append(selectedFleet.Owner.race.color);			// Fleet color
		FlashString.Append(selectedFleet.Owner.race.logo);			// Fleet logo
		
		// Sends everything in one call; the movie needs this before SetShips, SetFleetData,
		// SetFleetActions or SetTutorialState mean anything.
		CallSWFMethod("Initialize", FlashString.ToString());
        visible = true;

        // Initialize resets the movie and the action maps were just rebuilt, so an active tutorial
        // has to be sent again to relock buttons and ships.
        if (currentTutorial != null)
        {
            StartGuidedTutorial(currentTutorial);
        }
    }

    /// <summary>
    /// Clears the button slot states so stale enabledActions values are not read while the panel is
    /// hidden.
    /// </summary>
    public void Hide() {
		CallSWFMethod("Hide");
        visible = false;
        currentAction = 0;
        for (int i = 0; i < enabledActions.Length; i++) { enabledActions[i] = -1; }
	}

    /// <summary>
    /// Runs every frame and handles the ship tooltip and the hotkeys for the action buttons.
    /// </summary>
    public override void OnUpdate()
    {
        base.OnUpdate();
        // Hotkeys work only while the panel is shown, accepts mouse input, and neither a tutorial
        // nor the base class has disabled input.
        if (visible && AcceptMouseEvents() != SWFMouseButton.NONE && !disableHotKeys && !inputDisabled)
        {
            if (ucpTooltip != null)
            {
                // The ship tooltip chosen in UCPShipInfo shows only while either Ctrl key is held
                // and hides as soon as it is released.
                if (!(Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)))
                { UIManager.Get().HideTooltip(this); }
                else
                { UIManager.Get().ShowTooltip(ucpTooltip, this, -1f); }
            }
            // A tutorial with focus actions fills unlockedActions; then only those ids may fire.
            bool localBool = unlockedActions.Count > 0;
            // Only the first matching entry runs per frame because of the break below; entries
            // muted to NONE are skipped.
            foreach (KeyValuePair<string, GameInput.StrategyActions> pair in mappedActions)
            {
                if (pair.Value == GameInput.StrategyActions.NONE) { continue; }
                if (GameInput.Get().GetActionDown(pair.Value) || pair.Value == actionTriggered)
                {
                    // A locked id is skipped rather than breaking out, so a later unlocked match
                    // can still run in the same frame.
                    if (localBool && !(unlockedActions.Contains(pair.Key))) { continue; }
                    // Type.GetMethod(string) finds only public methods, so every callback name
                    // must be a public parameterless method of this class. The pending shortcut is
                    // consumed only after a callback actually runs.
                    typeof(SWFFleetControl).GetMethod(mappedCallbacks[pair.Key]).Invoke(this, new object[] { }); if (actionTriggered != GameInput.StrategyActions.NONE) { actionTriggered = GameInput.StrategyActions.NONE; }
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Called from the quick shortcut lambdas; the order itself runs in the next OnUpdate.
    /// </summary>
    public void TriggerThisAction(GameInput.StrategyActions strategyAction)
    {
      
      actionTriggered = strategyAction;
    }

    /// <summary>
    /// Sends two structs to "SetTutorialState": the first lists what to lock (tab group, action
    /// group or single buttons, ship group or single ship IDs), the second describes the tutorial
    /// stage and key help.
    /// </summary>
    public void StartGuidedTutorial(MessageGuidedTutorial info)
    {
        MessageGuidedTutorial.FleetControlLockStatus status = info.fleetControlStatus;
        // Without a selected fleet nothing is sent and the tutorial is not stored, so a later Show
        // will not reapply it.
        if (selectedFleet == null) { return; }
        FlashString.Clear();
        FlashString.PushStruct();
        if (status.lockTabs) { FlashString.Append("tabs"); }
        // Locking all actions also turns off hotkeys. Otherwise every pushed button not named in
        // lockFocusActions is locked in the movie and muted by mapping it to NONE, and
        // unlockedActions restricts hotkeys to the focus list.
        if (status.lockActions) { FlashString.Append("fleetActions"); disableHotKeys = true; } else { unlockedActions = new List<string>(status.lockFocusActions); foreach (string action in pushedActions) { if (!(status.lockFocusActions.Contains(action))) { mappedActions[action] = GameInput.StrategyActions.NONE; FlashString.Append(action); } } }
        // Either the whole ship list is locked, or each ship ID is locked except the first ship
        // that can auto-explore when lockFocusShipScout is set. For example, with scout, frigate
        // and scout, only the first scout stays free.
        if (status.lockShipSelection) { FlashString.Append("ships"); }
        else { bool focusScoutFound = false; foreach (ShipInfo ship in selectedFleet.Ships) { if (status.lockFocusShipScout && ship.Blueprint.CanAutoExplore() && !focusScoutFound) { focusScoutFound = true; continue; } FlashString.Append("" + ship.ID); } }
        FlashString.PopStruct();
        FlashString.PushStruct();
        FlashString.Append(status.lockActions ? "stage_1" : "stage_2");
        // False only when both actions and ship selection are locked.
        FlashString.Append(!(status.lockActions && status.lockShipSelection));
        FlashString.PushStruct();
        FlashString.Append(status.lockActions ? "scoutShip" : "skipBtn"); // skip btn and scoutship are internally the same thing
        FlashString.Append(3);
        FlashString.Append(info.keyHelpTitle);
        FlashString.Append(info.keyHelpDescription);
        FlashString.PopStruct();
        FlashString.PopStruct();
        CallSWFMethod("SetTutorialState", FlashString.ToString());
        // Stored after sending so that Show can send it again after a rebuild.
        currentTutorial = info;
    }

    /// <summary>
    /// Clears the tutorial state and tells the movie to drop its locks. Actions muted to NONE stay
    /// muted until the next FlashString_ParseFleetActions rebuild.
    /// </summary>
    public void DisableGuidedTutorial()
    {
        currentTutorial = null;
        disableHotKeys = false;
        unlockedActions.Clear();
        CallSWFMethod("DisabledTutorial");
    }

    // Parse info of fleets
    private void FlashString_ParseFleetList() {
        string fleetText = Localization.Get().GetText(Localization.GLOBAL_FLEET);
        for (int i = 0; i < fleets.Count; i++) {
            FlashString.PushStruct();
            FlashString.Append(i);

            // Prepare label with letters indicating the fleet 
            StringBuilder fleetLabel = new StringBuilder();
            fleetLabel.Append(fleetText);
            fleetLabel.Append(" ");

            for (int j = 0; j < i / fleetNames.Length; j++) {
                fleetLabel.Append(fleetNames[j]);
            }
            fleetLabel.Append(fleetNames[i % fleetNames.Length]);

            FlashString.Append(fleetLabel.ToString());
            FlashString.PopStruct();
        }
        
		// An empty entry follows the per-fleet structs, the same pattern used after the ship and
		// action lists.
		FlashString.Append("");
	}

    // Parse info of selected Fleet
    private void FlashString_ParseFleetSelection() {
		// Position of the selected fleet in the list; Show guarantees it is present.
		FlashString.Append( fleets.IndexOf(selectedFleet) );
	}

    // Parse a list of ships of a selected fleet
    private void FlashString_ParseShips()
    {
        // Sorts a copy so the fleet's own ship list keeps its order.
        List<ShipInfo> shipList = new List<ShipInfo>();
        shipList.AddRange(selectedFleet.Ships);
        // The comparator orders ships by higher hull class first, then by name ascending, then
        // ships with a leader before those without, then by higher hull integrity first. List.Sort
        // is not stable, so ships equal on all four keys may come out in any order.
        shipList.Sort(delegate (ShipInfo m1, ShipInfo m2) {
            //first sort by class
           if (m1.Blueprint.hull.hullClass < m2.Blueprint.hull.hullClass) {
                return 1;
            } else if (m1.Blueprint.hull.hullClass > m2.Blueprint.hull.hullClass) {
                return -1;
            }

            //then sort by ship name (to order in activity log and star map)
            int strCompare = m1.Name.CompareTo(m2.Name);
            if (strCompare != 0) {
                return strCompare;
            }
            // strCompare is reused here as m1's leader flag (1 if it has a leader) and leaderCount
            // as m2's. When only m2 has a leader, 0 < 1 returns 1 and m2 sorts first.
            strCompare = 0;
            int leaderCount = 0;
            if (m1.Leader != null) {
                strCompare = 1;
            }
            if (m2.Leader != null) {
                leaderCount = 1;
            }
            if (strCompare < leaderCount) {
                return 1;
            }
            else if (strCompare > leaderCount) {
                return -1;
            }

            //if they have same name, sort with the damage they have (reversed due to how the star map handles these items)
            if (m1.HullIntegrity < m2.HullIntegrity) {
                return 1;
            } else if (m1.HullIntegrity > m2.HullIntegrity) {
                return -1;
            }

            return 0;
        });
        for (int i = 0; i < shipList.Count; i++)
        {
            ShipInfo ship = shipList[i];
            FlashString.PushStruct();
            FlashString.Append(ship.ID);
            FlashString.Append(ship.Name);
            // Each ship uses the fleet owner's race color and the fleet's state name, not values
            // of its own.
            FlashString.Append(selectedFleet.Owner.race.color);
            FlashString.Append(ship.GetIcon());
            FlashString.Append(selectedFleet.GetFleetStateName());
            FlashString.Append(ship.Blueprint.hull.flagType);
            FlashString.Append(ship.HasMovementsLeft());
            // With an empty selection every ship shows as unticked, even though orders then apply
            // to the whole fleet.
            FlashString.Append(selectedShips.Count == 0 ? false : selectedShips.Contains(ship));
            FlashString.Append(ship.HullIntegrity);
            FlashString.Append(canBeSplited);
            // The leader flag is set only when the ship has a leader who is not travelling.
            FlashString.Append(ship.HasLeader() && !ship.Leader.IsTravelling);
            FlashString.PopStruct();
        }
            
        FlashString.Append("");
	}

    // Parse information of the selected fleet 
    private void FlashString_ParseSelectedFleetInfo()
    {
        Civilization localCiv = Client.GetLocalPlayerCivilization();

        // Provides context of the destination or status
        if (selectedFleet.TravelFinalDest == null)
        { 
            if (selectedFleet.CheckStatus(FleetStatus.Sleep))
            {
                FlashString.Append(Localization.FE_SLEEPING );
            }
            else if (selectedFleet.CheckStatus(FleetStatus.Skipping))
            {
                FlashString.Append( Localization.FE_SKIPPED );
            }
            else if (selectedFleet.CheckStatus(FleetStatus.Working))
            {
                FlashString.Append( Localization.FE_WORKING );
            }
            else if (selectedFleet.CheckStatus(FleetStatus.Guard))
            {
                FlashString.Append( Localization.FE_GUARDING );
            }
            else if (!selectedFleet.CanMove() )
            {
                FlashString.Append( Localization.FE_NO_MOVES );
            } 
            else
            {
                FlashString.Append( Localization.FE_READY );
            }                  
        }
        else
        {
            // The owner sees the fleet's final destination; for any other civilization only the
            // next hop, TravelDest, is used.
            NavigationNode dstNode = (selectedFleet.Owner.ID == localCiv.ID) ? selectedFleet.TravelFinalDest : selectedFleet.TravelDest;

            // If destination is a warpgate, show its star instead
            if (dstNode is Warpgate)
            {
                // Hide inaccessible destinations (devided empires) to meet the design specification, section "Inter-Stellar Travel"
                if (localCiv.IsStarNameKnown(dstNode.Root as Star))
                {
                    dstNode = dstNode.Root;
                }
                else
                {
                    dstNode = null; // To make sure we don't show name of destination
                }
            }

            // Hide inaccessible destinations (devided empires) to meet the design specification, section "Inter-Stellar Travel"
            else if ((dstNode is Planet) && (!localCiv.IsPlanetVisited(dstNode as Planet)))
            {
                dstNode = null; // To make sure we don't show name of destination
            }

            string travelingText = Localization.Get().GetText( Localization.FE_TRAVELLING_TO);
            string unknownText = Localization.Get().GetText( Localization.FE_UNKNOWN);
            // Produces the localized travelling text, a space, then either the destination name or
            // the unknown text.
            FlashString.Append(travelingText + " " + (dstNode == null ? unknownText : dstNode.Name));
        }
        
        // Totals are built from SelectedShips, so they describe the ticked subset or, when nothing
        // is ticked, the whole fleet.
        List<ShipBlueprint> shipBlueprints = FleetHelper.ExtractBlueprints(SelectedShips);
        
        List<ShipBlueprint> militaryShips = FleetHelper.CollectWithProperty(shipBlueprints, ShipBlueprint.Property.MILITARY);
        List<ShipBlueprint> invadeShips = FleetHelper.CollectWithProperty(shipBlueprints, ShipBlueprint.Property.INVADE);

        float firepower = FleetCombatHelper.GetBlueprintsMilitaryFirepower(shipBlueprints);
        int bombs = FleetCombatHelper.GetBombsCount(shipBlueprints, ColonyAttackType.AnyBomb);
        int infantryCapacity = 0;
        foreach(ShipBlueprint bp in invadeShips) {
            // Capacity is computed by the local civilization even when the fleet belongs to
            // someone else.
            infantryCapacity += localCiv.GetTransportInfantryCapacity(bp);
        }

        int attackRating = 0;
        int defenseRating = 0;
        foreach(ShipBlueprint bp in shipBlueprints) {
            // Each rating is truncated to an int before it is summed, so two ships rated 2.6 give
            // 4, not 5. Firepower, by contrast, is truncated once after summing.
            attackRating += (int) bp.GetAttackRating(null, null);
            defenseRating += (int) bp.GetDefenseRating();
        }

        FlashString.Append((int) firepower);           // Firepower
        // Non-military count is the total blueprint count minus the military ones; for example, 5
        // ships with 3 military gives 2.
        FlashString.Append(shipBlueprints.Count - militaryShips.Count);           // Non-military Count
        FlashString.Append(militaryShips.Count);           // Military Count
        FlashString.Append(bombs);         // Bombs Count
        FlashString.Append(infantryCapacity);     // Infantry Capacity
        FlashString.Append(attackRating);       // Total Attack Rating
        FlashString.Append(defenseRating);      // Total Defence Rating
    }


    /// <summary>
    /// Writes one struct of icon name, count and tooltip in that order.
    /// </summary>
    private void FlashString_ParseFleetInfoIcon(string icon, int count, string tooltip )
	{
        FlashString.PushStruct();
        FlashString.Append(icon);
		FlashString.Append(count);
		FlashString.Append(tooltip);
        FlashString.PopStruct();
    }

    // Parse information of the selected fleet 
    private void FlashString_ParseFleetActions(bool isAnimating)
    {
        SWFFleetControl self = this;
      

        bool localPlayerOwnsSelectedFleet = Client.GetLocalCivilizationID() == selectedFleet.Owner.ID;
        bool canSplit = SelectedShips.Count == selectedFleet.Ships.Count;
        // Any selected ship that has already moved disables the black-hole travel and skip orders
        // for the whole selection.
        bool canPerformAction = !FleetHelper.HasAnyStatusFlag(SelectedShips, FleetStatus.AlreadyMoved);
        bool hasTravelDest = selectedFleet.HasTravelDestination;
        List<ShipBlueprint> shipBlueprints = FleetHelper.ExtractBlueprints(SelectedShips);

        // Attack requires local ownership and at least one ship with bombard, attack or invade.
        // Engaging combat also needs the node check below.
        bool canAttack = localPlayerOwnsSelectedFleet && FleetHelper.HasAnyWithProperty(shipBlueprints, ShipBlueprint.Property.BOMBARD | ShipBlueprint.Property.ATTACK | ShipBlueprint.Property.INVADE);
        bool hasMilitaryShips = localPlayerOwnsSelectedFleet && FleetHelper.HasAnyWithProperty(shipBlueprints, ShipBlueprint.Property.ATTACK);

        bool canEngageCombat = canAttack && FleetHelper.HasActionEngageCombatAtNode(selectedFleet.Owner, selectedFleet.Orbiting, shipBlueprints, FleetHelper.CollectStatusFlagsAll(SelectedShips));
        bool hasStatusGuard = FleetHelper.HasAnyStatusFlag(SelectedShips, FleetStatus.Guard);
        bool canGuard = FleetHelper.HasActionGuard(selectedFleet.Owner, selectedFleet.Orbiting);

        bool showUnguard = localPlayerOwnsSelectedFleet && hasStatusGuard;
        bool showGuard = localPlayerOwnsSelectedFleet && !hasStatusGuard;

        // Block and blockade need a ship with the attack property and a node that allows them.
        // Each shows as "block" or "blockade" when not guarding and as a disengage button when
        // already guarding.
        bool canBlock = hasMilitaryShips && FleetHelper.HasActionBlockAtNode(selectedFleet.Owner, selectedFleet.Orbiting);
        bool showBlock = canBlock && !hasStatusGuard;
        bool showUnblock = canBlock && hasStatusGuard;

        bool canBlockade = hasMilitaryShips && FleetHelper.HasActionBlockadeAtNode(selectedFleet.Owner, selectedFleet.Orbiting);
        bool showBlockade = canBlockade && !hasStatusGuard;
        bool showUnblockade = canBlockade && hasStatusGuard;

        // Plain guard applies only when neither block nor blockade is possible at the node.
        bool showGuard2 = localPlayerOwnsSelectedFleet && !canBlock && !canBlockade && FleetHelper.HasActionGuard(selectedFleet.Owner, selectedFleet.Orbiting);
        bool showUnguard2 = showGuard2 && hasStatusGuard;
        bool showGuard3 = showGuard2 && !hasStatusGuard;

        bool canTravel = localPlayerOwnsSelectedFleet;
        // showTravel enables the sleep button: the fleet must have a sleep turn action and not be
        // in inter-stellar travel.
        bool showTravel = canTravel && selectedFleet.HasTurnActionSleep() && !selectedFleet.IsInInterStellarTravel();

        bool canTravelThroughABH = localPlayerOwnsSelectedFleet && FleetHelper.HasActionTravelThroughBlackHole(selectedFleet.Orbiting);
        bool showTravelThroughABH = canTravelThroughABH && canPerformAction;

        bool isFleetSleeping = selectedFleet.CheckStatus(FleetStatus.Sleep);
        bool isFleetSkipped = selectedFleet.CheckStatus(FleetStatus.Skipping);

        bool canHaveTheRestOfTheMove = localPlayerOwnsSelectedFleet;
        // Skip is enabled only for an owned, unmoved, idle fleet that has no destination, is not
        // skipping, sleeping or guarding, and is not in inter-stellar travel.
        bool showSkipOrWait = localPlayerOwnsSelectedFleet && canPerformAction && !hasTravelDest && !isFleetSkipped && !isFleetSleeping && !hasStatusGuard
            && !selectedFleet.IsInInterStellarTravel();

        bool canColonize = localPlayerOwnsSelectedFleet && FleetHelper.HasAnyWithProperty(shipBlueprints, ShipBlueprint.Property.COLONIZE);
        bool showColonize = canColonize && FleetHelper.HasActionColonizeAtNode(selectedFleet.Owner, selectedFleet.Orbiting, shipBlueprints);
       

        bool hasWorker = localPlayerOwnsSelectedFleet && FleetHelper.HasAnyWithProperty(shipBlueprints, ShipBlueprint.Property.BUILD);

        bool showBuild = hasWorker && FleetHelper.HasActionBuildAtNode(selectedFleet.Owner, selectedFleet.Orbiting, shipBlueprints);

        bool hasTransport = localPlayerOwnsSelectedFleet && FleetHelper.HasAnyWithProperty(shipBlueprints, ShipBlueprint.Property.POPULATE);

        bool showUnload = hasTransport && FleetHelper.HasActionUnshipPopulationAtNode(selectedFleet.Owner, selectedFleet.Orbiting, shipBlueprints);

        bool explored = Client.GetLocalPlayerCivilization().HasExploredEverything();     
        bool hasScout = localPlayerOwnsSelectedFleet && FleetHelper.HasAnyWithProperty(shipBlueprints, ShipBlueprint.Property.AUTOEXPLORE);
        bool showAutoExplore = hasScout && !explored;

        // Upgrade is shown when any selected blueprint has a newer version and enabled only when
        // orbiting a settlement valid for upgrades.
        bool hasBlueprintsToUpgrade = localPlayerOwnsSelectedFleet && shipBlueprints.Any(b => { return b.blueprintUpgradedBy != null; });
        bool canPerformUpgrades = hasBlueprintsToUpgrade && selectedFleet.IsOrbitingValidSettlementForUpgrade();

        // Show Scrap button only if there is any ship and the local player owns the fleets
        List<Backend.Fleets.Ship> selectedShipRefs = SelectedShips.Select(s => s.Reference).ToList();
        bool isAnyShip = localPlayerOwnsSelectedFleet && (selectedShipRefs.Count > 0);
        // Scrap is enabled only when every selected ship shares the first ship's blueprint. For
        // example, 3 selected with 2 sharing the first blueprint gives 2 ≠ 3, so scrap stays
        // disabled. isAnyShip short-circuits the [0] access when nothing is selected.
        bool allSelectedShips = isAnyShip && (FleetHelper.GetShipsCountByBlueprint(selectedShipRefs[0].blueprint, selectedShipRefs) == selectedShipRefs.Count);

        bool hasAntaranPortal = localPlayerOwnsSelectedFleet && FleetHelper.HasActionTravelThroughAntaranPortal(selectedFleet.Orbiting);
        // The Antaran portal button is enabled only while the Antaran victory condition is active
        // and a selected ship has the attack property.
        bool canTravelThroughAntarans = hasAntaranPortal && Client.GetUniverse().IsVictoryConditionActive(Universe.VictoryType.Antarans) && FleetHelper.HasAnyWithProperty(shipBlueprints, ShipBlueprint.Property.ATTACK);

        // The maps are cleared before the animation check, so during an animation every hotkey is
        // off.
        pushedActions.Clear();
        mappedActions.Clear();
        mappedCallbacks.Clear();

        if (isAnimating) {
            FlashString.Append("");
            return;
        }

        bool showUnguard4 = showUnguard2;
        // A guard button that is shown but disabled when none of the other guard forms applies.
        bool showGuardRally = showGuard && !showGuard2 && !canBlock && !canBlockade;
        // Slots are reassigned from zero because buttons are emitted fresh on every rebuild.
        currentAction = 0;
        for (int i = 0; i < enabledActions.Length; i++) { enabledActions[i] = -1; }
        // This order sets both the on-screen button order and the enabledActions slot order; only
        // the first seven buttons that are emitted get a slot.
        FlashString_ParseFleetActionButton("attack", "OnMouseUpEngageCombat", canAttack, canEngageCombat);
        FlashString_ParseFleetActionButton("explore", "OnMouseUpAutoExplore", hasScout, showAutoExplore);
        FlashString_ParseFleetActionButton("travel", "OnMouseUpTravel", canTravelThroughABH, showTravelThroughABH);
        FlashString_ParseFleetActionButton("travel", "OnMouseUpTravelAntaranPortal", hasAntaranPortal, canTravelThroughAntarans);
        FlashString_ParseFleetActionButton("colonize", "OnMouseUpColonize", canColonize, showColonize);
        FlashString_ParseFleetActionButton("build", "OnMouseUpBuild", hasWorker, showBuild);
        FlashString_ParseFleetActionButton("unload", "OnMouseUpUnload", hasTransport, showUnload);
        // For these five calls the show flag is passed as availability and enabled is true, so the
        // buttons appear only when they apply and are always enabled.
        FlashString_ParseFleetActionButton("block", "OnMouseUpGuard", canBlock && showBlock, true);
        FlashString_ParseFleetActionButton("blockade", "OnMouseUpGuard", canBlockade && showBlockade, true);
        FlashString_ParseFleetActionButton("guard", "OnMouseUpGuard", showGuard2 && showGuard3, true);
        FlashString_ParseFleetActionButton("unguard", "OnMouseUpUnguard", showUnguard4, true);
        FlashString_ParseFleetActionButton("disengage", "OnMouseUpUnguard", showUnblock || showUnblockade, true); 
        // Passing false for enabled makes this guard button appear greyed out with the unavailable
        // suffix.
        FlashString_ParseFleetActionButton("guard", "OnMouseUpGuard", showGuardRally, false);
        bool showrallyButton = localPlayerOwnsSelectedFleet;
        // Route 3 accepts either the remembered fleet destination or the remembered planet
        // destination.
        if (!self.validRallyPoint(3)) { showrallyButton = false; }
        FlashString_ParseFleetActionButton("rally", "OnMouseUpRally", canHaveTheRestOfTheMove, showrallyButton); 
        FlashString_ParseFleetActionButton("skip", "OnMouseUpSkip", canHaveTheRestOfTheMove, showSkipOrWait);
        FlashString_ParseFleetActionButton("upgrade", "OnMouseUpUpgrade", hasBlueprintsToUpgrade, canPerformUpgrades);
        FlashString_ParseFleetActionButton("sleep", "OnMouseUpSleep", localPlayerOwnsSelectedFleet, showTravel);
        FlashString_ParseFleetActionButton("scrap", "OnMouseUpScrap", isAnyShip, allSelectedShips);
        FlashString.Append("");
        // Reapplies the galaxy keyboard scheme now that the action hotkeys have changed.
        UIManager.Get().GetState<UIStateGalaxy>().ApplyKeyboardSchemeEx();
    }

    /// <summary>
    /// Adds one button struct: id, icon, callback name, separator, enabled flag, tooltip. Buttons
    /// that are unavailable, or whose id is not in FLEET_ACTIONS, are skipped entirely and get no
    /// slot or hotkey.
    /// </summary>
    private void FlashString_ParseFleetActionButton(string actionID, string callback, bool available, bool enabled)
    {
        if (!available) { return; }
        if (!(StageGalaxyView.FLEET_ACTIONS.ContainsKey(actionID))) { return; }
        StageGalaxyView.FleetActionInfo actionInfo = StageGalaxyView.FLEET_ACTIONS[actionID];

        if (currentAction < enabledActions.Length)
        {
            // Attack uses its own pair of slot values, 3 or 2, so it can be told apart from the
            // others' 1 or 0.
            if (actionID == "attack") { enabledActions[currentAction++] = enabled ? 3 : 2; } else { enabledActions[currentAction++] = enabled ? 1 : 0; }
        }
        pushedActions.Add(actionID);
        GameInput.StrategyActions localInput = GameInput.StrategyActions.NONE;
        // Enum.IsDefined matches the name case-sensitively, so an input string that differs only
        // in case is reported as undefined and leaves the button without a hotkey.
        if (Enum.IsDefined(typeof(GameInput.StrategyActions), actionInfo.input)) { localInput = (GameInput.StrategyActions) Enum.Parse(typeof(GameInput.StrategyActions), actionInfo.input, true); } else { Debug.LogWarning(actionInfo.input + " isn't defined in GameInput.StrategyActions"); }
        string tooltip = Localization.Get().GetText(actionInfo.tooltip);
        // Enabled buttons with a key get the bound key in parentheses; upper-casing happens after
        // that but before the unavailable suffix, so the suffix keeps its localized case.
        if (enabled && localInput != GameInput.StrategyActions.NONE) { tooltip += string.Format(" ({0})", GameInput.Get().strategyActionMapping[localInput].ToString()); }
        tooltip = tooltip.ToUpper();
        // Only enabled buttons with a defined input get a hotkey and a callback.
        if(enabled && localInput != GameInput.StrategyActions.NONE) { mappedActions.Add(actionID, localInput); mappedCallbacks.Add(actionID, callback); }
        if(!enabled) { tooltip += ": "+ Localization.Get().GetText(Localization.FE_UNAVAILABLE_ACTION); }
        FlashString.PushStruct();
        FlashString.Append(actionID);
        FlashString.Append(actionInfo.icon);
        FlashString.Append(callback);
        FlashString.Append(actionInfo.separator);
        FlashString.Append(enabled);
        FlashString.Append(tooltip);
        FlashString.PopStruct();
    }
	
	//
	// ACTIONS
	//
	public void SendSelectedShip(int shipID, bool isAdded) {
        ShipInfo shipToAdd = FleetHelper.GetShipByID(selectedFleet.Ships, shipID);

        if (shipToAdd != null) {
            if (isAdded) {
                if (selectedShips.Contains(shipToAdd)) {
                    Debug.LogWarning("SWFFleetControl: Adding a ship id that already in the list.");
                } else {
                    selectedShips.Add(shipToAdd);
                }
            } else {
                if (!selectedShips.Contains(shipToAdd)) {
                    Debug.LogWarning("SWFFleetControl: Removing a ship id that already are missing in the list.");
                } else {
                    selectedShips.Remove(shipToAdd);
                }
            }

            // Update necessary content: "FleetData" and "FleetActions"
            FlashString.Clear();
            FlashString_ParseSelectedFleetInfo();
            CallSWFMethod("SetFleetData", FlashString.ToString());

            FlashString.Clear();
            FlashString_ParseFleetActions(false);
            CallSWFMethod("SetFleetActions", FlashString.ToString());
            
            // Lets other systems react to the new selection; the list passed is the live field.
            VelnotoGame.Get().DispatchMessage(new MessageSelectedShipsChanged(selectedShips, selectedFleet));
        }
    }

    /// <summary>
    /// Tooltip for the ship under the pointer; OnUpdate shows it only while Ctrl is held.
    /// </summary>
    private TooltipDataBase ucpTooltip;
    /// <summary>
    /// A nonzero action stores the tooltip for shipID; zero hides it and clears it.
    /// </summary>
    public void UCPShipInfo(int shipID, int action)
    { 
       if(action != 0) {
            ShipInfo ship = FleetHelper.GetShipByID(selectedFleet.Ships, shipID);

            ucpTooltip = TooltipGenerator.Get().GetTooltip(TooltipGenerator.SHIP_INFO_TITLE, ship);
        }
       else
        {
            UIManager.Get().HideTooltip(this);
            ucpTooltip = null;
        }
    }

	/// <summary>
	/// Emptying the list makes orders apply to the whole fleet again.
	/// </summary>
	public void ClearShipList() {
		selectedShips.Clear();
	}
	
	
	/// <summary>
	/// index is the position the movie received from FlashString_ParseFleetList. canBeSplited is
	/// not recomputed here, so it keeps the value set in Show.
	/// </summary>
	public void OnFleetButtonClicked(int index) {
		selectedFleet	= fleets[index];
		
		// Cleared first so the new fleet's ships, totals and actions all describe the whole new
		// fleet.
		ClearShipList();	// Reset the list of selected ships

		FlashString.Clear();
		FlashString_ParseShips();
		CallSWFMethod("SetShips", FlashString.ToString());
		
		FlashString.Clear();
		FlashString_ParseSelectedFleetInfo();
		CallSWFMethod("SetFleetData", FlashString.ToString());
		
		FlashString.Clear();
		FlashString_ParseFleetActions(false);
		CallSWFMethod("SetFleetActions", FlashString.ToString());

        // Announces the newly focused fleet after the panel is updated.
        Client.Get().DispatchMessage(new MessageUIFleetFocused(selectedFleet));
    }
	
	/// <summary>
	/// Attack does not act directly; it puts the galaxy view into the pick-target state.
	/// </summary>
	public void OnMouseUpEngageCombat() {
        Client.Get().DispatchMessage(new MessageOnFleetAction(StageGalaxyView.State.PickToAttack, selectedFleet));
        AudioManager.Ref.Play("STARMAP_ACTION");
    }

    public void OnMouseUpSkip() {
		// Applies the order to SelectedShips, then tells the view so it can update the fleet's
		// display.
		selectedFleet.DoTurnActionSkip(SelectedShips);
        GameStage.Ref.GetStage<StageGalaxyView>().OnUserActionAppliedOnFleet(selectedFleet, StageGalaxyView.FleetAction.Skip);
        AudioManager.Ref.Play("STARMAP_ACTION");
    }
	
	public void OnMouseUpSleep() {
		selectedFleet.DoTurnActionSleep(SelectedShips);
        GameStage.Ref.GetStage<StageGalaxyView>().OnUserActionAppliedOnFleet(selectedFleet, StageGalaxyView.FleetAction.Sleep);
        AudioManager.Ref.Play("STARMAP_ACTION");
    }

    public void OnMouseUpBuild() {
        AudioManager.Ref.Play("STARMAP_ACTION");
        // Building always starts a new project through the build popup.
        BuildNew(null);
    }

    /// <summary>
    /// The parameter's type decides the key passed and whether it counts as a structure (true) or a
    /// project (false). Any other type still reports Work to the view.
    /// </summary>
    private void ContinueWork(object parameter) {
        if(parameter is ColonyProject) {
            selectedFleet.DoTurnActionContinueBuildWork((parameter as ColonyProject).key, false);
        } else if(parameter is ColonyStructureType) {
            selectedFleet.DoTurnActionContinueBuildWork((parameter as ColonyStructureType).key, true );
        }
        GameStage.Ref.GetStage<StageGalaxyView>().OnUserActionAppliedOnFleet(selectedFleet, StageGalaxyView.FleetAction.Work);
    }

    private void BuildNew(object parameter)
    {
        // Without a worker ship only a warning is logged and no popup opens.
        Backend.Fleets.Ship ship = selectedFleet.GetWorkerShip();
        if (ship == null) 
        { 
            Debug.LogWarning("Worker ship not found in selected fleet. Probably caused by OnGoing movement and future MergeFleet"); return;
        }

        // The popup state must be pushed before it can be fetched and opened; the fleet is then
        // unselected.
        UIManager.Get().PushState<UIStateBuildPopup>();
        UIManager.Get().GetState<UIStateBuildPopup>().OpenPopup(ship);
        GameStage.Ref.GetStage<StageGalaxyView>().UnselectFleet();
    }
	
	public void OnMouseUpUnload() {		
		// Requires an orbited settlement. A full colony only gets an explanatory popup and nothing
		// is unloaded.
		if( selectedFleet != null && selectedFleet.Orbiting != null && selectedFleet.Orbiting.GetSettlement() != null){
			Colony colony = selectedFleet.Orbiting.GetSettlement() as Colony;
			if (colony.Population == colony.MaxPopulation){
                UIManager.Get().ShowPopup( Localization.Get().GetText( "NODE_DEVELOPMENT_INVALID_UNLOAD_TITLE"), 
                                           Localization.Format( "NODE_DEVELOPMENT_INVALID_UNLOAD_DESCRIPTION", new string[]{colony.Placement.Name}), 
                                           new ButtonData[]{ new ButtonData(Localization.Get().GetText( "POPUP_CONTINUE_BUTTON"), "Continue")});
			} else {
				// With nothing ticked the whole fleet unloads; otherwise each ticked ship unloads
				// separately.
				if (selectedShips.Count == 0) {// Unshipping for fleet without ships selected
					selectedFleet.DoTurnActionUnshipPopulation();
				} else {// Unshipping for only selected ships
					foreach (ShipInfo ship in selectedShips) {
						selectedFleet.DoTurnActionUnshipPopulationWithShip(ship.Reference);
					}
				}
                AudioManager.Ref.Play("STARMAP_ACTION");
                GameStage.Ref.GetStage<StageGalaxyView>().OnUserActionAppliedOnFleet(selectedFleet, StageGalaxyView.FleetAction.Unload);
            }
        }
	}

    /// <summary>
    /// Assumes the fleet orbits a CelestialBody.
    /// </summary>
    public void OnMouseUpGuard() {
        CelestialBody orbiting = ((CelestialBody)selectedFleet.Orbiting);
        bool isBlockade = false;
        if(orbiting.Settlement != null) {
            isBlockade = FleetHelper.HasAnyWithProperty(SelectedShips, ShipBlueprint.Property.ATTACK);
            Civilization local = Client.GetLocalPlayerCivilization();
            Civilization victim = orbiting.Settlement.Owner;
            // A blockade path applies only to a settlement owned by another civilization, when a
            // selected ship has the attack property and blockade is possible there; any other case
            // guards directly.
            if(victim.ID != local.ID && isBlockade && FleetHelper.HasActionBlockadeAtNode(local, orbiting)) {
                BlockadingForeignSettlement( orbiting, victim );
            } else {
                DoGuardAction(null);
            }
        } else {
            DoGuardAction(null);
        }
    }

    public void OnMouseUpUnguard() {
        // Reports FleetAction.Guard to the view after lifting the block.
        DoUnguardAction();
        GameStage.Ref.GetStage<StageGalaxyView>().OnUserActionAppliedOnFleet(selectedFleet, StageGalaxyView.FleetAction.Guard);
        AudioManager.Ref.Play("STARMAP_ACTION");
    }

    public void OnMouseUpAutoExplore() {
        // Works as a toggle: if any selected ship is already auto-exploring, it is turned off for
        // all selected ships, otherwise turned on. The view is told only when turning it on.
        bool autoExplore = FleetHelper.HasAnyStatusFlag(SelectedShips, FleetStatus.AutoExplore);
        selectedFleet.DoTurnActionAutoExplore(SelectedShips, !autoExplore);

        if (!autoExplore) {
            GameStage.Ref.GetStage<StageGalaxyView>().OnUserActionAppliedOnFleet(selectedFleet, StageGalaxyView.FleetAction.Guard);
        }
        AudioManager.Ref.Play("STARMAP_ACTION");
    }

	public void OnMouseUpColonize() {
	    // Assumes the fleet orbits a Planet.
	    Planet orbitingPlanet = ((Planet)selectedFleet.Orbiting);
        StageGalaxyView visualPlanetDataHolder = GameStage.Ref.GetStage<StageGalaxyView>();
        VisualPlanetData visualPlanetData = visualPlanetDataHolder.galaxyManager.Get<VisualPlanetData>(selectedFleet.Orbiting.ID);

        // Choose MajorCivilization whose Non-Settlement-Pact will prohibit Colonization by Non-Settlement-Pact owner, if exists
        MajorCivilization ourCivilization = Client.GetLocalPlayerCivilization() as MajorCivilization;
        // Finds the first major civilization that has a relationship with us, where we promised
        // not to colonize and this planet falls under that civilization's non-settlement pact.
        MajorCivilization nonSettlementPactOwnerCivilization = Client.GetUniverse().MajorCivilizations.FirstOrDefault(m => (ourCivilization.HasRelationshipWith(m)) &&
                                                                                                                          ourCivilization.GetRelationshipWith(m).OwnerPromiseNotColonize() &&
                                                                                                                          m.CheckIfPlanetWouldBeUnderNonSettlementPact(orbitingPlanet));

        IndependentCivilization independentCivilizationOwnerCivilization 
        = orbitingPlanet.GetStar().GetCivilizations().Where(c => c is IndependentCivilization).Cast<IndependentCivilization>().FirstOrDefault();

        // Order of checks: pact warning first, then our own developing settlement (destroy
        // warning), then an empty planet (colonize at once), otherwise the fleet splitting
        // message. The warning popups colonize only if Yes is chosen.
        if (nonSettlementPactOwnerCivilization != null)
        {
            // There is a non-settlement pact, so show a warning
            ShowNotColonizePopup(visualPlanetData.Name, nonSettlementPactOwnerCivilization.Name); //The planet {planetname} was claimed by {racename}. Are you sure you want to continue ?
        }
        else if (visualPlanetData.HasSettlement() && visualPlanetData.Settlement is VisualDevelopData && visualPlanetData.Settlement.Owner.ID == ourCivilization.ID) 
        {
            // If planet is ours - destroy settlement
            ShowDestroySettlementPopup(visualPlanetData.Name, ourCivilization.Name);
        }
        else if (!visualPlanetData.HasSettlement())
        {
            // We are first
            OnActionColonize();
        }
        else
        {
            // There is settlement - rebase it
            VelnotoGame.Get().DispatchMessage(new MessageShowFleetSplitting(fleets, selectedFleet, null, false));
        }
    }

    /// <summary>
    /// Colonizes, then unselects the fleet and refreshes the next-fleet button.
    /// </summary>
    private void OnActionColonize()
    {
        selectedFleet.DoTurnActionColonize();
        AudioManager.Ref.Play("STARMAP_ACTION");
        GameStage.Ref.GetStage<StageGalaxyView>().UnselectFleet();
        GameStage.Ref.GetStage<StageGalaxyView>().RefreshNextFleetButton();
    }

	public void OnMouseUpTravel() {
        AudioManager.Ref.Play("STARMAP_ACTION");
        selectedFleet.DoTurnActionTravelThroughBlackHole();
	}

	public void OnMouseUpTravelJumpGate() {
        Client.Get().DispatchMessage(new MessageOnFleetAction(StageGalaxyView.State.PickToTravelJumpGate, selectedFleet));
        AudioManager.Ref.Play("STARMAP_ACTION");
    }

    public void OnMouseUpTravelAntaranPortal()
    {
        // Unselects all visual fleets before the fleet travels through the portal.
        VisualFleet.RequestUnselectAllVisualFleets();
        AudioManager.Ref.Play("STARMAP_ACTION");
        selectedFleet.DoTurnActionTravelThroughAntaranPortal();
    }

    public void OnMouseUpUpgrade() {
        // Opens the upgrade popup only if its state is not already present, so repeated presses do
        // not stack popups.
        if (UIManager.Get().GetState<UIStateShipUpgradePopup>() == null)
        {
            UIManager.Get().PushState<UIStateShipUpgradePopup>();
            UIManager.Get().GetState<UIStateShipUpgradePopup>().ShowUpgradePopup((from s in SelectedShips select s.Reference).ToList(), true);
        }
    }

    public void OnMouseUpScrap()
    {
        // Passes the first selected ship's blueprint and the selection count; the button is
        // enabled only when all selected ships share that blueprint.
        UIManager.Get().GetState<UIStateGalaxy>().ShowScrapPopup(selectedFleet.ID, SelectedShips[0].Blueprint.ID, SelectedShips.Count);
    }

    /// <summary>
    /// route 0 checks the remembered fleet destination, 1 the remembered planet destination, 3
    /// either one; any other value returns false. For example, route 3 with only the planet
    /// destination reachable returns true.
    /// </summary>
    public bool validRallyPoint(int route)
    {
        int validRally = 0;
        if(route == 3 || route == 0)
        {
            NavigationNode lastFleetDestinationNode = selectedFleet.Owner.lastFleetDestination;
            if (lastFleetDestinationNode != null && selectedFleet.CanTravelTo(lastFleetDestinationNode))
            {
                validRally = 1;
            }
        }
        
        if(route == 3 || route == 1)
        {
            NavigationNode lastPlanetDestinationNode = selectedFleet.Owner.lastPlanetDestination;
            if (lastPlanetDestinationNode != null && selectedFleet.CanTravelTo(lastPlanetDestinationNode))
            {
                validRally = 1;
            }
        }
        return validRally != 0;
    }
    
	public void OnMouseUpRally() {
        SWFFleetControl self = this;
        int routeDestination;
        NavigationNode destinationNode;
        // Without Ctrl, rally goes to the last fleet destination; with Ctrl held, to the last
        // planet destination.
        if (!(Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))) { routeDestination = 0; destinationNode = selectedFleet.Owner.lastFleetDestination; } else { routeDestination = 1; destinationNode = selectedFleet.Owner.lastPlanetDestination; }
        if (self.validRallyPoint(routeDestination))
        {
            // This local shadows the field and holds the fallback-aware list.
            List<ShipInfo> selectedShips = SelectedShips;
            selectedFleet.DoTurnActionMove(destinationNode, selectedShips);
            AudioManager.Ref.Play("STARMAP_ACTION");
        }
        else {
            // An unreachable or unset destination plays a negative sound and shows an explanatory
            // popup instead of moving.
            AudioManager.Ref.Play("NOTIFICATION_NEGATIVE");
            string msg = Localization.Get().GetText("FE_POPUP_TITLE_CANT_RALLY");
            string desc = Localization.Get().GetText("FE_POPUP_MESSAGE_CANT_RALLY");
            PopupData popupData = new PopupData(title: msg, message: desc, choices: new ButtonData[] { new ButtonData("OK", "OK", null, true) });
            UIManager.Get().ShowPopup(popupData);
        }        
    }

    /// <summary>
    /// Chooses what happens before blockading: a non-major victim is guarded at once; at war, the
    /// guard happens without a prompt; under truce or a non-aggression pact only a close-only popup
    /// appears; when the attack implies a war declaration, a Yes/No popup guards only on Yes. If
    /// none of these apply, nothing happens.
    /// </summary>
    private void BlockadingForeignSettlement(CelestialBody orbiting, Civilization victim) {
        // Built with the victim's name; it is used only by the war popup.
        string msg = Localization.Format(Localization.FE_ATTACK_WARNING, new string[] { victim.Name });

        Civilization local = Client.GetLocalPlayerCivilization();
        List<MajorCivilization> allies = new List<MajorCivilization>(local.diplomacy.GetAllies());

        if (allies.Contains(victim as MajorCivilization)) {
            allies.Remove(victim as MajorCivilization);
        }

        Relationship rel = null;
        MajorCivilization us = null;
        MajorCivilization them = null;

        if(victim.IsMajorCivilization()) {
            them = victim as MajorCivilization;
            if(selectedFleet.Owner.IsMajorCivilization()) {
                us = selectedFleet.Owner as MajorCivilization;
            }
            rel = us.GetRelationshipWith(them);
        } else {
            DoGuardAction(null);
        }

        if(rel != null) {
            //UI call different war popup depends on "rel"
            if (rel.IsAtWar) {
                DoGuardAction(null);
            } else if (rel.HasTruce()) {
                string popupDisengageAttackTitleText = Localization.Get().GetText(Localization.FE_POPUP_TITLE_ATTACK_ON_TRUCE_TITLE);
                msg = Localization.Get().GetText(Localization.FE_POPUP_TITLE_ATTACK_ON_TRUCE_MESSAGE);
                string closeText = Localization.Get().GetText(Localization.FE_CLOSE);
                UIManager.Get().ShowPopup(popupDisengageAttackTitleText, msg, new ButtonData[]{ new ButtonData(closeText, "Close", BlockadePopupCancel, string.Empty)});
            } else if (rel.HasNonAggressionPact()) {
                string popupDisengageAttackTitleText = Localization.Get().GetText(Localization.FE_POPUP_TITLE_ATTACK_NON_AGGRESSION_TITLE);
                msg = Localization.Get().GetText(Localization.FE_POPUP_TITLE_ATTACK_NON_AGGRESSION_MESSAGE);
                string closeText = Localization.Get().GetText(Localization.FE_CLOSE);
                UIManager.Get().ShowPopup(popupDisengageAttackTitleText, msg, new ButtonData[]{ new ButtonData(closeText, "Close", BlockadePopupCancel, string.Empty)});
            } else if (rel.AttackImpliesWarDeclaration(orbiting.Settlement)) {
                UIManager.Get().ShowPopup("War", msg, new ButtonData[]{ new ButtonData("Yes", "Yes", DoGuardAction, string.Empty), new ButtonData("No", "No", BlockadePopupCancel) });
            }
        }
    }

    /// <summary>
    /// The parameter is ignored; it exists so the method fits the popup button callback. Blocks
    /// with the selected ships, then unselects the fleet.
    /// </summary>
    public void DoGuardAction(object parameter) {
        AudioManager.Ref.Play("STARMAP_ACTION");
        selectedFleet.DoTurnActionBlockNode(SelectedShips, true);
        GameStage.Ref.GetStage<StageGalaxyView>().OnUserActionAppliedOnFleet(selectedFleet, StageGalaxyView.FleetAction.Block);
        GameStage.Ref.GetStage<StageGalaxyView>().UnselectFleet();
    }

    /// <summary>
    /// Lifts the block for the selected ships but leaves the fleet selected.
    /// </summary>
    public void DoUnguardAction() {
        AudioManager.Ref.Play("STARMAP_ACTION");
        selectedFleet.DoTurnActionBlockNode(SelectedShips, false);
        GameStage.Ref.GetStage<StageGalaxyView>().OnUserActionAppliedOnFleet(selectedFleet, StageGalaxyView.FleetAction.Block);
    }

    /// <summary>
    /// A no-op callback so those popup buttons just close.
    /// </summary>
    public void BlockadePopupCancel(object parameter) {
    }

    // Report to Log
    private void ReportWarning(string msg) {
		int turn = Client.GetUniverse().turn;
		Debug.LogWarning("T" + turn + ": " + msg + "\n  SWFFleetControl");
	}

    /// <summary>
    /// Yes colonizes despite the pact; No has no callback and just closes.
    /// </summary>
    private void ShowNotColonizePopup(string planetName, string raceName) {
        string title = Localization.Get().GetText("FE_POPUP_TITLE_WARNING_BREAK_NOT_COLONIZE");
        string msg = Localization.Format("FE_POPUP_MESSAGE_WARNING_BREAK_NOT_COLONIZE", planetName, raceName);
        ShowUIPopup(title, msg, OnYesButtonCallback);
    }

    /// <summary>
    /// Yes colonizes over our own developing settlement.
    /// </summary>
    private void ShowDestroySettlementPopup(string planetName, string raceName)
    {
        string title = Localization.Get().GetText("FE_POPUP_TITLE_WARNING_COLONIZE_DESTROY_SETTLEMENT");
        string msg = Localization.Format("FE_POPUP_MESSAGE_WARNING_COLONIZE_DESTROY_SETTLEMENT", planetName, raceName);
        ShowUIPopup(title, msg, OnYesButtonCallback);
    }

    /// <summary>
    /// Same Yes/No flow, with wording about an independent civilization.
    /// </summary>
    private void ShowColonizeWarningPopup(string planetName, string raceName) {
        string title = Localization.Get().GetText("FE_POPUP_TITLE_WARNING_INDEPENDENT_CIV_COLONIZE");
        string msg = Localization.Format("FE_POPUP_MESSAGE_WARNING_INDEPENDENT_CIV_COLONIZE", planetName, raceName);
        ShowUIPopup(title, msg, OnYesButtonCallback);
    }

    public void OnYesButtonCallback(object parameter) {
        OnActionColonize();
    }
#region HelperMethods
    /// <summary>
    /// Each button uses its localized label as both its text and its id; the No button runs
    /// onNoButtonCallback, which defaults to null.
    /// </summary>
    private void ShowUIPopup(string title, string message, ButtonCallback onYesButtonCallback, object yesParameter = null, ButtonCallback onNoButtonCallback = null, object noParameter = null) {
        string yes = Localization.Get().GetText( Localization.FE_YES);
        string no = Localization.Get().GetText( Localization.FE_NO);
        UIManager.Get().ShowPopup(title, message, new ButtonData[] { new ButtonData(yes, yes, onYesButtonCallback, yesParameter), new ButtonData(no, no, onNoButtonCallback, noParameter) });
    }
#endregion
}
