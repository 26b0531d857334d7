/*
 * Fills the timeline screen: per-turn statistics charts, a civilization legend, a final ranking,
 * and optional rewind to an earlier turn. OnAdded sends the legend, chart data, ranking and
 * turn-selection flag in that order. Civilizations the local player has no relationship with
 * appear with a placeholder name, grey color and unknown logo. Selecting a turn in single player
 * asks for confirmation, then rewinds through TimelineManager and loads the resulting universe, or
 * shows a load error.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Scaleform;
using Backend;
using Backend.Civilizations;
using Backend.Core;

public partial class SWFTimeLapse : SWFMovie
{
    public SWFTimeLapse(string swfPath) : base(swfPath, ScaleModeType.SM_ShowAll)
    {
    }

    public void FillData()
    {
        GameInput.Get().DisableMouseInput(true);
        GameInput.Get().DisableMouseWheel(true);

        FlashString.Clear();

        TimelineManager tMgr = TimelineManager.Get();

        CivStats civStats = null;
        TurnStats turnStats = null;

        int turnCount = 0;

        // For each race key the payload holds one struct: the civilization id, then one struct per
        // turn with six values (credits, population, colonies, army, warfronts, score). For
        // example, 3 civilizations over 50 turns give 3 outer structs of 50 inner structs each.
        foreach (string raceKey in tMgr.current.timelineStats.Keys)
        {
            civStats = tMgr.current.timelineStats[raceKey];
            // The civilization looked up by race key is dereferenced without a null check, so
            // every timeline key must match a civilization.
            int civId = Client.GetUniverse().GetCivilizationByRaceKey(raceKey).ID;

            FlashString.PushStruct();
            FlashString.Append(civId);

            turnCount = civStats.turns.Count;

            for (int i = 0; i < turnCount; i++)
            {
                turnStats = civStats.turns[i];
                // A null turn is sent as a default TurnStats, so every turn index still gets an
                // entry and the series stay the same length.
                if (turnStats == null)
                    turnStats = new TurnStats();

                FlashString.PushStruct();
                FlashString.Append(turnStats.credits);
                FlashString.Append(turnStats.population);
                FlashString.Append(turnStats.colonies);
                FlashString.Append(turnStats.army);
                FlashString.Append(turnStats.warfronts);
                FlashString.Append(turnStats.score);
                FlashString.PopStruct();
            }
            FlashString.PopStruct();
        }

        CallSWFMethod("FillData", FlashString.ToString());
    }

    /// <summary>
    /// Legend of the charts: for each civilization in the timeline its id, as FillData sends it,
    /// then name, color and logo; civilizations not met are shown as unknown.
    /// </summary>
    public void FillCivsData()
    {
        Civilization localPlayerCiv = Client.GetUniverse().GetLocalPlayerCivilization();
        FlashString.Clear();

        foreach (string raceKey in TimelineManager.Get().current.timelineStats.Keys)
        {
            Civilization civ = Client.GetUniverse().GetCivilizationByRaceKey(raceKey);
            bool known = localPlayerCiv.HasRelationshipWith(civ) || civ.IsLocal(true);

            FlashString.PushStruct();
            FlashString.Append(civ.ID);
            FlashString.Append(known ? civ.Name : "RACE_TYPE_UNKNOWN");
            FlashString.Append(known ? civ.race.color.ToString() : "0x666666");
            FlashString.Append(known ? civ.race.logo : "assets/races/UNKNOWN/logo.png");
            FlashString.PopStruct();
        }

        CallSWFMethod("FillCivsData", FlashString.ToString());
    }

    public void SetTurnSelectionEnable()
    {
        // Turn selection is enabled only with recorded history in single-player mode. SelectTurn
        // and backInTime also re-check single player before acting.
        bool enableSelection = TimelineManager.Get().HasHistory() && NetworkLayer.Get().GetMode() == NetworkLayer.Mode.SinglePlayer;
        CallSWFMethod("SetTurnSelection", enableSelection);
    }

    public void PopulateVictories()
    {
        Civilization localPlayerCiv = Client.GetUniverse().GetLocalPlayerCivilization();
        List<MajorCivilization> civList = Client.GetUniverse().MajorCivilizations.ToList();
        FlashString.Clear();

        // With no major civilizations, FillVictories is called with nothing appended.
        if (civList.Count > 0)
        {
            MajorCivilization civ = null;

            FlashString.PushStruct();

            //If we're here it's because the localPlayer won or he's dead.
            civList.Sort(delegate(MajorCivilization A, MajorCivilization B)
                         {
                             if (!A.IsAlive && !B.IsAlive)
                                 return 0;
                             if (!A.IsAlive)
                                 return 1;
                             if (!B.IsAlive)
                                 return -1;

                             float aTotalScore = A.GetScore().GetTotalScore();
                             float bTotalScore = B.GetScore().GetTotalScore();

                             if (aTotalScore > bTotalScore)
                                 return -1;
                             if (aTotalScore < bTotalScore)
                                 return 1;
                             return 0;
                         });

            for (int i = 0; i < civList.Count; i++)
            {
                civ = civList[i];
                bool relationshipBetweenLocalPlayerAndOtherCivilization = localPlayerCiv.HasRelationshipWith(civ) || civ.IsLocal(true);

                FlashString.PushStruct();
                FlashString.Append(relationshipBetweenLocalPlayerAndOtherCivilization ? civ.Name : "RACE_TYPE_UNKNOWN");
                FlashString.Append(relationshipBetweenLocalPlayerAndOtherCivilization ? civ.race.color.ToString() : "0x666666");
                FlashString.Append(relationshipBetweenLocalPlayerAndOtherCivilization ? civ.race.logo : "assets/races/UNKNOWN/logo.png");
                FlashString.Append(civ.GetScore().GetTotalScore());
                // Each ranking entry has seven fields: name, color, logo, score, is-local,
                // is-alive and thumbnail. Unknown civilizations still show their real score and
                // alive state.
                FlashString.Append(civ.IsLocal(true));
                FlashString.Append(civ.IsAlive);
                FlashString.Append(relationshipBetweenLocalPlayerAndOtherCivilization ? civ.race.thumbnail : "assets/races/UNKNOWN/thumbnail.png");
                FlashString.PopStruct();
            }
            FlashString.Append(string.Empty);
            FlashString.PopStruct();
        }
        CallSWFMethod("FillVictories", FlashString.ToString());
    }

    /// <summary>
    /// turn arrives boxed through the ButtonData callback parameter and is cast back to int. A null
    /// universe from Rewind is treated as a failed load.
    /// </summary>
    private void backInTime(object turn)
    {
        if (NetworkLayer.Get().IsSinglePlayer())
        {
            Universe newUniverse = TimelineManager.Get().Rewind((int) turn);
            if (newUniverse != null)
            {
                VelnotoGame.Get().LoadTurn(newUniverse);
                return;
            }

            UIManager.Get().ShowPopup("LOAD_ERROR", Localization.Get().GetText("FE_LOADING_FAILED"), new ButtonData("POPUP_OK_BUTTON", "OnPopupOk"));
        }
    }

    public void SelectTurn(int turn)
    {
        if (NetworkLayer.Get().IsSinglePlayer())
        {
            // When rewinding to that turn is not allowed, the click does nothing and no popup
            // appears.
            bool canRewind = TimelineManager.Get().CanRewindTo(turn);
            if (canRewind)
            {
                UIManager.Get().ShowPopup("POPUP_CONFIRMATION_TITLE", Localization.Get().GetText("FE_CONFIRMATION_TIMELINE_TURN_SELECTED"), new ButtonData("POPUP_OK_BUTTON", "OnPopupOk", backInTime, turn), new ButtonData("POPUP_CANCEL_BUTTON", "OnPopupCancel"));
            }
        }
    }

    public void OnBtnBackClicked()
    {
        UIManager.Get().GetCurrentState().OnEscape();
    }

    public override void OnAdded(UIState byState)
    {
        FillCivsData();
        FillData();
        PopulateVictories();
        SetTurnSelectionEnable();
    }
}
