/*
 * Plays the end-game sound and passes the game result, cast to its integer value, to the Flash
 * screen.
 */
using UnityEngine;
using Backend.Civilizations;

public class SWFGameOverScreen : SWFMovie
{
    public SWFGameOverScreen(string swfPath) : base(swfPath)
    {
    }

    public void SetEndGameState(GameResults result)
    {
        AudioManager.Ref.Play("ENDGAME");

        CallSWFMethod("SetScreenState", (int)result);
    }

    public void OnBackButtonClick()
    {

    }
}
