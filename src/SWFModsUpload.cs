/*
 * Runs the upload form for one mod. Show records the mod to upload, lists the mods owned by the
 * current Steam user as update targets, and passes both to the movie. Movie callbacks then pick
 * the target mod, toggle between creating and updating, and on upload call CreateMod or UpdateMod
 * on UIStateMods. Both calls use thumb.png from the uploaded mod's folder. OnBackClicked clears
 * all three fields so the next Show starts fresh.
 */
using UnityEngine;
using Backend;
using Backend.Core;

public class SWFModsUpload : SWFMovie
{
    private ModItem modToUpload;
    private ModItem modToUpdate;
    private bool isUpdate = false;
    public SWFModsUpload(string swfPath) : base(swfPath) {}


    // =======================================================================
    // SCALEFORM INTERFACE
    // =======================================================================

    public override void OnAdded(UIState byState)
    {
    }
    
    public override void OnRemoved(UIState byState)
    {

    }

    public void Show(ModItem mod)
    {
        modToUpload = mod;

        FlashString.Clear();
        for(int i = 0; i < Client.Get().mods.Count; ++i)
        {
            ModItem item = Client.Get().mods[i];
            if(item.ownerID != global::Steamworks.SteamUser.GetSteamID().m_SteamID) continue;

            // The first owned mod becomes the default target only while none is set, so an earlier
            // choice survives a repeated Show until OnBackClicked clears it.
            if(modToUpdate == null) modToUpdate = item;

            FlashString.PushStruct();
            FlashString.Append(item.title);
            FlashString.Append(item.id);
            FlashString.PopStruct();
        }
        FlashString.Append(string.Empty);

        // If no target has been set and the user owns no mods, the movie gets an empty list.
        string data = modToUpdate != null ? FlashString.ToString() : string.Empty;
        CallSWFMethod("Show", mod.title, mod.folder, data);
    }

    public void OnModToUpdateChanged(string value)
    {
        ModItem item = Client.Get().mods.Find(m => m.id == value);
        if(item != null)
        {
            // A selection is ignored unless the mod exists and belongs to the current Steam user.
            if(item.ownerID == global::Steamworks.SteamUser.GetSteamID().m_SteamID)
            {
                modToUpdate = item;
            }
        }
    }

    public void OnIsUpdateClicked()
    {
        isUpdate = !isUpdate;
    }

    public void SetResult(bool success, string errorMsg = "", bool titleError = false, bool descError = false)
    {
        FlashString.Clear();
        // Error details are packed only on failure. On success the movie receives an empty detail
        // string.
        if(!success)
        {
            FlashString.Append(errorMsg);
            FlashString.Append(titleError);
            FlashString.Append(descError);
        }

        CallSWFMethod("SetResult", success, FlashString.ToString());
    }

    public void OnUploadClicked(string name, string description)
    {
        if(!isUpdate)
        {
            UIManager.Get().GetState<UIStateMods>().CreateMod(name, description, modToUpload.folder+"/thumb.png", modToUpload.folder);
        }
        else
        {
            // The update path reads publishedID from modToUpdate, which only Show or
            // OnModToUpdateChanged set.
            UIManager.Get().GetState<UIStateMods>().UpdateMod(modToUpdate.publishedID, name, description, modToUpload.folder+"/thumb.png", modToUpload.folder);
        }
    }

    public void OnBackClicked()
    {
        modToUpdate = null;
        modToUpload = null;
        isUpdate = false;

        UIManager.Get().GetState<UIStateMods>().CloseUploadModScreen();
    }
}
