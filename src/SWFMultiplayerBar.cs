/*
 * Drives a Flash overlay for multiplayer that shows chat, the other human players with their turn
 * status, and a turn countdown. Init registers for timer messages and the client's chat callback,
 * and Deinit must undo both. Chat text reaches the movie through OnChat and AddText, which colour
 * each sender by race and escape HTML. Timer messages switch showMultiplayerTimer on or off, and
 * OnUpdate redraws the countdown each update while it is on.
 */
using System;
using UnityEngine;
using Backend;
using Backend.Core;

public class SWFMultiplayerBar : SWFMovie
{
    public SWFMultiplayerBar(string swfPath) : base(swfPath) { }

    protected override void SetIsOnline()
    {
        // Always reports the movie as not online, whatever the connection state.
        this.CallSWFMethod("SetOnline", false);
    }
    /// <summary>
    /// Set by hover events; Update uses it to tell a click outside the bar from a click on it.
    /// </summary>
    private bool hasFocus = false;
    public bool showMultiplayerTimer = false;

    /// <summary>
    /// Registers for both the game's and the audience view's timer messages, then clears the chat
    /// and loads the player list. The final stop call returns early unless the timer was already
    /// showing.
    /// </summary>
    public void Init()
    {
        Client.Get().RegisterMessageObserver<MessageOnMultiplayerTimer>(this);
        Client.Get().RegisterMessageObserver<StageAudienceView.MessageOnMultiplayerTimerAudience>(this);
        Client.Get().CBOnChat = OnChat;

        Clear();
        RefreshPlayerList();
        OnStopMultiplayerTimer();
    }

    public void Deinit()
    {
        Client.Get().UnregisterMessageObserver<MessageOnMultiplayerTimer>(this);
        Client.Get().UnregisterMessageObserver<StageAudienceView.MessageOnMultiplayerTimerAudience>(this);
        Client.Get().CBOnChat = null;
        // Re-enables the keyboard in case the chat field still held focus when the bar went away.
        GameInput.Get().DisableKeyboard(false);
    }

    public override void OnRemoved(UIState byState)
    {
        GameInput.Get().DisableKeyboard(false);
    }

    public override bool AcceptsBlur() { return true; }

    public override void OnInit()
    {

    }

    public void OnChat(string message, global::Backend.Core.Player player)
    {
        if (player != null)
        {
            AddText(message, player);
        }
    }

    public void SendChat(string message)
    {
        global::Backend.Core.Client.Send(new global::Backend.Core.ActionChat(message));
    }

    public void OnInputFocused(bool focus)
    {
        // Game keyboard input is disabled while the chat field has focus, so typed text does not
        // trigger game shortcuts.
        GameInput.Get().DisableKeyboard(focus);
    }

    public override void OnHoverFocusChange(bool hasFocus)
    {
        this.hasFocus = hasFocus;
    }

    public override void Update()
    {
        if (!hasFocus)
        {
            // A left click while the bar is not hovered and the keyboard is disabled means the
            // click landed outside the chat, so chat focus is dropped and keys work again.
            if (GameInput.Get().IsKeyboardDisabled() && GameInput.Get().GetMouseButtonDown(0))
            {
                this.CallSWFMethod("RemoveChatFocus");
            }
        }
    }

    public void Clear()
    {
        this.CallSWFMethod("Clear");
    }

    public void AddText(string message, global::Backend.Core.Player player = null)
    {
        if (message == null) return;
        if (message.Length == 0) return;

        // Only space characters are stripped for this test, so a message of just spaces is
        // dropped, but one with tabs is kept.
        string strippedMessage = message.Replace(" ", string.Empty);
        if (strippedMessage.Length == 0) return;
        
        if (player != null)
        {
            // Senders with no race key use this default colour; otherwise the race's 0–255 RGB
            // values are scaled to 0–1 and converted to hex.
            string color = "16ffdf";
            if (player.raceKey != string.Empty)
            {
                global::Backend.Civilizations.RaceType race = global::Backend.Core.Client.GetUniverse().GetRaceByKey(player.raceKey);
                color = StringEnrichment.Get().ColorToHex(new Color(race.colorR / 255.0f, race.colorG / 255.0f, race.colorB / 255.0f));
            }
            // Name and message are escaped, but the wrapping font tag is not. For example, "a<b"
            // from "Ann" becomes "[<font color='#…'>Ann</font>]: a&lt;b". Text without a player is
            // passed on unescaped.
            message = "[<font color='#"+color+"'>" + EscapeHtmlText(player.name) + "</font>]: " + EscapeHtmlText(message);
        }

        this.CallSWFMethod("AddText", message + "</br>");
    }

    private static string EscapeHtmlText(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        // Ampersands are replaced first so that the entities added for < and > are not escaped a
        // second time.
        return text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
    }

    /// <summary>
    /// Does nothing until every player is ready. It lists only human players other than the local
    /// one, each as a struct of race logo, race colour, name and turn-complete flag (1 or 0).
    /// </summary>
    public void RefreshPlayerList()
    {
        if (!global::Backend.Core.Client.AllPlayersReady())
            return;
        
        // FlashString is shared static state, so it is cleared before building this list.
        FlashString.Clear();
        foreach (global::Backend.Core.Player player in Client.GetUniverse().GetPlayers().Values)
        {
            if (player.type != PlayerType.Player) continue;
            if (player.playerID == Client.GetLocalPlayer().playerID) continue;
            FlashString.PushStruct();
            FlashString.Append(SerializedData<global::Backend.Civilizations.RaceType>.Get(player.raceKey).logo);
            FlashString.Append((Client.GetUniverse().GetObject(player.civilizationID) as global::Backend.Civilizations.Civilization).race.color);
            FlashString.Append(player.name);
            FlashString.Append(player.turnComplete ? 1 : 0);
            FlashString.PopStruct();
        }
        this.CallSWFMethod("LoadPlayerList", FlashString.ToString());
    }

    public void UpdateTimer(string txt)
    {
        this.CallSWFMethod("UpdateTimer", txt);
    }

    public void SetTimerVisibility(bool bEnabled)
    {
        this.CallSWFMethod("SetTimerVisibility", bEnabled);
    }

    /// <summary>
    /// The checks are not exclusive: both timer message kinds map to the same start and stop
    /// handlers, and an "UpdatePlayerList" identifier reloads the list.
    /// </summary>
    public override void OnMessage(Message message)
    {
        if (message.IsType<MessageOnMultiplayerTimer>())
        {
            MessageOnMultiplayerTimer msg = message as MessageOnMultiplayerTimer;
            if (msg.state == MessageOnMultiplayerTimer.State.Started)
            {
                OnStartMultiplayerTimer();
            }
            else if (msg.state == MessageOnMultiplayerTimer.State.Ended)
            {
                OnStopMultiplayerTimer();
            }
        }
        if (message.IsType<StageAudienceView.MessageOnMultiplayerTimerAudience>())
        {
            StageAudienceView.MessageOnMultiplayerTimerAudience msg = message as StageAudienceView.MessageOnMultiplayerTimerAudience;
            if (msg.state == StageAudienceView.MessageOnMultiplayerTimerAudience.State.Started)
            {
                OnStartMultiplayerTimer();
            }
            else if (msg.state == StageAudienceView.MessageOnMultiplayerTimerAudience.State.Ended)
            {
                OnStopMultiplayerTimer();
            }
        }
        if (message.identifier == "UpdatePlayerList")
        {
            RefreshPlayerList();
        }
    }

    public override void OnUpdate()
    {
        base.OnUpdate();
        RefreshMultiplayerTimer();
    }

    public override void OnShowTooltip(string tooltip, params object[] additionalData)
    {
        UIManager.Get().ShowTooltip(TooltipGenerator.Get().GetTooltip(tooltip, Client.GetUniverse().GetLocalPlayerCivilization(), additionalData), this);
    }

    public void RefreshMultiplayerTimer()
    {
        // A running AI-wait stopwatch from the audience view takes priority over the universe's
        // multiplayer stopwatch.
        System.Diagnostics.Stopwatch multiplayerElapsedTime = Client.GetUniverse().multiplayerTimer;
        if (StageAudienceView.Instance != null
            && StageAudienceView.Instance.GetAIWaitResponseStopWatch() != null
            && StageAudienceView.Instance.GetAIWaitResponseStopWatch().IsRunning
            )
        {
            multiplayerElapsedTime = StageAudienceView.Instance.GetAIWaitResponseStopWatch();
        }

        if (!showMultiplayerTimer || multiplayerElapsedTime == null) return;

        // Elapsed milliseconds are cut to whole seconds and subtracted from the turn time, with
        // the result held at 0 or above. For example, 120 s minus 45 500 ms (45 s) leaves 75,
        // shown as "01:15".
        int timeLeft = (int)(Client.GetUniverse().MultiplayerTurnTime - (multiplayerElapsedTime.ElapsedMilliseconds / 1000));
        if (timeLeft < 0) timeLeft = 0;
        
        int timeLeftMin = timeLeft / 60;
        timeLeft -= timeLeftMin * 60;
        int timeLeftSec = timeLeft;
        string time = string.Format("{0:00}:{1:00}", timeLeftMin, timeLeftSec);
        this.UpdateTimer(time);
    }

    public void OnStartMultiplayerTimer()
    {
        showMultiplayerTimer = true;
        // Draws the time before making the timer visible, so its first frame is current.
        RefreshMultiplayerTimer();
        SetTimerVisibility(true);
    }

    public void OnStopMultiplayerTimer()
    {
        // Calls the movie only when the timer was showing, so repeated end messages change
        // nothing.
        if (!showMultiplayerTimer) return;
        showMultiplayerTimer = false;
        SetTimerVisibility(false);
    }
}
