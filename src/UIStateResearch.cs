/*
 * Drives the research view's UI: based on the StageResearchView state it adds one of four SWF
 * screens (research management, research complete, ship upgrades or branch selection), and
 * RemoveScreen takes it away again. OnPushed registers for guided tutorial messages and builds the
 * screen, and OnPopped unregisters, so the two stay paired. Tutorial messages decide whether
 * Escape may end the stage and pass focus settings to the management screen. ShowTechTree hands
 * control over to the tech tree state.
 */
using UnityEngine;
using DUI;
using Backend;
using Backend.Core;
using Backend.Civilizations;
using Backend.Research;
using LedCSharp;
using System.Linq;

public class UIStateResearch: UIState
{
    /// <summary>
    /// Static, so the push-and-pop below happens only for the first UIStateResearch created in the
    /// process.
    /// </summary>
    private static bool initializatedSWFTechTree = false;
    private SWFResearchManagement swfResearch = null;
    private SWFResearchComplete swfResearchComplete = null;
    private SWFResearchShipUpgrades swfShipUpgrades = null;
    private SWFResearchSelectBranch swfSelectBranch = null;
    private StageResearchView srv;
    /// <summary>
    /// Cleared while a tutorial step focuses tech selection; OnEscape checks it.
    /// </summary>
    private bool canEscape = true;

    public UIStateResearch(StageResearchView srv) :
        base("")
    {
        this.srv = srv;

        // TECH TREE TEMP FIX
        if (!initializatedSWFTechTree)
        {
            initializatedSWFTechTree = true;
            // Pushing and then popping the tech tree state leaves the stack as it was.
            UIStateTechTree state = UIManager.Get().PushState<UIStateTechTree>();
            UIManager.Get().PopState(state, true);            
        }

    }

    public override void OnPushed(UIState from)
    {
        ClearUntil<UIStateStarmap>(false);
        VelnotoGame.Get().MsgSink.RegisterObserver<MessageGuidedTutorial>(this);
        RefreshScreen();
    }

    public override void OnPopped(UIState to)
    {
        VelnotoGame.Get().MsgSink.UnregisterObserver<MessageGuidedTutorial>(this);
        base.OnPopped(to);
    }

    public override void OnMessage(Message message)
    {
        if (message.IsType<MessageGuidedTutorial>())
        {
            MessageGuidedTutorial tutorialMessage = message.Cast<MessageGuidedTutorial>();
            if (tutorialMessage.CurrentStep != MessageGuidedTutorial.Step.S00_NoTutorial)
            {
                // While the tutorial focuses tech selection, Escape is ignored until the step goes
                // back to S00_NoTutorial.
                canEscape = !(tutorialMessage.focusResearchOnTechSelection); //when show browse techs, we can't go back
                // The Escape flag is updated even when no management screen exists; focus settings
                // reach the screen only when it is present.
                if (swfResearch != null)
                {
                    swfResearch.StartGuidedTutorial(tutorialMessage.focusResearchOnTechSelection);
                    if (!tutorialMessage.focusResearchOnTechSelection)
                    {
                        swfResearch.GuidedTutorialEnableDoneButton();
                    }
                }
            }
            else
            {
                if (swfResearch != null)
                {
                    swfResearch.DisableGuidedTutotial();
                }
                canEscape = true;
            }
        }

        base.OnMessage(message);
    }

    public void LaunchResearchagonScreen()
    {
        StageResearchView srview = GameStage.Ref.GetStage<StageResearchView>();
        if (srview != null)
        {
            srview.ShowSubtitlesAtOriginalPosition();
        }

        Civilization civ = Client.GetUniverse().GetLocalPlayerCivilization();
        Technology current = civ.research.CurrentResearch;
        // Shows the management screen unless the current tech is finished and has branches to
        // choose from. Example: a completed current tech with two available branches goes to
        // branch selection; no current research, an unfinished tech or zero branches lead to
        // management.
        if (current == null || !civ.research.FindTreeNode(current).IsComplete(civ.universe) || (civ.research.GetAvailableBranches(current).Count == 0))
        {
            swfResearch = AddSWF<SWFResearchManagement>("ResearchView/");
            swfResearch.SendResearchData(false);
        }
        else
        {
            LaunchResearchSelectBranch();
        }
        // Music plays in both cases.
        AudioManager.Ref.Play("MUSIC_RESEARCH");
    }

    public void LaunchShipUpgradesScreen()
    {
        StageResearchView srview = GameStage.Ref.GetStage<StageResearchView>();
        if (srview != null)
        {
            srview.ShowSubtitlesAtOriginalPosition();
        }

        swfShipUpgrades = AddSWF<SWFResearchShipUpgrades>("ResearchView/");
        swfShipUpgrades.FillScreen();
        swfShipUpgrades.Fill();
    }

    public void LaunchResearchCompleteScreen()
    {
        StageResearchView srview = GameStage.Ref.GetStage<StageResearchView>();
        if (srview != null)
        {
            srview.ShowSubtitlesAtOriginalPosition();
        }

        swfResearchComplete = AddSWF<SWFResearchComplete>("ResearchView/");
        swfResearchComplete.TechShowingChanged();
        AudioManager.Ref.Play("MUSIC_RESEARCH");
    }

    public void LaunchResearchSelectBranch()
    {
        StageResearchView srview = GameStage.Ref.GetStage<StageResearchView>();
        if (srview != null)
        {
            // Unlike the other screens, branch selection shows subtitles at the bottom.
            srview.ShowSubtitlesAtBottom();
        }

        swfSelectBranch = AddSWF<SWFResearchSelectBranch>("ResearchView/");
        swfSelectBranch.FillScreen();
    }

    public void RemoveScreen()
    {
        // Switches on the current stage state, so it must be called while that state still names
        // the screen that is up.
        switch (srv.State)
        {
            case StageResearchView.ResearchState.TECH_INVESTIGATION:
                this.RemoveSWF(this.swfResearch);
                break;
            case StageResearchView.ResearchState.TECH_COMPLETED:
                this.RemoveSWF(this.swfResearchComplete);
                // Leaving the completion screen also runs the civilization's research tutorial
                // check.
                Client.GetLocalPlayerCivilization().CheckResearchTutorials(true);
                break;
            case StageResearchView.ResearchState.TECH_SHIP_UPGRADES:
                RemoveSWF(swfShipUpgrades);
                break;
            case StageResearchView.ResearchState.TECH_SELECT_BRANCH:
                RemoveSWF(swfSelectBranch);
                break;
        }
    }

    public void RefreshScreen()
    {
        // A branch screen left from an earlier state is removed before the new screen is added.
        if (srv.State != StageResearchView.ResearchState.TECH_SELECT_BRANCH && swfSelectBranch != null)
        {
            RemoveSWF(swfSelectBranch);
        }

        switch (srv.State)
        {
            case StageResearchView.ResearchState.TECH_INVESTIGATION:
                LaunchResearchagonScreen();
                break;
			case StageResearchView.ResearchState.TECH_COMPLETED:
				LaunchResearchCompleteScreen();
				break;
            case StageResearchView.ResearchState.TECH_SHIP_UPGRADES:
                LaunchShipUpgradesScreen();
                break;
            case StageResearchView.ResearchState.TECH_SELECT_BRANCH:
                LaunchResearchSelectBranch();
                break;
        }

        // Applies the keyboard lighting again after each refresh.
        ApplyKeyboardSchemeEx();
    }

    public void Refresh()
    {
        // Only the management screen takes updated research data; in other states this does
        // nothing.
        if (srv.State == StageResearchView.ResearchState.TECH_INVESTIGATION && swfResearch != null)
        {
            swfResearch.SendResearchData(true);
        }
    }

    public void ShowTechTree()
    {
        GameStage.Ref.GetStage<StageResearchView>().OnShowTechTree();
        // Pop all research/complete/selectbranch states when Adding the tech tree state
        UIManager.Get().PushState<UIState>("ResearchToTechTree");
        // ClearUntil is called on the placeholder state just pushed, before the tech tree is
        // pushed on top of it.
        UIManager.Get().GetCurrentState().ClearUntil<UIStateResearch>(true);       
        UIManager.Get().PushState<UIStateTechTree>();
    }

    public override bool OnEscape()
    {
        // Escape is always consumed: true is returned even when a tutorial blocks leaving the
        // stage.
        if (canEscape)
        {
            GameStage.Ref.GetStage<StageResearchView>().End();
        }
        return true;
    }

    protected override void ApplyKeyboardScheme()
    {
        // After the base scheme, the Escape key is lit light blue, and Flush then sends the
        // colours to the keyboard.
        base.ApplyKeyboardScheme();

        // set keys
        LogitechKeyboardManager.Get().GetKeys(LGKey.ESC, 1, 1).ForEach(k => k.Set(LGColors.GENERIC_LightBlue, 1));

        LogitechKeyboardManager.Get().Flush();
    }
}
