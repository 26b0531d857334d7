/*
 * Keeps the galaxy screen's screen-space overlays in step with the map: development markers, fleet
 * flags, planet colony labels and star names. OnLoaded subscribes to message types on MsgSink and
 * LateMsgSink and seeds the overlays from the galaxy manager's visual data. OnUnloaded clears star
 * names and unsubscribes the same types. OnMessage routes each message to the overlay controllers
 * it affects. LateUpdate repositions overlays only when the camera moved, the screen was resized,
 * everything was marked dirty, or a controller reports itself dirty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Backend;
using Galaxy;
using static Localization;

//------------------------------------
public class UUIStateGalaxy : UUIState, IMessageReceiver
{
    public Camera galaxyCameraUI;
    public Camera starsystemCameraUI;
    public UUIGalaxyDevelopments developsController;
    public UUIFleetIconFlags fleetFlags;
    public UUIFleetIconEtas fleetEtas;
    public UUIPlanetColonies planetColonies;
    public UUIGalaxyStarNames starNames;

    private Reporter report = new Reporter("UUIStateGalaxy");
    /// <summary>
    /// SetCameraPosDirty sets this to zero, so the next LateUpdate repositions everything whenever
    /// the camera is anywhere but the origin.
    /// </summary>
    private Vector3 lastCameraPos = Vector3.zero;
    /// <summary>
    /// Together with prevHeight, this holds the screen size at the last update; a resize forces a
    /// reposition.
    /// </summary>
    private int prevWidth;
    private int prevHeight;
    private StageGalaxyView sgv;
    /// <summary>
    /// This is a one-shot flag set on a language change; LateUpdate reads it and clears it on the
    /// same frame.
    /// </summary>
    private bool isAllDirty = false;
    /// <summary>
    /// Holds fleet icons between MoveStart and MoveEnd or Hide; LateUpdate refreshes their flags
    /// every frame while galaxyZoomShown is true.
    /// </summary>
    private List<FleetIconStarSystem2> movingFleetIcons = new List<FleetIconStarSystem2> ();

    //------------------------------------
    public override void OnLoaded()
    {
        Initialize ();
    }

    //------------------------------------
    private void Initialize()
    {
        // LateUpdate and most handlers dereference sgv, so this must run before the first
        // LateUpdate.
        sgv = GameStage.Ref.GetStage<StageGalaxyView> ();

        // Each registration here has a matching unregistration on the same sink in OnUnloaded.
        // Adding a message type means updating both, or this state keeps receiving that message
        // after unloading.
        VelnotoGame.Get ().MsgSink.RegisterObserver<MessageVisualNodeChanged> (this);
        VelnotoGame.Get ().MsgSink.RegisterObserver<MessageServerStatusChanged> (this);
        VelnotoGame.Get ().MsgSink.RegisterObserver<MessageUIStateChanged> (this);
        VelnotoGame.Get ().MsgSink.RegisterObserver<MessageFleetIconVisibilityChanged> (this);
        VelnotoGame.Get ().MsgSink.RegisterObserver<MessageGuidedTutorial> (this);
        VelnotoGame.Get ().MsgSink.RegisterObserver<MessageOnIndependentQuestResolution>(this);
        VelnotoGame.Get ().MsgSink.RegisterObserver<MessageToggleAgentPortrait> (this);

        // Settlement, rename, language and colony-refresh messages arrive through LateMsgSink
        // instead of MsgSink.
        VelnotoGame.Get ().LateMsgSink.RegisterObserver<MessageRefreshAllColonies> (this);
        VelnotoGame.Get ().LateMsgSink.RegisterObserver<MessageOnSettlementCreated> (this);
        VelnotoGame.Get ().LateMsgSink.RegisterObserver<MessageOnSettlementOwnerChanged> (this);
        VelnotoGame.Get ().LateMsgSink.RegisterObserver<MessageOnSettlementDestroyed> (this);
        VelnotoGame.Get ().LateMsgSink.RegisterObserver<MessageOnStarRenamed> (this);
        VelnotoGame.Get ().LateMsgSink.RegisterObserver<MessageOnMainLanguageChanged>(this);

        // Every visual node is offered to the developments controller and all stars go to the name
        // labels. Only planets that already have a colony get a colony label.
        foreach (VisualNodeData visualNodeData in sgv.galaxyManager.GetAll<VisualNodeData> ())
        {
            developsController.TryToAdd (visualNodeData);
        }

        List<VisualStarData> starData = sgv.galaxyManager. GetAll<VisualStarData> ();
        starNames.AddFromStarList (starData);

        foreach (VisualPlanetData visualPlanetData in sgv.galaxyManager.GetAll<VisualPlanetData> ())
        {
            if (visualPlanetData.Colony != null)
            {
                planetColonies.AddColony (visualPlanetData);
            }
        }
    }

    //------------------------------------
    public override void OnUnloaded()
    {
        starNames.ClearAll ();

        VelnotoGame.Get ().MsgSink.UnregisterObserver<MessageFleetIconVisibilityChanged> (this);
        VelnotoGame.Get ().MsgSink.UnregisterObserver<MessageVisualNodeChanged> (this);
        VelnotoGame.Get ().MsgSink.UnregisterObserver<MessageServerStatusChanged> (this);
        VelnotoGame.Get ().MsgSink.UnregisterObserver<MessageUIStateChanged> (this);
        VelnotoGame.Get ().MsgSink.UnregisterObserver<MessageGuidedTutorial> (this);
        VelnotoGame.Get ().MsgSink.UnregisterObserver<MessageOnIndependentQuestResolution>(this);
        VelnotoGame.Get ().MsgSink.UnregisterObserver<MessageToggleAgentPortrait> (this);

        VelnotoGame.Get ().LateMsgSink.UnregisterObserver<MessageRefreshAllColonies> (this);
        VelnotoGame.Get ().LateMsgSink.UnregisterObserver<MessageOnSettlementCreated> (this);
        VelnotoGame.Get ().LateMsgSink.UnregisterObserver<MessageOnSettlementOwnerChanged> (this);
        VelnotoGame.Get ().LateMsgSink.UnregisterObserver<MessageOnSettlementDestroyed> (this);
        VelnotoGame.Get ().LateMsgSink.UnregisterObserver<MessageOnStarRenamed> (this);
        VelnotoGame.Get ().LateMsgSink.UnregisterObserver<MessageOnMainLanguageChanged>(this);

        base.OnUnloaded ();
    }

    //------------------------------------
    void LateUpdate() 
    {
        // galaxyZoomShown is true exactly when IsZoomShowingGalaxy returns false. In that case the
        // star-system UI camera is enabled and the planet, development and fleet overlays update.
        // Otherwise the galaxy UI camera is enabled and the star names update.
        bool galaxyZoomShown = !sgv.galaxyCameraController.IsZoomShowingGalaxy();

        bool mustUpdate = isAllDirty
            || (lastCameraPos != GameStage.Ref.gameCamera.transform.position)
            || (Screen.width != prevWidth || Screen.height != prevHeight);

        // The flag is consumed here whether or not anything else changed, so a language change
        // forces one update.
        isAllDirty = false;

        if(mustUpdate == true)
        {
            // Storing the new camera position and screen size lets later frames skip the
            // reposition until something changes again.
            lastCameraPos = GameStage.Ref.gameCamera.transform.position;
            prevWidth= Screen.width;
            prevHeight = Screen.height;

            galaxyCameraUI.enabled = !galaxyZoomShown;
            starsystemCameraUI.enabled = galaxyZoomShown;
        }

        if(galaxyZoomShown == true && planetColonies != null)
        {
            // Each overlay also refreshes on its own dirty flag, so changes inside a controller
            // are drawn even without camera movement.
            if(planetColonies.IsDirty() || mustUpdate == true)
            {
                UpdatePlanetsPositions();
            }
        }

        if(galaxyZoomShown == false && starNames != null)
        {
            if(starNames.IsDirty() || mustUpdate == true)
            {
                starNames.RefreshPositions ();
            }
        }

        if(galaxyZoomShown == true)
        {
            if(mustUpdate == true || developsController.IsDirty() == true)
            {
                developsController.RefreshPositions ();
            }
        }

        if(galaxyZoomShown == true)
        {
            // Moving fleets change position while the camera stays still, so their flags are
            // refreshed every frame instead of waiting for mustUpdate.
            foreach(FleetIconStarSystem2 movingFleetIcon in movingFleetIcons)
            {
                fleetFlags.TryToRefresh (movingFleetIcon);
            }

            if(mustUpdate == true || fleetFlags.IsDirty() == true)
            {
                fleetFlags.RefreshPositions ();
            }
        }
    }

    //------------------------------------
    private void RefreshUUIStateVisibility()
    {
        gameObject.SetActive (sgv.IsGalaxyScreen ());
    }

    //------------------------------------
    public void OnMessage(Message msg)
    {
        // Messages are tested in order and only the first matching branch runs.
        if(msg.IsType<MessageServerStatusChanged> () == true)
        {
            MessageServerStatusChanged statusChanged = msg.Cast<MessageServerStatusChanged> ();

            // Only the TurnComplete stage triggers work. All development markers, star names and
            // planet names are rebuilt, then a reposition is forced on the next LateUpdate.
            if(statusChanged.newServerStage == Backend.Core.Universe.ServerStatus.TurnComplete)
            {
                developsController.ForceRefreshAll ();

                UpdateStarNames ();
                UpdatePlanetNames ();
                SetCameraPosDirty ();
            }
        }
        else if(msg.IsType<MessageOnSettlementCreated> ())
        {
            MessageOnSettlementCreated msgUpdateColony = msg.Cast<MessageOnSettlementCreated> ();
            StageGalaxyView galaxyView = GameStage.Ref.GetStage<StageGalaxyView> ();
            // Each of the three settlement messages resolves the settlement's star to its
            // VisualStarData and refreshes that star's label.
            VisualStarData vStar = galaxyView.galaxyManager.Get<VisualStarData> (msgUpdateColony.NodeChanged.GetStar ().ID);

            starNames.RefreshStarInfo (vStar);
        }
        else if(msg.IsType<MessageOnSettlementOwnerChanged> ())
        {
            MessageOnSettlementOwnerChanged msgUpdateColony = msg.Cast<MessageOnSettlementOwnerChanged> ();
            StageGalaxyView galaxyView = GameStage.Ref.GetStage<StageGalaxyView> ();
            VisualStarData vStar = galaxyView.galaxyManager.Get<VisualStarData> (msgUpdateColony.NodeChanged.GetStar ().ID);

            starNames.RefreshStarInfo (vStar);
        }
        else if(msg.IsType<MessageOnSettlementDestroyed> ())
        {
            MessageOnSettlementDestroyed msgUpdateColony = msg.Cast<MessageOnSettlementDestroyed> ();
            StageGalaxyView galaxyView = GameStage.Ref.GetStage<StageGalaxyView> ();
            VisualStarData vStar = galaxyView.galaxyManager.Get<VisualStarData> (msgUpdateColony.NodeChanged.GetStar ().ID);

            starNames.RefreshStarInfo (vStar);
        }
        else if(msg.IsType<MessageUIStateChanged> ())
        {
        }
        else if(msg.IsType<MessageFleetIconVisibilityChanged> ())
        {
            MessageFleetIconVisibilityChanged msgFleetIconVisibilityChanged = msg as MessageFleetIconVisibilityChanged;
            FleetIconVisibilityMessageHandler (msgFleetIconVisibilityChanged.fiss, msgFleetIconVisibilityChanged.change);

        }
        else if(msg.IsType<MessageVisualNodeChanged> ())
        {
            MessageVisualNodeChanged msgNodeChanged = msg as MessageVisualNodeChanged;
            VisualNodeData changedNode = msgNodeChanged.nodeChanged;

            // The generic node handler runs first for every node type, then stars and planets get
            // their own handling.
            VisualNodeChangedMessageHandler (msgNodeChanged, changedNode);

            if(changedNode is VisualStarData)
            {
                VisualStarChangedMessageHandler(changedNode as VisualStarData, msgNodeChanged.changeType);
            }
            else if(changedNode is VisualPlanetData)
            {
                VisualPlanetMessageHandler(changedNode as VisualPlanetData, msgNodeChanged.changeType);
            }
        }
        else if(msg.IsType<MessageOnIndependentQuestResolution>() == true)
        {
            var nowikidata = msg.Cast<MessageOnIndependentQuestResolution> ();

            // Nothing is refreshed if the message has no independent civilization or that
            // civilization has no main colony. Otherwise the label of the colony's placement
            // planet is refreshed.
            if (nowikidata.independentCiv != null)
            {
                if(nowikidata.independentCiv.GetMainColony() != null)
                {
                    VisualPlanetData vPlanet = sgv.galaxyManager.Get<VisualPlanetData> (nowikidata.independentCiv.GetMainColony ().Placement.ID);
                    planetColonies.RefreshPlanetInfo (vPlanet);
                }
            }
        }
        else if(msg.IsType<MessageToggleAgentPortrait>() == true)
        {
            var msgToggleAgentPortrait = (MessageToggleAgentPortrait) msg;
            var targetSpy = msgToggleAgentPortrait.targetSpy;
            // Hiding passes an empty key; the spy's portrait key is read only when show is true.
            var key = msgToggleAgentPortrait.show == true ? targetSpy.PortraitKey : string.Empty;
            planetColonies.ToggleAgentPortrait(msgToggleAgentPortrait.atPlanet.ID, key);
        }
        else if(msg.IsType<MessageGuidedTutorial>() == true)
        {
            MessageGuidedTutorial msgGuidedTutorial = msg as MessageGuidedTutorial;
            // While the guided tutorial asks for it, planet colony labels ignore input.
            planetColonies.inputDisabled = msgGuidedTutorial.lockPlanetNameInteraction;
        }
        else if(msg.IsType<MessageRefreshAllColonies>() == true)
        {
            MessageRefreshAllColonies msgRefreshAllColony = msg as MessageRefreshAllColonies;
            planetColonies.RefreshPlanetsInfo (msgRefreshAllColony.affectedCiv.ID);
        }
        else if(msg.IsType<MessageOnStarRenamed>() == true)
        {
            MessageOnStarRenamed msgStarNameChanged = msg as MessageOnStarRenamed;

            if(msgStarNameChanged.NodeChanged is Backend.Galaxy.Star)
            {
                Backend.Galaxy.Star star = msgStarNameChanged.NodeChanged as Backend.Galaxy.Star;
                VisualStarData vStar = sgv.galaxyManager.Get<VisualStarData> (star.ID);

                // The star label is refreshed only if a visual star exists, but the planet labels
                // for the star are refreshed either way.
                if (vStar != null)
                {
                    starNames.RefreshStarInfo (vStar);
                }

                planetColonies.RefreshPlanetsInfo (star);
            }
        }
        else if(msg.IsType<MessageOnMainLanguageChanged>() == true)
        {
            // The labels are rebuilt with the new text here, and isAllDirty makes the next
            // LateUpdate reposition every overlay to fit it.
            isAllDirty = true;
            starNames.ForceRefresh ();
            planetColonies.ForceRefresh ();
        }
    }

    private void SetCameraPosDirty ()
    {
        lastCameraPos = Vector3.zero;
    }

    /// <summary>
    /// Rebuilds the contents of all planet labels, then repositions them straight away instead of
    /// waiting for LateUpdate.
    /// </summary>
    private void UpdatePlanetNames ()
    {
        planetColonies.RefreshPlanetsInfo ();
        UpdatePlanetsPositions ();
    }

    private void UpdatePlanetsPositions ()
    {
        float alpha = PlanetInfoAlphaValue ();

        if (alpha < 0.01f)
        {
            alpha = 0;
        }

        planetColonies.RefreshPositions();
    }

    private float StarNamesAlphaValue ()
    {
        return sgv.galaxyCameraController.starNamesAlphaCurve.Evaluate(sgv.galaxyCameraController.zoom);
    }

    /// <summary>
    /// Evaluates the camera's planet info alpha curve at the current zoom.
    /// </summary>
    public float PlanetInfoAlphaValue ()
    {
        return sgv.galaxyCameraController.planetInfoAlphaCurve.Evaluate(sgv.galaxyCameraController.zoom);
    }

    private void UpdateStarNames()
    {
        List<VisualStarData> starData = sgv.galaxyManager.GetAll<VisualStarData>();
        starNames.RefreshFromStarList (starData);
    }

    /// <summary>
    /// Show adds a flag and Changed refreshes one. MoveStart starts per-frame tracking, MoveEnd
    /// refreshes once and stops tracking, and Hide removes both the flag and any tracking.
    /// MoveStart appends without checking for duplicates, and each removal drops one entry.
    /// </summary>
    private void FleetIconVisibilityMessageHandler(FleetIconStarSystem2 fiss, MessageFleetIconVisibilityChanged.ChangeType changeType)
    {
        if(changeType == MessageFleetIconVisibilityChanged.ChangeType.Show)
        {
            fleetFlags.TryToAdd (fiss);
        }
        else if(changeType == MessageFleetIconVisibilityChanged.ChangeType.Hide)
        {
            fleetFlags.TryToRemove (fiss);

            if(movingFleetIcons.Contains(fiss) == true)
            {
                movingFleetIcons.Remove (fiss);
            }
        }
        else if(changeType == MessageFleetIconVisibilityChanged.ChangeType.Changed)
        {
            fleetFlags.TryToRefresh (fiss);
        }
        else if(changeType == MessageFleetIconVisibilityChanged.ChangeType.MoveStart)
        {
            movingFleetIcons.Add (fiss);

        }
        else if(changeType == MessageFleetIconVisibilityChanged.ChangeType.MoveEnd)
        {
            fleetFlags.TryToRefresh (fiss);

            if(movingFleetIcons.Contains(fiss) == true)
            {
                movingFleetIcons.Remove (fiss);
            }
        }
    }

    /// <summary>
    /// A detection or build change refreshes a tracked node and adds an untracked one. Losing
    /// detection, becoming undiscovered or losing a settlement removes the marker. Exploring a node
    /// or building a settlement adds it.
    /// </summary>
    private void VisualNodeChangedMessageHandler(MessageVisualNodeChanged msgNodeChanged, VisualNodeData changedNode)
    {
        if(msgNodeChanged.changeType == MessageVisualNodeChanged.Type.NodeDetected)
        {
            if (developsController.IsTracked(changedNode) == true)
            {
                developsController.TryToRefresh (changedNode);
            }
            else
            {
                developsController.TryToAdd (changedNode);
            }

            // The fleet flags of icons orbiting this node are refreshed together with its marker.
            RefreshAllFleetFlagsAtNode (changedNode);
        }
        else if(msgNodeChanged.changeType == MessageVisualNodeChanged.Type.NodeDetectionLost)
        {
            developsController.TryToRemove (changedNode);
        }
        else if(msgNodeChanged.changeType == MessageVisualNodeChanged.Type.NodeUndiscovered)
        {
            developsController.TryToRemove (changedNode);
        }
        else if(msgNodeChanged.changeType == MessageVisualNodeChanged.Type.NodeExplored)
        {
            developsController.TryToAdd (changedNode);
        }
        else if(msgNodeChanged.changeType == MessageVisualNodeChanged.Type.SettlementBuilded)
        {
            developsController.TryToAdd (changedNode);
            RefreshAllFleetFlagsAtNode (changedNode);
        }
        else if(msgNodeChanged.changeType == MessageVisualNodeChanged.Type.SettlementLost)
        {
            developsController.TryToRemove (changedNode);
            RefreshAllFleetFlagsAtNode (changedNode);
        }
        else if(msgNodeChanged.changeType == MessageVisualNodeChanged.Type.SettlementBuildChanged)
        {
            if (developsController.IsTracked(changedNode) == true)
            {
                developsController.TryToRefresh (changedNode);
            }
            else
            {
                developsController.TryToAdd (changedNode);
            }
        }
    }

    private void RefreshAllFleetFlagsAtNode(VisualNodeData changedNode)
    {
        // GetOrbitingFleetIcons is looked up by the node's backend source, not by the visual data.
        foreach(FleetIconStarSystem2 fiss in sgv.fleetIcons3D.GetOrbitingFleetIcons(changedNode.NodeSource))
        {
            fleetFlags.TryToRefresh (fiss);
        }
    }

    /// <summary>
    /// A star's name label is added when the star is explored and removed when it becomes
    /// unexplored or undiscovered. It is refreshed on detection changes; other change types leave
    /// it untouched.
    /// </summary>
    private void VisualStarChangedMessageHandler(VisualStarData visualStarData, MessageVisualNodeChanged.Type changeType)
    {
        if(changeType == MessageVisualNodeChanged.Type.NodeExplored)
        {
            starNames.AddStarInfo (visualStarData);
        }
        else if(changeType == MessageVisualNodeChanged.Type.NodeUnexplored)
        {
            starNames.RemoveStarInfo (visualStarData);
        }
        else if(changeType == MessageVisualNodeChanged.Type.NodeUndiscovered)
        {
            starNames.RemoveStarInfo (visualStarData);
        }
        else if(changeType == MessageVisualNodeChanged.Type.NodeDetected)
        {
            starNames.RefreshStarInfo (visualStarData);
        }
        else if(changeType == MessageVisualNodeChanged.Type.NodeDetectionLost)
        {
            starNames.RefreshStarInfo (visualStarData);
        }
    }

    private void VisualPlanetMessageHandler(VisualPlanetData visualPlanetData, MessageVisualNodeChanged.Type changeType)
    {
        // The parent star's label is refreshed alongside most planet changes. The colony label is
        // removed when the planet becomes undiscovered or unexplored or loses its settlement, and
        // refreshed for the other handled changes.
        VisualStarData visualStarData = visualPlanetData.Parent as VisualStarData;

        if(changeType == MessageVisualNodeChanged.Type.NodeDiscovered)
        {
            starNames.RefreshStarInfo (visualStarData);
        }
        else if(changeType == MessageVisualNodeChanged.Type.NodeUndiscovered)
        {
            starNames.RefreshStarInfo (visualStarData);
            planetColonies.RemoveColony (visualPlanetData);
        }
        else if(changeType == MessageVisualNodeChanged.Type.NodeExplored)
        {
                starNames.RefreshStarInfo (visualStarData);
                planetColonies.RefreshPlanetInfo (visualPlanetData);
        }
        else if(changeType == MessageVisualNodeChanged.Type.NodeUnexplored)
        {
            starNames.RefreshStarInfo (visualStarData);
            planetColonies.RemoveColony (visualPlanetData);
        }
        else if(changeType == MessageVisualNodeChanged.Type.SettlementBuilded)
        {
            starNames.RefreshStarInfo (visualStarData);
            planetColonies.RefreshPlanetInfo (visualPlanetData);
        }
        else if(changeType == MessageVisualNodeChanged.Type.SettlementOwnerChanged)
        {
            starNames.RefreshStarInfo (visualStarData);
            planetColonies.RefreshPlanetInfo (visualPlanetData);
            // An owner change is the only planet change that also plays a sound.
            PlayPlanetChangeOwnerSFX (visualPlanetData);
        }
        else if(changeType == MessageVisualNodeChanged.Type.SettlementLost)
        {
            starNames.RefreshStarInfo (visualStarData);
            planetColonies.RemoveColony (visualPlanetData);
        }
        else if(changeType == MessageVisualNodeChanged.Type.SettlementDistributionChanged)
        {
                planetColonies.RefreshPlanetInfo (visualPlanetData); //we don't refresh star colony stats because starnames doesnt show them
        }
        else if(changeType == MessageVisualNodeChanged.Type.SettlementBlockaded)
        {
            planetColonies.RefreshPlanetInfo (visualPlanetData);
        }
        else if(changeType == MessageVisualNodeChanged.Type.SettlementProductionChanged)
        {
            planetColonies.RefreshPlanetInfo (visualPlanetData);
        }
        else if(changeType == MessageVisualNodeChanged.Type.SettlementEventStateChanged)
        {
            planetColonies.RefreshPlanetInfo (visualPlanetData);
        }
        else if(changeType == MessageVisualNodeChanged.Type.NodeDetected)
        {
            starNames.RefreshStarInfo (visualStarData);
            planetColonies.RefreshPlanetInfo (visualPlanetData);
        }
        else if(changeType == MessageVisualNodeChanged.Type.NodeDetectionLost)
        {
            planetColonies.RefreshPlanetInfo (visualPlanetData);
            starNames.RefreshStarInfo (visualStarData);
        }
        else if(changeType == MessageVisualNodeChanged.Type.NodeSpyChanged)
        {
            planetColonies.RefreshPlanetInfo (visualPlanetData);
        }
    }

    public void VisibilitySafeChecks_UltraBrutalForce()
    {
    }

    private void PlayPlanetChangeOwnerSFX(VisualPlanetData visualPlanetData)
    {
        StageGalaxyView galaxyView = GameStage.Ref.GetStage<StageGalaxyView>();
        // The sound plays only if the planet has a node visual in the galaxy view, and it is
        // placed at that visual's transform.
        if (visualPlanetData != null && galaxyView != null && galaxyView.nodes.ContainsKey(visualPlanetData.ID) == true)
        {
            NavNodeVisual navNodeVisual = galaxyView.Get<NavNodeVisual>(visualPlanetData.ID);
            if (navNodeVisual != null)
            {
                AudioManager.Ref.Play("SFX_PLANET_CHANGE_OWNER", navNodeVisual.transform, false, new object[0]);
            }
        }
    }
}
