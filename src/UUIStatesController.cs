/*
 * Loads, shows and hides UUIState panels in response to game-stage messages. Awake collects
 * UUIState children, including inactive ones, and subscribes to stage-loaded and stage-opened
 * messages plus the main-game-closed event. A loaded stage with a suitable uiPrefab gets an
 * inactive instance under the UI root, tagged with the stage's type; opening a stage activates and
 * shows matching enabled states, closing hides them. When the game closes every state is hidden if
 * shown, unloaded and destroyed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// This components wakes up different parts of the interface depending on which game stage we are.
/// It's the one responsible for Loading and Unloading and switching between the different UIStates.
/// </summary>
public class UUIStatesController : MonoBehaviour, IMessageReceiver
{
    /// <summary>
    /// Every known state, both those found in Awake and those created per loaded stage.
    /// </summary>
    private List<UUIState> childs = new List<UUIState>();
    /// <summary>
    /// States currently shown, so OnGameClosed calls OnHide only on these.
    /// </summary>
    private List<UUIState> uuiStateCurrent = new List<UUIState>();

    void Awake()
    {
        this.GetComponentsInChildren<UUIState>(true, this.childs);

        VelnotoGame.Get().MsgSink.RegisterObserver< MessageGameStageLoaded >(this);
        VelnotoGame.Get().MsgSink.RegisterObserver< MessageGameStageOpened >(this);
        VelnotoGame.Get().OnMainGameClosed += OnGameClosed;
    }

    /// <summary>
    /// Handler for the game closed event
    /// </summary>
    void OnGameClosed()
    {
        VelnotoGame.Get().MsgSink.UnregisterObserver<MessageGameStageLoaded>(this);
        VelnotoGame.Get().MsgSink.UnregisterObserver<MessageGameStageOpened>(this);
        foreach (var state in childs)
        {
            // OnHide only for shown states, OnUnloaded for all, then immediate destruction.
            if (uuiStateCurrent != null && uuiStateCurrent.Contains(state))
                state.OnHide();
            
            state.OnUnloaded();
            DestroyImmediate(state.gameObject);
        }
        uuiStateCurrent.Clear();
        childs.Clear();
    }


    void OnDestroy()
    {
        VelnotoGame.Get().OnMainGameClosed -= OnGameClosed;
        VelnotoGame.Get().MsgSink.UnregisterObserver<MessageGameStageLoaded>(this);
        VelnotoGame.Get().MsgSink.UnregisterObserver<MessageGameStageOpened>(this);
    }

    public void OnMessage(Message msg)
    {
        // Two independent checks, not else-if, so each message type is tested separately.
        if ( msg.IsType<MessageGameStageOpened>() )
        {
            var smsg = msg.Cast<MessageGameStageOpened>();
            if (smsg.isOpen)
                OnVelnotoStageEntering(smsg.openedStage); 
            else
                OnVelnotoStageLeaving(smsg.openedStage);

        }
        if (msg.IsType<MessageGameStageLoaded>())
        {
            var smsg = msg.Cast<MessageGameStageLoaded>();
            OnVelnotoStageLoaded(smsg.loadedStage);
        }
    }

    private void OnVelnotoStageLoaded(Stage stage)
    {
        // ignore stages without ui
        if (stage.uiPrefab == null)
            return; 

        // ignore if root is null
        if (VelnotoGame.Get().UIRoot == null)
            return; 

        // ignore if the ui prefab doesnt have a ui state
        if (stage.uiPrefab.GetComponent<UUIState>() == null)
            return; 

        // instantiate and set parent
        var uiElement = GameObject.Instantiate(stage.uiPrefab.gameObject);
        // The prefab root must carry a RectTransform for this cast to yield a usable transform.
        RectTransform rUIElementTransform = uiElement.transform as RectTransform;
        // Parented without keeping world position, then rotation, position, scale and local
        // position are reset so the panel sits at the root's origin.
        rUIElementTransform.SetParent(VelnotoGame.Get().UIRoot, false);
        rUIElementTransform.rotation = Quaternion.identity;
        rUIElementTransform.position = Vector3.zero;
        rUIElementTransform.localScale = Vector3.one;
        rUIElementTransform.localPosition = Vector3.zero;

        // get our component
        var elementState = uiElement.GetComponent<UUIState>();
        // Entering and leaving compare against this exact runtime type, so a subclass stage does
        // not match.
        elementState.activateOnStage.Type = stage.GetType();

        // Starts inactive; only OnVelnotoStageEntering activates it.
        elementState.gameObject.SetActive(false);
        // Registered before OnLoaded, staying inactive until the stage is entered.
        this.childs.Add(elementState);
        elementState.OnLoaded();

        // After each load, the first TelemetryFrontend under the UI root, inactive ones included,
        // is told to ChangeOrder.
        var telemetry = VelnotoGame.Get().UIRoot.GetComponentsInChildren<TelemetryFrontend>(true).FirstOrDefault();
        if (telemetry != null)
            telemetry.ChangeOrder();
        
    }

    private void OnVelnotoStageEntering(Stage stage)
    {
        foreach (UUIState state in childs)
        {
            // Only enabled components are shown; disabled ones stay inactive.
            if (stage.GetType() == state.activateOnStage.Type && state.enabled)
            {

                state.gameObject.SetActive(true);
                state.OnShow();
                uuiStateCurrent.Add(state);
            }

        }
    }

    private void OnVelnotoStageLeaving(Stage stage)
    {
        foreach (UUIState state in childs)
        {
            // Leaving checks only the type, so matching states are deactivated and hidden whether
            // or not they were shown.
            if (stage.GetType() == state.activateOnStage.Type)
            {
                state.gameObject.SetActive(false);
                state.OnHide();
                uuiStateCurrent.Remove(state);

            }
        }
    }
}
