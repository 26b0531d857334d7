/*
 * Shows a popup of ship blueprints that can be upgraded, with the cost of each and the parts
 * before and after, and sends upgrade actions for one blueprint or all of them. Fill stores the
 * blueprints, the ship-id map and the local civilization, then builds a nested FlashString. Each
 * blueprint gets summary fields, a struct of old parts and a struct of new parts, and each new
 * part carries a change tag. Clicks record blueprint ids in upgradedBps, and a
 * MessageRefreshEmpire for the local civilization makes Refresh recompute affordability. OnRemoved
 * clears the record and unregisters the observer.
 */
using System.Collections.Generic;
using System.Linq;
using Backend.Civilizations;
using Backend.Fleets;
using UnityEngine;
using Scaleform;

public class SWFShipUpgradePopup : SWFMovie
{
	/// <summary>
	/// Maps a blueprint id to the ids of ships built from it; Fill must run before any click or
	/// Refresh, since both read it.
	/// </summary>
	private Dictionary<int, List<int>> shipsDic;

	/// <summary>
	/// Blueprint ids already sent for upgrade while this popup is shown; cleared in OnRemoved.
	/// </summary>
	private List<int> upgradedBps = new List<int>();

	private List<ShipBlueprint> bps;

	private Civilization civ;

	private bool selectFleetAfterUpgrade;

	public SWFShipUpgradePopup(string swfPath)
		: base(swfPath, ScaleModeType.SM_ShowAll)
	{
	}

	public void Fill(List<ShipBlueprint> blueprints, Dictionary<int, List<int>> ships, bool selectFleetAfterUpgrade)
	{
		shipsDic = ships;
		bps = blueprints;
		civ = Backend.Core.Client.GetLocalPlayerCivilization();
		this.selectFleetAfterUpgrade = selectFleetAfterUpgrade;
		float totalUpgradeCost = 0f;
		FlashString.Clear();
		string empty = string.Empty;
		foreach (ShipBlueprint blueprint in blueprints)
		{
			FlashString.PushStruct();
			FlashString.Append(blueprint.id);
			FlashString.Append(ships[blueprint.id].Count);
			FlashString.Append(blueprint.GetIcon(civ.race.filename, "holographic"));
			FlashString.Append(blueprint.GetName());
			FlashString.Append(blueprint.FinalUpgrade.GetName());
			// Per-ship cost times ship count; for example 12.5 for each of 4 ships gives 50, which
			// is checked against civ.billionCredits for this row.
			float upgradeCost = blueprint.GetUpgradeCost() * ships[blueprint.id].Count;
			FlashString.Append(upgradeCost);
			totalUpgradeCost += upgradeCost;
			FlashString.Append(upgradeCost <= civ.billionCredits);
			FlashString.PushStruct();
			// The old-parts struct lists only modules that had a previous module, each as icon,
			// "none" and key.
			foreach (ShipBlueprint.UpgradedModuleData upgradedModule in blueprint.GetUpgradedModules(blueprint.FinalUpgrade))
			{
				empty = string.Empty;
				if (upgradedModule.previousModule != null)
				{
					FlashString.PushStruct();
					FlashString.Append(upgradedModule.previousModule.icon);
					FlashString.Append("none");
					FlashString.Append(upgradedModule.previousModule.key);
					FlashString.PopStruct();
				}
			}
			// Old weapons are listed only when the weapon comparison reports a change.
			ShipBlueprint.UpgradedWeaponData upgradedWeapons = blueprint.GetUpgradedWeapons(blueprint.FinalUpgrade, true);
			if (upgradedWeapons.hasChanged)
			{
				foreach (WeaponSlot oldWeapon in upgradedWeapons.oldWeapons)
				{
					FlashString.PushStruct();
					FlashString.Append(oldWeapon.module.icon);
					FlashString.Append("none");
					FlashString.Append(oldWeapon.module.key);
					FlashString.PopStruct();
				}
			}
			// Ends the old-parts list with an empty field, as the new-parts list and the whole
			// payload also end.
			FlashString.Append(string.Empty);
			FlashString.PopStruct();
			FlashString.PushStruct();
			foreach (ShipBlueprint.UpgradedModuleData upgradedModule2 in blueprint.GetUpgradedModules(blueprint.FinalUpgrade))
			{
				empty = string.Empty;
				if (upgradedModule2.newModule == null)
				{
					continue;
				}
				FlashString.PushStruct();
				FlashString.Append((upgradedModule2.newModule != null) ? upgradedModule2.newModule.icon : string.Empty);
				// A module with no predecessor is tagged "new", a changed key "moduleUpgrade", and
				// the same key stays untagged.
				if (upgradedModule2.newModule != null && upgradedModule2.previousModule == null)
				{
					empty = "new";
				}
				else if (upgradedModule2.newModule != null && upgradedModule2.previousModule != null && upgradedModule2.newModule.key != upgradedModule2.previousModule.key)
				{
					empty = "moduleUpgrade";
				}
				FlashString.Append(empty);
				FlashString.Append(upgradedModule2.newModule.key);
				FlashString.PopStruct();
			}
			if (upgradedWeapons.hasChanged)
			{
				foreach (WeaponSlot newWeapon in upgradedWeapons.newWeapons)
				{
					empty = string.Empty;
					FlashString.PushStruct();
					FlashString.Append(newWeapon.module.icon);
					// A weapon with the same key and a higher count is "quantityUpgrade", while an
					// equal or lower count stays untagged. With no same key, a shared subType
					// makes it "moduleUpgrade", otherwise "new".
					WeaponSlot slot = upgradedWeapons.oldWeapons.Find((WeaponSlot w) => w.module.key == newWeapon.module.key);
					if (slot != null)
					{
						if (newWeapon.count > slot.count)
						{
							empty = "quantityUpgrade";
						}
					}
					else
					{
						slot = upgradedWeapons.oldWeapons.Find((WeaponSlot w) => w.module.subType == newWeapon.module.subType);
						if (slot != null)
						{
							empty = "moduleUpgrade";
						}
						else
						{
							empty = "new";
						}
					}
					FlashString.Append(empty);
					FlashString.Append(newWeapon.module.key);
					FlashString.PopStruct();
				}
			}
			FlashString.Append(string.Empty);
			FlashString.PopStruct();
			FlashString.PopStruct();
		}
		FlashString.Append(string.Empty);
		// Upgrade-all is enabled only when credits cover the summed cost of every row.
		bool value = civ.billionCredits >= totalUpgradeCost;
		CallSWFMethod("SetData", FlashString.ToString(), value);
	}

	public override void OnAdded(UIState byState)
	{
		Backend.Core.Client.Get().RegisterMessageObserver<MessageRefreshEmpire>(this, -1);
	}

	public override void OnRemoved(UIState byState)
	{
		upgradedBps.Clear();
		Backend.Core.Client.Get().UnregisterMessageObserver<MessageRefreshEmpire>(this, -1);
	}

	/// <summary>
	/// The id is recorded before sending so the next Refresh shows the row as done; when the flag
	/// is set, the selected fleet is unselected first.
	/// </summary>
	public void OnUpgradeClicked(int blueprintID)
	{
		upgradedBps.Add(blueprintID);
		if (selectFleetAfterUpgrade)
		{
			GameStage.Ref.GetStage<StageGalaxyView>().UnselectFleet();
		}
		Backend.Core.Client.Send(new ActionUpgradeShips(civ, shipsDic[blueprintID], selectFleetAfterUpgrade));
	}

	/// <summary>
	/// Flattens every ship id into one action, marks every blueprint as upgraded, then closes the
	/// popup.
	/// </summary>
	public void OnUpgradeAllClicked()
	{
		upgradedBps.AddRange(shipsDic.Keys);
		List<int> list = new List<int>();
		foreach (List<int> value in shipsDic.Values)
		{
			list.AddRange(value);
		}
		if (selectFleetAfterUpgrade)
		{
			GameStage.Ref.GetStage<StageGalaxyView>().UnselectFleet();
		}
		Backend.Core.Client.Send(new ActionUpgradeShips(civ, list, selectFleetAfterUpgrade));
		OnBtnBackClicked();
	}

	/// <summary>
	/// Each row sends its id, whether it is affordable and not yet upgraded, and its upgraded flag.
	/// Upgrade-all stays enabled while the cost of unupgraded rows is affordable and fewer ids are
	/// recorded than blueprints exist.
	/// </summary>
	public void Refresh()
	{
		FlashString.Clear();
		float remainingCost = 0f;
		foreach (ShipBlueprint bp in bps)
		{
			FlashString.PushStruct();
			FlashString.Append(bp.id);
			float upgradeCost = bp.GetUpgradeCost() * shipsDic[bp.ID].Count;
			bool alreadyUpgraded = upgradedBps.Contains(bp.id);
			FlashString.Append(upgradeCost <= civ.billionCredits && !alreadyUpgraded);
			if (!alreadyUpgraded)
			{
				remainingCost += upgradeCost;
			}
			FlashString.Append(alreadyUpgraded);
			FlashString.PopStruct();
		}
		FlashString.Append(string.Empty);
		CallSWFMethod("Refresh", FlashString.ToString(), remainingCost <= civ.billionCredits && upgradedBps.Count < bps.Count, remainingCost);
	}

	public void OnBtnBackClicked()
	{
		UIManager.Get().GetCurrentState().OnEscape();
	}

	public override void OnMessage(Message message)
	{
		base.OnMessage(message);
		// Refreshes only for the local civilization, since other empires' updates do not change
		// this player's credits.
		if (message is MessageRefreshEmpire && ((MessageRefreshEmpire)message).civilizationID == Backend.Core.Client.GetLocalCivilizationID())
		{
			Refresh();
		}
	}

	public override void OnUpdate()
	{
		base.OnUpdate();
		// While the popup is visible and takes mouse input on a human turn, the UCP event is
		// marked handled and closes the popup.
		if (AcceptMouseEvents() != SWFMouseButton.NONE && base.Visible && VelnotoGame.Get().IsHumanPlayersTurn && GameInput.Get().OnUCPEvent("SWFShipUpgradePopup::OnUpdate"))
		{
			GameInput.Get().setUCPEventHandled();
			OnBtnBackClicked();
		}
	}
}
