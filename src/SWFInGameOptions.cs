/*
 * Runs the in-game options menu. FillInGameOptions writes one struct per button (label key,
 * numeric ID, enabled flag) into FlashString. Opened from the tactical view it offers only
 * Options, a separator and Exit Tactical; otherwise it adds Save, Load, Main Menu, a version line
 * and Exit Game. Clicks come back through OnOptionClicked with the button ID. Each handler either
 * pushes a new UI state or shows a confirmation popup whose OK callback (GoToMainMenu, ExitGame,
 * ExitTactical) does the real work. Game input stays disabled while the movie is added.
 */
using System.Collections.Generic;
using Backend.Core;
using UnityEngine;

public class SWFInGameOptions : SWFMovie
{
    public bool refresh;
    /// <summary>
    /// Set once ExitGame has asked the game to quit, so a second confirmation cannot request it
    /// again.
    /// </summary>
    private bool gameRequestQuit;

    public SWFInGameOptions(string swfPath) : base(swfPath)
    {
        this.Priority = 2;
        AlwaysOnTop = true;
    }

    protected override void SetIsOnline()
    {
        CallSWFMethod("SetOnline", false);
    }

    public override void OnAdded(UIState byState)
    {
        base.OnAdded(byState);
        GameInput.Get().RequestDisableInput(this);
    }

    public override void OnRemoved(UIState byState)
    {
        base.OnRemoved(byState);
        GameInput.Get().ReleaseDisableInput(this);
    }

    public void FillInGameOptions( bool fromTactical )
    {
        FlashString.Clear();

        if (!fromTactical)
        {
            // Save is disabled while the guided tutorial runs.
            bool enable = !Backend.Core.Client.Get().IsRunningGuidedTutorial;
            FlashString.PushStruct();
            FlashString.Append("FE_SAVE");
            FlashString.Append(0); // Button_save
            FlashString.Append(enable); // Disable when running tutorial
            FlashString.PopStruct();

            FlashString.PushStruct();
            FlashString.Append("FE_LOAD");
            FlashString.Append(1); // Button_Load
            // Load is enabled only in single player when at least one valid savegame exists.
            FlashString.Append(NetworkLayer.Get().IsSinglePlayer() && TimelineManager.Get().HaveValidSavegames(false));
            FlashString.PopStruct();
        }

        FlashString.PushStruct();
        FlashString.Append("FE_OPTIONS");
        FlashString.Append(3);
        // Options is enabled in both variants of the menu.
        bool opt = true;
        FlashString.Append(opt);
        FlashString.PopStruct();

        if (!fromTactical)
        {
            FlashString.PushStruct();
            FlashString.Append("FE_MAIN_MENU");
            FlashString.Append(4);
            FlashString.Append(true);
            FlashString.PopStruct();

            FlashString.PushStruct();

            // The version row shows the UCP version and a localized text joined by a hyphen, e.g.
            // "X" and "Y" give "X-Y"; its flag is false and ID 5 maps to OnBugReport.
            string versionString = string.Format("{0}-{1}", UIVersion.Ref.GetUCPVersion(), Localization.Get().GetText("UCP_COMMON_VERSION"));
            FlashString.Append(versionString);
            FlashString.Append(5);
            FlashString.Append(false);
            FlashString.PopStruct();

            FlashString.PushStruct();
            FlashString.Append("FE_SEPARATOR"); 
            FlashString.Append(6); 
            FlashString.Append(true); 
            FlashString.PopStruct();

            FlashString.PushStruct(); 
            FlashString.Append("FE_EXIT_GAME"); 
            FlashString.Append(7); 
            FlashString.Append(true); 
            FlashString.PopStruct();  
        }
        else
        {
            // The tactical variant uses ID 8, which OnOptionClicked routes to OnExitTactical.
            FlashString.PushStruct();
            FlashString.Append("FE_SEPARATOR");
            FlashString.Append(6);
            FlashString.Append(true);
            FlashString.PopStruct();

            FlashString.PushStruct();
            FlashString.Append("FE_EXIT_TACTICAL");
            FlashString.Append(8);
            FlashString.Append(true);
            FlashString.PopStruct();

        } 

        CallSWFMethod("FillInGameOptions", FlashString.ToString());
    }

    public void OnDoneClicked()
    {
        UIManager.Get().GetCurrentState().OnEscape();
    }

    public void OnOptionClicked(int buttonID)
    {
        // IDs outside 0 to 8 are ignored; IDs 6 and 7 both open the exit-game confirmation.
        switch (buttonID)
        {
            case 0:
                OnSave();
                break;

            case 1:
                OnLoad();
                break;
                    
            case 2:
                OnTimeline();
                break;

            case 3:
                OnOptions();
                break;

            case 4:
                OnMainMenu();
                break;

            case 5:
                OnBugReport();
                break;

            case 6:
                OnExitGame();
                break;

            case 7:
                OnExitGame();
                break;

            case 8:
                OnExitTactical();
                break;
        }
    }

    public void OnLoad()
    {
        // Clear up list.
        List<string> listSavegames = new List<string>();
        // The list is filled by reference; the first query runs with whatever cloud setting is
        // active, normally local.
        TimelineManager.Get().GetAvailableSavegames(ref listSavegames, false);

        // Check if we have locals
        if (listSavegames.Count == 0)
        {
            // Check again but now for cloud saves.
            TimelineManager.Get().SetCloudUsage(true);
            // Cloud usage is switched on only for this second query and set back to false on both
            // branches below.
            TimelineManager.Get().GetAvailableSavegames(ref listSavegames, false);

            // No saves yet? Bail out!
            if (listSavegames.Count == 0)
            {
                UIManager uiManager = UIManager.Get();
                // With neither local nor cloud saves, an OK-only popup is shown and no load screen
                // opens.
                uiManager.ShowPopup("FE_POPUP_NO_SAVES_TO_LOAD_TITTLE", Localization.Get().GetText("FE_POPUP_NO_SAVES_TO_LOAD"),
                        new ButtonData("POPUP_OK_BUTTON", "OnPopupOk", null, null, true));
                TimelineManager.Get().SetCloudUsage(false);
                return;
            }
            else
                TimelineManager.Get().SetCloudUsage(false);
        }

        // The advisor is closed before the save/load screen takes over.
        UIManager.Get().OnAdvisorClosed(null);

        // A plain UIState named "saveLoad" is pushed as a marker, cleared, and the real screen
        // pushed above it; the same name pattern lets screens pop back, as UIStateOptions does
        // with "options".
        UIManager.Get().PushState(new UIState("saveLoad"));
        UIManager.Get().GetCurrentState().Clear();
        UIManager.Get().PushState<UIStateSaveLoad>(false, false);
    }

    public void OnDelete()
    {

    }

    public void OnTimeline()
    {
        UIManager.Get().PushState(new UIState("timelapse"));
        UIManager.Get().GetCurrentState().Clear();
        UIManager.Get().PushState<UIStateTimeLapse>();
    }

    public void OnMainMenu()
    {
        // Three confirmation texts: unsaved single-player progress, leaving a multiplayer game, or
        // a generic prompt. Each OK button calls GoToMainMenu.
        if (NetworkLayer.Get().IsSinglePlayer() && TimelineManager.Get().HasUnsavedChanges())
        {
            UIManager.Get().ShowPopup("FE_LEAVEGAME_TITLE", Localization.Get().GetText("FE_LEAVEGAME_CONFIRM"),
                new ButtonData("POPUP_OK_BUTTON", "OnPopupOk", new ButtonCallback(GoToMainMenu)),
                new ButtonData("POPUP_CANCEL_BUTTON", "OnPopupCancel"));
        }
        else if (NetworkLayer.Get().IsMultiplayer())
        {
            UIManager.Get().ShowPopup("FE_LEAVEMP_TITLE", Localization.Get().GetText("FE_LEAVEMP_CONFIRM"),
                new ButtonData("POPUP_OK_BUTTON", "OnPopupOk", new ButtonCallback(GoToMainMenu)),
                new ButtonData("POPUP_CANCEL_BUTTON", "OnPopupCancel"));
        }
        else
        {
            UIManager.Get().ShowPopup("POPUP_CONFIRMATION_TITLE", Localization.Get().GetText("FE_CONFIRMATION_MAIN_MENU"),
                new ButtonData("POPUP_OK_BUTTON", "OnPopupOk", new ButtonCallback(GoToMainMenu)),
                new ButtonData("POPUP_CANCEL_BUTTON", "OnPopupCancel"));
        }

    }

    public void OnExitGame()
    {
        // The title is wrapped in a font color tag before it is passed to the popup.
        string title = "<font color='#ff0000'>" + Localization.Get().GetText("FE_EXIT_GAME_CONFIRMATION_TITLE") + "</font>";   
        string msg = Localization.Get().GetText("FE_EXIT_GAME_CONFIRMATION_DESCRIPTION");
        UIManager.Get().ShowPopup(title, msg, 
            new ButtonData("POPUP_OK_BUTTON", "OnPopupOk", new ButtonCallback(ExitGame)),
            new ButtonData("POPUP_CANCEL_BUTTON", "OnPopupCancel"));
    }

    public void OnExitTactical()
    {
        string title = "<font color='#ff0000'>" + Localization.Get().GetText("FE_EXIT_TACTICAL_CONFIRMATION_TITLE") + "</font>";
        string msg = Localization.Get().GetText("FE_EXIT_TACTICAL_CONFIRMATION_DESCRIPTION");
        UIManager.Get().ShowPopup(title, msg,
            new ButtonData("POPUP_OK_BUTTON", "OnPopupOk", new ButtonCallback(ExitTactical)),
            new ButtonData("POPUP_CANCEL_BUTTON", "OnPopupCancel"));
    }

    public void ExitTactical(object param)
    {
        StageTacticalView stageTacticalView = GameStage.Ref.GetStage<StageTacticalView>();
        // Ending the tactical stage is done only after the user confirms the popup.
        stageTacticalView.End(true);
    }

    public void ExitGame(object param)
    {
        UIManager.Get().OnAdvisorClosed(null);

        VelnotoGame game = null;
        // If the base game is not a VelnotoGame, the cast gives null and the quit request is
        // skipped.
        game = Backend.Core.Client.Get().baseGame as VelnotoGame;

        if ( game != null && !gameRequestQuit)
        {
            // Before quitting, the current state is cleared and mouse and other input are disabled
            // so nothing else can be clicked meanwhile.
            UIManager.Get().GetCurrentState().Clear();
            GameInput.Get().DisableMouseInput(true);
            GameInput.Get().RequestDisableInput(this);
            gameRequestQuit = true;
            game.RequestApplicationQuit();
        }       
    }

    public void OnBugReport()
    {
        UIManager.Get().PushState(new UIState("inGameBugReport"));

        // Unlike OnLoad, OnTimeline and OnOptions, which call Clear(), this only clears down to
        // the in-game options state.
        UIManager.Get().GetCurrentState().ClearUntil<UIStateInGameOptions>();
        UIManager.Get().PushState<UIStateInGameBugReport>();
    }
	
	public void OnSave()
	{
        UIManager.Get().PushState(new UIState("inGameSave"));

        // Save uses the same ClearUntil step as the bug report, with its own "inGameSave" marker.
        UIManager.Get().GetCurrentState().ClearUntil<UIStateInGameOptions>();
        UIManager.Get().PushState<UIStateInGameSave>();
	}

    private void OnOptions()
    {
        UIManager.Get().PushState(new UIState("options"));
        UIManager.Get().GetCurrentState().Clear();
        // The false argument matches UIStateOptions' pushedFromMainMenu flag, so the options
        // screen blurs the game behind it.
        UIManager.Get().PushState<UIStateOptions>(false);
    }

    private void GoToMainMenu(object param)
    {
        TutorialSequencer tutorialSequencer = null;
        tutorialSequencer = GameStage.Ref.GetComponent<TutorialSequencer>();
        // A TutorialSequencer component may be absent, so queued tutorials are cleared only when
        // one exists.
        if (tutorialSequencer != null)
        { 
            tutorialSequencer.ClearAllQueuedTutorials();
        }
        UIManager.Get().OnAdvisorClosed(null);
        if( UIManager.Get().swfAdvisor != null)
        {
            UIManager.Get().swfAdvisor.SetDefaultState();
        }
        // The current stage is ended before the game is asked to leave.
        GameStage.Ref.CurrentStage.End();
        VelnotoGame game = VelnotoGame.Get();
        game.RequestLeaveGame();
    }
}
