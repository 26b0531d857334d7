/*
 * Runs the ship blueprint screen. It lists the local civilization's blueprints, shows one in
 * detail, and runs an editor that places modules into the core, special and weapon slots of a
 * cloned working blueprint. Each panel payload is built in the shared FlashString builder (Clear,
 * PushStruct/PopStruct, Append) and its string is passed to a Scaleform movie method, so one fill
 * must send its string before the next fill clears the builder. The movie calls back into the
 * public handlers. The state string (view, edit, new, popup) decides whether bpSelected or the
 * bpTemp clone is read, and which rows are laid out. Saving, scrapping and upgrading go to the
 * server as actions, and the server's blueprint messages reload the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Backend;
using Backend.Core;
using Backend.Civilizations;
using Backend.Fleets;
using Backend.Tactical;
using Scaleform;


/// <summary>
/// Holds two blueprints at once. bpSelected is the one picked in the list. bpTemp is a clone that
/// the editor changes freely and that is only sent to the server on save. Several methods treat a
/// null bpTemp as meaning the list view is active.
/// </summary>
public class SWFShipBlueprintManagement : SWFMovie
{
    /// <summary>
    /// Values of the state field, compared with == throughout. The row builders lay out different
    /// rows for view than for edit and new, and popup marks the module chooser as open.
    /// </summary>
    public const string VIEW_STATE = "view";
	public const string EDIT_STATE = "edit";
	public const string NEW_STATE = "new";
    public const string POPUP_STATE = "popup";
    /// <summary>
    /// Order matters here. FillFilters sends the labels in this order, and the movie's chosen
    /// position comes back as an int that FillModules compares against these values. OnSlotClicked
    /// also picks one of them for each slot kind.
    /// </summary>
    public enum Filter
    {
        All,
        New,
        CoreSystems,
        Drive,
        Armor,
        Shield,
        Computer,
        WeaponSystems,
        EnergyCannons,
        EnergyBeams,
        Missiles,
        Torpedoes,
        SpecialSystems
    }
    /// <summary>
    /// Integers the movie passes as dropZone. Clear (-1) makes OnSlotClicked return early. In
    /// CoreSystems the slot index picks the slot: 0 drive, 1 armor, 2 computer, 3 shield. ClearSlot
    /// uses the same mapping.
    /// </summary>
    public enum DropZone
    {
        Clear = -1,
        Ship = 0,
        CoreSystems = 1,
        Specials = 2,
        Weapons = 3
    }

	/// <summary>
	/// Working copy cloned from a default or selected blueprint. Every editor change lands here,
	/// and saving sends its data. It is null in view state, which is how FillBluePrintData,
	/// OnDecalChanged and OnShowShip choose their view paths.
	/// </summary>
	private Backend.Fleets.ShipBlueprint bpTemp = null;
	/// <summary>
	/// Blueprint picked from the list. View mode, scrapping, upgrading, the fleet ship count and
	/// the IsBlueprintChanged comparison all read it.
	/// </summary>
	private Backend.Fleets.ShipBlueprint bpSelected = null;

	/// <summary>
	/// Module the popup is about. It is set from the clicked slot, by key, or at the end of
	/// FillPopupModuleDetailsPanel. OnWeaponPopupChanged builds its preview weapon on it, and
	/// FillModules passes it to IsSpecialCategoryFilled.
	/// </summary>
	private Backend.Fleets.ShipModule smTemp = null;

    /// <summary>
    /// Count of listed blueprints that have a suggested upgrade and use a template; the next field
    /// counts custom ones. Both are rebuilt by LoadBlueprintsData and read by OnUpgradeAllClicked
    /// to choose its popup.
    /// </summary>
    private int upgradeableTemplateBlueprintsCount = 0;
    private int upgradeableCustomBlueprintsCount = 0;

	/// <summary>
	/// True when the popup is placing a module rather than showing the one already fitted. The
	/// details panel then previews used space as if the new module replaced the old one.
	/// </summary>
	private bool newModule = false;
	/// <summary>
	/// What the 3D view last showed. OnShowShip rebuilds the model only when the hull key, model
	/// index or decal index differs from these cached values.
	/// </summary>
	private string selectedHullKey = string.Empty;
	private int selectedModelIdx = -1;
	private int selectedDecalIdx = -1;
	/// <summary>
	/// Decal of the blueprint last shown in view state. OnEditShipCanceled writes it back to
	/// bpTemp.
	/// </summary>
	private int currentDecalIdx = -1;
	/// <summary>
	/// Slot index and module key of the open popup, reset to -1 and empty by OnClosePopup.
	/// OnPopupModuleClicked compares against the key so that a repeated click does not redraw.
	/// </summary>
	private int currentSlotIndex = -1;
	private string currentModuleKey = string.Empty;

    /// <summary>
    /// Local player's civilization. Most methods refresh it before use, but OnEditBluePrint,
    /// FillToggles, isModuleAvailableForSlot and the scrap check rely on an earlier refresh, such
    /// as the one in OnAdded.
    /// </summary>
    private Civilization civ = null;

	/// <summary>
	/// Current screen mode, one of the four constants. It is set by the handlers in this class:
	/// popup opening and closing, edit, new, save, cancel and popup save.
	/// </summary>
	public string state;
	/// <summary>
	/// Set only when back is pressed in view state, right before the stage is ended.
	/// LoadBlueprintsData resets it.
	/// </summary>
	public bool doneClicked = false;
    /// <summary>
    /// True from the moment FillModules opens the chooser until OnClosePopup runs. CancelWrapper
    /// uses it to decide whether cancel closes the popup or goes to the movie.
    /// </summary>
    public bool popupOpened = false;
	/// <summary>
	/// Last seen value of the UseRetroFleets content setting. OnShowShip compares it with the live
	/// value so the model is rebuilt once after the setting changes.
	/// </summary>
	public bool retroShips;
    public TacticalSquadron.Profile profile;

	/// <summary>
	/// Starts in view state and sends the weapon facing factors. They are constants, and no other
	/// method sends them again.
	/// </summary>
	public SWFShipBlueprintManagement(string swfPath)
		: base(swfPath, Scaleform.ScaleModeType.SM_ShowAll)
	{
		state = VIEW_STATE;
		FillFacingFactors();
		retroShips = UserSettings.GetSettings(UserSettings.Type.Content).GetBool("UseRetroFleets");
	}

	/// <summary>
	/// Registers for the three blueprint messages that OnMessage handles. OnRemoved unregisters the
	/// same three, so both lists must stay paired.
	/// </summary>
	public override void OnAdded(UIState byState)
	{
		civ = Client.GetUniverse().GetLocalPlayerCivilization();
		Client.Get().RegisterMessageObserver<MessageScrapBlueprint>(this);
		Client.Get().RegisterMessageObserver<MessageBlueprintEdit>(this);
        Client.Get().RegisterMessageObserver<MessageOnShipBlueprintUpgraded>(this);
        // CloseFit shadow projection is used while the screen is attached; OnRemoved sets
        // StableFit.
        QualitySettings.shadowProjection = ShadowProjection.CloseFit;
	}

	public override void OnRemoved(UIState byState)
	{
		Client.Get().UnregisterMessageObserver<MessageScrapBlueprint>(this);
		Client.Get().UnregisterMessageObserver<MessageBlueprintEdit>(this);
        Client.Get().UnregisterMessageObserver<MessageOnShipBlueprintUpgraded>(this);
        QualitySettings.shadowProjection = ShadowProjection.StableFit;
	}

    public override bool IgnoresDoHitTest()
    {
        return true;
    }

	/// <summary>
	/// Rebuilds the list panel. The payload is one struct holding a struct per listed blueprint
	/// plus a trailing empty entry, followed by the listed-design count and the design cap. Only
	/// blueprints whose hull allows ship design are kept. Obsolete ones are left out of the list
	/// but still count toward the cap. Ends by showing or hiding the upgrade-all button.
	/// </summary>
	public void LoadBlueprintsData()
    {
        // Reset first because the loop below only increments the counters.
        upgradeableTemplateBlueprintsCount = 0;
        upgradeableCustomBlueprintsCount = 0;
        doneClicked = false;
        civ = Client.GetUniverse().GetLocalPlayerCivilization();
        FlashString.Clear();
        // This list still includes obsolete blueprints. It feeds baseShipsCount below, while
        // sortedList drops them.
        List<ShipBlueprint> knownBlueprints = civ.knownBlueprints.FindAll((b) => { return b.hull.allowedShipDesign; });
        // Sort the list by ship class, then by original blueprint ID
        List<ShipBlueprint> sortedList = knownBlueprints.FindAll((b) => { return !b.IsObsolete(); }).OrderBy(h => h.hull.hullClass).ThenBy(s => s.GetOriginalBlueprintID()).ToList();
        FlashString.PushStruct();
        foreach (var sp in sortedList)
        {
            // Each blueprint with a suggested upgrade raises exactly one counter: template-based
            // ones the first, custom ones the second.
            if(sp.useTemplate && sp.sugestedUpgrade != null)
            {
                upgradeableTemplateBlueprintsCount++;
            }
            if(!sp.useTemplate && sp.sugestedUpgrade != null)
            {
                upgradeableCustomBlueprintsCount++;
            }
            FlashString.PushStruct();
            FlashString.Append(sp.ID);
            FlashString.Append(sp.GetName());
            FlashString.Append(sp.GetIcon(civ.race.filename, "holographic"));
            FlashString.Append(string.Empty); // flag here
            // Ships built from this blueprint, summed over all fleets. The scrap total is that
            // count times the per-ship scrap value; for example, 3 ships at 20 each sends 60.
            int count = 0;
            foreach (var fle in civ.fleets)
            {
                count += fle.GetShipsCountByBlueprint(sp);
            }
            FlashString.Append(count);
            FlashString.Append(count * sp.GetScrapValue());
            FlashString.Append(sp.GetAttackRating());
            FlashString.Append(sp.GetDefenseRating());
            FlashString.Append(sp.hull.flagType);
            FlashString.Append(sp.hull.GetName());
            FlashString.Append(sp.isNew);
            // Whether an upgrade exists, sent as a boolean.
            FlashString.Append((sp.sugestedUpgrade == null) ? false : true);
			FlashString.Append(sp.hull.key);
            // Tactical profile icon path, built from the profile's enum name.
            FlashString.Append("assets/tactical/" + sp.profile.ToString() + ".png");
            FlashString.PopStruct();
        }
        // Trailing empty entry that closes the list, the same padding used elsewhere so that a
        // single blueprint is still read as an array.
        FlashString.Append(string.Empty);
        FlashString.PopStruct();
        // Counts distinct hull keys among all designable known blueprints, obsolete ones included.
        // Blueprints on hulls A, A and B give 2.
        int baseShipsCount = knownBlueprints
            .GroupBy(bp => bp.hull.key)         // group them together by hull
            .Select(g => g.First())             // keep one blueprint of each hull
            .ToList().Count;

        int additionalDesignsCount = ShipBlueprint.ADDITIONAL_DESIGNS;

        // Number of listed, non-obsolete designs, sent next to the cap.
        int customShipsCount = sortedList.Count;

        // Design cap: one per distinct hull plus ShipBlueprint.ADDITIONAL_DESIGNS. With 2 distinct
        // hulls the cap is 2 plus that constant.
        int totalDesignsCount = baseShipsCount + additionalDesignsCount;


		FlashString.Append(customShipsCount);
        FlashString.Append(totalDesignsCount);

        // When the selected blueprint has a suggested upgrade, that upgrade's ID goes along as a
        // second argument.
        if (bpSelected != null && bpSelected.sugestedUpgrade != null )
        {
            CallSWFMethod("LoadBlueprintsData", new object[] { FlashString.ToString(), bpSelected.sugestedUpgrade.ID });
        }
        else
        {
            CallSWFMethod("LoadBlueprintsData", new object[] { FlashString.ToString() });
        }
        // The upgrade-all button is visible whenever either counter is above zero.
        if(upgradeableCustomBlueprintsCount > 0 || upgradeableTemplateBlueprintsCount > 0)
        {
            CallSWFMethod("SetUpgradeAllVisible", new object[] { true });
        }
        else
        {
            CallSWFMethod("SetUpgradeAllVisible", new object[] { false });
        }
        
	}

    /// <summary>
    /// Uses the counters from the last LoadBlueprintsData. With both kinds, a popup offers every
    /// upgradeable blueprint or only the template ones. With only custom ones, a popup confirms
    /// those. With only template ones, they upgrade at once without asking. With neither, nothing
    /// happens. The popup texts use bpSelected's name, so the two popup branches need a selected
    /// blueprint.
    /// </summary>
    public void OnUpgradeAllClicked()
    {
        if(upgradeableCustomBlueprintsCount > 0 && upgradeableTemplateBlueprintsCount > 0)
        {
            // The lists are rebuilt from knownBlueprints with the same filters LoadBlueprintsData
            // used for counting.
            List<ShipBlueprint> allShips = civ.knownBlueprints.FindAll((b) => { return !b.IsObsolete() && b.hull.allowedShipDesign && b.sugestedUpgrade != null; }).ToList();
            List<ShipBlueprint> onlyTemplatesShips = civ.knownBlueprints.FindAll((b) => { return !b.IsObsolete() && b.hull.allowedShipDesign && b.useTemplate && b.sugestedUpgrade != null; }).ToList();
            // Each button carries its blueprint list as the callback parameter, and UpgradeShips
            // receives it as object.
            UIManager.Get().ShowPopup(
                Localization.Get().GetText("FE_USER_SHIP_UPGRADE_BOTH_TITLE"),
                Localization.Format("FE_USER_SHIP_UPGRADE_BOTH_DESCRIPTION", bpSelected.GetName()),
                new ButtonData(Localization.Get().GetText("FE_UPGRADE_ALL_SHIPS"), "AllShips", UpgradeShips, allShips, false),
                new ButtonData(Localization.Get().GetText("FE_UPGRADE_TEMPLATE_SHIPS"), "TemplateShips", UpgradeShips, onlyTemplatesShips, false),
                new ButtonData(Localization.Get().GetText("FE_CANCEL"), "Cancel"));
        }
        else if(upgradeableCustomBlueprintsCount > 0 && upgradeableTemplateBlueprintsCount <= 0)
        {
            List<ShipBlueprint> onlyCustomShips = civ.knownBlueprints.FindAll((b) => { return !b.IsObsolete() && b.hull.allowedShipDesign && !b.useTemplate && b.sugestedUpgrade != null; }).ToList();            
            UIManager.Get().ShowPopup(
                Localization.Get().GetText("FE_USER_SHIP_UPGRADE_CUSTOM_TITLE"),
                Localization.Format("FE_USER_SHIP_UPGRADE_CUSTOM_DESCRIPTION", bpSelected.GetName()),
                new ButtonData(Localization.Get().GetText("FE_UPGRADE_CUSTOM_SHIPS"), "CustomShips", UpgradeShips, onlyCustomShips, false),
                new ButtonData(Localization.Get().GetText("FE_CANCEL"), "Cancel"));
        }
        else if(upgradeableCustomBlueprintsCount <= 0 && upgradeableTemplateBlueprintsCount > 0)
        {
            List<ShipBlueprint> onlyTemplatesShips = civ.knownBlueprints.FindAll((b) => { return !b.IsObsolete() && b.hull.allowedShipDesign && b.useTemplate && b.sugestedUpgrade != null; }).ToList();
            // Template blueprints are upgraded directly, without a confirmation popup.
            UpgradeShips(onlyTemplatesShips);
        }
    }

    /// <summary>
    /// Callback for the upgrade popups and also called directly. It casts the parameter back to a
    /// blueprint list and sends one ActionUpgradeBlueprint per entry. The list refreshes when the
    /// upgrade messages reach OnMessage.
    /// </summary>
    public void UpgradeShips(object param)
    {
        List<ShipBlueprint> bps = param as List<ShipBlueprint>;
        foreach(ShipBlueprint bp in bps)
        {
            Client.Send(new ActionUpgradeBlueprint(civ, bp));
        }
    }

    /// <summary>
    /// change the base blue print when the hull type is changed!
    /// </summary>
    /// <param name="key"></param>
	public void OnShipTypeChange(string key)
	{
        civ = Client.GetUniverse().GetLocalPlayerCivilization();
        // Takes the first default blueprint whose template's hull type key matches. Defaults
        // without a template never match, and First throws if nothing matches.
        ShipBlueprint shipHull = civ.shipBuilder.defaultBlueprints.Where(m => ((m.template != null) ? m.template.shipHullType.key.Equals(key) : false)).First();
        // The panel shows the default itself. FillToggles then replaces bpTemp with another clone
        // found by the same ID.
        bpTemp = shipHull.Clone(false);
        FillBluePrintData(shipHull);
        FillToggles(shipHull.ID);
	}

	/// <summary>
	/// Looks the ID up only when there is no working copy. In edit or new it redraws bpSelected as
	/// already set and ignores bpID. An unknown ID leaves bpSelected null.
	/// </summary>
	public void FillBluePrintData(int bpID)
	{
        civ = Client.GetUniverse().GetLocalPlayerCivilization();
		if (bpTemp == null)
		{
			bpSelected = civ.knownBlueprints.Find(p => p.ID == bpID);
		}
		FillBluePrintData(bpSelected);
	}

    /// <summary>
    /// Sends the cost and size modifiers for the three weapon facings (any, front/rear, sides) as
    /// cost, size pairs. Unlike most fills, the string is passed directly rather than wrapped in an
    /// object array.
    /// </summary>
    public void FillFacingFactors()
    {
        FlashString.Clear();
        FlashString.Append(WeaponSlot.FACING_ANY_COST_MOD);
        FlashString.Append(WeaponSlot.FACING_ANY_SIZE_MOD);
        FlashString.Append(WeaponSlot.FACING_FRONTREAR_COST_MOD);
        FlashString.Append(WeaponSlot.FACING_FRONTREAR_SIZE_MOD);
        FlashString.Append(WeaponSlot.FACING_SIDES_COST_MOD);
        FlashString.Append(WeaponSlot.FACING_SIDES_SIZE_MOD);
        CallSWFMethod("FillFacingFactors", FlashString.ToString());
    }

	/// <summary>
	/// Builds the detail panel for bp: header figures, ship rows, fleet count and scrap total,
	/// weapons, specials, the four core slots, flags, combat rows, slot capacities, model and three
	/// upgrade deltas. The order of appends is the layout the movie reads. The string is sent
	/// before OnShowShip and FillSlots run, because FillSlots clears the shared builder.
	/// </summary>
	public void FillBluePrintData(ShipBlueprint bp)
	{
        civ = Client.GetUniverse().GetLocalPlayerCivilization();

        // Upgrade deltas and markers appear only when bp has a suggested upgrade, and most of them
        // only in view state.
        bool showingNextStats = false;
        if(bp.sugestedUpgrade != null)
        {
            showingNextStats = true;
        }

		FlashString.Clear();
		FlashString.Append(bp.ID);
		FlashString.Append(bp.GetName(true));
		FlashString.Append(bp.GetIcon(civ.race.filename, "holographic"));
		FlashString.Append(string.Empty);//flags here
		FlashString.Append(bp.GetProductionCost(Client.GetUniverse()));
		FlashString.Append(bp.GetSupportCost());
		// Space values use the 0.## format, so 12.345 becomes 12.35 and 12.0 becomes 12.
		FlashString.Append(bp.GetHullTotalSpace(civ).ToString("0.##"));
        string US1 = bp.GetUsedSpace().ToString("0.##");
        FlashString.Append(US1);
        FlashString.Append(bp.GetAttackRating());
        FlashString.Append(bp.GetDefenseRating());
        FlashString.PushStruct();
        FillShipRows(bp);
        FlashString.PopStruct();
        // The ship count is summed over every fleet for bpSelected, while the scrap total
        // multiplies it by bp's own scrap value.
        int count = 0;
        foreach (var fle in civ.fleets)
        {
            count += fle.GetShipsCountByBlueprint(bpSelected);
        }
        FlashString.Append(count);
        FlashString.Append(count * bp.GetScrapValue());
		FlashString.Append(bp.hull.key);

		// Weapons go as a struct of weapon structs. With none fitted, the weapon slot key string
		// is sent instead. A single weapon gets the same empty padding as the specials below.
		if (bp.weapons.Count > 0)
		{
			FlashString.PushStruct();
			fillWeapons(bp);
			if (bp.weapons.Count == 1)
			{
				FlashString.Append(string.Empty);
			}
			FlashString.PopStruct();
		}
		else
		{
			FlashString.Append("shipslot_weapon");
		}

		if (bp.specials.Count > 0)
		{
			FlashString.PushStruct();
			for (int i = 0; i < bp.specials.Count; i++)
			{
				ShipModule sp = bp.specials[i];
				this.fillShipModule(sp, bp, string.Empty, i);
			}
			if (bp.specials.Count == 1)
			{
				FlashString.Append(string.Empty); // padding so a single element is still sent as an array
			}
			FlashString.PopStruct();
		}
		else
		{
			FlashString.Append("shipslot_special");
		}

		// Each core slot sends one of three things: the module struct when one is fitted, an empty
		// string when it is empty but a non-civilian module for that slot is known, or the slot
		// key when the civilization has none to offer.
		if (bp.armor != null)
		{
			fillShipModule(bp.armor, bp, "FE_ARMOR", -1);
		}
		else if (isModuleAvailableForSlot("shipslot_armor")) // for the old bp that did not have the cores
		{
			FlashString.Append(string.Empty);
		}
		else
		{
			FlashString.Append("shipslot_armor");
		}
		if (bp.engine != null)
		{
			fillShipModule(bp.engine, bp, "FE_DRIVE", -1);
		}
		else if (isModuleAvailableForSlot("shipslot_drive"))
		{
			FlashString.Append(string.Empty);
		}
		else
		{
			FlashString.Append("shipslot_drive");
		}
		if (bp.shield != null)
		{
			fillShipModule(bp.shield, bp, "FE_SHIELD", -1);
		}
        else if (isModuleAvailableForSlot("shipslot_shield"))
		{
			FlashString.Append(string.Empty);
		}
		else
		{
			FlashString.Append("shipslot_shield");
		}
		if (bp.computer != null)
		{
			fillShipModule(bp.computer, bp, "FE_COMPUTER", -1);
		}
        else if (isModuleAvailableForSlot("shipslot_computer"))
		{
			FlashString.Append(string.Empty);
		}
		else
		{
			FlashString.Append("shipslot_computer");
		}
		FlashString.Append(string.Empty);
        FlashString.Append(bp.isNew);
        FlashString.Append((bp.sugestedUpgrade == null) ? false : true);
        FlashString.Append(bp.hull.flagType);
        FlashString.Append(bp.hull.GetName());
        FlashString.PushStruct();
        FillCombatRows(bp);
        FlashString.PopStruct();
        Universe universe = Client.GetUniverse();
        FlashString.Append(bp.hull.specialSlots);
        FlashString.Append(bp.hull.weaponSlots);
        FlashString.Append(bp.model);
		// Each delta is upgrade minus current, sent only when non-zero; attack 12 now and 15 after
		// the upgrade sends 3, and equal values send an empty string. The && chain stops before
		// reading sugestedUpgrade when it is null.
		FlashString.Append(showingNextStats &&
			state == VIEW_STATE &&
			bp.sugestedUpgrade.GetAttackRating() - bp.GetAttackRating() != 0 ?
			(bp.sugestedUpgrade.GetAttackRating() - bp.GetAttackRating()).ToString("0.##") : string.Empty);
        FlashString.Append(showingNextStats &&
			state == VIEW_STATE &&
			bp.sugestedUpgrade.GetDefenseRating() - bp.GetDefenseRating() != 0 ?
			(bp.sugestedUpgrade.GetDefenseRating() - bp.GetDefenseRating()).ToString("0.##") : string.Empty);
        FlashString.Append(showingNextStats &&
			state == VIEW_STATE &&
			bp.sugestedUpgrade.GetProductionCost(universe) - bp.GetProductionCost(universe) != 0 ?
			(bp.sugestedUpgrade.GetProductionCost(universe) - bp.GetProductionCost(universe)).ToString("0.##") : string.Empty);
		// Remembered so that a cancelled edit can put the decal back.
		if (state == VIEW_STATE)
			currentDecalIdx = bp.decalIdx;
		// Must be sent before OnShowShip and FillSlots, because FillSlots clears FlashString.
		CallSWFMethod("FillBluePrintData", new object[] { FlashString.ToString() });
		OnShowShip(bp.hull.key, bp.modelIdx, bp.decalIdx);
		FillSlots(bp);
	}

	/// <summary>
	/// Appends one struct per survivability row: label, value, delta or empty, and localized
	/// tooltip text. Edit and new always send all five rows with no delta. View drops the shield
	/// rows when no shield is fitted and the upgrade does not change them. Popup state sends no
	/// rows.
	/// </summary>
	private void FillShipRows(ShipBlueprint bp)
	{
        bool showingNextStats = false;
        if (bp.sugestedUpgrade != null)
        {
            showingNextStats = true;
        }
		if (state == EDIT_STATE || state == NEW_STATE)
		{
			FlashString.PushStruct();
			FlashString.Append(Localization.Get().GetText("FE_TOTAL_HULL_POINTS"));
			FlashString.Append(bp.GetTotalHull());
			FlashString.Append(string.Empty);
            FlashString.Append(Localization.Get().GetText("ID_TOTAL_HULL_POINTS"));
			FlashString.PopStruct();
			FlashString.PushStruct();
			FlashString.Append(Localization.Get().GetText("FE_ARMOR_RESILIENCE"));
			FlashString.Append(bp.GetArmorResilience());
			FlashString.Append(string.Empty);
            FlashString.Append(Localization.Get().GetText("ID_ARMOR_RESILIENCE"));
			FlashString.PopStruct();
			FlashString.PushStruct();
			FlashString.Append(Localization.Get().GetText("FE_TOTAL_SHIELD_POINTS"));
			FlashString.Append(bp.GetShieldStrength());
			FlashString.Append(string.Empty);
            FlashString.Append(Localization.Get().GetText("ID_TOTAL_SHIELD_POINTS"));
			FlashString.PopStruct();
			FlashString.PushStruct();
			FlashString.Append(Localization.Get().GetText("FE_SHIELD_ABSORPTION"));
			FlashString.Append(bp.GetShieldDamageReduction());
			FlashString.Append(string.Empty);
            FlashString.Append(Localization.Get().GetText("ID_SHIELD_ABSORPTION"));
			FlashString.PopStruct();
			FlashString.PushStruct();
			FlashString.Append(Localization.Get().GetText("FE_TRAVEL_SPEED_DOTS"));
			// Travel speed reads 0 when no engine is fitted.
			FlashString.Append((bp.engine != null) ? bp.GetTravelSpeed() : 0);
			FlashString.Append(string.Empty);
            FlashString.Append(Localization.Get().GetText("ID_TRAVEL_SPEED_DOTS"));
			FlashString.PopStruct();
		}
		else if (state == VIEW_STATE)
		{
			FlashString.PushStruct();
			FlashString.Append(Localization.Get().GetText("FE_TOTAL_HULL_POINTS"));
			FlashString.Append(bp.GetTotalHull());
			if (showingNextStats && bp.GetTotalHull() != bp.sugestedUpgrade.GetTotalHull())
			{
				FlashString.Append(bp.sugestedUpgrade.GetTotalHull() - bp.GetTotalHull());
			}
			else
			{
				FlashString.Append(string.Empty);
			}
            FlashString.Append(Localization.Get().GetText("ID_TOTAL_HULL_POINTS"));
			FlashString.PopStruct();
			FlashString.PushStruct();
			FlashString.Append(Localization.Get().GetText("FE_ARMOR_RESILIENCE"));
			FlashString.Append(bp.GetArmorResilience());
			if (showingNextStats && bp.GetArmorResilience() != bp.sugestedUpgrade.GetArmorResilience())
			{
				FlashString.Append(bp.sugestedUpgrade.GetArmorResilience() - bp.GetArmorResilience());
			}
			else
			{
				FlashString.Append(string.Empty);
			}
            FlashString.Append(Localization.Get().GetText("ID_ARMOR_RESILIENCE"));
			FlashString.PopStruct();
			// A shield row with no shield fitted is still shown when the upgrade changes the
			// value, with "0" as the current value and the upgrade's difference as the delta.
			if (bp.shield != null || (showingNextStats && bp.GetShieldStrength() != bp.sugestedUpgrade.GetShieldStrength()))
			{
				FlashString.PushStruct();
				FlashString.Append(Localization.Get().GetText("FE_TOTAL_SHIELD_POINTS"));
				if (bp.shield != null)
				{
					FlashString.Append(bp.GetShieldStrength());
					if (showingNextStats && bp.sugestedUpgrade != null && bp.GetShieldStrength() != bp.sugestedUpgrade.GetShieldStrength())
					{
						FlashString.Append(bp.sugestedUpgrade.GetShieldStrength() - bp.GetShieldStrength());
					}
					else
					{
						FlashString.Append(string.Empty);
					}
				}
				else
				{
					FlashString.Append("0");
					if (showingNextStats && bp.sugestedUpgrade != null && bp.GetShieldStrength() != bp.sugestedUpgrade.GetShieldStrength())
					{
						FlashString.Append(bp.sugestedUpgrade.GetShieldStrength() - bp.GetShieldStrength());
					}
					else
					{
						FlashString.Append(string.Empty);
					}
				}
                FlashString.Append(Localization.Get().GetText("ID_TOTAL_SHIELD_POINTS"));
				FlashString.PopStruct();
			}
			if (bp.shield != null || (showingNextStats && bp.GetShieldDamageReduction() != bp.sugestedUpgrade.GetShieldDamageReduction()))
			{
				FlashString.PushStruct();
				FlashString.Append(Localization.Get().GetText("FE_SHIELD_ABSORPTION"));
				if (bp.shield != null)
				{
					FlashString.Append(bp.GetShieldDamageReduction());
					if (showingNextStats && bp.sugestedUpgrade != null && bp.GetShieldDamageReduction() != bp.sugestedUpgrade.GetShieldDamageReduction())
					{
						FlashString.Append(bp.sugestedUpgrade.GetShieldDamageReduction() - bp.GetShieldDamageReduction());
					}
					else
					{
						FlashString.Append(string.Empty);
					}
				}
				else
				{
					FlashString.Append("0");
					if (showingNextStats && bp.sugestedUpgrade != null && bp.GetShieldDamageReduction() != bp.sugestedUpgrade.GetShieldDamageReduction())
					{
						FlashString.Append(bp.sugestedUpgrade.GetShieldDamageReduction() - bp.GetShieldDamageReduction());
					}
					else
					{
						FlashString.Append(string.Empty);
					}
				}
                FlashString.Append(Localization.Get().GetText("ID_SHIELD_ABSORPTION"));
				FlashString.PopStruct();
			}
			FlashString.PushStruct();
			FlashString.Append(Localization.Get().GetText("FE_TRAVEL_SPEED_DOTS"));
			FlashString.Append((bp.engine != null) ? bp.GetTravelSpeed() : 0);
			// The speed delta is shown only when an engine is fitted.
			if (showingNextStats && bp.engine != null && bp.GetTravelSpeed() != bp.sugestedUpgrade.GetTravelSpeed())
			{
				FlashString.Append(bp.sugestedUpgrade.GetTravelSpeed() - bp.GetTravelSpeed());
			}
			else
			{
				FlashString.Append(string.Empty);
			}
            FlashString.Append(Localization.Get().GetText("ID_TRAVEL_SPEED_DOTS"));
			FlashString.PopStruct();
		}
	}

	/// <summary>
	/// Same row format as FillShipRows, for seven combat stats. In view, a row is sent only when
	/// its value is positive or differs from the suggested upgrade, so an unarmed ship may send few
	/// rows. Point defense effectiveness is measured against the fixed dummy missile constants from
	/// ShipBlueprint.
	/// </summary>
	private void FillCombatRows(ShipBlueprint bp)
	{
        bool showingNextStats = false;
        if (bp.sugestedUpgrade != null)
        {
            showingNextStats = true;
        }
		if (state == EDIT_STATE || state == NEW_STATE)
		{
			FlashString.PushStruct();
			FlashString.Append(Localization.Get().GetText("FE_COMBAT_SPEED"));
			FlashString.Append(bp.GetCombatSpeed());
			FlashString.Append(string.Empty);
            FlashString.Append(Localization.Get().GetText("ID_COMBAT_SPEED"));
			FlashString.PopStruct();
			FlashString.PushStruct();
			FlashString.Append(Localization.Get().GetText("FE_AVERAGE_DAMAGE"));
			FlashString.Append(bp.GetAverageWeaponDamage());
			FlashString.Append(string.Empty);
            FlashString.Append(Localization.Get().GetText("ID_AVERAGE_DAMAGE"));
			FlashString.PopStruct();
			FlashString.PushStruct();
			FlashString.Append(Localization.Get().GetText("FE_BEAM_ATTACK"));
			FlashString.Append(bp.GetBeamAttack());
			FlashString.Append(string.Empty);
            FlashString.Append(Localization.Get().GetText("ID_BEAM_ATTACK"));
			FlashString.PopStruct();
			FlashString.PushStruct();
			FlashString.Append(Localization.Get().GetText("FE_BEAM_DEFENSE"));
			FlashString.Append(bp.GetBeamDefense());
			FlashString.Append(string.Empty);
            FlashString.Append(Localization.Get().GetText("ID_BEAM_DEFENSE"));
			FlashString.PopStruct();
			FlashString.PushStruct();
			FlashString.Append(Localization.Get().GetText("FE_MISSILE_DEFENSE"));
			FlashString.Append(bp.GetMissileDefense());
			FlashString.Append(string.Empty);
            FlashString.Append(Localization.Get().GetText("ID_MISSILE_DEFENSE"));
			FlashString.PopStruct();
			FlashString.PushStruct();
			FlashString.Append(Localization.Get().GetText("FE_PD_EFFECTIVENESS"));
			FlashString.Append(bp.GetPointDefenseEffectiveness(ShipBlueprint.SHIP_DUMMY_MISSILE_BEAM_DEFENSE, ShipBlueprint.SHIP_DUMMY_MISSILE_HP));
			FlashString.Append(string.Empty);
            FlashString.Append(Localization.Get().GetText("ID_PD_EFFECTIVENESS"));
			FlashString.PopStruct();
			FlashString.PushStruct();
			FlashString.Append(Localization.Get().GetText("FE_PAYLOAD_VALUE"));
			FlashString.Append(bp.GetPayloadValue());
			FlashString.Append(string.Empty);
            FlashString.Append(Localization.Get().GetText("ID_PAYLOAD_VALUE"));
			FlashString.PopStruct();
		}
		else if (state == VIEW_STATE)
		{
			// Combat speed 0 with an upgrade giving 2 still sends a row, with value 0 and delta 2.
			if (bp.GetCombatSpeed() > 0 || (showingNextStats && bp.GetCombatSpeed() != bp.sugestedUpgrade.GetCombatSpeed()))
			{
				FlashString.PushStruct();
				FlashString.Append(Localization.Get().GetText("FE_COMBAT_SPEED"));
				FlashString.Append(bp.GetCombatSpeed());
				if (showingNextStats && bp.GetCombatSpeed() != bp.sugestedUpgrade.GetCombatSpeed())
				{
					FlashString.Append(bp.sugestedUpgrade.GetCombatSpeed() - bp.GetCombatSpeed());
				}
				else
				{
					FlashString.Append(string.Empty);
				}
                FlashString.Append(Localization.Get().GetText("ID_COMBAT_SPEED"));
				FlashString.PopStruct();
			}
			if (bp.GetAverageWeaponDamage() > 0 || (showingNextStats && bp.GetAverageWeaponDamage() != bp.sugestedUpgrade.GetAverageWeaponDamage()))
			{
				FlashString.PushStruct();
				FlashString.Append(Localization.Get().GetText("FE_AVERAGE_DAMAGE"));
				FlashString.Append(bp.GetAverageWeaponDamage());
				if (showingNextStats && bp.GetAverageWeaponDamage() != bp.sugestedUpgrade.GetAverageWeaponDamage())
				{
					FlashString.Append(bp.sugestedUpgrade.GetAverageWeaponDamage() - bp.GetAverageWeaponDamage());
				}
				else
				{
					FlashString.Append(string.Empty);
				}
                FlashString.Append(Localization.Get().GetText("ID_AVERAGE_DAMAGE"));
				FlashString.PopStruct();
			}
			if (bp.GetBeamAttack() > 0 || (showingNextStats && bp.GetBeamAttack() != bp.sugestedUpgrade.GetBeamAttack()))
			{
				FlashString.PushStruct();
				FlashString.Append(Localization.Get().GetText("FE_BEAM_ATTACK"));
				FlashString.Append(bp.GetBeamAttack());
				if (showingNextStats && bp.GetBeamAttack() != bp.sugestedUpgrade.GetBeamAttack())
				{
					FlashString.Append(bp.sugestedUpgrade.GetBeamAttack() - bp.GetBeamAttack());
				}
				else
				{
					FlashString.Append(string.Empty);
				}
                FlashString.Append(Localization.Get().GetText("ID_BEAM_ATTACK"));
				FlashString.PopStruct();
			}
			if (bp.GetBeamDefense() > 0 || (showingNextStats && bp.GetBeamDefense() != bp.sugestedUpgrade.GetBeamDefense()))
			{
				FlashString.PushStruct();
				FlashString.Append(Localization.Get().GetText("FE_BEAM_DEFENSE"));
				FlashString.Append(bp.GetBeamDefense());
				if (showingNextStats && bp.GetBeamDefense() != bp.sugestedUpgrade.GetBeamDefense())
				{
					FlashString.Append(bp.sugestedUpgrade.GetBeamDefense() - bp.GetBeamDefense());
				}
				else
				{
					FlashString.Append(string.Empty);
				}
                FlashString.Append(Localization.Get().GetText("ID_BEAM_DEFENSE"));
				FlashString.PopStruct();
			}
			if (bp.GetMissileDefense() > 0 || (showingNextStats && bp.GetMissileDefense() != bp.sugestedUpgrade.GetMissileDefense()))
			{
				FlashString.PushStruct();
				FlashString.Append(Localization.Get().GetText("FE_MISSILE_DEFENSE"));
				FlashString.Append(bp.GetMissileDefense());
				if (showingNextStats && bp.GetMissileDefense() != bp.sugestedUpgrade.GetMissileDefense())
				{
					FlashString.Append(bp.sugestedUpgrade.GetMissileDefense() - bp.GetMissileDefense());
				}
				else
				{
					FlashString.Append(string.Empty);
				}
                FlashString.Append(Localization.Get().GetText("ID_MISSILE_DEFENSE"));
				FlashString.PopStruct();
			}
			if (bp.GetPointDefenseEffectiveness(ShipBlueprint.SHIP_DUMMY_MISSILE_BEAM_DEFENSE, ShipBlueprint.SHIP_DUMMY_MISSILE_HP) > 0 || (showingNextStats && bp.GetPointDefenseEffectiveness(ShipBlueprint.SHIP_DUMMY_MISSILE_BEAM_DEFENSE, ShipBlueprint.SHIP_DUMMY_MISSILE_HP) != bp.sugestedUpgrade.GetPointDefenseEffectiveness(ShipBlueprint.SHIP_DUMMY_MISSILE_BEAM_DEFENSE, ShipBlueprint.SHIP_DUMMY_MISSILE_HP)))
			{
				FlashString.PushStruct();
				FlashString.Append(Localization.Get().GetText("FE_PD_EFFECTIVENESS"));
				FlashString.Append(bp.GetPointDefenseEffectiveness(ShipBlueprint.SHIP_DUMMY_MISSILE_BEAM_DEFENSE, ShipBlueprint.SHIP_DUMMY_MISSILE_HP));
				if (showingNextStats && bp.GetPointDefenseEffectiveness(ShipBlueprint.SHIP_DUMMY_MISSILE_BEAM_DEFENSE, ShipBlueprint.SHIP_DUMMY_MISSILE_HP) != bp.sugestedUpgrade.GetPointDefenseEffectiveness(ShipBlueprint.SHIP_DUMMY_MISSILE_BEAM_DEFENSE, ShipBlueprint.SHIP_DUMMY_MISSILE_HP))
				{
					FlashString.Append(bp.sugestedUpgrade.GetPointDefenseEffectiveness(ShipBlueprint.SHIP_DUMMY_MISSILE_BEAM_DEFENSE, ShipBlueprint.SHIP_DUMMY_MISSILE_HP) - bp.GetPointDefenseEffectiveness(ShipBlueprint.SHIP_DUMMY_MISSILE_BEAM_DEFENSE, ShipBlueprint.SHIP_DUMMY_MISSILE_HP));
				}
				else
				{
					FlashString.Append(string.Empty);
				}
                FlashString.Append(Localization.Get().GetText("ID_PD_EFFECTIVENESS"));
				FlashString.PopStruct();
			}
			if (bp.GetPayloadValue() > 0 || (showingNextStats && bp.GetPayloadValue() != bp.sugestedUpgrade.GetPayloadValue()))
			{
				FlashString.PushStruct();
				FlashString.Append(Localization.Get().GetText("FE_PAYLOAD_VALUE"));
				FlashString.Append(bp.GetPayloadValue());
				if (showingNextStats && bp.GetPayloadValue() != bp.sugestedUpgrade.GetPayloadValue())
				{
					FlashString.Append(bp.sugestedUpgrade.GetPayloadValue() - bp.GetPayloadValue());
				}
				else
				{
					FlashString.Append(string.Empty);
				}
                FlashString.Append(Localization.Get().GetText("ID_PAYLOAD_VALUE"));
				FlashString.PopStruct();
			}
		}
	}


	/// <summary>
	/// Sends the slot grid: the core slots in the order drive, armor, computer, shield, then one
	/// struct per hull special slot and per hull weapon slot, empty ones included. Each slot
	/// carries its key and icon and a changed flag. In view with an upgrade it also carries the
	/// upgrade's key and icon, so the grid can mark what the upgrade alters. The method clears
	/// FlashString itself.
	/// </summary>
	public void FillSlots(ShipBlueprint bp)
	{
		FlashString.Clear();
        civ = Client.GetUniverse().GetLocalPlayerCivilization();
        bool showingNextStats = (bp.sugestedUpgrade == null) ? false : true;
		FlashString.PushStruct(); //coreslots
		FlashString.PushStruct();
		FlashString.Append((bp.engine == null) ? string.Empty : bp.engine.key);
		FlashString.Append((bp.engine == null) ? string.Empty : bp.engine.GetIcon());
		// The changed flag is true only in view with an upgrade that fits a module here, when the
		// slot is either empty or holds a different key. Every other case, including edit, sends
		// false.
		FlashString.Append((showingNextStats && state == VIEW_STATE && bp.engine == null) ||
			(showingNextStats && state == VIEW_STATE && bp.engine != null && bp.sugestedUpgrade.engine != null && bp.engine.key != bp.sugestedUpgrade.engine.key) ?
			(showingNextStats && bp.sugestedUpgrade.engine != null) : false);
		FlashString.Append(state == VIEW_STATE && (showingNextStats && bp.sugestedUpgrade.engine != null) ?
			bp.sugestedUpgrade.engine.key : string.Empty);
		FlashString.Append(state == VIEW_STATE && (showingNextStats && bp.sugestedUpgrade.engine != null) ?
			bp.sugestedUpgrade.engine.GetIcon() : string.Empty);
		FlashString.PopStruct();
		FlashString.PushStruct();
		FlashString.Append((bp.armor == null) ? string.Empty : bp.armor.key);
		FlashString.Append((bp.armor == null) ? string.Empty : bp.armor.GetIcon());
		FlashString.Append((showingNextStats && state == VIEW_STATE && bp.armor == null) ||
			(showingNextStats && state == VIEW_STATE && bp.armor != null && bp.sugestedUpgrade.armor != null && bp.armor.key != bp.sugestedUpgrade.armor.key) ?
			(showingNextStats && bp.sugestedUpgrade.armor != null) : false);
		FlashString.Append(state == VIEW_STATE && (showingNextStats && bp.sugestedUpgrade.armor != null) ?
			bp.sugestedUpgrade.armor.key : string.Empty);
		FlashString.Append(state == VIEW_STATE && (showingNextStats && bp.sugestedUpgrade.armor != null) ?
			bp.sugestedUpgrade.armor.GetIcon() : string.Empty);
		FlashString.PopStruct();
		FlashString.PushStruct();
		FlashString.Append((bp.computer == null) ? string.Empty : bp.computer.key);
		FlashString.Append((bp.computer == null) ? string.Empty : bp.computer.GetIcon());
		FlashString.Append((showingNextStats && state == VIEW_STATE && bp.computer == null) ||
			(showingNextStats && state == VIEW_STATE && bp.computer != null && bp.sugestedUpgrade.computer != null && bp.computer.key != bp.sugestedUpgrade.computer.key) ?
			(showingNextStats && bp.sugestedUpgrade.computer != null) : false);
		FlashString.Append(state == VIEW_STATE && (showingNextStats && bp.sugestedUpgrade.computer != null) ?
			bp.sugestedUpgrade.computer.key : string.Empty);
		FlashString.Append(state == VIEW_STATE && (showingNextStats && bp.sugestedUpgrade.computer != null) ?
			bp.sugestedUpgrade.computer.GetIcon() : string.Empty);
		FlashString.PopStruct();
		FlashString.PushStruct();
		FlashString.Append((bp.shield == null) ? string.Empty : bp.shield.key);
		FlashString.Append((bp.shield == null) ? string.Empty : bp.shield.GetIcon());
		FlashString.Append((showingNextStats && state == VIEW_STATE && bp.shield == null) ||
			(showingNextStats && state == VIEW_STATE && bp.shield != null && bp.sugestedUpgrade.shield != null && bp.shield.key != bp.sugestedUpgrade.shield.key) ?
			(showingNextStats && bp.sugestedUpgrade.shield != null) : false);
		FlashString.Append(state == VIEW_STATE && (showingNextStats && bp.sugestedUpgrade.shield != null) ?
			bp.sugestedUpgrade.shield.key : string.Empty);
		FlashString.Append(state == VIEW_STATE && (showingNextStats && bp.sugestedUpgrade.shield != null) ?
			bp.sugestedUpgrade.shield.GetIcon() : string.Empty);
		FlashString.PopStruct();
		FlashString.PopStruct();
		FlashString.PushStruct(); //specilaslots
		// Loops over the hull's special slot count, not over the fitted list, so empty slots
		// appear as well; ElementAtOrDefault gives null past the end.
		for (int i = 0; i < bp.hull.specialSlots; i++)
		{
			ShipModule sp = bp.specials.ElementAtOrDefault(i);
			FlashString.PushStruct();
			FlashString.Append((sp != null) ? sp.key : string.Empty);
			FlashString.Append((sp != null) ? sp.GetIcon() : string.Empty);
			// In view with an upgrade, true is appended when the upgrade fills an empty slot,
			// empties a filled one, or swaps in a different key.
			if (state == VIEW_STATE && showingNextStats)
			{
				if (bp.specials.ElementAtOrDefault(i) == null && bp.sugestedUpgrade.specials.ElementAtOrDefault(i) != null)
				{
					FlashString.Append(true);
				}
				if (bp.specials.ElementAtOrDefault(i) != null && bp.sugestedUpgrade.specials.ElementAtOrDefault(i) == null)
				{
					FlashString.Append(true);
				}
				if (bp.specials.ElementAtOrDefault(i) != null && bp.sugestedUpgrade.specials.ElementAtOrDefault(i) != null
					&& bp.sugestedUpgrade.specials.ElementAtOrDefault(i).key != bp.specials.ElementAtOrDefault(i).key)
				{
					FlashString.Append(true);
				}
			}
			else
			{
				FlashString.Append(false);
			}
			FlashString.Append((state == VIEW_STATE && showingNextStats && bp.sugestedUpgrade.specials.ElementAtOrDefault(i) != null) ?
				bp.sugestedUpgrade.specials.ElementAtOrDefault(i).key : string.Empty);
			FlashString.Append((state == VIEW_STATE && showingNextStats && bp.sugestedUpgrade.specials.ElementAtOrDefault(i) != null) ?
				bp.sugestedUpgrade.specials.ElementAtOrDefault(i).GetIcon() : string.Empty);

			FlashString.PopStruct();
		}
		FlashString.PopStruct();
		FlashString.PushStruct(); //weaponslots
		// Weapon slots follow the same pattern, again bounded by the hull's slot count.
		for (int i = 0; i < bp.hull.weaponSlots; i++)
		{
			WeaponSlot ws = bp.weapons.ElementAtOrDefault(i);
			FlashString.PushStruct();
			FlashString.Append((ws != null) ? ws.module.key : string.Empty);
			FlashString.Append((ws != null) ? ws.module.GetIcon() : string.Empty);
			// Count as text, e.g. x3.
			FlashString.Append((ws != null) ? ("x" + ws.count) : string.Empty);
			FlashString.PushStruct();
            if(ws != null)
            {
                foreach (ShipModuleModType mdf in ws.enabledMods)
                {
                    FlashString.Append(mdf.key);
                }
            }
			FlashString.Append(string.Empty);
			FlashString.PopStruct();
			if (state == VIEW_STATE && showingNextStats)
			{
				if (bp.weapons.ElementAtOrDefault(i) == null && bp.sugestedUpgrade.weapons.ElementAtOrDefault(i) != null)
				{
					FlashString.Append(true);
				}
				if (bp.weapons.ElementAtOrDefault(i) != null && bp.sugestedUpgrade.weapons.ElementAtOrDefault(i) == null)
				{
					FlashString.Append(true);
				}
				if (bp.weapons.ElementAtOrDefault(i) != null && bp.sugestedUpgrade.weapons.ElementAtOrDefault(i) != null)
				{
					// A fitted weapon counts as changed when the module key or count differs, or
					// when the upgrade has an enabled modifier that is not in the current list.
					if (bp.sugestedUpgrade.weapons.ElementAtOrDefault(i).module.key != bp.weapons.ElementAtOrDefault(i).module.key ||
						bp.sugestedUpgrade.weapons.ElementAtOrDefault(i).count != bp.weapons.ElementAtOrDefault(i).count ||
						bp.sugestedUpgrade.weapons.ElementAtOrDefault(i).enabledMods.Except(bp.weapons.ElementAtOrDefault(i).enabledMods).ToList().Count > 0)
					{
						FlashString.Append(true);
					}
				}
			}
			else
			{
				FlashString.Append(false);
			}
			FlashString.Append((state == VIEW_STATE && showingNextStats && bp.sugestedUpgrade.weapons.ElementAtOrDefault(i) != null) ?
				bp.sugestedUpgrade.weapons.ElementAtOrDefault(i).module.key : string.Empty);
			FlashString.Append((state == VIEW_STATE && showingNextStats && bp.sugestedUpgrade.weapons.ElementAtOrDefault(i) != null) ?
				bp.sugestedUpgrade.weapons.ElementAtOrDefault(i).module.GetIcon() : string.Empty);
			FlashString.Append((state == VIEW_STATE && showingNextStats && bp.sugestedUpgrade.weapons.ElementAtOrDefault(i) != null) ?
				                   "x" + bp.sugestedUpgrade.weapons.ElementAtOrDefault(i).count : string.Empty);
			// The upgrade's modifier list is appended only when the upgrade has a weapon in this
			// slot.
			if (state == VIEW_STATE && showingNextStats && bp.sugestedUpgrade.weapons.ElementAtOrDefault(i) != null)
			{
				FlashString.PushStruct();
                if (ws != null)
                {
                    foreach (ShipModuleModType mdf in bp.sugestedUpgrade.weapons.ElementAtOrDefault(i).enabledMods)
                    {
                        FlashString.Append(mdf.key);
                    }
                }
				FlashString.Append(string.Empty);
				FlashString.PopStruct();
			}
			FlashString.PopStruct();
		}
		FlashString.PopStruct();
		CallSWFMethod("FillSlots", new object[] { FlashString.ToString() });
	}

	/// <summary>
	/// Labels are FE_ plus each Filter name, such as FE_EnergyBeams, sent in enum order so that
	/// positions match the Filter values.
	/// </summary>
	public void FillFilters()
	{
		FlashString.Clear();
		FlashString.Append(Localization.Get().GetText("FE_" + Filter.All.ToString()));
		FlashString.Append(Localization.Get().GetText("FE_" + Filter.New.ToString()));
		FlashString.Append(Localization.Get().GetText("FE_" + Filter.CoreSystems.ToString()));
		FlashString.Append(Localization.Get().GetText("FE_" + Filter.Drive.ToString()));
		FlashString.Append(Localization.Get().GetText("FE_" + Filter.Armor.ToString()));
		FlashString.Append(Localization.Get().GetText("FE_" + Filter.Shield.ToString()));
		FlashString.Append(Localization.Get().GetText("FE_" + Filter.Computer.ToString()));
		FlashString.Append(Localization.Get().GetText("FE_" + Filter.WeaponSystems.ToString()));
		FlashString.Append(Localization.Get().GetText("FE_" + Filter.EnergyCannons.ToString()));
		FlashString.Append(Localization.Get().GetText("FE_" + Filter.EnergyBeams.ToString()));
		FlashString.Append(Localization.Get().GetText("FE_" + Filter.Missiles.ToString()));
		FlashString.Append(Localization.Get().GetText("FE_" + Filter.Torpedoes.ToString()));
		FlashString.Append(Localization.Get().GetText("FE_" + Filter.SpecialSystems.ToString()));
		CallSWFMethod("FillFilters", new object[] { FlashString.ToString() });
	}

	/// <summary>
	/// Movie entry point when a slot is clicked. It records the slot, chooses the filter and popup
	/// title for the zone, finds the module already in that slot of bpTemp, opens the chooser
	/// through FillModules, and shows details when the slot holds a module. It reads bpTemp, so it
	/// is used in edit or new.
	/// </summary>
	public void OnSlotClicked(int slotIndex, string moduleKey = "", int dropZone = -1)
	{
		currentSlotIndex = slotIndex;
		currentModuleKey = moduleKey;
		smTemp = null;
		bool coreSystemSlot0 = false;
		bool coreSystemSlot1 = false;
		bool coreSystemSlot2 = false;
		bool coreSystemSlot3 = false;
		bool specialSlot = false;
		bool weaponSlot = false;
		string slotTitle = string.Empty;
		int filter = 0;
		// The slot, key and cleared smTemp are already recorded when this early return happens.
		if (dropZone == (int)DropZone.Clear)
		{
			Debug.Log("DropZone Invalid: " + dropZone);
			return;
		}
		// In the core zone, an index other than 0 to 3 matches no core slot, and neither does the
		// Ship zone. Both end with filter All and an empty title.
		coreSystemSlot0 = dropZone == (int)DropZone.CoreSystems && slotIndex == 0;
		coreSystemSlot1 = dropZone == (int)DropZone.CoreSystems && slotIndex == 1;
		coreSystemSlot2 = dropZone == (int)DropZone.CoreSystems && slotIndex == 2;
		coreSystemSlot3 = dropZone == (int)DropZone.CoreSystems && slotIndex == 3;
		specialSlot = dropZone == (int)DropZone.Specials;
		weaponSlot = dropZone == (int)DropZone.Weapons;
		if (coreSystemSlot0)
		{
			filter = (int)Filter.Drive;
			slotTitle = "shipslot_drive";
		}
		else if (coreSystemSlot1)
		{
			filter = (int)Filter.Armor;
			slotTitle = "shipslot_armor";
		}
		else if (coreSystemSlot3)
		{
			filter = (int)Filter.Shield;
			slotTitle = "shipslot_shield";
		}
		else if (coreSystemSlot2)
		{
			filter = (int)Filter.Computer;
			slotTitle = "shipslot_computer";
		}
		else if (weaponSlot)
		{
			filter = (int)Filter.WeaponSystems;
			slotTitle = "shipslot_weapon";
		}
		else if (specialSlot)
		{
			filter = (int)Filter.SpecialSystems;
			slotTitle = "shipslot_special";
		}
		// smTemp is set before FillModules so IsSpecialCategoryFilled can exempt the module being
		// replaced.
		if (coreSystemSlot0 && bpTemp.engine != null)
		{
			smTemp = bpTemp.engine;
		}
		else if (coreSystemSlot1 && bpTemp.armor != null)
		{
			smTemp = bpTemp.armor;
		}
		else if (coreSystemSlot2 && bpTemp.computer != null)
		{
			smTemp = bpTemp.computer;
		}
		else if (coreSystemSlot3 && bpTemp.shield != null)
		{
			smTemp = bpTemp.shield;
		}
		else if (specialSlot && bpTemp.specials.ElementAtOrDefault(slotIndex) != null)
		{
			smTemp = bpTemp.specials.ElementAtOrDefault(slotIndex);
		}
		else if (weaponSlot && bpTemp.weapons.ElementAtOrDefault(slotIndex) != null)
		{
			smTemp = bpTemp.weapons.ElementAtOrDefault(slotIndex).module;
		}
		FillModules(filter);
		// An empty slot makes the next pick a new module. A filled slot shows its current module
		// in edit mode.
		if (smTemp == null)
		{
			newModule = true;
		}
		else
		{
			newModule = false;
			FillPopupModuleDetailsPanel(smTemp.key, slotIndex, null, null);
		}
		CallSWFMethod("SetPopupTitle", slotTitle);
	}

	/// <summary>
	/// Builds the chooser: known non-civilian modules with duplicates removed, narrowed by the
	/// filter, sorted, and skipping modules whose special category bpTemp already fills. A
	/// non-empty filtered list opens the popup and switches to popup state. An empty special list
	/// shows a notice instead, and any other empty list does nothing.
	/// </summary>
	public void FillModules(int filter)
	{
        civ = Client.GetUniverse().GetLocalPlayerCivilization();
		List<ShipModule> modules = new List<ShipModule>();
		FlashString.Clear();
		modules = civ.knownShipModules.FindAll((p) => !p.isOnlyCivilian).Distinct().ToList();
		bool isSpecial = false;
		switch (filter)
		{
		case (int)Filter.All:
			break;
		case (int)Filter.New:
			modules = modules.FindAll((p) => p.isNew);
			break;
		case (int)Filter.CoreSystems:
			modules = modules.FindAll((p) => p.slot.key.Equals("shipslot_armor") ||
				p.slot.key.Equals("shipslot_drive") ||
				p.slot.key.Equals("shipslot_shield") ||
				p.slot.key.Equals("shipslot_computer"));
			break;
		case (int)Filter.Drive:
			modules = modules.FindAll((p) => p.slot.key.Equals("shipslot_drive"));
			break;
		case (int)Filter.Armor:
			modules = modules.FindAll((p) => p.slot.key.Equals("shipslot_armor"));
			break;
		case (int)Filter.Shield:
			modules = modules.FindAll((p) => p.slot.key.Equals("shipslot_shield"));
			break;
		case (int)Filter.Computer:
			modules = modules.FindAll((p) => p.slot.key.Equals("shipslot_computer"));
			break;
		case (int)Filter.WeaponSystems:
			modules = modules.FindAll((p) => p.slot.key.Equals("shipslot_weapon"));
			break;
		case (int)Filter.EnergyCannons:
			modules = modules.FindAll((p) => p.slot.key.Equals("shipslot_weapon") && 
				p.subType == "shipmodulesubtype_cannon");
			break;
		case (int)Filter.EnergyBeams:
			modules = modules.FindAll((p) => p.slot.key.Equals("shipslot_weapon") && 
				p.subType == "shipmodulesubtype_beam");
			break;
		case (int)Filter.Missiles:
			modules = modules.FindAll((p) => p.slot.key.Equals("shipslot_weapon") && 
				p.subType == "shipmodulesubtype_missile");
			break;
		case (int)Filter.Torpedoes:
			modules = modules.FindAll((p) => p.slot.key.Equals("shipslot_weapon") && 
				p.subType == "shipmodulesubtype_torpedo");
			break;
		case (int)Filter.SpecialSystems:
			// Specials already on bpTemp are left out, so the same special cannot be picked twice.
			modules = modules.FindAll((p) => p.slot.key.Equals("shipslot_special") && !bpTemp.specials.Contains(p));
			isSpecial = true;
			break;
		default:
            Debug.Log("wrong filter!! showing all the modules");
			// An unknown filter falls back to every known module, without the civilian or
			// duplicate filtering above.
			modules = civ.knownShipModules;
			break;
		}
        // Highest research cost comes first, with ties ordered by key ascending. Costs 80, 50, 50
        // with keys b and a give 80, then a, then b.
        modules.Sort((m1, m2) => {
            float rc1 = m1.GetResearchCost(civ);
            float rc2 = m2.GetResearchCost(civ);
            if(rc1 < rc2)
            {
                return 1;
            }
            else if(rc1 > rc2)
            {
                return -1;
            }
            return m1.key.CompareTo(m2.key); // if same cost, sort by key
        });
		
		foreach (ShipModule module in modules)
		{
			// The Count check that opens the popup uses the list from before this skip.
			if (!bpTemp.IsSpecialCategoryFilled(module, smTemp))
			{
				FlashString.PushStruct();
				FlashString.Append(module.key);
				FlashString.Append(module.GetIcon());
				// Size and cost include the civilization's miniaturization modifiers. Cost is
				// floored, so 12.7 becomes 12.
				float size = module.GetSize(bpTemp.hull) * civ.GetMiniaturizationSpaceModifier(module);
				FlashString.Append(size.ToString("0.##"));
                FlashString.Append(Math.Floor(module.GetCost(bpTemp.hull) * civ.GetMiniaturizationCostModifier(module)).ToString("0.##"));
                FlashString.Append(module.GetName());
                FlashString.Append(module.isNew);

                // For weapons, the preview DPS comes from a one-gun, front-facing slot built just
                // for this entry.
                if (module.slot.key == "shipslot_weapon") 
                {
                    WeaponSlot w = new WeaponSlot();
                    w.count = 1;
                    w.facing = TacticalShip.Side.Front;
                    w.module = module;
                    w.CalculateFactors();
                    FlashString.Append(w.DPS.ToString("0.##"));
                }
                else
                {
                    FlashString.Append(string.Empty);
                }
				FlashString.PopStruct();
			}
		}
		if (modules.Count > 0)
		{
			UIManager.Get().HideTooltip(this);
			EnableShipRotation(false);
			CallSWFMethod("OpenPopup", new object[] { FlashString.ToString() });
			// Opening the popup also hides the tooltip, stops ship rotation and informs the stage.
			// OnClosePopup undoes the rotation and stage parts.
			state = POPUP_STATE;
            popupOpened = true;
            GameStage.Ref.GetStage<StageShipBlueprintView>().OnPopup(true);
		}
		else if (isSpecial) // ok the case of "no special available thing"
		{
			UIManager.Get().ShowPopup(
                Localization.Get().GetText("FE_NO_SPECIAL_AVAILABLE_TITLE"), 
                Localization.Get().GetText("FE_NO_SPECIAL_AVAILABLE_DESCRIPTION"), 
                new ButtonData(Localization.Get().GetText("FE_OK"), "Ok"));
		}
	}

	/// <summary>
	/// Picking in the chooser always marks the module as new. Clicking the key already shown
	/// changes nothing else.
	/// </summary>
	public void OnPopupModuleClicked(string moduleKey)
	{
		newModule = true;
		if (moduleKey == currentModuleKey)
		{
			currentModuleKey = moduleKey;
			return;
		}
		currentModuleKey = moduleKey;
		FillPopupModuleDetailsPanel(moduleKey, currentSlotIndex, null, null);
	}

	/// <summary>
	/// Builds the module details panel. When called with shipModule and weaponSlot, as
	/// OnWeaponPopupChanged does, the given slot is previewed as a weapon. Otherwise the module is
	/// loaded by key, and newModule chooses between the fitted weapon and a fresh one-gun preview.
	/// The payload runs name, description, icon, stats, weapon block or placeholders, cost, used
	/// space after the change, hull space, range block, and hull space again.
	/// </summary>
	public void FillPopupModuleDetailsPanel(string moduleKey, int slotIndex, ShipModule shipModule, WeaponSlot weaponSlot)
	{
		FlashString.Clear();
		bool isWeapon = false;
		bool isUnavaiablePD = false;
		bool showWeaponDPS = true;
		float newDPS = 0;
		ShipModule module = null;
		ShipModule oldModule = null;
		WeaponSlot ws = null;
		WeaponSlot oldWeaponSlot = null;

		if (shipModule != null)
		{
			module = shipModule;
			isWeapon = true;
			ws = weaponSlot;
			oldWeaponSlot = bpTemp.weapons.ElementAtOrDefault(slotIndex);
		}
		else
		{
			// Keyed lookup. The result is dereferenced right away, so the key must exist.
			module = SerializedData<ShipModule>.Get(moduleKey);

			if (module.slot.key == "shipslot_weapon")
			{
				isWeapon = true;
			}
			
			oldWeaponSlot = new WeaponSlot();
			ws = new WeaponSlot();
			ws.module = null;

			// Editing reads the fitted weapon at slotIndex; ElementAt throws if the index is out
			// of range.
			if (!newModule && isWeapon) //edit module
			{
				ws = bpTemp.weapons.ElementAt(slotIndex);
			}
			else if (newModule && isWeapon) // new weapon module
			{
				ws.count = 1;
				ws.facing = TacticalShip.Side.Front;
				ws.module = module;
				ws.CalculateFactors();
				oldWeaponSlot = bpTemp.weapons.ElementAtOrDefault(slotIndex);
			}
			else if (newModule && !isWeapon) // new core or special module
			{
				// For a new core or special module, oldModule is whatever it will replace. It
				// feeds the space preview and the battle pods adjustment.
				if (module.slot.key == "shipslot_drive" && bpTemp.engine != null)
				{
					oldModule = bpTemp.engine;
				}
				else if (module.slot.key == "shipslot_armor" && bpTemp.armor != null)
				{
					oldModule = bpTemp.armor;
				}
				else if (module.slot.key == "shipslot_shield" && bpTemp.shield != null)
				{
					oldModule = bpTemp.shield;
				}
				else if (module.slot.key == "shipslot_computer" && bpTemp.computer != null)
				{
					oldModule = bpTemp.computer;
				}
				else if (module.slot.key == "shipslot_special")
				{
					oldModule = bpTemp.specials.ElementAtOrDefault(slotIndex);
				}
			}
		}
		FlashString.Append(module.GetName());
		FlashString.Append(module.GetDescription());
		FlashString.Append(module.GetIcon());
		FlashString.PushStruct();

        // Drone launchers take DPS and hull points from a base blueprint of the matching drone
        // type, multiplied by drones per group. Two 5 DPS guns with 3 drones per group give 30.
        if (module.weaponType != null && module.weaponType.dronesPerGroup > 0) // drones!
        {
            if (module.weaponType.GetFighterType() != ShipHullType.SquadronType.NONE || module.key == "shipmodule_automated_repair_unit")
            {
                newDPS = 0;
                showWeaponDPS = false;
                
                // Due to our system, drones never have their module updated as we upgrade the blueprint, so we need a way to hardcode their dps!
                ShipBlueprint weaponUpdatorForDrones;
                if (module.key == "shipmodule_automated_repair_unit")
                {
                    // Repair units use the repair drone template. Other drones use the
                    // non-obsolete base blueprint whose squadron type matches. Find gives null
                    // when nothing matches.
                    weaponUpdatorForDrones = bpTemp.owner.availableBaseBlueprints.Find((bp) => !bp.IsObsolete() && bp.template.key == ShipBlueprintTemplate.REPAIR_DRONE);
                }
                else
                {
                    weaponUpdatorForDrones = bpTemp.owner.availableBaseBlueprints.Find((bp) => !bp.IsObsolete() && bp.template.key != ShipBlueprintTemplate.REPAIR_DRONE && bp.hull.fighterSquadron == module.weaponType.GetFighterType());
                }
                List<string> bonusData = new List<string>();

                foreach (WeaponSlot droneWeaponSlot in weaponUpdatorForDrones.weapons)
                {
                    if (droneWeaponSlot.module.subType == "shipmodulesubtype_cannon" || droneWeaponSlot.module.subType == "shipmodulesubtype_beam")
                    {
                        newDPS += droneWeaponSlot.DPS * module.weaponType.dronesPerGroup;
                    }
                    if (droneWeaponSlot.module.subType == "shipmodulesubtype_bomb")
                    {
                        newDPS += droneWeaponSlot.DPS * module.weaponType.dronesPerGroup;
                    }
                    if (droneWeaponSlot.module.subType == "shipmodulesubtype_repair_cannon")
                    {
                        newDPS += droneWeaponSlot.DPS * module.weaponType.dronesPerGroup;
                    }
                }

                bonusData.Add(StringEnrichment.Format(StringEnrichment.Get().GetLoc("TOOLTIP_STAT_LINKS_tacticalCooldown"), module.weaponType.tacticalCooldown));
                bonusData.Add(StringEnrichment.Format(StringEnrichment.Get().GetLoc("TOOLTIP_STAT_LINKS_dronesPerGroup"), module.weaponType.dronesPerGroup));
                bonusData.Add(StringEnrichment.Format(StringEnrichment.Get().GetLoc("TOOLTIP_STAT_LINKS_damage"), newDPS.ToString("0.##")));
                bonusData.Add(StringEnrichment.Format(StringEnrichment.Get().GetLoc("TOOLTIP_STAT_LINKS_hp"), weaponUpdatorForDrones.GetTotalHull()));

                foreach (string data in bonusData)
                {
                    FlashString.Append(data);
                }
            }
        }
        else
        {
            if (ws.module != null)
            {
                // Size per gun is the total size with mods divided by the count, with the count
                // held at 1 or more; 18 over 3 guns gives 6.
                float size = bpTemp.GetSizeWithMods(ws) / Math.Max(ws.count, 1);
                FlashString.Append(StringEnrichment.Format(StringEnrichment.Get().GetLoc("TOOLTIP_STAT_LINKS_size"), size.ToString("0.##")));
            }

            // Weapons pass the slot so that the stats reflect count and modifiers.
            foreach (string data in isWeapon ? module.GetTacticalStats(isUnavaiablePD, ws) : module.GetTacticalStats(isUnavaiablePD))
            {
                FlashString.Append(data);
            }
        }

		FlashString.Append(string.Empty); // padding
		FlashString.PopStruct();
		if (isWeapon)
		{
			FlashString.Append(ws.count);
            FlashString.PushStruct(); //accpeted modifiers
            // Civilizations with modifiers enabled for this module get every accepted modifier;
            // others get only point defense. Each entry holds the key, the excluded mods list, the
            // cost factor and the size factor.
            if (civ.knownModulesWithModifiersEnabled.Contains(module))
            {
                for (int i = 0; i < module.weaponType.acceptedModifiers.Count(); i++)
                {

                    FlashString.PushStruct();
                    FlashString.Append(module.weaponType.acceptedModifiers[i]);
                    ShipModuleModType mod = SerializedData<ShipModuleModType>.Get(module.weaponType.acceptedModifiers[i]);
                    FlashString.PushStruct();
                    for (int j = 0; j < mod.excludedMods.Count(); j++)
                    {
                        FlashString.Append(mod.excludedMods[j]);
                    }
                    FlashString.Append(string.Empty);
                    FlashString.PopStruct();
                    FlashString.Append(mod.costFactor);
                    FlashString.Append(mod.sizeFactor);
                    FlashString.PopStruct();
                }
            }
            else
            {
                for (int i = 0; i < module.weaponType.acceptedModifiers.Count(); i++)
                {
                    if (module.weaponType.acceptedModifiers[i] != "modifier_point_defense")
                        continue;
                    FlashString.PushStruct();
                    FlashString.Append(module.weaponType.acceptedModifiers[i]);
                    ShipModuleModType mod = SerializedData<ShipModuleModType>.Get(module.weaponType.acceptedModifiers[i]);
                    FlashString.PushStruct();
                    for (int j = 0; j < mod.excludedMods.Count(); j++)
                    {
                        FlashString.Append(mod.excludedMods[j]);
                    }
                    FlashString.Append(string.Empty);
                    FlashString.PopStruct();
                    FlashString.Append(mod.costFactor);
                    FlashString.Append(mod.sizeFactor);
                    FlashString.PopStruct();
                }
            }
            FlashString.Append(string.Empty);
            FlashString.PopStruct();
			FlashString.PushStruct(); //enabled mods
			// Going through the enabled mods sets isUnavaiablePD when any mod is point defense.
			// That flag then sends facing as not editable, and facing is sent as Any.
			foreach (ShipModuleModType mods in ws.enabledMods)
			{
				if (mods.isPointDefense)
				{
					isUnavaiablePD = true;
				}
				FlashString.Append(mods.key);
			}
			FlashString.Append(string.Empty);
			FlashString.PopStruct();
			if (module.weaponType.hasFacing)
			{
				FlashString.Append(!isUnavaiablePD);
			}
			else
			{
				FlashString.Append(false);
			}
			if (module.weaponType.hasFacing)
			{
				if (ws.enabledMods.FindAll((p) => p.isPointDefense).Count >= 1)
				{
					FlashString.Append((int)TacticalShip.Side.Any);
				}
				else
				{
					FlashString.Append((int)ws.facing);
				}
			}
			else
			{
				FlashString.Append((int)TacticalShip.Side.Any);
			}
			if (showWeaponDPS)
			{
				float DPS = ws.DPS;
				FlashString.Append(DPS.ToString("0.##"));
			}
			else
			{
				// Drones send the summed drone damage times the slot count.
				FlashString.Append(newDPS * ws.count);
			}
			FlashString.Append(bpTemp.GetCostWithMods(ws, true));
			// Used space preview: current used space minus the replaced slot plus the new one. 40
			// used, old weapon 6 and new weapon 9 give 43. Editing without a new module sends the
			// current used space.
			if (newModule)
			{
				if (oldWeaponSlot != null)
				{
					float us = bpTemp.GetUsedSpace() - bpTemp.GetSizeWithMods(oldWeaponSlot) + bpTemp.GetSizeWithMods(ws);
					FlashString.Append(us.ToString("0.##"));
				}
				else
				{
					float us = bpTemp.GetUsedSpace() + bpTemp.GetSizeWithMods(ws);
					FlashString.Append(us.ToString("0.##"));
				}
			}
			else
			{
				float us = bpTemp.GetUsedSpace();
				FlashString.Append(us.ToString("0.##"));
			}
		}
		else
		{
			// Non-weapons send -1 and empty lists in the weapon fields so the payload keeps the
			// same shape.
			FlashString.Append(-1);
			FlashString.PushStruct();
			FlashString.Append(string.Empty);
			FlashString.PopStruct();
			FlashString.PushStruct();
			FlashString.Append(string.Empty);
			FlashString.PopStruct();
			FlashString.Append(false);
			FlashString.Append(-1); // facing
			FlashString.Append(-1); // DPS

			FlashString.Append(module.GetCost(bpTemp.hull));
			if (newModule)
			{
				if (oldModule != null)
				{
					float us = bpTemp.GetUsedSpace() - oldModule.GetSize(bpTemp.hull) + 
						module.GetSize(bpTemp.hull);
					FlashString.Append(us.ToString("0.##"));
				}
				else
				{
					float us = bpTemp.GetUsedSpace() + module.GetSize(bpTemp.hull);
					FlashString.Append(us.ToString("0.##"));
				}
			}
			else
			{
				float us = bpTemp.GetUsedSpace();
				FlashString.Append(us.ToString("0.##"));
			}
		}
		// Hull space preview accounts for battle pods, which add hull.space times their
		// multiplier. The bonus is added when pods are picked and not yet fitted, and removed when
		// pods are being replaced by another module. Hull space 100 with multiplier 0.25 adds 25.
		float hbs = bpTemp.GetHullTotalSpace(civ);
        if (oldModule == null && !bpTemp.HasSpecialModule("shipmodule_battle_pods") && module.key == "shipmodule_battle_pods")
		{
			hbs += bpTemp.hull.space * SerializedData<ShipModule>.Get("shipmodule_battle_pods").availableSpaceMultiplierBonus;
		}
        else if (oldModule != null && oldModule.key == "shipmodule_battle_pods" && module.key != "shipmodule_battle_pods")
		{
			hbs -= bpTemp.hull.space * SerializedData<ShipModule>.Get("shipmodule_battle_pods").availableSpaceMultiplierBonus;
		}
        else if (oldModule != null && oldModule.key != "shipmodule_battle_pods" && module.key == "shipmodule_battle_pods"
			&& !bpTemp.HasSpecialModule("shipmodule_battle_pods"))
		{
			hbs += bpTemp.hull.space * SerializedData<ShipModule>.Get("shipmodule_battle_pods").availableSpaceMultiplierBonus;
		}
		FlashString.Append(hbs.ToString("0.##"));
		//for self displaying
		if (isWeapon || module.slot.key == "shipslot_special")
		{
			// Range block: range, whether damage dissipates, and damage factors at one third, two
			// thirds and full range. It uses the slot when one is set and the module otherwise.
			// Zero range sends a single "0".
			if (module.weaponType.weaponRange != 0)
            {
                if(ws.module != null)
                {
				    FlashString.PushStruct();
				    FlashString.Append(ws.Range);
				    FlashString.Append(ws.WeaponType.rangeDissipation && ws.WeaponType.rangeDecayFactor > 0);
				    FlashString.PushStruct();
				    FlashString.Append(GetRangeFactor(ws.module, 0.33f));
				    FlashString.Append(GetRangeFactor(ws.module, 0.66f));
				    FlashString.Append(GetRangeFactor(ws.module, 1));
				    FlashString.Append(string.Empty);
				    FlashString.PopStruct();
				    FlashString.Append(string.Empty);
				    FlashString.PopStruct();
                }
                else
                {
                    FlashString.PushStruct();
                    FlashString.Append(module.weaponType.weaponRange);
                    FlashString.Append(module.weaponType.rangeDissipation && module.weaponType.rangeDecayFactor > 0);
                    FlashString.PushStruct();
                    FlashString.Append(GetRangeFactor(module, 0.33f));
                    FlashString.Append(GetRangeFactor(module, 0.66f));
                    FlashString.Append(GetRangeFactor(module, 1));
                    FlashString.Append(string.Empty);
                    FlashString.PopStruct();
                    FlashString.Append(string.Empty);
                    FlashString.PopStruct();
                }
			}
			else
			{
				FlashString.PushStruct();
                FlashString.Append("0");
				FlashString.PopStruct();
			}
		}
		else
		{
			FlashString.PushStruct();
            FlashString.Append("0");
			FlashString.PopStruct();
		}
		// Hull space is appended a second time at the end of the payload.
		FlashString.Append(hbs.ToString("0.##"));
		// The shown module becomes smTemp so that later weapon changes build on it.
		smTemp = module;
		CallSWFMethod("FillPopupDetails", new object[] { FlashString.ToString() });
	}

	/// <summary>
	/// Handles a drag between two slots of one zone. The entries at the two indices of bpTemp's
	/// specials or weapons are swapped when the target holds something; core slots never swap. The
	/// slot grid is redrawn in every case, but the stats panel is not.
	/// </summary>
	public void SwapExistingModule(string moduleKey, int dropZone, int slotIndexFrom, int slotIndexTo)
	{
		smTemp = SerializedData<ShipModule>.Get(moduleKey);
		switch(dropZone)
		{
		case (int)DropZone.Specials:
			if (smTemp.slot.key == "shipslot_special" && bpTemp.specials.ElementAtOrDefault(slotIndexTo) != null)
			{
				ShipModule module = bpTemp.specials[slotIndexFrom];
				bpTemp.specials[slotIndexFrom] = bpTemp.specials[slotIndexTo];
				bpTemp.specials[slotIndexTo] = module;
			}
			break;
		case (int)DropZone.Weapons:
			if (smTemp.slot.key == "shipslot_weapon" && bpTemp.weapons.ElementAtOrDefault(slotIndexTo) != null)
			{
				WeaponSlot ws = bpTemp.weapons[slotIndexFrom];
				bpTemp.weapons[slotIndexFrom] = bpTemp.weapons[slotIndexTo];
				bpTemp.weapons[slotIndexTo] = ws;
			}
			break;
		case (int)DropZone.CoreSystems:
			Debug.Log("can not swap this modules");
			break;
		default:
			Debug.Log("can not swap this modules");
			break;
		}
		FillSlots(bpTemp);
	}

	/// <summary>
	/// Empties a slot. A module key that resolves chooses the slot by the module's slot type;
	/// otherwise the drop zone and index choose it, with the same mapping as OnSlotClicked.
	/// Afterwards an open popup is closed, bpTemp recomputes through OnBlueprintUpgraded, and the
	/// panel and grid are redrawn.
	/// </summary>
	public void ClearSlot(string moduleKey, int dropZone, int slotIndex)
	{
		bool coreSystemSlot0 = false;
		bool coreSystemSlot1 = false;
		bool coreSystemSlot2 = false;
		bool coreSystemSlot3 = false;
		bool specialSlot = false;
		bool weaponSlot = false;
		smTemp = SerializedData<ShipModule>.Get(moduleKey);
		if (smTemp != null)
		{
			switch (smTemp.slot.key)
			{
			case "shipslot_weapon":
				// Removing from specials or weapons shifts every later entry down one index.
				ClearSpecialOrWeapon(smTemp.slot.key, slotIndex);
				break;
			case "shipslot_special":
				ClearSpecialOrWeapon(smTemp.slot.key, slotIndex);
				break;
			case "shipslot_armor":
				ClearCoreSystem(smTemp.slot.key);
				break;
			case "shipslot_drive":
				ClearCoreSystem(smTemp.slot.key);
				break;
			case "shipslot_shield":
				ClearCoreSystem(smTemp.slot.key);
				break;
			case "shipslot_computer":
				ClearCoreSystem(smTemp.slot.key);
				break;
			}
		}
		else 
		{
			coreSystemSlot0 = dropZone == (int)DropZone.CoreSystems && slotIndex == 0;
			coreSystemSlot1 = dropZone == (int)DropZone.CoreSystems && slotIndex == 1;
			coreSystemSlot2 = dropZone == (int)DropZone.CoreSystems && slotIndex == 2;
			coreSystemSlot3 = dropZone == (int)DropZone.CoreSystems && slotIndex == 3;
			specialSlot = dropZone == (int)DropZone.Specials;
			weaponSlot = dropZone == (int)DropZone.Weapons;
			if (coreSystemSlot0)
			{
				ClearCoreSystem("shipslot_drive");
			}
			if (coreSystemSlot1)
			{
				ClearCoreSystem("shipslot_armor");
			}
			if (coreSystemSlot2)
			{
				ClearCoreSystem("shipslot_computer");
			}
			if (coreSystemSlot3)
			{
				ClearCoreSystem("shipslot_shield");
			}
			if (specialSlot)
			{
				ClearSpecialOrWeapon("shipslot_special", slotIndex);
			}
			if (weaponSlot)
			{
				ClearSpecialOrWeapon("shipslot_weapon", slotIndex);
			}
		}
		if (state == POPUP_STATE)
		{
			OnClosePopup();
		}
        // Recomputes before redrawing so the stats reflect the removal.
        bpTemp.OnBlueprintUpgraded();
		FillBluePrintData(bpTemp);
		FillSlots(bpTemp);
	}

	/// <summary>
	/// Out-of-range indices, -1 included, change nothing.
	/// </summary>
	public void ClearSpecialOrWeapon(string slotKey, int slotIndex)
	{
		if (slotKey == "shipslot_weapon" && slotIndex >= 0 && slotIndex < bpTemp.weapons.Count)
		{
			bpTemp.weapons.RemoveAt(slotIndex);
		}
		if (slotKey == "shipslot_special" && slotIndex >= 0 && slotIndex < bpTemp.specials.Count)
		{
			bpTemp.specials.RemoveAt(slotIndex);
		}
	}

	/// <summary>
	/// An unknown slot key changes nothing.
	/// </summary>
	public void ClearCoreSystem(string slotKey)
	{
		if (slotKey == "shipslot_computer")
		{
			bpTemp.computer = null;
		}
		if (slotKey == "shipslot_drive")
		{
			bpTemp.engine = null;
		}
		if (slotKey == "shipslot_shield")
		{
			bpTemp.shield = null;
		}
		if (slotKey == "shipslot_armor")
		{
			bpTemp.armor = null;
		}
	}


	/// <summary>
	/// True when the civilization knows at least one non-civilian module for the slot key. It reads
	/// civ without refreshing it.
	/// </summary>
	private bool isModuleAvailableForSlot(string type)
	{
		List<ShipModule> modules = new List<ShipModule>();
		modules = civ.knownShipModules;
        for (int i = 0; i < modules.Count(); i++)
        {
            ShipModule sm = modules[i];
			if (sm.isOnlyCivilian)
            {
                continue;
            }
            if (sm.slot.key == type)
            {
                return true;
            }
        }
        return false;
	}

	/// <summary>
	/// Returns to edit state even when the popup was opened from new state, re-enables rotation and
	/// informs the stage.
	/// </summary>
	public void OnClosePopup()
	{
		currentSlotIndex = -1;
		currentModuleKey = string.Empty;
        GameStage.Ref.GetStage<StageShipBlueprintView>().OnPopup(false);
		EnableShipRotation(true);
		state = EDIT_STATE;
        popupOpened = false;
	}

    /// <summary>
    /// Casts the movie's index straight to a profile, the same as ChangeProfile.
    /// </summary>
    public void OnProfileChanged(int profileIdx)
    {
        bpTemp.profile = (TacticalSquadron.Profile)profileIdx;
    }

	/// <summary>
	/// In edit, stores the decal on bpTemp. In view, the argument is replaced by bpSelected's
	/// decal. The index becomes a one-hot Vector4 (0 x, 1 y, 2 z, 3 w, anything else all zeros) for
	/// the stage, and is cached so OnShowShip does not rebuild for it.
	/// </summary>
	public void OnDecalChanged(int decalIdx)
	{
		Vector4 decalIndex = new Vector4();
		if (bpTemp != null)
		{
			bpTemp.decalIdx = decalIdx;
		}
		else
		{
			decalIdx = bpSelected.decalIdx;
		}
		switch (decalIdx)
		{
		case 0:
			decalIndex.x = 1;
			break;
		case 1:
			decalIndex.y = 1;
			break;
		case 2:
			decalIndex.z = 1;
			break;
		case 3:
			decalIndex.w = 1;
			break;
		}
		selectedDecalIdx = decalIdx;
		GameStage.Ref.GetStage<StageShipBlueprintView>().ChangeDecal(decalIndex);
	}

	/// <summary>
	/// In edit or new, writes the model name, model index and decal into bpTemp. In view, the hull,
	/// model name and decal come from bpSelected, and only modelIdx comes from the call. The ship
	/// is rebuilt only when the hull, model index or decal differs from the cache, when the retro
	/// setting changed, or when the stage has no ship.
	/// </summary>
	public void OnShowShip(string hullKey, int modelIdx, int decalIdx)
	{
        civ = Client.GetUniverse().GetLocalPlayerCivilization();
		Vector4 decalIndex = new Vector4();
		string modelName = string.Empty;
		bool reWork = false;

		if (bpTemp != null)
		{
			bpTemp.model = ShipHullModel.GetModelName(hullKey, modelIdx);
			bpTemp.modelIdx = modelIdx;
			bpTemp.decalIdx = decalIdx;
			modelName = bpTemp.model;
		}
		else
		{
			hullKey = bpSelected.hull.key;
			modelName = bpSelected.model;
            decalIdx = bpSelected.decalIdx;
		}
		switch (decalIdx)
		{
		case 0:
			decalIndex.x = 1;
			break;
		case 1:
			decalIndex.y = 1;
			break;
		case 2:
			decalIndex.z = 1;
			break;
		case 3:
			decalIndex.w = 1;
			break;
		}
		if (selectedHullKey != hullKey)
		{
			selectedHullKey = hullKey;
			reWork = true;
		}
		if (selectedModelIdx != modelIdx)
		{
			selectedModelIdx = modelIdx;
			reWork = true;
		}
		if (selectedDecalIdx != decalIdx)
		{
			selectedDecalIdx = decalIdx;
			reWork = true;
		}
        // A retro change counts only while retro fleets are available. The cached value is updated
        // so the rebuild happens once.
        if (Client.Get().RetroFleetsAvailable() &&
			retroShips != UserSettings.GetSettings(UserSettings.Type.Content).GetBool("UseRetroFleets"))
		{
			reWork = true;
			retroShips = UserSettings.GetSettings(UserSettings.Type.Content).GetBool("UseRetroFleets");
		}
		if (reWork || !GameStage.Ref.GetStage<StageShipBlueprintView>().HasShip())
		{
			GameStage.Ref.GetStage<StageShipBlueprintView>().ShowShip(civ.race.filename, hullKey, modelName, decalIndex);
		}
	}

	public void OnHideShip()
	{
        GameStage.Ref.GetStage<StageShipBlueprintView>().HideShip();
	}

	/// <summary>
	/// Sends the appearance options: designable hulls ordered by class with their models, four
	/// decal choices, the current hull, model and decal, the modern flag, and four profiles with
	/// the current one. With bpID other than -1, bpTemp is replaced by a clone looked up first in
	/// the defaults, then in the non-obsolete known blueprints. With -1 the existing bpTemp is
	/// used.
	/// </summary>
	public void FillToggles(int bpID)
	{
		List<ShipHullType> shipHulls = civ.knownShipHulls.OrderBy((b) => { return b.hullClass; }).ToList();
		string hullKey = string.Empty;
		// Stays at model 0 when no generated model name matches bpTemp.model.
		selectedModelIdx = 0;
		int decalIndex = -1;
		if (bpID != -1)
		{
			var blueprint = civ.shipBuilder.defaultBlueprints.Find((p) => p.ID == bpID);
			if (blueprint == null)
			{
                blueprint = civ.knownBlueprints.Find((p) => p.ID == bpID && !p.IsObsolete());
			}
            bpTemp = blueprint.Clone(false);
		}

		FlashString.Clear();
		FlashString.PushStruct(); //model types
		foreach (var sh in shipHulls)
		{
            if (!sh.allowedShipDesign)
                continue;
			// hullKey stays empty if bpTemp's hull is not among the designable hulls.
			if (sh.key == bpTemp.hull.key)
			{
				hullKey = sh.key;
			}
			FlashString.PushStruct();
			FlashString.Append(sh.key);
			FlashString.Append(sh.GetName());
			FlashString.PushStruct(); // hull models
			// The model list is read from hullmodel_ plus the hull's flag type. Names are
			// generated from the hull key and index, which is also how bpTemp.model is matched.
			List<string> models = SerializedData<ShipHullModel>.Get("hullmodel_" + sh.flagType).models;
			for (int i = 0; i < models.Count; i++)
			{
				if (bpTemp.model == ShipHullModel.GetModelName(sh.key, i))
				{
					selectedModelIdx = i;
				}
				string loc = "FE_" + ShipHullModel.GetModelName(sh.key, i);
				FlashString.PushStruct();
				FlashString.Append(i);
				FlashString.Append(loc);
				FlashString.PopStruct();
			}
			FlashString.Append(string.Empty);
			FlashString.PopStruct();
			FlashString.Append(string.Empty);
			FlashString.PopStruct();
		}
		FlashString.Append(string.Empty);
		FlashString.PopStruct();
		decalIndex = bpTemp.decalIdx;

		FlashString.PushStruct();
		FlashString.PushStruct();
		FlashString.Append(0);
		// Decal 0 gets a localized none label. Decals 1 to 3 send their FE_ keys as they are.
		FlashString.Append(Localization.Get().GetText("FE_NONE"));
		FlashString.PopStruct();
		FlashString.PushStruct();
		FlashString.Append(1);
		FlashString.Append("FE_DECAL_1");
		FlashString.PopStruct();
		FlashString.PushStruct();
		FlashString.Append(2);
		FlashString.Append("FE_DECAL_2");
		FlashString.PopStruct();
		FlashString.PushStruct();
		FlashString.Append(3);
		FlashString.Append("FE_DECAL_3");
		FlashString.PopStruct();
		FlashString.PopStruct();
		FlashString.Append(hullKey);
		FlashString.Append(selectedModelIdx);
		FlashString.Append(decalIndex);

		SettingsGroup group = UserSettings.GetSettings(UserSettings.Type.Content);
		// Modern is the inverse of the UseRetroFleets content setting.
		bool modern = !group.GetBool("UseRetroFleets");

		FlashString.Append(modern);

        // Profiles 0 to 3 are labelled FE_ plus their enum names; the current profile is sent as
        // its int.
        FlashString.PushStruct();
        FlashString.PushStruct();
        FlashString.Append(0);
        FlashString.Append(Localization.Get().GetText("FE_" + TacticalSquadron.Profile.none.ToString()));
        FlashString.PopStruct();
        FlashString.PushStruct();
        FlashString.Append(1);
        FlashString.Append(Localization.Get().GetText("FE_" + TacticalSquadron.Profile.sniper.ToString()));
        FlashString.PopStruct();
        FlashString.PushStruct();
        FlashString.Append(2);
        FlashString.Append(Localization.Get().GetText("FE_" + TacticalSquadron.Profile.blitzer.ToString()));
        FlashString.PopStruct();
        FlashString.PushStruct();
        FlashString.Append(3);
        FlashString.Append(Localization.Get().GetText("FE_" + TacticalSquadron.Profile.brawler.ToString()));
        FlashString.PopStruct();
        FlashString.PopStruct();
        FlashString.Append((int)bpTemp.profile);
		CallSWFMethod("FillToggles", new object[] { FlashString.ToString() });
	}

	/// <summary>
	/// Refuses when one or fewer non-obsolete designable blueprints are known; otherwise it asks
	/// for confirmation. The name, quantity and value arguments are not read.
	/// </summary>
	public void OnScrapBlueprintConfirmation(int id, string name, int quantity, int value)
	{
        //We cannot scrap our last available ship blueprint
        if (civ.knownBlueprints.FindAll((p) => { return !p.IsObsolete() && p.hull.allowedShipDesign; }).Count <= 1)
		{
			string msg = Localization.Get().GetText("FE_SHIP_LAST_SCRAP_DESCRIPTION");
			UIManager.Get().ShowPopup(Localization.Get().GetText("FE_SHIP_LAST_SCRAP_TITLE"), msg, 
                new ButtonData(Localization.Get().GetText("FE_OK"), "Ok"));
		}
		else
		{
			string msg = Localization.Get().GetText("FE_SCRAP_CONFIRM_DESCRIPTION");
			UIManager.Get().ShowPopup(Localization.Get().GetText("FE_SCRAP_CONFIRM_TITLE"), msg,
                new ButtonData(Localization.Get().GetText("FE_YES"), "Yes", OnYesScrap, id),
                new ButtonData(Localization.Get().GetText("FE_CANCEL"), "Cancel"));
		}
	}

	/// <summary>
	/// Sends the scrap for bpSelected. The list reloads when the scrap message for this
	/// civilization arrives.
	/// </summary>
	private void OnYesScrap(object param)
	{
        Client.Send(new ActionScrapBlueprint(Client.GetLocalPlayerCivilization(), bpSelected.ID));
	}

	/// <summary>
	/// Messages for other civilizations are ignored. An edit for the local civilization reloads the
	/// list and dispatches MessageOnShipBlueprintUpgraded with the blueprint ID. RefreshShip
	/// redraws the selected blueprint.
	/// </summary>
	public override void OnMessage(Message message) //messages from the server
	{
		if (message.IsType<MessageScrapBlueprint>())
		{
			MessageScrapBlueprint mBpScrap = message as MessageScrapBlueprint;
			if (mBpScrap.civID == Client.GetLocalCivilizationID())
			{
				LoadBlueprintsData();
			}
		}
		else if (message.IsType<MessageBlueprintEdit>())
		{
			MessageBlueprintEdit mBpScrap = message as MessageBlueprintEdit;
			if (mBpScrap.civID == Client.GetLocalCivilizationID())
			{
				LoadBlueprintsData();
                Client.Get().DispatchMessage(new MessageOnShipBlueprintUpgraded(Client.GetLocalPlayerCivilization(), mBpScrap.blueprintID));
			}
		}
        else if (message.IsType<MessageOnShipBlueprintUpgraded>())
        {
            MessageOnShipBlueprintUpgraded mBpUpgraded = message as MessageOnShipBlueprintUpgraded;
            if (mBpUpgraded.civID == Client.GetLocalCivilizationID())
            {
                LoadBlueprintsData();
            }
        }
		else if (message.identifier == "RefreshShip" && bpSelected != null)
		{
			FillBluePrintData(bpSelected.ID);
			Vector4 decalIndex = new Vector4();
			switch (bpSelected.decalIdx)
			{
			case 0:
				decalIndex.x = 1;
				break;
			case 1:
				decalIndex.y = 1;
				break;
			case 2:
				decalIndex.z = 1;
				break;
			case 3:
				decalIndex.w = 1;
				break;
			}
			// Shown through the stage directly, so the model is rebuilt even when the hull, model
			// and decal match OnShowShip's cache.
			GameStage.Ref.GetStage<StageShipBlueprintView>().ShowShip(civ.race.filename, bpSelected.hull.key, bpSelected.model, decalIndex);
		}
	}

    /// <summary>
    /// Sends a single entry: the localized default label paired with 5.
    /// </summary>
    public void FillProfilesDropDown()
    {
        FlashString.Clear();
        FlashString.PushStruct();
        FlashString.Append(Localization.Get().GetText("FE_DEFAULT"));
        FlashString.Append(5);
        FlashString.PopStruct();
        CallSWFMethod("FillProfilesDropDown", FlashString.ToString());
    }

    public void ChangeProfile(int index)
    {
        bpTemp.profile = (TacticalSquadron.Profile)index;
    }

	/// <summary>
	/// Enters edit for a listed blueprint: selects it, clones it into bpTemp, sends the filters,
	/// hides the empire bar, and switches to edit before FillBluePrintData so the row builders use
	/// the edit layout. The ID must be in knownBlueprints.
	/// </summary>
	public void OnEditBluePrint(int bpID)
	{
		bpSelected = civ.knownBlueprints.Find((p) => p.ID == bpID);
		bpTemp = bpSelected.Clone(false);
		FillFilters();
        UIManager.Get().DispatchMessage<UIStateStarmap>(new Message("HideEmpireBar"));
		state = EDIT_STATE;
		FillBluePrintData(bpID);
        FillProfilesDropDown();
        Owner.ApplyKeyboardSchemeEx();
	}

	/// <summary>
	/// Starts from the first default blueprint that can attack; First throws if none can. The panel
	/// shows that default, while edits go to its clone.
	/// </summary>
	public void OnNewBluePrint()
	{
		ShipBlueprint shipHull = civ.shipBuilder.defaultBlueprints.Where(b => b.CanAttack()).First();
		bpTemp = shipHull.Clone(false);
		FillFilters();
        UIManager.Get().DispatchMessage<UIStateStarmap>(new Message("HideEmpireBar"));
		state = NEW_STATE;
		FillBluePrintData(shipHull);
        Owner.ApplyKeyboardSchemeEx();
	}

	/// <summary>
	/// Validates in this order: space not exceeded, armor and drive fitted, name free. Each failure
	/// shows a popup, sets state back to edit or new, and keeps bpTemp. On success it hides the
	/// editor, sends a build, or an upgrade for changed edits, drops bpTemp, returns to view and
	/// reloads the list.
	/// </summary>
	public void OnSaveBluePrint(string name, bool isEdit)
	{
        // Negative available space means the modules exceed the hull, for example 105 used of 100.
        if (bpTemp.GetAvailableSpace() < 0)
		{
			UIManager.Get().ShowPopup(
                Localization.Get().GetText("FE_SHIP_OVERWEIGHT_TITLE"), 
                Localization.Format("FE_SHIP_OVERWEIGHT_DESCRIPTION", name), 
                new ButtonData(Localization.Get().GetText("FE_OK"), "Ok"));
			state = isEdit ? EDIT_STATE : NEW_STATE;
			return;
		}
		if (bpTemp.armor == null || bpTemp.engine == null)
		{
			UIManager.Get().ShowPopup(
                Localization.Get().GetText("FE_SHIP_CORESYSTEM_TITLE"), 
                Localization.Format("FE_SHIP_CORESYSTEM_DESCRIPTION", name),
                new ButtonData(Localization.Get().GetText("FE_OK"), "Ok"));
			state = isEdit ? EDIT_STATE : NEW_STATE;
			return;
		}
		if (!Client.GetLocalPlayerCivilization().IsBlueprintNameAvailable(name))
		{
			// A name that is already taken is allowed only when editing and it is the blueprint's
			// own current name.
			if (!isEdit || name != bpSelected.GetName(true))
			{
				UIManager.Get().ShowPopup(
                    Localization.Get().GetText("FE_SHIP_NAME_DUPLICATED_TITLE"), 
                    Localization.Format("FE_SHIP_NAME_DUPLICATED_DESCRIPTION", name), 
                    new ButtonData(Localization.Get().GetText("FE_OK"), "Ok"));
				state = isEdit ? EDIT_STATE : NEW_STATE;
				return;
			}
		}
		CallSWFMethod("HideEditorView");
        UIManager.Get().DispatchMessage<UIStateStarmap>(new Message("ShowEmpireBar"));
        bpTemp.name = name;
		int bpID = isEdit ? bpSelected.ID : -1;
		if (isEdit)
		{
			if (IsBlueprintChanged())
			{
				SendBlueprintAction(true, bpID);
			}
			else{
				Debug.Log("****************************** SAME BLUEPRINT!");
			}
		}
		else
		{
			SendBlueprintAction(false, bpID);
		}

		// Cleared after the action has been built from it; from here on, other methods take their
		// view paths.
		bpTemp = null;
		OnBtnBackClicked();
		state = VIEW_STATE;
		LoadBlueprintsData();
        Owner.ApplyKeyboardSchemeEx();
	}

	/// <summary>
	/// Sends bpTemp's data as Upgrade for edits and as Build for new designs; bpID does not go into
	/// the action.
	/// </summary>
	private void SendBlueprintAction(bool isEdit, int bpID)
	{
        ActionBlueprintEditor.EditorAction action = isEdit ? ActionBlueprintEditor.EditorAction.Upgrade : ActionBlueprintEditor.EditorAction.Build;
        Client.Send(new ActionBlueprintEditor(Client.GetLocalPlayerCivilization(), bpTemp.GetData(), action));
	}

	/// <summary>
	/// Compares bpTemp with bpSelected: name, model, decal, profile, each core module by key, then
	/// specials and weapons position by position. For each weapon it checks module key, count,
	/// facing and enabled mods in order. Reordering alone counts as a change; swapping two specials
	/// returns true.
	/// </summary>
	private bool IsBlueprintChanged()
	{
		if (bpSelected.GetName() != bpTemp.GetName())
		{
			return true;
		}
		else if (bpSelected.model != bpTemp.model)
		{
			return true;
		}
		else if (bpSelected.decalIdx != bpTemp.decalIdx)
		{
			return true;
		}
        else if (bpSelected.profile != bpTemp.profile)
        {
            return true;
        }
		else if (bpSelected.computer == null && bpTemp.computer != null)
		{
			return true;
		}
		else if (bpSelected.computer != null && bpTemp.computer == null)
		{
			return true;
		}
		else if (bpSelected.computer != null && bpTemp.computer != null && bpSelected.computer.key != bpTemp.computer.key)
		{
			return true;
		}
		else if (bpSelected.engine == null && bpTemp.engine != null)
		{
			return true;
		}
		else if (bpSelected.engine != null && bpTemp.engine == null)
		{
			return true;
		}
		else if (bpSelected.engine != null && bpTemp.engine != null && bpSelected.engine.key != bpTemp.engine.key)
		{
			return true;
		}
		else if (bpSelected.armor == null && bpTemp.armor != null)
		{
			return true;
		}
		else if (bpSelected.armor != null && bpTemp.armor == null)
		{
			return true;
		}
		else if (bpSelected.armor != null && bpTemp.armor != null && bpSelected.armor.key != bpTemp.armor.key)
		{
			return true;
		}
		else if (bpSelected.shield == null && bpTemp.shield != null)
		{
			return true;
		}
		else if (bpSelected.shield != null && bpTemp.shield == null)
		{
			return true;
		}
		else if (bpSelected.shield != null && bpTemp.shield != null && bpSelected.shield.key != bpTemp.shield.key)
		{
			return true;
		}
		int countSpecial = bpSelected.specials.Count();
		int countSpecialTemp = bpTemp.specials.Count();
		if (countSpecial != countSpecialTemp)
		{
			return true;
		}
		else
		{
			for (int i = 0; i < countSpecial; i++)
			{
				if (bpSelected.specials[i].key != bpTemp.specials[i].key)
				{
					return true;
				}
			}
		}
		int countWeapons = bpSelected.weapons.Count();
		int countWeaponsTemp = bpTemp.weapons.Count();
		if (countWeapons != countWeaponsTemp)
		{
			return true;
		}
		else
		{
			for (int i = 0; i < countWeapons; i++)
			{
				if (bpSelected.weapons[i].module.key != bpTemp.weapons[i].module.key)
				{
					return true;
				}
				else if (bpSelected.weapons[i].count != bpTemp.weapons[i].count)
				{
					return true;
				}
				else if (bpSelected.weapons[i].facing != bpTemp.weapons[i].facing)
				{
					return true;
				}
				int countEnabledMods = bpSelected.weapons[i].enabledMods.Count();
				int countEnabledModsTemp = bpTemp.weapons[i].enabledMods.Count();
				if (countEnabledMods != countEnabledModsTemp)
				{
					return true;
				}
				else
				{
					for (int j = 0; j < countEnabledMods; j++)
					{
						if (bpSelected.weapons[i].enabledMods[j].key != bpTemp.weapons[i].enabledMods[j].key)
						{
							return true;
						}
					}
				}
			}
		}
		return false;
	}

	public void OnCantBuildPopup()
	{
		UIManager.Get().ShowPopup(
            Localization.Get().GetText("FE_CANT_BUILDPOPUP_TITLE"), 
            Localization.Get().GetText("FE_NO_SLOT_AVAILABLE"), 
            new ButtonData(Localization.Get().GetText("FE_OK"), "Ok"));
	}

	/// <summary>
	/// Applies the popup choice to bpTemp by the module's slot type. Core modules replace their
	/// slot, specials replace or append, and weapons are updated, replaced, removed or appended. It
	/// then recomputes bpTemp, goes to edit and redraws. Choosing a special that bpTemp already has
	/// returns at once, without the recompute or redraw.
	/// </summary>
	public void OnSavePopupChanges(string key, int indx, int quantity, int facing, string enabledModifiers)
	{
		// An empty string gives no mods; otherwise the keys are comma-separated, so a,b gives two.
		List<string> enabledMods = enabledModifiers == string.Empty ? new List<string>() : enabledModifiers.Split(',').ToList();
		ShipModule module = SerializedData<ShipModule>.Get(key);
		if (module.slot.key == "shipslot_computer")
		{
			bpTemp.computer = module;
		}
		else if (module.slot.key == "shipslot_drive")
		{
			bpTemp.engine = module;
		}
		else if (module.slot.key == "shipslot_shield")
		{
			bpTemp.shield = module;
		}
		else if (module.slot.key == "shipslot_armor")
		{
			bpTemp.armor = module;
		}
		else if (module.slot.key == "shipslot_special")
		{
			foreach (ShipModule m in bpTemp.specials)
			{
				if (m.key == module.key)
				{
					return;
				}
			}
			// A special is placed when a slot is free or an index is given. A filled index is
			// overwritten; otherwise the module is appended.
			if (bpTemp.specials.Count < bpTemp.hull.specialSlots || indx != -1)
			{
				if (bpTemp.specials.ElementAtOrDefault(indx) != null)
				{
					bpTemp.specials[indx] = module;
				}
				else
				{
					bpTemp.specials.Add(module);
				}
			}
		}
		else if (module.slot.key == "shipslot_weapon")
		{
			WeaponSlot ws = new WeaponSlot();
			List<ShipModuleModType> eMods = new List<ShipModuleModType>();
			// indx names an existing weapon entry; -1 or an index past the end appends instead.
			if (bpTemp.weapons.Count - 1 >= indx && indx != -1)
			{
				// Same module: a positive quantity updates count, facing and mods, while zero or
				// less removes the entry and shifts later weapons down.
				if (bpTemp.weapons[indx].module.key == key)
				{
					if (quantity > 0)
					{
						bpTemp.weapons[indx].count = quantity;
						bpTemp.weapons[indx].facing = (TacticalShip.Side)facing;
						if (enabledMods.Count() > 0)
						{
							for (int i = 0; i < enabledMods.Count(); i++)
							{
								ShipModuleModType mod = SerializedData<ShipModuleModType>.Get(enabledMods[i]);
								eMods.Add(mod);
							}
						}
						bpTemp.weapons[indx].enabledMods = eMods;
						bpTemp.weapons[indx].CalculateFactors();
					}
					else
					{
						bpTemp.weapons.Remove(bpTemp.weapons[indx]);
					}
				}
				else
				{
					// Different module at the index: it is replaced only when the quantity is
					// positive; otherwise the old weapon stays.
					if (quantity > 0)
					{
						ws.count = quantity;
						ws.facing = (TacticalShip.Side)facing;
						ws.module = module;
						ws.CalculateFactors();
						bpTemp.weapons[indx] = ws;
						if (enabledMods.Count() > 0)
						{
							for (int i = 0; i < enabledMods.Count(); i++)
							{
								ShipModuleModType mod = SerializedData<ShipModuleModType>.Get(enabledMods[i]);
								eMods.Add(mod);
							}
						}
						bpTemp.weapons[indx].enabledMods = eMods;
					}
				}
			}
			else
			{
				if (quantity > 0)
				{
					ws.count = quantity;
					ws.facing = (TacticalShip.Side)facing;
					ws.module = module;
					ws.CalculateFactors();
					if (enabledMods.Count() > 0)
					{
						for (int i = 0; i < enabledMods.Count(); i++)
						{
							ShipModuleModType mod = SerializedData<ShipModuleModType>.Get(enabledMods[i]);
							eMods.Add(mod);
						}
					}
					ws.enabledMods = eMods;
					bpTemp.weapons.Add(ws);
				}
			}
		}
        // Recomputes derived values before redrawing.
        bpTemp.OnBlueprintUpgraded();
		state = EDIT_STATE;

		FillBluePrintData(bpTemp);
		currentModuleKey = string.Empty;
	}

	/// <summary>
	/// Discards bpTemp without sending anything and returns to the list view.
	/// </summary>
	public void OnEditShipCanceled()
	{
        UIManager.Get().DispatchMessage<UIStateStarmap>(new Message("ShowEmpireBar"));
		bpTemp.decalIdx = currentDecalIdx;
		bpTemp = null;
		state = VIEW_STATE;
		LoadBlueprintsData();
	}

	/// <summary>
	/// Struct for one fitted module: key, name, description, slot key, sub type, floored cost and
	/// size with miniaturization, uniqueness, icon, index, label, and damage per cooldown or -1.
	/// Cost 10 at modifier 0.85 gives 8.5, which is floored to 8.
	/// </summary>
	private void fillShipModule(ShipModule spModule, ShipBlueprint bp, string label, int id)
	{
		FlashString.PushStruct();
		FlashString.Append(spModule.key);
		FlashString.Append(spModule.GetName());
		FlashString.Append(spModule.GetDescription());
		FlashString.Append(spModule.slot.key);
		FlashString.Append(spModule.subType);
        FlashString.Append(Math.Floor(spModule.GetCost(bp.hull) * civ.GetMiniaturizationCostModifier(spModule)).ToString("0.##"));
		float size = spModule.GetSize(bp.hull) * civ.GetMiniaturizationSpaceModifier(spModule);
		FlashString.Append(size.ToString("0.##"));
		FlashString.Append(spModule.isUnique);
		FlashString.Append(spModule.icon);
		FlashString.Append(id);
		FlashString.Append(label != string.Empty ? Localization.Get().GetText(label) : string.Empty);
		FlashString.Append(spModule.weaponType != null ? (spModule.weaponType.maxDamage / spModule.weaponType.tacticalCooldown) : -1); // core systems have no damage stat
		FlashString.PopStruct();
	}

	/// <summary>
	/// Appends weapon details to an open struct, using bpTemp's mod-aware cost and size. Facing is
	/// Front for new modules, Any when a point defense mod is enabled, and the slot's facing
	/// otherwise; weapons without facing send Any. The used space preview replaces specificSlot
	/// when that slot holds a weapon.
	/// </summary>
	private void fillShipModule(WeaponSlot ws, ShipModule sm, int specificSlot = -1)
	{
		FlashString.Append(sm.GetName());
		FlashString.Append(sm.GetDescription());
        FlashString.Append(sm.GetIcon());


		FlashString.Append(Math.Floor(bpTemp.GetCostWithMods(ws, true)).ToString("0.##"));
		FlashString.Append(bpTemp.GetSizeWithMods(ws).ToString("0.##"));
		FlashString.Append(ws.count);
		FlashString.PushStruct(); //accpeted modifiers
        if (civ.knownModulesWithModifiersEnabled.Contains(sm))
        {
            for (int i = 0; i < sm.weaponType.acceptedModifiers.Count(); i++)
            {
                FlashString.PushStruct();
                FlashString.Append(sm.weaponType.acceptedModifiers[i]);
                ShipModuleModType mod = SerializedData<ShipModuleModType>.Get(sm.weaponType.acceptedModifiers[i]);
                FlashString.PushStruct();
                for (int j = 0; j < mod.excludedMods.Count(); j++)
                {
                    FlashString.Append(mod.excludedMods[j]);
                }
                FlashString.Append(string.Empty);
                FlashString.PopStruct();
                FlashString.Append(mod.costFactor);
                FlashString.Append(mod.sizeFactor);
                FlashString.PopStruct();
            }
        }
        else
        {
            for (int i = 0; i < sm.weaponType.acceptedModifiers.Count(); i++)
            {
                if (sm.weaponType.acceptedModifiers[i] != "modifier_point_defense")
                    continue;
                FlashString.PushStruct();
                FlashString.Append(sm.weaponType.acceptedModifiers[i]);
                ShipModuleModType mod = SerializedData<ShipModuleModType>.Get(sm.weaponType.acceptedModifiers[i]);
                FlashString.PushStruct();
                for (int j = 0; j < mod.excludedMods.Count(); j++)
                {
                    FlashString.Append(mod.excludedMods[j]);
                }
                FlashString.Append(string.Empty);
                FlashString.PopStruct();
                FlashString.Append(mod.costFactor);
                FlashString.Append(mod.sizeFactor);
                FlashString.PopStruct();
            }
        }
		FlashString.Append(string.Empty);
        FlashString.PopStruct();
		FlashString.PushStruct(); //enabled mods
		foreach (ShipModuleModType mods in ws.enabledMods)
		{
			FlashString.Append(mods.key);
		}
		FlashString.Append(string.Empty);
		FlashString.PopStruct();
        FlashString.Append(sm.weaponType.hasFacing);
		if (sm.weaponType.hasFacing)
		{
			if (newModule)
			{
				FlashString.Append((int)TacticalShip.Side.Front);
			}
			else
			{
				if (ws.enabledMods.FindAll((p) => p.isPointDefense).Count == 0)
				{
					FlashString.Append((int)ws.facing);
				}
				else
				{
					FlashString.Append((int)TacticalShip.Side.Any);
				}
			}
		}
		else
		{
			FlashString.Append((int)TacticalShip.Side.Any);
		}
		FlashString.Append(ws.DPS);
		if (newModule)
		{
			if (specificSlot != -1  && bpTemp.weapons.ElementAtOrDefault(specificSlot) != null)
			{
				FlashString.Append((bpTemp.GetUsedSpace() - bpTemp.GetSizeWithMods(bpTemp.weapons[specificSlot]) + bpTemp.GetSizeWithMods(ws)).ToString("0.##"));
			}
			else
			{
				FlashString.Append((bpTemp.GetUsedSpace() + bpTemp.GetSizeWithMods(ws)).ToString("0.##"));
			}
		}
		else
		{
			FlashString.Append(bpTemp.GetUsedSpace().ToString("0.##"));
		}
		FlashString.Append(bpTemp.GetHullTotalSpace(civ).ToString("0.##"));
	}

	/// <summary>
	/// Rebuilds the weapon preview on smTemp from the popup's quantity, facing and comma-separated
	/// mods, then redraws the details panel through its weapon path. Any point defense mod forces
	/// facing to Any.
	/// </summary>
	public void OnWeaponPopupChanged(int index, int quantity, int facing, string modifiers)
	{
		FlashString.Clear();
		bool isUnavaiablePD = false;
        float usedSpace = bpTemp.GetUsedSpace();
        float hullTotalSpace = bpTemp.GetHullTotalSpace(civ);
        float size = 0;
        float oldsize = 0;
        if (bpTemp.weapons.Count - 1 >= index && index != -1)
        {
			size = bpTemp.GetSizeWithMods(bpTemp.weapons[index]);
            oldsize = size;
            usedSpace -= oldsize;
        }
		List<string> enabledMods = modifiers == string.Empty ? new List<string>() : modifiers.Split(',').ToList();
		WeaponSlot ws = new WeaponSlot();
		ws.count = quantity;
		ws.facing = (TacticalShip.Side)facing;
		ws.module = smTemp;
		for (int i = 0; i < enabledMods.Count(); i++)
		{
			ShipModuleModType mod = SerializedData<ShipModuleModType>.Get(enabledMods[i]);
			if (mod.isPointDefense)
			{
                isUnavaiablePD = true;
				ws.facing = TacticalShip.Side.Any;
			}
			ws.enabledMods.Add(mod);
		}
		ws.CalculateFactors();
		FillPopupModuleDetailsPanel(string.Empty, index, ws.module, ws);
	}

	/// <summary>
	/// One struct per fitted weapon: module data, cost and size from the slot with miniaturization,
	/// index, facing, damage, count, damage per cooldown, range and damage tooltip rows, and the
	/// enabled mods with their factors. Excluded mods are sent as a list only when there are any.
	/// </summary>
	private void fillWeapons(ShipBlueprint bp)
	{
		List<WeaponSlot> allWeapons = bp.weapons;
		for (int i = 0; i < allWeapons.Count(); i++)
		{
			WeaponSlot ws = allWeapons[i];
			ShipModule sp = ws.module;
			FlashString.PushStruct();
			FlashString.Append(sp.key);
			FlashString.Append(sp.GetName());
			FlashString.Append(sp.GetDescription());
			FlashString.Append(sp.slot.key);
			FlashString.Append(sp.subType);
			FlashString.Append(Math.Floor(ws.GetCost(bp.hull) * civ.GetMiniaturizationCostModifier(sp)).ToString("0.##"));
			float size = ws.GetSize(bp.hull) * civ.GetMiniaturizationSpaceModifier(sp);
			FlashString.Append(size.ToString("0.##"));
			FlashString.Append(sp.isUnique);
			FlashString.Append(sp.icon);
			FlashString.Append(i);
			FlashString.Append((int)ws.facing);
			FlashString.Append(sp.weaponType.maxDamage);
			FlashString.Append(ws.count);
			FlashString.Append(sp.weaponType.maxDamage / sp.weaponType.tacticalCooldown);
			FlashString.PushStruct(); // tooltips
			FlashString.PushStruct();
			FlashString.Append("RANGE");
			FlashString.Append(sp.weaponType.weaponRange);
			FlashString.PopStruct();
			FlashString.PushStruct();
			FlashString.Append("DAMAGE");
			// Damage 20 with cooldown 4 reads "20 (5 DPS)".
			FlashString.Append(sp.weaponType.maxDamage + " (" + (sp.weaponType.maxDamage / sp.weaponType.tacticalCooldown) + " DPS)");
			FlashString.PopStruct();
			FlashString.PopStruct();
			FlashString.PushStruct(); // enabledmods
			for (int j = 0; j < ws.enabledMods.Count; j++) 
			{
			    ShipModuleModType mod = ws.enabledMods[j];
			    FlashString.PushStruct();
			    FlashString.Append(mod.key);
			    FlashString.Append(mod.GetName());
				FlashString.Append(mod.sizeFactor);
				FlashString.Append(mod.costFactor);
				FlashString.Append(mod.damageFactor);
                FlashString.Append((float)1);
                FlashString.Append((float)1);
			    if (mod.excludedMods.Count > 0)
			    {
			        FlashString.PushStruct();
			        for (int k = 0; k < mod.excludedMods.Count; k++)
			        {
			            FlashString.Append(mod.excludedMods[k]);
			        }
			        FlashString.Append(string.Empty);
			        FlashString.PopStruct();
			    }
			    FlashString.Append(string.Empty);
			    FlashString.PopStruct();
			}
			FlashString.Append(string.Empty);
			FlashString.PopStruct();
			FlashString.PopStruct();
		}
	}

	/// <summary>
	/// Sends count, facing, facing support and modifier lists for a weapon chosen in the popup.
	/// When the key equals the current weapon's key, the values of bpTemp's weapon at index are
	/// used; otherwise count 0 and facing 1. An unknown key sends an empty payload.
	/// </summary>
	public void GetWeaponInfo(string moduleKey, string currentWeaponKey, int index)
	{
		List<ShipModule> modules = new List<ShipModule>();
		int count = 0;
		int weaponFacing = 1;
		List<ShipModuleModType> enabledMods = new List<ShipModuleModType>();
		modules = civ.knownShipModules;
		FlashString.Clear();

		if (moduleKey == currentWeaponKey)
		{
			for (int i = 0; i < bpTemp.weapons.Count(); i++)
			{
				WeaponSlot bpWs = bpTemp.weapons[i];
				if (i == index)
				{
					count = bpWs.count;
					weaponFacing = (int)bpWs.facing;
					enabledMods = bpWs.enabledMods;
				}
			}
		}
		for (int i = 0; i < modules.Count(); i++)
		{
			ShipModule sm = modules[i];
			if (sm.key == moduleKey)
			{
				FlashString.Append(count);
				FlashString.Append(weaponFacing);
				FlashString.Append(sm.weaponType.hasFacing);
				FlashString.PushStruct(); // acceptedMods
                if (civ.knownModulesWithModifiersEnabled.Contains(sm))
                {
                    for (int j = 0; j < sm.weaponType.acceptedModifiers.Count(); j++)
                    {
                        FlashString.PushStruct();
                        FlashString.Append(sm.weaponType.acceptedModifiers[j]);
                        ShipModuleModType mod = SerializedData<ShipModuleModType>.Get(sm.weaponType.acceptedModifiers[j]);
                        FlashString.PushStruct();
                        for (int k = 0; k < mod.excludedMods.Count(); k++)
                        {
                            FlashString.Append(mod.excludedMods[k]);
                        }
                        FlashString.Append(string.Empty);
                        FlashString.PopStruct();
                        FlashString.Append(mod.costFactor);
                        FlashString.Append(mod.sizeFactor);
                        FlashString.PopStruct();
                    }
                }
                else
                {
                    for (int j = 0; j < sm.weaponType.acceptedModifiers.Count(); j++)
                    {
                        if (sm.weaponType.acceptedModifiers[j] != "modifier_point_defense")
                            continue;
                        FlashString.PushStruct();
                        FlashString.Append(sm.weaponType.acceptedModifiers[j]);
                        ShipModuleModType mod = SerializedData<ShipModuleModType>.Get(sm.weaponType.acceptedModifiers[j]);
                        FlashString.PushStruct();
                        for (int k = 0; k < mod.excludedMods.Count(); k++)
                        {
                            FlashString.Append(mod.excludedMods[k]);
                        }
                        FlashString.Append(string.Empty);
                        FlashString.PopStruct();
                        FlashString.Append(mod.costFactor);
                        FlashString.Append(mod.sizeFactor);
                        FlashString.PopStruct();
                    }
                }
                FlashString.Append(string.Empty);
                FlashString.PopStruct();
				FlashString.PushStruct(); //enabled mods
				for (int j = 0; j < enabledMods.Count(); j++)
				{
					FlashString.Append(enabledMods[j].key);
				}
				FlashString.Append(string.Empty);
				FlashString.PopStruct();
			}
		}
		CallSWFMethod("FillWeaponSelected", new object[] { FlashString.ToString() });
	}

	/// <summary>
	/// Leaves the screen only from view; in edit or new, nothing happens here.
	/// </summary>
	public void OnBtnBackClicked()
	{
		if (state == VIEW_STATE)
		{
			doneClicked = true;
			OnCloseScreen();
		}
	}

	public void OnCloseScreen()
	{
        GameStage.Ref.GetStage<StageShipBlueprintView>().End();
	}

    /// <summary>
    /// Cancel closes the chooser when it is open; otherwise the movie's own cancel handler is run.
    /// </summary>
    public void CancelWrapper()
    {
        if (popupOpened)
        {
            OnClosePopup();
        }
        else
        {
            CallSWFMethod("onCancelClicked");
        }
    }

    /// <summary>
    /// Closes the popup in the movie and here, leaving the editor in edit state.
    /// </summary>
    public void ClosePopupWrapper()
    {
        CallSWFMethod("OnClosePopupWrapper");
        OnClosePopup();
        state = EDIT_STATE;
    }

	public void EnableShipRotation(bool value)
	{
        GameStage.Ref.GetStage<StageShipBlueprintView>().EnableShipRotation(value);
	}

	/// <summary>
	/// Template blueprints upgrade at once with feedback. Custom ones ask first, and OnYesUpgrade
	/// then sends the same action.
	/// </summary>
	public void OnUpgradeClicked()
	{
        if (bpSelected.useTemplate)
		{
            Client.Send(new ActionUpgradeBlueprint(civ, bpSelected));
			CallSWFMethod("OnShowUpgradeFeedback");
            GameStage.Ref.GetStage<StageShipBlueprintView>().StartShipUpgrade();
		}
		else
		{
			UIManager.Get().ShowPopup(
                Localization.Get().GetText("FE_USER_SHIP_UPGRADE_TITLE"), 
                Localization.Format("FE_USER_SHIP_UPGRADE_DESCRIPTION", bpSelected.GetName()), 
                new ButtonData(Localization.Get().GetText("FE_YES"), "Yes", OnYesUpgrade, bpSelected.ID),
                new ButtonData(Localization.Get().GetText("FE_CANCEL"), "Cancel"));
		}
	}

	public void OnYesUpgrade(object param)
	{
        Client.Send(new ActionUpgradeBlueprint(civ, bpSelected));
		CallSWFMethod("OnShowUpgradeFeedback");
        GameStage.Ref.GetStage<StageShipBlueprintView>().StartShipUpgrade();
	}

	/// <summary>
	/// Ignored when there is no working copy.
	/// </summary>
	public void SetName(string name)
	{
		if (bpTemp != null)
		{
			bpTemp.name = name;
		}
	}

	/// <summary>
	/// Tooltip data comes from bpSelected in view and from bpTemp in edit or popup; new state shows
	/// no tooltip.
	/// </summary>
	public override void OnShowTooltip(string tooltip, params object[] additionalData)
	{
		if (state == VIEW_STATE && bpSelected != null)
		{
			UIManager.Get().ShowTooltip(TooltipGenerator.Get().GetTooltip(tooltip, bpSelected, additionalData), this, -1);
		}
		else if (state == EDIT_STATE && bpTemp != null)
		{
			UIManager.Get().ShowTooltip(TooltipGenerator.Get().GetTooltip(tooltip, bpTemp, additionalData), this, -1);
		}
        else if (state == POPUP_STATE && bpTemp != null)
        {
            UIManager.Get().ShowTooltip(TooltipGenerator.Get().GetTooltip(tooltip, bpTemp, additionalData), this, -1);
        }
	}

    /// <summary>
    /// Damage factor at a share of the range: 1 minus (share × decay factor) raised to the decay
    /// rate, clamped to 0..1. Share 0.5, decay factor 1 and rate 2 give 1 - 0.25 = 0.75.
    /// </summary>
    private float GetRangeFactor(ShipModule module, float rangePercentage)
    {
        float temp = 1 - (float)Math.Pow(rangePercentage * module.weaponType.rangeDecayFactor, module.weaponType.decayRate);
        if (temp < 0)
        {
            temp = 0;
        }
        else if (temp > 1)
        {
            temp = 1;
        }
        return temp;
    }

    /// <summary>
    /// Reacts only when the movie accepts mouse events. In edit, CONFIRM saves. In other states,
    /// the UCP event, while visible and on a human player's turn, is marked handled and acts as
    /// back.
    /// </summary>
    public override void OnUpdate()
    {
        base.OnUpdate();

        if (AcceptMouseEvents() != SWFMouseButton.NONE)
        {
            if (state == EDIT_STATE)
            {
                if (GameInput.Get().GetNavigationActionDown("CONFIRM"))
                {
                    // CONFIRM saves under the working copy's name, as an edit of the selected
                    // blueprint.
                    OnSaveBluePrint(bpTemp.GetName(true), true);
                }
            }
            else
            {
                if (Visible && VelnotoGame.Get().IsHumanPlayersTurn && GameInput.Get().OnUCPEvent("SWFShipBlueprintManagement::OnUpdate"))
                {
                    GameInput.Get().setUCPEventHandled();
                    OnBtnBackClicked();
                }
            }
        }
    }
}
