/*
 * Scaleform popup that stays on top at priority 600 and shows an advisor message with an optional
 * map location. Fill stores the location ID and passes the data to the movie; the last flag is
 * true only when an ID other than -1 was given. The done, view and outside-click handlers each
 * leave the current UI state through OnEscape, and view then sends a go-to message for the stored
 * navigation node. Closing the popup tells the game synchronizator that animation -23 ended.
 */
using UnityEngine;
using Scaleform;

public class SWFAdvisorPopup : SWFMovie
{
    string headerPath = "assets/popup_headers/generic.png";
    int locationID = -1;
    public SWFAdvisorPopup(string swfPath) : base(swfPath, Scaleform.ScaleModeType.SM_ShowAll)
    {
        Priority = 600;
        AlwaysOnTop = true;
    }

    protected override void SetIsOnline()
    {
        base.CallSWFMethod("SetOnline", false);
    }
    public void Fill(string title, string message, string advisorPath, string missionName, string missionIconPath, int locationID)
    {
        this.locationID = locationID;
        base.CallSWFMethod("SetData", title, message, headerPath, advisorPath, missionName, missionIconPath, (locationID!=-1));
    }

    public override void OnPopped(UIState byState)
    {
        VelnotoGame.Get().synchronizator.NotifyAnimationEnded(-23);
    }

    public void OnDoneClicked()
    {
        UIManager.Get().GetCurrentState().OnEscape();
    }

    public void OnViewClicked()
    {
        UIManager.Get().GetCurrentState().OnEscape();
        Backend.Core.Client.GetUniverse().DispatchMessage(new MessageGoToObject(MessageGoToObject.ObjectType.NavigationNode, locationID));
    }

    public void OnClickOutside()
    {
        UIManager.Get().GetCurrentState().OnEscape();
    }

    public override void OnUpdate()
    {
        base.OnUpdate();

        // A UCP input event closes the popup like the done button, but only while it takes mouse
        // input, is visible and the human player has the turn.
        if (AcceptMouseEvents() != SWFMouseButton.NONE && Visible && VelnotoGame.Get().IsHumanPlayersTurn)
        {
            if (GameInput.Get().OnUCPEvent("SWFAdvisorPopup::OnUpdate")) {
                GameInput.Get().setUCPEventHandled();
                OnDoneClicked();
            }
        }
    }
}
