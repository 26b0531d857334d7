/*
 * Relays chat between the game client and a Scaleform chat movie. When the widget is added, it
 * registers OnChat as the client's chat callback. Incoming player messages are filtered,
 * HTML-escaped, prefixed with a race-coloured player name and passed to the movie's AddText, while
 * SendChat wraps outgoing text in an ActionChat. Keyboard input is disabled while the movie's
 * input field has focus, a click outside the widget drops that focus, and removal re-enables the
 * keyboard.
 */
using System;
using System.Text;
using UnityEngine;
using Backend;
using Backend.Core;
using Backend.Civilizations;
using Scaleform;

public class SWFChatWidget : SWFMovie
{
    [Flags]
    public enum Align
    {
        LEFT = 1 << 0,
        HCENTER = 1 << 1,
        RIGHT = 1 << 2,
        TOP = 1 << 3,
        VCENTER = 1 << 4,
        BOTTOM = 1 << 5,
        CENTER = 1 << 6
    }

    /// <summary>
    /// True while the pointer hovers the widget, so Update can tell a click outside it from a click
    /// inside.
    /// </summary>
    private bool hasFocus;

    public SWFChatWidget(string swfPath)
        : base(swfPath)
    {
        AlwaysOnTop = true;
        Priority = 300;
    }

    public override void OnAdded(UIState byState)
    {
        // Assigning replaces whatever handler the client held before.
        Client.Get().CBOnChat = OnChat;
    }

    public void OnChat(string message, Player player)
    {
        // Messages without a sender are dropped here, although AddText itself accepts a null
        // player for plain text.
        if (player != null)
        {
            AddText(message, player);
        }
    }

    public void SendChat(string message)
    {
        ActionChat chat = new ActionChat(message, false);
        Client.Send(chat);
    }

    public void OnInputFocused(bool focus)
    {
        GameInput.Get().DisableKeyboard(focus);
    }

    public override void OnHoverFocusChange(bool hasFocus)
    {
        this.hasFocus = hasFocus;
    }

    public override void Update()
    {
        // While typing, the keyboard is disabled, so a left click anywhere outside the widget ends
        // chat input.
        if (!hasFocus && GameInput.Get().IsKeyboardDisabled())
        {
            if (GameInput.Get().GetMouseButtonDown(0))
            {
                CallSWFMethod("RemoveChatFocus");
            }
        }
    }

    public void Clear()
    {
        CallSWFMethod("Clear");
    }

    // Converts the specified string to an HTML encoded string.
    private string HtmlEncode(string text)
    {
        // Null input stays null rather than becoming an empty string.
        if (text == null)
        {
            return null;
          }

        StringBuilder sb = new StringBuilder(text.Length);
        int len = text.Length;
        for (int i = 0; i < len; i++)
        {
            switch (text[i])
            {
                // For example, "a<b & c" becomes "a&lt;b &amp; c".
                case '<':
                    sb.Append("&lt;");
                    break;
                case '>':
                    sb.Append("&gt;");
                    break;
                case '"':
                    sb.Append("&quot;");
                    break;
                case '&':
                    sb.Append("&amp;");
                    break;
                default:
                    sb.Append(text[i]);
                    break;
            }
        }
        return sb.ToString();
    }

    public void AddText(string message, Player player = null)
    {
        if(message == null) {
            return;
        }

        // Empty string check
        if (message.Length == 0)
        {
            return;
        }

        // No messages containing only spaces
        var removeSpaces = message.Replace(" ", String.Empty);
        if(removeSpaces.Length == 0) {
            return;
        }

        // Escape html special characters
        message = HtmlEncode(message);

        if (player != null)
        {
            // Fallback colour used when the player has no race key.
            string hexColor = "16ffdf";
            if (player.raceKey != String.Empty)
            {
                RaceType race = Client.GetUniverse().GetRaceByKey(player.raceKey);
                // Race colour channels are 0–255 and are scaled to Unity's 0–1 range, for example
                // 255,128,0 becomes 1, about 0.502, 0.
                hexColor = StringEnrichment.Get().ColorToHex(new Color(race.colorR / 255f, race.colorG / 255f, race.colorB / 255f));
            }
            // The name is escaped separately because it is inserted after the message was encoded,
            // giving "[<font color='#…'>Name</font>]: text".
            message = "[<font color='#" + hexColor + "'>" + HtmlEncode(player.name) + "</font>]: " + message;
        }
        CallSWFMethod("AddText", message + "</br>");
    }

    public void SetScreenPosition(Align align, int offsetX = 0, int offsetY = 0)
    {
        // Flags combine into one int, for example LEFT | TOP is 1 | 8 = 9.
        CallSWFMethod("SetScreenPosition", (int)align, offsetX, offsetY);
    }

    public override void OnRemoved(UIState byState)
    {
        base.OnRemoved(byState);

        // Prevents a removal during typing from leaving the game's keyboard disabled.
        GameInput.Get().DisableKeyboard(false);
    }

}
