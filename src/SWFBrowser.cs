/*
 * Drives the multiplayer game browser movie: it lists online and LAN games, starts joins and game
 * creation, and reacts to connection results. SWFBrowser subscribes to Client callbacks while it
 * is shown, refreshes the list every ten seconds in OnUpdate, and turns NetworkLayer's game list
 * into one delimited string that it passes to the movie's FillGames method. FlashString builds
 * that string in one static buffer, where each PushStruct/PopStruct nesting level uses its own
 * separator character. Because the buffer is shared, callers must Clear it first and must not
 * interleave two builds.
 */
using System;
using System.Linq;
using Backend.Core;
using Backend.Galaxy;
using Backend.Galaxy.GalaxyModels;

public class SWFBrowser : SWFMovie
{
    /// <summary>
    /// Set once OnAdded has run; until then OnUpdate returns at once, so no refresh or auto-join
    /// happens before the Client callbacks are subscribed.
    /// </summary>
    private bool bAdded;
    bool isOnline = true;
    /// <summary>
    /// Seconds left until the next automatic refresh; it is set back to 10 each time it drops below
    /// zero.
    /// </summary>
    float autoRefreshTimer = 10f;

    public SWFBrowser(string swfPath)
		: base(swfPath, Scaleform.ScaleModeType.SM_ShowAll)
    {
    }

    public override void OnUpdate()
    {
        if (!bAdded) return;
        base.OnUpdate();
        autoRefreshTimer -= UnityEngine.Time.deltaTime;
        // The list is resent right after the refresh request, so the movie first shows the current
        // Games contents; OnGameListUpdated sends it again when the Client reports an update.
        if (autoRefreshTimer < 0f)
        {
            autoRefreshTimer = 10f;
            NetworkLayer.Get().RefreshGameList();
            SendGameList();
        }
        if (Client.Get().autoJoinGame != null)
        {
            onJoinFromGameInfo(Client.Get().autoJoinGame);
            // Cleared after use so the same pending game is not joined again on the next frame.
            Client.Get().autoJoinGame = null;
        }
    }

    public override void OnAdded(UIState byState)
    {
        bAdded = true;

        // The client is reset before the list refresh and before the callback subscriptions below.
        Client.Get().ResetGame();
        NetworkLayer.Get().RefreshGameList();
        // These five subscriptions pair with the five removals in OnRemoved; a handler left
        // attached would keep showing popups after the movie is gone, and adding it twice would
        // run it twice. Create failures and host disconnects both go to OnConnectionFailed.
        Client.Get().CBOnConnectedToServer += OnConnectedToServer;
        Client.Get().CBOnGameListUpdated += OnGameListUpdated;
        Client.Get().CBOnJoinFailed += OnJoinFailed;
        Client.Get().CBOnCreateFailed += OnConnectionFailed;
        Client.Get().CBOnHostDisconnected += OnConnectionFailed;

        HasMultiplayerSaveGames();
        SendGameList();

        Universe.LoadYAMLs();
        Client.ResetSessionConfig();
    }

    void HasMultiplayerSaveGames()
    {
        bool b = TimelineManager.Get().HaveValidSavegames(true);
        CallSWFMethod("HasMultiplayerSaveGames", new object[] { b });
    }

    public override void OnRemoved(UIState byState)
    {
        Client.Get().CBOnConnectedToServer -= OnConnectedToServer;
        Client.Get().CBOnGameListUpdated -= OnGameListUpdated;
        Client.Get().CBOnJoinFailed -= OnJoinFailed;
        Client.Get().CBOnCreateFailed -= OnConnectionFailed;
        Client.Get().CBOnHostDisconnected -= OnConnectionFailed;
    }

    public void onCreateClicked()
    {
        // Passes the current online/LAN toggle to the create popup.
        UIManager.Get().GetState<UIStateBrowser>().ShowCreateGamePopup(isOnline);
    }

    public void OnGameListUpdated()
    {
        SendGameList();
    }

    public void onRefreshClicked()
    {
        NetworkLayer.Get().RefreshGameList();
        SendGameList();
    }

    public void onJoinCancel(object parameter)
    {
    }

    public void onJoinClicked(string idstring)
    {
        string title = Localization.Get().GetText("FE_CONNECTING_POPUP_TITLE");
        string message = Localization.Get().GetText("FE_CONNECTING_POPUP_MESSAGE");
        // The connecting popup has no buttons, so it stays open until OnConnectedToServer closes
        // it or a failure handler shows its own popup with an OK button.
        UIManager.Get().ShowPopup(title, message, new ButtonData[] {});

        // idstring is the game ID that SendGameList writes as the first field of each row;
        // int.Parse throws if it is not a whole number.
        int id = int.Parse(idstring);
        Client.Get().JoinGame(id);
    }

    public void onJoinFromGameInfo(GameInfo gi)
    {
        string title = Localization.Get().GetText("FE_CONNECTING_POPUP_TITLE");
        string message = Localization.Get().GetText("FE_CONNECTING_POPUP_MESSAGE");
        UIManager.Get().ShowPopup(title, message, new ButtonData[] { });

        Client.Get().CreateClientFromGameInfo(gi);
    }

    // ----

    void OnJoinFailed(PacketKick.Reason reason, string message)
    {
		// Reached through CBOnJoinFailed; like OnConnectionFailed, it resets the client before
		// showing the failure popup.
		Client.Get().ResetGame();

        string title = Localization.Get().GetText("FE_CONNECTION_FAILED_POPUP_TITLE");
		string mesg = Localization.Get().GetText("FE_CONNECTION_FAILED_POPUP_MESSAGE");

        // Only the DLC and the two mod reasons get their own text; any other reason keeps the
        // generic failure message.
        switch(reason)
        {
            case PacketKick.Reason.JoinFailedRequiresDLC:
                mesg = Localization.Get().GetText("FE_CONNECTION_FAILED_DLC_REQUIRED");
                break;
            case PacketKick.Reason.JoinFailedModsMismatch:
                mesg = Localization.Get().GetText("FE_CONNECTION_FAILED_MODS_MISMATCH");
                break;
            case PacketKick.Reason.JoinFailedDisableMods:
                mesg = Localization.Get().GetText("FE_CONNECTION_FAILED_DISABLE_MODS");
                break;
        }

        ButtonData okButton = new ButtonData(Localization.Get().GetText("FE_OK"), "OK");

        // A non-null server message is added on its own line below the localized text.
        if (message != null) mesg += "\n" + message;

        UIManager.Get().ShowPopup(title, mesg, new ButtonData[]{okButton});
    }

    void OnConnectionFailed()
    {
		Client.Get().ResetGame();

        string title = Localization.Get().GetText("FE_CONNECTION_FAILED_POPUP_TITLE");
        string message = Localization.Get().GetText("FE_CONNECTION_FAILED_POPUP_MESSAGE");

        ButtonData okButton = new ButtonData(Localization.Get().GetText("FE_OK"), "OK");

        UIManager.Get().ShowPopup(title, message, new ButtonData[]{okButton});
    }

    void OnConnectedToServer()
    {
        // Closes the connecting popup, leaves the browser state and moves the main-menu camera to
        // match setup.
        UIManager.Get().ClosePopup();
        UIManager.Get().PopState<UIStateBrowser>();
        MainMenuController.Get().SetCameraState(MainMenuController.CameraState.MatchSetup);
    }

    void SendGameList()
    {
        FlashString.Clear();

        var games = NetworkLayer.Get().Games;

        // Each game becomes one struct of eight fields. For two games the output looks like
        // "id^name^…^ping|id^name^…^ping": fields inside a struct use the level-1 separator, and
        // structs are joined with the level-0 one.
        for (int i = 0; i < games.Count; i++)
        {
            if (games[i].isLAN)
            {
                FlashString.PushStruct();
                {
                    FlashString.Append(games[i].gameID);
                    // LAN rows carry no galaxy settings, so fixed "-" and empty fields fill those
                    // slots and the name field shows the host address.
                    FlashString.Append("LAN Game at " + games[i].hostAddress);
                    FlashString.Append(string.Empty);
                    FlashString.Append("-");
                    FlashString.Append("-");
                    FlashString.Append("LAN");
                    FlashString.Append("-");
                    FlashString.Append(games[i].latency); //Ping
                }
            }
            else
            {
                // An unknown galaxy type or age gives null. The size is looked up by key only
                // inside a found type, and the first match is taken. Any missing piece is shown as
                // "-".
                GalaxyType galaxyType = GalaxyType.Get(games[i].galaxyType);
                ModelledGalaxyData galaxySize = null;

                if (galaxyType != null)
                 galaxySize = galaxyType.GalaxySizes.Where(m => m.key == games[i].galaxySize).FirstOrDefault();

                GalaxyAge galaxyAge = GalaxyAge.Get(games[i].galaxyAge);

                FlashString.PushStruct();
                {
                    FlashString.Append(games[i].gameID);
                    FlashString.Append(games[i].name);
                    FlashString.Append(games[i].connectedPlayers + " / " + games[i].maxPlayers);

                    if (galaxyType != null)
                        FlashString.Append(Localization.Get().GetText(galaxyType.Name));
                    else
                        FlashString.Append("-");

                    if (galaxySize != null)
                        FlashString.Append(Localization.Get().GetText(galaxySize.Name));
                    else
                        FlashString.Append("-");

                    if (galaxyAge != null)
                        FlashString.Append(Localization.Get().GetText(galaxyAge.name));
                    else
                        FlashString.Append("-");

                    FlashString.Append("Online");
                    FlashString.Append(games[i].latency); //Ping
                }
            }

            // This one PopStruct closes the PushStruct of whichever branch ran, which brings the
            // level back to 0 for the next game.
            FlashString.PopStruct();
        }

        CallSWFMethod("FillGames", FlashString.ToString());
    }

    public void OnBtnBackClicked()
    {
        // Back goes through the current state's OnEscape, so it acts the same as pressing escape.
        UIManager.Get().GetCurrentState().OnEscape();
    }

    public void OnOnlineClicked()
    {
        isOnline = true;
        NetworkLayer.Get().RefreshGameList();
        SendGameList();
    }

    public void OnLanClicked()
    {
        // Switching to LAN only resends the current list, with no refresh request, unlike
        // OnOnlineClicked.
        isOnline = false;
        SendGameList();
    }

    public void OnLoadGame()
    {
        // An empty state named "saveLoad" is pushed and cleared first; UIStateSaveLoad.OnEscape
        // pops by that name when it was not opened from the main menu. The save screen is then
        // pushed with pushedFromMainMenu false and isMultiplayer true.
        UIManager.Get().PushState(new UIState("saveLoad"));
        UIManager.Get().GetCurrentState().Clear();
        UIManager.Get().PushState<UIStateSaveLoad>(false,true);
    }
}

/// <summary>
/// Static builder for delimited strings sent to Flash movies. Each Append writes a value at the
/// current nesting level, preceded by that level's separator unless it is the level's first value.
/// PushStruct and PopStruct move one level down or up.
/// </summary>
public static class FlashString
{
    const int INT_TABLE_SIZE = 50000;
    const int INT_TABLE_OFFSET = 25000;

    public static string EndStr = string.Empty;
	static string[] separators = { "|", "^", "~", "@", "¬", "<", ">" };

    /// <summary>
    /// One flag per level, true until that level writes its first value, so no separator comes
    /// before that value; level k joins its values with separators[k].
    /// </summary>
    static bool[] newStruct = new bool[] { true, true, true, true, true, true, true, true };

    static System.Text.StringBuilder msgBuffer = new System.Text.StringBuilder(1024 * 1024);
    static int separatorIndex = 0;

    /// <summary>
    /// Cached decimal strings for -24999 to 24999, indexed by value + INT_TABLE_OFFSET, so common
    /// integers are appended without formatting.
    /// </summary>
    static string[] intTable;

    static FlashString()
    {
        intTable = new string[INT_TABLE_SIZE];
        // Counts down from 24999 to -24999, which leaves slot 0 empty; Append(int) never reads it,
        // because any value with an absolute value of 25000 or more goes straight to
        // StringBuilder.
        for (int i = INT_TABLE_OFFSET; --i > -INT_TABLE_OFFSET; )
            intTable[i + INT_TABLE_OFFSET] = i.ToString();
    }

    public static void Append(ref string value)
    {
        if (!newStruct[separatorIndex])
            msgBuffer.Append(separators[separatorIndex]);
        else
            newStruct[separatorIndex] = false;

        msgBuffer.Append(value);
    }

    public static void Append(string value)
    {
        if (value == null)
            value = string.Empty;

        if (!newStruct[separatorIndex])
            msgBuffer.Append(separators[separatorIndex]);
        else
            newStruct[separatorIndex] = false;

        msgBuffer.Append(value);
    }

    public static void Append(int value)
    {
        if (!newStruct[separatorIndex])
            msgBuffer.Append(separators[separatorIndex]);
        else
            newStruct[separatorIndex] = false;

        try
        {
            // For example, 42 reads intTable[25042], which is "42", while 30000 is formatted
            // directly.
            if (Math.Abs(value) >= INT_TABLE_OFFSET)
                msgBuffer.Append(value);
            else
                msgBuffer.Append(intTable[value + INT_TABLE_OFFSET]);
        }
        catch (Exception)
        {
            throw;
        }
    }

    public static void Append(uint value)
    {
        if (!newStruct[separatorIndex])
            msgBuffer.Append(separators[separatorIndex]);
        else
            newStruct[separatorIndex] = false;

        if (Math.Abs(value) >= INT_TABLE_OFFSET)
            msgBuffer.Append(value);
        else
            msgBuffer.Append(intTable[value + INT_TABLE_OFFSET]);
    }

    public static void Append(ulong value)
    {
        if (!newStruct[separatorIndex])
            msgBuffer.Append(separators[separatorIndex]);
        else
            newStruct[separatorIndex] = false;

        msgBuffer.Append(value);
    }

    /// <summary>
    /// Writes at most two decimals and cuts off the rest: 7.0625 gives i = 7 and d = (int)6.25 = 6,
    /// padded to "7.06". 1.5 gives "1.50", and -2.5 gives "-2.50". A fraction under 0.01 writes no
    /// decimals, so 4.004 gives "4". Values above 25000 in size use default float formatting.
    /// </summary>
    public static void Append(float value)
    {
        if (!newStruct[separatorIndex])
            msgBuffer.Append(separators[separatorIndex]);
        else
            newStruct[separatorIndex] = false;

        float v = UnityEngine.Mathf.Abs(value);
        if (v > INT_TABLE_OFFSET)
        {
            msgBuffer.Append(value);
            return;
        }

        int i = (int)v;
        int d = (int)((v - i) * 100);

        if (value < 0) msgBuffer.Append("-");

        msgBuffer.Append(intTable[i + INT_TABLE_OFFSET]);

        if (d == 0) return;

        msgBuffer.Append(".");

        string s = intTable[d + INT_TABLE_OFFSET];

        //Append leading 0s
        if (s.Length < 2)
            msgBuffer.Append("0");

        msgBuffer.Append(s);
    }

    /// <summary>
    /// Keeps precission decimal digits without rounding: 1.0625 with precission 3 gives d =
    /// (int)62.5 = 62, padded to "1.062". A d of 25000 or more is written with no padding.
    /// </summary>
    public static void Append(float value, int precission)
    {
        if (!newStruct[separatorIndex])
            msgBuffer.Append(separators[separatorIndex]);
        else
            newStruct[separatorIndex] = false;

        float v = UnityEngine.Mathf.Abs(value);
        if (v > INT_TABLE_OFFSET)
        {
            msgBuffer.Append(value);
            return;
        }

        int i = (int)v;
        int d = (int)((v - i) * UnityEngine.Mathf.Pow(10, precission));

        if (value < 0) msgBuffer.Append("-");

        msgBuffer.Append(intTable[i + INT_TABLE_OFFSET]);

        if (d == 0) return;

        msgBuffer.Append(".");

        if (d >= INT_TABLE_OFFSET) msgBuffer.Append(d);
        else
        {
            string s = intTable[d + INT_TABLE_OFFSET];

            //Append leading 0s
            for (int p = s.Length; p < precission; p++)
                msgBuffer.Append("0");

            msgBuffer.Append(s);
        }
    }

    public static void Append(bool value)
    {
        if (!newStruct[separatorIndex])
            msgBuffer.Append(separators[separatorIndex]);
        else
            newStruct[separatorIndex] = false;

        msgBuffer.Append(value);
    }

    public static void Append(char value)
    {
        if (!newStruct[separatorIndex])
            msgBuffer.Append(separators[separatorIndex]);
        else
            newStruct[separatorIndex] = false;

        msgBuffer.Append(value);
    }

    public static void Append(ref object value)
    {
        if (!newStruct[separatorIndex])
            msgBuffer.Append(separators[separatorIndex]);
        else
            newStruct[separatorIndex] = false;

        msgBuffer.Append(value);
    }

    public static void PushStruct()
    {
        // The empty value writes this level's separator if one is needed, which marks where the
        // struct starts; the level is then moved one deeper.
        Append(string.Empty);

        separatorIndex += 1;
    }

    public static void PopStruct()
    {
        // Marks the inner level as fresh, so the next struct at this level starts without a
        // leading separator, then moves one level up.
        newStruct[separatorIndex] = true;

        separatorIndex -= 1;
    }

    public new static string ToString()
    {
        // The buffer is not cleared here; only Clear empties it.
        return msgBuffer.ToString();
    }

    public static void Clear()
    {
        // Keeps the buffer's capacity but resets the level and every flag, so the next build
        // starts at level 0 with no separator pending.
        msgBuffer.Length = 0;
        separatorIndex = 0;

        for (int i = newStruct.Length; --i >= 0; )
            newStruct[i] = true;
    }
}
