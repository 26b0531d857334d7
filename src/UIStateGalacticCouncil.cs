/*
 * Modal UI for the council scene: when pushed it adds a full-screen SWF, and the stage calls its
 * internal methods to pass the intro end, vote prompts, vote increments and final results on to
 * that SWF. RemoveUI drops the SWF for the victory or fade-out. Escape is routed to the stage's
 * Skip.
 */
using UnityEngine;
using Backend;
using Backend.Civilizations;

public class UIStateGalacticCouncil : UIState
{
    private SWFGalacticCouncil swfGalacticCouncil;

    public UIStateGalacticCouncil()
        : base("")
    {
    }

    public override void OnPushed(UIState from)
    {
        Modal = true;

        this.swfGalacticCouncil = this.AddSWF<SWFGalacticCouncil>("DiplomacyView/");
        swfGalacticCouncil.FillScreen();
    }

    /// <summary>
    /// Each Escape press asks the stage to skip ahead one step.
    /// </summary>
    public override bool OnEscape()
    {
        StageGalacticCouncilView stage = GameStage.Ref.GetStage<StageGalacticCouncilView>();
        stage.Skip();
        return true;
    }

    internal void OnIntroAnimationEnded()
    {
        swfGalacticCouncil.OnIntroAnimationEnded();
    }

    internal void RequestVote()
    {
        swfGalacticCouncil.ShowRequestVote();
    }

    internal void ShowVote(int candidateA, int candidateB, int abstain)
    {
        UnityEngine.Debug.Log("Adding votes: Candidate A: " + candidateA + " Candidate B: " + candidateB + " Abstentions: " + abstain);
        swfGalacticCouncil.ShowVote(candidateA, candidateB, abstain);
    }

    internal void ShowFinalResults()
    {
        swfGalacticCouncil.ShowFinalResults();
    }

    internal void RemoveUI()
    {
        this.RemoveSWF<SWFGalacticCouncil>();
    }

    internal void TriggerVictoryPopup()
    {

    }
}
