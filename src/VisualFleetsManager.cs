/*
 * Mirrors backend fleets as VisualFleet objects keyed by fleet ID and forwards every change to the
 * registered IFleetManagerListener instances. Fleet change messages enter through
 * DeriveFleetChangedMessage and either run at once or are queued, and Update runs at most one
 * queued message per frame. RunSingleMessage records the message as that fleet's open change with
 * a lock count of 0, applies it, and notifies listeners. Listeners can lock and unlock the change
 * while they animate. Once the count is at or below zero at the start of an Update, the change is
 * closed: MessageFleetAnimEnded goes to the backend, completion callbacks fire, and destroyed
 * fleets stop being tracked.
 */
using System.Collections.Generic;
using UnityEngine;
using System;
using Backend;
using Backend.Civilizations;
using Backend.Fleets;

/// <summary>
/// Backend Fleets visual representation controller.
/// </summary>
public class VisualFleetsManager :  MonoBehaviour, IMessageReceiver
{

    // ------------------------------
    // --  MONOBEHAVIOUR INTERFACE --

    /// <summary>
    /// Monobehaviour Initializer.
    /// </summary>
    public void OnEnable()
    {
        // Paired with the unregister call in OnDisable, so refresh messages only arrive while this
        // component is enabled.
        Backend.Core.Client.Get().RegisterMessageObserver<MessageRefreshFleets>(this);
    }
    /// <summary>
    /// Monobehaviour Finalization.
    /// </summary>
    public void OnDisable()
    {
        Backend.Core.Client.Get().UnregisterMessageObserver<MessageRefreshFleets>(this);
    }

    /// <summary>
    /// Debug toggles. Setting debugRebuildFromBackend runs one rebuild and then clears itself.
    /// </summary>
    public bool debugShowTrackingScreen = false;
    public bool debugRebuildFromBackend = false;
    /// <summary>
    /// When set, incoming fleet messages are queued, and one runs only on a frame where
    /// debugRunNextMessage is true.
    /// </summary>
    public bool debugRunStepByStep = false;
    public bool debugRunNextMessage = false;
    bool showingDebugTrackingScreen = false;
    Vector2 scrollPos;
    /// <summary>
    /// Monobehaviour Update.
    /// </summary>
    void Update()
    {
        // Closing runs before the next queued message. A change started in this frame therefore
        // stays open at least until the next Update, which gives listeners time to lock it.
        UpdateFleetsChangeTracking();

        // debug
        // --
        if (debugRebuildFromBackend)
        {
            debugRebuildFromBackend = false;
            RebuildFromBacked();
        }
        if (debugShowTrackingScreen)
        {
            // showingDebugTrackingScreen makes the push and the pop happen once per toggle, and it
            // restores mouse input on close.
            if (!showingDebugTrackingScreen)
            {
                showingDebugTrackingScreen = true;
                UIManager.Get().PushState(new UIState("DebugVisualFleetsManager"));
                UIManager.Get().GetCurrentState().Clear();
                GameInput.Get().DisableMouseInput(true);
            }
        }
        else
        {
            if (showingDebugTrackingScreen)
            {
                showingDebugTrackingScreen = false;
                UIManager.Get().PopState("DebugVisualFleetsManager");
                GameInput.Get().DisableMouseInput(false);
            }
        }

        // --
        if (!debugRunStepByStep || debugRunNextMessage)
        {
            debugRunNextMessage = false;
            if (enqueuedMessages.Count > 0)
            {
                RunSingleMessage(enqueuedMessages[0]);
                enqueuedMessages.RemoveAt(0);
            }
        }
        // --
        // debug
    }


    /// <summary>
    /// WARNING! Only Debug function. This will ignore the differences among Client/Server.
    /// If there is a process on the backend which don't change directly the Galaxy -e.g. a Projection- 
    /// this function will undone all changes and rebuild the fleets from the Backend.
    /// IT IS SLOW! Use it just for debug!
    /// </summary>
    public void RebuildFromBacked()
    {
        // ClearAll sends OnFleetRemoved for every fleet. BuildFromBackend then re-adds each
        // non-deleted fleet with reason ByReload.
        ClearAll();
        BuildFromBackend();
    }

    /// <summary>
    /// Update Tracking Enqueued messages with the one just received.
    /// The message replaces any previously tracked one for the same fleet.
    /// </summary>
    /// <param name="msg"></param>
    void AddFleetChangeTrack(MessageOnFleetChanged msg)
    {
        // A newer message for the same fleet replaces the open one and resets its locks to 0. The
        // replaced message is never closed, so no MessageFleetAnimEnded is sent for it.
        fleetChangeByID[msg.FocusedFleetID] = msg;
        fleetLocksByID[msg.FocusedFleetID] = 0;
    }

    /// <summary>
    /// Compares by reference. It is true only while this exact message is still the open change for
    /// its fleet.
    /// </summary>
    public bool IsFleetChangeTracked(MessageOnFleetChanged msg)
    {
        MessageOnFleetChanged tracked = null;
        if (!fleetChangeByID.TryGetValue(msg.FocusedFleetID, out tracked))
            return false;

        return (tracked == msg);
    }

    /// <summary>
    /// Closes every tracked fleet change whose locks have all been released.
    /// </summary>
    void UpdateFleetsChangeTracking()
    {
        // clean
        // --
        List<int> cleanList = new List<int>();
        // The keys are copied and removals are deferred to cleanList. Closing calls listeners and
        // the backend, which can lock, unlock or open changes while the loop runs.
        List<int> copyLocks = new List<int>(fleetLocksByID.Keys);
        foreach (int fleetID in copyLocks)
        {
            // Example: a listener locks once and later unlocks once, so the count goes 0, 1, 0,
            // and the change closes on the next Update. A negative count is reported but still
            // closed.
            if (fleetLocksByID[fleetID] <= 0)
            {
                if (fleetLocksByID[fleetID] < 0)
                {
                    ReportWarning("Unlocked more than locked. " + fleetChangeByID[fleetID].ToString());
                }
                cleanList.Add(fleetID);

                // send the finish notification
                // --
                try
                {
                    OnFleetChangeTrackingClosed(fleetChangeByID[fleetID]);
                }
                catch (Exception ex)
                {
                    ReportWarning(fleetChangeByID[fleetID].FocusedFleet,
                        "Unable to properly close fleet change message: " + fleetChangeByID[fleetID].ToString() 
                        + "\n" + ex.ToString());
                }
                // --
            }
        }
        foreach (int fleetID in cleanList)
        {
            fleetChangeByID.Remove(fleetID);
            fleetLocksByID.Remove(fleetID);
        }
        // --
        //clean
    }

    /// <summary>
    /// Locks count only against a fleet with an open change. Calls for other fleets are ignored,
    /// and each lock needs a matching unlock before the change can close.
    /// </summary>
    public void LockLastFleetChange(int fleetID)
    {
        if (fleetLocksByID.ContainsKey(fleetID))
            fleetLocksByID[fleetID] += 1;
    }

    public void UnlockLastFleetChange(int fleetID)
    {
        if (fleetLocksByID.ContainsKey(fleetID))
            fleetLocksByID[fleetID] -= 1;
    }

    // --  MONOBEHAVIOUR INTERFACE --
    // ------------------------------


    #region UPDATES

    /// <summary>
    /// Incoming Backend message dispatcher.
    /// </summary>
    public void OnMessage(Message msg)
    {
        // Only MessageRefreshFleets is handled. It recomputes visibility for every tracked fleet.
        if (msg.IsType<MessageRefreshFleets>())
        {
            RefreshVisibility();
        }
    }

    #endregion


    #region LISTENERS

    /// <summary>
    /// Register a listener to be notified when changes happen to the tracked fleet,
    /// like: new fleet, fleet changing location, destroyed fleet or combat happening.
    /// </summary>
    /// <param name="listenerToAdd"></param>
    public void RegisterListener(IFleetManagerListener listenerToAdd)
    {
        // Null and duplicate listeners are rejected with a warning, so each listener gets each
        // event once.
        if (listenerToAdd == null)
        {
            ReportWarning("Unable to register Listener. Invalid parameter: (listenerToAdd==null)");
            return;
        }

        if (listeners.Contains(listenerToAdd))
        {
            ReportWarning("Unable to register Listener. Already registered: (" + listenerToAdd.ToString() + ")");
            return;
        }

        listeners.Add(listenerToAdd);
    }

    /// <summary>
    /// Unregister a listener to be notified when changes happen to the tracked fleet,
    /// like: new fleet, fleet changing location, destroyed fleet or combat happening.
    /// </summary>
    /// <param name="listenerToRemove"></param>
    public void UnregisterListener(IFleetManagerListener listenerToRemove)
    {
        if (listenerToRemove == null)
        {
            ReportWarning("Unable to unregister Listener. Invalid parameter: (listenerToAdd==null)");
            return;
        }

        if (!listeners.Contains(listenerToRemove))
        {
            ReportWarning("Unable to unregister Listener. Never registered: (" + listenerToRemove.ToString() + ")");
            return;
        }

        listeners.Remove(listenerToRemove);
    }

    // --
    #endregion


    #region NEEDED_FUNCTIONS

    /// <summary>
    /// Build a new list from the Backend.
    /// </summary>
    public void BuildFromBackend()
    {
        // Deleted fleets and fleets that are already tracked are skipped, so repeated calls add
        // only the missing fleets.
        Backend.Core.Universe backendGalaxy = Backend.Core.Client.GetUniverse();
        foreach (Backend.Fleets.Fleet backendFleet in backendGalaxy.Fleets)
        {
            if (backendFleet.IsDeleted())
                continue;
            if (visualFleets.ContainsKey(backendFleet.ID))
                continue;
            AddFleetTracking(new VisualFleet(backendFleet), MessageOnFleetCreated.Reason.ByReload);
        }

        RefreshVisibility();
    }

    /// <summary>
    /// Get all the fleets used by this civilization.
    /// If the civilization is null, then get all the fleets instanciated on the map.
    /// </summary>
    /// <returns>The fleets.</returns>
    /// <param name="civ">Civ.</param>
    public List<VisualFleet> GetCivilizationFleets(Civilization civ)
    {
        // A null civilization returns a copy of every tracked fleet. Otherwise fleets are matched
        // by owner ID.
        if (civ == null)
            return new List<VisualFleet>(visualFleets.Values);

        List<VisualFleet> playerFleets = new List<VisualFleet>();
        foreach (KeyValuePair<int, VisualFleet> fleets in visualFleets)
        {
            if (fleets.Value.Owner.ID == civ.ID)
                playerFleets.Add(fleets.Value);
        }
        return playerFleets;
    }

    /// <summary>
    /// Remove every tracked fleet, notifying the listeners of each removal.
    /// </summary>
    public void ClearAll()
    {
        List<VisualFleet> fleetsToRemove = new List<VisualFleet>(visualFleets.Values);
        foreach (VisualFleet v in fleetsToRemove)
            RemoveFleetTracking(v);
    }

    /// <summary>
    /// Get a Visual representation of a fleet. Logs a warning if it isn't tracked.
    /// </summary>
    /// <returns>The visual fleet.</returns>
    /// <param name="fleetID">Fleet ID.</param>
    public VisualFleet GetVisualFleet(int fleetID)
    {
        VisualFleet visualFleet = null;
        if (!visualFleets.TryGetValue(fleetID, out visualFleet))
        {
            // An untracked ID logs a warning and returns null. Every message handler checks for
            // null before using the result.
            Debug.LogWarning("T " + Backend.Core.Client.GetUniverse().turn + ": " + "Unable to obtain VisualFleet. Fleet not tracked. Fleet ID " + fleetID);
        }

        return visualFleet;
    }
    public VisualFleet GetVisualFleet(Fleet fleet)
    {
        return GetVisualFleet(fleet.ID);
    }

    /// <summary>
    /// Get a list of fleets that are orbiting the node,
    /// filtering if the fleets have to be owned by someone (belongingTo argument),
    /// or maybe visible to another civilization (visibleTo argument).
    /// </summary>
    /// <returns></returns>
    public List<VisualFleet> GetOrbitingFleets(int nodeID, Civilization belongingTo = null, Civilization visibleTo = null)
    {
        // Filters in this order: owner, fleets in transit (null Orbiting), node ID, and then
        // visibility to visibleTo.
        List<VisualFleet> oribitingFleets = new List<VisualFleet>();
        foreach (KeyValuePair<int, VisualFleet> pair in visualFleets)
        {
            if (belongingTo != null && pair.Value.Owner.ID != belongingTo.ID)
                continue;
            if (pair.Value.Orbiting == null)
                continue;
            if (pair.Value.Orbiting.ID != nodeID)
                continue;
            if (visibleTo != null && !pair.Value.IsVisibleBy(visibleTo))
                continue;
            oribitingFleets.Add(pair.Value);
        }
        return oribitingFleets;
    }

    public bool IsFleetTracked(Fleet fleet)
    {
        return visualFleets.ContainsKey(fleet.ID);
    }

    private void AddFleetTracking(VisualFleet fleet, MessageOnFleetCreated.Reason reason)
    {
        // For a null fleet the VisualFleet overload of ReportWarning adds no context, so the
        // default heading is used.
        if (fleet == null)
        {
            ReportWarning(fleet, "Unable to add Tracking. Invalid parameter (fleet)");
            return;
        }

        if (visualFleets.ContainsKey(fleet.ID))
        {
            ReportWarning(fleet, "Unable to add Tracking. Fleet already tracked!");
            return;
        }

        // add the fleet to the list
        // --
        visualFleets.Add(fleet.ID, fleet);
        // --

        // notify the listeners
        // --
        foreach (IFleetManagerListener listener in listeners)
            listener.OnFleetAdded(fleet, reason);
        // --
    }

    private void RemoveFleetTracking(VisualFleet fleet)
    {
        if (fleet == null)
        {
            ReportWarning(fleet, "Unable to remove Tracking. Invalid parameter (fleet)");
            return;
        }

        if (!visualFleets.ContainsKey(fleet.ID))
        {
            ReportWarning(fleet, "Unable to remove tracking. Fleet already tracked!");
            return;
        }

        // remove the fleet from the list
        // --
        visualFleets.Remove(fleet.ID);
        // --

        // notify the listeners
        // --
        foreach (IFleetManagerListener listener in listeners)
            listener.OnFleetRemoved(fleet);
        // --
    }

    // --
    #endregion


    #region PROCESS Fleet Message

    List<MessageOnFleetChanged> enqueuedMessages = new List<MessageOnFleetChanged>();

    /// <summary>
    /// Called when a signal is received from backend that a fleet has changed and we need to alter it's representation here too.
    /// </summary>
    /// <param name="msg"> Fleet message </param>
    public void DeriveFleetChangedMessage(MessageOnFleetChanged msg)
    {
        // Once anything is queued, later messages are queued too. This keeps their order instead
        // of letting a new message run ahead of older ones.
        if (debugRunStepByStep || enqueuedMessages.Count > 0)
        {
            enqueuedMessages.Add(msg);
        }
        else
        {
            RunSingleMessage(msg);
        }
    }

    /// <summary>
    /// debugMessageStackTrace is non-empty only while RunSingleMessage runs. So ReportWarning
    /// attaches the source message only to warnings raised during a message.
    /// </summary>
    string debugMessageStackTrace = string.Empty;
    string debugLastExecutedMessage = string.Empty;
    Color debugLastMessageColor = Color.white;
    void RunSingleMessage(MessageOnFleetChanged msg)
    {
        // The change is tracked before it is applied, so listeners notified below can lock it
        // straight away.
        AddFleetChangeTrack(msg);
        debugMessageStackTrace = msg.sourceStackTrace;
        debugLastExecutedMessage = msg.ToString();
        debugLastMessageColor = Utils.IntToColor(msg.FocusedFleet.owner.race.color);

        #region CREATE

        if (msg.IsType<MessageOnFleetCreated>())
        {
            Civilization player = Backend.Core.Client.GetUniverse().GetLocalPlayerCivilization();
            bool debugModIgnorePlayerSystem = false;

            // ref
            MessageOnFleetCreated data = (msg as MessageOnFleetCreated);

            // instantiate
            VisualFleet fleet = new VisualFleet(msg.FocusedFleet, data.orbiting, msg.Ships);
            // Radar visibility and player visibility are set before AddFleetTracking notifies
            // listeners.
            fleet.SetRadarVisibility(data.visibility);
            fleet.RefreshVisibilityFor(!debugModIgnorePlayerSystem ? player : null);
            AddFleetTracking(fleet, data.reason);
        }

        #endregion

        #region DESTROY

        else if (msg.IsType<MessageOnFleetDestroyed>())
        {
            // ref
            MessageOnFleetDestroyed data = (msg as MessageOnFleetDestroyed);

            VisualFleet fleet = null;
            // A destroyed fleet stays tracked after OnFleetDestroyed. It is removed only when this
            // change closes.
            if((fleet = GetVisualFleet(data.FocusedFleet))!=null)
            {
                fleet.ChangeContent(data.reason);

                foreach (IFleetManagerListener listener in listeners)
                    listener.OnFleetDestroyed(fleet);
            }
        }

        #endregion

        #region ALTER

        else if (msg.IsType<MessageOnFleetAltered>())
        {
            // ref
            MessageOnFleetAltered data = (msg as MessageOnFleetAltered);

            VisualFleet fleet = null;
            if ((fleet = GetVisualFleet(data.FocusedFleet)) != null)
            {
                VisualFleet fleetDest = null;
                // When the message names a destination fleet, its visual is passed to listeners.
                // Otherwise they receive null.
                if (data.destFleet != null)
                        fleetDest = GetVisualFleet(data.destFleet);

                fleet.ChangeContent(data.Ships);

                foreach (IFleetManagerListener listener in listeners)
                    listener.OnFleetAltered(fleet, fleetDest);
            }
        }

        

        #endregion

        #region STATUS

        else if (msg.IsType<MessageOnFleetStatusChanged>())
        {
            // ref
            MessageOnFleetStatusChanged data = (msg as MessageOnFleetStatusChanged);
            
            VisualFleet fleet = null;
            if((fleet = GetVisualFleet(data.FocusedFleet))!=null)
            {
                // Status changes reach listeners as OnFleetAltered with no destination fleet.
                fleet.ChangeContent(data.status);

                foreach (IFleetManagerListener listener in listeners)
                    listener.OnFleetAltered(fleet, null);
            }
        }

        #endregion

        #region REDIRECT

        else if (msg.IsType<MessageOnFleetRedirect>())
        {
            // ref
            MessageOnFleetRedirect data = (msg as MessageOnFleetRedirect);

            VisualFleet fleet = null;
            if ((fleet = GetVisualFleet(data.FocusedFleet)) != null)
            {
                fleet.ChangeContent(data.travelPath, data.remainingEta);

                foreach (IFleetManagerListener listener in listeners)
                    listener.OnFleetRedirected(fleet);
            }

        }

        #endregion

        #region MOVED

        else if (msg.IsType<MessageOnFleetMoved>())
        {
            // ref
            MessageOnFleetMoved data = (msg as MessageOnFleetMoved);

            VisualFleet fleet = null;
            if((fleet = GetVisualFleet(data.FocusedFleet))!=null)
            {
                fleet.ChangeContent(data.moveData);

                // Moved and reaching messages differ in the flag passed here (false here, true for
                // reaching) and in the callback sent when the change closes.
                foreach (IFleetManagerListener listener in listeners)
                    listener.OnFleetMoving(fleet, false, data.moveData.visibilitySrc, data.moveData.visibilityDst);
            }
        }

        #endregion

        #region REACHING

        else if (msg.IsType<MessageOnFleetReaching>())
        {
            // ref
            MessageOnFleetReaching data = (msg as MessageOnFleetReaching);

            VisualFleet fleet = null;
            if ((fleet = GetVisualFleet(data.FocusedFleet)) != null)
            {
                fleet.ChangeContent(data.moveData);

                foreach (IFleetManagerListener listener in listeners)
                    listener.OnFleetMoving(fleet, true, data.moveData.visibilitySrc, data.moveData.visibilityDst);
            }
        }

        #endregion

        #region TELEPORTED

        else if (msg.IsType<MessageOnFleetTeleport>())
        {
            // ref
            MessageOnFleetTeleport data = (msg as MessageOnFleetTeleport);

            VisualFleet fleet = null;
            if ((fleet = GetVisualFleet(data.FocusedFleet)) != null)
            {
                fleet.ChangeContent(data.moveData);

                foreach (IFleetManagerListener listener in listeners)
                    listener.OnFleetTeleport(fleet);
            }

        }

        #endregion

        #region DETECTION

        else if (msg.IsType<MessageOnFleetDetection>())
        {
            // ref
            MessageOnFleetDetection data = (msg as MessageOnFleetDetection);

            VisualFleet fleet = null;
            // Listeners are told only when SetRadarVisibility returns true.
            if ((fleet = GetVisualFleet(data.FocusedFleet)) != null
                && fleet.SetRadarVisibility(data.detectStatus))
            {
                foreach (IFleetManagerListener listener in listeners)
                    listener.OnFleetVisibilityChanged(fleet, data.isFleetMoving);
            }
        }

        #endregion

        // Cleared so that warnings raised after this message do not carry its trace.
        debugMessageStackTrace = string.Empty;
    }

    void OnFleetChangeTrackingClosed(MessageOnFleetChanged msgFleetChanged)
    {
        // Dispatched before the lookup, so the backend gets the end notice even when the fleet is
        // no longer tracked.
        Backend.Core.Client.Get().DispatchMessage(new Backend.Core.MessageFleetAnimEnded(msgFleetChanged));
        VisualFleet tFleet = null;
        if ((tFleet = GetVisualFleet(msgFleetChanged.FocusedFleet)) == null)
        {
            ReportWarning(msgFleetChanged.FocusedFleet, "Unable to close properly the Fleet Change message.");
            return;
        }

        // Created, reaching and teleport changes end with OnFleetTakingOrbit. Redirect ends with
        // OnFleetRedirectCompleted, moved with OnFleetMoveFinished, and destroyed with removal.
        // Altered, status and detection changes only send the backend notice.
        if (msgFleetChanged.IsType<MessageOnFleetCreated>())
        {
            // notify listeners
            // --
            foreach (IFleetManagerListener listener in listeners)
                listener.OnFleetTakingOrbit(tFleet);
            // --
        }
        else if (msgFleetChanged.IsType<MessageOnFleetRedirect>())
        {
            // notify listeners
            // --
            foreach (IFleetManagerListener listener in listeners)
                listener.OnFleetRedirectCompleted(tFleet);
            // --
        }
        else if (msgFleetChanged.IsType<MessageOnFleetMoved>())
        {
            // The visual travel state is finished before listeners hear that the move ended.
            tFleet.ChangeContentFinishTravel();

            // notify listeners
            // --
            foreach (IFleetManagerListener listener in listeners)
                listener.OnFleetMoveFinished(tFleet);
            // --
        }
        else if (msgFleetChanged.IsType<MessageOnFleetReaching>())
        {
            tFleet.ChangeContentFinishTravel();

            // notify listeners
            // --
            foreach (IFleetManagerListener listener in listeners)
                listener.OnFleetTakingOrbit(tFleet);
            // --
        }
        else if (msgFleetChanged.IsType<MessageOnFleetTeleport>())
        {
            // notify listeners
            // --
            foreach (IFleetManagerListener listener in listeners)
                listener.OnFleetTakingOrbit(tFleet);
            // --
        }
        else if (msgFleetChanged.IsType<MessageOnFleetDestroyed>())
        {
            RemoveFleetTracking(tFleet);
        }
    }

    public void RefreshVisibility()
    {
        Civilization player = Backend.Core.Client.GetUniverse().GetLocalPlayerCivilization();
        bool debugModIgnorePlayerSystem = false;
        foreach (VisualFleet fleet in visualFleets.Values)
        {
            // Listeners hear only about fleets for which RefreshVisibilityFor returns true, and
            // always with a false moving flag.
            if (fleet.RefreshVisibilityFor(!debugModIgnorePlayerSystem ? player : null))
                foreach (IFleetManagerListener listener in listeners)
                    listener.OnFleetVisibilityChanged(fleet, false);
        }
    }

    #endregion // PROCESS Fleet Message

    private void ReportWarning(VisualFleet fleet, string msg)
    {
        string context = string.Empty;
        if (fleet != null)
        {
            context = "(VisualFleet " + fleet.ID + ") ";
        }
        ReportWarning(msg,context);
    }
    private void ReportWarning(Fleet fleet, string msg)
    {
        string context = string.Empty;
        if (fleet != null)
        {
            context = "(Fleet " + fleet.ID + ") " + fleet.ToString();
        }
        ReportWarning(msg,context);
    }

    /// <summary>
    /// Every warning is prefixed with the current turn. An empty context falls back to the system
    /// heading.
    /// </summary>
    private void ReportWarning(string msg, string context = "")
    {
        if (string.IsNullOrEmpty(context))
            context = "VisualFleetsManager System Warning";
        if (!string.IsNullOrEmpty(debugMessageStackTrace))
            msg = msg + "\n" +
                "--------------------------------\n"
                + "SourceMessage: "+debugLastExecutedMessage+"\n"
                + debugMessageStackTrace + "\n\n";
        Debug.LogWarning("T " + Backend.Core.Client.GetUniverse().turn + ": " + context + "\n         " + msg);
    }


    #region DEBUG_VisualFleetsManager

    void DrawOnGUIDebugScreen()
    {
        // The panel is inset 40 pixels on each side. The rows below are placed at fixed offsets
        // inside it.
        Rect guiRect = new Rect(40, 40, (float)Screen.width - 80, (float)Screen.height - 80);

        GUI.color = Color.green;
        GUI.Box(guiRect, "VISUAL FLEETS MANAGER");
        if (GUI.Button(new Rect(guiRect.x + guiRect.width - 30, guiRect.y + 6, 24, 24), "X"))
            debugShowTrackingScreen = false;

        GUI.color = Color.white;
        GUILayout.BeginArea(new Rect(
            guiRect.x + 6, guiRect.y + 6,
            240, 24));
        GUILayout.BeginHorizontal();
        debugRunStepByStep = GUILayout.Toggle(debugRunStepByStep, "Step by Step");
        GUILayout.Label("Enqueued (" + enqueuedMessages.Count + ")");
        // GUILayout.Button is true only on the frame it is clicked, so each click lets one queued
        // message run.
        debugRunNextMessage = GUILayout.Button(">>");
        GUILayout.EndHorizontal();
        GUILayout.EndArea();

        GUILayout.BeginArea(new Rect(
            guiRect.x + 6, guiRect.y + 30,
            guiRect.width - 12, 24));
        GUI.color = debugLastMessageColor;
        GUILayout.BeginHorizontal();
        GUILayout.Space(30);
        GUILayout.Label(debugLastExecutedMessage);
        GUILayout.EndHorizontal();
        GUILayout.EndArea();

        GUILayout.BeginArea(new Rect(
            guiRect.x + 26, guiRect.y + 56,
            guiRect.width - 32, 24));
        GUILayout.BeginHorizontal();
        GUI.color = Color.white;
        GUILayout.Space(90);
        GUILayout.Label("FLEET", GUILayout.Width(60));
        GUILayout.Label("RACE", GUILayout.Width(90));
        GUILayout.Label("VISIBLE", GUILayout.Width(100));
        GUILayout.Label("SHIPS", GUILayout.Width(80));
        GUILayout.Label("DEST", GUILayout.Width(140));
        GUILayout.Label("ORDERS");
        GUILayout.EndHorizontal();
        GUILayout.EndArea();

        guiRect = Utils.RectCrop(guiRect, 10f, 80f, 10f, 10f);

        GUILayout.BeginArea(guiRect);
        // A copy of the values is drawn, so changes to the dictionary during drawing do not break
        // the loop.
        List<VisualFleet> exceptionFleets = new List<VisualFleet>(visualFleets.Values);
        scrollPos = GUILayout.BeginScrollView(scrollPos);
        foreach (VisualFleet fleet in exceptionFleets)
        {
            DebugGUISingleFleet(fleet);
        }
        GUILayout.EndScrollView();
        GUILayout.EndArea();

    }

    void DebugGUISingleFleet(VisualFleet fleet)
    {
        GUILayout.BeginHorizontal();
        // Tints the row with the owner's race color, dimmed to 85% when the fleet is not visible.
        GUI.color = Utils.IntToColor(fleet.Owner.race.color) * (fleet.IsVisible() ? 1.0f : 0.85f);
        GUILayout.Button("G", GUILayout.Width(30));
        GUILayout.Button("SS", GUILayout.Width(30));
        GUILayout.Button("+", GUILayout.Width(30));
        GUILayout.Label(" " + fleet.ID + " ", GUILayout.Width(60));
        GUILayout.Label("(" + fleet.Owner.Name + ")", GUILayout.Width(90));
        GUILayout.Label((fleet.IsVisible() ? "Visible" : "NoVisible"), GUILayout.Width(100));
        GUILayout.Label("Ships: " + fleet.Ships.Count, GUILayout.Width(80));
        GUILayout.Label("" + (fleet.TravelFinalDest == null ? "None" : fleet.TravelFinalDest.Name), GUILayout.Width(140));
        if (fleet.IsOrbiting())
            GUILayout.Label("Orbiting " + fleet.Orbiting.Name);
        else
            GUILayout.Label("InTransit From " + fleet.TravelSource.Name + " To " + fleet.TravelDest.Name + "(" + fleet.TravelProgressFinal + ")");
        GUILayout.EndHorizontal();
    }

    #endregion // DEBUG_VisualFleetsManager


    #region TRACKING_DATA

    Dictionary<int, VisualFleet> visualFleets = new Dictionary<int, VisualFleet>();
    List<IFleetManagerListener> listeners = new List<IFleetManagerListener>();

    /// <summary>
    /// fleetChangeByID and fleetLocksByID always share the same keys. Both are set together and
    /// removed together, and the lock methods change only existing entries.
    /// </summary>
    Dictionary<int, MessageOnFleetChanged> fleetChangeByID = new Dictionary<int, MessageOnFleetChanged>();
    Dictionary<int, int> fleetLocksByID = new Dictionary<int, int>();

    #endregion // TRACKING_DATA
}
