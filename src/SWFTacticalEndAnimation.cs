/*
 * Plays the victory or defeat animation at the end of a tactical battle and closes it on a click.
 * Show compares the winner's ID with the local player's civilization, plays the matching sound,
 * sends race color, big logo and the win flag to the movie, then blurs the state and locks input.
 * Once EnableClick is called, the next mouse or key press asks the movie to close. RemoveAnimation
 * ends the tactical view through stv, and OnRemoved undoes the blur and input locks.
 */
using System.Linq;
using Backend.Tactical;
using Backend.Civilizations;
using Backend;
using Backend.Core;
using Scaleform;
using UnityEngine;
using Object = UnityEngine.Object;

public class SWFTacticalEndAnimation : SWFMovie
{
    /// <summary>
    /// Must be set before Show or RemoveAnimation, since both dereference it without a check.
    /// </summary>
    public StageTacticalView stv;
    bool waitingMouseClick = false;
    
    public SWFTacticalEndAnimation(string swfPath) : base(swfPath, ScaleModeType.SM_ShowAll)
    {
    }

    public override void OnRemoved(UIState byState)
    {
        this.waitingMouseClick = false;
        UIManager.Get().GetCurrentState().Blur(false);
        GameInput.Get().ReleaseDisableInput(this);
        GameInput.Get().DisableMouseWheel(false);
    }

    public void Show(Civilization winner)
    {
        // Expects the battlefield to hold a task force for the local player; the result is
        // dereferenced directly.
        TaskForce localPlayertaskForce = this.stv.Battlefield.GetPlayerTaskForce(Client.GetLocalPlayer().playerID);
        Civilization localPlayerCivilization = localPlayertaskForce.owner;
        bool playerIsWinner = winner.ID == localPlayerCivilization.ID;

        string mp3 = (playerIsWinner) ? "TACTICAL_VICTORY_ANIMATION" : "TACTICAL_DEFEAT_ANIMATION";

        AudioManager.Ref.Play(mp3);

        FlashString.Clear();
        FlashString.Append(localPlayerCivilization.race.color);
        FlashString.Append(localPlayerCivilization.race.logoBig);
        FlashString.Append(playerIsWinner);
        this.CallSWFMethod("ShowAnimation", FlashString.ToString());

        //block all input while the animation plays
        UIManager.Get().GetCurrentState().Blur(true, this);
        this.Visible = true;
        GameInput.Get().RequestDisableInput(this);
        GameInput.Get().DisableMouseWheel(true);
    }

    public void EnableClick()
    {
        this.waitingMouseClick = true;
    }

    public override void OnUpdate ()
    {
        // Input is only watched after EnableClick. clickedOnScreen clears the flag, so
        // CloseAnimation is sent once per press cycle.
        if (this.waitingMouseClick)
        {
            if (Input.GetMouseButtonDown(0) || Input.anyKeyDown)
            {
                this.clickedOnScreen();
            }
        }
    }

    private void clickedOnScreen()
    {
        this.waitingMouseClick = false;
        this.CallSWFMethod("CloseAnimation");
    }

    public void RemoveAnimation()
    {
        this.stv.End();
    }

    
}
