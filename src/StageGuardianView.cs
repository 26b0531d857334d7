/*
 * Shows the reward popup after the Orion guardian is defeated or the Antaran portal technology is
 * gained, then hands over to the research screen. Launch pushes a transition UI state and shows a
 * popup whose done button calls End(object) with the reward tech key. End pops that state and this
 * stage, announces that the screen closed, and opens the research view on that tech.
 */
using UnityEngine;
using Backend.Civilizations;
using Backend.Research;
using Backend;
using Backend.Core;

public class StageGuardianView : Stage
{
    public StageGuardianView()
    {
    }

    /// <summary>
    /// Screen name sent in MessageOnScreenClosed when the stage ends.
    /// </summary>
    public static string Identifier = "GuardianScreen";

    public void Launch(MessageGuardianDefeated msg)
    {
        UIManager.Get().PushState<UIState>("ToGuardianViewTransition");

        UIManager.Get().GetCurrentState().ClearUntil<UIStateStarmap>(false);

        string rewardText = SerializedData<Backend.Research.Technology>.Get(msg.rewardTechKey).Name;

        string title = "ORION_GUARDIAN_DEFEATED_TITLE";
        string text = "ORION_GUARDIAN_DEFEATED_DESCRIPTION";
        // The portal technology reuses this screen with its own title and description.
        if (msg.rewardTechKey == AntaranCivilization.PORTAL_TECHNOLOGY)
        {
            title = "ANTARAN_PORTAL_RESEARCHED_TITLE";
            text = "ANTARAN_PORTAL_RESEARCHED_DESCRIPTION";
        }
        string desc = StringEnrichment.Format(StringEnrichment.Get().GetLoc(text), new object[]
		{
			"<font color='#47f9eb'>\n\n" + rewardText + "</font>"
		});
        // The done button passes rewardTechKey to End, which opens the research screen on it; the
        // two newlines put the tech name below the description text.
        UIManager.Get().ShowPopup("<font color='#b1a0c7'>" + Localization.Get().GetText(title) + "</font>", desc, new ButtonData[]
		{
			new ButtonData("POPUP_DONE_BUTTON", "OnPopupDone", new ButtonCallback(this.End), msg.rewardTechKey, true)
		});
    }

    public override void End()
    {
        // Passing null skips opening a tech in the research view.
        this.End(null);
    }

    public void End(object param)
    {
        UIManager.Get().PopState("ToGuardianViewTransition");
        GameStage.Ref.PopStage();
        Client.Get().OnMessage(new MessageOnScreenClosed(Identifier));

        GameStage.Ref.SetCurrent<StageResearchView>();
        if (param != null)
        {
            // Guardian rewards are shown with the ORION origin, while the portal technology is
            // shown as NORMAL.
            ResearchComponent.NewTechOrigin origin = ResearchComponent.NewTechOrigin.ORION;
            string techKey = param as string;
            if (techKey == AntaranCivilization.PORTAL_TECHNOLOGY)
            {
                origin = ResearchComponent.NewTechOrigin.NORMAL;
            }
            GameStage.Ref.GetStage<StageResearchView>().Launch(StageResearchView.ResearchState.TECH_COMPLETED, param as string, -1, origin, null);
        }
    }
}
