/*
 * UI state for the fleet management screen. It removes the bottom bar and auto-turn movies, adds
 * the fleet movie, loads its data, and listens for guided tutorial messages until unloaded.
 */
using Backend;
using UnityEngine;

public class UIStateFleetManagement : UIState {
    SWFFleetManagement swfFleet;
   
    public UIStateFleetManagement() : base() {
    }

    public override void OnPushed(UIState from) {
        RemoveSWF<SWFEmpireBottomBar>(true);
        RemoveSWF<SWFAutoTurn>(true);
        swfFleet = AddSWF<SWFFleetManagement>();
        swfFleet.LoadFleetData();
		
        VelnotoGame.Get().MsgSink.RegisterObserver<MessageGuidedTutorial>(this);
    }

    public override void OnUnload()
    {
      VelnotoGame.Get().MsgSink.UnregisterObserver<MessageGuidedTutorial>(this);

      base.OnUnload();
    }

    public override void OnMessage(Message message)
    {
      if (message.IsType<MessageGuidedTutorial>())
      {
        var tutorialMessage = message.Cast<MessageGuidedTutorial>();

        // The tutorial starts only when the fleet movie accepts the message's widget key; any
        // other key turns the tutorial off.
        if (swfFleet.IsValidWidgetKeyToFocus(tutorialMessage.widgetToFocusKey))
        {
          swfFleet.StartGuidedTutorial(tutorialMessage);
        }
        else
        {
          swfFleet.DisableGuidedTutorial();
        }
      }

      base.OnMessage(message);
    }

    public override bool OnEscape() {
        PopState();
        return true;
    }
}
