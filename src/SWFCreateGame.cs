/*
 * Builds the new-game setup popup for online or LAN hosting and copies the player's choices into
 * the shared client config. InitializeDefaultValues runs from OnLoaded: it reads galaxy ages and
 * types from serialized data and works out the player cap for the configured galaxy size. Show
 * then serializes four option groups (type, age, size, opponent count) into FlashString and passes
 * them to the movie's "Show" method. The movie calls the On...Changed handlers back by name. These
 * write Client.Config, and for type, size and age they redraw the whole popup through Show(true).
 * OnCreateGameClicked shows a waiting popup, asks the client to host, and replaces the popup with
 * an error message if that fails.
 */
using System.Collections.Generic;
using System.Linq;
using Backend;
using Backend.Core;
using Backend.Galaxy;
using Backend.Galaxy.GalaxyModels;
using Scaleform;

public class SWFCreateGame : SWFMovie
{
    /// <summary>
    /// Galaxy type key that is filtered out of the type selector, so the tutorial galaxy cannot be
    /// picked here.
    /// </summary>
    private const string TUTORIAL_GALAXY_TYPE = "galaxy_tutorial";

    private bool onlineGame;
    
    private GalaxyAge[] galaxyAges;
    /// <summary>
    /// Selectable galaxy types in serialized order, without the tutorial type; each entry's
    /// position in this list is the option id sent to the movie.
    /// </summary>
    private List<GalaxyType> newGalaxyModels;
    /// <summary>
    /// Sizes of the currently selected galaxy type. Show and OnGalaxySizeChanged refill it, and
    /// option ids in the size selector are positions in this list.
    /// </summary>
    private List<ModelledGalaxyData> galaxySizes;

    /// <summary>
    /// Player cap of the selected size, which bounds the opponent-count options to the range
    /// 2..maxPlayers.
    /// </summary>
    private int maxPlayers;

    public SWFCreateGame(string swfPath) : base(swfPath, ScaleModeType.SM_ShowAll)
    {
    }

    /// <summary>
    /// Must run before Show, which reads galaxyAges, newGalaxyModels and galaxySizes filled here.
    /// </summary>
    public void InitializeDefaultValues()
    {
        SerializedData<GalaxyAge>.ToArray(out galaxyAges);
        GalaxyType[] collection;
        SerializedData<GalaxyType>.ToArray(out collection);
        newGalaxyModels = new List<GalaxyType>();
        newGalaxyModels.AddRange(collection);

        newGalaxyModels = newGalaxyModels.Where(m => m.key != TUTORIAL_GALAXY_TYPE).ToList();

        galaxySizes = new List<ModelledGalaxyData>();
        // Sizes come from looking up the configured galaxy model directly in serialized data, not
        // from the filtered newGalaxyModels list.
        galaxySizes.AddRange(SerializedData<GalaxyType>.Get(Client.Config.galaxyModel).GalaxySizes);

        var index = 0;
        // With a single size, index stays 0 without a lookup; with several,
        // Client.Config.galaxySize is expected to name one of them.
        if (galaxySizes.Count > 1)
            index = galaxySizes.ToList().FindIndex(g => g.key == Client.Config.galaxySize);

        maxPlayers = galaxySizes[index].MaxPlayerCount;
        // Resets the configured player count to the cap, e.g. a size whose MaxPlayerCount is 6
        // sets Client.Config.maxPlayers to 6.
        OnPlayersQtyChanged(maxPlayers.ToString());
        Client.Config.LoadDefaultsMultiplayerPreLoad();
    }

    private void SetDefaultGameName()
    {
        var name = StringEnrichment.Format(Localization.Get().GetText("FE_MULTIPLAYER_LOBBY_NAME"), NetworkLayer.Get().GetPlayerName());
        CallSWFMethod("SetDefaultGameName", name);
    }

    /// <summary>
    /// The payload is nested structs: the title, then one struct holding four option groups. Each
    /// group has an empty leading field, a label key, the selected index, an enabled flag, a
    /// callback name, a value type, and an optionData list ended by an empty string.
    /// </summary>
    public void Show(bool isOnline)
    {
        SetDefaultGameName();
        onlineGame = isOnline;
        var title = onlineGame ? "FE_NEW_ONLINE_GAME" : "FE_NEW_LAN_GAME";

        UIManager.Get().GetCurrentState().Blur(true, this);

        // FlashString is a shared builder, so it is cleared to keep an earlier payload from
        // leaking into this one.
        FlashString.Clear();
        FlashString.Append(title);
        FlashString.PushStruct(); //__type
        FlashString.PushStruct(); //value
        FlashString.Append(string.Empty);
        FlashString.Append("FE_GALAXY_TYPE");

        // FindIndex gives -1 when the configured model is not in the list (such as the tutorial
        // type); galaxySizes then stays empty and the size group has no options.
        var index = newGalaxyModels.ToList().FindIndex(g => g.key == Client.Config.galaxyModel);
        galaxySizes.Clear();
        if (index >= 0)
            galaxySizes.AddRange(newGalaxyModels[index].GalaxySizes);

        FlashString.Append(index);
        FlashString.Append(true);
        FlashString.Append("OnGalaxyTypeChanged");
        FlashString.Append("string");
        FlashString.PushStruct(); //optionData
        for (var i = 0; i < newGalaxyModels.Count; i++)
        {
            FlashString.PushStruct(); 
            FlashString.Append(i.ToString()); 
            FlashString.Append(newGalaxyModels[i].Name); 
            FlashString.Append(newGalaxyModels[i].key); 
            FlashString.PopStruct();
        }

        FlashString.Append(string.Empty);
        FlashString.PopStruct(); //optionData
        FlashString.PopStruct(); //value

        var galaxyAgesNumber = galaxyAges.Length;

        FlashString.PushStruct(); //value
        FlashString.Append(string.Empty);
        FlashString.Append("FE_GALAXY_AGE");
        FlashString.Append(galaxyAges.ToList().FindIndex(g => g.key == Client.Config.galaxyAge));
        FlashString.Append(true);
        FlashString.Append("OnGalaxyAgeChanged");
        FlashString.Append("string");
        FlashString.PushStruct(); //optionData
        for (var i = 0; i < galaxyAgesNumber; i++)
        {
            FlashString.PushStruct(); 
            FlashString.Append(i.ToString()); 
            FlashString.Append(galaxyAges[i].name); 
            FlashString.Append(galaxyAges[i].key); 
            FlashString.PopStruct();
        }

        FlashString.Append(string.Empty);
        FlashString.PopStruct(); //optionData
        FlashString.PopStruct(); //value


        FlashString.PushStruct(); //value
        FlashString.Append(string.Empty);
        FlashString.Append("FE_GALAXY_SIZE");
        // With one size or none, the selector is sent at index 0 and disabled.
        if (galaxySizes.Count > 1)
        {
            var indx = galaxySizes.ToList().FindIndex(g => g.key == Client.Config.galaxySize);
            FlashString.Append(indx);
            FlashString.Append(true);
        }
        else
        {
            FlashString.Append(0);
            FlashString.Append(false);
        }

        FlashString.Append("OnGalaxySizeChanged");
        FlashString.Append("string");
        FlashString.PushStruct(); //optionData
        for (var i = 0; i < galaxySizes.Count; i++)
        {
            FlashString.PushStruct(); 
            FlashString.Append(i.ToString()); 
            FlashString.Append(galaxySizes[i].Name); 
            FlashString.Append(galaxySizes[i].key); 
            // Size entries carry an extra empty fourth field that type and age entries lack.
            FlashString.Append(string.Empty);
            FlashString.PopStruct();
        }

        FlashString.Append(string.Empty);
        FlashString.PopStruct(); //optionData
        FlashString.PopStruct(); //value

        FlashString.PushStruct(); //value
        FlashString.Append(string.Empty);
        FlashString.Append("FE_AI_OPPONENTS");
        // The selected value here is the player count itself as a string, not an option index.
        FlashString.Append(Client.Config.maxPlayers.ToString());
        FlashString.Append(true);
        FlashString.Append("OnPlayersQtyChanged");
        FlashString.Append("string");
        FlashString.PushStruct(); //optionData
        // Options run from 2 up to maxPlayers inclusive, e.g. a cap of 4 gives "2", "3" and "4"; a
        // cap below 2 gives no options.
        for (var i = 2; i < maxPlayers + 1; i++)
        {
            FlashString.PushStruct(); 
            FlashString.Append(i.ToString()); 
            FlashString.Append(i.ToString()); 
            FlashString.Append(string.Empty);
            FlashString.PopStruct();
        }

        FlashString.Append(string.Empty);
        FlashString.PopStruct(); //optionData
        FlashString.PopStruct(); //value

        FlashString.PopStruct(); //__type

        CallSWFMethod("Show", FlashString.ToString());
    }

    public void OnBackClicked()
    {
        UIManager.Get().GetState<UIStateBrowser>(0,string.Empty).HideCreateGamePopup();
    }

    public void OnCreateGameClicked(string gameName, bool isPrivate, bool customRaceAllowed)
    {
        string title = Localization.Get().GetText("FE_CREATE_GAME");
        string message = Localization.Get().GetText("FE_CREATING_GAME");
        // With no buttons, this waiting popup stays until other code replaces it.
        UIManager.Get().ShowPopup(title, message, new ButtonData[0]);

        if (Client.Config.allowCustomRace != customRaceAllowed)
            Client.Config.allowCustomRace = customRaceAllowed;

        // On success the waiting popup is left in place; only a failed CreateHost call leads to
        // the OK error popup below.
        if (Client.Get().CreateHost(gameName, null, isPrivate)) 
            return;

        var buttonData = new ButtonData(Localization.Get().GetText("FE_OK"), "OK", null);
        UIManager.Get().ShowPopup(Localization.Get().GetText("FE_CREATE_GAME"),
                                  Localization.Get().GetText("FE_CANNOT_CREATE_GAME"),
                                  buttonData);
    }

    public override void OnLoaded()
    {
        base.OnLoaded();
        InitializeDefaultValues();
    }

    /// <summary>
    /// Counts AI players, leaving out those using the monster, pirate or Orion race keys.
    /// </summary>
    private int GetNumberOfAI()
    {
        var amount = 0;
        foreach (var player in Client.GetUniverse().GetPlayers().Values)
        {
            if (player.type == PlayerType.AI &&
                (player.raceKey != Backend.Civilizations.MonsterCivilization.RACE_KEY &&
                 player.raceKey != Backend.Civilizations.PirateCivilization.RACE_KEY &&
                 player.raceKey != Backend.Civilizations.OrionCivilization.RACE_KEY))
            {
                amount++;
            }
        }


        return amount;
    }

    public void OnGalaxyTypeChanged(string value)
    {
        // Ignores reselecting the current model and keys that have no serialized GalaxyType.
        if (Client.Config.galaxyModel == value || !SerializedData<GalaxyType>.Has(value))
            return;

        Client.Config.galaxyModel = value;

        // Switching type selects the new type's first size; that call refreshes the sizes, the
        // player cap and the popup.
        OnGalaxySizeChanged(SerializedData<GalaxyType>.Get(value).GalaxySizes.First().key);
    }

    public void OnGalaxySizeChanged(string value)
    {
        Client.Config.galaxySize = value;

        galaxySizes.Clear();
        galaxySizes.AddRange(SerializedData<GalaxyType>.Get(Client.Config.galaxyModel).GalaxySizes);

        var index = galaxySizes.ToList().FindIndex(g => g.key == Client.Config.galaxySize);
        // As in InitializeDefaultValues, the opponent count is reset to the new size's cap.
        maxPlayers = galaxySizes[index].MaxPlayerCount;
        OnPlayersQtyChanged(maxPlayers.ToString());

        Show(true);
    }

    public void OnGalaxyAgeChanged(string value)
    {
        Client.Config.galaxyAge = value;

        Show(true);
    }

    public void OnPlayersQtyChanged(string id)
    {
        // int.Parse throws FormatException if the movie sends a non-numeric id.
        Client.Config.maxPlayers = int.Parse(id);
    }
}
