/*
 * UI state for the empire management screen. Pushing it clears states down to the starmap, adds
 * the empire movie, listens for guided tutorial messages and hides the 2D fleet icons. Presenting
 * it turns on the blur, loads empire, colony and stock exchange data, and turns off galaxy zoom;
 * OnDemoted undoes the blur, the zoom change and the icon hiding. The invest and build popups open
 * as child states. Their movies are kept in fields so the Update methods can refresh them, but
 * only while they belong to the current state.
 */
using System;
using Backend;
using Backend.Civilizations;
using Backend.Core;
using Backend.Settlements;
using LedCSharp;
using UnityEngine;

public class UIStateEmpireManagement : UIState {

    SWFEmpireManagement swfEmpire;
    SWFBuildPopup swfBuildPopup;
    SWFInvestPopup swfInvestPopup;

    public UIStateEmpireManagement() : base() { }

    public override void OnPushed(UIState from) {
        //Unloads starmap and galactic cluster (only the ones able to overlap)
	    ClearUntil<UIStateStarmap>(false);

        swfEmpire = AddSWF<SWFEmpireManagement>(string.Empty, true);

        VelnotoGame.Get().MsgSink.RegisterObserver<MessageGuidedTutorial>(this);
        // Hidden here and shown again in OnDemoted.
        GameStage.Ref.GetStage<StageGalaxyView>().fleetIcons2D.hideIcons = true;
    }

    public override void OnPresented(UIState from) {
      // Blur is turned on, with the top bar and multiplayer bar movies passed as arguments.
      Blur(true, GetSWF<SWFEmpireTopBar>(), GetSWF<SWFMultiplayerBar>());
      // Data and zoom are touched only when the movie was created in OnPushed.
      if (swfEmpire != null)
      {
        swfEmpire.LoadEmpireData();
        swfEmpire.LoadColoniesData();
        swfEmpire.LoadInterstellarStockExchangeData();

        GameStage.Ref.GetStage<StageGalaxyView>().galaxyCameraController.setUserZoomInteraction(false);

      }
    }

    /// <summary>
    /// Blur is turned off with an empty movie array, and galaxy zoom and fleet icons come back
    /// whenever another state covers this one.
    /// </summary>
    public override void OnDemoted(UIState by) {
        Blur(false, new SWFMovie[0]);
	    GameStage.Ref.GetStage<StageGalaxyView>().galaxyCameraController.setUserZoomInteraction(true);
	    GameStage.Ref.GetStage<StageGalaxyView>().fleetIcons2D.hideIcons = false;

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

        // Only step S40_B_CloseEmpireManagement starts the tutorial on the empire movie; every
        // other tutorial step turns it off.
        if (tutorialMessage.CurrentStep == MessageGuidedTutorial.Step.S40_B_CloseEmpireManagement)
        {
          swfEmpire.StartGuidedTutorial(tutorialMessage);
        }
        else
        {
          swfEmpire.DisableGuidedTutorial();
        }
      }

      base.OnMessage(message);
    }

  /// <summary>
  /// The popup movie is added to the new GenericUIState named "InvestPopup", so it is loaded and
  /// unloaded with that state rather than with this one.
  /// </summary>
  public void OpenInvestPopup() {
        PushState(new GenericUIState("InvestPopup"));
        UIManager.Get().GetCurrentState().Blur(true);
        swfInvestPopup = UIManager.Get().GetCurrentState().AddSWF<SWFInvestPopup>(string.Empty);
        swfInvestPopup.Open();
    }

    public void UpdateInvestPopup() {
        // Refreshes only while the invest popup is among the current state's movies, which means
        // its state is still on top.
        if (UIManager.Get().GetCurrentState().movies.Contains(swfInvestPopup)) {
            swfInvestPopup.FillStockData();
        }
    }

    public void OpenBuildPopup(Colony colony){
        // The build popup movie is taken from the UIStateBuildPopup state just pushed. It is
        // filled with true when opened and with false by UpdateBuildPopup.
        PushState(new UIStateBuildPopup());
        swfBuildPopup = UIManager.Get().GetCurrentState().GetSWF<SWFBuildPopup>();
        swfBuildPopup.Fill(colony, true);
    }

    public void UpdateBuildPopup(Colony colony)  {
        if (UIManager.Get().GetCurrentState().movies.Contains(swfBuildPopup)) {
            swfBuildPopup.Fill(colony, false);
        }
    }

    public override bool OnEscape() {
        PopState();
        return true;
    }

    protected override void ApplyKeyboardScheme() {
        base.ApplyKeyboardScheme();
        Civilization player = Client.GetLocalPlayerCivilization();
        LogitechKeyboardManager.Get().GetKeys(LGKey.ESC, 0, 14).ForEach(k => k.Set(LGColors.GENERIC_LightBlue, 1f));
        // The player's taxation is cast to int and passed to SetKeys for the Q key row.
        LogitechKeyboardManager.Get().SetKeys(LGKey.Q, 5, 0, 5, (int) player.taxation, LGColors.CREDITS_Yellow_Filled, 0.3f, 1f);
        // White is kept for any focus type that the branches below do not list.
        Color empireFocusColor = LGColors.GENERIC_White_BigBangSeed;
        if (player.empireFocus == Colony.FocusType.Research) {
            empireFocusColor = LGColors.RESEARCH_LightBlue_Filled;
        } else if (player.empireFocus == Colony.FocusType.Food) {
            empireFocusColor = LGColors.FOOD_Green_Filled;
        } else if (player.empireFocus == Colony.FocusType.Production) {
            empireFocusColor = LGColors.PRODUCTION_Orange_Filled;
        } else if (player.empireFocus == Colony.FocusType.Manual) {
            empireFocusColor = LGColors.GENERIC_Grey_Morale;
        }
        LogitechKeyboardManager.Get().GetKeys(LGKey.Z, 0, 5).ForEach(k => k.Set(empireFocusColor, 1f));
        // The key colours set above are applied together by Flush.
        LogitechKeyboardManager.Get().Flush();
    }
    
}
