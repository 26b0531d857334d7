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
	private Colony currentColony;

	private bool showOnlyFlaggedColonies;

	public SWFEmpireManagement(string swfPath) : base(swfPath, ScaleModeType.SM_ShowAll)
	{
		this.FillTaxesDropDown();
	}

	public override void OnAdded(UIState byState)
	{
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

	public override void OnMessage(Message msg)
	{
		if (msg.IsType<MessageRefreshEmpire>())
		{
			MessageRefreshEmpire messageRefreshEmpire = msg as MessageRefreshEmpire;
			// Empire refreshes are broadcast for every civilization, so only the local player's
			// message triggers a redraw; without this check each AI turn would rebuild the whole
			// screen.
			if (messageRefreshEmpire.civilizationID != Client.GetLocalPlayerCivilization().ID)
			{
				return;
			}
			// The stock-exchange panel is rebuilt before Refresh so both reflect the same empire
			// update; messages for other civilizations are ignored by the check above.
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
			// Only a production change needs the single colony row and the build popup redrawn; a
			// focus change needs only the empire focus control, so the two flags are tested
			// independently and both may apply.
			if ((msgR.refreshType & MessageRefreshPlanet.RefreshType.ProductionItem) == MessageRefreshPlanet.RefreshType.ProductionItem)
			{
				MajorCivilization civ = Client.GetLocalPlayerCivilization() as MajorCivilization;
				// The message carries a planet ID, not a colony ID, so the colony is matched
				// through its Placement; a planet the local player no longer owns gives null and
				// nothing is redrawn.
				Colony col = civ.colonies.Find((Colony c) => c.Placement.ID == msgR.planetID);
				if (col != null)
				{
					bool flag = civ.flaggedColonies.Find((Colony p) => p.ID == col.ID) != null;
					this.UpdateSpecificColony(civ, col, flag);
					UIManager.Get().GetState<UIStateEmpireManagement>(UIStates.EMPIRE_MANAGEMENT, string.Empty).UpdateBuildPopup(col);
				}
			}
			if ((msgR.refreshType & MessageRefreshPlanet.RefreshType.ColonyFocus) == MessageRefreshPlanet.RefreshType.ColonyFocus)
			{
				this.CallSWFMethod("SetEmpireFocus", new object[]
				{
					(int)Client.GetLocalPlayerCivilization().empireFocus
				});
			}
			// Credits are pushed after any planet refresh because buying or changing production
			// can spend credits even when neither flag above is set.
			this.CallSWFMethod("SetEmpireCredits", new object[]
			{
				(int)Client.GetLocalPlayerCivilization().billionCredits
			});
			UIManager.Get().DispatchMessage<SWFEmpireTopBar>(new Message("UpdateEmpireCredits", null));
		}
	}

	public void FillTaxesDropDown()
	{
		this.FlashString.Clear();
		// Six entries, 0 to 5, are listed; the index in the dropdown is cast directly to a
		// taxation level in onTaxChanged, so this count and the order must match that enum.
		for (int i = 0; i <= 5; i++)
		{
			this.FlashString.PushStruct();
			this.FlashString.Append(i + " " + Localization.Get().GetText("FE_BC_PER_CITIZEN"));
			this.FlashString.PopStruct();
		}
		this.CallSWFMethod("FillTaxesDropDown", new object[]
		{
			this.FlashString.ToString()
		});
	}

	public void LoadEmpireData()
	{
		// Mouse and wheel input to the starmap stays disabled while this screen is open;
		// OnBtnBackClicked is the place that enables them again.
		GameInput.Get().DisableMouseInput(true);
		GameInput.Get().DisableMouseWheel(true);
		this.FillColonyFocusOptions();
		this.FillColonyBuildOptions();
		this.FlashString.Clear();
		Civilization localPlayerCivilization = Client.GetLocalPlayerCivilization();
		this.FlashString.Append(localPlayerCivilization.race.logo);
		this.FlashString.Append(localPlayerCivilization.Name);
		this.FlashString.Append(localPlayerCivilization.race.color);
		if (localPlayerCivilization.capitalColony == null)
		{
			this.FlashString.Append("None");
		}
		else
		{
			this.FlashString.Append(localPlayerCivilization.capitalColony.ColonizedPlanet.Name);
		}
		this.FlashString.Append(localPlayerCivilization.colonies.Sum((Colony c) => c.Population));
		this.FlashString.Append(localPlayerCivilization.colonies.Sum((Colony c) => c.Strikers));
		this.FlashString.Append(localPlayerCivilization.colonies.Count);
		this.FlashString.Append((int)localPlayerCivilization.billionCredits);
		// Upkeep is added rather than subtracted, so CalculateTotalUpkeep is taken to return a
		// negative value; for income 120 and upkeep -45 the net shown is 75.
		this.FlashString.Append(localPlayerCivilization.CalculateTotalIncome() + localPlayerCivilization.CalculateTotalUpkeep());
		this.FlashString.Append((int)localPlayerCivilization.taxation);
		this.FlashString.Append(localPlayerCivilization.CalculateResearchPoints() + localPlayerCivilization.diplomacy.GetResearchTreatyIncome());
		Technology technology = null;
		if (localPlayerCivilization.HasActiveResearch)
		{
			technology = localPlayerCivilization.research.CurrentResearch;
		}
		// Every research field is still appended with a blank or zero value when nothing is being
		// researched, because the movie reads fields by position and a missing field would shift
		// all later ones.
		this.FlashString.Append((!(technology != null)) ? string.Empty : technology.icon);
		this.FlashString.Append((!(technology != null)) ? string.Empty : localPlayerCivilization.research.GetCurrentResearchName());
		this.FlashString.Append((!(technology != null)) ? 0 : localPlayerCivilization.GetTechResearchETA(technology));
		this.FlashString.Append((technology == null) ? 0f : localPlayerCivilization.GetTechCurrentProgress(technology));
		this.FlashString.Append((technology == null) ? 0f : localPlayerCivilization.GetTechProjectedProgress(technology));
		this.FlashString.Append((int)localPlayerCivilization.empireFocus);
		// The resource list is a nested struct ended by an empty entry, which the movie uses as
		// the end marker of the list.
		this.FlashString.PushStruct();
		SerializedData<PlanetaryResourceType>.ToArray(out var resources);
		PlanetaryResourceType[] array = resources;
		foreach (PlanetaryResourceType planetaryResourceType in array)
		{
			if (!planetaryResourceType.isTradeable)
			{
				continue;
			}
			int tradeableResourceCount = localPlayerCivilization.GetTradeableResourceCount(planetaryResourceType);
			int rawTradeableResourceProduction = localPlayerCivilization.GetRawTradeableResourceProduction(planetaryResourceType);
			int tradeableResourceImports = localPlayerCivilization.GetTradeableResourceImports(planetaryResourceType);
			// The part of the stock not explained by raw production or imports; with count 10,
			// production 6 and imports 3, the value sent is 1.
			int value = tradeableResourceCount - rawTradeableResourceProduction - tradeableResourceImports;
			string description = planetaryResourceType.description;
			// Resources the empire holds none of are left out of the list entirely, not sent as a
			// zero row.
			if (tradeableResourceCount != 0)
			{
				this.FlashString.PushStruct();
				this.FlashString.Append(planetaryResourceType.icon);
				this.FlashString.Append(tradeableResourceCount);
				this.FlashString.Append(rawTradeableResourceProduction);
				this.FlashString.Append(tradeableResourceImports);
				this.FlashString.Append(value);
				this.FlashString.Append(planetaryResourceType.name);
				this.FlashString.Append(description);
				this.FlashString.PopStruct();
			}
		}
		this.FlashString.Append(string.Empty);
		this.FlashString.PopStruct();
		string value2 = "assets/planet/worker/" + localPlayerCivilization.race.filename + "/1_off.png";
		this.FlashString.Append(value2);
		this.FlashString.Append((!(technology != null)) ? string.Empty : technology.key);
		this.CallSWFMethod("FillEmpireData", new object[]
		{
			this.FlashString.ToString()
		});
		base.Owner.ApplyKeyboardSchemeEx();
	}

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

	public void LoadColoniesData()
	{
		Civilization localPlayerCivilization = Client.GetUniverse().GetLocalPlayerCivilization();
		// Colonies are shown in founding order, but each row carries its index in the unsorted
		// Colonies list, because every callback from the movie indexes that list and not the
		// displayed order.
		IOrderedEnumerable<Colony> orderedEnumerable = from c in localPlayerCivilization.Colonies
		orderby c.TurnOfFoundation
		select c;
		this.FlashString.Clear();
		foreach (Colony c2 in orderedEnumerable)
		{
			bool flag = (localPlayerCivilization as MajorCivilization).flaggedColonies.Find((Colony p) => p.ID == c2.ID) != null;
			if (!this.showOnlyFlaggedColonies || flag)
			{
				// The first colony shown becomes the selection when none exists yet; line 260
				// dereferences currentColony, so it must be set before any row is written.
				if (this.currentColony == null)
				{
					this.currentColony = c2;
				}
				this.FlashString.PushStruct();
				this.FlashString.Append(localPlayerCivilization.Colonies.IndexOf(c2));
				this.FlashString.Append(c2.ColonizedPlanet.Biome.icon);
				this.FlashString.Append(c2.ColonizedPlanet.Size.scaleFactor);
				this.FlashString.Append(c2.ColonizedPlanet.Name);
				this.FlashString.Append(c2.ColonizedPlanet.Size.name);
				this.FlashString.Append(Localization.Get().GetText(c2.ColonizedPlanet.Biome.classType) + " - " + Localization.Get().GetText(c2.ColonizedPlanet.Biome.name));
				this.FlashString.Append(c2.ColonizedPlanet.MineralRichness.name);
				this.FlashString.Append(c2.Population);
				this.FlashString.Append(c2.MaxPopulation);
				this.FlashString.Append(c2.Morale * 100f + string.Empty);
				this.FlashString.Append(c2.Strikers);
				this.FlashString.Append((int)c2.Focus);
				// Net credits are scaled down by the blockade penalty only while blockaded; with
				// output 50, upkeep 10 and a BLOCKADE_INCOME_HIT of 0.25 the row shows 30.
				this.FlashString.Append((int)((c2.GetCreditOutput(false) - c2.GetUpkeepValue()) * (1f - ((!c2.IsBlockaded) ? 0f : Colony.BLOCKADE_INCOME_HIT))));
				this.FlashString.Append(c2.GetNetFoodPoints());
				this.FlashString.Append(c2.GetResearchPoints());
				this.FlashString.Append(c2.GetProductionPoints());
				IBuildable value = c2.GetCurrentProductionBuildable();
				// The first queue item is dropped because it is the item currently in production,
				// already sent separately; the remaining items form the waiting queue.
				List<ProductionQueueItem> list = c2.GetProductionQueueItems();
				if (list.Count > 0)
				{
					list.RemoveAt(0);
				}
				this.FlashString.Append((value != null) ? value.GetIcon(c2.Owner.race.filename, "holographic") : string.Empty);
				this.FlashString.Append((value != null) ? value.GetName() : string.Empty);
				int currentProductionETA = c2.GetCurrentProductionETA();
				// An ETA of zero is shown as a dash rather than as the number zero.
				this.FlashString.Append((currentProductionETA != 0) ? currentProductionETA.ToString() : "-");
				this.FlashString.Append((value != null) ? value.GetIdentifierAsString() : string.Empty);
				this.FlashString.PushStruct();
				for (int i = 0; i < list.Count; i++)
				{
					value = list[i].Buildable;
					this.FlashString.PushStruct();
					this.FlashString.Append((value != null) ? value.GetIcon(c2.Owner.race.filename, "holographic") : string.Empty);
					this.FlashString.Append((value != null) ? value.GetName() : string.Empty);
					this.FlashString.Append((value != null) ? value.GetIdentifierAsString() : string.Empty);
					this.FlashString.PopStruct();
				}
				// The empty entry ends the queue list so the movie can tell where the nested items
				// stop.
				this.FlashString.Append(string.Empty);
				this.FlashString.PopStruct();
				Fleet value2 = (c2.ColonizedPlanet == null) ? null : c2.ColonizedPlanet.HasAnyOrbitingFleet(localPlayerCivilization);
				// Only the first ship's blueprint supplies the fleet icon; -1 as the fleet ID
				// tells the movie there is no orbiting fleet.
				this.FlashString.Append((value2 != null) ? value2.Ships[0].blueprint.GetIcon(localPlayerCivilization.race.filename, "holographic") : string.Empty);
				this.FlashString.Append((value2 != null) ? value2.ID : -1);
				this.FlashString.Append((!c2.IsBlockaded) ? string.Empty : "blocked");
				this.FlashString.Append(flag);
				this.FlashString.Append(this.currentColony.ID == c2.ID);
				string value3 = "assets/planet/worker/" + localPlayerCivilization.race.filename + "/1_off.png";
				this.FlashString.Append(value3);
				this.FlashString.Append(string.Format("{0}/{1}", c2.ColonizedPlanet.Pollution, c2.ColonizedPlanet.Size.pollutionCapacity));
				this.FlashString.Append(c2.ColonizedPlanet.GetGravityLevel().ToString());
				string text = string.Empty;
				// Resource names and the moon tag are joined with commas; when neither is present
				// the untranslated key FE_NONE is sent for the movie to localize.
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
				this.FlashString.Append(text);
				this.FlashString.Append(c2.MarinesCount + "/" + c2.GetMarinesCapacity());
				this.FlashString.Append((c2.GetSecurityRating() * 100f).ToString("0"));
				// Buying needs a non-empty queue; the price is that of the first item, and zero is
				// sent when the queue is empty.
				this.FlashString.Append(c2.ProductionQueue.Length > 0 && c2.CanBuy());
				this.FlashString.Append((c2.ProductionQueue.Length <= 0) ? 0f : c2.GetBuyingPrice(c2.ProductionQueue[0].Buildable));
				this.FlashString.PushStruct();
				// The -0.5 value only decides whether the gravity event is shown; the number
				// itself is not sent.
				float num = (!c2.RequiresGravityGenerators()) ? 0f : -0.5f;
				if (num != 0f)
				{
					this.FlashString.PushStruct();
					this.FlashString.Append("assets/icons/gravity.png");
					string value4 = "TOOLTIP_COLONY_EVENT_GRAVITY_" + c2.ColonizedPlanet.GetGravityLevel().ToString().ToUpper();
					this.FlashString.Append(value4);
					this.FlashString.PopStruct();
				}
				if (c2.blockader != null)
				{
					this.FlashString.PushStruct();
					this.FlashString.Append("assets/icons/blockaded.png");
					this.FlashString.Append("UCP_TOOLTIP_COLONY_BLOCKADE");
					this.FlashString.PopStruct();
				}
				// Each event below is a two-field struct of icon path and tooltip key; their order
				// sets the order of icons in the row.
				if (c2.Owner == Client.GetLocalPlayerCivilization() && c2.ColonizedPlanet.IsPollutionOverRelevanceThreshold())
				{
					this.FlashString.PushStruct();
					this.FlashString.Append("assets/icons/pollution.png");
					this.FlashString.Append("UCP_EMPIRE_EVENT_DEGRADED_FOOD");
					this.FlashString.PopStruct();
				}
				if (c2.GetPlagueModifier() != 1f)
				{
					this.FlashString.PushStruct();
					this.FlashString.Append("assets/icons/plague.png");
					this.FlashString.Append("TOOLTIP_COLONY_EVENT_PLAGUE");
					this.FlashString.PopStruct();
				}
				if (c2.isStarSupernova())
				{
					this.FlashString.PushStruct();
					this.FlashString.Append("assets/icons/supernova.png");
					this.FlashString.Append("TOOLTIP_SYSTEM_EVENT_SUPERNOVA");
					this.FlashString.PopStruct();
				}
				if (c2.inTimeAnomaly())
				{
					this.FlashString.PushStruct();
					this.FlashString.Append("assets/icons/time_anomaly.png");
					this.FlashString.Append("TOOLTIP_SYSTEM_EVENT_TIME_ANOMALY");
					this.FlashString.PopStruct();
				}
				if (c2.isCometDestination())
				{
					this.FlashString.PushStruct();
					this.FlashString.Append("assets/icons/comet.png");
					this.FlashString.Append("TOOLTIP_SYSTEM_EVENT_COMET");
					this.FlashString.PopStruct();
				}
				if (c2.GetPopulationGrowthMultiplierBonusFromEvents() != 0f)
				{
					this.FlashString.PushStruct();
					this.FlashString.Append("assets/icons/population_boost.png");
					this.FlashString.Append("TOOLTIP_COLONY_EVENT_POPULATION");
					this.FlashString.PopStruct();
				}
				if (c2.IsAssimilatingCitizens())
				{
					this.FlashString.PushStruct();
					this.FlashString.Append("assets/icons/assimilation.png");
					this.FlashString.Append("TOOLTIP_COLONY_EVENT_ASSIMILATION");
					this.FlashString.PopStruct();
				}
				if (c2.IsInRevolt)
				{
					this.FlashString.PushStruct();
					this.FlashString.Append("assets/icons/revolt.png");
					this.FlashString.Append("TOOLTIP_COLONY_EVENT_REVOLT");
					this.FlashString.PopStruct();
				}
				if (c2.HasEffect(MissionEffect.SabotateResearch))
				{
					this.FlashString.PushStruct();
					this.FlashString.Append("assets/icons/icon_hacking.png");
					this.FlashString.Append("TOOLTIP_COLONY_EVENT_HACKING");
					this.FlashString.PopStruct();
				}
				if (c2.HasEffect(MissionEffect.SabotageFoodSurplus))
				{
					this.FlashString.PushStruct();
					this.FlashString.Append("assets/icons/icon_famine.png");
					this.FlashString.Append("TOOLTIP_COLONY_EVENT_FAMINE");
					this.FlashString.PopStruct();
				}
				if (c2.HasEffect(MissionEffect.SabotageProduction))
				{
					this.FlashString.PushStruct();
					this.FlashString.Append("assets/icons/icon_strike.png");
					this.FlashString.Append("TOOLTIP_COLONY_EVENT_STRIKE");
					this.FlashString.PopStruct();
				}
				// The empty entry closes the event list, as with the queue list.
				this.FlashString.Append(string.Empty);
				this.FlashString.PopStruct();
				this.FlashString.Append(c2.Autobuild);
				this.FlashString.Append(c2.MarinesCount);
				// Pollution as a whole percentage of capacity, floored; 37 of 120 gives 30.
				this.FlashString.Append(Mathf.FloorToInt((float)c2.ColonizedPlanet.Pollution / (float)c2.ColonizedPlanet.Size.pollutionCapacity * 100f));
				value = c2.GetCurrentProductionBuildable();
				this.FlashString.Append((value != null) ? value.CanBuy() : false);
				this.FlashString.Append((c2.GetCurrentProduction() != null) ? c2.GetCurrentProduction().IsBought : false);
				this.FlashString.Append(c2.autoCleanupPollution > 0f);
				this.FlashString.Append(c2.buildKey);
				this.FlashString.PopStruct();
			}
		}
		this.CallSWFMethod("FillColoniesData", new object[]
		{
			this.FlashString.ToString()
		});
	}

	/// <summary>
	/// Builds one colony row in the same field order as LoadColoniesData, preceded by the row's
	/// index so the movie can replace it in place; any field added there must be added here in the
	/// same position.
	/// </summary>
	private void UpdateSpecificColony(Civilization civ, Colony colony, bool colonyFlagged)
	{
		this.FlashString.Clear();
		this.FlashString.Append(civ.Colonies.IndexOf(colony));
		this.FlashString.PushStruct();
		this.FlashString.Append(civ.Colonies.IndexOf(colony));
		this.FlashString.Append(colony.ColonizedPlanet.Biome.icon);
		this.FlashString.Append(colony.ColonizedPlanet.Size.scaleFactor);
		this.FlashString.Append(colony.ColonizedPlanet.Name);
		this.FlashString.Append(colony.ColonizedPlanet.Size.name);
		this.FlashString.Append(Localization.Get().GetText(colony.ColonizedPlanet.Biome.classType) + " - " + Localization.Get().GetText(colony.ColonizedPlanet.Biome.name));
		this.FlashString.Append(colony.ColonizedPlanet.MineralRichness.name);
		this.FlashString.Append(colony.Population);
		this.FlashString.Append(colony.MaxPopulation);
		this.FlashString.Append(colony.Morale * 100f + string.Empty);
		this.FlashString.Append(colony.Strikers);
		this.FlashString.Append((int)colony.Focus);
		this.FlashString.Append((int)((colony.GetCreditOutput(false) - colony.GetUpkeepValue()) * (1f - ((!colony.IsBlockaded) ? 0f : Colony.BLOCKADE_INCOME_HIT))));
		this.FlashString.Append(colony.GetNetFoodPoints());
		this.FlashString.Append(colony.GetResearchPoints());
		this.FlashString.Append(colony.GetProductionPoints());
		IBuildable value = colony.GetCurrentProductionBuildable();
		List<ProductionQueueItem> list = colony.GetProductionQueueItems();
		if (list.Count > 0)
		{
			list.RemoveAt(0);
		}
		this.FlashString.Append((value != null) ? value.GetIcon(colony.Owner.race.filename, "holographic") : string.Empty);
		this.FlashString.Append((value != null) ? value.GetName() : string.Empty);
		int currentProductionETA = colony.GetCurrentProductionETA();
		this.FlashString.Append((currentProductionETA != 0) ? currentProductionETA.ToString() : "-");
		this.FlashString.Append((value != null) ? value.GetIdentifierAsString() : string.Empty);
		this.FlashString.PushStruct();
		for (int i = 0; i < list.Count; i++)
		{
			value = list[i].Buildable;
			this.FlashString.PushStruct();
			this.FlashString.Append((value != null) ? value.GetIcon(colony.Owner.race.filename, "holographic") : string.Empty);
			this.FlashString.Append((value != null) ? value.GetName() : string.Empty);
			this.FlashString.Append((value != null) ? value.GetIdentifierAsString() : string.Empty);
			this.FlashString.PopStruct();
		}
		this.FlashString.Append(string.Empty);
		this.FlashString.PopStruct();
		Fleet value2 = (colony.ColonizedPlanet == null) ? null : colony.ColonizedPlanet.HasAnyOrbitingFleet(civ);
		this.FlashString.Append((value2 != null) ? value2.Ships[0].blueprint.GetIcon(civ.race.filename, "holographic") : string.Empty);
		this.FlashString.Append((value2 != null) ? value2.ID : -1);
		this.FlashString.Append((!colony.IsBlockaded) ? string.Empty : "blocked");
		this.FlashString.Append(colonyFlagged);
		// currentColony must already be set, which LoadColoniesData ensures the first time it
		// runs.
		this.FlashString.Append(this.currentColony.ID == colony.ID);
		string value3 = "assets/planet/worker/" + civ.race.filename + "/1_off.png";
		this.FlashString.Append(value3);
		this.FlashString.Append(string.Format("{0}/{1}", colony.ColonizedPlanet.Pollution, colony.ColonizedPlanet.Size.pollutionCapacity));
		this.FlashString.Append(colony.ColonizedPlanet.GetGravityLevel().ToString());
		string text = string.Empty;
		if (colony.ColonizedPlanet.planetaryResources.Keys.Count > 0)
		{
			foreach (PlanetaryResourceType current in colony.ColonizedPlanet.planetaryResources.Keys)
			{
				// Each name is followed by a space and a comma and only trailing commas are
				// trimmed, so two resources give "A ,B " rather than a plain comma list.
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
		this.FlashString.Append(text);
		this.FlashString.Append(colony.MarinesCount + "/" + colony.GetMarinesCapacity());
		this.FlashString.Append((colony.GetSecurityRating() * 100f).ToString("0"));
		this.FlashString.Append(colony.ProductionQueue.Length > 0 && colony.CanBuy());
		this.FlashString.Append((colony.ProductionQueue.Length <= 0) ? 0f : colony.GetBuyingPrice(colony.ProductionQueue[0].Buildable));
		this.FlashString.PushStruct();
		float num = (!colony.RequiresGravityGenerators()) ? 0f : -0.5f;
		if (num != 0f)
		{
			this.FlashString.PushStruct();
			this.FlashString.Append("assets/icons/gravity.png");
			string value4 = "TOOLTIP_COLONY_EVENT_GRAVITY_" + colony.ColonizedPlanet.GetGravityLevel().ToString().ToUpper();
			this.FlashString.Append(value4);
			this.FlashString.PopStruct();
		}
		if (colony.blockader != null)
		{
			this.FlashString.PushStruct();
			this.FlashString.Append("assets/icons/blockaded.png");
			this.FlashString.Append("UCP_TOOLTIP_COLONY_BLOCKADE");
			this.FlashString.PopStruct();
		}
		if (colony.Owner == Client.GetLocalPlayerCivilization() && colony.ColonizedPlanet.IsPollutionOverRelevanceThreshold())
		{
			this.FlashString.PushStruct();
			this.FlashString.Append("assets/icons/pollution.png");
			this.FlashString.Append("TOOLTIP_COLONY_EVENT_POLLUTION");
			this.FlashString.PopStruct();
		}
		if (colony.GetPlagueModifier() != 1f)
		{
			this.FlashString.PushStruct();
			this.FlashString.Append("assets/icons/plague.png");
			this.FlashString.Append("TOOLTIP_COLONY_EVENT_PLAGUE");
			this.FlashString.PopStruct();
		}
		if (colony.GetPopulationGrowthMultiplierBonusFromEvents() != 0f)
		{
			this.FlashString.PushStruct();
			this.FlashString.Append("assets/icons/population_boost.png");
			this.FlashString.Append("TOOLTIP_COLONY_EVENT_POPULATION");
			this.FlashString.PopStruct();
		}
		if (colony.isStarSupernova())
		{
			this.FlashString.PushStruct();
			this.FlashString.Append("assets/icons/supernova.png");
			this.FlashString.Append("TOOLTIP_SYSTEM_EVENT_SUPERNOVA");
			this.FlashString.PopStruct();
		}
		if (colony.inTimeAnomaly())
		{
			this.FlashString.PushStruct();
			this.FlashString.Append("assets/icons/time_anomaly.png");
			this.FlashString.Append("TOOLTIP_SYSTEM_EVENT_TIME_ANOMALY");
			this.FlashString.PopStruct();
		}
		if (colony.isCometDestination())
		{
			this.FlashString.PushStruct();
			this.FlashString.Append("assets/icons/comet.png");
			this.FlashString.Append("TOOLTIP_SYSTEM_EVENT_COMET");
			this.FlashString.PopStruct();
		}
		if (colony.IsAssimilatingCitizens())
		{
			this.FlashString.PushStruct();
			this.FlashString.Append("assets/icons/assimilation.png");
			this.FlashString.Append("TOOLTIP_COLONY_EVENT_ASSIMILATION");
			this.FlashString.PopStruct();
		}
		if (colony.IsInRevolt)
		{
			this.FlashString.PushStruct();
			this.FlashString.Append("assets/icons/revolt.png");
			this.FlashString.Append("TOOLTIP_COLONY_EVENT_REVOLT");
			this.FlashString.PopStruct();
		}
		if (colony.HasEffect(MissionEffect.SabotateResearch))
		{
			this.FlashString.PushStruct();
			this.FlashString.Append("assets/icons/icon_hacking.png");
			this.FlashString.Append("TOOLTIP_COLONY_EVENT_HACKING");
			this.FlashString.PopStruct();
		}
		if (colony.HasEffect(MissionEffect.SabotageFoodSurplus))
		{
			this.FlashString.PushStruct();
			this.FlashString.Append("assets/icons/icon_famine.png");
			this.FlashString.Append("TOOLTIP_COLONY_EVENT_FAMINE");
			this.FlashString.PopStruct();
		}
		if (colony.HasEffect(MissionEffect.SabotageProduction))
		{
			this.FlashString.PushStruct();
			this.FlashString.Append("assets/icons/icon_strike.png");
			this.FlashString.Append("TOOLTIP_COLONY_EVENT_STRIKE");
			this.FlashString.PopStruct();
		}
		this.FlashString.Append(string.Empty);
		this.FlashString.PopStruct();
		this.FlashString.Append(colony.Autobuild);
		this.FlashString.Append(colony.MarinesCount);
		this.FlashString.Append(Mathf.FloorToInt((float)colony.ColonizedPlanet.Pollution / (float)colony.ColonizedPlanet.Size.pollutionCapacity * 100f));
		value = colony.GetCurrentProductionBuildable();
		this.FlashString.Append((value != null) ? value.CanBuy() : false);
		this.FlashString.Append((colony.GetCurrentProduction() != null) ? colony.GetCurrentProduction().IsBought : false);
		this.FlashString.Append(colony.autoCleanupPollution > 0f);
		this.FlashString.Append(colony.buildKey);
		this.FlashString.PopStruct();
		this.CallSWFMethod("updateSpecificColony", new object[]
		{
			this.FlashString.ToString()
		});
	}

	public void SetBuildings()
	{
		ColonyStructureType[] array = SerializedData<ColonyStructureType>.ToArray();
		ColonyProject[] array2 = SerializedData<ColonyProject>.ToArray();
		List<IBuildable> buildables = new List<IBuildable>(array.Length + array2.Length);
		buildables.AddRange(array);
		buildables.AddRange(array2);
		// Buildables are sorted by structure type, highest first, so equal types are adjacent and
		// can be grouped into one struct each.
		buildables = (from b in buildables
		orderby b.GetStructureType(0) descending
		select b).ToList<IBuildable>();
		this.FlashString.Clear();
		int num = -1;
		int value = -1;
		IBuildable buildable = null;
		for (int i = 0; i < buildables.Count; i++)
		{
			buildable = buildables[i];
			value = buildable.GetStructureType(0);
			// A new group opens whenever the structure type changes; the previous group is closed
			// first, except before the first item.
			if (value != num)
			{
				num = value;
				if (i > 0)
				{
					this.FlashString.PopStruct();
				}
				this.FlashString.PushStruct();
				this.FlashString.Append(num);
			}
			this.FlashString.PushStruct();
			this.FlashString.Append(buildable.GetIdentifierAsString());
			this.FlashString.Append(buildable.GetName());
			this.FlashString.Append(buildable.GetTypeAsString());
			this.FlashString.Append(buildable.GetIcon(string.Empty, "holographic"));
			this.FlashString.Append(buildable.GetDescription());
			this.FlashString.Append(buildable.GetMaintenanceCost());
			this.FlashString.Append(buildable.GetProductionCost(Client.GetUniverse()));
			this.FlashString.Append((!buildable.GetWorkingStatus()) ? "no" : "yes");
			int num2 = -1;
			Technology technology = ResearchComponent.FindUnlockingTechnology(buildable.GetIdentifierAsString(), Client.GetLocalPlayerCivilization(), out num2);
			this.FlashString.Append((technology == null) ? string.Empty : technology.Name);
			this.FlashString.PopStruct();
		}
		// This closes the last group; it assumes at least one buildable exists, since with none
		// there is no group open.
		this.FlashString.PopStruct();
		this.CallSWFMethod("SetBuildings", new object[]
		{
			this.FlashString.ToString()
		});
	}

	public void HideInvalidBuildables()
	{
		ColonyStructureType[] array = SerializedData<ColonyStructureType>.ToArray();
		ColonyProject[] array2 = SerializedData<ColonyProject>.ToArray();
		this.FlashString.Clear();
		for (int i = 0; i < array.Length; i++)
		{
			// Lists the buildables the selected colony cannot build, with their type, so the movie
			// can hide them; it needs currentColony set.
			if (!this.currentColony.IBuildableRequirementsMet(array[i]))
			{
				this.FlashString.PushStruct();
				this.FlashString.Append(array[i].key);
				this.FlashString.Append(array[i].GetStructureType(0));
				this.FlashString.PopStruct();
			}
		}
		for (int j = 0; j < array2.Length; j++)
		{
			if (!this.currentColony.IBuildableRequirementsMet(array2[j]))
			{
				this.FlashString.PushStruct();
				this.FlashString.Append(array2[j].key);
				this.FlashString.Append(array2[j].GetStructureType(0));
				this.FlashString.PopStruct();
			}
		}
		this.CallSWFMethod("HideBuildings", new object[]
		{
			this.FlashString.ToString()
		});
	}

	private void SetShips()
	{
		if (this.currentColony == null)
		{
			return;
		}
		IBuildable[] array = this.currentColony.GetAvailableShips(false).ToArray<IBuildable>();
		this.FlashString.Clear();
		int num = array.Length;
		IBuildable buildable = null;
		for (int i = 0; i < num; i++)
		{
			buildable = array[i];
			// The structure type is written once, taken from the first ship, for the whole list.
			if (i == 0)
			{
				this.FlashString.Append(buildable.GetStructureType(0));
			}
			this.FlashString.PushStruct();
			this.FlashString.Append(buildable.GetIdentifierAsString());
			this.FlashString.Append(buildable.GetName());
			this.FlashString.Append(buildable.GetTypeAsString());
			this.FlashString.Append(buildable.GetIcon(this.currentColony.Owner.race.filename, "holographic"));
			this.FlashString.Append(buildable.GetDescription());
			this.FlashString.Append(buildable.GetMaintenanceCost());
			this.FlashString.Append(buildable.GetProductionCost(this.currentColony.universe));
			this.FlashString.Append((!buildable.GetWorkingStatus()) ? "no" : "yes");
			this.FlashString.PopStruct();
		}
		this.CallSWFMethod("SetShips", new object[]
		{
			this.FlashString.ToString()
		});
	}

	private void UpdateAvailableBuildables()
	{
		if (this.currentColony == null)
		{
			return;
		}
		IBuildable[] array = this.currentColony.GetAvailableBuildables(false).ToArray();
		array = (from b in array
		orderby b.GetStructureType(0) descending
		select b).ToArray<IBuildable>();
		this.FlashString.Clear();
		int num = -1;
		int num2 = -1;
		int num3 = array.Length;
		IBuildable buildable = null;
		for (int i = 0; i < num3; i++)
		{
			buildable = array[i];
			num2 = buildable.GetStructureType(0);
			if (num2 != num)
			{
				num = num2;
				if (i > 0)
				{
					this.FlashString.PopStruct();
				}
				this.FlashString.PushStruct();
				this.FlashString.Append(num);
			}
			this.FlashString.Append(buildable.GetIdentifierAsString());
		}
		// The final group is closed only when one was opened, so an empty array sends an empty
		// string.
		if (array.Length > 0)
		{
			this.FlashString.PopStruct();
		}
		this.CallSWFMethod("UpdateAvailableBuildables", new object[]
		{
			this.FlashString.ToString()
		});
	}

	public void onTaxChanged(int taxValue)
	{
		Civilization localPlayerCivilization = Client.GetUniverse().GetLocalPlayerCivilization();
		// The dropdown index is cast straight to a taxation level; it relies on the dropdown being
		// filled in enum order.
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
		// Each option is "value^key" and options are separated by '|'; the numbers are focus type
		// values sent back through OnColonyFocusChanged, so the displayed order need not follow
		// the numbers.
		string value = 1.ToString() + '^' + "FE_FOOD" + '|' + 2.ToString() + '^' + "FE_RESEARCH" + '|' + 0.ToString() + '^' + "FE_PRODUCTION" + '|' + 3.ToString() + '^' + "FE_BALANCED" + '|' + 10.ToString() + '^' + "FE_CLEAN_PRODUCTION" + '|' + 7.ToString() + '^' + "FE_GROWTH" + '|' + 4.ToString() + '^' + "FE_MANUAL";
		this.CallSWFMethod("SetColonyFocusOptions", new object[]
		{
			value
		});
	}

	public void OnColonyClicked(int indexInColonyList)
	{
		// Holding either Control key closes the screen and centres the camera on the planet; a
		// plain click navigates to the planet's node instead.
		bool flag = Input.GetKey(KeyCode.RightControl) || Input.GetKey(KeyCode.LeftControl);
		UIManager.Get().GetCurrentState().Blur(false, new SWFMovie[0]);
		Civilization localPlayerCivilization = Client.GetUniverse().GetLocalPlayerCivilization();
		// Indices below zero or above the count are rejected; an index equal to Count is still let
		// through.
		if (indexInColonyList < 0 || indexInColonyList > localPlayerCivilization.Colonies.Count)
		{
			return;
		}
		Colony colony = localPlayerCivilization.Colonies[indexInColonyList];
		if (flag)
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
		UIManager.Get().GetCurrentState().Blur(false, new SWFMovie[0]);
		// Under automatic play fleet clicks are ignored, but the blur above still runs.
		if (Client.GetLocalPlayer().automaticPlay)
		{
			return;
		}
		AudioManager.Ref.Play("STARMAP_CLICK", null, false, new object[0]);
		UIManager.Get().GetCurrentState().OnEscape();
		MessageGoToObject message = new MessageGoToObject(MessageGoToObject.ObjectType.Fleet, fleetID);
		Client.GetUniverse().DispatchMessage(message);
	}

	public void OnColonyAddBuildingClicked(int indexInColonyList)
	{
		if (Client.GetLocalPlayer().automaticPlay)
		{
			return;
		}
		Civilization localPlayerCivilization = Client.GetUniverse().GetLocalPlayerCivilization();
		Colony c = localPlayerCivilization.Colonies[indexInColonyList];
		UIManager.Get().GetState<UIStateEmpireManagement>(UIStates.EMPIRE_MANAGEMENT, string.Empty).OpenBuildPopup(c);
	}

	public void OnColonyFocusChanged(int indexInColonyList, int newFocus)
	{
		// Player orders are blocked during automatic play; the screen is then refreshed at once
		// rather than waiting for the server's message.
		if (Client.GetLocalPlayer().automaticPlay)
		{
			return;
		}
		Civilization localPlayerCivilization = Client.GetUniverse().GetLocalPlayerCivilization();
		Colony c = localPlayerCivilization.Colonies[indexInColonyList];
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
		Client.Send(new ActionChangeEmpireFocus(localPlayerCivilization, (Colony.FocusType)newFocus));
		this.Refresh();
	}

	public void OnShowFlaggedColoniesChanged(bool value)
	{
		// Switching the filter rebuilds the list so only flagged colonies, or all of them, are
		// shown.
		this.showOnlyFlaggedColonies = value;
		this.Refresh();
	}

	public void OnBtnBackClicked()
	{
		UIManager.Get().GetCurrentState().Blur(false, new SWFMovie[0]);
		GameInput.Get().DisableMouseInput(false);
		GameInput.Get().DisableMouseWheel(false);
		UIManager.Get().GetCurrentState().OnEscape();
	}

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
		if (value)
		{
			Client.Send(new ActionFlagPlanet(Client.GetLocalCivilizationID(), colony.ColonizedPlanet.ID));
		}
		else
		{
			Client.Send(new ActionUnflagPlanet(Client.GetLocalCivilizationID(), colony.ColonizedPlanet.ID));
		}
		// A flag change only needs a full rebuild when the list is filtered by flags, because it
		// may add or remove the row.
		if (this.showOnlyFlaggedColonies)
		{
			this.Refresh();
		}
	}

	/// <summary>
	/// Rebuilds empire totals, every colony row and the tax selection in one go.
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
		this.FlashString.Clear();
		this.FlashString.PushStruct();
		this.FlashString.Append(10);
		this.FlashString.PopStruct();
		this.CallSWFMethod("UpdateInvestmentPercentual", new object[]
		{
			this.FlashString.ToString()
		});
	}

	public void Invest()
	{
		UIManager.Get().GetState<UIStateEmpireManagement>(UIStates.EMPIRE_MANAGEMENT, string.Empty).OpenInvestPopup();
	}

	public string GetInterstellarStockExchangeDescription()
	{
		return "INTERSTELLAR_STOCK_EXCHANGE_SWF_DESCRIPTION";
	}

	public void LoadInterstellarStockExchangeData()
	{
		if (this.IsInterstellarStockExchangeOpened())
		{
			Universe universe = Client.GetUniverse();
			// The exchange data is looked up by the local civilization ID and only while the
			// exchange is active.
			InterstellarStockExchange interstellarStockExchange = universe.interstellarStockExchanges[Client.GetLocalCivilizationID()];
			this.FlashString.Clear();
			this.FlashString.Append(universe.GetGEOValue());
			// With no shares in circulation the percentage is shown as 0% instead of being
			// computed from the share ratio.
			string value = (universe.GetGSMTotalShares() <= 0f) ? "0%" : ((int)Mathf.Round(universe.GetGSMSharesPercentage(Client.GetLocalPlayerCivilization()) * 100f) + "%");
			this.FlashString.Append(interstellarStockExchange.gmfShares + " (" + value + ")");
			this.FlashString.Append(Mathf.Round(interstellarStockExchange.GetGDP()) + " (" + (int)Mathf.Round(universe.GetGEOPercentage(Client.GetLocalPlayerCivilization()) * 100f) + "%)");
			this.FlashString.Append(universe.GetGEOPercentage(Client.GetLocalPlayerCivilization()));
			this.FlashString.Append(Client.GetLocalPlayerCivilization().race.color);
			this.CallSWFMethod("UpdateInterstellarStockExchangeData", new object[]
			{
				this.FlashString.ToString()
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
		// Colony tooltips take the colony index as a string in the first extra value; all other
		// tooltips are built for the whole civilization.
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
		this.FlashString.Clear();
		this.FlashString.Append(msgGuidedTutorial.widgetToFocusKey);
		this.FlashString.PushStruct();
		this.FlashString.Append(msgGuidedTutorial.widgetToFocusKey);
		// The widget key is sent twice: once as the focus target and again inside the struct of
		// help content.
		this.FlashString.Append(1);
		this.FlashString.Append(Localization.Get().GetText(msgGuidedTutorial.keyHelpTitle));
		this.FlashString.Append(Localization.Get().GetText(msgGuidedTutorial.keyHelpDescription));
		this.FlashString.PopStruct();
		this.CallSWFMethod("SetTutorialState", new object[]
		{
			this.FlashString.ToString()
		});
	}

	public void DisableGuidedTutorial()
	{
		this.CallSWFMethod("DisabledTutorial", new object[0]);
	}

	public override void OnUpdate()
	{
		base.OnUpdate();
		// The back action is handled only while the screen is visible, takes mouse events and it
		// is a human player's turn; the event is marked handled so other screens do not also act
		// on it.
		if (this.AcceptMouseEvents() != SWFMouseButton.None && base.Visible && VelnotoGame.Get().IsHumanPlayersTurn && GameInput.Get().OnUCPEvent("SWFEmpireManagement::OnUpdate"))
		{
			GameInput.Get().setUCPEventHandled();
			this.OnBtnBackClicked();
		}
	}
}
