/*
 * Shows the end-of-match victory screen and its buttons. Fill sends image, title, description, the
 * winner's big logo and thumbnail, and a flag that is true only outside multiplayer while the
 * local civilization is alive; it also keeps the title. Continue playing shows a confirmation
 * whose OK asks UIStateEndGamePopup to continue, then escapes the current state. Match history
 * pushes the path-to-victory state in end-game mode.
 */
using Backend.Civilizations;
using Backend;
using Backend.Core;
using Scaleform;

public class SWFVictoryPopup : SWFMovie
{
    public string titleScreen;

    public SWFVictoryPopup(string swfPath) : base(swfPath, ScaleModeType.SM_ShowAll)
    {
        Priority = 2;
        AlwaysOnTop = true;
    }

    public void Fill(string title, string description, string imagePath, MajorCivilization civ)
    {
        FlashString.Clear();
        FlashString.Append(imagePath);
        FlashString.Append(title);
        FlashString.Append(description);
        FlashString.Append(civ.race.logoBig);
        FlashString.Append(civ.race.thumbnail);
        FlashString.Append(!NetworkLayer.Get().IsMultiplayer() && Client.GetLocalPlayerCivilization().IsAlive);

        titleScreen = title;

        CallSWFMethod("SetData", FlashString.ToString());
    }

    public void OnMatchHistoryClicked()
    {
        UIStatePathToVictory uispv = UIManager.Get().PushState<UIStatePathToVictory>();
        uispv.SetEndGameMode(true);
    }

    public void OnBtnBackClicked()
    {
        UIManager.Get().GetCurrentState().OnEscape();
    }

    public void OnContinuePlayingClicked()
    {
        string title = Localization.Get().GetText("FE_EXTENDED_MATCH_TITLE");
        string description = Localization.Get().GetText("FE_EXTENDED_MATCH_DESCRIPTION");
        ButtonData[] buttonDataList = new ButtonData[]
        {
            new ButtonData("POPUP_OK_BUTTON", "OnPopupOk", ReturnToGame)
        };
        UIManager.Get().ShowPopup(title, description, buttonDataList);
    }

    public void ReturnToGame(object msg)
    {
        // UIStateEndGamePopup must exist, since the result is dereferenced directly. The request
        // is made before OnEscape acts on the current state.
        UIManager.Get().GetState<UIStateEndGamePopup>().RequestContinuePlaying();
        UIManager.Get().GetCurrentState().OnEscape();
    }
}
