/*
 * Shows the branch choice after a technology finishes. FillScreen picks a technology: the current
 * research when its tree node is complete, otherwise the last research. With exactly one available
 * branch it selects that branch at once; otherwise it sends a heading and one struct per branch to
 * Flash. SelectBranch plays a sound, removes the research state's screen, maps the screen index to
 * the real branch index and sends the selection action. It then clears currentResearch, so later
 * calls do nothing until FillScreen sets it again.
 */
using Scaleform;
using Backend;
using Backend.Research;

public class SWFResearchSelectBranch : SWFMovie
{
    /// <summary>
    /// Set by FillScreen; reset to null once SelectBranch has sent an action, which stops repeat
    /// sends.
    /// </summary>
    private Technology currentResearch;

    public SWFResearchSelectBranch(string swfPath)
        : base( swfPath, Scaleform.ScaleModeType.SM_ShowAll )
    {
        // Priority 2 and always-on-top keep this screen above the other research UI movies.
        Priority = 2;
        AlwaysOnTop = true;
    }

    public void FillScreen()
    {
        Localization localization = Localization.Get();

        currentResearch = Backend.Core.Client.GetUniverse().GetLocalPlayerCivilization().research.CurrentResearch;
        
        // Falls back to the last finished research when nothing is in progress or the in-progress
        // node is not complete.
        if (currentResearch == null || !Backend.Core.Client.GetUniverse().GetLocalPlayerCivilization().research.FindTreeNode(currentResearch).IsComplete(Backend.Core.Client.GetUniverse().GetLocalPlayerCivilization().universe) )
        {
            currentResearch = Backend.Core.Client.GetUniverse().GetLocalPlayerCivilization().research.LastResearch;
        }
        
        if( Backend.Core.Client.GetUniverse().GetLocalPlayerCivilization().research.GetAvailableBranches(currentResearch).Count == 1 )
        {
            // Index 0 means the first entry of the available-branch list, not branches[0];
            // SelectBranch does the mapping.
            SelectBranch(0);
        }
        else
        {
            FlashString.Clear();

            FlashString.Append( Localization.Format( "FE_TECHNOLOGY_COMPLETED", localization.GetText(currentResearch.Name) ) );

            FlashString.PushStruct();
            for (int i = 0; i < Backend.Core.Client.GetUniverse().GetLocalPlayerCivilization().research.GetAvailableBranches(currentResearch).Count; i++)
            {
                // The available list holds indices into currentResearch.branches; with an
                // available list of [2, 3], i = 0 shows branches[2].
                Technology.TechnologyBranch branch = currentResearch.branches[Backend.Core.Client.GetUniverse().GetLocalPlayerCivilization().research.GetAvailableBranches(currentResearch)[i]];
                // Only each branch's first unlock is shown, so every branch needs at least one
                // unlock.
                TechApplication techApplication = branch.unlocks[0];

                FlashString.PushStruct();
                FlashString.Append( techApplication.icon );
                FlashString.Append( techApplication.GetName().ToUpper() );
                FlashString.Append( techApplication.GetDescriptionIcon( Backend.Core.Client.GetLocalPlayerCivilization().race.filename ) );
                // Two stat lists follow, GetStats(true) then GetStats(false); each is skipped when
                // null and always ends with an empty entry.
                FlashString.PushStruct();
                if (techApplication.GetStats(true) != null)
                {
                    foreach( var stat in techApplication.GetStats(true) )
                    {
                        FlashString.Append( stat );
                    }
                }
                FlashString.Append( string.Empty );
                FlashString.PopStruct();
                FlashString.PushStruct();
                if (techApplication.GetStats(false) != null)
                {
                    foreach( var stat in techApplication.GetStats(false) )
                    {
                        FlashString.Append( stat );
                    }
                }
                FlashString.Append( string.Empty );
                FlashString.PopStruct();

                //DESCRIPTION
                FlashString.Append( techApplication.GetDescription(Backend.Core.Client.GetLocalPlayerCivilization()) );

                FlashString.PopStruct();
            }
            FlashString.Append( string.Empty );

            FlashString.PopStruct();
            CallSWFMethod("FillScreen", FlashString.ToString());
        }
    }

    public void SelectBranch( int branchIndex )
    {
        if( currentResearch != null ) 
        { 
            AudioManager.Ref.Play("RESEARCH_SELECTION");

            Backend.Civilizations.Civilization localCiv = Backend.Core.Client.GetUniverse().GetLocalPlayerCivilization();

            UIStateResearch currentState = UIManager.Get().GetCurrentState() as UIStateResearch;
            currentState.RemoveScreen();

            int index = branchIndex;
            // A screen index past the available list sends no action. By then the sound has played
            // and the screen has been removed.
            if (localCiv.research.GetAvailableBranches(currentResearch).Count > branchIndex)
            {
                // Maps the screen index to the branch index; with available [2, 3], branchIndex 1
                // becomes 3.
                index = localCiv.research.GetAvailableBranches(currentResearch)[branchIndex];

                Backend.Core.Client.Send(new Backend.Civilizations.ActionSelectNodeBranch(currentResearch, index, Backend.Core.Client.GetLocalCivilizationID()));

                currentResearch = null;
            }
        }
    }

    public override void OnAdded(UIState byState)
    {
        AudioManager.Ref.Play("MUSIC_RESEARCH");

        GameStage.Ref.GetStage<StageResearchView>().PlayVisualMentatEvent("mentat_select_ship_upgrade");
    }
}
