/*
 * Turns mouse and keyboard input on the galaxy map into fleet selection, movement, attack orders,
 * planet views and hover cursor feedback. Each frame, Update rebuilds the list of targeteables
 * under the cursor with a raycast. It then sends input through HandleInput to a planet-screen,
 * star-system or galaxy handler, chosen by UI state and camera zoom, and finally reconciles cursor
 * feedback. The handlers look up hovered objects by TargeteableType through
 * GetHoverTargeteableByType, which also applies the restrictions stored from guided-tutorial
 * messages. Feedback is tracked as this frame's set and last frame's set, so a cursor is pushed
 * once when a target starts being hovered and popped once when it stops.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Backend;
using Backend.Cheats;
using Backend.Core;
using Backend.Galaxy;
using Backend.Fleets;
using Backend.Settlements;
using Backend.Civilizations;

/// <summary>
/// Registers for guided-tutorial messages for its whole lifetime; the values it keeps from them
/// narrow which hovered objects the input handlers can see.
/// </summary>
public class GalaxyViewUserInput : MonoBehaviour, IMessageReceiver {
    public StageGalaxyView galaxyView;

    public bool debugShowHovering = false;

    /// <summary>
    /// Everything under the cursor this frame, in raycast hit order followed by the galaxy fleet
    /// icon. RefreshHoveringObjects rebuilds it and every handler reads it.
    /// </summary>
    List<GalaxyTargeteable> hoveringTargeteables = new List<GalaxyTargeteable>();
    /// <summary>
    /// Targets that had feedback at the end of the previous frame. AddOverFeedback pushes a cursor
    /// only for targets missing from here, and CheckToRemoveOverFeedback pops it once they drop out
    /// of currentOverFeedbacks.
    /// </summary>
    List<GalaxyTargeteable> targeteablesWithOverFeedback = new List<GalaxyTargeteable>();
    /// <summary>
    /// Targets that requested feedback during the current frame. It is cleared at the start of
    /// Update and compared against targeteablesWithOverFeedback afterwards.
    /// </summary>
    List<GalaxyTargeteable> currentOverFeedbacks = new List<GalaxyTargeteable>();
    /// <summary>
    /// Remembers which cursor kind was pushed for each target, so the same kind is popped when its
    /// feedback ends.
    /// </summary>
    Dictionary<GalaxyTargeteable, CursorManager.VelnotoCursors> cursorsOverFeedbacks = new Dictionary<GalaxyTargeteable, CursorManager.VelnotoCursors>();

    private StarSystemFleetsManager fleetIconsStarSystem;
    private GalaxyFleetsManager fleetIconsGalaxy;
    /// <summary>
    /// A value of -1 makes every hover query in GetHoverTargeteableByType return null until a
    /// tutorial message arrives. A value of 0 lifts the type filter, and a positive value is a
    /// TargeteableType bit mask that the queried type must overlap.
    /// </summary>
    private int guidedTutorialHoverTypeAvailableFor = -1;
    /// <summary>
    /// When positive, hover queries skip targets whose body has a different ID; 0 means no
    /// restriction.
    /// </summary>
    private int guidedTutorialAllowedTargetID = 0;
    /// <summary>
    /// When false, the star-system handler keeps the fleet selected on clicks that would otherwise
    /// unselect it, and a right click no longer cancels target picking.
    /// </summary>
    bool guidedTutorialAllowUnselectShip = true;

    private Vector2 scrollPosition;

    /// <summary>
    /// Each specific kind carries its own bit plus the bit of its general kind, so a mask test
    /// against the general bit also matches it. For example, PlayerShip is 512 | 256 = 768 and
    /// Planet is 2 | 1 = 3.
    /// </summary>
    public enum TargeteableType {
        NavNode                 = 1,
        Planet                  = 1 << 1 | NavNode,
        Warpgate                = 1 << 2 | NavNode,
        Anomaly                 = 1 << 3 | NavNode,
        Star                    = 1 << 4 | NavNode,
        Colony                  = 1 << 5,
        PlayerColony            = 1 << 6 | Colony,
        NonPlayerColony         = 1 << 7 | Colony,   // 160
        Ship                    = 1 << 8,
        PlayerShip              = 1 << 9 | Ship,
        NonPlayerShip           = 1 << 10 | Ship,    // 1280
        NodeDevelopmentStructure= 1 << 11,
        NonPlayerStructure      = 1 << 12| NodeDevelopmentStructure   // 6144
    };

	/// <summary>
	/// The -1 passed here matches the value used when unregistering in OnDestroy.
	/// </summary>
	public void Awake()
	{
		VelnotoGame.Get().MsgSink.RegisterObserver<MessageGuidedTutorial>(this, -1);
	}
    /// <summary>
    /// Looks up the stage when no view was assigned. The component then disables itself unless both
    /// fleet icon managers can be found on that view.
    /// </summary>
    public void Start()
    {
        if (!galaxyView)
        {
            galaxyView = GameStage.Ref.GetStage<StageGalaxyView>();
        }
        if (galaxyView)
        {
            fleetIconsStarSystem = galaxyView.fleetIcons3D;
            fleetIconsGalaxy = galaxyView.fleetIcons2D;

            if (fleetIconsStarSystem == null)
            {
                Debug.LogError("Can't find the "+typeof(StarSystemFleetsManager)+". Unable to proceed. Disabling");
            }
            if(fleetIconsGalaxy == null)
            {
                Debug.LogError("Can't find the "+typeof(GalaxyFleetsManager)+". Unable to proceed. Disabling");
            }
            // Disabling the component stops Update, so none of the handlers ever run without both
            // managers.
            if(!fleetIconsStarSystem || !fleetIconsGalaxy)
            {
				enabled = false;
		        return; //We need them both for proper Input! We don't want to disable any of the behaviours!
            }
        }
        else
        {
            Debug.LogError("Can't find the StageGalaxyView. Unable to proceed. Disabling");
            enabled = false;
            return;
        }
    }

	public void OnDestroy()
	{ 
		VelnotoGame.Get().MsgSink.UnregisterObserver<MessageGuidedTutorial>(this, -1);
	}
	/// <summary>
	/// Only guided-tutorial messages are handled. Their values replace all three tutorial
	/// restrictions at once, and a null focused node resets the allowed target ID to 0.
	/// </summary>
	public void OnMessage(Message msg)
	{
		if(msg.IsType<MessageGuidedTutorial>())
		{
			var committedAction = msg as MessageGuidedTutorial;
			guidedTutorialHoverTypeAvailableFor = committedAction.inputLockType;
			guidedTutorialAllowUnselectShip = committedAction.allowUnselectShip;
			guidedTutorialAllowedTargetID = committedAction.focusedNode != null ? committedAction.focusedNode.ID : 0;
		}
	}

    /// <summary>
    /// The order matters: the feedback list is cleared before the handlers add to it, and
    /// CheckToRemoveOverFeedback runs after them so it sees this frame's complete set.
    /// </summary>
    public void Update()
    {
        currentOverFeedbacks.Clear();
        RefreshHoveringObjects();

        if (fleetIconsStarSystem == null)
            return;

        HandleInput();
        CheckToRemoveOverFeedback();
    }

    /// <summary>
    /// True while the galaxy UI state exists in the UI manager; input handling and camera centering
    /// both depend on it.
    /// </summary>
    public bool HasGalaxyControl()
    {
        return UIManager.Get().GetState<UIStateGalaxy>() != null;
    }
    /// <summary>
    /// Takes the cursor position as fractions of screen height and width. While the known-planets
    /// or fleet-management state is open, a point inside its fixed rectangle returns true and hover
    /// detection is skipped. For example, x 0.7 and y 0.5 with fleet management open falls inside
    /// 0.686 to 0.993 by 0.019 to 0.993.
    /// </summary>
    public bool ignoreHoveringObjects(float y, float x)
    {
        if (UIManager.Get().GetState<UIStateKnownPlanets>() != null)
        {
            if (x > 0.45f && x < 0.993f && y > 0.019f && y < 0.993f)
            {
                    return true;
            }

            return false;
        }
        if (UIManager.Get().GetState<UIStateFleetManagement>() != null)
        {
            if (x > 0.686f && x < 0.993f && y > 0.019f && y < 0.993f)
            {
                return true;
            }

            return false;
        }
        return false;
    }

    /// <summary>
    /// Filters out states where the map must not react, then gives hotkeys the first chance at the
    /// frame. The result is always false, and Update ignores it.
    /// </summary>
    bool HandleInput() {

        if (!galaxyView.galaxyCameraController.canInteract() || GameInput.Get().IsCursorDisabled())
        {
            return false;
        }
       
        // During combat the map ignores input entirely.
        if (UIManager.Get().GetCurrentState() is UIStateCombat)
        {
            return false;
        }

	    // With the planet screen open, only clicks on lockable planets are processed and the
	    // galaxy handlers are skipped.
	    if(UIManager.Get().GetState<UIStatePlanet>() != null)
        {
	        HandleInputPlanetView();

            return false;
        }

        bool handled = false;

        if (!HasGalaxyControl())
        {
            return false;
        }
        
        // A hotkey consumed by HandleUCPInput ends map input for this frame.
        if (!HandleUCPInput())
        {
            // The two zoom checks are independent. At a zoom where both are true, the star-system
            // handler runs first and the galaxy handler's result replaces its handled flag.
            if (galaxyView.galaxyCameraController.IsZoomShowingStarSystems())
            {
                handled =  HandleInputStarSystemView();
            }
            if(galaxyView.galaxyCameraController.IsZoomShowingGalaxy())
            {
                handled = HandleInputGalaxyView();
            } else if(fleetIconsGalaxy) {
                fleetIconsGalaxy.HideEstimatedTravelPath();
            }

            if (!handled)
            {
                HandleInputCommon();
            }
        }

        return false;
    }

    bool HandleInputCommon() {
        return false;
    }
    
    /// <summary>
    /// Returns true when a hotkey was consumed, and nothing at all works outside the human turn.
    /// The Alt shortcuts need the cheatsOn setting and single player. If Alt is held under those
    /// conditions but no listed letter is pressed, the method returns false before the radar key is
    /// checked.
    /// </summary>
    bool HandleUCPInput()
    {
        if (!VelnotoGame.Get().IsHumanPlayersTurn)
        {
            return false;
        }

		// Each letter either sends a cheat action for the local civilization through Client.Send
		// or calls one of the client's debug methods. Only the first matching key in this chain
		// runs.
		if (GameInput.Get().GetKey(KeyCode.RightAlt) || GameInput.Get().GetKey(KeyCode.LeftAlt))
		{
            if (UserSettings.GetSettings(UserSettings.Type.UCP).GetBool("cheatsOn", false) && NetworkLayer.Get().IsSinglePlayer())
            {
                // overview for human
                if (GameInput.Get().GetKeyDown(KeyCode.I))
                {
                    Client.Send(new CheatVisitAll(Client.GetLocalCivilizationID()));
                    return true;
                }
                // diplomacy for human
                else if (GameInput.Get().GetKeyDown(KeyCode.D))
                {
                    Client.Get().ucpCivilizationDiplomacyDebug("OnNewTurn");
                    return true;
                }
                // overview for all
                else if (GameInput.Get().GetKeyDown(KeyCode.O))
                {
                    Client.Get().ucpCivilizationOverviewDebug("OnNewTurn");
                    return true;
                }
                // fleets for all
                else if (GameInput.Get().GetKeyDown(KeyCode.F))
                {
                    Client.Get().ucpCivilizationFleetDebug("OnNewTurn");
                    return true;
                }
                // colonies for all
                else if (GameInput.Get().GetKeyDown(KeyCode.C))
                {
                    Client.Get().ucpCivilizationColoniesDebug("OnNewTurn");
                    return true;
                }
                // credits for human
                else if (GameInput.Get().GetKeyDown(KeyCode.M))
                {
                    Client.Send(new CheatCredits(Client.GetLocalCivilizationID()));
                    return true;
                }
                else if (GameInput.Get().GetKeyDown(KeyCode.T))
                {
                    Client.Get().ucpCivilizationTechDebug();
                    return true;
                }
                // research for human
                else if (GameInput.Get().GetKeyDown(KeyCode.E))
                {
                    Client.Send(new CheatResearch(Client.GetLocalCivilizationID()));
                    return true;
                }
                // blueprints for all
                else if (GameInput.Get().GetKeyDown(KeyCode.B))
                {
                    Client.Get().ucpCivilizationBlueprintDebug("OnNewTurn");
                    return true;
                }
                // reserves for human
                else if (GameInput.Get().GetKeyDown(KeyCode.R))
                {
                    Client.Get().ucpCivilizationReservesDebug("OnNewTurn");
                    return true;
                }
                // agent for all
                else if (GameInput.Get().GetKeyDown(KeyCode.S))
                {
                    Client.Get().ucpCivilizationAgentDebug("OnNewTurn");
                    return true;
                }
                // leader for all
                else if (GameInput.Get().GetKeyDown(KeyCode.L))
                {
                    Client.Get().ucpCivilizationLeaderDebug("OnNewTurn");
                    return true;
                }
                return false;
            }
        }

        // radar range
		if (GameInput.Get().GetKeyDown(KeyCode.BackQuote)) {
		    // The back-quote key toggles the radar overlay whenever the Alt shortcuts did not
		    // claim the frame.
		    ToggleRadar();
            return true;
		}
        
        return false;
    }

    /// <summary>
    /// Inverts the stored RadarOn flag, which defaults to true, saves the settings and refreshes
    /// every radar zone; a stored true becomes false. The local named hide holds the new value that
    /// gets stored.
    /// </summary>
    void ToggleRadar()
    {
        SettingsGroup content = UserSettings.GetSettings(UserSettings.Type.Content);
        bool hide = !content.GetBool("RadarOn", true);
        content.Set("RadarOn", hide);
        UserSettings.Save();

        galaxyView.radarZoneManager.RefreshAll();
    }

    //  returns if handled
    private bool HandleInputGalaxyView() {
        // Handles the zoomed-out map, where fleets are 2D icons, and clicks count only on the
        // human turn. The return value tells HandleInput whether to skip HandleInputCommon, and it
        // is true whenever a click reached the end of the method.
        bool isHumanTurn = VelnotoGame.Get().IsHumanPlayersTurn;
        bool OnLeftClick = false;
        if (isHumanTurn && GameInput.Get().OnClick())
        {
            OnLeftClick = true;
        }
        bool OnRightClick = false;
        if (isHumanTurn && GameInput.Get().OnSecondaryClick())
        {
            OnRightClick = true;
        }

        // Alternate movement swaps the move button. Normally a right click orders movement; with
        // alternate movement, a left click does.
        bool AlternateKeyDown = GameInput.Get().IsMovementAlternated();
        bool thereIsHover = hoveringTargeteables.Count > 0;
        GalaxyTargeteable hoverShip = GetHoverTargeteableByType(TargeteableType.Ship, hoveringTargeteables);
        GalaxyTargeteable hoverStar = GetHoverTargeteableByType(TargeteableType.Star, hoveringTargeteables);
        bool thereIsFleetHover = hoverShip != null;
        // A star icon only counts for camera centering when the camera has no locked planet.
        bool thereIsStarIconHover = hoverStar != null && galaxyView.galaxyCameraController.GetCurrentLockedPlanet() == -1;
        bool spaceKeyPressed = isHumanTurn && GameInput.Get().GetKeyDown(KeyCode.Space);
        bool shipIsSelected = fleetIconsGalaxy.SelectedFleetIcon != null;
        bool attacking = this.galaxyView.IsPicking (StageGalaxyView.State.PickToAttack);
        bool moving = this.galaxyView.IsPicking (StageGalaxyView.State.PickToMove);
        bool jumping = this.galaxyView.IsPicking(StageGalaxyView.State.PickToTravelJumpGate);

        // The branch order sets priority while a fleet is selected. Space passes through, a right
        // click cancels move or attack picking, another fleet under the cursor wins over any nav
        // node, and a left click on nothing unselects.
        if (shipIsSelected) {
            GalaxyTargeteable hoverNavPoint = GetHoverTargeteableByType(TargeteableType.NavNode, hoveringTargeteables);
            bool thereIsNavPointHover = hoverNavPoint != null;
            bool cancelPickTarget = (moving || attacking) && OnRightClick;

            if (spaceKeyPressed) {
                return false;
            }
            if (cancelPickTarget) {
                this.galaxyView.SetTargetPicking (StageGalaxyView.State.None);
                return false;
            }

            if (thereIsFleetHover) {
                // Hovering the already selected fleet gives no feedback and lets the click fall
                // through.
                if(hoverShip.GetFig() != fleetIconsGalaxy.SelectedFleetIcon) 
                {
                    AddOverFeedback(hoverShip);
                    if (OnLeftClick)
                    {
                        SelectFocusedFleet(hoverShip);
                        return true;
                    }
                }
            } else if (thereIsNavPointHover) {
                // In jump-gate picking only stars are valid targets. The local civilization's
                // settlements on the star's planets and warpgates that can provide a hyperjump
                // become destinations, and the frame is consumed even when none qualifies.
                if (jumping) {
                    if (hoverNavPoint.NavNode is Star) {
                        Star star = hoverNavPoint.NavNode as Star;
                        
                        List<Settlement> _hyperJumpSettlements = new List<Settlement>();
                        _hyperJumpSettlements.AddRange(star.GetPlanets().Where(p=>p.GetSettlementFrom(Client.GetLocalPlayerCivilization()) != null).Select(s=>s.Settlement));
                        _hyperJumpSettlements.AddRange(star.GetWarpgates().Where(w=>w.GetSettlementFrom(Client.GetLocalPlayerCivilization()) != null).Select(s=>s.Settlement));

                        foreach (Settlement hyperJumpSettlement in _hyperJumpSettlements) {
                            if (hyperJumpSettlement.CanProvideHyperjump()) {
                                AddOverFeedback(hoverNavPoint, CursorManager.VelnotoCursors.MOVE);
                                if (OnLeftClick) {
                                    fleetIconsStarSystem.TryMoveFleetsToDestiny(hyperJumpSettlement.Placement);
                                    Unselect ();
                                }
                            }
                        }
                    }
                    return true;   
                } else {
                    // The estimated path is previewed only when the local player is not on
                    // automatic play and at least one selected fleet can reach the node.
                    bool anyFleetIconCanJumpOrTravelAVeryLongDistance = fleetIconsGalaxy.AnySelectedFleetCanTravelTo(hoverNavPoint.NavNode);
                    if (!Client.GetLocalPlayer().automaticPlay && anyFleetIconCanJumpOrTravelAVeryLongDistance) {
                        AddOverFeedback(hoverNavPoint, CursorManager.VelnotoCursors.MOVE);                        
                        this.fleetIconsGalaxy.ShowEstimatedTravelPath (hoverNavPoint.NavNode);
                    } else {
                        this.fleetIconsGalaxy.HideEstimatedTravelPath();
                    }
                    // Moves on a left click during move picking, or on whichever button the
                    // alternate setting picks. It then plays the destination sound and drops the
                    // selection.
                    if ((OnLeftClick && moving) || ((!AlternateKeyDown ? OnRightClick : OnLeftClick))) {
                        fleetIconsGalaxy.TryMoveFleetsToDestiny (hoverNavPoint.NavNode);
                        AudioManager.Ref.Play ("STARMAP_DESTINATION");
                        Unselect();
                        return true;
                    }
                }
            } else {
                this.fleetIconsGalaxy.HideEstimatedTravelPath();
            }
            // A left click that hit no fleet and was not used as a move order clears the
            // selection.
            if(OnLeftClick && hoverShip == null) {
                Unselect();
                return true;
            }
        } else if (thereIsFleetHover) {
            // With nothing selected, hovering a fleet shows feedback and a left click selects it.
            // Returning false lets HandleInput go on to HandleInputCommon.
            AddOverFeedback(hoverShip);

            if (OnLeftClick) {
                SelectFocusedFleet(hoverShip);
                return false;
            }
        }

        // A left click on empty space, or on a star icon outside move picking, centers the camera
        // on the cursor.
        if (OnLeftClick)
        {
            //Theres no object in the ray & we didn't move the fleet, lets move the camera.
            if (!thereIsHover || (thereIsStarIconHover && !moving))
            {
                if(HasGalaxyControl())
                {
                    galaxyView.galaxyCameraController.CenterToMousePos();
                }
            }
        }

        //HOVERS
        UIManager.Get().GetState<UIStateGalaxy>().UpdateHoverInfo(null);
        UIManager.Get().GetState<UIStateGalaxy>().UpdateHoverStructure(null);

        if(OnLeftClick || OnRightClick) {
            return true;
        }
        return false;
    }
	       
    //  returns if handled
	private bool HandleInputStarSystemView()
    {
        bool isHumanTurn = VelnotoGame.Get().IsHumanPlayersTurn;
        bool keyDownSpace = isHumanTurn && GameInput.Get().GetKeyDown(KeyCode.Space);
        bool shipIsSelected = fleetIconsStarSystem.IsAnyFleetIconSelected();
        bool shipIsSelectedMine = shipIsSelected && fleetIconsStarSystem.GetSelectedFleetIcon().Owner.ID == Client.GetLocalCivilizationID();
        bool attacking = this.galaxyView.IsPicking (StageGalaxyView.State.PickToAttack);
        bool moving = this.galaxyView.IsPicking (StageGalaxyView.State.PickToMove);
        bool jumping = this.galaxyView.IsPicking(StageGalaxyView.State.PickToTravelJumpGate);
		
		bool OnLeftClickMouseDown = isHumanTurn && GameInput.Get().OnClickDown();
        bool OnLeftClick = isHumanTurn && GameInput.Get().OnClick();
        bool OnRightClick =  (isHumanTurn && GameInput.Get().OnSecondaryClickDown());
        bool OnRightClickShipInControl = OnRightClick;
        bool AlternateKeyDown = GameInput.Get().IsMovementAlternated();
        GalaxyTargeteable hoverShip = GetHoverTargeteableByType(TargeteableType.Ship, hoveringTargeteables);
        GalaxyTargeteable hoverNavPoint = GetHoverTargeteableByType(TargeteableType.NavNode, hoveringTargeteables);
        GalaxyTargeteable hoverPlanet = GetHoverTargeteableByType(TargeteableType.Planet, hoveringTargeteables);
        GalaxyTargeteable hoverStar = GetHoverTargeteableByType(TargeteableType.Star, hoveringTargeteables);
        GalaxyTargeteable playerShipHover = GetHoverTargeteableByType(TargeteableType.PlayerShip, hoveringTargeteables);
        GalaxyTargeteable structureHover = GetHoverTargeteableByType(TargeteableType.NodeDevelopmentStructure, hoveringTargeteables);
		GalaxyTargeteable warpgateHover = GetHoverTargeteableByType(TargeteableType.Warpgate, hoveringTargeteables);
		
        bool thereIsFleetHover = hoverShip != null;
        bool thereIsPlanetHover = hoverPlanet != null;
        bool thereIsStarIconHover = hoverStar != null;
        bool hasStructureHover = structureHover != null;
		bool hasWarpgateHover = warpgateHover != null;

        // A selected fleet may belong to anyone, but the combat and movement actions below also
        // require shipIsSelectedMine.
        if (shipIsSelected) {
            GalaxyTargeteable hoverEnemyShip = GetHoverTargeteableByType(TargeteableType.NonPlayerShip, hoveringTargeteables);
            GalaxyTargeteable hoverNonPlayerSettlement = GetHoverTargeteableByType(TargeteableType.NonPlayerColony, hoveringTargeteables);
            GalaxyTargeteable hoverNonPlayerStructure = GetHoverTargeteableByType(TargeteableType.NonPlayerStructure, hoveringTargeteables);
            bool thereIsNavPointHover = hoverNavPoint != null;
            bool thereIsEnemyShipHover = hoverEnemyShip != null;
            bool thereIsNonPlayerSettlementHover = hoverNonPlayerSettlement != null;
            bool thereIsNonPlayerStructureHover = hoverNonPlayerStructure != null;
            NavigationNode currentNavNode = fleetIconsStarSystem.GetSelectedFleetIcon().Orbiting;
            // A hovered enemy fleet, foreign colony or foreign structure counts as a combat target
            // only when it sits at the node the selected fleet orbits. A selected fleet with a
            // null Orbiting node has no combat targets.
            bool shipInSameLocation = thereIsEnemyShipHover && currentNavNode != null && hoverEnemyShip.GetFiss().Orbiting == currentNavNode;
            bool playerAtDestinationNode = thereIsNonPlayerSettlementHover && currentNavNode != null && hoverNonPlayerSettlement.NavNode == currentNavNode;
            bool structureAtDestinationNode = thereIsNonPlayerStructureHover && currentNavNode != null && hoverNonPlayerStructure.GetDevelopment().NodeID == currentNavNode.ID;
            bool isHoverCombatTarget = playerAtDestinationNode || shipInSameLocation || structureAtDestinationNode;

            // Right-clicking during move or attack picking cancels the picking unless the tutorial
            // forbids unselecting. Unlike in the galaxy handler, the frame continues after
            // cancelling.
            bool alreadySelectedMouseDown = (moving || attacking) && OnRightClick;
			bool cancelPickTarget = (alreadySelectedMouseDown && guidedTutorialAllowUnselectShip);

			VisualFleet vFleet = fleetIconsStarSystem.FocusedFleet;
            // Available actions are judged on the ships chosen in the split UI, or on every ship
            // of the focused fleet when none are chosen. The set of actions can therefore change
            // with the split.
            List<ShipInfo> splitData = UIManager.Get().GetState<UIStateGalaxy>().GetSplitData();

            if(splitData.Count == 0)
            {
                splitData = vFleet.Ships;
            }

			List<ShipBlueprint> splitBlueprints = FleetHelper.ExtractBlueprints(splitData);
			
			if(keyDownSpace && shipIsSelectedMine) {
                return false;
            }
            if(cancelPickTarget) {
                this.galaxyView.SetTargetPicking(StageGalaxyView.State.None);
            }
            
            // Enemy ships are checked first, then a foreign colony, then a foreign structure. The
            // cursor becomes ATTACK only if the blueprints allow a matching action, and either a
            // left mouse-down in attack picking or any right mouse-down carries the action out.
            if (isHoverCombatTarget && fleetIconsStarSystem.focusedFleet.CanCombat() && shipIsSelectedMine){ 
                bool bombard = FleetHelper.HasActionBombardSettlementAtNode(vFleet.Owner, vFleet.Orbiting, splitBlueprints);
                bool invade = FleetHelper.HasActionInvadeSettlementAtNode(vFleet.Owner, vFleet.Orbiting, splitBlueprints);
                bool attackOrbDefense = FleetHelper.HasActionAttackOrbitalDefensesAtNode(vFleet.Owner, vFleet.Orbiting, splitBlueprints);
                bool attackShips = FleetHelper.HasActionAttackAtNode(vFleet.Owner, vFleet.Orbiting, splitBlueprints);
                bool isValidClickOnShipControl = (OnLeftClickMouseDown && attacking) || OnRightClickShipInControl;

                if (shipInSameLocation && attackShips) 
				{
                    AddOverFeedback(hoverEnemyShip, CursorManager.VelnotoCursors.ATTACK);

                    if(isValidClickOnShipControl) 
					{
                        galaxyView.ActionTargetAtFleet(fleetIconsStarSystem.FocusedFleet, hoverEnemyShip.GetFiss().FirstTrackedFleet);
                        return true;
                    }
                }
				else if(playerAtDestinationNode && (attackOrbDefense || invade || bombard))
				{
                    AddOverFeedback(hoverNonPlayerSettlement, CursorManager.VelnotoCursors.ATTACK);
                    if(isValidClickOnShipControl) {
                        // The colony comes from the hovered planet, since hoverNonPlayerSettlement
                        // was matched as a foreign colony on a planet node.
                        galaxyView.ActionTargetAtSettlement(fleetIconsStarSystem.FocusedFleet, (hoverNonPlayerSettlement.NavNode as Planet).Colony);
                        return true;
                    }
                } 
                else if (structureAtDestinationNode && (attackOrbDefense || invade || bombard)) 
				{
                        AddOverFeedback(hoverNonPlayerStructure, CursorManager.VelnotoCursors.ATTACK);
                        if (isValidClickOnShipControl)
                    {
                        // For a structure, the settlement target passed on is the development's
                        // source.
                        galaxyView.ActionTargetAtSettlement(fleetIconsStarSystem.FocusedFleet, hoverNonPlayerStructure.GetDevelopment().DevelopmentSource);
                        return true;
                    }
                }
            }

            // Several fleets can overlap under the cursor. When the selected fleet itself is among
            // them, the next hovered fleet icon after it is offered instead, so repeated clicks
            // step through the stack.
            if(thereIsFleetHover) {
                FleetIconStarSystem2 iconSelected = fleetIconsStarSystem.GetSelectedFleetIcon();
                GalaxyTargeteable target = hoverShip;

                if (iconSelected != null)
                {
                    if (hoveringTargeteables.Contains(iconSelected.Common.targeteable))
                    {
                        target = CycleToNextStarSystemFleet(iconSelected.Common.targeteable, hoveringTargeteables); //se estaba en el target repetido, salta al siguiente valido
                    }
                    // Feedback and selection apply only when the candidate has star-system fleet
                    // data and differs from the selected icon.
                    if (target != null && target.GetFiss() != null && target.GetFiss().ID != iconSelected.ID)
                    {
                        AddOverFeedback(target);

                        if (OnLeftClickMouseDown)
                        {
                            SelectFocusedFleet(target);
                            return true;
                        }
                    }
                }                
            }

            // Movement orders need a node under the cursor and a selected fleet owned by the local
            // civilization.
            if(thereIsNavPointHover && shipIsSelectedMine)
            {
                // In jump-gate picking, a node with a local settlement is a destination only if
                // that settlement can hyperjump, and the frame is consumed either way. A star
                // offers its planets' local settlements instead, and a node with a jump gate just
                // consumes the frame. Any other node falls through to an ordinary move.
                if(jumping) {
                    if(hoverNavPoint.NavNode.GetSettlementFrom(Client.GetLocalPlayerCivilization()) != null){
                        Settlement hyperJumpSettlement = hoverNavPoint.NavNode.GetSettlementFrom(Client.GetLocalPlayerCivilization());
                        if (hyperJumpSettlement != null && hyperJumpSettlement.CanProvideHyperjump()) {
                                AddOverFeedback(hoverNavPoint, CursorManager.VelnotoCursors.MOVE);
                                if (OnLeftClickMouseDown) {
                                    fleetIconsStarSystem.TryMoveFleetsToDestiny(hoverNavPoint.NavNode);
                                    Unselect ();
                                }
                            
                        }
                        return true; 
                    } else if (hoverNavPoint.NavNode is Star) {
                        Star star = hoverNavPoint.NavNode as Star;
                        foreach (Settlement hyperJumpSettlement in star.GetPlanets().Where(p=>p.GetSettlementFrom(Client.GetLocalPlayerCivilization()) != null).Select(s=>s.Settlement)) {
                            if (hyperJumpSettlement.CanProvideHyperjump()) {
                                AddOverFeedback(hoverNavPoint, CursorManager.VelnotoCursors.MOVE);
                                if (OnLeftClick) {
                                    fleetIconsStarSystem.TryMoveFleetsToDestiny(hyperJumpSettlement.Placement);
                                    Unselect ();
                                }
                            }
                        }
                    } else if (hoverNavPoint.NavNode.HasJumpGate()) {
                        return true;
                    }
                }

                if(!Client.GetLocalPlayer().automaticPlay) {
                    AddOverFeedback(hoverNavPoint, CursorManager.VelnotoCursors.MOVE);

                    // HasAlreadyOverFeedback checks the previous frame's set, so the travel path
                    // appears from the second consecutive frame the node is hovered.
                    if(HasAlreadyOverFeedback(hoverNavPoint) && fleetIconsStarSystem.AnySelectedFleetCanTravelTo(hoverNavPoint.NavNode)) {
                        fleetIconsStarSystem.ShowEstimatedTravelPath(hoverNavPoint.NavNode);
                    }                        
                } else {
                    fleetIconsStarSystem.HideEstimatedTravelPath();
                }

                // The move button is a left mouse-down during move picking or, otherwise, the
                // button chosen by the alternate setting.
                if((OnLeftClickMouseDown && moving) || (!AlternateKeyDown ? OnRightClick : OnLeftClickMouseDown)) {
                    // Pressing the move button on a star for which neither IsBlackHole nor
                    // IsAntaranPortal is true drops the selection instead of moving there. A left
                    // mouse-down in move picking without the alternate setting still sends the
                    // fleet to that star, because the last condition then reads the right button.
                    if((hoverNavPoint.Body is Star) && !(hoverNavPoint.Body as Star).IsBlackHole() && !(hoverNavPoint.Body as Star).IsAntaranPortal() && (!AlternateKeyDown ? OnRightClick : OnLeftClickMouseDown))
                    {
                        if(guidedTutorialAllowUnselectShip) {
                            Unselect();
                        }
                    }
                    else
                    {
                        fleetIconsStarSystem.TryMoveFleetsToDestiny(hoverNavPoint.NavNode);
                        AudioManager.Ref.Play("STARMAP_DESTINATION");
                    }

                    return true;
                }
            } 
            // Outside attack picking, a planet with no structure under the cursor stays selectable
            // with a fleet selected. Clicking it replaces the selection and, if the planet is
            // lockable, opens it through SelectFocusedPlanet.
            if (thereIsPlanetHover && !hasStructureHover && !attacking) {

                AddOverFeedback(hoverPlanet);

                if (OnLeftClickMouseDown) {
                    if(guidedTutorialAllowUnselectShip) {
                        Unselect();
                    }

                    if (hoverPlanet.canBeLocked) {
                        SelectFocusedPlanet(hoverPlanet);
                    }
                    return true;
                }
            }
            // This check reads OnClick rather than OnClickDown, so it responds to a different
            // input query than the selection checks above.
            if(OnLeftClick && guidedTutorialAllowUnselectShip && hoverShip == null) {
                Unselect();
                return true;
            }
            // When no node is hovered, the star-system path preview is hidden.
            if(!hoverNavPoint) {
                this.fleetIconsStarSystem.HideEstimatedTravelPath();
            }
        } else if (thereIsFleetHover) {
            // With nothing selected, a left mouse-down on stacked fleets prefers the local
            // player's fleet.
            AddOverFeedback(hoverShip);

            if (OnLeftClickMouseDown) {
                if (playerShipHover)
                {
                    SelectFocusedFleet(playerShipHover);
                }
                else
                {
                    SelectFocusedFleet(hoverShip);
                }

                return false;
            }
        }
        else if (thereIsPlanetHover && !hasStructureHover) {
            // With no fleet selected, unexplored planets give no feedback and cannot be clicked.
            StageGalaxyView sgv = GameStage.Ref.GetStage<StageGalaxyView>();
            VisualPlanetData vpd = sgv.galaxyManager.Get<VisualPlanetData>(hoverPlanet.Body.ID);
            if(vpd.IsExplored())
            {
                AddOverFeedback(hoverPlanet);

                if (OnLeftClickMouseDown)
                {
                    Unselect();
                    if(hoverPlanet.canBeLocked) {
                        SelectFocusedPlanet(hoverPlanet);
                    }
                }
            }
        }

        //HOVERS
        if(!hasStructureHover) {
            VisualPlanetData planet = null;
            if (thereIsPlanetHover) {
                planet = galaxyView.galaxyManager.Get<VisualPlanetData> (hoverNavPoint.Body.ID);
            }
            // Planet hover info is hidden while the local player's fleet is selected and the
            // planet holds another civilization's settlement. Hovered warpgates and stars show it
            // regardless.
            bool checkHoverPlanet = planet != null
                && (!shipIsSelectedMine
                    || !planet.HasSettlement() 
                    || planet.Settlement.Owner.ID == Client.GetLocalCivilizationID ());

            if (checkHoverPlanet || hasWarpgateHover || thereIsStarIconHover)
            {
                UIManager.Get().GetState<UIStateGalaxy>().UpdateHoverInfo(hoverNavPoint.Body);
            }
            else
            {
                UIManager.Get().GetState<UIStateGalaxy>().UpdateHoverInfo(null);
                UIManager.Get().GetState<UIStateGalaxy>().UpdateHoverStructure(null);
            }
        }
        else if(hasStructureHover) {
            // A hovered structure takes precedence over planet info: it gets a normal cursor and
            // its own hover panel.
            AddOverFeedback(structureHover, CursorManager.VelnotoCursors.NORMAL);
            UIManager.Get().GetState<UIStateGalaxy>().UpdateHoverStructure(structureHover);
        }

        // The pop-up shows the finished structure, or the one under construction when none is
        // finished. It appears only for developments owned by the local civilization.
        if (OnLeftClickMouseDown && hasStructureHover) {
			IBuildable buildable = structureHover.GetDevelopment().GetStructure();
            if(buildable == null) {
                buildable = structureHover.GetDevelopment().GetStructureInProgress();
            }

            VisualDevelopData developData = structureHover.GetDevelopment();
            if(developData.Owner == Client.GetLocalPlayerCivilization() && buildable != null) { 
                UIManager.Get().GetState<UIStateGalaxy>().ShowStructurePopUp(developData, buildable, structureHover.transform.position);
            }
        }
        return false;
	}

    /// <summary>
    /// Pushes a cursor and turns on feedback drawing only on the first frame a target is hovered.
    /// Later requests in the same frame, or on following frames, keep the cursor chosen first; a
    /// node marked MOVE last frame and asked for NORMAL now still shows MOVE.
    /// </summary>
    private void AddOverFeedback(GalaxyTargeteable overTarget, CursorManager.VelnotoCursors cursorFeedback = CursorManager.VelnotoCursors.NORMAL)
    {
        if(currentOverFeedbacks.Contains(overTarget))
        {
            return;
        }
        // Recording the target here each frame is what keeps its cursor from being popped by
        // CheckToRemoveOverFeedback.
        currentOverFeedbacks.Add(overTarget);

        if(!targeteablesWithOverFeedback.Contains(overTarget))
        {
            CursorManager.Instance.PushCursor(cursorFeedback);
            if (!cursorsOverFeedbacks.ContainsKey(overTarget))
            {
                cursorsOverFeedbacks.Add(overTarget, cursorFeedback);
            } else
            {
                cursorsOverFeedbacks[overTarget] = cursorFeedback;
            }
                

            if (overTarget.gameObject != null)
            {
                overTarget.DrawCursorOverFeedback(true);
            }
        }
    }
    public bool HasAlreadyOverFeedback(GalaxyTargeteable overTarget)
    {
        return targeteablesWithOverFeedback.Contains(overTarget);
    }
    /// <summary>
    /// Pops the cursor and turns off feedback drawing for each target shown last frame but not
    /// requested this frame. It then makes this frame's set the new previous set; entries that
    /// compare equal to null are skipped.
    /// </summary>
    private void CheckToRemoveOverFeedback()
    {
        foreach(var overTarget in targeteablesWithOverFeedback)
        {
            if(overTarget == null)
            {
            } else if(!currentOverFeedbacks.Contains(overTarget))
            {
                CursorManager.Instance.PopCursor(cursorsOverFeedbacks[overTarget]);
                cursorsOverFeedbacks.Remove(overTarget);
                overTarget.DrawCursorOverFeedback(false);
            }
        }
        
        // A copy is taken because currentOverFeedbacks is cleared at the start of the next Update.
        targeteablesWithOverFeedback = new List<GalaxyTargeteable>(currentOverFeedbacks);
    }

    /// <summary>
    /// Runs while the planet screen is open. A left mouse-down on the human turn over a lockable
    /// planet switches to that planet, and the result is always false.
    /// </summary>
    bool HandleInputPlanetView() {
        GalaxyTargeteable hoverPlanet = GetHoverTargeteableByType(TargeteableType.Planet, hoveringTargeteables);
        bool thereIsPlanetHover = hoverPlanet != null && hoverPlanet.canBeLocked;
        bool isHumanTurn = VelnotoGame.Get().IsHumanPlayersTurn;
        bool OnLeftClickMouseDown = isHumanTurn && GameInput.Get().OnClickDown();

        if (thereIsPlanetHover && OnLeftClickMouseDown) {
            Unselect();
            SelectFocusedPlanet(hoverPlanet);
        }
        return false;
    }

  	/// <summary>
  	/// Clears the selection by dispatching a nested-icon selection message with no icon, then ends
  	/// any target picking. Callers that select something call this first.
  	/// </summary>
  	void Unselect() {
        VelnotoGame.Get().DispatchMessage(new MessageNestedIconSelected(null, false, false));
        this.galaxyView.SetTargetPicking(StageGalaxyView.State.None);
    }

    /// <summary>
    /// Uses the ship-favouring choice among hovered targets and reports whether it is a fleet icon;
    /// returns false when nothing is hovered.
    /// </summary>
    public bool isOverFleet()
    {
        GalaxyTargeteable hoverShip = this.GetBestTargeteablePriorizeShips(hoveringTargeteables);
        
        if (hoverShip == null) 
            return false;            
        return hoverShip.IsFleetIcon();
    }

    /// <summary>
    /// On a planet with the local player's own settlement, Shift-click toggles the rally point and
    /// a plain click opens the planet view. Other planets open only if explored.
    /// </summary>
    public void SelectFocusedPlanet(GalaxyTargeteable target) {
		if (target == null || target.Body == null)
			return;

		StageGalaxyView sgv = GameStage.Ref.GetStage<StageGalaxyView>();
		VisualPlanetData vpd = sgv.galaxyManager.Get<VisualPlanetData> (target.Body.ID);

        if(vpd.Settlement != null && vpd.Settlement.Owner.ID == Client.GetLocalPlayerCivilization().ID) {
            if(Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) {
                // Any previous rally point is cleared first. Shift-clicking the same planet again
                // therefore just removes it, while a different planet moves it here.
                NavigationNode previousTarget = Client.GetLocalPlayerCivilization().lastPlanetDestination;
                if(previousTarget != null) {
                    // An id of -1 clears the rally point; the old node is refreshed so its marker
                    // disappears.
                    Client.Send (new ActionRallyPoint (Client.GetLocalPlayerCivilization().ID, -1, false));
		            sgv.OnNodeVisibilityChanged (sgv.galaxyManager.Get<VisualPlanetData> (previousTarget.ID));
                    if(previousTarget.ID == target.Body.ID) {
                        return;
                    }
                }
                
                Client.Send (new ActionRallyPoint (Client.GetLocalPlayerCivilization().ID, target.Body.ID, false));

			    // Refreshes the chosen planet's node in the view after the new rally point is
			    // sent.
			    sgv.OnNodeVisibilityChanged (vpd);
            } else {
				galaxyView.ChangeToPlanetView(target.Body.ID);
				AudioManager.Ref.Play("STARMAP_CLICK");
            }
        }
        else if(vpd.IsExplored())
        {
			galaxyView.ChangeToPlanetView(target.Body.ID);
			AudioManager.Ref.Play("STARMAP_CLICK");
        }
    }

    /// <summary>
    /// Hides the structure pop-up and clears the current selection before telling the target it was
    /// selected. Calling Unselect afterwards would clear the new selection.
    /// </summary>
    public void SelectFocusedFleet(GalaxyTargeteable targeteable) {
        UIManager.Get().GetState<UIStateGalaxy>().HideStructurePopUp();
        Unselect();
        targeteable.OnSelect();
        AudioManager.Ref.Play("FLEET_SELECT");
    }

    /// <summary>
    /// Rebuilds hoveringTargeteables from a raycast through the cursor. When the cursor is disabled
    /// or UI input is blocked, it returns early and the list keeps last frame's entries.
    /// </summary>
    public void RefreshHoveringObjects()
    {
        if (GameInput.Get().IsCursorDisabled() || UIManager.Get().IsInputBlocked()) { return; }

        RaycastHit hit;
        GalaxyTargeteable icon = null;
        Vector3 inputPosition = GameInput.Get().GetInputPosition();
        Ray ray;
        // Normalises the cursor to screen fractions for ignoreHoveringObjects; x 960 on a
        // 1920-pixel-wide screen gives 0.5.
        float th_y = inputPosition.y / Screen.height;
        float th_x = inputPosition.x / Screen.width;

        if (ignoreHoveringObjects(th_y,th_x))
        {
            hoveringTargeteables.Clear();
            return;
        }

        ray = GameStage.Ref.gameCamera.ScreenPointToRay(inputPosition);
        // Only colliders on the mouseIntersect and NestedIcon layers within 1000 units are hit.
        int mask = 1 << LayerMask.NameToLayer("mouseIntersect") | 1 << LayerMask.NameToLayer("NestedIcon");
        RaycastHit[] intersections = Physics.RaycastAll(ray, 1000, mask);

        hoveringTargeteables.Clear();

        for (int i = 0; i < intersections.Length; i++)
        {
            hit = intersections[i];
            StructureInfo si = hit.collider.transform.parent.gameObject.GetComponent<StructureInfo>();

            // A hit whose parent has a StructureInfo stops the scan, so hits after it in the array
            // are not collected.
            if(si != null) {
                break;
            }

            // The targeteable is looked up on the collider, then through a GalaxyTargeteableLink,
            // then on the collider's parent. Hits that yield none are skipped.
            icon = hit.collider.gameObject.GetComponent<GalaxyTargeteable>();

            if (icon == null)
            {
                var link = hit.collider.gameObject.GetComponent<GalaxyTargeteableLink>();

                if (link)
                {
                    icon = link.Targeteable;
                }
            }

            if (icon == null)
            {
                icon = hit.collider.gameObject.transform.parent.GetComponent<GalaxyTargeteable>();
            }

            if (icon == null)
            {
                continue;
            }

            hoveringTargeteables.Add(icon);
        }
        
        // The 2D galaxy fleet icon under the cursor is appended last, and only if it is
        // selectable, so raycast hits come first in type queries.
        if(fleetIconsGalaxy) {
            icon = fleetIconsGalaxy.CheckFleetIconCursorOver();

            if(icon != null && icon.IsSelectable()) {
                hoveringTargeteables.Add(icon);
            }
        }
    }

    /// <summary>
    /// Returns the first fleet icon with star-system fleet data after currentTargeteable, wrapping
    /// around, or currentTargeteable itself when there is none. For [A, planet, B] with A current,
    /// it checks the planet, then B, and returns B. For [planet, A], it checks the planet and
    /// returns A.
    /// </summary>
    GalaxyTargeteable CycleToNextStarSystemFleet(GalaxyTargeteable currentTargeteable, List<GalaxyTargeteable> targeteables)
    {
        if (targeteables.Count <= 1)
        {
            return currentTargeteable;
        }
        if (!targeteables.Contains(currentTargeteable))
        {
            return currentTargeteable;
        }

        var currentIndex = targeteables.IndexOf(currentTargeteable);

        for (var i = 1; i < targeteables.Count; i++)
        {
            var index = (currentIndex + i) % targeteables.Count;
            if (targeteables[index].IsFleetIcon() && targeteables[index].GetFiss() != null)
            {
                return targeteables[index];
            }
        }
        return currentTargeteable;
    }
    /// <summary>
    /// Returns the first hovered target that matches type, so list order decides ties. A tutorial
    /// mask of 2 lets Planet (3) through, since 3 &amp; 2 is 2, but blocks Ship (256) and NavNode
    /// (1). With the mask at -1, nothing is returned.
    /// </summary>
    GalaxyTargeteable GetHoverTargeteableByType(TargeteableType type, List<GalaxyTargeteable> targets)
    {
        Civilization local = Client.GetLocalPlayerCivilization();
        GalaxyTargeteable ret = null;
        if(guidedTutorialHoverTypeAvailableFor == -1) {
            return ret;
        }
        if(guidedTutorialHoverTypeAvailableFor > 0 && ((int)type & guidedTutorialHoverTypeAvailableFor) == 0) {
            return ret;
        }
        foreach (var target in targets) {

            // With a tutorial target set, targets whose body has a different ID are skipped;
            // targets without a body are kept.
            if(guidedTutorialAllowedTargetID > 0 && target.Body != null && target.Body.ID != guidedTutorialAllowedTargetID) {
                continue;
            }
 
            bool targeteableExists = target != null;
            bool isFleet = targeteableExists && target.IsFleetIcon();
            bool hasFissData = isFleet && target.GetFiss() != null;
            bool hasFigData = isFleet && target.GetFig() != null;
            // A fleet counts as the local player's when either its star-system data or its galaxy
            // data is owned by the local civilization. Any other fleet counts as an enemy.
            bool fleetBelongsToHumanPlayer = isFleet && ((hasFissData && target.GetFiss ().Owner.ID == local.ID) ||
                (hasFigData && target.GetFig ().Owner.ID == local.ID));
            bool fleetBelongsToEnemies = isFleet && !fleetBelongsToHumanPlayer;

            bool hoverIsNavPoint = targeteableExists && target.NavNode is NavigationNode;
            bool hoverIsAnomaly = hoverIsNavPoint && target.NavNode is Anomaly;
            bool hoverIsWarpgate = hoverIsNavPoint && target.NavNode is Warpgate;
            bool hoverIsStar = hoverIsNavPoint && target.NavNode is Star;
            bool hoverIsPlanet = hoverIsNavPoint && target.NavNode is Planet;
            bool hoveringOverColony = hoverIsPlanet && (target.NavNode as Planet).HasColony();
            bool hoveringOverMyColony = hoveringOverColony && (target.NavNode as Planet).Colony.Owner.ID == local.ID;
            bool hoveringOverNotMyColony = hoveringOverColony && !hoveringOverMyColony;
            bool structureIsCompleted = target.GetDevelopment() != null && target.GetDevelopment().IsCompleted();
            bool structureIsUnderConstruction = target.GetDevelopment() != null && !target.GetDevelopment().IsCompleted();
		    bool structureNotBelongingToPlayer = target.GetDevelopment() != null && !(target.GetDevelopment().Owner.ID == local.ID);

            // The requested type is compared by equality, so asking for Colony matches any colony.
            // The bit layout of the enum matters only for the tutorial mask above.
            if (type == TargeteableType.PlayerColony && hoveringOverMyColony) {
                ret = target;
                break;
            } else if (type == TargeteableType.NonPlayerColony && hoveringOverNotMyColony) {
                ret = target;
                break;
            } else if (type == TargeteableType.Colony && hoveringOverColony) {
                ret = target;
                break;
            } else if (type == TargeteableType.Planet && hoverIsPlanet && !structureIsUnderConstruction) {
                // A planet whose development is under construction is not returned for a Planet
                // query.
                ret = target;
                break;
            } else if (type == TargeteableType.Star && hoverIsStar) {
                ret = target;
                break;
            } else if (type == TargeteableType.Warpgate && hoverIsWarpgate) {
                ret = target;
                break;
            } else if (type == TargeteableType.Anomaly && hoverIsAnomaly) {
                ret = target;
                break;
            } else if (type == TargeteableType.NavNode && hoverIsNavPoint) {
                ret = target;
                break;
            } else if (type == TargeteableType.NonPlayerShip && fleetBelongsToEnemies) {
                ret = target;
                break;
            } else if (type == TargeteableType.PlayerShip && fleetBelongsToHumanPlayer) {
                ret = target;
                break;
            } else if (type == TargeteableType.Ship && isFleet) {
                ret = target;
                break;
            } else if (type == TargeteableType.NodeDevelopmentStructure && (structureIsCompleted || structureIsUnderConstruction)) {
			    ret = target;
			    break;
			} else if (type == TargeteableType.NonPlayerStructure && structureNotBelongingToPlayer) {
				ret = target;
				break;
			}
		}

        return ret;
    }
    /// <summary>
    /// Starts with the first target and keeps replacing it with the next one while it is not a
    /// fleet icon. Once it holds a fleet, it switches only to later fleets whose star-system icon
    /// belongs to the local player. [planet, enemy fleet, own fleet] ends on the own fleet, [enemy
    /// fleet, planet] stays on the enemy fleet, and with no fleets the last target wins.
    /// </summary>
    GalaxyTargeteable GetBestTargeteablePriorizeShips(List<GalaxyTargeteable> targeteables) {
        Civilization local = Client.GetLocalPlayerCivilization();
        GalaxyTargeteable ret = null;
        foreach (var target in targeteables) {
            if (ret == null) {
                ret = target;
            } else if (!ret.IsFleetIcon()) {
                ret = target;
            } else if (target.IsFleetIcon() && target.iconStarSystem.Owner == local) {
                ret = target;
            }
        }
        return ret;
    }
    /// <summary>
    /// Starts with the first target and replaces it with any later non-fleet at a different node
    /// than the selected fleet, or any later fleet with a different owner. A fleet must be selected
    /// in one of the two icon managers, since its owner and node are read first.
    /// </summary>
    GalaxyTargeteable GetBestTargeteablePriorizeNoShips(List<GalaxyTargeteable> targeteables) {
        GalaxyTargeteable ret = null;
        Civilization fleetIconOwner = fleetIconsStarSystem.IsAnyFleetIconSelected() ? fleetIconsStarSystem.GetSelectedFleetIcon().Owner : fleetIconsGalaxy.SelectedFleetIcon.Owner;
		NavigationNode fleetIconOwnerNavNode = fleetIconsStarSystem.IsAnyFleetIconSelected() ? fleetIconsStarSystem.GetSelectedFleetIcon().Orbiting : fleetIconsGalaxy.SelectedFleetIcon.Orbiting;
        foreach (var target in targeteables) {
            if (ret == null) {
                ret = target;
            } else if (!target.IsFleetIcon() && target.NavNode != fleetIconOwnerNavNode) {
                ret = target;
            } else if (target.IsFleetIcon() && target.iconStarSystem.Owner != fleetIconOwner) {
                ret = target;
            }
        }
        return ret;
    }
}
