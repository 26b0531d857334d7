/*
 * Runs the empire management screen. It packs the local player's civilization, colonies, build
 * catalogues and stock exchange figures into FlashString records and pushes each record to the
 * Scaleform movie through CallSWFMethod. The movie calls the public handlers back with indices
 * into the civilization's Colonies list. Most handlers send a command through Client.Send, and
 * many then call Refresh, which rebuilds the empire header, the colony rows and the tax selection
 * in that order. While the movie is attached, refresh messages for the local civilization re-sync
 * the screen. Two fields carry state between calls: the selected colony and the flagged-only
 * filter.
 */
using Backend.Civilizations;
using Backend.Core;
using Backend.Espionage;
using Backend.Fleets;
using Backend.Galaxy;
using Backend.Research;
using Backend.Settlements;
using Scaleform;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class SWFEmpireManagement : SWFMovie
{
	/// <summary>
	/// The selected colony. LoadColoniesData sets it to the first listed colony when it is null,
	/// and OnColonySelected replaces it. The row builders compare each row against its ID, and
	/// HideInvalidBuildables reads it directly, so a colony list must have been loaded before those
	/// run.
	/// </summary>
	private Colony currentColony;

	/// <summary>
	/// When true, LoadColoniesData leaves out colonies that are not in the civilization's
	/// flaggedColonies. OnShowFlaggedColoniesChanged sets it and redraws the screen.
	/// </summary>
	private bool showOnlyFlaggedColonies;

	public SWFEmpireManagement(string swfPath) : base(swfPath, ScaleModeType.SM_ShowAll)
	{
		// The tax entries depend only on the loop index and a localized label, so they are sent
		// once, when the movie is built.
		this.FillTaxesDropDown();
	}

	public override void OnAdded(UIState byState)
	{
		// Without a client there is no civilization or message bus, so nothing is loaded or
		// subscribed. OnRemoved makes the same check before unsubscribing, which keeps the two
		// methods paired.
		if (Client.Get() != null)
		{
			this.LoadInterstellarStockExchangeData();
			Client.Get().RegisterMessageObserver<MessageRefreshEmpire>(this, -1);
			Client.Get().RegisterMessageObserver<MessageRefreshPlanet>(this, -1);
		}
	}

	public override void OnRemoved(UIState byState)
	{
		if (Client.Get() != null)
		{
			Client.Get().UnregisterMessageObserver<MessageRefreshEmpire>(this, -1);
			Client.Get().UnregisterMessageObserver<MessageRefreshPlanet>(this, -1);
		}
	}

	/// <summary>
	/// Messages for other civilizations are ignored. An empire refresh reloads the stock exchange
	/// panel and then the whole screen. A planet refresh acts on refreshType bit flags. Credits are
	/// resent on every local planet refresh whatever flags it carries, and the top bar is told to
	/// update its credits too.
	/// </summary>
	public override void OnMessage(Message msg)
	{
		if (msg.IsType<MessageRefreshEmpire>())
		{
			MessageRefreshEmpire messageRefreshEmpire = msg as MessageRefreshEmpire;
			if (messageRefreshEmpire.civilizationID != Client.GetLocalPlayerCivilization().ID)
			{
				return;
			}
			this.LoadInterstellarStockExchangeData();
			this.Refresh();
		}
		if (msg.IsType<MessageRefreshPlanet>())
		{
			MessageRefreshPlanet msgR = msg as MessageRefreshPlanet;
			if (msgR.relevantCivilization.ID != Client.GetLocalCivilizationID())
			{
				return;
			}
			// A masked bit test, so one message can carry several flags at once, such as
			// ProductionItem together with ColonyFocus, and can trigger several of the updates
			// below.
			if ((msgR.refreshType & MessageRefreshPlanet.RefreshType.ProductionItem) == MessageRefreshPlanet.RefreshType.ProductionItem)
			{
				MajorCivilization civ = Client.GetLocalPlayerCivilization() as MajorCivilization;
				// The message names a planet, so the colony is matched on its Placement ID, not
				// its colony ID. When no local colony sits on that planet, both the row update and
				// the popup update are skipped.
				Colony col = civ.colonies.Find((Colony c) => c.Placement.ID == msgR.planetID);
				if (col != null)
				{
					// The flagged state is looked up by colony ID, the same way LoadColoniesData
					// does it, so the redrawn row shows the same flag as a full reload would.
					this.UpdateSpecificColony(civ, col, civ.flaggedColonies.Find((Colony p) => p.ID == col.ID) != null);
					UIManager.Get().GetState<UIStateEmpireManagement>(0, string.Empty).UpdateBuildPopup(col);
				}
			}
			if ((msgR.refreshType & MessageRefreshPlanet.RefreshType.ColonyFocus) == MessageRefreshPlanet.RefreshType.ColonyFocus)
			{
				this.CallSWFMethod("SetEmpireFocus", new object[]
				{
					(int)Client.GetLocalPlayerCivilization().empireFocus
				});
			}
			this.CallSWFMethod("SetEmpireCredits", new object[]
			{
				(int)Client.GetLocalPlayerCivilization().billionCredits
			});
			UIManager.Get().DispatchMessage<SWFEmpireTopBar>(new Message("UpdateEmpireCredits", null));
		}
	}

	public void FillTaxesDropDown()
	{
		FlashString.Clear();
		// The loop bound is inclusive, so it makes six entries, for 0 to 5 credits per citizen, in
		// ascending order. Each one is its own struct holding the number and the localized label.
		for (int i = 0; i <= 5; i++)
		{
			FlashString.PushStruct();
			FlashString.Append(i + " " + Localization.Get().GetText("FE_BC_PER_CITIZEN"));
			FlashString.PopStruct();
		}
		this.CallSWFMethod("FillTaxesDropDown", new object[]
		{
			FlashString.ToString()
		});
	}

	/// <summary>
	/// Builds the empire header record. The fields are appended in a fixed order that the movie
	/// reads by position, so adding, removing or reordering an Append shifts every field after it.
	/// Game-view mouse and wheel input are turned off while the screen is up, and OnBtnBackClicked
	/// turns them back on. The focus and build option lists are sent first, because the rows sent
	/// later carry numbers from those lists.
	/// </summary>
	public void LoadEmpireData()
	{
		GameInput.Get().DisableMouseInput(true);
		GameInput.Get().DisableMouseWheel(true);
		this.FillColonyFocusOptions();
		this.FillColonyBuildOptions();
		FlashString.Clear();
		Civilization localPlayerCivilization = Client.GetLocalPlayerCivilization();
		FlashString.Append(localPlayerCivilization.race.logo);
		FlashString.Append(localPlayerCivilization.Name);
		FlashString.Append(localPlayerCivilization.race.color);
		if (localPlayerCivilization.capitalColony == null)
		{
			// The text "None" is sent as it stands when the civilization has no capital.
			FlashString.Append("None");
		}
		else
		{
			FlashString.Append(localPlayerCivilization.capitalColony.ColonizedPlanet.Name);
		}
		FlashString.Append(localPlayerCivilization.colonies.Sum((Colony c) => c.Population));
		FlashString.Append(localPlayerCivilization.colonies.Sum((Colony c) => c.Strikers));
		FlashString.Append(localPlayerCivilization.colonies.Count);
		FlashString.Append((int)localPlayerCivilization.billionCredits);
		// Income and upkeep are added together as returned and sent as a single net figure.
		FlashString.Append(localPlayerCivilization.CalculateTotalIncome() + localPlayerCivilization.CalculateTotalUpkeep());
		FlashString.Append((int)localPlayerCivilization.taxation);
		// Research treaty income is included in the research points shown.
		FlashString.Append(localPlayerCivilization.CalculateResearchPoints() + localPlayerCivilization.diplomacy.GetResearchTreatyIncome());
		Technology technology = null;
		if (localPlayerCivilization.HasActiveResearch)
		{
			technology = localPlayerCivilization.research.CurrentResearch;
		}
		// When nothing is being researched, every research field still gets a placeholder, an
		// empty string or 0. This keeps the field count fixed, so the fields that follow keep
		// their positions.
		FlashString.Append((!(technology != null)) ? string.Empty : technology.icon);
		FlashString.Append((!(technology != null)) ? string.Empty : localPlayerCivilization.research.GetCurrentResearchName());
		FlashString.Append((!(technology != null)) ? 0 : localPlayerCivilization.GetTechResearchETA(technology));
		FlashString.Append((technology == null) ? 0f : localPlayerCivilization.GetTechCurrentProgress(technology));
		FlashString.Append((technology == null) ? 0f : localPlayerCivilization.GetTechProjectedProgress(technology));
		FlashString.Append((int)localPlayerCivilization.empireFocus);
		// Opens a nested list with one struct for each tradeable resource the empire holds.
		// Non-tradeable types are skipped before any counts are taken.
		FlashString.PushStruct();
		SerializedData<PlanetaryResourceType>.ToArray(out var resources);
		foreach (PlanetaryResourceType planetaryResourceType in resources)
		{
			if (!planetaryResourceType.isTradeable)
			{
				continue;
			}
			int tradeableResourceCount = localPlayerCivilization.GetTradeableResourceCount(planetaryResourceType);
			int rawTradeableResourceProduction = localPlayerCivilization.GetRawTradeableResourceProduction(planetaryResourceType);
			int tradeableResourceImports = localPlayerCivilization.GetTradeableResourceImports(planetaryResourceType);
			// The share of the held count that comes neither from own production nor from imports.
			// For example, a count of 10 with production 6 and imports 3 gives 1.
			int value = tradeableResourceCount - rawTradeableResourceProduction - tradeableResourceImports;
			string description = planetaryResourceType.description;
			// Resources with a zero count are left out. Their production and import getters have
			// still run by this point.
			if (tradeableResourceCount != 0)
			{
				FlashString.PushStruct();
				FlashString.Append(planetaryResourceType.icon);
				FlashString.Append(tradeableResourceCount);
				FlashString.Append(rawTradeableResourceProduction);
				FlashString.Append(tradeableResourceImports);
				FlashString.Append(value);
				FlashString.Append(planetaryResourceType.name);
				FlashString.Append(description);
				FlashString.PopStruct();
			}
		}
		// Every nested list in this file ends with an empty string before PopStruct, so a list
		// with no entries still holds one element.
		FlashString.Append(string.Empty);
		FlashString.PopStruct();
		FlashString.Append("assets/planet/worker/" + localPlayerCivilization.race.filename + "/1_off.png");
		FlashString.Append((!(technology != null)) ? string.Empty : technology.key);
		this.CallSWFMethod("FillEmpireData", new object[]
		{
			FlashString.ToString()
		});
		// Reapplies the owning state's keyboard scheme once the movie holds the new data.
		base.Owner.ApplyKeyboardSchemeEx();
	}

	/// <summary>
	/// Indices are positions in the unsorted Colonies list, as written into each row by
	/// LoadColoniesData. Unlike RemoveItemOnQueue, this does not redraw the screen.
	/// </summary>
	public void MoveItemOnQueue(int colonyIndex, int sourceindex, int destination)
	{
		Civilization localPlayerCivilization = Client.GetUniverse().GetLocalPlayerCivilization();
		Colony c = localPlayerCivilization.Colonies[colonyIndex];
		Client.Send(new ReorderProduction(c, sourceindex, destination));
	}

	public void RemoveItemOnQueue(int colonyIndex, int sourceindex)
	{
		Civilization localPlayerCivilization = Client.GetUniverse().GetLocalPlayerCivilization();
		Colony c = localPlayerCivilization.Colonies[colonyIndex];
		Client.Send(new CancelProduction(c, sourceindex));
		this.Refresh();
	}

	/// <summary>
	/// Builds one row per colony, ordered by founding turn and filtered by the flagged-only
	/// setting. Each row starts with the colony's position in the unsorted Colonies list, which is
	/// the index the movie sends back to every handler. The row layout must stay field-for-field
	/// the same as UpdateSpecificColony, which redraws a single row.
	/// </summary>
	public void LoadColoniesData()
	{
		Civilization localPlayerCivilization = Client.GetUniverse().GetLocalPlayerCivilization();
		IOrderedEnumerable<Colony> orderedEnumerable = from c in localPlayerCivilization.Colonies
		orderby c.TurnOfFoundation
		select c;
		FlashString.Clear();
		foreach (Colony c2 in orderedEnumerable)
		{
			// The local civilization is cast to MajorCivilization to reach flaggedColonies. The
			// lookup compares colony IDs.
			bool isFlagged = (localPlayerCivilization as MajorCivilization).flaggedColonies.Find((Colony p) => p.ID == c2.ID) != null;
			if (!this.showOnlyFlaggedColonies || isFlagged)
			{
				// The selection is set only while it is empty, so it survives later refreshes.
				// With the filter on, the first flagged colony by founding turn becomes the
				// selection.
				if (this.currentColony == null)
				{
					this.currentColony = c2;
				}
				FlashString.PushStruct();
				FlashString.Append(localPlayerCivilization.Colonies.IndexOf(c2));
				FlashString.Append(c2.ColonizedPlanet.Biome.icon);
				FlashString.Append(c2.ColonizedPlanet.Size.scaleFactor);
				FlashString.Append(c2.ColonizedPlanet.Name);
				FlashString.Append(c2.ColonizedPlanet.Size.name);
				FlashString.Append(Localization.Get().GetText(c2.ColonizedPlanet.Biome.classType) + " - " + Localization.Get().GetText(c2.ColonizedPlanet.Biome.name));
				FlashString.Append(c2.ColonizedPlanet.MineralRichness.name);
				FlashString.Append(c2.Population);
				FlashString.Append(c2.MaxPopulation);
				// Morale is scaled to a percentage and sent as text. For example, 0.75 becomes
				// "75".
				FlashString.Append(c2.Morale * 100f + string.Empty);
				FlashString.Append(c2.Strikers);
				FlashString.Append((int)c2.Focus);
				// Net credits are output minus upkeep, cut by BLOCKADE_INCOME_HIT while the colony
				// is blockaded, then truncated to an int. For example, with output 50, upkeep 10
				// and a hit of 0.5, a blockaded colony shows 20 and an unblockaded one shows 40.
				FlashString.Append((int)((c2.GetCreditOutput(false) - c2.GetUpkeepValue()) * (1f - ((!c2.IsBlockaded) ? 0f : Colony.BLOCKADE_INCOME_HIT))));
				FlashString.Append(c2.GetNetFoodPoints());
				FlashString.Append(c2.GetResearchPoints());
				FlashString.Append(c2.GetProductionPoints());
				IBuildable value = c2.GetCurrentProductionBuildable();
				List<ProductionQueueItem> list = c2.GetProductionQueueItems();
				// The head of the queue is dropped from this list because it is sent separately as
				// the current build just below. The nested list then holds only the items queued
				// after it.
				if (list.Count > 0)
				{
					list.RemoveAt(0);
				}
				FlashString.Append((value != null) ? value.GetIcon(c2.Owner.race.filename, "holographic") : string.Empty);
				FlashString.Append((value != null) ? value.GetName() : string.Empty);
				int currentProductionETA = c2.GetCurrentProductionETA();
				// An ETA of 0 is shown as "-".
				FlashString.Append((currentProductionETA != 0) ? currentProductionETA.ToString() : "-");
				FlashString.Append((value != null) ? value.GetIdentifierAsString() : string.Empty);
				FlashString.PushStruct();
				for (int i = 0; i < list.Count; i++)
				{
					value = list[i].Buildable;
					FlashString.PushStruct();
					FlashString.Append((value != null) ? value.GetIcon(c2.Owner.race.filename, "holographic") : string.Empty);
					FlashString.Append((value != null) ? value.GetName() : string.Empty);
					FlashString.Append((value != null) ? value.GetIdentifierAsString() : string.Empty);
					FlashString.PopStruct();
				}
				FlashString.Append(string.Empty);
				FlashString.PopStruct();
				// The orbiting fleet is shown through its first ship's blueprint icon. A fleet ID
				// of -1 means no fleet, and the icon is then empty.
				Fleet value2 = (c2.ColonizedPlanet == null) ? null : c2.ColonizedPlanet.HasAnyOrbitingFleet(localPlayerCivilization);
				FlashString.Append((value2 != null) ? value2.Ships[0].blueprint.GetIcon(localPlayerCivilization.race.filename, "holographic") : string.Empty);
				FlashString.Append((value2 != null) ? value2.ID : -1);
				FlashString.Append((!c2.IsBlockaded) ? string.Empty : "blocked");
				FlashString.Append(isFlagged);
				// Marks the row of the selected colony so the movie can highlight it.
				FlashString.Append(this.currentColony.ID == c2.ID);
				FlashString.Append("assets/planet/worker/" + localPlayerCivilization.race.filename + "/1_off.png");
				FlashString.Append(string.Format("{0}/{1}", c2.ColonizedPlanet.Pollution, c2.ColonizedPlanet.Size.pollutionCapacity));
				FlashString.Append(c2.ColonizedPlanet.GetGravityLevel().ToString());
				// Joins localized resource names with ", " and adds the localized moon label when
				// the planet has one. When nothing is listed, the key "FE_NONE" is sent
				// unlocalized. For example, one resource plus a moon gives "Name, Moon".
				string text = string.Empty;
				if (c2.ColonizedPlanet.planetaryResources.Keys.Count > 0)
				{
					foreach (PlanetaryResourceType current in c2.ColonizedPlanet.planetaryResources.Keys)
					{
						if (text != string.Empty)
						{
							text += ", ";
						}
						text += Localization.Get().GetText(current.name);
					}
				}
				if (c2.ColonizedPlanet.HasMoon())
				{
					if (text.Length != 0)
					{
						text += ", ";
					}
					text += Localization.Get().GetText("UCP_EMPIRE_MANAGEMENT_MOON");
				}
				if (text.Length == 0)
				{
					text = "FE_NONE";
				}
				FlashString.Append(text);
				FlashString.Append(c2.MarinesCount + "/" + c2.GetMarinesCapacity());
				// Security is sent as a whole-number percentage. For example, 0.456 becomes "46".
				FlashString.Append((c2.GetSecurityRating() * 100f).ToString("0"));
				// Buying is offered only when the queue is not empty and the colony can buy. The
				// price is that of the queue head, or 0 for an empty queue.
				FlashString.Append(c2.ProductionQueue.Length > 0 && c2.CanBuy());
				FlashString.Append((c2.ProductionQueue.Length <= 0) ? 0f : c2.GetBuyingPrice(c2.ProductionQueue[0].Buildable));
				// Status icon list. Each active condition adds a struct holding an icon path and a
				// tooltip key, and the order of the checks below is the order the icons are listed
				// in.
				FlashString.PushStruct();
				// The penalty value serves only as a flag here. It is nonzero exactly when the
				// colony needs gravity generators.
				float gravityPenalty = (!c2.RequiresGravityGenerators()) ? 0f : -0.5f;
				if (gravityPenalty != 0f)
				{
					FlashString.PushStruct();
					FlashString.Append("assets/icons/gravity.png");
					FlashString.Append("TOOLTIP_COLONY_EVENT_GRAVITY_" + c2.ColonizedPlanet.GetGravityLevel().ToString().ToUpper());
					FlashString.PopStruct();
				}
				if (c2.blockader != null)
				{
					FlashString.PushStruct();
					FlashString.Append("assets/icons/blockaded.png");
					FlashString.Append("UCP_TOOLTIP_COLONY_BLOCKADE");
					FlashString.PopStruct();
				}
				// The pollution icon is added only when the colony belongs to the local player and
				// the planet's pollution is over its relevance threshold.
				if (c2.Owner == Client.GetLocalPlayerCivilization() && c2.ColonizedPlanet.IsPollutionOverRelevanceThreshold())
				{
					FlashString.PushStruct();
					FlashString.Append("assets/icons/pollution.png");
					FlashString.Append("UCP_EMPIRE_EVENT_DEGRADED_FOOD");
					FlashString.PopStruct();
				}
				if (c2.GetPlagueModifier() != 1f)
				{
					FlashString.PushStruct();
					FlashString.Append("assets/icons/plague.png");
					FlashString.Append("TOOLTIP_COLONY_EVENT_PLAGUE");
					FlashString.PopStruct();
				}
				if (c2.isStarSupernova())
				{
					FlashString.PushStruct();
					FlashString.Append("assets/icons/supernova.png");
					FlashString.Append("TOOLTIP_SYSTEM_EVENT_SUPERNOVA");
					FlashString.PopStruct();
				}
				if (c2.inTimeAnomaly())
				{
					FlashString.PushStruct();
					FlashString.Append("assets/icons/time_anomaly.png");
					FlashString.Append("TOOLTIP_SYSTEM_EVENT_TIME_ANOMALY");
					FlashString.PopStruct();
				}
				if (c2.isCometDestination())
				{
					FlashString.PushStruct();
					FlashString.Append("assets/icons/comet.png");
					FlashString.Append("TOOLTIP_SYSTEM_EVENT_COMET");
					FlashString.PopStruct();
				}
				if (c2.GetPopulationGrowthMultiplierBonusFromEvents() != 0f)
				{
					FlashString.PushStruct();
					FlashString.Append("assets/icons/population_boost.png");
					FlashString.Append("TOOLTIP_COLONY_EVENT_POPULATION");
					FlashString.PopStruct();
				}
				if (c2.IsAssimilatingCitizens())
				{
					FlashString.PushStruct();
					FlashString.Append("assets/icons/assimilation.png");
					FlashString.Append("TOOLTIP_COLONY_EVENT_ASSIMILATION");
					FlashString.PopStruct();
				}
				if (c2.IsInRevolt)
				{
					FlashString.PushStruct();
					FlashString.Append("assets/icons/revolt.png");
					FlashString.Append("TOOLTIP_COLONY_EVENT_REVOLT");
					FlashString.PopStruct();
				}
				if (c2.HasEffect(MissionEffect.SabotateResearch))
				{
					FlashString.PushStruct();
					FlashString.Append("assets/icons/icon_hacking.png");
					FlashString.Append("TOOLTIP_COLONY_EVENT_HACKING");
					FlashString.PopStruct();
				}
				if (c2.HasEffect(MissionEffect.SabotageFoodSurplus))
				{
					FlashString.PushStruct();
					FlashString.Append("assets/icons/icon_famine.png");
					FlashString.Append("TOOLTIP_COLONY_EVENT_FAMINE");
					FlashString.PopStruct();
				}
				if (c2.HasEffect(MissionEffect.SabotageProduction))
				{
					FlashString.PushStruct();
					FlashString.Append("assets/icons/icon_strike.png");
					FlashString.Append("TOOLTIP_COLONY_EVENT_STRIKE");
					FlashString.PopStruct();
				}
				FlashString.Append(string.Empty);
				FlashString.PopStruct();
				FlashString.Append(c2.Autobuild);
				FlashString.Append(c2.MarinesCount);
				// Pollution as a floored percentage of capacity. The float cast avoids integer
				// division: 30 out of 120 gives 25.
				FlashString.Append(Mathf.FloorToInt((float)c2.ColonizedPlanet.Pollution / c2.ColonizedPlanet.Size.pollutionCapacity * 100f));
				value = c2.GetCurrentProductionBuildable();
				// Whether the current build can be bought, and whether it has already been bought,
				// are sent separately. Both are false when nothing is in production.
				FlashString.Append((value != null) ? value.CanBuy() : false);
				FlashString.Append((c2.GetCurrentProduction() != null) ? c2.GetCurrentProduction().IsBought : false);
				FlashString.Append(c2.autoCleanupPollution > 0f);
				FlashString.Append(c2.buildKey);
				FlashString.PopStruct();
			}
		}
		this.CallSWFMethod("FillColoniesData", new object[]
		{
			FlashString.ToString()
		});
	}

	/// <summary>
	/// Resends one colony row in the same layout as LoadColoniesData. The colony's index comes
	/// first, outside the struct, so the movie can replace the matching row in place. The caller
	/// passes in the flag state.
	/// </summary>
	private void UpdateSpecificColony(Civilization civ, Colony colony, bool colonyFlagged)
	{
		FlashString.Clear();
		FlashString.Append(civ.Colonies.IndexOf(colony));
		FlashString.PushStruct();
		FlashString.Append(civ.Colonies.IndexOf(colony));
		FlashString.Append(colony.ColonizedPlanet.Biome.icon);
		FlashString.Append(colony.ColonizedPlanet.Size.scaleFactor);
		FlashString.Append(colony.ColonizedPlanet.Name);
		FlashString.Append(colony.ColonizedPlanet.Size.name);
		FlashString.Append(Localization.Get().GetText(colony.ColonizedPlanet.Biome.classType) + " - " + Localization.Get().GetText(colony.ColonizedPlanet.Biome.name));
		FlashString.Append(colony.ColonizedPlanet.MineralRichness.name);
		FlashString.Append(colony.Population);
		FlashString.Append(colony.MaxPopulation);
		FlashString.Append(colony.Morale * 100f + string.Empty);
		FlashString.Append(colony.Strikers);
		FlashString.Append((int)colony.Focus);
		FlashString.Append((int)((colony.GetCreditOutput(false) - colony.GetUpkeepValue()) * (1f - ((!colony.IsBlockaded) ? 0f : Colony.BLOCKADE_INCOME_HIT))));
		FlashString.Append(colony.GetNetFoodPoints());
		FlashString.Append(colony.GetResearchPoints());
		FlashString.Append(colony.GetProductionPoints());
		IBuildable value = colony.GetCurrentProductionBuildable();
		List<ProductionQueueItem> list = colony.GetProductionQueueItems();
		if (list.Count > 0)
		{
			list.RemoveAt(0);
		}
		FlashString.Append((value != null) ? value.GetIcon(colony.Owner.race.filename, "holographic") : string.Empty);
		FlashString.Append((value != null) ? value.GetName() : string.Empty);
		int currentProductionETA = colony.GetCurrentProductionETA();
		FlashString.Append((currentProductionETA != 0) ? currentProductionETA.ToString() : "-");
		FlashString.Append((value != null) ? value.GetIdentifierAsString() : string.Empty);
		FlashString.PushStruct();
		for (int i = 0; i < list.Count; i++)
		{
			value = list[i].Buildable;
			FlashString.PushStruct();
			FlashString.Append((value != null) ? value.GetIcon(colony.Owner.race.filename, "holographic") : string.Empty);
			FlashString.Append((value != null) ? value.GetName() : string.Empty);
			FlashString.Append((value != null) ? value.GetIdentifierAsString() : string.Empty);
			FlashString.PopStruct();
		}
		FlashString.Append(string.Empty);
		FlashString.PopStruct();
		Fleet value2 = (colony.ColonizedPlanet == null) ? null : colony.ColonizedPlanet.HasAnyOrbitingFleet(civ);
		FlashString.Append((value2 != null) ? value2.Ships[0].blueprint.GetIcon(civ.race.filename, "holographic") : string.Empty);
		FlashString.Append((value2 != null) ? value2.ID : -1);
		FlashString.Append((!colony.IsBlockaded) ? string.Empty : "blocked");
		FlashString.Append(colonyFlagged);
		// currentColony must already be set, because its ID is read without a null check.
		FlashString.Append(this.currentColony.ID == colony.ID);
		FlashString.Append("assets/planet/worker/" + civ.race.filename + "/1_off.png");
		FlashString.Append(string.Format("{0}/{1}", colony.ColonizedPlanet.Pollution, colony.ColonizedPlanet.Size.pollutionCapacity));
		FlashString.Append(colony.ColonizedPlanet.GetGravityLevel().ToString());
		// Each resource name gets a trailing space and comma, and the final comma is then trimmed.
		// For resources A and B this yields "A ,B ".
		string text = string.Empty;
		if (colony.ColonizedPlanet.planetaryResources.Keys.Count > 0)
		{
			foreach (PlanetaryResourceType current in colony.ColonizedPlanet.planetaryResources.Keys)
			{
				text = text + Localization.Get().GetText(current.name) + " ";
				text += ",";
			}
			text = text.TrimEnd(new char[]
			{
				','
			});
		}
		else
		{
			text = "FE_NONE";
		}
		FlashString.Append(text);
		FlashString.Append(colony.MarinesCount + "/" + colony.GetMarinesCapacity());
		FlashString.Append((colony.GetSecurityRating() * 100f).ToString("0"));
		FlashString.Append(colony.ProductionQueue.Length > 0 && colony.CanBuy());
		FlashString.Append((colony.ProductionQueue.Length <= 0) ? 0f : colony.GetBuyingPrice(colony.ProductionQueue[0].Buildable));
		FlashString.PushStruct();
		float gravityPenalty = (!colony.RequiresGravityGenerators()) ? 0f : -0.5f;
		if (gravityPenalty != 0f)
		{
			FlashString.PushStruct();
			FlashString.Append("assets/icons/gravity.png");
			FlashString.Append("TOOLTIP_COLONY_EVENT_GRAVITY_" + colony.ColonizedPlanet.GetGravityLevel().ToString().ToUpper());
			FlashString.PopStruct();
		}
		if (colony.blockader != null)
		{
			FlashString.PushStruct();
			FlashString.Append("assets/icons/blockaded.png");
			FlashString.Append("UCP_TOOLTIP_COLONY_BLOCKADE");
			FlashString.PopStruct();
		}
		if (colony.Owner == Client.GetLocalPlayerCivilization() && colony.ColonizedPlanet.IsPollutionOverRelevanceThreshold())
		{
			FlashString.PushStruct();
			FlashString.Append("assets/icons/pollution.png");
			FlashString.Append("TOOLTIP_COLONY_EVENT_POLLUTION");
			FlashString.PopStruct();
		}
		if (colony.GetPlagueModifier() != 1f)
		{
			FlashString.PushStruct();
			FlashString.Append("assets/icons/plague.png");
			FlashString.Append("TOOLTIP_COLONY_EVENT_PLAGUE");
			FlashString.PopStruct();
		}
		if (colony.GetPopulationGrowthMultiplierBonusFromEvents() != 0f)
		{
			FlashString.PushStruct();
			FlashString.Append("assets/icons/population_boost.png");
			FlashString.Append("TOOLTIP_COLONY_EVENT_POPULATION");
			FlashString.PopStruct();
		}
		if (colony.isStarSupernova())
		{
			FlashString.PushStruct();
			FlashString.Append("assets/icons/supernova.png");
			FlashString.Append("TOOLTIP_SYSTEM_EVENT_SUPERNOVA");
			FlashString.PopStruct();
		}
		if (colony.inTimeAnomaly())
		{
			FlashString.PushStruct();
			FlashString.Append("assets/icons/time_anomaly.png");
			FlashString.Append("TOOLTIP_SYSTEM_EVENT_TIME_ANOMALY");
			FlashString.PopStruct();
		}
		if (colony.isCometDestination())
		{
			FlashString.PushStruct();
			FlashString.Append("assets/icons/comet.png");
			FlashString.Append("TOOLTIP_SYSTEM_EVENT_COMET");
			FlashString.PopStruct();
		}
		if (colony.IsAssimilatingCitizens())
		{
			FlashString.PushStruct();
			FlashString.Append("assets/icons/assimilation.png");
			FlashString.Append("TOOLTIP_COLONY_EVENT_ASSIMILATION");
			FlashString.PopStruct();
		}
		if (colony.IsInRevolt)
		{
			FlashString.PushStruct();
			FlashString.Append("assets/icons/revolt.png");
			FlashString.Append("TOOLTIP_COLONY_EVENT_REVOLT");
			FlashString.PopStruct();
		}
		if (colony.HasEffect(MissionEffect.SabotateResearch))
		{
			FlashString.PushStruct();
			FlashString.Append("assets/icons/icon_hacking.png");
			FlashString.Append("TOOLTIP_COLONY_EVENT_HACKING");
			FlashString.PopStruct();
		}
		if (colony.HasEffect(MissionEffect.SabotageFoodSurplus))
		{
			FlashString.PushStruct();
			FlashString.Append("assets/icons/icon_famine.png");
			FlashString.Append("TOOLTIP_COLONY_EVENT_FAMINE");
			FlashString.PopStruct();
		}
		if (colony.HasEffect(MissionEffect.SabotageProduction))
		{
			FlashString.PushStruct();
			FlashString.Append("assets/icons/icon_strike.png");
			FlashString.Append("TOOLTIP_COLONY_EVENT_STRIKE");
			FlashString.PopStruct();
		}
		FlashString.Append(string.Empty);
		FlashString.PopStruct();
		FlashString.Append(colony.Autobuild);
		FlashString.Append(colony.MarinesCount);
		FlashString.Append(Mathf.FloorToInt((float)colony.ColonizedPlanet.Pollution / colony.ColonizedPlanet.Size.pollutionCapacity * 100f));
		value = colony.GetCurrentProductionBuildable();
		FlashString.Append((value != null) ? value.CanBuy() : false);
		FlashString.Append((colony.GetCurrentProduction() != null) ? colony.GetCurrentProduction().IsBought : false);
		FlashString.Append(colony.autoCleanupPollution > 0f);
		FlashString.Append(colony.buildKey);
		FlashString.PopStruct();
		this.CallSWFMethod("updateSpecificColony", new object[]
		{
			FlashString.ToString()
		});
	}

	/// <summary>
	/// Sends the full catalogue of structure types and colony projects, grouped by
	/// GetStructureType(0). Each group is a struct that starts with its type number, followed by
	/// one struct per buildable.
	/// </summary>
	public void SetBuildings()
	{
		ColonyStructureType[] structureTypes = SerializedData<ColonyStructureType>.ToArray();
		ColonyProject[] colonyProjects = SerializedData<ColonyProject>.ToArray();
		List<IBuildable> buildables = new List<IBuildable>(structureTypes.Length + colonyProjects.Length);
		buildables.AddRange(structureTypes);
		buildables.AddRange(colonyProjects);
		// Sorting by group type in descending order puts equal types next to each other. The loop
		// depends on this, because it opens a new group whenever the type changes.
		buildables = (from b in buildables
		orderby b.GetStructureType(0) descending
		select b).ToList<IBuildable>();
		FlashString.Clear();
		int currentGroupType = -1;
		int value = -1;
		IBuildable buildable = null;
		for (int i = 0; i < buildables.Count; i++)
		{
			buildable = buildables[i];
			value = buildable.GetStructureType(0);
			// A group change closes the previous group, except at the first item, and opens a new
			// one. For example, the types 3, 3, 1 give group 3 with two entries, then group 1 with
			// one entry.
			if (value != currentGroupType)
			{
				currentGroupType = value;
				if (i > 0)
				{
					FlashString.PopStruct();
				}
				FlashString.PushStruct();
				FlashString.Append(currentGroupType);
			}
			FlashString.PushStruct();
			FlashString.Append(buildable.GetIdentifierAsString());
			FlashString.Append(buildable.GetName());
			FlashString.Append(buildable.GetTypeAsString());
			FlashString.Append(buildable.GetIcon(string.Empty, "holographic"));
			FlashString.Append(buildable.GetDescription());
			FlashString.Append(buildable.GetMaintenanceCost());
			FlashString.Append(buildable.GetProductionCost(Client.GetUniverse()));
			FlashString.Append((!buildable.GetWorkingStatus()) ? "no" : "yes");
			int branch = -1;
			// The name of the technology that unlocks the item for the local civilization, or an
			// empty string when no technology is found. The branch output is not used.
			Technology technology = ResearchComponent.FindUnlockingTechnology(buildable.GetIdentifierAsString(), Client.GetLocalPlayerCivilization(), out branch);
			FlashString.Append((technology == null) ? string.Empty : technology.Name);
			FlashString.PopStruct();
		}
		// Closes the last open group.
		FlashString.PopStruct();
		this.CallSWFMethod("SetBuildings", new object[]
		{
			FlashString.ToString()
		});
	}

	/// <summary>
	/// Lists the key and group type of every structure and project whose requirements the selected
	/// colony does not meet, so the movie can hide those entries from the catalogue sent by
	/// SetBuildings.
	/// </summary>
	public void HideInvalidBuildables()
	{
		ColonyStructureType[] structureTypes = SerializedData<ColonyStructureType>.ToArray();
		ColonyProject[] colonyProjects = SerializedData<ColonyProject>.ToArray();
		FlashString.Clear();
		for (int i = 0; i < structureTypes.Length; i++)
		{
			if (!this.currentColony.IBuildableRequirementsMet(structureTypes[i]))
			{
				FlashString.PushStruct();
				FlashString.Append(structureTypes[i].key);
				FlashString.Append(structureTypes[i].GetStructureType(0));
				FlashString.PopStruct();
			}
		}
		for (int j = 0; j < colonyProjects.Length; j++)
		{
			if (!this.currentColony.IBuildableRequirementsMet(colonyProjects[j]))
			{
				FlashString.PushStruct();
				FlashString.Append(colonyProjects[j].key);
				FlashString.Append(colonyProjects[j].GetStructureType(0));
				FlashString.PopStruct();
			}
		}
		this.CallSWFMethod("HideBuildings", new object[]
		{
			FlashString.ToString()
		});
	}

	/// <summary>
	/// Sends the ships the selected colony can build. It returns early when nothing is selected.
	/// </summary>
	private void SetShips()
	{
		if (this.currentColony == null)
		{
			return;
		}
		IBuildable[] availableShips = this.currentColony.GetAvailableShips(false).ToArray<IBuildable>();
		FlashString.Clear();
		int shipCount = availableShips.Length;
		IBuildable buildable = null;
		for (int i = 0; i < shipCount; i++)
		{
			buildable = availableShips[i];
			// The group type is written once, before the first ship, and is taken from that ship
			// only. An empty ship list sends an empty payload.
			if (i == 0)
			{
				FlashString.Append(buildable.GetStructureType(0));
			}
			FlashString.PushStruct();
			FlashString.Append(buildable.GetIdentifierAsString());
			FlashString.Append(buildable.GetName());
			FlashString.Append(buildable.GetTypeAsString());
			FlashString.Append(buildable.GetIcon(this.currentColony.Owner.race.filename, "holographic"));
			FlashString.Append(buildable.GetDescription());
			FlashString.Append(buildable.GetMaintenanceCost());
			FlashString.Append(buildable.GetProductionCost(this.currentColony.universe));
			FlashString.Append((!buildable.GetWorkingStatus()) ? "no" : "yes");
			FlashString.PopStruct();
		}
		this.CallSWFMethod("SetShips", new object[]
		{
			FlashString.ToString()
		});
	}

	/// <summary>
	/// Sends only the identifiers of the buildables available to the selected colony, grouped by
	/// type the same way SetBuildings groups them.
	/// </summary>
	private void UpdateAvailableBuildables()
	{
		if (this.currentColony == null)
		{
			return;
		}
		IBuildable[] availableBuildables = this.currentColony.GetAvailableBuildables(false).ToArray();
		availableBuildables = (from b in availableBuildables
		orderby b.GetStructureType(0) descending
		select b).ToArray<IBuildable>();
		FlashString.Clear();
		int currentGroupType = -1;
		int structureType = -1;
		int buildableCount = availableBuildables.Length;
		IBuildable buildable = null;
		for (int i = 0; i < buildableCount; i++)
		{
			buildable = availableBuildables[i];
			structureType = buildable.GetStructureType(0);
			if (structureType != currentGroupType)
			{
				currentGroupType = structureType;
				if (i > 0)
				{
					FlashString.PopStruct();
				}
				FlashString.PushStruct();
				FlashString.Append(currentGroupType);
			}
			FlashString.Append(buildable.GetIdentifierAsString());
		}
		// A closing PopStruct is needed only when the loop opened at least one group, so an empty
		// list yields an empty payload.
		if (availableBuildables.Length > 0)
		{
			FlashString.PopStruct();
		}
		this.CallSWFMethod("UpdateAvailableBuildables", new object[]
		{
			FlashString.ToString()
		});
	}

	public void onTaxChanged(int taxValue)
	{
		Civilization localPlayerCivilization = Client.GetUniverse().GetLocalPlayerCivilization();
		// The movie's integer is cast straight to TaxationLevels. There is no refresh here;
		// UpdateTax is what resends the current level.
		Client.Send(new SetTaxationLevel(localPlayerCivilization.ID, (Civilization.TaxationLevels)taxValue));
	}

	public void UpdateTax()
	{
		Civilization localPlayerCivilization = Client.GetUniverse().GetLocalPlayerCivilization();
		this.CallSWFMethod("SetCurrentTax", new object[]
		{
			(int)localPlayerCivilization.taxation
		});
	}

	public void FillColonyFocusOptions()
	{
		// Each pair is value^label, and pairs are joined with '|'. The value is the number that
		// OnColonyFocusChanged and OnEmpireFocusChanged cast to Colony.FocusType, so the pairs
		// appear in display order, not in numeric order. The first pair reads "1^FE_FOOD".
		string value = 1.ToString() + '^' + "FE_FOOD" + '|' + 2.ToString() + '^' + "FE_RESEARCH" + '|' + 0.ToString() + '^' + "FE_PRODUCTION" + '|' + 3.ToString() + '^' + "FE_BALANCED" + '|' + 10.ToString() + '^' + "FE_CLEAN_PRODUCTION" + '|' + 7.ToString() + '^' + "FE_GROWTH" + '|' + 4.ToString() + '^' + "FE_MANUAL";
		this.CallSWFMethod("SetColonyFocusOptions", new object[]
		{
			value
		});
	}

	/// <summary>
	/// Auto-build choices, sent like the focus options: 0 lets each colony choose, then one entry
	/// per auto-build queue in data order, numbered from 1 as a colony's buildKey.
	/// </summary>
	public void FillColonyBuildOptions()
	{
		string value = 0.ToString() + '^' + "FE_DEFAULT";
		AutoBuildQueue[] queues = SerializedData<AutoBuildQueue>.ToArray();
		for (int i = 0; i < queues.Length; i++)
		{
			// Queue names are sent as they are stored. With two queues, X and Y, the result is
			// "0^FE_DEFAULT|1^X|2^Y".
			value += "|" + (i + 1).ToString() + '^' + queues[i].name;
		}
		this.CallSWFMethod("SetColonyBuildOptions", new object[]
		{
			value
		});
	}

	public void OnColonyClicked(int indexInColonyList)
	{
		// The Control key state is read before the screen is blurred.
		bool controlHeld = Input.GetKey(KeyCode.RightControl) || Input.GetKey(KeyCode.LeftControl);
		UIManager.Get().GetCurrentState().Blur(false, new SWFMovie[0]);
		Civilization localPlayerCivilization = Client.GetUniverse().GetLocalPlayerCivilization();
		// Out-of-range indices are ignored.
		if (indexInColonyList < 0 || indexInColonyList > localPlayerCivilization.Colonies.Count)
		{
			return;
		}
		Colony colony = localPlayerCivilization.Colonies[indexInColonyList];
		// Control-click closes the screen and focuses the camera on the planet. A plain click
		// dispatches a go-to for the planet's navigation node with bRestoreContext turned off.
		if (controlHeld)
		{
			UIState currentState = UIManager.Get().GetCurrentState();
			currentState.OnEscape();
			Client.Get().DispatchMessage(new MessageCameraFocuser(colony.ColonizedPlanet, null));
		}
		else
		{
			MessageGoToObject messageGoToObject = new MessageGoToObject(MessageGoToObject.ObjectType.NavigationNode, colony.ColonizedPlanet.ID);
			messageGoToObject.bRestoreContext = false;
			Client.GetUniverse().DispatchMessage(messageGoToObject);
		}
	}

	public void OnBuyClicked(int indexInColonyList)
	{
		Civilization localPlayerCivilization = Client.GetUniverse().GetLocalPlayerCivilization();
		Colony c = localPlayerCivilization.Colonies[indexInColonyList];
		// Sends a buy request for the colony. The command is built from the colony object alone.
		Client.Send(new BuyProduction(c));
	}

	public void OnAutoBuildClicked(int indexInColonyList, bool autobuild)
	{
		Civilization localPlayerCivilization = Client.GetUniverse().GetLocalPlayerCivilization();
		Colony colony = localPlayerCivilization.Colonies[indexInColonyList];
		Client.Send(new SetAutobuildStatus(colony.Owner.ID, colony.ID, autobuild));
	}

	public void OnFleetClicked(int fleetID)
	{
		// The blur runs before the automatic-play check, so it happens even when the click is
		// ignored.
		UIManager.Get().GetCurrentState().Blur(false, new SWFMovie[0]);
		if (Client.GetLocalPlayer().automaticPlay)
		{
			return;
		}
		AudioManager.Ref.Play("STARMAP_CLICK", null, false, new object[0]);
		// Closes the screen before dispatching the go-to, so the fleet view opens over the map
		// instead of over this screen.
		UIManager.Get().GetCurrentState().OnEscape();
		MessageGoToObject message = new MessageGoToObject(MessageGoToObject.ObjectType.Fleet, fleetID);
		Client.GetUniverse().DispatchMessage(message);
	}

	public void OnColonyAddBuildingClicked(int indexInColonyList)
	{
		// Under automatic play, user edits are ignored. The handlers below use the same guard.
		if (Client.GetLocalPlayer().automaticPlay)
		{
			return;
		}
		Civilization localPlayerCivilization = Client.GetUniverse().GetLocalPlayerCivilization();
		Colony c = localPlayerCivilization.Colonies[indexInColonyList];
		// Opens the build popup for this colony. ProductionItem refreshes later keep it current
		// through UpdateBuildPopup.
		UIManager.Get().GetState<UIStateEmpireManagement>(0, string.Empty).OpenBuildPopup(c);
	}

	public void OnColonyFocusChanged(int indexInColonyList, int newFocus)
	{
		if (Client.GetLocalPlayer().automaticPlay)
		{
			return;
		}
		Civilization localPlayerCivilization = Client.GetUniverse().GetLocalPlayerCivilization();
		Colony c = localPlayerCivilization.Colonies[indexInColonyList];
		// Sends the new focus, with the numeric value taken from FillColonyFocusOptions, then
		// redraws the whole screen.
		Client.Send(new ActionChangeColonyFocus(c, (Colony.FocusType)newFocus, 0, 0, 0));
		this.Refresh();
	}

	public void OnColonyBuildKeyChanged(int indexInColonyList, int newKey)
	{
		if (Client.GetLocalPlayer().automaticPlay)
		{
			return;
		}
		Civilization localPlayerCivilization = Client.GetUniverse().GetLocalPlayerCivilization();
		Colony c = localPlayerCivilization.Colonies[indexInColonyList];
		// The key is a value from FillColonyBuildOptions, where 0 is the default entry.
		Client.Send(new ActionSetColonyBuildKey(c, newKey));
		this.Refresh();
	}

	public void OnEmpireFocusChanged(int newFocus)
	{
		if (Client.GetLocalPlayer().automaticPlay)
		{
			return;
		}
		Civilization localPlayerCivilization = Client.GetUniverse().GetLocalPlayerCivilization();
		// Applies a new empire-wide focus, then redraws the screen.
		Client.Send(new ActionChangeEmpireFocus(localPlayerCivilization, (Colony.FocusType)newFocus));
		this.Refresh();
	}

	public void OnShowFlaggedColoniesChanged(bool value)
	{
		this.showOnlyFlaggedColonies = value;
		this.Refresh();
	}

	public void OnBtnBackClicked()
	{
		// Turns back on the mouse and wheel input that LoadEmpireData disabled, then closes the
		// screen.
		UIManager.Get().GetCurrentState().Blur(false, new SWFMovie[0]);
		GameInput.Get().DisableMouseInput(false);
		GameInput.Get().DisableMouseWheel(false);
		UIManager.Get().GetCurrentState().OnEscape();
	}

	/// <summary>
	/// Changes the selection only, with no redraw. HideInvalidBuildables, SetShips and
	/// UpdateAvailableBuildables read the new selection the next time they are called.
	/// </summary>
	public void OnColonySelected(int indexInColonyList)
	{
		Civilization localPlayerCivilization = Client.GetUniverse().GetLocalPlayerCivilization();
		if (indexInColonyList < 0 || indexInColonyList > localPlayerCivilization.Colonies.Count)
		{
			return;
		}
		Colony currentColony = localPlayerCivilization.Colonies[indexInColonyList];
		this.currentColony = currentColony;
	}

	public void OnColonyFlagged(int indexInColonyList, bool value)
	{
		Civilization localPlayerCivilization = Client.GetUniverse().GetLocalPlayerCivilization();
		if (indexInColonyList < 0 || indexInColonyList > localPlayerCivilization.Colonies.Count)
		{
			return;
		}
		Colony colony = localPlayerCivilization.Colonies[indexInColonyList];
		// Flagging is sent by planet ID, not colony ID.
		if (value)
		{
			Client.Send(new ActionFlagPlanet(Client.GetLocalCivilizationID(), colony.ColonizedPlanet.ID));
		}
		else
		{
			Client.Send(new ActionUnflagPlanet(Client.GetLocalCivilizationID(), colony.ColonizedPlanet.ID));
		}
		// A redraw is needed only while the filter is on, because only then does a flag change
		// alter which rows are shown.
		if (this.showOnlyFlaggedColonies)
		{
			this.Refresh();
		}
	}

	/// <summary>
	/// The header goes first, then the rows, then the tax selection.
	/// </summary>
	private void Refresh()
	{
		this.LoadEmpireData();
		this.LoadColoniesData();
		this.UpdateTax();
	}

	public bool IsInterstellarStockExchangeOpened()
	{
		return Client.GetUniverse().isISEActive;
	}

	public void GetInvestmentPercentualIncrement(int amount)
	{
		FlashString.Clear();
		FlashString.PushStruct();
		FlashString.Append(10);
		FlashString.PopStruct();
		this.CallSWFMethod("UpdateInvestmentPercentual", new object[]
		{
			FlashString.ToString()
		});
	}

	public void Invest()
	{
		UIManager.Get().GetState<UIStateEmpireManagement>(0, string.Empty).OpenInvestPopup();
	}

	public string GetInterstellarStockExchangeDescription()
	{
		return "INTERSTELLAR_STOCK_EXCHANGE_SWF_DESCRIPTION";
	}

	/// <summary>
	/// Does nothing while the stock exchange is inactive. The exchange entry is looked up by the
	/// local civilization's ID.
	/// </summary>
	public void LoadInterstellarStockExchangeData()
	{
		if (this.IsInterstellarStockExchangeOpened())
		{
			Universe universe = Client.GetUniverse();
			InterstellarStockExchange interstellarStockExchange = universe.interstellarStockExchanges[Client.GetLocalCivilizationID()];
			FlashString.Clear();
			FlashString.Append(universe.GetGEOValue());
			// When no shares exist in total, "0%" is sent without asking for the share fraction.
			// Otherwise the fraction is rounded to a whole percentage. For example, 0.256 becomes
			// "26%".
			string value = (universe.GetGSMTotalShares() <= 0f) ? "0%" : ((int)Mathf.Round(universe.GetGSMSharesPercentage(Client.GetLocalPlayerCivilization()) * 100f) + "%");
			FlashString.Append(interstellarStockExchange.gmfShares + " (" + value + ")");
			// GDP is rounded and shown with its percentage. The raw percentage fraction is sent
			// again as the next field.
			FlashString.Append(Mathf.Round(interstellarStockExchange.GetGDP()) + " (" + (int)Mathf.Round(universe.GetGEOPercentage(Client.GetLocalPlayerCivilization()) * 100f) + "%)");
			FlashString.Append(universe.GetGEOPercentage(Client.GetLocalPlayerCivilization()));
			FlashString.Append(Client.GetLocalPlayerCivilization().race.color);
			this.CallSWFMethod("UpdateInterstellarStockExchangeData", new object[]
			{
				FlashString.ToString()
			});
		}
	}

	public override void OnShowTooltip(string tooltip, params object[] additionalData)
	{
		string[] source = new string[]
		{
			"ID_COLONY_POPULATION",
			"ID_COLONY_CREDITS",
			"ID_COLONY_MARINES",
			"ID_COLONY_SECURITY",
			"ID_COLONY_MORALE",
			"TOOLTIP_COLONY_EVENT_POLLUTION",
			"ID_COLONY_FOOD",
			"ID_COLONY_SCIENCE",
			"ID_COLONY_PRODUCTION"
		};
		// Colony tooltips expect additionalData[0] to be the colony index as a string. Every other
		// tooltip is built against the civilization.
		if (source.Contains(tooltip))
		{
			Civilization localPlayerCivilization = Client.GetUniverse().GetLocalPlayerCivilization();
			Colony c = localPlayerCivilization.Colonies[int.Parse((string)additionalData[0])];
			UIManager.Get().ShowTooltip(TooltipGenerator.Get().GetTooltip(tooltip, c, additionalData), this, -1f);
		}
		else
		{
			UIManager.Get().ShowTooltip(TooltipGenerator.Get().GetTooltip(tooltip, Client.GetUniverse().GetLocalPlayerCivilization(), additionalData), this, -1f);
		}
	}

	public void StartGuidedTutorial(MessageGuidedTutorial msgGuidedTutorial)
	{
		// The focus key appears once ahead of the struct and again inside it.
		FlashString.Clear();
		FlashString.Append(msgGuidedTutorial.widgetToFocusKey);
		FlashString.PushStruct();
		FlashString.Append(msgGuidedTutorial.widgetToFocusKey);
		FlashString.Append(1);
		FlashString.Append(Localization.Get().GetText(msgGuidedTutorial.keyHelpTitle));
		FlashString.Append(Localization.Get().GetText(msgGuidedTutorial.keyHelpDescription));
		FlashString.PopStruct();
		this.CallSWFMethod("SetTutorialState", new object[]
		{
			FlashString.ToString()
		});
	}

	public void DisableGuidedTutorial()
	{
		this.CallSWFMethod("DisabledTutorial", new object[0]);
	}

	public override void OnUpdate()
	{
		base.OnUpdate();
		// Closes the screen when the UCP event fires while the movie accepts mouse input, is
		// visible and it is a human player's turn. The event is marked as handled first, so no
		// other handler reacts to it as well.
		if (this.AcceptMouseEvents() != SWFMouseButton.NONE && base.Visible && VelnotoGame.Get().IsHumanPlayersTurn && GameInput.Get().OnUCPEvent("SWFEmpireManagement::OnUpdate"))
		{
			GameInput.Get().setUCPEventHandled();
			this.OnBtnBackClicked();
		}
	}
}
