/*
 * Shows an in-game bug report form. FillScreen sends five text keys to the movie. OnSendClicked
 * builds a "BugReport" telemetry event from the game ID, current turn, system specifications and
 * the form fields, then queues and flushes it. In every case it then starts the movie's exit
 * animation, and the animation's end calls OnExitEndCallback, which leaves through the current
 * state's OnEscape.
 */
using System.Collections.Generic;
using Scaleform;
using UnityEngine;


public class SWFInGameBugReport : SWFMovie
{
    public SWFInGameBugReport(string swfPath) : base(swfPath)
    {
    }

    public void FillScreen()
    {
        FlashString.Clear();
        FlashString.Append("FE_REPORT_A_BUG"); //0 
        FlashString.Append("FE_SEND"); //1 
        FlashString.Append("FE_CANCEL"); //2 
        FlashString.Append("FE_BUG_TITLE"); //3
        FlashString.Append("FE_BUG_DESCRIPTION"); //4
        CallSWFMethod("FillScreen", FlashString.ToString());
    }

    protected override void SetIsOnline()
    {
        // The form always reports itself as offline to the movie.
        CallSWFMethod("SetOnline", false);
    }

  


    public override bool AcceptKeyEvents()
    {
        return true;
    }

    public void OnExitEndCallback()
    {
        //Reset player input after the as animation so user can escape to quit
        CallSWFMethod("RefreshUserInput");
        UIManager uiManager = UIManager.Get();
        // The actual closing is left to whatever UI state is current when the animation ends.
        uiManager.GetCurrentState().OnEscape();
    }

    public void OnSendClicked(string bugTitle, string category,string severity, string bugDescription)
    {
        Telemetry.TelemetryEvent evt = Telemetry.CreateTelemetryEvent("BugReport");

        // With no telemetry event the popup still plays its exit animation, so the form closes
        // without sending anything.
        if (evt == null)
        {
            //Client isn't running
            CallSWFMethod("exitPopup");
            return;
        }

        Backend.Core.Universe universe = Backend.Core.Server.GetUniverse();

        evt.Add("game_id", Backend.Core.Client.Get().GetGameID());
        evt.Add("turn_number", universe.turn);

        //Add system specifications
        Dictionary<string, string> specs = Telemetry.Instance.GetSystemSpecifications();
        evt.Add("system_info", specs);

        evt.Add("title", bugTitle);

        // A null or empty category or severity becomes an empty string before it is added; title
        // and description are added as given.
        if (string.IsNullOrEmpty(category))
            category = string.Empty;

        if (string.IsNullOrEmpty(severity))
            severity = string.Empty;

        evt.Add("category", category);
        evt.Add("severity", severity);
        evt.Add("description", bugDescription);

        Telemetry.Instance.AddEvent(evt);
        // Flushing right after AddEvent keeps the report from waiting for a later flush.
        Telemetry.Instance.Flush();

        //Causes the exit animation to begin. Then the callback will lead to closing this UI state.
        CallSWFMethod("exitPopup");
    }

}
