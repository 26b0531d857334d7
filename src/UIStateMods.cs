/*
 * Drives a Unity UI state that lists the client's mods in a Flash-style screen, lets the player
 * reorder, enable and remove them, and uploads a mod folder to the Steam Workshop. RefreshMods
 * turns Client.Get().mods into one FlashString payload, and every change to the list ends by
 * calling it again. Uploading is a chain: CreateMod or UpdateMod validates input and stores it in
 * m_UploadData, OnCreateItem fills and submits a workshop update, and OnItemSubmitted clears that
 * state and closes the upload screen. While m_UploadData is set, OnEscape ignores the escape key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Backend;
using Backend.Core;
using UnityEngine;
using Steamworks;

public class UIStateMods : UIState
{
    /// <summary>
    /// Holds the trimmed, validated upload inputs between CreateMod or UpdateMod and the
    /// asynchronous OnCreateItem callback.
    /// </summary>
    private class ModUploadData
    {
        public string title;
        public string description;
        public string imagePath;
        public string modPath;
    }

    /// <summary>
    /// Created in OnPushed; RefreshMods and OpenUploadModScreen assume it exists.
    /// </summary>
    private SWFModsManager m_swfModsManager;
    /// <summary>
    /// Non-null only while the upload screen is open; OnEscape uses it to route escape to that
    /// screen's back action.
    /// </summary>
    private SWFModsUpload m_swfModsUpload;

    /// <summary>
    /// Set in OnCreateItem and reset to zero in OnItemSubmitted, so a zero id there means no update
    /// was started.
    /// </summary>
    private PublishedFileId_t m_NewItemPublishedFileID;

    /// <summary>
    /// Created lazily once and reused; each Set call attaches it to the newest create request.
    /// </summary>
    private CallResult<CreateItemResult_t> m_ItemCreatedCallResult;

    private CallResult<SubmitItemUpdateResult_t> m_ItemSubmittedCallResult;

    /// <summary>
    /// Non-null from validation until OnItemSubmitted finishes, marking an upload in progress.
    /// </summary>
    private ModUploadData m_UploadData;

    public UIStateMods()
        : base(String.Empty)
    {
        
    }

    public override void OnPushed(UIState from)
    {
        m_swfModsManager = this.AddSWF<SWFModsManager>(String.Empty, true, false);

        RefreshMods();

        // Keeps the list current when the client finishes collecting mods; OnPopped unsubscribes
        // so a popped state is not called back.
        Client.Get().CBOnModsCollected += RefreshMods;
    }

    public override void OnPopped(UIState to)
    {
        // Enable flags and order changed on this screen are written out here when the state is
        // popped.
        Client.Get().SaveModsConfig();

        Client.Get().CBOnModsCollected -= RefreshMods;
    }

    public void OnSwapMods(string id1, string id2)
    {
        ModItem i1 = Client.Get().mods.Find(m => m.id == id1);
        ModItem i2 = Client.Get().mods.Find(m => m.id == id2);

        int i1Idx = Client.Get().mods.IndexOf(i1);
        int i2Idx = Client.Get().mods.IndexOf(i2);

        // Swaps the two mods' positions in the shared list, then their priority values, so list
        // order and priority stay in step; for example priorities 3 and 7 become 7 and 3.
        Client.Get().mods[i1Idx] = i2;
        Client.Get().mods[i2Idx] = i1;

        int prio = i1.priority;
        i1.priority = i2.priority;
        i2.priority = prio;

        RefreshMods();

        Client.Get().SaveModsConfig();
    }

    public void OpenUploadModScreen(string strID)
    {
        ModItem i1 = Client.Get().mods.Find(m => m.id == strID);

        if (i1 == null)
        {
            Debug.Log("OpenUploadModScreen - no mod with id: " + strID);
            return;
        }

        m_swfModsUpload = this.AddSWF<SWFModsUpload>(String.Empty, true, false);

        m_swfModsUpload.Show(i1);

        Blur(true, m_swfModsUpload);
        // Blurs both the state and the manager screen behind the upload dialog;
        // CloseUploadModScreen clears the state's blur.
        m_swfModsManager.Blur(true);        
    }

    public void CloseUploadModScreen()
    {
        RemoveSWF<SWFModsUpload>(true);

        m_swfModsUpload = null;

        Blur(false);
    }

    public override bool OnEscape()
    {
        // An upload is waiting on Steam callbacks, so escape is consumed without leaving, keeping
        // the screen that OnItemSubmitted closes in place.
        if (m_UploadData != null)
        {
            return true;
        }

        if (m_swfModsUpload != null)
        {
            m_swfModsUpload.OnBackClicked();
            return true;
        }
            

        // With no dialog open, escape leaves this state and returns the main menu camera to its
        // intro view.
        UIManager.Get().PopState<UIStateMods>(true);
        MainMenuController.Get().SetCameraState(MainMenuController.CameraState.Intro);
        return true;
    }

    public void OnChangeStatus(string strID, bool value)
    {
        ModItem i1 = Client.Get().mods.Find(m => m.id == strID);

        if (i1 == null)
        {
            Debug.Log("OnChangeStatus - no mod with id: " + strID);
            return;
        }

        // Only the in-memory flag changes; it reaches disk when the state is popped.
        i1.active = value;

        RefreshMods();
    }

    public void RefreshMods()
    {
        
        // Rebuilds the whole payload from scratch on each call, so the screen always mirrors the
        // current list order.
        FlashString.Clear();

        for (int i = 0; i < Client.Get().mods.Count; ++i)
        {
            ModItem m = Client.Get().mods[i];
            // An owner id of zero marks a local mod; any other value is treated as a Steam user
            // and its persona name is shown as the author.
            bool isOnline = m.ownerID != 0;

            FlashString.PushStruct();
            FlashString.Append(m.id);
            FlashString.Append(m.title);
            FlashString.Append(m.description);
            FlashString.Append(isOnline     ? SteamFriends.GetFriendPersonaName(new CSteamID(m.ownerID)) 
                                            : Localization.Get().GetText("FE_LOCAL"));
            FlashString.Append(m.active);
            FlashString.Append(isOnline);

            // Each mod carries a nested block holding an inner FE_AUTHOR and author-name pair,
            // followed by an empty string.
            FlashString.PushStruct();
            FlashString.PushStruct();
            FlashString.Append("FE_AUTHOR");
            FlashString.Append(isOnline ? SteamFriends.GetFriendPersonaName(new CSteamID(m.ownerID))
                                        : Localization.Get().GetText("FE_LOCAL"));
            FlashString.PopStruct();

            FlashString.Append(string.Empty);
            FlashString.PopStruct();
                                                
            FlashString.PopStruct();

        }

        // A trailing empty string follows the last mod entry, including when the list is empty.
        FlashString.Append(string.Empty);

        m_swfModsManager.FillMods(FlashString.ToString());
    }

    public void OpenOverlay()
    {
        // Builds the workshop browse address from this game's Steam app id and opens it with the
        // system handler.
        string url = "http://steamcommunity.com/workshop/browse/?appid=" + SteamUtils.GetAppID() + "&browsesort=trend&section=readytouseitems";
        Application.OpenURL(url);
    }

    public void UnsubscribeItem(string strID)
    {
        ModItem i1 = Client.Get().mods.Find(m => m.id == strID);

        if (i1 == null)
        {
            Debug.Log("UnsubscribeItem - no mod with id: " + strID);
            return;
        }

        // Only drops the mod from the client's list and redraws; no workshop call is made here.
        Client.Get().mods.Remove(i1);
        RefreshMods();
    }

    public void OnChangeStatusClicked(string strID, bool value)
    {
        ModItem i1 = Client.Get().mods.Find(m => m.id == strID);

        if (i1 == null)
        {
            Debug.Log("OnChangeStatusClicked - no mod with id: " + strID);
            return;
        }

        i1.active = value;

        RefreshMods();
    }

    /// <summary>
    /// Writes each byte as two lowercase hex digits, so bytes 0x0A and 0xFF give "0aff".
    /// </summary>
    public static string BytesToString(byte[] bytes)
    {
        string result = "";
        foreach (byte b in bytes) result += b.ToString("x2");
        return result;
    }

    /// <summary>
    /// Hashes the file's contents by streaming it, and returns the digest in BytesToString form.
    /// </summary>
    public static string GetHashSha256(string filename)
    {
        using (SHA256 sha256 = SHA256.Create())
        {
            using (FileStream stream = File.OpenRead(filename))
            {
                return BytesToString(sha256.ComputeHash(stream));
            }
        }
    }

    /// <summary>
    /// Trims all four inputs through ref so the caller continues with the cleaned values, then
    /// checks them in order and reports only the first failure to the upload screen before
    /// returning false.
    /// </summary>
    private bool CheckModConfig(ref string title, ref string description, ref string imagePath, ref string modPath)
    {
        title = title.TrimStart().TrimEnd();
        description = description.TrimStart().TrimEnd();
        imagePath = imagePath.TrimStart().TrimEnd();
        modPath = modPath.TrimStart().TrimEnd();

        if (title == string.Empty)
        {
            m_swfModsUpload.SetResult(false, Localization.Get().GetText("FE_MODS_NAME_EMPTY"), true);
            return false;
        }

		// Titles containing this phrase, in any letter case, are refused unless the UCP settings
		// enable allowUCPUpload.
		if(title.ToLower().Contains("unofficial code patch") && !UserSettings.GetSettings(UserSettings.Type.UCP).GetBool("allowUCPUpload", false))
		{
			m_swfModsUpload.SetResult(false, Localization.Get().GetText("FE_MODS_NAME_EMPTY"), true);
			return false;
		}

        if (description == string.Empty)
        {
            m_swfModsUpload.SetResult(false, Localization.Get().GetText("FE_MODS_DESCRIPTION_EMPTY"), false, true);
            return false;
        }

        if (File.Exists(imagePath))
        {
            long length = new FileInfo(imagePath).Length;

            // The preview must be at most 1000000 bytes; a missing image file fails in the else
            // branch.
            if (length > 1000000) // 1mb
            {
                m_swfModsUpload.SetResult(false, string.Format(Localization.Get().GetText("FE_MODS_IMAGE_SIZE_TOO_LARGE"), imagePath));
                return false;
            }

			// An image whose SHA-256 matches this fixed digest is refused unless allowUCPUpload is
			// enabled.
			if(GetHashSha256(imagePath).Equals("a45b103cf795bb9a20d6b2aa798d81125af52e5200bcaf33b25ed9e873ac3576") && !UserSettings.GetSettings(UserSettings.Type.UCP).GetBool("allowUCPUpload", false))
			{
				m_swfModsUpload.SetResult(false, string.Format(Localization.Get().GetText("FE_MODS_INVALID_IMAGE"), imagePath));
				return false;
			}
        }
        else
        {
            m_swfModsUpload.SetResult(false, string.Format(Localization.Get().GetText("FE_MODS_INVALID_IMAGE"), imagePath));
            return false;
        }

        if (Directory.Exists(modPath))
        {
            // Files whose path contains thumb.png are ignored, so a folder holding only thumb.png
            // counts as having no files.
            if (Directory.GetFiles(modPath, "*.*", SearchOption.AllDirectories).Where(s => !s.Contains("thumb.png")).ToArray().Length == 0)
            {
                m_swfModsUpload.SetResult(false, string.Format(Localization.Get().GetText("FE_MODS_INVALID_MOD_DIR_NO_FILES"), modPath));
                return false;
            }
        }
        else
        {
            m_swfModsUpload.SetResult(false, string.Format(Localization.Get().GetText("FE_MODS_INVALID_MOD_DIR"), modPath));
            return false;
        }        

        return true;
    }

    /// <summary>
    /// Validates and stores the data, then asks the workshop for a new item; the workshop update
    /// starts in OnCreateItem, called with the new item's id.
    /// </summary>
    public void CreateMod(string title, string description, string imagePath, string modPath)
    {
        if (!CheckModConfig(ref title, ref description, ref imagePath, ref modPath))
        {
            return;
        }

        m_UploadData = new ModUploadData();
        m_UploadData.title = title;
        m_UploadData.description = description;
        m_UploadData.imagePath = imagePath;
        m_UploadData.modPath = modPath;

        // Steam creates an empty community item and replies later; the result handler passes the
        // new item id to OnCreateItem.
        SteamAPICall_t createCall = SteamUGC.CreateItem(SteamUtils.GetAppID(), EWorkshopFileType.k_EWorkshopFileTypeCommunity);
        if (m_ItemCreatedCallResult == null)
        {
            m_ItemCreatedCallResult = CallResult<CreateItemResult_t>.Create((result, ioFailure) => OnCreateItem(result.m_nPublishedFileId));
        }
        m_ItemCreatedCallResult.Set(createCall);
    }

    /// <summary>
    /// Skips item creation and runs the same update path directly on an existing workshop id.
    /// </summary>
    public void UpdateMod(ulong publishedID, string title, string description, string imagePath, string modPath)
    {
        if (!CheckModConfig(ref title, ref description, ref imagePath, ref modPath))
        {
            return;
        }

        m_UploadData = new ModUploadData();
        m_UploadData.title = title;
        m_UploadData.description = description;
        m_UploadData.imagePath = imagePath;
        m_UploadData.modPath = modPath;

        OnCreateItem(new PublishedFileId_t(publishedID));
    }

    public void OnCreateItem(PublishedFileId_t publishedFileID)
    {
        // Without stored upload data there is nothing to submit, so the screen shows a generic
        // error.
        if (m_UploadData == null)
        {
            m_swfModsUpload.SetResult(false, Localization.Get().GetText("FE_SOMETHING_WENT_WRONG"));
            return;
        }            
        
        m_NewItemPublishedFileID = publishedFileID;

        // Title, description, language, visibility, preview and content all go on one update
        // handle before it is submitted, and the preview and content paths come from the validated
        // data.
        UGCUpdateHandle_t handle = SteamUGC.StartItemUpdate(SteamUtils.GetAppID(), publishedFileID);
        SteamUGC.SetItemTitle(handle, m_UploadData.title);
        SteamUGC.SetItemDescription(handle, m_UploadData.description);
        SteamUGC.SetItemUpdateLanguage(handle, Localization.Get().GetCurrentLanguage().Name.ToLower()); // "english"
        SteamUGC.SetItemVisibility(handle, ERemoteStoragePublishedFileVisibility.k_ERemoteStoragePublishedFileVisibilityPublic);
        SteamUGC.SetItemPreview(handle, m_UploadData.imagePath);
        SteamUGC.SetItemContent(handle, m_UploadData.modPath);

        SteamAPICall_t submitCall = SteamUGC.SubmitItemUpdate(handle, string.Empty);
        if (m_ItemSubmittedCallResult == null)
        {
            m_ItemSubmittedCallResult = CallResult<SubmitItemUpdateResult_t>.Create((result, ioFailure) => OnItemSubmitted(result));
        }
        m_ItemSubmittedCallResult.Set(submitCall);

        // Success is shown once the submission is queued, before Steam reports the submit result.
        m_swfModsUpload.SetResult(true, string.Empty);
    }

    public void OnItemSubmitted(SubmitItemUpdateResult_t data)
    {
        // A zero id means no update was started by OnCreateItem, so the result is reported as an
        // error.
        if (m_NewItemPublishedFileID.m_PublishedFileId == 0)
        {
            m_swfModsUpload.SetResult(false, string.Format(Localization.Get().GetText("FE_SOMETHING_WENT_WRONG")));
            return;
        }            

        // When Steam says the workshop legal agreement still needs accepting, the item's community
        // page is opened in the Steam client.
        if (data.m_bUserNeedsToAcceptWorkshopLegalAgreement)
        {
            string url = "steam://url/CommunityFilePage/" + m_NewItemPublishedFileID;
            Application.OpenURL(url);
        }
        
        // Clearing both fields ends the upload, which lets OnEscape work again before the dialog
        // closes.
        m_NewItemPublishedFileID = new PublishedFileId_t();
        m_UploadData = null;

        CloseUploadModScreen();
    }

}
