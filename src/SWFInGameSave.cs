/*
 * Drives the in-game save screen, a Scaleform movie that blocks game input while it is shown.
 * FillScreen packs label keys and the local civilization's figures into FlashString in a fixed
 * order for Flash. Flash then calls OnSaveClicked with the chosen name, which asks for
 * confirmation if that file exists and then runs saveGame. After a successful save, and only when
 * OnSaveToSteamCloud has set the flag, saveGame switches on cloud usage and hands off to
 * saveGameToCloud. That method saves again and deletes every other listed save.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;

using Backend;
using Backend.Core;
using Scaleform;

public class SWFInGameSave : SWFMovie
{
    public bool refresh;
    /// <summary>
    /// Set only by OnSaveToSteamCloud and read by saveGame after a successful save; it starts
    /// false, so saves stay local unless Flash turns it on.
    /// </summary>
    private bool copyToCouldCheck;

    public SWFInGameSave(string swfPath) : base(swfPath, Scaleform.ScaleModeType.SM_ShowAll)
    {
    }

    protected override void SetIsOnline()
    {
        // Flash is told the game is offline every time, whatever the real connection state.
        CallSWFMethod("SetOnline", false);
    }

    public override void OnAdded(UIState byState)
    {
        base.OnAdded(byState);
        // The disable request is keyed on this instance, and OnRemoved releases the same key, so
        // the two overrides must stay paired.
        GameInput.Get().RequestDisableInput(this);
    }

    public override void OnRemoved(UIState byState)
    {
        base.OnRemoved(byState);
        GameInput.Get().ReleaseDisableInput(this);
    }

    public void FillScreen()
    {
        Backend.Civilizations.Civilization civilization = Client.GetUniverse().GetLocalPlayerCivilization();
        // The year is padded to four digits and the month and day to two, so month 3 becomes "03";
        // the current turn number ends the name.
        string savename = StringEnrichment.Format("{0}-{1:0000}{2:00}{3:00}-{4}", Client.GetUniverse().GetLocalPlayerCivilization().Name, DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, Client.GetUniverse().turn);

        // Flash reads these values by position: ten label strings first, then the civilization's
        // values, so inserting or reordering an Append shifts every later field.
        FlashString.Clear();
        FlashString.Append("UPPER:FE_SAVE_YOUR_EMPIRE");
        FlashString.Append("Steam saves");
        FlashString.Append("FE_POPULATION");
        FlashString.Append("FE_COLONIES");
        FlashString.Append("FE_CREDITS");
        FlashString.Append("FE_WARFRONTS");
        FlashString.Append("FE_KNOWN_RACES");
        FlashString.Append("UPPER:FE_SAVE_GAME");
        FlashString.Append("NO");
        FlashString.Append("UPPER:FE_SAVE_NAME");
        FlashString.Append(civilization.Name);
        FlashString.Append(civilization.race.color);
        // The local civilization must be a MajorCivilization here, or this cast throws.
        FlashString.Append(((Backend.Civilizations.MajorCivilization)civilization).GetScore().GetTotalScore());
        FlashString.Append(civilization.race.logo);
        FlashString.Append(civilization.GetTotalPopulation());
        FlashString.Append(civilization.colonies.Count);
        FlashString.Append(civilization.billionCredits);
        FlashString.Append(civilization.GetWarFrontsCount());
        FlashString.Append(savename);
        FlashString.Append("FE_SCORE");
        FlashString.Append(civilization.GetKnownMajorCivilizationsCount());
        FlashString.Append(civilization.race.thumbnail);

        bool hassteamcloudenabled = Client.Get().IsSinglePlayer();
        hassteamcloudenabled = false;
        FlashString.Append(hassteamcloudenabled);

        CallSWFMethod("FillScreen", FlashString.ToString());
    }

    public override bool AcceptKeyEvents()
    {
        return true;
    }

    public void OnCancelClicked()
    {
        // Cancel goes through the current UI state's escape handling, the same exit a successful
        // local save takes.
        UIManager.Get().GetCurrentState().OnEscape();
    }

    public void OnSaveClicked(string saveName)
    {
        // The existence check must use the same form that Save writes.
        string filePath = TimelineManager.Get().GetSavesFolder() + "/" + saveName + ".save";

        if (System.IO.File.Exists(filePath))
        {
            // The OK button carries saveGame and the name as its argument, which is why saveGame
            // takes an object; Cancel only closes the popup and leaves the screen open.
            UIManager.Get().ShowPopup("POPUP_CONFIRMATION_TITLE", Localization.Get().GetText("FE_CONFIRMATION_OVERRIDE_SAVE_GAME"), new ButtonData("POPUP_OK_BUTTON", "OnPopupOk", saveGame, saveName), new ButtonData("POPUP_CANCEL_BUTTON", "OnPopupCancel"));
        }
        else
        {
            saveGame(saveName);
        }
    }

    private void saveGame(object saveName)
    {
        // If Save returns false, nothing else happens and the save screen stays open.
        if (TimelineManager.Get().Save(saveName.ToString()))
        {
            if (copyToCouldCheck)
            {
                TimelineManager.Get().SetCloudUsage(true);

                List<string> savegames = new List<string>();
                TimelineManager.Get().GetAvailableSavegames(ref savegames, false);

                if (savegames.Count > 0)
                {
                    // Only the first listed save is named in the overwrite warning; OK calls
                    // saveGameToCloud with the same name.
                    UIManager.Get().ShowPopup("POPUP_CONFIRMATION_TITLE_SAVE_CLOUD", string.Format(Localization.Get().GetText("FE_CONFIRMATION_OVERRIDE_SAVE_GAME_CLOUD"), savegames[0]), new ButtonData("POPUP_OK_BUTTON", "OnPopupOk", saveGameToCloud, saveName), new ButtonData("POPUP_CANCEL_BUTTON", "OnPopupCancel"));
                    return;
                }
                saveGameToCloud(saveName);
                return;
            }
            UIManager.Get().GetCurrentState().OnEscape();
        }
    }

    private void saveGameToCloud(object saveName)
    {
        // The save is written again here, after SetCloudUsage(true) was called in saveGame.
        if (TimelineManager.Get().Save(saveName.ToString()))
        {
            List<string> savegames = new List<string>();
            TimelineManager.Get().GetAvailableSavegames(ref savegames, false);

            foreach (string s in savegames)
            {
                // Every listed save whose name differs from the new one is deleted. For example,
                // the list {"A", "B"} with saveName "B" deletes only "A".
                if (s != (saveName.ToString()))
                {
                    TimelineManager.Get().Delete(s);
                }
            }
        }
        // The screen closes whether or not this second save succeeded.
        UIManager.Get().GetCurrentState().OnEscape();
    }

    public void OnSaveToSteamCloud(bool value)
    {
        // The value persists on this instance; nothing here resets it between saves.
        copyToCouldCheck = value;
    }

    public override void OnUpdate()
    {
        base.OnUpdate();

        if (AcceptMouseEvents() != SWFMouseButton.NONE && GameInput.Get().GetNavigationActionDown("ADVANCE"))
        {
        }
    }
}
