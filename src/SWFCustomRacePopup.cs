/*
 * Drives the custom race editor popup. It is used either from the main menu to start a single
 * player game, or in match setup (isMatchSetup) to change the local player's race. Fill sends the
 * movie the perk score cap, the selectable major races, and every visible multi-level perk with
 * its levels and exclusions, and it resets racialPerks to zero for each perk key. The movie then
 * reports choices through SetPerk, ChangeRace, OnClearClicked and OnDoneClicked. OnDoneClicked
 * packs racialPerks into a ConfigCustomRace and either sends it as a race change or starts a
 * single player game; it then closes the popup and stores the choices in user settings through
 * SavePerks.
 */
using System.Collections.Generic;
using System.Linq;
using Backend;
using Backend.Civilizations;
using Backend.Core;
using Backend.MatchSetup;
using static Backend.MatchSetup.ConfigGame;
using UnityEngine;
using Scaleform;


public class SWFCustomRacePopup : SWFMovie
{
    /// <summary>
    /// Maps each perk key to its chosen level, where 0 means not taken. It is null after
    /// ResetValues until the next Fill.
    /// </summary>
    private Dictionary<string, int> racialPerks;
    /// <summary>
    /// Base race key, set by Fill and by ChangeRace.
    /// </summary>
    public string selectedBaseRace;
    private bool isMatchSetup;


    public SWFCustomRacePopup(string swfPath) : base(swfPath, Scaleform.ScaleModeType.SM_ShowAll)
    {
        this.AlwaysOnTop = true;
    }

    /// <summary>
    /// In match setup this is the client's race list; otherwise it is every serialized race, with
    /// isAvailable ones first and each group keeping its serialized order, since OrderByDescending
    /// is stable.
    /// </summary>
    private List<string> GetAvailableRaces()
    {
        if (isMatchSetup)
        {
            return Client.Get().availableRaces;
        }

        RaceType[] racesTypes;
        SerializedData<RaceType>.ToArray(out racesTypes);
        racesTypes = racesTypes.OrderByDescending(r => r.isAvailable).ToArray();

        return racesTypes.Select(m => m.key).ToList();
    }

    /// <summary>
    /// Base stereotypes of every other player's race, so that in match setup a base race already
    /// taken by someone else is hidden.
    /// </summary>
    private List<string> GetUsedRacesBaseTypes()
    {
        var players = Client.GetUniverse().GetPlayers().Values.ToList();

        return players.Where(p => p.playerID != Client.GetLocalPlayer().playerID)
                      .Select(p => p.raceKey).ToList()
                      .Select(m => SerializedData<RaceType>.Get(m).GetStereotype()).ToList();
    }

    /// <summary>
    /// Cuts the key at its first "_custom", e.g. "abc_custom" gives "abc"; keys without it are
    /// returned unchanged.
    /// </summary>
    private string GetBaseRace(string racekey)
    {
        if (racekey.Contains("_custom"))
        {
            return racekey.Substring(0, racekey.IndexOf("_custom"));
        }
        else
        {
            return racekey;
        }        
    }

    public void Fill(string baseRace, bool isMatchSetup = false)
    {
        baseRace = GetBaseRace(baseRace);

        FlashString.Clear();
        this.isMatchSetup = isMatchSetup;
        // The first payload field is the perk score cap.
        FlashString.Append(Civilization.PERK_MAX_SCORE); 
        
        var availableRaces = GetAvailableRaces();

        var selectedRaceIndex = 0;
        var usedRaces = GetUsedRacesBaseTypes();

        // Counting starts at 1, so selectedRaceIndex is the 1-based position among the races
        // actually listed; it stays 0 if the base race is not listed.
        var optionIndex = 1;
        FlashString.PushStruct();
        foreach (var key in availableRaces)
        {
            RaceType raceType = SerializedData<RaceType>.Get(key);

            if (isMatchSetup && usedRaces.Contains(raceType.GetStereotype()))
                continue;

            // Races whose keys contain these fragments are dropped while the client reports them
            // unavailable.
            if (raceType.key.Contains("race_terran") && !Client.Get().TerranKhanateAvailable())
                continue;

            if (raceType.key.Contains("race_gnolam") && !Client.Get().GnolamAvailable())
                continue;

            if (raceType.key.Contains("race_elerians") && !Client.Get().ElerianAvailable())
                continue;

            if (raceType.key.Contains("race_trilarians") && !Client.Get().TrilarianAvailable())
                continue;

            // Only major civilizations are offered, which runs after the checks above.
            if (raceType.type != MajorCivilization.TYPE) continue;

            if (raceType.GetStereotype() == baseRace)
                selectedRaceIndex = optionIndex;

            FlashString.PushStruct();
            FlashString.Append(raceType.key);
            FlashString.Append(raceType.name);
            FlashString.Append(raceType.color);
            FlashString.Append(raceType.logo);
            FlashString.Append(raceType.emperorNames[0]);
            FlashString.PopStruct();
            optionIndex++;
        }

        FlashString.Append(string.Empty);
        FlashString.PopStruct();

        // A fresh dictionary where every perk starts at 0, including flag and hidden perks that
        // are not shown in the UI.
        racialPerks = new Dictionary<string, int>();

        var perks = SerializedData<RacialPerk>.ToArray();
        var allPerks = perks.OrderBy(m => m.displayOrder).ToList();  //by default
        
        FlashString.PushStruct();

        for (var i = 0; i < allPerks.Count; i++)
        {
            racialPerks.Add(allPerks[i].key, 0);

            // This is a flag, skip
            if (allPerks[i].levels.Count <= 1)
                continue;

            // Hidden perks keep their 0 entry but are not sent to the movie.
            if (allPerks[i].isHiddenPerk)
                continue;

            FlashString.PushStruct();
            FlashString.Append(allPerks[i].key);
            FlashString.Append(allPerks[i].category);
            FlashString.PushStruct();

            // Level 0 is the untaken state, so a perk with three levels shows options 1 and 2.
            for (var j = 1; j < allPerks[i].levels.Count; j++)
            {
                FlashString.PushStruct();
                FlashString.Append(j);
                FlashString.Append(Localization.Format(allPerks[i].GetLevelName(j), allPerks[i].GetLevelDescriptionParameter(j)));
                FlashString.Append(allPerks[i].levels[j].score);

                string extraText = string.Empty;
                // Perks without subperks get their localized category as a prefix to the level
                // name, e.g. "Category: Level".
                if (allPerks[i].subperks.Count == 0)
                {
                    extraText = Localization.Get().GetText(allPerks[i].category) + ": ";
                }


                string levelName = string.Format("{0}{1}", extraText, Localization.Format(allPerks[i].GetLevelName(j), allPerks[i].GetLevelDescriptionParameter(j)));
                // For perks with subperks the key is sent in this field; for the others it holds
                // the level icon, the bold uppercased name and the description.
                if (allPerks[i].subperks.Count > 0)
                {
                    FlashString.Append(allPerks[i].key);
                }
                else
                {
                    FlashString.Append(StringEnrichment.Get().ToFlashIconWithPath(allPerks[i].GetLevelIcon(j)) + string.Format("{0}\n\n{1}", "<b>" + levelName.ToUpper() + "</b>", Localization.Format(allPerks[i].GetLevelDescription(j), allPerks[i].GetLevelDescriptionParameter(j))));
                }


                FlashString.PopStruct();
            }

            FlashString.Append(string.Empty);
            FlashString.PopStruct();

            FlashString.PushStruct();

            // The keys of mutually exclusive perks follow as a list ended by an empty string.
            foreach (RacialPerk perk in allPerks[i].Exclusions)
            {
                FlashString.Append(perk.key);
            }

            FlashString.Append(string.Empty);
            FlashString.PopStruct();

            FlashString.PopStruct();
        }

        FlashString.PopStruct();

        // The selected race index comes last, after the race and perk lists.
        FlashString.Append(selectedRaceIndex); 

        CallSWFMethod("SetData", FlashString.ToString());
        CallSWFMethod("Open");

        // An empty baseRace falls back to the first major race in the available list, which is not
        // filtered like the list sent to the movie.
        selectedBaseRace = string.IsNullOrEmpty(baseRace) ? availableRaces.First(r => SerializedData<RaceType>.Get(r).type == MajorCivilization.TYPE) : baseRace;
    }

    /// <summary>
    /// Requires Fill to have run since the last ResetValues, because racialPerks is null otherwise.
    /// The indexer adds the key or overwrites it.
    /// </summary>
    public void SetPerk(string key, int level)
    {
        racialPerks[key] = level;
    }

    /// <summary>
    /// Refills every perk key with 0 rather than leaving the dictionary empty, so later lookups
    /// still find each key.
    /// </summary>
    public void OnClearClicked()
    {
        racialPerks.Clear();

        var perks = SerializedData<RacialPerk>.ToArray();
        var allPerks = perks.OrderBy(m => m.displayOrder).ToList();
        for (var i = 0; i < allPerks.Count; i++)
        {
            racialPerks.Add(allPerks[i].key, 0);
        }
    }

    /// <summary>
    /// Stored as "emperor|raceIndex|" followed by "key|level|" for each nonzero perk in display
    /// order, e.g. one perk at level 1 gives "Name|2|perk_a|1|".
    /// </summary>
    public void SavePerks(string emperor, int raceIndex)
    {
        var perks = SerializedData<RacialPerk>.ToArray();
        var allPerks = perks.OrderBy(m => m.displayOrder).ToList();
        var settingValue = emperor + "|" + raceIndex + "|";

        for (var i = 0; i < allPerks.Count; i++)
        {
            var key = allPerks[i].key;
            int value;

            // A key missing from racialPerks leaves value at 0, so it is skipped.
            racialPerks.TryGetValue(key, out value);

            if (value == 0) continue;

            settingValue += key + "|" + value + "|";
        }

        SettingsGroup settings = UserSettings.GetSettings(UserSettings.Type.UCP);
        settings.Set("custom_race", settingValue);
    }
    
    public void OnDoneClicked(string emperor, string baseRaceKey, int baseRaceIndex)
    {
       
        if (isMatchSetup)
        {
            var civType = SerializedData<RaceType>.Get(baseRaceKey);
            bool isCustomRace = baseRaceKey.Contains("_custom");
            var config = new ConfigCustomRace();

            // A key that is already custom keeps that key and takes the base from its stereotype;
            // a plain key gets "_custom" appended.
            if (isCustomRace)
            {
                config.stereotypeRaceKey = civType.stereotype;
                config.raceKey = baseRaceKey;
                config.raceName = SerializedData<RaceType>.Get(civType.stereotype).name;            
            }
            else
            {
                config.stereotypeRaceKey = baseRaceKey;
                config.raceKey = config.stereotypeRaceKey + "_custom";
                config.raceName = SerializedData<RaceType>.Get(baseRaceKey).name;            
            }
            
            config.emperorName = emperor;
            // The config holds a reference to the same dictionary, not a copy.
            config.racialPerksConfig = racialPerks;
            // Sends the full custom config, whereas ChangeRace sends a race change with no config.
            Client.Send(new ActionChangeRace(Client.GetLocalPlayer().playerID, config.raceKey, config));
        }
        else
        {
            // Main menu path: enter the match setup state and camera, add the config to
            // Client.Config.customRaces, and start a single player game with the custom key.
            MainMenuController.Get().HideCurrentEmperor();

            UIManager.Get().PushState(new UIState("matchSetup"));
            UIManager.Get().GetCurrentState().Clear();
            MainMenuController.Get().SetCameraState(MainMenuController.CameraState.MatchSetup);
            var config = new ConfigCustomRace();

            config.stereotypeRaceKey = baseRaceKey;
            config.raceKey = config.stereotypeRaceKey + "_custom";
            config.raceName = SerializedData<RaceType>.Get(baseRaceKey).name;
            config.emperorName = emperor;
            config.racialPerksConfig = racialPerks;
            Client.Config.customRaces.Add(config);
            Client.Get().CreateSinglePlayer(config.raceKey, Client.Config);
        }

        CallSWFMethod("Close");

        // raceIndex in the saved setting is the index supplied by the movie.
        SavePerks(emperor, baseRaceIndex);
    }

    #region Match Setup

    /// <summary>
    /// In match setup the race change is sent at once without a custom config; otherwise the choice
    /// is only recorded.
    /// </summary>
    public void ChangeRace(string racekey)
    {
        selectedBaseRace = racekey;
        if (isMatchSetup)
        {
            Client.Send(new ActionChangeRace(Client.GetLocalPlayer().playerID, racekey, null));
        }

        Owner.ApplyKeyboardSchemeEx();
    }

    /// <summary>
    /// Rebuilds only the race list, using the same filters as Fill but without the score cap, perks
    /// or selected index.
    /// </summary>
    public void UpdateAvailableRaces()
    {
        FlashString.Clear();

        var availableRaces = GetAvailableRaces();
        var usedRaces = GetUsedRacesBaseTypes();

        FlashString.PushStruct();
        foreach (var key in availableRaces)
        {
            RaceType raceType = SerializedData<RaceType>.Get(key);

            if (isMatchSetup && usedRaces.Contains(raceType.GetStereotype()))
                continue;

            if (raceType.key.Contains("race_terran") && !Client.Get().TerranKhanateAvailable())
                continue;

            if (raceType.key.Contains("race_gnolam") && !Client.Get().GnolamAvailable())
                continue;

            if (raceType.key.Contains("race_elerians") && !Client.Get().ElerianAvailable())
                continue;

            if (raceType.key.Contains("race_trilarians") && !Client.Get().TrilarianAvailable())
                continue;


            if (raceType.type != MajorCivilization.TYPE) continue;

            FlashString.PushStruct();
            FlashString.Append(raceType.key);
            FlashString.Append(raceType.name);
            FlashString.Append(raceType.color);
            FlashString.Append(raceType.logo);
            FlashString.Append(raceType.emperorNames[0]);
            FlashString.PopStruct();
        }

        FlashString.Append(string.Empty);
        FlashString.PopStruct();

        CallSWFMethod("UpdateRaceList", FlashString.ToString());
    }

    public void OnPopupOpen(bool isOpen)
    {
        if (isOpen)
        {
            AudioManager.Ref.Play("COLONY_OPEN_BUILDING");       
        }else{
            AudioManager.Ref.Play("COLONY_CLOSE_BUILDING");            
        }
    }

    /// <summary>
    /// The movie's close notification leaves through the current state's escape handling.
    /// </summary>
    public void OnPopupClosed()
    {
        RemovePopup();
    }

    #endregion

    /// <summary>
    /// After this, SetPerk and SavePerks need another Fill first.
    /// </summary>
    public void ResetValues()
    {
        this.racialPerks = null;
    }

    public void RemovePopup()
    {
        UIManager.Get().GetCurrentState().OnEscape();
    }

    public void OnBackClicked()
    {
        CallSWFMethod("Close");
    }

    /// <summary>
    /// Input stays disabled while the popup is present; OnRemoved releases the same request made by
    /// this instance.
    /// </summary>
    public override void OnAdded(UIState byState)
    {
        base.OnAdded(byState);

        GameInput.Get().RequestDisableInput(this);
    }

    public override void OnRemoved(UIState byState)
    {
        base.OnRemoved(byState);

        GameInput.Get().ReleaseDisableInput(this);
    }

    public override void OnShowTooltip(string tooltip, params object[] additionalData)
    {
        UIManager.Get().ShowTooltip(TooltipGenerator.Get().GetTooltip(tooltip, null, additionalData), this, 0.0f);
    }

    public override void OnUpdate()
    {
        base.OnUpdate();

        if (AcceptMouseEvents() != SWFMouseButton.NONE && GameInput.Get().GetNavigationActionDown("ADVANCE"))
        {
        }
    }
}
