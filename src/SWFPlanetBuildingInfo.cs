/*
 * Shows building icons over a planet and a detail popup for a clicked building in the Flash UI,
 * and sends a scrap request when one is scrapped. Refresh caches the planet, its colony and
 * whether the local player owns it from the current UIStateFullPlanet; OnAdded calls it so later
 * methods can read that cached state. Most Flash calls first fill the shared FlashString buffer
 * with values and nested structs, with lists ended by an empty string, then pass its text to
 * CallSWFMethod. OnMessage routes structure clicks and hide requests to the popup methods.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Backend.Settlements;
using Scaleform;

public class SWFPlanetBuildingInfo : SWFMovie {
    private Backend.Galaxy.Planet planet;
    private Backend.Settlements.Settlement settlement;
    /// <summary>
    /// Set by Refresh: hasColony says whether the planet has a colony, and mineColony says whether
    /// that colony's owner is local. Both keep their earlier values if Refresh runs while another
    /// state is current.
    /// </summary>
    private bool hasColony, mineColony;
    /// <summary>
    /// Tracks whether the detail popup is open. OnHideStructureData calls Flash only when it is
    /// set, and OnUpdate checks for input only while it is set.
    /// </summary>
    private bool buildingsPopupVisible;
    /// <summary>
    /// Set only for buildings that need no worker and have a nonzero scrap value. Cleared when a
    /// building is focused or the popup closes.
    /// </summary>
    private string selectedStructureKey;

    /// <summary>
    /// Maps a structure category index to an espionage mission effect. There are seven entries:
    /// indexes 3 to 5 all map to InfiltrateGovernment, and index 6 maps to InfiltrateIndustry like
    /// index 0.
    /// </summary>
    public Backend.Espionage.MissionEffect[] categoryToMissionMap = new Backend.Espionage.MissionEffect[] { 
        Backend.Espionage.MissionEffect.InfiltrateIndustry, 
        Backend.Espionage.MissionEffect.InfiltrateFarming, 
        Backend.Espionage.MissionEffect.InfiltrateResearch,
        Backend.Espionage.MissionEffect.InfiltrateGovernment,
        Backend.Espionage.MissionEffect.InfiltrateGovernment,
        Backend.Espionage.MissionEffect.InfiltrateGovernment,
        Backend.Espionage.MissionEffect.InfiltrateIndustry
    };

    public SWFPlanetBuildingInfo(string swfPath) :
        base(swfPath) {
        Priority = 1;
    }

    /// <summary>
    /// While the full-planet view is current, hit testing is skipped and no mouse buttons are
    /// intercepted. In any other state, this movie takes all buttons.
    /// </summary>
    public override bool IgnoresDoHitTest() {
        return (UIManager.Get().GetCurrentState() as UIStateFullPlanet) != null;
    }

    public override SWFMouseButton InterceptsMouseEvents()
    {
        return (UIManager.Get().GetCurrentState() as UIStateFullPlanet) != null ? SWFMouseButton.NONE : SWFMouseButton.ALL;
    }

    public override void OnAdded(UIState byState) {
        Refresh();
    }

    public void Refresh() {
        // Warning: Using type comparison means UIStateFullPlanet class cannot be inherited.     
        if (UIManager.Get().GetCurrentState().GetType() == typeof(UIStateFullPlanet)) {
            planet = (UIManager.Get().GetCurrentState() as UIStateFullPlanet).currentPlanet;
            hasColony = planet.HasColony();
            // settlement is replaced only when a colony exists. Otherwise it keeps whatever was
            // cached before.
            if (planet.HasColony()) {
                settlement = planet.Colony;
            }
            // hasColony is checked first, so Settlement.Owner is read only when a colony exists.
            mineColony = hasColony && planet.Settlement.Owner.IsLocal();
        }
    }

    public override void OnMessage(Message message) {
        if (message.identifier == "HideStructures") {
            OnHideStructureData();
        } else if (message.IsType<MessagePlanetStructureClick>()) {
            MessagePlanetStructureClick m = message as MessagePlanetStructureClick;
            OnShowStructureData(m.key, m.x, m.y, m.settlementID);
        }
    }

    /// <summary>
    /// Plays the sound, then sends ScrapStructure for the cached settlement if the key resolves to
    /// a structure type. It hides the popup and notifies UIStateFullPlanet only when that state is
    /// current. An unknown key still plays the sound and hides the popup, but sends nothing.
    /// </summary>
    public void OnBuildingScrapped(string structureKey)
    {
        AudioManager.Ref.Play("SCRAP_STRUCTURE");
        ColonyStructureType structureData = SerializedData<ColonyStructureType>.Get(structureKey);

        if (structureData != null) {
            Backend.Core.Client.Send(new ScrapStructure(settlement, structureData));
        }

        OnHideStructureData();
        UIStateFullPlanet state = UIManager.Get().GetState<UIStateFullPlanet>(0, string.Empty);
        if (state == UIManager.Get().GetCurrentState())
        {
            state.OnStructureScrapped(structureKey);
        }
    }

    /// <summary>
    /// A settlementID of -1 means using the settlement cached by Refresh. Any other value looks
    /// that settlement up in the universe and replaces the cache.
    /// </summary>
    public void OnShowStructureData(string key, float x, float y, int settlementID) {
        bool seeStructureData = false;

        // With no cached colony and no explicit ID, there is nothing to show.
        if (!hasColony && settlementID == -1) {
            return;
        }
        if (settlementID != -1) {
            settlement = Backend.Core.Client.GetUniverse().GetObject(settlementID) as Backend.Settlements.Settlement;
        }

        // Omniscient players see structure data whatever the ownership.
        if (Backend.Core.Client.GetLocalPlayerCivilization().IsOmniscient()) {
            seeStructureData |= true;
        }

        // Returns only when the colony is not the player's, the player is not omniscient and no
        // settlement is known. A known foreign settlement still shows.
        if (!mineColony && !seeStructureData && settlement == null) {
            return;
        }

        ColonyStructureType structureData = SerializedData<Backend.Settlements.ColonyStructureType>.Get(key);

        if (structureData != null) {
            if (!structureData.requiresWorker && structureData.GetScrapValue(settlement as Backend.Settlements.Colony) != 0) {
                selectedStructureKey = key;
            }

            // These fields are positional, in this order: x, y, key, first type, scrap value,
            // name, description, upkeep, destroy flag and icon. A nested list of stats follows,
            // ended by an empty string.
            FlashString.Clear();
            FlashString.Append(x); // x pos
            FlashString.Append(y); // yPos
            FlashString.Append(key);
            FlashString.Append(structureData.GetStructureType(0)); // TypeName
            if (structureData.requiresWorker) {
                // Buildings that need a worker report a scrap value of 0.
                FlashString.Append(0f);      // ScrapValue
            } else {
                FlashString.Append(structureData.GetScrapValue(settlement as Backend.Settlements.Colony));      // ScrapValue
            }
            FlashString.Append(structureData.GetName());   // StructureTypeName
            FlashString.Append(structureData.GetDescription());  // Description
            FlashString.Append(structureData.GetMaintenanceCost()); // Upkeep
            // Buildings that need a worker are always marked destroyable. Others are destroyable
            // only if their scrap value is above 0, so both 0 and negative values give false.
            FlashString.Append(structureData.requiresWorker ? true : structureData.GetScrapValue(settlement as Backend.Settlements.Colony) > 0); //CanDestroy
            // The icon is chosen for the settlement owner's race, not the local player's.
            FlashString.Append(structureData.GetIcon(settlement.Owner.race.filename, "holographic"));
            FlashString.PushStruct();
            List<string> stats = structureData.GetStats();
            if (stats != null) {
                for (int i = 0; i < stats.Count; i++) {
                    FlashString.Append(stats[i]);
                }
            }
            FlashString.Append(string.Empty);
            FlashString.PopStruct();

            CallSWFMethod("SetSelected", key);
            CallSWFMethod("ShowBuildingInfo", FlashString.ToString(), 1);
            buildingsPopupVisible = true;
        } else {
            Debug.Log("ShowBuildingInfo ERROR - invalid key: " + key);
        }
    }

    /// <summary>
    /// Calls Flash only if the popup is believed open, but always clears the flag, so repeated
    /// hides send no extra calls.
    /// </summary>
    public void OnHideStructureData() {
        if (buildingsPopupVisible) {
            CallSWFMethod("HideBuildingInfo");
        }
        buildingsPopupVisible = false;
    }

    /// <summary>
    /// Appends one widget struct to FlashString without clearing it, so callers clear it first and
    /// may append several. Each struct holds the key, the icon for the local player's race, the
    /// first type and the name, then a nested list of every type id ended by an empty string.
    /// </summary>
    private void ParseBuildingInfo(ColonyStructureType structureData)
    {
        FlashString.PushStruct();         
        FlashString.Append(structureData.key);
        FlashString.Append(structureData.GetIcon(Backend.Core.Client.GetLocalPlayerCivilization().race.filename, "holographic"));
        FlashString.Append(structureData.GetStructureType(0));
        FlashString.Append(structureData.GetName());

        FlashString.PushStruct();
     
        int[] types = structureData.GetStructureTypes();
        for (int i = 0; i < types.Length; i++)
            FlashString.Append(types[i]);

        FlashString.Append(string.Empty);
        FlashString.PopStruct();
        FlashString.PopStruct();
    }

    /// <summary>
    /// Returns a subset of all structure types, checking for visibility permissions.
    /// 
    /// Note: If the local player cannot see into the Colony,
    /// no structures are returned.
    /// </summary>
    private ColonyStructureType[] RevealedStructures() {
        // Returns null without a colony. Callers replace null with an empty array.
        if (!hasColony) {
            return null;
        }
            
        bool seeAllStructures = false;

        if (Backend.Core.Client.GetLocalPlayerCivilization().IsOmniscient()) {
            seeAllStructures |= true;
        }

        var structures = planet.Colony.structures;

        // Structures are revealed when the player is omniscient, has infiltrated this colony, has
        // a fleet at the planet (HasAnyFleet returns non-null) or owns the colony. Otherwise an
        // empty array is returned.
        if (seeAllStructures || 
                    (Backend.Core.Client.GetLocalPlayerCivilization() as Backend.Civilizations.MajorCivilization).IsColonyInfiltrated(planet.ID) || 
                    planet.HasAnyFleet(Backend.Core.Client.GetLocalPlayerCivilization()) != null || 
                    planet.Colony.Owner == Backend.Core.Client.GetLocalPlayerCivilization()) {
            return structures.ToArray();
        } else {
            return new List<ColonyStructureType>().ToArray();
        }
    }

    /// <summary>
    /// Builds one struct per revealed structure plus an empty-string terminator, and sends them all
    /// in a single call.
    /// </summary>
    public void AddBuildingWidgets() {
        FlashString.Clear();
        ColonyStructureType[] structures = RevealedStructures();
        foreach (ColonyStructureType structureData in structures ?? new ColonyStructureType[0])
            ParseBuildingInfo(structureData);
        FlashString.Append(string.Empty);

        CallSWFMethod("AddBuildingWidgets", FlashString.ToString());
    }

    public void AddBuildingWidget(string structureKey) {
        FlashString.Clear();

        ColonyStructureType structureData = SerializedData<ColonyStructureType>.Get(structureKey);
        ParseBuildingInfo(structureData);

        CallSWFMethod("AddBuildingWidget", FlashString.ToString());
        // Requests an update for the new widget right after adding it.
        UpdateBuildingWidget(structureKey);
    }   

    public void RemoveBuildingWidget(string structureKey) {
        FlashString.Clear();
        FlashString.Append(structureKey);
        
        CallSWFMethod("RemoveBuildingWidget", FlashString.ToString());
    }

    public void ClearBuildingWidgets() {
        FlashString.Clear();
        CallSWFMethod("ClearBuildingWidgets");
    }

    /// <summary>
    /// For each building, the struct holds the key, screen x and y, angle, a 1/0 flag and fade. The
    /// flag is 1 when the dot product of the planet normal and the camera's forward vector is above
    /// 0; for example, normal (0,0,1) with forward (0,0,1) gives 1, so the flag is 1.
    /// </summary>
    public void UpdateBuildingWidgets(Dictionary<string, StructureSpotsBuilder.BuildingPosition> iconsPosition) {
        FlashString.Clear();
        foreach (var key in iconsPosition) {
            FlashString.PushStruct();
            FlashString.Append(key.Key);
            FlashString.Append(key.Value.screenPosition.x);
            FlashString.Append(key.Value.screenPosition.y);
            FlashString.Append(key.Value.angle);
            FlashString.Append((Vector3.Dot(key.Value.planetNormal, GameStage.Ref.gameCamera.transform.forward) > 0) ? 1 : 0);
            FlashString.Append(key.Value.fade);
            FlashString.PopStruct();
        }

        FlashString.Append(string.Empty);
        CallSWFMethod("UpdateBuildingWidgets", FlashString.ToString());
    }

    /// <summary>
    /// Asks Flash to update the widget of a single building.
    /// </summary>
    public void UpdateBuildingWidget(string structureKey) {
        FlashString.Clear();
        CallSWFMethod("UpdateBuildingWidget", FlashString.ToString());
    }

    /// <summary>
    /// Sets the structure icon's visibility based on the array
    /// of corresponding category types (industry, farming, etc)
    /// </summary>
    public void SetBuildingWidgetsVisibility(bool[] categoryFilters) {
        FlashString.Clear();
        ColonyStructureType[] structures = RevealedStructures();

		// When no filter is on, including an empty array, every structure is shown.
		bool allFiltersFalse = categoryFilters.All((p) => !p);
        foreach (ColonyStructureType structure in structures ?? new ColonyStructureType[0]) {
            FlashString.PushStruct();
            FlashString.Append(structure.key);
            bool setVisible = false;
            // Find out which types this structure has
            for (int i = 0; i < categoryFilters.Length; i++) {
                // && binds tighter than ||, so this reads as (filter i on and the type matches) or
                // all filters off. With filters {false, true}, types [1] are shown and types [0]
                // are hidden.
                if (categoryFilters[i] && structure.GetStructureTypes().Contains(i) || allFiltersFalse) {
                    setVisible = true;
                    break;
                }
            }
                
            FlashString.Append(setVisible);
            FlashString.PopStruct();
        }
        FlashString.Append(string.Empty);

        CallSWFMethod("SetBuildingWidgetsVisibility", FlashString.ToString());
    }

    /// <summary>
    /// Reuses the plural Flash method with a one-entry list ended by an empty string.
    /// </summary>
    public void SetBuildingWidgetVisibility(string structureKey, bool newState) {
        FlashString.Clear();
        FlashString.PushStruct();
        FlashString.Append(structureKey);
        FlashString.Append(newState);
        FlashString.PopStruct();
        FlashString.Append(string.Empty);

        CallSWFMethod("SetBuildingWidgetsVisibility", FlashString.ToString());
    }

    public void OnBackBuildingCliked(string structureKey) {
        AudioManager.Ref.Play("STRUCTURE_SELECTION");
        UIManager.Get().GetState<UIStateFullPlanet>(0, string.Empty).FocusStructure(structureKey);
        selectedStructureKey = string.Empty;
    }

    /// <summary>
    /// Only a close (false) is handled, and only when UIStateFullPlanet exists. Opening does
    /// nothing here.
    /// </summary>
    public void OnBuildingPopupStateChanged(bool newState) {
        if (UIManager.Get().GetState<UIStateFullPlanet>(0, string.Empty) != null && !newState) {
            UIManager.Get().GetState<UIStateFullPlanet>(0, string.Empty).OnBuildingPopupClosed();
            buildingsPopupVisible = false;
            selectedStructureKey = string.Empty;
        }
    }

    public override void OnUpdate() {
        base.OnUpdate();

        // A UCP event is checked only while the popup is open, this movie accepts mouse input and
        // it is the human player's turn. If one arrives, it is marked handled and the popup is
        // hidden.
        if (AcceptMouseEvents() != SWFMouseButton.NONE && buildingsPopupVisible && VelnotoGame.Get().IsHumanPlayersTurn) {
            if (GameInput.Get().OnUCPEvent("SWFPlanetBuildingInfo::OnUpdate()")) {
                GameInput.Get().setUCPEventHandled();   
                OnHideStructureData();
            }
        }
    }
}
