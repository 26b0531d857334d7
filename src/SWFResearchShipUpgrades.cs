/*
 * Drives the ship-upgrade screen reached from research. FillScreen sends only the localized
 * labels. Fill sends data for every non-obsolete known blueprint marked as a preview, each with a
 * nested list of module and weapon changes tagged "new", "moduleUpgrade", "quantityUpgrade" or
 * left empty. It passes that to SetData with two flags and then triggers the mentat. The button
 * callbacks send upgrade actions, forward back presses to the current state's escape handling, or
 * swap to the research screen.
 */
using System.Collections.Generic;
using System.Linq;

using Scaleform;
using Backend;
using Backend.Fleets;
using Backend.Civilizations;

public class SWFResearchShipUpgrades : SWFMovie
{
    public SWFResearchShipUpgrades(string swfPath)
        : base( swfPath, Scaleform.ScaleModeType.SM_ShowAll )
    {
        Priority = 2;
        AlwaysOnTop = true;
    }

    public void FillScreen()
    {
        Localization localization = Localization.Get();

        // The eight labels are read by position on the Flash side, so their order must stay fixed.
        FlashString.Clear();
        FlashString.Append(localization.GetText("FE_UPGRADES_AVAILABLE"));
        FlashString.Append(localization.GetText("FE_UPGRADES_AVAILABLE_DESCRIPTION"));
        FlashString.Append(localization.GetText("FE_SHIP_MODEL"));
        FlashString.Append(localization.GetText("FE_UPKEEP"));
        FlashString.Append(localization.GetText("FE_PRODUCTION"));
        FlashString.Append(localization.GetText("FE_UPGRADED_EXCLAMATION"));
        FlashString.Append(localization.GetText("FE_UPGRADE"));
        FlashString.Append(localization.GetText("FE_UPGRADE_ALL"));

        CallSWFMethod("FillScreen", FlashString.ToString());
    }
    
    public void Fill()
    {
        Civilization civilization = Backend.Core.Client.GetLocalPlayerCivilization();

        List<ShipBlueprint> shipBlueprints = new List<ShipBlueprint>();

        // Obsolete blueprints are dropped here; the loop below also skips any that are not
        // previews.
        shipBlueprints.AddRange(civilization.knownBlueprints.Where(b => !b.IsObsolete()));

        FlashString.Clear();

        string message = string.Empty;

        foreach (ShipBlueprint blueprint in shipBlueprints)
        {
            if (blueprint.isPreview == true)
            { 
                FlashString.PushStruct();

                // Per-blueprint fields in positional order: id, holographic icon, current and
                // upgraded names, structure flag, hull icon name, old upkeep and production, new
                // upkeep and production, then the nested change list.
                FlashString.Append(blueprint.id);
                FlashString.Append(blueprint.GetIcon(civilization.race.filename, "holographic"));
                FlashString.Append(blueprint.GetName());
                FlashString.Append(blueprint.GetUpgradedName());
                FlashString.Append(blueprint.hull.isStructure);
                FlashString.Append(ExtractIconShipName(blueprint.hull.key));
                FlashString.Append(blueprint.GetPrevUpkeepValue());
                FlashString.Append(blueprint.GetPrevProductionCost());
                FlashString.Append(blueprint.GetNewUpkeepValue());
                FlashString.Append(blueprint.GetNewProductionCost());
                FlashString.PushStruct();

                // Module tags: "new" when there is a new module but no previous one, and
                // "moduleUpgrade" when both exist with different keys. A matching key, or no new
                // module, leaves the tag empty, and a missing new module also sends an empty icon
                // and key.
                foreach (ShipBlueprint.UpgradedModuleData data in blueprint.upgrades)
                {
                    message = string.Empty;

                    FlashString.PushStruct();
                    FlashString.Append(data.newModule != null ? data.newModule.icon : string.Empty);
                    if(data.newModule != null && data.previousModule == null)
                    {
                        //new module
                        message = "new";
                    }
                    else if(data.newModule != null && data.previousModule != null && data.newModule.key != data.previousModule.key)
                    {
                        //upgraded module
                        message = "moduleUpgrade";
                    }
                    
                    FlashString.Append(message);
                    FlashString.Append(data.newModule != null ? data.newModule.key : string.Empty);
                    FlashString.PopStruct();
                }
                
                if (blueprint.weaponUpgrades.newWeapons != null && blueprint.weaponUpgrades.newWeapons.Count > 0)
                {
                    foreach (WeaponSlot newWeapon in blueprint.weaponUpgrades.newWeapons)
                    {
                        WeaponSlot newWeaponValue = newWeapon;
                        
                        message = string.Empty;
                       
                        FlashString.PushStruct();
                        FlashString.Append(newWeaponValue.module.icon);

                     

                        if (blueprint == null || blueprint.weaponUpgrades.oldWeapons == null)
                        {
                            UnityEngine.Debug.Log("gg");
                        }

                        // A weapon is first matched by module key: a higher count than the old
                        // slot tags it "quantityUpgrade", and the same or fewer leaves it empty.
                        // Without a key match, an old weapon of the same subType tags it
                        // "moduleUpgrade", and no match at all tags it "new". With old weapons of
                        // 2× key A, 3× key A gives "quantityUpgrade", while key B of the same
                        // subType gives "moduleUpgrade".
                        WeaponSlot prevWeaponSlot = blueprint.weaponUpgrades.oldWeapons == null ? null : blueprint.weaponUpgrades.oldWeapons.Find(w => w.module.key == newWeaponValue.module.key);
                        if (prevWeaponSlot != null)
                        {
                            if (newWeaponValue.count > prevWeaponSlot.count)
                            {
                                //more weapons
                                message = "quantityUpgrade";
                            }
                        }
                        else
                        {
                            prevWeaponSlot = blueprint.weaponUpgrades.oldWeapons == null ? null : blueprint.weaponUpgrades.oldWeapons.Find(w => w.module.subType == newWeaponValue.module.subType);
                            if (prevWeaponSlot != null)
                            {
                                //upgraded weapon
                                message = "moduleUpgrade";
                            }
                            else
                            {
                                //new weapon
                                message = "new";
                            }
                        }

                        FlashString.Append(message);
                        FlashString.Append(newWeaponValue.module.key);
                        FlashString.PopStruct();
                    }
                }

                // An empty entry ends the change list, which is then closed, followed by closing
                // the blueprint struct.
                FlashString.Append(string.Empty);
                FlashString.PopStruct();

                FlashString.PopStruct();
            }
        }
        
        // Both flags look at all known blueprints, obsolete ones included, unlike the list above;
        // researchCompleted is true whenever no research is in progress.
        bool shipPreview = civilization.knownBlueprints.Any(sb => sb.isPreview == true);
        bool researchCompleted = civilization.research.CurrentResearch == null;

        CallSWFMethod("SetData", FlashString.ToString(), shipPreview, researchCompleted);

        GameStage.Ref.GetStage<StageResearchView>().TriggerMentat();
    }

    private string ExtractIconShipName(string hullName)
    {
        // Returns the text after the last underscore, e.g. "hull_small_frigate" gives "frigate";
        // with no underscore LastIndexOf gives -1, so the whole key is returned.
        return hullName.Substring(hullName.LastIndexOf("_") + 1);
    }

    public void OnBtnBackClicked()
    {
        // Back goes through the current state's OnEscape so it follows the same path as the escape
        // key.
        UIManager.Get().GetCurrentState().OnEscape();
    }

    public void OnBtnUpgradeAllClicked()
    {
        Civilization civilization = Backend.Core.Client.GetLocalPlayerCivilization();
        // Passes null as the blueprint, unlike the single-upgrade handler below, which looks one
        // up by id.
        Backend.Core.Client.Send( new Backend.Civilizations.ActionUpgradeBlueprint( civilization, null ) );
    }

    public void OnBtnUpgradeClicked(int blueprintID)
    {
        Civilization civilization = Backend.Core.Client.GetLocalPlayerCivilization();
        // The id coming from Flash is resolved through the universe's object table and cast to a
        // ship blueprint.
        ShipBlueprint blueprint = Backend.Core.Client.GetUniverse().GetObject(blueprintID) as ShipBlueprint;
        Backend.Core.Client.Send( new Backend.Civilizations.ActionUpgradeBlueprint( civilization, blueprint ) );
    }

    public void OnGoToResearch()
    {
        UnityEngine.Debug.Log("[SWFResearchShipUpgrades] OnGoToResearch! OnGoToResearch!");
        UIStateResearch currentState = UIManager.Get().GetCurrentState() as UIStateResearch;
        // The research state removes this screen before the research view shows its main research
        // screen.
        currentState.RemoveScreen();

        GameStage.Ref.GetStage<StageResearchView>().ShowResearchagonScreen(true, false, true);
    }
}
