using System;
using System.Linq;

using UnityEngine;
using Scaleform;

using Backend;
using Backend.Core;
using Backend.Tutorials;
using Backend.Civilizations;

using Action = System.Action;

public class SWFTutorial : SWFMovie
{
    ///////////////////////////////////////////////////////////////////////////
    #region alignment constants
    public const int LEFT = 1;
    public const int HCENTER = 2;
    public const int RIGHT = 4;
    public const int TOP = 8;
    public const int VCENTER = 16;
    public const int BOTTOM = 32;
    public const int CENTER = 64;
    #endregion

    ///////////////////////////////////////////////////////////////////////////
    #region public fields
    public Tutorial tutorial;
    #endregion

    ///////////////////////////////////////////////////////////////////////////
    #region private fields
    object[] parameters;

    int currentTutorialIndex = -1;
    int maxTutorialIndex = -1;

    bool guidedTutorialActionBtnVisibility = true;
    bool guidedTutorialDisableAdvisorVisibility = true;
    #endregion

    ///////////////////////////////////////////////////////////////////////////
    #region construction
    public SWFTutorial(string swfPath) : base(swfPath, ScaleModeType.SM_ShowAll)
    {
        Priority = 99;
        AlwaysOnTop = true;
    }
    #endregion

    ///////////////////////////////////////////////////////////////////////////
    #region methods
    #region events
    public override void OnMessage(Message message)
    {
        // Let the HUD know about the new guided tutorial state
        if (message.IsType<MessageGuidedTutorial>())
            SetupGuidedTutorial(message.Cast<MessageGuidedTutorial>());
        
        base.OnMessage(message);
    }
    #endregion

    #region butons states
    public void SetupGuidedTutorial(MessageGuidedTutorial msgGuidedTutorial)
    {
        MessageGuidedTutorial.Step step = msgGuidedTutorial.CurrentStep;
        
        switch (step)
        {
            case MessageGuidedTutorial.Step.S00_NoTutorial:
            {
                SetButtonsVisibilityState(true, true, true, true);
                DisableGuidedTutorial();
            }
            break;

            case MessageGuidedTutorial.Step.S01_CloseAdvisor:
            {
                SetButtonsVisibilityState(false, true, true, false);
                StartGuidedTutorial(msgGuidedTutorial);
            }
            break;

            case MessageGuidedTutorial.Step.S02_SelectFleet:
            {
                SetButtonsVisibilityState(false, false, false, false);
                DisableGuidedTutorial();
            }
            break;

            case MessageGuidedTutorial.Step.S60_B_SelectViewFleet:
            {
                SetButtonsVisibilityState(false, true, false, false);
                StartGuidedTutorial(msgGuidedTutorial);
            }
            break;

            case MessageGuidedTutorial.Step.S60_C_AdvisorNeedFrigateOk:
            {
                SetButtonsVisibilityState(false, false, true, false);        //DONE activado
                StartGuidedTutorial(msgGuidedTutorial);
            }
            break;

            default:
            {
                SetButtonsVisibilityState(false, false, false, false);
                DisableGuidedTutorial();
            }
            break;
        }
    }

    private void SetButtonsVisibilityState(bool historyVisibility, bool actionBtnVisibility, bool doneBtnVisibility, bool disableAdvisorsVisibility)
    {
        guidedTutorialActionBtnVisibility = actionBtnVisibility;
        guidedTutorialDisableAdvisorVisibility = disableAdvisorsVisibility;

        FlashString.Clear();
        FlashString.Append(historyVisibility);
        FlashString.Append(actionBtnVisibility);
        FlashString.Append(doneBtnVisibility);
        FlashString.Append(false); // Always hide nexpert advisor
        FlashString.Append(disableAdvisorsVisibility);
        CallSWFMethod("SetButtonsVisibilityState", FlashString.ToString());
    }
    #endregion

    #region show advisor
    public void SendShowAdvice(Tutorial tutorial, bool dontPlaySound, params object[] parameters)
    {
        if (tutorial != this.tutorial)
        {
            this.tutorial = tutorial;
            this.parameters = parameters;

        #if !MODTOOL
            var settings = UserSettings.GetSettings(UserSettings.Type.Gameplay);
            if (!settings.GetBool("DisableResearchAdvisor", false) && !dontPlaySound)
            {
                var name = tutorial.audioKey.ToUpper();
                if (string.IsNullOrEmpty(name)) name = tutorial.key.ToUpper();
                var clientcivdata = Client.Get().ShieldResource(Client.GetLocalPlayerCivilization().race.filename);
                var lang = Localization.Get().GetCurrentVoiceLanguage().Name == "Russian" ? "Russian/" : string.Empty;
                AudioManager.Ref.Play(name, null, false, Utils.ToTitleCase(clientcivdata), lang);
            }
        #endif
        }

        int movieClipAlignment;
        int movieClipXOffset;
        int movieClipYOffset;

        movieClipAlignment = SetDockingPosition(tutorial, out movieClipXOffset, out movieClipYOffset);

        CallSWFMethod("SetDockingPosition", movieClipAlignment, movieClipXOffset, movieClipYOffset);

        Civilization localCiv = Client.GetLocalPlayerCivilization();
        FlashString.Clear();

        FlashString.Append(tutorial.GetTitle(localCiv.race.filename));
        FlashString.Append(StringEnrichment.Get().GetLoc(tutorial.GetDescription(localCiv.race.filename)));
        FlashString.Append(tutorial.GetImage(localCiv.race.filename));
        FlashString.Append(!tutorial.isUnique); // Lower arrows
        FlashString.Append(guidedTutorialDisableAdvisorVisibility && true); // Hide checkbox "dont bother me"
        FlashString.Append(guidedTutorialActionBtnVisibility && tutorial.actionButton.enabled); // Action btn
        FlashString.Append(tutorial.actionButton.enabled ? tutorial.actionButton.name : string.Empty); // Action btn

        CallSWFMethod("ShowTutorial", FlashString.ToString(), 0, 0);
    }

    public void OnNextAdvisorClicked()
    {
        // if index == max index then return
        if (maxTutorialIndex == currentTutorialIndex)
            return;

        currentTutorialIndex++;
        SendShowAdviceHistoric(SerializedData<Tutorial>.Get(Client.GetLocalPlayerCivilization().tutorials.GetTutorialForStageAtIndex(UIManager.Get().GetCurrentUIStateScreen(), currentTutorialIndex)));
        CallSWFMethod("SetHistoryButtonAvailability", currentTutorialIndex > 0, currentTutorialIndex < maxTutorialIndex);
    }

    public void OnPrevAdvisorClicked()
    {
        // if index == 0 then return
        if (currentTutorialIndex == 0)
            return;

        currentTutorialIndex--;
        SendShowAdviceHistoric(SerializedData<Tutorial>.Get(Client.GetLocalPlayerCivilization().tutorials.GetTutorialForStageAtIndex(UIManager.Get().GetCurrentUIStateScreen(), currentTutorialIndex)));
        CallSWFMethod("SetHistoryButtonAvailability", currentTutorialIndex > 0, currentTutorialIndex < maxTutorialIndex);
    }

    public void SendShowAdviceHistoric(Tutorial historyTutorial)
    {
        AudioManager.Ref.StopChannel("VO");
        if (historyTutorial == tutorial)
        {
            SendShowAdvice(tutorial, true, parameters);
        }
        else
        {
            int movieClipAlignment;
            int movieClipXOffset;
            int movieClipYOffset;

            movieClipAlignment = SetDockingPosition(historyTutorial, out movieClipXOffset, out movieClipYOffset);

            CallSWFMethod("SetDockingPosition", movieClipAlignment, movieClipXOffset, movieClipYOffset);

            FlashString.Clear();

            FlashString.Append(historyTutorial.GetTitle(Client.GetLocalPlayerCivilization().race.filename));
            FlashString.Append(StringEnrichment.Get().GetLoc(historyTutorial.GetDescription(Client.GetLocalPlayerCivilization().race.filename)));
            FlashString.Append(historyTutorial.GetImage(Client.GetLocalPlayerCivilization().race.filename));
            FlashString.Append(!historyTutorial.isUnique);  // Lower arrows
            FlashString.Append(false); // Hide checkbox "dont bother me"
            FlashString.Append(false); // Action btn
            FlashString.Append(string.Empty); // Action btn

            CallSWFMethod("ShowTutorial", FlashString.ToString(), 0, 0);
        }
    }

    public void OnActionClicked()
    {
        if (tutorial.actionButton.action == null)
            return;

        CreateAction().Execute();
        if (tutorial.actionButton.clearedOnAction)
            MarkAdvisorClosed(tutorial.isUnique, true);
    }

    private static int SetDockingPosition(Tutorial tutorial, out int x, out int y)
    {
        int movieClipAlignment = TOP | LEFT;
        x = 15;
        y = 60;

        switch (tutorial.dockingPosition)
        {
            case Tutorial.DockingPosition.LEFT_TOP:
                movieClipAlignment = TOP | LEFT;
                break;
            case Tutorial.DockingPosition.TOP:
                movieClipAlignment = TOP | HCENTER;
                x = 0;
                break;
            case Tutorial.DockingPosition.RIGHT_TOP:
                movieClipAlignment = TOP | RIGHT;
                x = -x;
                break;
            case Tutorial.DockingPosition.LEFT:
                movieClipAlignment = VCENTER | LEFT;
                y = 0;
                break;
            case Tutorial.DockingPosition.CENTER:
                movieClipAlignment = CENTER;
                x = 0;
                y = 0;
                break;
            case Tutorial.DockingPosition.RIGHT:
                movieClipAlignment = VCENTER | RIGHT;
                y = 0;
                x = -x;
                break;
            case Tutorial.DockingPosition.LEFT_BOTTOM:
                movieClipAlignment = BOTTOM | LEFT;
                y = -y;
                break;
            case Tutorial.DockingPosition.BOTTOM:
                movieClipAlignment = BOTTOM | HCENTER;
                y = -y;
                x = 0;
                break;
            case Tutorial.DockingPosition.RIGHT_BOTTOM:
                movieClipAlignment = BOTTOM | RIGHT;
                y = -150;
                x = -x;
                break;
        }
        return movieClipAlignment;
    }

    public void OnAdvisorClosed()
    {
        UIManager.Get().OnAdvisorClosed(null);
        SetDefaultState();
    }

    public void SetDefaultState()
    {
        tutorial = null;
    }

    public TriggerableActionBase CreateAction()
    {
        System.Type type = System.Type.GetType(SerializedData<TriggerableAction>.Get(tutorial.actionButton.action).type);
        var ctorParam = new object[parameters.Length + 1];
        ctorParam[0] = Client.GetUniverse();
        for (int i = 0; i < parameters.Length; i++)
            ctorParam[i + 1] = parameters[i];
        TriggerableActionBase action = Activator.CreateInstance(type, ctorParam) as TriggerableActionBase;
        return action;
    }

    public override SWFMouseButton AcceptMouseEvents()
    {
        return SWFMouseButton.LEFT;
    }

    public void MarkAdvisorClosed(bool dontShowAgain)
    {
        MarkAdvisorClosed(dontShowAgain, false);
    }

    public void DisableAdvisors(bool disable)
    {
        var settings = UserSettings.GetSettings(UserSettings.Type.Gameplay);
        settings.Set("DisableAdvisor", disable);
        UserSettings.Save();
    }

    public void MarkAdvisorClosed(bool dontShowAgain, bool ignoreQueuedTutorials)
    {
        Client.Send(new ActionTutorialShowAgain(true, !dontShowAgain, tutorial.key, Client.GetLocalCivilizationID()));

        if (UIManager.Get() != null)
        {
            UIManager.Get().SetAdvisorClosed();
        }
        AudioManager.Ref.StopChannel("VO");

        VelnotoGame.Get().DispatchMessage(new MessageOnTutorialClosed(tutorial.key, false, ignoreQueuedTutorials));
    }

    public void HidePopup()
    {
        Visible = false;
        AudioManager.Ref.StopChannel("VO");
    }

    public void SetHistoricIndex(int index)
    {
        currentTutorialIndex = index;
        maxTutorialIndex = index;
        CallSWFMethod("SetHistoryButtonAvailability", currentTutorialIndex > 0, currentTutorialIndex < maxTutorialIndex);
    }

    public override void OnUpdate()
    {
        base.OnUpdate();

        if (AcceptMouseEvents() != SWFMouseButton.NONE && Visible)
        {
            bool ucpEvent = VelnotoGame.Get().IsHumanPlayersTurn && GameInput.Get().OnUCPEvent("SWFTutorial::OnUpdate");
            if (ucpEvent || GameInput.Get().GetNavigationActionDown("CONFIRM"))
            {
                if (ucpEvent)
                    GameInput.Get().setUCPEventHandled();

                MarkAdvisorClosed(true);
                OnAdvisorClosed();
            }

            if (GameInput.Get().GetNavigationActionDown("PREVIOUS_ITEM"))
                OnPrevAdvisorClicked();

            if (GameInput.Get().GetNavigationActionDown("NEXT_ITEM"))
                OnNextAdvisorClicked();
        }
    }
    #endregion

    #region guided tutorial
    public void StartGuidedTutorial(MessageGuidedTutorial msgGuidedTutorial)
    {
	    string stageTitle = Localization.Get().GetText("FE_BASIC_TUTORIAL_TITLE_STEP_0");
	    string stageText = Localization.Get().GetText("FE_BASIC_TUTORIAL_STEP_0");

        FlashString.Clear();

		FlashString.Append("stage_1");
        {
		    FlashString.PushStruct();
    
		    FlashString.Append(msgGuidedTutorial.widgetToFocusKey);
		    FlashString.Append(3);
		    FlashString.Append(msgGuidedTutorial.keyHelpTitle);
		    FlashString.Append(msgGuidedTutorial.keyHelpDescription);
    
		    FlashString.PopStruct();
	    }
        CallSWFMethod("SetTutorialState", FlashString.ToString());
    }

    public void DisableGuidedTutorial()
    {
        CallSWFMethod("DisabledTutorial");
    }
    #endregion
    #endregion
}
