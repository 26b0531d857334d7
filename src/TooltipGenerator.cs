/*
 * Turns a tooltip ID sent by a UI screen, a context object and optional extra values into tooltip
 * content for that screen. Get hands out one lazily created shared instance. GetTooltip casts the
 * context to colony, civilization, blueprint or the other types the IDs need, then a switch routes
 * each known ID to its own builder. A key that no case matches is tried as a racial perk and then
 * shown as a plain localized line. Most builders fill a TooltipData line by line, with PushTab and
 * PopTab for indented groups; the module and weapon builders fill fields of AlternativeTooltipData
 * or TacticalTooltipData. Many breakdowns list separately computed parts, but the total line is
 * read from its own backend call.
 */
using System;
using System.Linq;

public class TooltipGenerator
{
	/// <summary>
	/// Shared instance that Get creates on its first call and returns after that. The public
	/// constructor can still create other, separate instances.
	/// </summary>
	private static TooltipGenerator self;

	public System.Collections.Generic.Dictionary<string, string> bindings = new System.Collections.Generic.Dictionary<string, string>();

	public TooltipGenerator()
	{
	}

	/// <summary>
	/// Lazy accessor: the first call builds the instance, and every later call returns that same
	/// object.
	/// </summary>
	public static TooltipGenerator Get()
	{
		if (self == null)
		{
			self = new TooltipGenerator();
		}
		return self;
	}

	public const string SHIP_INFO_TITLE = "ID_SHIP_INFO";

	/// <summary>
	/// Builds the tooltip whose ID a screen sent. context is what the screen is about (colony,
	/// planet, civilization, blueprint, relationship, deal or ship), extra holds the values the
	/// movie added, mostly strings. A racial perk key gets the perk tooltip, and any other ID
	/// without a builder of its own is a localization key shown as one line, formatted with extra.
	/// </summary>
	public TooltipDataBase GetTooltip(string key, object context, params object[] extra)
	{
		// Null unless the context is a Colony. Every colony builder dereferences its argument, so
		// a colony ID needs a Colony context.
		Backend.Settlements.Colony colony = context as Backend.Settlements.Colony;
		// Civilization resolution order: the context itself if it is a civilization, else the
		// colony's owner, else the local player. For example, an empire ID opened from a colony
		// screen describes that colony's owner, not the viewer.
		Backend.Civilizations.Civilization civilization = context as Backend.Civilizations.Civilization;
		if (civilization == null)
		{
			civilization = colony != null ? colony.Owner : Backend.Core.Client.GetLocalPlayerCivilization();
		}
		// Null unless the context is a blueprint. The two rating IDs below fall back to a
		// blueprint ID in extra when this is null.
		Backend.Fleets.ShipBlueprint blueprint = context as Backend.Fleets.ShipBlueprint;
		// C# matches a string switch by ordinal, case-sensitive equality. The first matching case
		// returns at once, so each ID reaches exactly one builder.
		switch (key)
		{
		case SHIP_INFO_TITLE: return GetTooltipShipInfo(context as ShipInfo);
		// extra[0] is turned into text and parsed as the leader's object ID. An empty extra throws
		// IndexOutOfRangeException, and non-numeric text throws FormatException.
		case "ID_LEADER_LORE": return GetTooltipLeaderLore(int.Parse(extra[0].ToString()));
		case "ID_TOTAL_HULL_POINTS": return GetTooltipTotalHullPoints();
		case "ID_ARMOR_RESILIENCE": return GetTooltipArmorResilience();
		case "ID_TOTAL_SHIELD_POINTS": return GetTooltipTotalShieldPoints();
		case "ID_SHIELD_ABSORPTION": return GetTooltipTotalShieldAbsorption();
		case "ID_TRAVEL_SPEED_DOTS": return GetTooltipTravelSpeed();
		case "ID_COMBAT_SPEED": return GetTooltipCombatSpeed();
		case "ID_AVERAGE_DAMAGE": return GetTooltipAverageDamage();
		case "ID_BEAM_ATTACK": return GetTooltipBeamAttack(blueprint);
		case "ID_BEAM_DEFENSE": return GetTooltipBeamDefense(blueprint);
		case "ID_MISSILE_DEFENSE": return GetTooltipMissileDefense(blueprint);
		case "ID_PD_EFFECTIVENESS": return GetTooltipPDEffectiveness(blueprint);
		case "ID_PAYLOAD_VALUE": return GetTooltipPayloadValue();
		case "ID_PRODUCTION_COST": return GetTooltipShipDesingProductionCost();
		case "ID_COMMAND_POINTS": return GetTooltipShipDesingCommandPoint();
		case "TOOLTIP_COLONY_WIDGET1": return GetTooltipColonyWidgetPopulation(colony, extra);
		case "TOOLTIP_COLONY_WIDGET2": return GetTooltipColonyWidgetProduction(colony, extra);
		case "TOOLTIP_COLONY_WIDGET": return GetTooltipColonyWidget(colony, extra);
		case "ID_CITIZEN_OUTPUT": return GetTooltipCitizenOutput(colony, extra);
		case "ID_COLONY_SECURITY": return GetTooltipColonySecurity(colony);
		case "TOOLTIP_COLONY_EVENT_POLLUTION": return GetTooltipColonyPollution(colony);
		case "ID_COLONY_FOUNDATION": return GetTooltipColonyFoundation(colony);
		case "ID_COLONY_CREDITS": return GetTooltipColonyCredits(colony);
		case "ID_COLONY_SCIENCE": return GetTooltipColonyResearch(colony);
		case "ID_COLONY_FOOD": return GetTooltipColonyFood(colony);
		case "ID_COLONY_PRODUCTION": return GetTooltipColonyProduction(colony);
		case "ID_COLONY_MORALE": return GetTooltipColonyMorale(colony);
		case "ID_COLONY_MARINES": return GetTooltipColonyGroundDefense(colony);
		case "ID_COLONY_POPULATION": return GetTooltipColonyPopulation(colony);
		case "ID_COLONY_BLOCKADED": return GetTooltipColonyBlockaded(colony);
		// A colony context gives its colonized planet. Otherwise the context is taken as a Planet
		// directly, so this ID works from both colony and planet screens.
		case "ID_PLANETARY_RESOURCE": return GetTooltipPlanetaryResource(colony != null ? colony.ColonizedPlanet : context as Backend.Galaxy.Planet);
		case "ID_SHIP_WEAPON_DESCRIPTION": return GetTooltipShipWeaponDescription(extra);
		case "ID_AUDIENCE_DEAL": return GetTooltipDiplomacyDealItem(extra);
		case "ID_AUDIENCE_DEAL_TRADE_TABLE": return GetTooltipDiplomacyTradeTable(context as Backend.Diplomacy.Deal, extra);
		case "ID_DIPLOMATIC_DISPOSITION": return GetTooltipDiplomaticDisposition(context as Backend.Diplomacy.Relationship);
		case "ID_TRAIT_DESCRIPTION": return GetTooltipTraitDescription(extra);
		case "ID_EMPIRE_TAXES": return GetTooltipEmpireTaxes(civilization);
		case "ID_FLEET": return GetFleetTooltip(extra);
		case "ID_RESEARCH_NODE": return GetTooltipResearchNode(civilization, extra);
		case "ID_RESEARCH_UNLOCK": return GetTooltipResearchUnlock(civilization, extra);
		case "ID_MODULE_UPGRADES": return GetTooltipModuleUpgrades(extra);
		case "ID_EMPIRE_RESOURCES": return GetTooltipEmpireResources(civilization);
		case "ID_EMPIRE_RESEARCH": return GetTooltipEmpireResearch(civilization);
		case "ID_EMPIRE_ECONOMY": return GetTooltipEmpireEconomy(civilization);
		case "ID_EMPIRE_COMMAND_POINTS": return GetTooltipEmpireCommandPoints(civilization);
		case "ID_EMPIRE_SECURITY": return GetTooltipEmpireSecurity(civilization as Backend.Civilizations.MajorCivilization);
		case "ID_INDEPENDENT_CIVILIZATION_CLASS": return GetTooltipIndependentCivilizationClass(context as Backend.Civilizations.IndependentCivilization);
		case "ID_INDEPENDENT_CIVILIZATION_RESOURCE": return GetTooltipIndependentCivilizationResource(context as Backend.Civilizations.IndependentCivilization);
		case "ID_INDEPENDENT_CIVILIZATION_STATUS": return GetTooltipIndependentCivilizationStatus(context as Backend.Civilizations.IndependentCivilization);
		case "ID_INDEPENDENT_CIVILIZATION_STATUS_BAR": return GetTooltipIndependentCivilizationStatusBar(context as Backend.Civilizations.IndependentCivilization);
		case "ID_INDEPENDENT_CIVILIZATION_ALLY_WITH": return GetTooltipIndependentCivilizationAllyWith(context as Backend.Civilizations.IndependentCivilization);
		case "ID_INDEPENDENT_CIVILIZATION_QUEST": return GetTooltipIndependentCivilizationQuest(context as Backend.Civilizations.IndependentCivilization);
		case "ID_INDEPENDENT_CIVILIZATION_GIFT": return GetTooltipIndependentCivilizationGift(context as Backend.Civilizations.IndependentCivilization);
		case "ID_INDEPENDENT_CIVILIZATION_DEMAND": return GetTooltipIndependentCivilizationDemand(context as Backend.Civilizations.IndependentCivilization);
		case "ID_INDEPENDENT_CIVILIZATION_SHARE_TECH": return GetTooltipIndependentCivilizationShareTech(context as Backend.Civilizations.IndependentCivilization);
		case "ID_SHIP_MODULE_WEAPON": return GetTooltipShipModuleWeapon(extra);
		case "ID_EMPTY_SLOT": return GetTooltipEmptySlot(blueprint, extra);
		case "ID_WEAPONS_POPUP": return GetTooltipWeaponsPopup(extra);
		case "ID_SHIP_MODULE_ON_SHIP": return GetTooltipShipModuleOnShip(blueprint, extra);
		case "ID_SHIP_MODULE_ON_LIST": return GetTooltipShipModuleOnList(blueprint, extra);
		case "ID_SHIP_MODULE": return GetTooltipShipModule(extra);
		case "ID_SHIP_MODULE_INFO": return GetShipModuleTooltip(extra);
		case "ID_WEAPON_MODIFIER": return GetTooltipWeaponModifier(extra);
		case "ID_TACTICAL_WEAPON": return GetTacticalWeaponStats(extra);
		case "ID_TACTICAL_SPECIAL": return GetTacticalSpecialStats(blueprint, extra);
		case "ID_TACTICAL_WEAPON_STATE": return GetTacticalWeaponStateStats(extra);
		case "ID_TACTICAL_COMBAT_SPEED": return GetTacticalCombatSpeedStats(extra);
		// The blueprint from the context wins. Without one, extra[0] must hold a blueprint ID,
		// which GetBlueprint resolves through the client universe.
		case "ID_TACTICAL_ATTACK_RATING_DETAIL": return GetTacticalAttackRatingStats(blueprint ?? GetBlueprint(extra));
		case "ID_TACTICAL_DEFENSE_RATING_DETAIL": return GetTacticalDefenseRatingStats(blueprint ?? GetBlueprint(extra));
		case "ID_TACTICAL_SHIELD": return GetTacticalShieldStats(extra);
		case "ID_PROFILE": return GetProfileTooltip(extra);
		case "ID_FORMATION": return GetFormationTooltip(extra);
		case "ID_PAUSE_PLAY": return GetPlayTooltip();
		case "ID_SLOW": return GetSlowTooltip();
		case "ID_FAST": return GetFastTooltip();
		case "ID_CAMERA": return GetCameraTooltip();
		case "ID_MATCH_SPEED": return GetMatchSpeedTooltip();
		case "ID_CEASE_FIRE": return GetCeaseFireTooltip();
		case "ID_ATTACK": return GetAttackTooltip();
		case "ID_MOVE": return GetMoveTooltip();
		case "ID_HOLD_POSITION": return GetHoldPositionTooltip();
		case "ID_SPEED_SLIDER": return GetSpeedSliderTooltip();
		case "ID_ENGAGE_SLIDER": return GetEngageSliderTooltip();
		case "ID_RETREAT": return GetRetreatTooltip(extra);
		case "ID_AUTO_PAUSE": return GetAutoPauseTooltip();
		case "ID_STATUS_EFFECT": return GetStatusEffectTooltip(extra);
		case "ID_ESPIONAGE_MISSION": return GetEspionageMissionTooltip(extra[0].ToString());
		// The ID is passed through because the same string is also the localization key whose text
		// gets the victory numbers.
		case "TOOLTIP_ECONOMIC_VICTORY_AVAILABLE": return GetEconomicVictoryTooltip(key);
		}
		// Reached only when no case matched. Racial perk keys get their own layout, and any other
		// key becomes a single localized line.
		if (SerializedData<Backend.Civilizations.RacialPerk>.Has(key))
		{
			return GetRacialPerkTooltip(key);
		}
		TooltipData tooltipData = new TooltipData();
		// With no extra values the key is only localized. With values it is treated as a format
		// string, so "KEY" with extra {5} fills the key's first placeholder with 5.
		tooltipData.PushLine(extra == null || extra.Length == 0 ? StringEnrichment.Get().GetLoc(key) : Localization.Format(key, extra), string.Empty);
		return tooltipData;
	}

	/// <summary>
	/// The blueprint whose ID the movie sent as the first extra value.
	/// </summary>
	private Backend.Fleets.ShipBlueprint GetBlueprint(object[] extra)
	{
		// extra[0] can be any object. Its text form is parsed as an int and looked up as a
		// ShipBlueprint in the client's universe.
		return Backend.Core.Client.GetUniverse().GetObject<Backend.Fleets.ShipBlueprint>(int.Parse(extra[0].ToString()));
	}

	/// <summary>
	/// One ship of a fleet: name, hull left of the design's total, its leader, then each weapon
	/// with count and mod shorthands.
	/// </summary>
	private TooltipData GetTooltipShipInfo(ShipInfo ship)
	{
		// Layout: name in bold upper case, hull left over the design's full hull, the leader if
		// one is assigned, then one line per weapon slot.
		TooltipData tooltipData = new TooltipData();
		tooltipData.PushLine("<b>" + ship.Name.ToUpper() + "</b>", string.Empty);
		// Current hull is cast to int, which truncates. Integrity 73.9 on a 120-hull design shows
		// "73/120".
		tooltipData.PushLine(Localization.Get().GetText("ID_TOTAL_HULL_POINTS"), ((int)ship.HullIntegrity).ToString() + "/" + ship.Blueprint.GetTotalHull().ToString());
		if (ship.HasLeader())
		{
			tooltipData.PushLine(ship.Leader.Name, string.Empty);
		}
		foreach (Backend.Fleets.WeaponSlot weaponSlot in ship.Blueprint.weapons)
		{
			// Each slot adds "name xN" followed by the mod shorthands from
			// GetTooltipShipInfoWeaponMods, such as "Laser x2 AP HV".
			tooltipData.PushLine(weaponSlot.module.GetName() + " x" + weaponSlot.count + GetTooltipShipInfoWeaponMods(weaponSlot), string.Empty);
		}
		return tooltipData;
	}

	private TooltipData GetTooltipLeaderLore(int leaderID)
	{
		Backend.Leaders.Leader leader = Backend.Core.Client.GetUniverse().GetObject<Backend.Leaders.Leader>(leaderID);
		TooltipData tooltipData = new TooltipData();
		tooltipData.PushLine(leader.Lore, string.Empty);
		return tooltipData;
	}

	/// <summary>
	/// This and the other fixed-text stat builders that follow each push one localized line with an
	/// empty value column. They read no ship or blueprint data.
	/// </summary>
	private TooltipData GetTooltipTotalHullPoints()
	{
		TooltipData tooltipData = new TooltipData();
		tooltipData.PushLine(Localization.Get().GetText("TOTAL_HULL"), string.Empty);
		return tooltipData;
	}

	private TooltipData GetTooltipArmorResilience()
	{
		TooltipData tooltipData = new TooltipData();
		tooltipData.PushLine(Localization.Get().GetText("ARMOR_RESILIENCE"), string.Empty);
		return tooltipData;
	}

	private TooltipData GetTooltipTotalShieldPoints()
	{
		TooltipData tooltipData = new TooltipData();
		tooltipData.PushLine(Localization.Get().GetText("TOTAL_SHIELD"), string.Empty);
		return tooltipData;
	}

	private TooltipData GetTooltipTotalShieldAbsorption()
	{
		TooltipData tooltipData = new TooltipData();
		tooltipData.PushLine(Localization.Get().GetText("SHIELD_ABSORPTION"), string.Empty);
		return tooltipData;
	}

	private TooltipData GetTooltipTravelSpeed()
	{
		TooltipData tooltipData = new TooltipData();
		tooltipData.PushLine(Localization.Get().GetText("TRAVEL_SPEED"), string.Empty);
		return tooltipData;
	}

	private TooltipData GetTooltipCombatSpeed()
	{
		TooltipData tooltipData = new TooltipData();
		tooltipData.PushLine(Localization.Get().GetText("COMBAT_SPEED"), string.Empty);
		return tooltipData;
	}

	private TooltipData GetTooltipAverageDamage()
	{
		TooltipData tooltipData = new TooltipData();
		tooltipData.PushLine(Localization.Get().GetText("AVG_DMG"), string.Empty);
		return tooltipData;
	}

	/// <summary>
	/// Shows the percent chance that this design's beam attack hits the dummy target's beam
	/// defense, next to that dummy defense value. The blueprint is dereferenced directly, so this
	/// ID needs a ShipBlueprint context.
	/// </summary>
	private TooltipData GetTooltipBeamAttack(Backend.Fleets.ShipBlueprint blueprint = null)
	{
		TooltipData tooltipData = new TooltipData();
		// The chance is scaled to a percentage and then cast to int, which truncates. A chance of
		// 0.734 shows as 73.
		float chanceToHit = blueprint.GetEnergyWeaponChanceToHit(blueprint.GetBeamAttack(), Backend.Fleets.ShipBlueprint.SHIP_DUMMY_BEAM_DEFENSE) * 100;
		tooltipData.PushLine(StringEnrichment.Format(StringEnrichment.Get().GetLoc("BEAM_ATT"), (int)chanceToHit, Backend.Fleets.ShipBlueprint.SHIP_DUMMY_BEAM_DEFENSE), string.Empty);
		return tooltipData;
	}

	private TooltipData GetTooltipBeamDefense(Backend.Fleets.ShipBlueprint blueprint = null)
	{
		TooltipData tooltipData = new TooltipData();
		// The roles are reversed from the attack tooltip: a fixed dummy beam attack is tested
		// against this design's beam defense. The result is the chance of the design being hit.
		float energyWeaponChanceToHit = blueprint.GetEnergyWeaponChanceToHit(Backend.Fleets.ShipBlueprint.SHIP_DUMMY_BEAM_ATTACK, blueprint.GetBeamDefense()) * 100;
		tooltipData.PushLine(StringEnrichment.Format(StringEnrichment.Get().GetLoc("BEAM_DEF"), (int)energyWeaponChanceToHit, Backend.Fleets.ShipBlueprint.SHIP_DUMMY_BEAM_ATTACK), string.Empty);
		return tooltipData;
	}

	private TooltipData GetTooltipMissileDefense(Backend.Fleets.ShipBlueprint blueprint = null)
	{
		TooltipData tooltipData = new TooltipData();
		// Same pattern for missiles: a dummy missile attack is tested against the design's missile
		// defense, scaled to a percentage and truncated.
		float missileWeaponChanceToHit = blueprint.GetMissileWeaponChanceToHit(Backend.Fleets.ShipBlueprint.SHIP_DUMMY_MISSILE_ATTACK, blueprint.GetMissileDefense()) * 100;
		tooltipData.PushLine(StringEnrichment.Format(StringEnrichment.Get().GetLoc("MISSILE_DEF"), (int)missileWeaponChanceToHit, Backend.Fleets.ShipBlueprint.SHIP_DUMMY_MISSILE_ATTACK), string.Empty);
		return tooltipData;
	}

	/// <summary>
	/// Builds the suffix of mod shorthands used in ship-info lines. Each enabled mod adds a space
	/// and its shorthand, so mods "AP" and "HV" give " AP HV" and no mods give "". The suffix can
	/// then be appended right after the weapon count.
	/// </summary>
	public string GetTooltipShipInfoWeaponMods(Backend.Fleets.WeaponSlot weaponSlot)
	{
		string str = "";
		if (weaponSlot.enabledMods.Count > 0)
		{
			foreach (Backend.Fleets.ShipModuleModType enabledMod in weaponSlot.enabledMods)
			{
				str = string.Concat(str, " ", enabledMod.GetShortHand());
			}
		}
		return str;
	}

	/// <summary>
	/// Ignores the blueprint and shows only the fixed explanation text.
	/// </summary>
	private TooltipData GetTooltipPDEffectiveness(Backend.Fleets.ShipBlueprint blueprint = null)
	{
		TooltipData tooltipData = new TooltipData();
		tooltipData.PushLine(Localization.Get().GetText("PD_EFFECTIVENESS"), string.Empty);
		return tooltipData;
	}

	private TooltipData GetTooltipPayloadValue()
	{
		TooltipData tooltipData = new TooltipData();
		tooltipData.PushLine(Localization.Get().GetText("PAYLOAD_VALUE"), string.Empty);
		return tooltipData;
	}

	private TooltipData GetTooltipShipDesingProductionCost()
	{
		TooltipData tooltipData = new TooltipData();
		tooltipData.PushLine(Localization.Get().GetText("PP_COST"), string.Empty);
		return tooltipData;
	}

	private TooltipData GetTooltipShipDesingCommandPoint()
	{
		TooltipData tooltipData = new TooltipData();
		tooltipData.PushLine(Localization.Get().GetText("CP_COST"), string.Empty);
		return tooltipData;
	}

	/// <summary>
	/// Colony widget population card: a colored title, current population over maximum, then a
	/// growth line chosen by the sign of the growth ETA. The parameters array is not read.
	/// </summary>
	private TooltipDataBase GetTooltipColonyWidgetPopulation(Backend.Settlements.Colony context, object[] parameters)
	{
		TooltipData tooltipData = new TooltipData();
		tooltipData.PushLine(string.Concat(new object[] { "<b>", StringEnrichment.Get().StrColor(Localization.Get().GetText("FE_POPULATION"), StringEnrichment.ColorKey.FARMERS).ToUpper(), "</b>" }), string.Empty);
		object[] sValue = new object[] { StringEnrichment.Get().ToFlashIcon("population"), " ", context.Population, "/", context.MaxPopulation };
		tooltipData.PushLine(string.Concat(sValue), string.Empty);
		int populationGrowthETA = context.GetPopulationGrowthETA();
		// A negative ETA means the colony is starving. Its magnitude is the turn count, so -3 is
		// shown as "3" turns in the negative color.
		if (populationGrowthETA < 0)
		{
			tooltipData.PushLine(string.Concat(StringEnrichment.Get().StrColor(Localization.Get().GetText("FE_COLONY_WIDGET_POPULATION_STARVING") + " " + StringEnrichment.Get().ToFlashIcon("eta") + " " + Localization.Format("FE_TURNS", new object[] { (populationGrowthETA * -1).ToString() }), StringEnrichment.ColorKey.NEGATIVE)), string.Empty);
		}
		else if (populationGrowthETA != 0)
		{
			tooltipData.PushLine(string.Concat(Localization.Get().GetText("FE_COLONY_WIDGET_POPULATION_GROWTH") + " " + StringEnrichment.Get().ToFlashIcon("eta") + " " + Localization.Format("FE_TURNS", new object[] { populationGrowthETA })), string.Empty);
		}
		else
		{
			tooltipData.PushLine(Localization.Get().GetText("FE_PLANET_POPULATION_STAGNANT"), string.Empty);
		}
		return tooltipData;
	}

	/// <summary>
	/// Colony widget production card: a title, then either two dash placeholders when nothing is
	/// queued, or the current item's icon and name with its ETA.
	/// </summary>
	private TooltipDataBase GetTooltipColonyWidgetProduction(Backend.Settlements.Colony context, object[] parameters)
	{
		TooltipData tooltipData = new TooltipData();
		Backend.Settlements.QueueItem currentProduction = context.GetCurrentProduction();
		tooltipData.PushLine(string.Concat(new object[] { "<b>", StringEnrichment.Get().StrColor(Localization.Get().GetText("FE_PRODUCTION"), StringEnrichment.ColorKey.BUILDINGS).ToUpper(), "</b>" }), string.Empty);
		if (currentProduction == null)
		{
			tooltipData.PushLine(string.Concat(Localization.Get().GetText("FE_COLONY_WIDGET_PRODUCTION") + " -"), string.Empty);
			tooltipData.PushLine(string.Concat(Localization.Get().GetText("FE_COLONY_WIDGET_PRODUCTION_ETA") + " -"), string.Empty);
		}
		else
		{
			// The queued item's icon is looked up for the owner's race in the holographic style,
			// so different races see different art for the same buildable.
			object[] flashIconWithPath = new object[] { StringEnrichment.Get().ToFlashIconWithPath(currentProduction.Buildable.GetIcon(context.Owner.race.filename, "holographic")), " ", currentProduction.Buildable.GetName() };
			tooltipData.PushLine(string.Concat(flashIconWithPath), string.Empty);
			int currentProductionETA = context.GetCurrentProductionETA();
			// An ETA of zero or below is shown as "-" and not as a turn count.
			tooltipData.PushLine(string.Concat(Localization.Get().GetText("FE_COLONY_WIDGET_PRODUCTION_ETA") + " " + StringEnrichment.Get().ToFlashIcon("eta") + " " + Localization.Format("FE_TURNS", new object[] { (currentProductionETA > 0 ? currentProductionETA.ToString() : "-") })), string.Empty);
		}
		return tooltipData;
	}

	/// <summary>
	/// Full colony widget tooltip: a race-colored title built from the owner's demonyms, then one
	/// icon line for each condition that holds. The owner-only lines are gated on isLocalOwner,
	/// while the spy lines depend on the local player's own spies.
	/// </summary>
	private TooltipDataBase GetTooltipColonyWidget(Backend.Settlements.Colony context, object[] parameters)
	{
		TooltipData tooltipData = new TooltipData();
		System.Collections.Generic.List<string> localizatedDemonyms = context.Owner.race.GetLocalizatedDemonyms(Localization.Get().GetCurrentLanguage());
		// The demonyms are passed as format arguments to the title key in the current language,
		// and the result is colored with the race color and upper-cased.
		object[] lValue = new object[] { "<b>", StringEnrichment.Get().ToFlashColored(Localization.Format("FE_COLONY_WIDGET_TITLE", localizatedDemonyms.ToArray()), context.Owner.race.color).ToUpper(), "</b>" };
		tooltipData.PushLine(string.Concat(lValue), string.Empty);
		// Compares by reference (Civilization has no == overload), so only the exact same
		// civilization instance counts as the local owner. This isLocalOwner flag gates the lines that should
		// be visible only to the owner.
		bool isLocalOwner = Backend.Core.Client.GetLocalPlayerCivilization() == context.Owner;
		if (context.HasCapitol())
		{
			object[] flashIcon = new object[] { StringEnrichment.Get().ToFlashIcon("empire_capitol"), " ", Localization.Get().GetText("COLONY_STRUCTURE_CAPITOL_NAME") };
			tooltipData.PushLine(string.Concat(flashIcon), string.Empty);
		}
		if (context.HasOrbitalDefenses())
		{
			System.Collections.Generic.List<Backend.Fleets.Ship> orbitalDefenses = context.GetOrbitalDefenses();
			// Each orbital defense ship adds a name line plus a centered, smaller line with its
			// rating short description, so several starbases each get their own pair of lines.
			for (int i = 0; i < orbitalDefenses.Count; i++)
			{
				Backend.Fleets.Ship item = orbitalDefenses[i];
				object[] flashIcon1 = new object[] { StringEnrichment.Get().ToFlashIcon("starbase"), " ", item.blueprint.GetName(true) };
				tooltipData.PushLine(string.Concat(flashIcon1), string.Empty);
				object[] rating = new object[] { "<font size='15'><p align='center'>", item.blueprint.GetRatingShortDescription(item), "</p></font>" };
				tooltipData.PushLineCentered(string.Concat(rating));
			}
		}
		// Structures that are unique per star system are always listed, whoever owns the colony.
		System.Collections.Generic.List<Backend.Settlements.ColonyStructureType> systemUniqueStructures = context.GetSystemUniqueStructures();
		for (int j = 0; j < systemUniqueStructures.Count; j++)
		{
			object[] flashIcon2 = new object[] { StringEnrichment.Get().ToFlashIcon("system_unique_small"), " ", systemUniqueStructures[j].GetName() };
			tooltipData.PushLine(string.Concat(flashIcon2), string.Empty);
		}
		if (context.IsInRevolt)
		{
			tooltipData.PushLine(string.Concat(new object[] { StringEnrichment.Get().ToFlashIcon("espionage_revolt"), " ", Localization.Get().GetText("FE_SPY_MISSION_REVOLT_NAME") }), string.Empty);
		}
		if (context.IsBlockaded)
		{
			object[] flashIcon3 = new object[] { StringEnrichment.Get().ToFlashIcon("blockade"), " ", Localization.Get().GetText("TOOLTIP_COLONY_MORALE_BLOCKADED") };
			tooltipData.PushLine(string.Concat(flashIcon3), string.Empty);
		}
		if (isLocalOwner && context.RequiresGravityGenerators())
		{
			// The placement is cast to Planet, and the name of its gravity level value is used as
			// the localization key for this line.
			object[] gravityLevel = new object[] { StringEnrichment.Get().ToFlashIcon("gravity_bad"), " ", Localization.Get().GetText((context.Placement as Backend.Galaxy.Planet).gravityLevel.ToString()) };
			tooltipData.PushLine(string.Concat(gravityLevel), string.Empty);
		}
		// Any non-zero growth multiplier from events, positive or negative, adds the same
		// population-growth line.
		if (isLocalOwner && context.GetPopulationGrowthMultiplierBonusFromEvents() != 0)
		{
			tooltipData.PushLine(string.Concat(new object[] { StringEnrichment.Get().ToFlashIcon("population_growth"), " ", Localization.Get().GetText("PERK_CATEGORY_POPULATION_GROWTH") }), string.Empty);
		}
		if (isLocalOwner && context.GetPopulationGrowthETA() < 0)
		{
			object[] flashIcon4 = new object[] { StringEnrichment.Get().ToFlashIcon("starvation"), " ", Localization.Get().GetText("FE_PLANET_POPULATION_STARVING") };
			tooltipData.PushLine(string.Concat(flashIcon4), string.Empty);
		}
		// A plague modifier of exactly 1 means no plague effect. Any other value adds the plague
		// line.
		if (isLocalOwner && context.GetPlagueModifier() != 1)
		{
			tooltipData.PushLine(string.Concat(new object[] { StringEnrichment.Get().ToFlashIcon("plague"), " ", Localization.Get().GetText("FE_PLAGUE") }), string.Empty);
		}
		if (context.CanProvideHyperjump())
		{
			// The jump gate's display name comes from its serialized structure definition, not
			// from a localization key.
			object[] name = new object[] { StringEnrichment.Get().ToFlashIcon("jumpgate"), " ", SerializedData<Backend.Settlements.ColonyStructureType>.Get("structure_jump_gate").GetName() };
			tooltipData.PushLine(string.Concat(name), string.Empty);
		}
		if (context.isCometDestination())
		{
			tooltipData.PushLine(string.Concat(new object[] { StringEnrichment.Get().ToFlashIcon("comet"), " ", Localization.Get().GetText("FE_COMET") }), string.Empty);
		}
		if (context.inTimeAnomaly())
		{
			object[] flashIcon5 = new object[] { StringEnrichment.Get().ToFlashIcon("time_anomaly"), " ", Localization.Get().GetText("FE_TIME_ANOMALY") };
			tooltipData.PushLine(string.Concat(flashIcon5), string.Empty);
		}
		// The local civilization is cast to MajorCivilization and asked whether it has a spy at
		// this colony's placement. If so, a line shows the current activity's icon and name, or a
		// waiting-for-orders line when there is no activity.
		if ((Backend.Core.Client.GetLocalPlayerCivilization() as Backend.Civilizations.MajorCivilization).HasSpy(context.Placement.ID))
		{
			if ((Backend.Core.Client.GetLocalPlayerCivilization() as Backend.Civilizations.MajorCivilization).GetActivityAt(context.Placement.ID) != null)
			{
				string icon = (Backend.Core.Client.GetLocalPlayerCivilization() as Backend.Civilizations.MajorCivilization).GetActivityAt(context.Placement.ID).Icon;
				object[] flashIconWithPath1 = new object[] { StringEnrichment.Get().ToFlashIconWithPath(icon), " ", Localization.Get().GetText((Backend.Core.Client.GetLocalPlayerCivilization() as Backend.Civilizations.MajorCivilization).GetActivityAt(context.Placement.ID).Name) };
				tooltipData.PushLine(string.Concat(flashIconWithPath1), string.Empty);
			}
			else
			{
				object[] flashIcon6 = new object[] { StringEnrichment.Get().ToFlashIcon("spy"), " ", Localization.Get().GetText("FE_WAITING_ORDERS_DESCRIPTION") };
				tooltipData.PushLine(string.Concat(flashIcon6), string.Empty);
			}
		}
		return tooltipData;
	}

	/// <summary>
	/// Citizen output breakdown for one production square. Both extras must be strings: the square
	/// type as the enum's int value and the square index. Without an occupant it logs a warning and
	/// returns null, which GetTooltip passes on unchanged.
	/// </summary>
	private TooltipDataBase GetTooltipCitizenOutput(Backend.Settlements.Colony context, object[] parameters)
	{
		int squareType = int.Parse((string)parameters[0]);
		int squareIndex = int.Parse((string)parameters[1]);
		Backend.Galaxy.ProductionSquare square = context.ColonizedPlanet.productionGrid.GetSquare(squareIndex, (Backend.Galaxy.ProductionSquare.SquareType)squareType);
		Backend.Settlements.Citizen occupant = square.Occupant;
		if (occupant == null)
		{
			UnityEngine.Debug.LogWarning("Invalid Context: (citizen == NULL).");
			return null;
		}
		// Two values are kept apart: the lower-case output is the tile's own base output used for
		// the breakdown lines, and the capitalized Output is the backend's final figure shown at
		// the end.
		int tileOutput = square.output;
		float output = square.Output;
		TooltipData tooltipData = new TooltipData();
		tooltipData.PushLine(StringEnrichment.Get().GetLoc("CITIZEN_OUTPUT_DESCRIPTION"), string.Empty);
		tooltipData.PushTab();
		tooltipData.PushLine(StringEnrichment.Get().GetLoc("FE_TILE_OUTPUT"), tileOutput.ToString());
		float perkDelta = 0f;
		if (context.universe.allowPerks)
		{
			string empty = string.Empty;
			// Only research, food and industry squares map to a racial perk key. Other square
			// types keep the empty key.
			switch (square.type)
			{
				case Backend.Galaxy.ProductionSquare.SquareType.Research:
				{
					empty = "perk_research_bonus";
					break;
				}
				case Backend.Galaxy.ProductionSquare.SquareType.Food:
				{
					empty = "perk_food_bonus";
					break;
				}
				case Backend.Galaxy.ProductionSquare.SquareType.Industry:
				{
					empty = "perk_production_bonus";
					break;
				}
			}
			// The perk delta is tile × (1 + perk) − tile, which is tile × perk. A tile output of 4
			// with a 0.25 perk gives 5 − 4 = 1, shown as "+1". A negative delta is colored
			// negative and has no plus sign.
			perkDelta = (tileOutput * (1f + (float)occupant.Race.GetRacialPerkValue(empty))) - tileOutput;
			if (perkDelta != 0)
			{
				tooltipData.PushLine(StringEnrichment.Get().GetLoc("FE_PERK_MODIFIER"), StringEnrichment.Get().StrColor((perkDelta > 0 ? "+" : string.Empty) + perkDelta, (perkDelta < 0 ? StringEnrichment.ColorKey.NEGATIVE : StringEnrichment.ColorKey.NONE)));
			}
		}
		float perkAdjustedOutput = tileOutput + perkDelta;
		if (occupant.GetGravityModifier() != 1)
		{
			// Gravity loss is computed on the perk-adjusted output as adjusted × (g − 1). An
			// adjusted 5 with g = 0.8 gives −1.
			float gravityModifier = -(perkAdjustedOutput - (perkAdjustedOutput * occupant.GetGravityModifier()));
			tooltipData.PushLine(StringEnrichment.Get().GetLoc("FE_GRAVITY_EFFECT"), StringEnrichment.Get().StrColor(gravityModifier.ToString(), StringEnrichment.ColorKey.NEGATIVE));
		}
		if (occupant.GetLoyaltyModifier() != 1)
		{
			// Assimilation is applied on top of the gravity result. With adjusted 5, g = 0.8 and
			// loyalty 0.5, the base is 4, and the line shows 4 × 0.5 − 4 = −2.
			float gravityModifier1 = -((perkAdjustedOutput * occupant.GetGravityModifier()) - ((perkAdjustedOutput * occupant.GetGravityModifier()) * occupant.GetLoyaltyModifier()));
			tooltipData.PushLine(StringEnrichment.Get().GetLoc("FE_ASSIMILATION_EFFECT"), StringEnrichment.Get().StrColor(gravityModifier1.ToString(), StringEnrichment.ColorKey.NEGATIVE));
		}
		if (occupant.GetStrikeModifier() != 1)
		{
			// The strike line uses the perk-adjusted output without gravity or loyalty, so strike
			// 0 on an adjusted 5 shows −5. It also forces the final figure to 0.
			float strikeModifier = -(perkAdjustedOutput - (perkAdjustedOutput * occupant.GetStrikeModifier()));
			tooltipData.PushLine(StringEnrichment.Get().GetLoc("FE_ON_STRIKE_EFFECT"), StringEnrichment.Get().StrColor(strikeModifier.ToString(), StringEnrichment.ColorKey.NEGATIVE));
			output = 0;
		}
		tooltipData.PopTab();
		tooltipData.PushEmptyLine();
		// The final line shows the square's backend Output, or 0 on strike. It is not the sum of
		// the lines above it.
		tooltipData.PushLine(StringEnrichment.Get().GetLoc("FE_FINAL_OUTPUT"), output.ToString());
		return tooltipData;
	}

	/// <summary>
	/// Colony security breakdown: the base rating, the colony's own structures, system-wide
	/// structures at the same star, and the owner's empire security. A total line and a level
	/// follow.
	/// </summary>
	private TooltipDataBase GetTooltipColonySecurity(Backend.Settlements.Colony context)
	{
		TooltipData tooltipData = new TooltipData();
		tooltipData.PushLine(StringEnrichment.Get().GetLoc("ID_COLONY_SECURITY"), string.Empty);
		float bASESECURITYRATING = Backend.Settlements.Colony.BASE_SECURITY_RATING;
		// The base line appears only for a positive constant. It is shown as a percentage, so 0.1
		// displays as "10%".
		if (Backend.Settlements.Colony.BASE_SECURITY_RATING > 0)
		{
			tooltipData.PushFullLine("FE_BASE_SECURITY", string.Empty, string.Concat(Backend.Settlements.Colony.BASE_SECURITY_RATING * 100, "%"));
		}
		tooltipData.PushTab();
		// Only structures with a non-zero SecurityBonus are listed, in ascending order of bonus.
		// Each adds a "+N%" line.
		Backend.Settlements.ColonyStructureType[] securityStructures = context.structures.Where<Backend.Settlements.ColonyStructureType>((Backend.Settlements.ColonyStructureType structure) => structure.SecurityBonus != 0).OrderBy<Backend.Settlements.ColonyStructureType, float>((Backend.Settlements.ColonyStructureType structure) => structure.SecurityBonus).ToArray<Backend.Settlements.ColonyStructureType>();
		for (int i = 0; i < securityStructures.Length; i++)
		{
			tooltipData.PushFullLine(securityStructures[i].GetName(), string.Empty, string.Concat("+", (securityStructures[i].SecurityBonus * 100), "%"));
			bASESECURITYRATING = bASESECURITYRATING + securityStructures[i].SecurityBonus;
		}
		System.Collections.Generic.List<Backend.Settlements.ColonyStructureType> colonyStructureTypes = new System.Collections.Generic.List<Backend.Settlements.ColonyStructureType>();
		// Every colony the owner has at this star, this one included, adds its structures with a
		// system security bonus. The same structure type at two colonies therefore appears twice.
		foreach (Backend.Settlements.Colony colony in context.Placement.GetStar().GetColonies(context.Owner))
		{
			colonyStructureTypes.AddRange(
				from m in colony.structures
				where m.systemSecurityBonus != 0
				select m);
		}
		securityStructures = colonyStructureTypes.ToArray();
		for (int j = 0; j < securityStructures.Length; j++)
		{
			tooltipData.PushFullLine(securityStructures[j].GetName(), string.Empty, string.Concat("+", (securityStructures[j].systemSecurityBonus * 100), "%"));
			bASESECURITYRATING = bASESECURITYRATING + securityStructures[j].systemSecurityBonus;
		}
		float empireSecurity = (context.Owner as Backend.Civilizations.MajorCivilization).GetEmpireSecurity();
		tooltipData.PushEmptyLine();
		// The empire security share gets a "+" only when positive and is rounded to a whole
		// percent, so 0.126 shows "+13%".
		tooltipData.PushFullLine("TOOLTIP_IMPERIAL_SECURITY_BONUS", string.Empty, string.Concat((empireSecurity > 0 ? "+" : string.Empty), (empireSecurity * 100).ToString("0"), "%"));
		bASESECURITYRATING = bASESECURITYRATING + empireSecurity;
		tooltipData.PopTab();
		tooltipData.PushEmptyLine();
		int securityLevel = 0;
		// The total and its level come from GetSecurityRating, not from the lines listed above.
		float securityRating = context.GetSecurityRating();
		// Level bands: exactly 0 is level 0, below 0.2 is 1, below 0.4 is 2, below 0.6 is 3, 0.8
		// and up is 5, and the rest (0.6 up to 0.8) is 4. A negative rating lands in level 1. For
		// example, 0.65 gives level 4.
		if (securityRating == 0)
		{
			securityLevel = 0;
		}
		else if (securityRating < 0.2f)
		{
			securityLevel = 1;
		}
		else if (securityRating < 0.4f)
		{
			securityLevel = 2;
		}
		else if (securityRating < 0.6f)
		{
			securityLevel = 3;
		}
		else if (securityRating >= 0.8f)
		{
			securityLevel = 5;
		}
		else
		{
			securityLevel = 4;
		}
		// Scaled to a percentage and rounded to two decimals, then shown with no decimals. 0.654
		// becomes 65.4 and displays as "+65%".
		securityRating = (float)System.Math.Round((double)(securityRating * 100), 2);
		string colored = StringEnrichment.Get().ToFlashColored("FE_TOTAL_SECURITY_BONUS", "color_security");
		string colored1 = StringEnrichment.Get().ToFlashColored(string.Concat(new object[] { (securityRating >= 0 ? "+" : string.Empty), securityRating.ToString("0"), "% (", Localization.Get().GetText("UPPER:FE_LEVEL"), " ", securityLevel, ")" }), "color_security");
		tooltipData.PushFullLine(colored, string.Empty, colored1);
		return tooltipData;
	}

	/// <summary>
	/// Pollution balance for a colony. A generation section (industry, population, perk) appears
	/// only when the colony is not terraforming. A cleanup section follows, and a last line shows
	/// current pollution over capacity with the net change per turn.
	/// </summary>
	private TooltipData GetTooltipColonyPollution(Backend.Settlements.Colony context)
	{
		Backend.Civilizations.Civilization owner = context.Owner;
		TooltipData tooltipDatum = new TooltipData();
		tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_COLONY_EVENT_POLLUTION"), string.Empty);
		tooltipDatum.PushEmptyLine();
		tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_COLONY_POLLUTION_LINE_2"), string.Empty);
		tooltipDatum.PushTab();
		string empty = string.Empty;
		string str = string.Empty;
		float one = 0f;
		float populationPollution = 0f;
		float pollutionControl = 0f;
		if (!context.IsTerraforming())
		{
			// Industrial pollution is local production × the pollution rate × the colony's
			// reduction multiplier. These three are also the inputs the perk term is built from.
			one = context.GetLocalProductionPoints() * Backend.Settlements.Colony.POLLUTION_RATE * context.GetPollutionMultiplierReduction();
			tooltipDatum.PushFullLine(Localization.Get().GetText("INDUSTRIAL_POLLUTION"), string.Empty, one.ToString("0.##"));
			populationPollution = context.Population * Backend.Settlements.Colony.CITIZEN_POLLUTION_RATE * context.GetPollutionMultiplierReduction();
			if (Backend.Settlements.Colony.CITIZEN_POLLUTION_RATE != 0)
			{
				tooltipDatum.PushFullLine(Localization.Get().GetText("POPULATION_POLLUTION"), string.Empty, populationPollution.ToString("0.##"));
			}
			// The perk term is (population + industrial) × (pollution control − 1). With 3
			// industrial, 1 population and control 0.8, it is 4 × −0.2 = −0.8. Its sign decides
			// which section lists it.
			pollutionControl = (populationPollution + one) * (owner.GetPollutionControl() - 1f);
			if (pollutionControl > 0)
			{
				tooltipDatum.PushFullLine(Localization.Get().GetText("FE_PERK_MODIFIER"), string.Empty, pollutionControl.ToString("0.##"));
			}
			empty = StringEnrichment.Get().StrColor(StringEnrichment.Get().GetLoc("POLLUTION_GENERATION_SUBTOTAL"), StringEnrichment.ColorKey.POLLUTION);
			StringEnrichment stringEnrichment = StringEnrichment.Get();
			// The generation subtotal counts the perk term only when it is positive. A negative
			// perk term is counted in cleanup.
			float generationSubtotal = one + (populationPollution + ((pollutionControl > 0 ? pollutionControl : 0)));
			str = stringEnrichment.StrColor(generationSubtotal.ToString("0.##"), StringEnrichment.ColorKey.POLLUTION);
			tooltipDatum.PushLine(empty, str);
			tooltipDatum.PushEmptyLine();
			tooltipDatum.PopTab();
		}
		tooltipDatum.PushLine(Localization.Get().GetText("POLLUTION_CLEANUP_TITLE"), string.Empty);
		tooltipDatum.PushTab();
		// Planet absorption is negated, so every cleanup amount in this section is shown as a
		// negative number.
		float planetCleanup = -(float)context.ColonizedPlanet.GetPollutionAbsorption();
		if (pollutionControl < 0)
		{
			tooltipDatum.PushFullLine(Localization.Get().GetText("FE_PERK_MODIFIER"), string.Empty, pollutionControl.ToString("0.##"));
		}
		tooltipDatum.PushFullLine(Localization.Get().GetText("PLANET_CLEANUP"), string.Empty, planetCleanup.ToString("0.##"));
		float structuresCleanupPollution = 0f;
		// Each structure with a non-zero cleaning rate is listed negated, and its rate is
		// subtracted into the structures total.
		Backend.Settlements.ColonyStructureType[] cleaningStructures = context.structures.Where<Backend.Settlements.ColonyStructureType>((Backend.Settlements.ColonyStructureType building) => building.pollutionCleaningRate != 0).ToArray<Backend.Settlements.ColonyStructureType>();
		for (int i = 0; i < cleaningStructures.Length; i++)
		{
			Backend.Settlements.ColonyStructureType colonyStructureType = cleaningStructures[i];
			tooltipDatum.PushFullLine(colonyStructureType.GetName(), string.Empty, (-colonyStructureType.pollutionCleaningRate).ToString("0.##"));
			structuresCleanupPollution = structuresCleanupPollution - colonyStructureType.pollutionCleaningRate;
		}
		float industrialCleanup = 0f;
		// Only when the colony is set to clean pollution, local production × CLEANUP_RATE is
		// listed. This figure keeps the sign the multiplication gives.
		if (context.IsCleaningPollution())
		{
			industrialCleanup = context.GetLocalProductionPoints() * Backend.Settlements.Colony.CLEANUP_RATE;
			tooltipDatum.PushFullLine(Localization.Get().GetText("INDUSTRIAL_POLLUTION"), string.Empty, industrialCleanup.ToString("0.##"));
		}
		// autoCleanupPollution is negated here, so the line appears only when the colony's auto
		// cleanup is positive.
		float autoCleanup = -context.autoCleanupPollution;
		if (autoCleanup < 0)
		{
			tooltipDatum.PushFullLine(Localization.Get().GetText("FE_AUTO_CLEANUP"), string.Empty, autoCleanup.ToString("0.##"));
		}
		float leaderCleanup = 0f;
		if (context.HasLeaderBonus(Backend.Leaders.LeaderBonus.TYPE_COLONY_POLLUTION_CLEANUP))
		{
			leaderCleanup = -context.GetLeaderBonusValue(Backend.Leaders.LeaderBonus.TYPE_COLONY_POLLUTION_CLEANUP, 0);
			tooltipDatum.PushFullLine(Localization.Get().GetText("LEADER_BONUS_CLEANUP"), string.Empty, leaderCleanup.ToString("0.##"));
		}
		empty = StringEnrichment.Get().StrColor(StringEnrichment.Get().GetLoc("POLLUTION_CLEANUP_SUBTOTAL"), StringEnrichment.ColorKey.POLLUTION);
		StringEnrichment stringEnrichment1 = StringEnrichment.Get();
		// The cleanup subtotal adds the perk term only when it is negative, so the perk is counted
		// in exactly one of the two subtotals.
		float cleanupSubtotal = planetCleanup + structuresCleanupPollution + industrialCleanup + autoCleanup + leaderCleanup + ((pollutionControl < 0 ? pollutionControl : 0));
		str = stringEnrichment1.StrColor(cleanupSubtotal.ToString("0.##"), StringEnrichment.ColorKey.POLLUTION);
		tooltipDatum.PushLine(empty, str);
		tooltipDatum.PopTab();
		// The net change adds generation including the signed perk term to cleanup without it.
		// With 3 + 1 − 0.8 = 3.2 and cleanup −4, the line shows −0.8.
		float pollution = one + populationPollution + pollutionControl;
		float netCleanup = planetCleanup + structuresCleanupPollution + industrialCleanup + autoCleanup + leaderCleanup;
		float totalPollution = context.ColonizedPlanet.Pollution;
		float pollutionCapacity = context.ColonizedPlanet.size.pollutionCapacity;
		tooltipDatum.PushEmptyLine();
		TooltipData tooltip = tooltipDatum;
		empty = StringEnrichment.Get().StrColor(Localization.Get().GetText("PLANET_POLLUTION"), StringEnrichment.ColorKey.POLLUTION);
		StringEnrichment stringEnrichment2 = StringEnrichment.Get();
		float netPollutionChange = pollution + netCleanup;
		// Shown as "current/capacity (change)". For example, "12/50 (-0.8)" means 12 pollution on
		// a planet that holds 50, falling by 0.8.
		tooltip.PushFullLine(empty, string.Empty, stringEnrichment2.StrColor(string.Concat(new object[] { string.Format("{0}/{1} (", totalPollution, pollutionCapacity), netPollutionChange.ToString("0.##"), ")" }), StringEnrichment.ColorKey.POLLUTION));
		return tooltipDatum;
	}

	/// <summary>
	/// Lists each planetary resource on the planet with its bonuses. Every bonus is multiplied by
	/// the resource count on the planet.
	/// </summary>
	private TooltipData GetTooltipPlanetaryResource(Backend.Galaxy.Planet context)
	{
		TooltipData tooltipDatum = new TooltipData();
		tooltipDatum.PushLine(Localization.Get().GetText("PLANETARY_RESOURCE_TITLE"), string.Empty);
		foreach (Backend.Galaxy.PlanetaryResourceType key in context.planetaryResources.Keys)
		{
			// The blank line is pushed before the count check, so a resource with a count of zero
			// or less still adds an empty line.
			tooltipDatum.PushEmptyLine();
			if (context.planetaryResources[key] <= 0)
			{
				continue;
			}
			int item = context.planetaryResources[key];
			tooltipDatum.PushLine(StringEnrichment.Get().GetLoc(key.description), string.Empty);
			tooltipDatum.PushEmptyLine();
			tooltipDatum.PushLine(Localization.Get().GetText("TOOLTIP_SPECIAL_RESOURCE_BONUSES"), string.Empty);
			if (key.creditsBonus != 0)
			{
				TooltipData tooltip = tooltipDatum;
				string empty = string.Concat("  ", StringEnrichment.Get().GetLoc("CREDITS_COLOR_CODE"));
				object[] creditsBonus = new object[] { key.creditsBonus * item };
				tooltip.PushFullLine(empty, string.Empty, string.Concat(creditsBonus));
			}
			if (key.researchBonus != 0)
			{
				TooltipData researchBonus = tooltipDatum;
				researchBonus.PushFullLine(string.Concat("  ", StringEnrichment.Get().GetLoc("RESEARCH_COLOR_CODE")), string.Empty, string.Concat(new object[] { key.researchBonus * item }));
			}
			if (key.moraleBonus != 0)
			{
				// Morale and growth bonuses are fractions shown as percentages. A 0.05 morale
				// bonus with a count of 2 shows "10%".
				tooltipDatum.PushFullLine(string.Concat("  ", StringEnrichment.Get().GetLoc("%morale")), string.Empty, string.Concat((key.moraleBonus * item * 100), "%"));
			}
			if (key.productionBonus != 0)
			{
				TooltipData tooltip = tooltipDatum;
				string empty1 = string.Concat("  ", StringEnrichment.Get().GetLoc("PRODUCTION_COLOR_CODE"));
				object[] productionBonus = new object[] { key.productionBonus * item };
				tooltip.PushFullLine(empty1, string.Empty, string.Concat(productionBonus));
			}
			if (key.populationGrowthPercentualBonus != 0)
			{
				tooltipDatum.PushFullLine(string.Concat("  ", StringEnrichment.Get().GetLoc("POPULATION_GROWTH_COLOR_CODE")), string.Empty, string.Concat((key.populationGrowthPercentualBonus * item * 100), "%"));
			}
			// The food bonus is the last entry in the loop, so a zero food bonus moves on to the
			// next resource with nothing more to add.
			if (key.foodBonus == 0)
			{
				continue;
			}
			TooltipData tooltipDatum1 = tooltipDatum;
			string foodLabel = string.Concat("  ", StringEnrichment.Get().GetLoc("FOOD_COLOR_CODE"));
			object[] foodBonus = new object[] { key.foodBonus * item };
			tooltipDatum1.PushFullLine(foodLabel, string.Empty, string.Concat(foodBonus));
		}
		return tooltipDatum;
	}

	/// <summary>
	/// Shows the first three extras one per line as given. Fewer than three extras throws
	/// IndexOutOfRangeException.
	/// </summary>
	private TooltipData GetTooltipShipWeaponDescription(params object[] parameters)
	{
		TooltipData tooltipDatum = new TooltipData();
		tooltipDatum.PushLine(parameters[0].ToString(), string.Empty);
		tooltipDatum.PushLine(parameters[1].ToString(), string.Empty);
		tooltipDatum.PushLine(parameters[2].ToString(), string.Empty);
		return tooltipDatum;
	}

	/// <summary>
	/// The first extra is a localization key for the headline. Each further extra is localized and
	/// placed after its own blank line.
	/// </summary>
	private TooltipData GetTooltipDiplomacyDealItem(params object[] parameters)
	{
		TooltipData tooltipDatum = new TooltipData();
		tooltipDatum.PushLine(StringEnrichment.Get().GetLoc(parameters[0].ToString()), string.Empty);
		for (int i = 1; i < parameters.Length; i++)
		{
			tooltipDatum.PushEmptyLine();
			tooltipDatum.PushLine(StringEnrichment.Get().GetLoc(parameters[i].ToString()), string.Empty);
		}
		return tooltipDatum;
	}

	/// <summary>
	/// Trade-table entry tooltip. With no deal the tooltip is empty. Otherwise extra[0] selects the
	/// deal item, and technology trades are shown as the research-unlock card of the giving
	/// civilization.
	/// </summary>
	private TooltipDataBase GetTooltipDiplomacyTradeTable(Backend.Diplomacy.Deal deal, params object[] parameters)
	{
		TooltipData tooltipDatum = new TooltipData();
		if (deal == null)
		{
			return tooltipDatum;
		}
		int itemIndex = -1;
		// int.TryParse sets its out value to 0 when parsing fails, which replaces the −1.
		// Unparsable text therefore selects the first deal item instead of failing.
		int.TryParse((string)parameters[0], out itemIndex);
		Backend.Diplomacy.DealItem dealItem = deal.GetItems().ElementAt<Backend.Diplomacy.DealItem>(itemIndex);
		// Both sides are cast to MajorCivilization with an explicit cast, which throws
		// InvalidCastException if either side is another civilization type.
		Backend.Civilizations.MajorCivilization civilizationByID = (Backend.Civilizations.MajorCivilization)Backend.Core.Client.GetUniverse().GetCivilizationByID(dealItem.fromID);
		Backend.Civilizations.MajorCivilization majorCivilization = (Backend.Civilizations.MajorCivilization)Backend.Core.Client.GetUniverse().GetCivilizationByID(dealItem.toID);
		// The check compares exact types, so only a TechAppTrade itself takes the research-card
		// path. Any other item, including a subclass, gets its localized description line.
		if (dealItem.GetType() != typeof(Backend.Diplomacy.TechAppTrade))
		{
			tooltipDatum.PushLine(StringEnrichment.Get().GetLoc(dealItem.GetDealItemDescription()), string.Empty);
		}
		else
		{
			Backend.Diplomacy.TechAppTrade techAppTrade = dealItem as Backend.Diplomacy.TechAppTrade;
			Backend.Research.TechApplication techApplication = SerializedData<Backend.Research.TechApplication>.Get(techAppTrade.GetTechAppKey());
			int branchIndex = -1;
			// Finds the technology in the giving civilization's tree that unlocks this
			// application, together with the branch it sits in. The branch is −1 when it is not
			// tied to a branch.
			Backend.Research.Technology technologyByTechApp = Backend.Research.ResearchComponent.FindUnlockingTechnologyByTechApp(techApplication, civilizationByID, out branchIndex);
			string key = technologyByTechApp.key;
			string techAppIndexText = techAppTrade.GetTechAppIndex().ToString();
			string branchText = branchIndex.ToString();
			// Index of the traded application within that technology's unlock list for the same
			// branch. This is the position GetTooltipResearchUnlock expects in its second
			// parameter.
			string unlockIndexText = technologyByTechApp.GetUnlocks(civilizationByID, branchIndex, branchIndex == -1, false).ToList<Backend.Research.TechApplication>().IndexOf(techApplication).ToString();
			// The arguments follow GetTooltipResearchUnlock's order: technology key, unlock index,
			// branch. All three are strings, because that method casts each one to string before
			// parsing.
			return GetTooltipResearchUnlock(civilizationByID, new object[] { key, unlockIndexText, branchText });
		}
		return tooltipDatum;
	}

	/// <summary>
	/// Shows the first extra as given, with no localization.
	/// </summary>
	private TooltipData GetTooltipTraitDescription(params object[] parameters)
	{
		TooltipData tooltipDatum = new TooltipData();
		tooltipDatum.PushLine(parameters[0].ToString(), string.Empty);
		return tooltipDatum;
	}

	/// <summary>
	/// Two fixed explanation lines. The civilization argument is not read.
	/// </summary>
	private TooltipData GetTooltipEmpireTaxes(Backend.Civilizations.Civilization civilization)
	{
		TooltipData tooltipDatum = new TooltipData();
		tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_EMPIRE_TAXES_LINE_1"), string.Empty);
		tooltipDatum.PushEmptyLine();
		tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_EMPIRE_TAXES_LINE_2"), string.Empty);
		tooltipDatum.PushEmptyLine();
		return tooltipDatum;
	}

	/// <summary>
	/// Fleet composition tooltip. extra[0] must be a string fleet ID that the galaxy view's fleet
	/// manager resolves. Ships are counted per blueprint, and each blueprint line shows the hull
	/// icon, the name and "xN".
	/// </summary>
	private TooltipData GetFleetTooltip(params object[] parameters)
	{
		TooltipData tooltipDatum = new TooltipData();
		VisualFleet visualFleet = GameStage.Ref.GetStage<StageGalaxyView>().fleetsManager.GetVisualFleet(int.Parse(parameters[0] as string));
		tooltipDatum.PushLine(string.Concat(new object[] { "<b>", Localization.Get().GetText("UPPER:FE_FLEET_DETAILS"), "</b>" }), string.Empty);
		tooltipDatum.PushSeparator();
		tooltipDatum.PushEmptyLine();
		System.Collections.Generic.Dictionary<Backend.Fleets.ShipBlueprint, int> shipBlueprints = new System.Collections.Generic.Dictionary<Backend.Fleets.ShipBlueprint, int>();
		// Ships that share a blueprint are tallied under one key, so three frigates of one design
		// give a single "x3" line.
		foreach (ShipInfo ship in visualFleet.Ships)
		{
			if (!shipBlueprints.ContainsKey(ship.Blueprint))
			{
				shipBlueprints.Add(ship.Blueprint, 1);
			}
			else
			{
				System.Collections.Generic.Dictionary<Backend.Fleets.ShipBlueprint, int> blueprints = shipBlueprints;
				Backend.Fleets.ShipBlueprint blueprint = ship.Blueprint;
				blueprints[blueprint] = blueprints[blueprint] + 1;
			}
		}
		using (System.Collections.Generic.Dictionary<Backend.Fleets.ShipBlueprint, int>.KeyCollection.Enumerator blueprintEnumerator = shipBlueprints.Keys.GetEnumerator())
		{
			while (blueprintEnumerator.MoveNext())
			{
				Backend.Fleets.ShipBlueprint shipBlueprint = blueprintEnumerator.Current;
				// The icon name is the last path segment that contains ".png", with the extension
				// removed: "ui/hulls/frigate.png" gives "frigate". A path with no such segment
				// gives an empty icon name.
				string[] iconSegments = shipBlueprint.hull.icon.Split(new char[] { '/' });
				string empty = string.Empty;
				string[] segments = iconSegments;
				for (int i = 0; i < segments.Length; i++)
				{
					string text = segments[i];
					if (text.Contains(".png"))
					{
						empty = text.Replace(".png", string.Empty);
					}
				}
				string icon = StringEnrichment.Get().ToFlashIcon(empty);
				object[] name = new object[] { icon, shipBlueprint.GetName(), " x", shipBlueprints[shipBlueprint] };
				tooltipDatum.PushLine(string.Concat(name), string.Empty);
			}
		}
		return tooltipDatum;
	}

	/// <summary>
	/// Research node tooltip: a bold colored name, the description, the unlocks, then cost and ETA.
	/// Unlocks are gold when researched. Branched nodes list base unlocks and then each branch in
	/// turn, and other nodes list the unlocks of the selected branch.
	/// </summary>
	private TooltipData GetTooltipResearchNode(Backend.Civilizations.Civilization civilization, params object[] parameters)
	{
		TooltipData tooltipDatum = new TooltipData();
		Backend.Research.Technology technology = SerializedData<Backend.Research.Technology>.Get(parameters[0] as string);
		int selectedBranch = civilization.research.GetSelectedBranch(technology);
		// Researched status is matched by technology key here. This flag drives gold coloring for
		// unbranched nodes and whether the ETA is shown.
		bool isResearched = civilization.research.completedResearch.Any<Backend.Research.Technology>((Backend.Research.Technology t) => t.key == technology.key);
		object[] str = new object[] { "<b>", StringEnrichment.Get().StrColor(technology.Name, StringEnrichment.ColorKey.TECHAPP), "</b>" };
		tooltipDatum.PushLine(string.Concat(str), string.Empty);
		tooltipDatum.PushSeparator();
		tooltipDatum.PushLine(technology.Description, string.Empty);
		tooltipDatum.PushEmptyLine();
		str = new object[] { "<b>", Localization.Get().GetText("FE_UNLOCKS"), "</b>" };
		tooltipDatum.PushLine(string.Concat(str), string.Empty);
		// Branched nodes list base unlocks first, then each branch. Each branch is gold only if
		// that branch index is recorded as completed for this technology.
		if (technology.IsBranchedNode())
		{
			System.Collections.Generic.List<Backend.Research.TechApplication> baseUnlocks = technology.GetBaseUnlocks(civilization);
			if (baseUnlocks.Count<Backend.Research.TechApplication>() > 0)
			{
				foreach (Backend.Research.TechApplication baseUnlock in baseUnlocks)
				{
					string[] iconSegments = baseUnlock.icon.Split(new char[] { '/' });
					string empty = string.Empty;
					string[] segments = iconSegments;
					for (int i = 0; i < segments.Length; i++)
					{
						string text = segments[i];
						if (text.Contains(".png"))
						{
							empty = text.Replace(".png", string.Empty);
						}
					}
					// Here completion is tested with Contains, which uses object equality, while
					// the isResearched flag above matched by key. The two tests can disagree for a different
					// instance of the same technology.
					if (!civilization.research.completedResearch.Contains(technology))
					{
						object[] name = new object[] { StringEnrichment.Get().ToFlashIcon(empty), Localization.Get().GetText(baseUnlock.GetName()) };
						tooltipDatum.PushLine(string.Concat(name), string.Empty);
					}
					else
					{
						tooltipDatum.PushLine(string.Concat(new object[] { StringEnrichment.Get().ToFlashIcon(empty), StringEnrichment.Get().StrColor(Localization.Get().GetText(baseUnlock.GetName()), StringEnrichment.ColorKey.GOLD).ToString() }), string.Empty);
					}
				}
				tooltipDatum.PushTab();
				// An indented dash line separates the base unlocks from the branch lists, and it
				// appears only when there are base unlocks.
				tooltipDatum.PushLine("----", string.Empty);
				tooltipDatum.PopTab();
			}
			for (int j = 0; j < technology.branches.Count; j++)
			{
				Backend.Research.TechApplication[] unlocks = technology.GetUnlocks(civilization, j, false, false);
				if (unlocks.Count<Backend.Research.TechApplication>() > 0)
				{
					Backend.Research.TechApplication[] techApplicationArray = unlocks;
					for (int k = 0; k < techApplicationArray.Length; k++)
					{
						Backend.Research.TechApplication techApplication = techApplicationArray[k];
						string[] iconSegments = techApplication.icon.Split(new char[] { '/' });
						string empty1 = string.Empty;
						string[] segments = iconSegments;
						for (int l = 0; l < segments.Length; l++)
						{
							string segment = segments[l];
							if (segment.Contains(".png"))
							{
								empty1 = segment.Replace(".png", string.Empty);
							}
						}
						// A branch counts as completed only when completedBranches has an entry
						// for this technology and that entry contains the branch index. Other
						// branches of the same technology stay uncolored.
						if (!civilization.research.completedBranches.ContainsKey(technology) || !civilization.research.completedBranches[technology].Contains(j))
						{
							tooltipDatum.PushLine(string.Concat(new object[] { StringEnrichment.Get().ToFlashIcon(empty1), Localization.Get().GetText(techApplication.GetName()) }), string.Empty);
						}
						else
						{
							tooltipDatum.PushLine(string.Concat(new object[] { StringEnrichment.Get().ToFlashIcon(empty1), StringEnrichment.Get().StrColor(Localization.Get().GetText(techApplication.GetName()), StringEnrichment.ColorKey.GOLD).ToString() }), string.Empty);
						}
					}
					// The "or" divider follows every branch that has unlocks except the last. A
					// branch with no unlocks adds neither lines nor divider.
					if (j != technology.branches.Count - 1)
					{
						tooltipDatum.PushTab();
						tooltipDatum.PushLine("FE_OR", string.Empty);
						tooltipDatum.PopTab();
					}
				}
			}
		}
		else
		{
			// Non-branched nodes list the unlocks for the civilization's selected branch, with the
			// third argument set to true.
			Backend.Research.TechApplication[] techApplicationArray1 = technology.GetUnlocks(civilization, selectedBranch, true, false);
			for (int m = 0; m < techApplicationArray1.Length; m++)
			{
				Backend.Research.TechApplication techApplication1 = techApplicationArray1[m];
				string[] iconSegments = techApplication1.icon.Split(new char[] { '/' });
				string empty2 = string.Empty;
				string[] segments = iconSegments;
				for (int n = 0; n < segments.Length; n++)
				{
					string segment = segments[n];
					if (segment.Contains(".png"))
					{
						empty2 = segment.Replace(".png", string.Empty);
					}
				}
				if (!isResearched)
				{
					tooltipDatum.PushLine(string.Concat(new object[] { StringEnrichment.Get().ToFlashIcon(empty2), Localization.Get().GetText(techApplication1.GetName()) }), string.Empty);
				}
				else
				{
					tooltipDatum.PushLine(string.Concat(new object[] { StringEnrichment.Get().ToFlashIcon(empty2), StringEnrichment.Get().StrColor(Localization.Get().GetText(techApplication1.GetName()), StringEnrichment.ColorKey.GOLD).ToString() }), string.Empty);
				}
			}
		}
		tooltipDatum.PushEmptyLine();
		// Future techs show "-" instead of a cost, and their ETA is also "-".
		if (!technology.isFutureTech)
		{
			object[] cost = new object[] { "<b>", Localization.Get().GetText("FE_COST"), "</b> ", StringEnrichment.Get().ToFlashIcon("researchPoints"), technology.GetCost(civilization.universe) };
			tooltipDatum.PushLine(StringEnrichment.Get().StrColor(string.Concat(cost), StringEnrichment.ColorKey.RESEARCH), string.Empty);
		}
		else
		{
			object[] flashIcon = new object[] { "<b>", Localization.Get().GetText("FE_COST"), "</b> ", StringEnrichment.Get().ToFlashIcon("researchPoints"), "-" };
			tooltipDatum.PushLine(StringEnrichment.Get().StrColor(string.Concat(flashIcon), StringEnrichment.ColorKey.RESEARCH), string.Empty);
		}
		if (!isResearched)
		{
			int techResearchETA = civilization.GetTechResearchETA(technology);
			if (!technology.isFutureTech)
			{
				// Singular or plural key by count: an ETA of 1 uses FE_TURN, and any other value
				// uses FE_TURNS with the number filled in.
				string turnsText = string.Format(Localization.Get().GetText((techResearchETA == 1 ? "FE_TURN" : "FE_TURNS")), techResearchETA);
				object[] fEETA = new object[] { "<b>", Localization.Get().GetText("FE_ETA"), "</b> ", StringEnrichment.Get().ToFlashIcon("eta"), turnsText };
				tooltipDatum.PushLine(string.Concat(fEETA), string.Empty);
			}
			else
			{
				object[] fEETA1 = new object[] { "<b>", Localization.Get().GetText("FE_ETA"), "</b> ", StringEnrichment.Get().ToFlashIcon("eta"), "-" };
				tooltipDatum.PushLine(string.Concat(fEETA1), string.Empty);
			}
		}
		return tooltipDatum;
	}

	/// <summary>
	/// Research-unlock card. It needs exactly three string parameters: technology key, unlock index
	/// and branch. Any other count only logs a warning and returns an empty card.
	/// </summary>
	private AlternativeTooltipData GetTooltipResearchUnlock(Backend.Civilizations.Civilization civilization, params object[] parameters)
	{
		AlternativeTooltipData alternativeTooltipDatum = new AlternativeTooltipData();
		if (parameters == null || parameters.Length != 3)
		{
			// ToString on an object array gives its type name, not its contents, so the warning
			// shows only the array type.
			UnityEngine.Debug.LogWarning(string.Concat("Invalid data for researchTooltip ", civilization.Name, " parameters: ") + (parameters == null ? "null" : parameters.ToString()));
		}
		else
		{
			Backend.Research.Technology technology = SerializedData<Backend.Research.Technology>.Get(parameters[0] as string);
			int unlockIndex = int.Parse(parameters[1] as string);
			// A branch value of −1 is passed on with the flag set to true. The unlock index then
			// selects from that list, and an index past its end throws.
			Backend.Research.TechApplication unlocks = technology.GetUnlocks(civilization, int.Parse(parameters[2] as string), int.Parse(parameters[2] as string) == -1, false)[unlockIndex];
			Backend.Fleets.ShipModule shipModuleFromTechApplication = unlocks.GetShipModuleFromTechApplication();
			alternativeTooltipDatum.titleIcon = unlocks.icon;
			alternativeTooltipDatum.title = unlocks.GetName().ToUpper();
			alternativeTooltipDatum.icon = unlocks.GetDescriptionIcon(civilization.race.filename);
			alternativeTooltipDatum.items = unlocks.GetStats();
			alternativeTooltipDatum.description = unlocks.GetDescription(civilization);
			alternativeTooltipDatum.weaponDescription = unlocks.GetWeaponTypeDescription();
			// The range part is filled only when the unlock gives a ship module with a weapon
			// type, so non-weapon unlocks show no range chart.
			if (shipModuleFromTechApplication != null && shipModuleFromTechApplication.weaponType != null)
			{
				alternativeTooltipDatum.range = shipModuleFromTechApplication.weaponType.weaponRange;
				// Dissipation is flagged only when the weapon has range dissipation turned on and
				// a positive decay factor.
				alternativeTooltipDatum.hasRangeDissipation = (!shipModuleFromTechApplication.weaponType.rangeDissipation ? false : shipModuleFromTechApplication.weaponType.rangeDecayFactor > 0);
				// Three samples of damage left at 33%, 66% and 100% of range, computed by
				// GetRangeFactor.
				alternativeTooltipDatum.damageDissipation.Add(GetRangeFactor(shipModuleFromTechApplication, 0.33f));
				alternativeTooltipDatum.damageDissipation.Add(GetRangeFactor(shipModuleFromTechApplication, 0.66f));
				alternativeTooltipDatum.damageDissipation.Add(GetRangeFactor(shipModuleFromTechApplication, 1f));
			}
		}
		return alternativeTooltipDatum;
	}

	/// <summary>
	/// Module upgrade tooltip: name, description and size for the module key in extra[0].
	/// </summary>
	private TooltipData GetTooltipModuleUpgrades(params object[] parameters)
	{
		TooltipData tooltipDatum = new TooltipData();
		Backend.Fleets.ShipModule shipModule = SerializedData<Backend.Fleets.ShipModule>.Get(parameters[0] as string);
		tooltipDatum.PushLine(Localization.Get().GetText(shipModule.GetName()), string.Empty);
		tooltipDatum.PushEmptyLine();
		tooltipDatum.PushLine(Localization.Get().GetText(shipModule.GetDescription()), string.Empty);
		tooltipDatum.PushEmptyLine();
		tooltipDatum.PushLine(Localization.Get().GetText("FE_SIZE_DOTS"), shipModule.size.ToString());
		return tooltipDatum;
	}

	/// <summary>
	/// Strategic resource table: net amount, own production and deals. If the civilization produces
	/// no tradeable resource at all, only an explanation line is shown.
	/// </summary>
	private TooltipData GetTooltipEmpireResources(Backend.Civilizations.Civilization civilization)
	{
		TooltipData tooltipDatum = new TooltipData();
		Backend.Galaxy.PlanetaryResourceType[] planetaryResourceTypeArray;
		SerializedData<Backend.Galaxy.PlanetaryResourceType>.ToArray(out planetaryResourceTypeArray);
		// The test uses raw production only, so a civilization that holds tradeable resources only
		// by import still gets the explanation text.
		if (!planetaryResourceTypeArray.Any<Backend.Galaxy.PlanetaryResourceType>((Backend.Galaxy.PlanetaryResourceType r) => {
			if (!r.isTradeable)
			{
				return false;
			}
			return civilization.GetRawTradeableResourceProduction(r) > 0;
		}))
		{
			tooltipDatum.PushLine(Localization.Get().GetText("TRADEABLE_RESOURCE_DESCRIPTION"), string.Empty);
			return tooltipDatum;
		}
		tooltipDatum.PushLine(Localization.Get().GetText("TOOLTIP_TRADEABLE_RESOURCE_STRATEGIC"), string.Empty);
		tooltipDatum.PushFullLine(string.Empty, Localization.Get().GetText("TOOLTIP_TRADEABLE_RESOURCE_OWN"), Localization.Get().GetText("TOOLTIP_TRADEABLE_RESOURCE_DEALS"));
		Backend.Galaxy.PlanetaryResourceType[] planetaryResourceTypeArray1 = planetaryResourceTypeArray;
		for (int i = 0; i < planetaryResourceTypeArray1.Length; i++)
		{
			Backend.Galaxy.PlanetaryResourceType planetaryResourceType = planetaryResourceTypeArray1[i];
			if (planetaryResourceType.isTradeable)
			{
				int tradeableResourceCount = civilization.GetTradeableResourceCount(planetaryResourceType);
				int rawTradeableResourceProduction = civilization.GetRawTradeableResourceProduction(planetaryResourceType);
				// A resource row appears when the civilization holds any of it or produces any of
				// it.
				if (tradeableResourceCount != 0 || rawTradeableResourceProduction != 0)
				{
					int tradeableResourceImports = civilization.GetTradeableResourceImports(planetaryResourceType);
					int tradeableResourceExports = civilization.GetTradeableResourceExports(planetaryResourceType);
					// The net amount is production + imports − exports. Producing 2, importing 1
					// and exporting 0 gives "3", followed by the resource icon binding and name.
					string str = string.Concat(new object[] { (rawTradeableResourceProduction + tradeableResourceImports) - tradeableResourceExports, " ", StringEnrichment.Get().StrBinding(Localization.Get().GetText(planetaryResourceType.name), new string[0]), " ", Localization.Get().GetText(planetaryResourceType.name) });
					string empty = string.Empty;
					// The deals column joins imports and exports: "+1" alone, "-2" alone, or "+1,
					// -2" when both exist. It shows "0" when neither does.
					if (tradeableResourceImports > 0)
					{
						empty = string.Concat(empty, "+", StringEnrichment.Get().StrColor(tradeableResourceImports.ToString(), StringEnrichment.ColorKey.FOOD));
					}
					if (tradeableResourceImports > 0 && tradeableResourceExports > 0)
					{
						empty = string.Concat(empty, ", ");
					}
					if (tradeableResourceExports > 0)
					{
						empty = string.Concat(empty, "-", StringEnrichment.Get().StrColor(tradeableResourceExports.ToString(), StringEnrichment.ColorKey.NEGATIVE));
					}
					if (string.IsNullOrEmpty(empty))
					{
						empty = "0";
					}
					string productionText = rawTradeableResourceProduction.ToString();
					if (rawTradeableResourceProduction > 0)
					{
						productionText = StringEnrichment.Get().StrColor(rawTradeableResourceProduction.ToString(), StringEnrichment.ColorKey.FOOD);
					}
					tooltipDatum.PushFullLine(str, productionText, empty);
					tooltipDatum.PushSeparator();
				}
			}
		}
		return tooltipDatum;
	}

	/// <summary>
	/// One line per disposition change reason, with a plus icon for positive values and a minus
	/// icon for zero or negative ones. When there are no reasons, one "nothing" line is shown.
	/// </summary>
	private TooltipData GetTooltipDiplomaticDisposition(Backend.Diplomacy.Relationship relationship)
	{
		TooltipData tooltipDatum = new TooltipData();
		System.Collections.Generic.Dictionary<string, float> dictionary = relationship.GetDispositionChangeReasons();
		if (dictionary.Count <= 0)
		{
			tooltipDatum.PushLine(Localization.Get().GetText("DISPOSITION_CHANGE_NOTHING"), string.Empty);
		}
		else
		{
			foreach (System.Collections.Generic.KeyValuePair<string, float> reason in dictionary)
			{
				tooltipDatum.PushLine(string.Concat(StringEnrichment.Get().StrBinding(Localization.Get().GetText(reason.Value > 0 ? "plus" : "minus"), new string[0]), Localization.Get().GetText(reason.Key)), string.Empty);
				tooltipDatum.PushSeparator();
			}
		}
		return tooltipDatum;
	}

	/// <summary>
	/// Empire research breakdown. Each source line appears only when positive (heightened
	/// intelligence only when non-zero). The total and the future-tech bonus follow.
	/// </summary>
	private TooltipData GetTooltipEmpireResearch(Backend.Civilizations.Civilization civilization)
	{
		TooltipData tooltipDatum = new TooltipData();
		tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_EMPIRE_RESEARCH_LINE_1"), string.Empty);
		tooltipDatum.PushEmptyLine();
		tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_EMPIRE_RESEARCH_LINE_2"), string.Empty);
		tooltipDatum.PushEmptyLine();
		tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_RESEARCH_PRODUCED_BY_EMPIRE"), string.Empty);
		tooltipDatum.PushTab();
		float heightenedIntelligence = civilization.CalculateResearchPointsFromPopulationFromHeightenedIntelligence();
		// Heightened intelligence is subtracted from the population figure so the two lines do not
		// count the same points twice.
		float populationResearch = civilization.CalculateResearchPointsFromPopulation() - heightenedIntelligence;
		float buildingsResearch = civilization.CalculateResearchPointsFromBuildings();
		float developmentsResearch = civilization.CalculateResearchPointsFromDevelopments();
		float resourcesResearch = civilization.CalculateResearchPointsFromResources();
		float independentAllies = civilization.CalculateResearchPointsFromIndependentAllies();
		float researchTreatyIncome = civilization.diplomacy.GetResearchTreatyIncome();
		// The leader bonus is fixed empire points × bonus percent / 100, rounded to two decimals.
		// 40 points with a 10 bonus gives 4.
		float generalLeaderBonusValue = (float)System.Math.Round((double)((civilization.CalculateFixedEmpireResearchPoints() * civilization.GetGeneralLeaderBonusValue(Backend.Leaders.LeaderBonus.TYPE_RESEARCH, 0)) / 100), 2);
		// The total is the civilization's research points plus treaty income, rounded to two
		// decimals. It is computed on its own and not summed from the lines.
		float totalResearch = (float)System.Math.Round((double)(civilization.CalculateResearchPoints() + civilization.diplomacy.GetResearchTreatyIncome()), 2);
		if (populationResearch > 0)
		{
			tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("GENERAL_STRING_POPULATION"), StringEnrichment.Get().StrColor(populationResearch.ToString("0.##"), StringEnrichment.ColorKey.NONE));
		}
		if (heightenedIntelligence != 0)
		{
			tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("GENERAL_STRING_HEIGHTENED_INTELLIGENCE"), StringEnrichment.Get().StrColor(heightenedIntelligence.ToString("0.##"), StringEnrichment.ColorKey.NONE));
		}
		if (buildingsResearch > 0f)
		{
			tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("GENERAL_STRING_BUILDINGS"), StringEnrichment.Get().StrColor(buildingsResearch.ToString("0.##"), StringEnrichment.ColorKey.NONE));
		}
		if (developmentsResearch > 0)
		{
			tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("DEVELOPMENTS"), StringEnrichment.Get().StrColor(developmentsResearch.ToString("0.##"), StringEnrichment.ColorKey.NONE));
		}
		if (resourcesResearch > 0)
		{
			tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_EMPIRE_ECONOMY_RESOURCES"), StringEnrichment.Get().StrColor(resourcesResearch.ToString("0.##"), StringEnrichment.ColorKey.NONE));
		}
		if (independentAllies > 0f)
		{
			tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("FE_INDEPENDENT_PLANETS_TITLE"), StringEnrichment.Get().StrColor(independentAllies.ToString("0.##"), StringEnrichment.ColorKey.NONE));
		}
		if (generalLeaderBonusValue > 0)
		{
			tooltipDatum.PushLine(Localization.Get().GetText("GENERAL_STRING_LEADER_BONUS"), StringEnrichment.Get().StrColor(generalLeaderBonusValue.ToString("0.##"), StringEnrichment.ColorKey.NONE));
		}
		if (researchTreatyIncome > 0)
		{
			tooltipDatum.PushLine(Localization.Get().GetText("UCP_TOOLTIP_EMPIRE_RESEARCH_TREATIES"), StringEnrichment.Get().StrColor(researchTreatyIncome.ToString("0.##"), StringEnrichment.ColorKey.NONE));
		}
		tooltipDatum.PopTab();
		tooltipDatum.PushEmptyLine();
		tooltipDatum.PushLine(StringEnrichment.Get().StrColor(StringEnrichment.Get().GetLoc("TOOLTIP_TOTAL_RESEARCH"), StringEnrichment.ColorKey.RESEARCH), StringEnrichment.Get().StrColor(totalResearch.ToString("0.##"), StringEnrichment.ColorKey.RESEARCH));
		float futureTechBonus = civilization.GetFutureTechBonus();
		if (futureTechBonus != 0)
		{
			tooltipDatum.PushEmptyLine();
			// The future-tech bonus is shown with up to three decimals and a leading "+".
			tooltipDatum.PushLine(StringEnrichment.Get().StrColor(StringEnrichment.Get().GetLoc("UPC_FUTURE_TECH_BONUS"), StringEnrichment.ColorKey.RESEARCH), StringEnrichment.Get().StrColor(string.Concat("+", futureTechBonus.ToString("0.###"), "%"), StringEnrichment.ColorKey.RESEARCH));
		}
		return tooltipDatum;
	}

	/// <summary>
	/// Empire economy breakdown in sections for colonies, diplomatic deals, developments and
	/// services, then the total. Every section depends on the empire top bar being open; without it
	/// only the intro lines appear.
	/// </summary>
	private TooltipData GetTooltipEmpireEconomy(Backend.Civilizations.Civilization civilization)
	{
		TooltipData tooltipDatum = new TooltipData();
		tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_EMPIRE_ECONOMY_LINE_1"), string.Empty);
		tooltipDatum.PushEmptyLine();
		tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_EMPIRE_ECONOMY_LINE_2"), string.Empty);
		tooltipDatum.PushEmptyLine();
		tooltipDatum.PushEmptyLine();
		SWFEmpireTopBar sWF = UIManager.Get().GetCurrentState().GetSWF<SWFEmpireTopBar>();
		if (sWF != null)
		{
			tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_COLONIES"), string.Empty);
			tooltipDatum.PushTab();
			float perkIncome = civilization.CalculateIncomeFromPerk();
			float incomeWithoutDevelopments = civilization.CalculateRawIncome() - civilization.CalculateIncomeFromDevelopments();
			// The perk share is removed from the tax figure and shown on its own line, so the two
			// lines do not count it twice.
			float taxIncome = civilization.CalculateIncomeFromTaxes() - perkIncome;
			float structuresIncome = civilization.CalculateIncomeFromStructures();
			float tradeGoods = civilization.CalculateIncomeFromTradeGoods();
			float resourcesIncome = civilization.CalculateIncomeFromResources() + civilization.CalculateIncomeFromResourcesFromLeaderBonus();
			float independentAllies = civilization.CalculateIncomeFromIndependentAllies();
			// Base for the currency exchange and leader percentages: income from the
			// civilization's own colonies plus developments. With a base of 100 and a leader bonus
			// of 5, the leader line is 5.
			float singleValue = civilization.CalculateIncomeFromOurColonies(false) + civilization.CalculateIncomeFromDevelopments();
			float currencyExchangeModifier = singleValue * civilization.GetCurrencyExchangeModifier();
			float generalLeaderBonusValue = singleValue * (civilization.GetGeneralLeaderBonusValue(Backend.Leaders.LeaderBonus.TYPE_CREDITS, 0) / 100);
			float singleValue1 = civilization.CalculateIncomeFromBlockades();
			// The colony subtotal adds taxes, colony upkeep and logistics, structures, exchange,
			// leader bonus, blockades, trade goods, resources, the perk, independent allies and
			// the blockade loss. Lines below appear only when their part is non-zero or its
			// structure or bonus exists.
			float singleValue2 = ((((((((taxIncome + civilization.CalculateColonyUpKeep()) + civilization.CalculateColonyLogisticsCost()) + structuresIncome) + currencyExchangeModifier) + generalLeaderBonusValue) + singleValue1) + tradeGoods) + resourcesIncome) + perkIncome;
			singleValue2 = singleValue2 + independentAllies;
			float singleValue3 = -civilization.CalculateLossByBlockade();
			singleValue2 = singleValue2 + singleValue3;
			tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_EMPIRE_ECONOMY_TAXES"), taxIncome.ToString("0.##"));
			if (structuresIncome != 0)
			{
				tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_EMPIRE_ECONOMY_STRUCTURES"), structuresIncome.ToString("0.##"));
			}
			if (tradeGoods != 0)
			{
				tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_EMPIRE_ECONOMY_TRADE_GOODS"), tradeGoods.ToString("0.##"));
			}
			if (resourcesIncome != 0)
			{
				tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_EMPIRE_ECONOMY_RESOURCES"), resourcesIncome.ToString("0.##"));
			}
			if (independentAllies != 0)
			{
				tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("FE_INDEPENDENT_PLANETS_TITLE"), independentAllies.ToString("0.##"));
			}
			if (civilization.HasBuiltStructure("structure_galactic_currency_exchange"))
			{
				tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_EMPIRE_ECONOMY_CURRENCY_EXCHANGE"), currencyExchangeModifier.ToString("0.##"));
			}
			if (civilization.HasGeneralLeaderBonus(Backend.Leaders.LeaderBonus.TYPE_CREDITS))
			{
				tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("GENERAL_STRING_LEADER_BONUS"), generalLeaderBonusValue.ToString("0.##"));
			}
			if (perkIncome != 0)
			{
				tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("POLLUTION_REDUCTION_PERK"), perkIncome.ToString("0.##"));
			}
			if (singleValue1 > 0f)
			{
				tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_EMPIRE_ECONOMY_BLOCKADES"), singleValue1.ToString("0.##"));
			}
			if (singleValue3 != 0)
			{
				tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_EMPIRE_ECONOMY_LOSS_BLOCKADE"), StringEnrichment.Get().StrColor(singleValue3.ToString("0.##"), StringEnrichment.ColorKey.NONE));
			}
			TooltipData tooltip = tooltipDatum;
			string empty = StringEnrichment.Get().GetLoc("TOOLTIP_EMPIRE_ECONOMY_STRUCTURES_UPKEEP");
			StringEnrichment stringEnrichment = StringEnrichment.Get();
			// The upkeep line is colony upkeep plus logistics minus the unassimilated-citizen
			// cost. That cost then gets its own line only when non-zero.
			singleValue3 = ((civilization.CalculateColonyUpKeep() + civilization.CalculateColonyLogisticsCost()) - civilization.CalculateColonyUnAssimilatedCitizenCost());
			tooltip.PushLine(empty, stringEnrichment.StrColor(singleValue3.ToString("0.##"), StringEnrichment.ColorKey.NONE));
			if (civilization.CalculateColonyUnAssimilatedCitizenCost() != 0)
			{
				TooltipData tooltipDatum1 = tooltipDatum;
				string str = StringEnrichment.Get().GetLoc("TOOLTIP_COLONY_MIXED_RACE_MORALE");
				StringEnrichment stringEnrichment1 = StringEnrichment.Get();
				singleValue3 = civilization.CalculateColonyUnAssimilatedCitizenCost();
				tooltipDatum1.PushLine(str, stringEnrichment1.StrColor(singleValue3.ToString("0.##"), StringEnrichment.ColorKey.NONE));
			}
			tooltipDatum.PushLine(StringEnrichment.Get().StrColor(StringEnrichment.Get().GetLoc("TOOLTIP_EMPIRE_ECONOMY_SUBTOTAL_COLONIES"), StringEnrichment.ColorKey.CREDITS), StringEnrichment.Get().StrColor(singleValue2.ToString("0.##"), (singleValue2 < 0 ? StringEnrichment.ColorKey.NEGATIVE : StringEnrichment.ColorKey.POSITIVE)));
			tooltipDatum.PopTab();
			tooltipDatum.PushEmptyLine();
			// The diplomacy subtotal is credits income plus credits upkeep. The treaty and payment
			// lines above it are read by separate calls.
			float creditsIncome = civilization.diplomacy.GetCreditsIncome() + civilization.diplomacy.GetCreditsUpkeep();
			float tradeTreatyIncome = civilization.diplomacy.GetTradeTreatyIncome();
			float longTermPaymentIncome = civilization.diplomacy.GetLongTermPaymentIncome();
			float longTermPaymentUpkeep = civilization.diplomacy.GetLongTermPaymentUpkeep();
			tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_EMPIRE_ECONOMY_DIPLOMATIC_DEALS"), string.Empty);
			tooltipDatum.PushTab();
			if (tradeTreatyIncome != 0)
			{
				tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_EMPIRE_ECONOMY_TRADE_TREATIES"), StringEnrichment.Get().StrColor(tradeTreatyIncome.ToString("0.##"), StringEnrichment.ColorKey.NONE));
			}
			if (longTermPaymentIncome != 0)
			{
				tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_EMPIRE_ECONOMY_INCOMING_PAYMENTS"), StringEnrichment.Get().StrColor(longTermPaymentIncome.ToString("0.##"), StringEnrichment.ColorKey.NONE));
			}
			if (longTermPaymentUpkeep != 0)
			{
				tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_EMPIRE_ECONOMY_OUTGOING_PAYMENTS"), StringEnrichment.Get().StrColor(longTermPaymentUpkeep.ToString("0.##"), StringEnrichment.ColorKey.NONE));
			}
			tooltipDatum.PushLine(StringEnrichment.Get().StrColor(StringEnrichment.Get().GetLoc("TOOLTIP_EMPIRE_ECONOMY_SUBTOTAL_DIPLOMATIC_DEALS"), StringEnrichment.ColorKey.CREDITS), StringEnrichment.Get().StrColor(creditsIncome.ToString("0.##"), (creditsIncome < 0 ? StringEnrichment.ColorKey.NEGATIVE : StringEnrichment.ColorKey.POSITIVE)));
			tooltipDatum.PopTab();
			tooltipDatum.PushEmptyLine();
			// The development subtotal starts from node development upkeep and starbase logistics.
			// Each development structure with a positive credit bonus is then added to it and to
			// the structures line.
			float upkeep = civilization.CalculateNodeDevelopmentUpKeep(true) + civilization.CalculateStarbaseLogisticsCost(0);
			tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_EMPIRE_ECONOMY_DEVELOPMENT_OTHERS"), string.Empty);
			tooltipDatum.PushTab();
			float developmentStructuresIncome = 0;
			foreach (Backend.Settlements.NodeDevelopment development in civilization.developments)
			{
				foreach (Backend.Settlements.ColonyStructureType structure in development.structures)
				{
					if (structure.creditIncomeBonus <= 0)
					{
						continue;
					}
					upkeep = upkeep + structure.creditIncomeBonus;
					developmentStructuresIncome = developmentStructuresIncome + structure.creditIncomeBonus;
				}
			}
			if (developmentStructuresIncome > 0)
			{
				tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_EMPIRE_ECONOMY_STRUCTURES"), StringEnrichment.Get().StrColor(developmentStructuresIncome.ToString("0.##"), StringEnrichment.ColorKey.NONE));
			}
			float nodeDevelopmentUpKeep = civilization.CalculateNodeDevelopmentUpKeep(false);
			if (nodeDevelopmentUpKeep != 0)
			{
				tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_EMPIRE_ECONOMY_DEVELOPMENTS_UPKEEP"), StringEnrichment.Get().StrColor(nodeDevelopmentUpKeep.ToString("0.##"), StringEnrichment.ColorKey.NONE));
			}
			tooltipDatum.PushLine(StringEnrichment.Get().StrColor(StringEnrichment.Get().GetLoc("TOOLTIP_EMPIRE_ECONOMY_SUBTOTAL_DEVELOPMENTS"), StringEnrichment.ColorKey.CREDITS), StringEnrichment.Get().StrColor(upkeep.ToString("0.##"), (upkeep < 0 ? StringEnrichment.ColorKey.NEGATIVE : StringEnrichment.ColorKey.POSITIVE)));
			tooltipDatum.PopTab();
			float netFleetUpkeep = sWF.GetNetFleetUpkeep();
			float tAgentUpkeep = (civilization as Backend.Civilizations.MajorCivilization).CalculateAgentUpkeep();
			float leadersUpkeep = sWF.GetLeadersUpkeep();
			// The services section appears only when fleet, agent and leader upkeep together are
			// non-zero. Fleet and leader figures come from the top bar and agent upkeep from the
			// civilization.
			float servicesUpkeep = (netFleetUpkeep + tAgentUpkeep) + leadersUpkeep;
			if (servicesUpkeep != 0)
			{
				tooltipDatum.PushEmptyLine();
				tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_EMPIRE_SERVICES"), string.Empty);
				tooltipDatum.PushTab();
				if (netFleetUpkeep != 0)
				{
					tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_EMPIRE_ECONOMY_FLEETS_UPKEEP"), StringEnrichment.Get().StrColor(netFleetUpkeep.ToString("0.##"), StringEnrichment.ColorKey.NONE));
				}
				if (tAgentUpkeep != 0)
				{
					tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_EMPIRE_ECONOMY_AGENT_UPKEEP"), StringEnrichment.Get().StrColor(tAgentUpkeep.ToString("0.##"), StringEnrichment.ColorKey.NONE));
				}
				if (leadersUpkeep != 0)
				{
					tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_EMPIRE_ECONOMY_LEADERS_UPKEEP"), StringEnrichment.Get().StrColor(leadersUpkeep.ToString("0.##"), StringEnrichment.ColorKey.NONE));
				}
				tooltipDatum.PushLine(StringEnrichment.Get().GetLoc(StringEnrichment.Get().StrColor("TOOLTIP_EMPIRE_SERVICES_SUBTOTAL", StringEnrichment.ColorKey.CREDITS)), StringEnrichment.Get().StrColor(servicesUpkeep.ToString("0.##"), StringEnrichment.ColorKey.NEGATIVE));
				tooltipDatum.PopTab();
			}
			tooltipDatum.PushEmptyLine();
			// The final total is read from the top bar, not added up from the sections shown.
			float total = sWF.GetTotal();
			tooltipDatum.PushLine(StringEnrichment.Get().StrColor(StringEnrichment.Get().GetLoc("TOOLTIP_TOTAL_INCOME"), StringEnrichment.ColorKey.CREDITS), StringEnrichment.Get().StrColor(total.ToString("0.##"), (total < 0 ? StringEnrichment.ColorKey.NEGATIVE : StringEnrichment.ColorKey.POSITIVE)));
		}
		return tooltipDatum;
	}

	/// <summary>
	/// Command point breakdown: sources of support, the support used per hull type, then what
	/// remains or the shortfall. Everything after the intro lines needs the empire top bar.
	/// </summary>
	private TooltipData GetTooltipEmpireCommandPoints(Backend.Civilizations.Civilization civilization)
	{
		TooltipData tooltipDatum = new TooltipData();
		tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_EMPIRE_COMMAND_POINTS_LINE_1"), string.Empty);
		tooltipDatum.PushEmptyLine();
		tooltipDatum.PushLine(string.Format(StringEnrichment.Get().GetLoc("TOOLTIP_EMPIRE_COMMAND_POINTS_LINE_2"), Backend.Fleets.ShipBlueprint.SHIP_COMMAND_POINT_FACTOR), string.Empty);
		tooltipDatum.PushEmptyLine();
		tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_EMPIRE_COMMAND_POINTS_LINE_3"), string.Empty);
		SWFEmpireTopBar sWF = UIManager.Get().GetCurrentState().GetSWF<SWFEmpireTopBar>();
		if (sWF != null)
		{
			tooltipDatum.PushTab();
			float fleetSupport = civilization.CalculateFleetSupport(true);
			float baseSupport = civilization.CalculateBaseFleetSupport();
			float achievementSupport = civilization.CalculateFleetSupportFromAchievements();
			float structureSupport = civilization.CalculateFleetSupportFromStructures();
			// Base for the perk and leader percentages: base support plus achievement and
			// structure support.
			float supportBase = (baseSupport + achievementSupport) + structureSupport;
			if (baseSupport > 0)
			{
				tooltipDatum.PushLine(Localization.Get().GetText("TOOLTIP_COMMAND_POINTS_BASE"), StringEnrichment.Get().StrColor(baseSupport.ToString(), StringEnrichment.ColorKey.NONE));
			}
			if (structureSupport > 0)
			{
				System.Collections.Generic.Dictionary<Backend.Settlements.ColonyStructureType, float> colonyStructureTypes = new System.Collections.Generic.Dictionary<Backend.Settlements.ColonyStructureType, float>();
				// Fills the dictionary with each structure type's fleet support summed over all
				// colonies and developments. Only types with a positive total are listed.
				TooltipGenerator.CollectFleetSupportStructures(civilization, ref colonyStructureTypes);
				foreach (Backend.Settlements.ColonyStructureType key in colonyStructureTypes.Keys)
				{
					if (colonyStructureTypes[key] <= 0)
					{
						continue;
					}
					tooltipDatum.PushLine(key.GetName(), StringEnrichment.Get().StrColor(colonyStructureTypes[key].ToString(), StringEnrichment.ColorKey.NONE));
				}
			}
			if (achievementSupport > 0)
			{
				string empty = string.Empty;
				float bestAchievementValue = 0;
				// Of the three communication achievements, the line is named after the one with
				// the highest value. Strict comparison keeps the earlier one on a tie. The value
				// shown is the full achievement support, not that single achievement's value.
				if (civilization.HasAchievement("techachievement_hyperspace_communications"))
				{
					float achievementValue = civilization.GetAchievementValue("techachievement_hyperspace_communications");
					if (achievementValue > bestAchievementValue)
					{
						bestAchievementValue = achievementValue;
						empty = SerializedData<Backend.Civilizations.TechAchievement>.Get("techachievement_hyperspace_communications").GetName();
					}
				}
				if (civilization.HasAchievement("techachievement_subspace_communications"))
				{
					float subspaceAchievementValue = civilization.GetAchievementValue("techachievement_subspace_communications");
					if (subspaceAchievementValue > bestAchievementValue)
					{
						bestAchievementValue = subspaceAchievementValue;
						empty = SerializedData<Backend.Civilizations.TechAchievement>.Get("techachievement_subspace_communications").GetName();
					}
				}
				if (civilization.HasAchievement("techachievement_tachyon_communications"))
				{
					float achievementValue1 = civilization.GetAchievementValue("techachievement_tachyon_communications");
					if (achievementValue1 > bestAchievementValue)
					{
						bestAchievementValue = achievementValue1;
						empty = SerializedData<Backend.Civilizations.TechAchievement>.Get("techachievement_tachyon_communications").GetName();
					}
				}
				tooltipDatum.PushLine(empty, StringEnrichment.Get().StrColor(achievementSupport.ToString(), StringEnrichment.ColorKey.NONE));
			}
			// The racial perk is a fraction of the support base. A base of 20 with a 0.1 perk adds
			// 2.
			float perkBonus = supportBase * (float)civilization.GetRacialPerkValue("perk_command_points_bonus");
			if (perkBonus > 0)
			{
				tooltipDatum.PushLine(Localization.Get().GetText("TOOLTIP_COMMAND_POINTS_PERK"), StringEnrichment.Get().StrColor(perkBonus.ToString(), StringEnrichment.ColorKey.NONE));
			}
			float generalLeaderBonusValue = (supportBase * civilization.GetGeneralLeaderBonusValue(Backend.Leaders.LeaderBonus.TYPE_COMMAND_POINTS, 0)) / 100;
			if (generalLeaderBonusValue > 0)
			{
				tooltipDatum.PushLine(Localization.Get().GetText("GENERAL_STRING_LEADER_BONUS"), StringEnrichment.Get().StrColor(generalLeaderBonusValue.ToString(), StringEnrichment.ColorKey.NONE));
			}
			// The produced figure is read from CalculateFleetSupport. A non-zero amount uses the
			// weapon-stat bonus color and zero uses the positive color.
			tooltipDatum.PushLine(StringEnrichment.Get().StrColor(StringEnrichment.Get().GetLoc("TOOLTIP_EMPIRE_CP_PRODUCED"), StringEnrichment.ColorKey.SHIPS), StringEnrichment.Get().StrColor(fleetSupport.ToString(), (fleetSupport != 0f ? StringEnrichment.ColorKey.TOOLTIP_WEAPON_STAT_BONUS : StringEnrichment.ColorKey.POSITIVE)));
			tooltipDatum.PopTab();
			float usedSupport = 0;
			// The whole used-support block, starbases included, runs only when the civilization
			// has at least one fleet.
			if ((float)civilization.fleets.Count > 0)
			{
				tooltipDatum.PushEmptyLine();
				tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_EMPIRE_COMMAND_POINTS_LINE_4"), string.Empty);
				tooltipDatum.PushTab();
				System.Collections.Generic.Dictionary<Backend.Fleets.ShipHullType, float> shipHullTypes = new System.Collections.Generic.Dictionary<Backend.Fleets.ShipHullType, float>();
				System.Collections.Generic.Dictionary<Backend.Fleets.ShipHullType, int> shipHullTypes1 = new System.Collections.Generic.Dictionary<Backend.Fleets.ShipHullType, int>();
				foreach (Backend.Fleets.Fleet fleet in civilization.fleets)
				{
					// For each fleet, every known blueprint with ships in it adds count × support
					// cost to its hull's cost total and count to its hull's unit total. Two fleets
					// using the same hull merge into one entry.
					foreach (Backend.Fleets.ShipBlueprint knownBlueprint in civilization.knownBlueprints)
					{
						if (fleet.GetShipsCountByBlueprint(knownBlueprint) <= 0)
						{
							continue;
						}
						int shipsCountByBlueprint = fleet.GetShipsCountByBlueprint(knownBlueprint);
						float supportCost = shipsCountByBlueprint * knownBlueprint.GetSupportCost();
						if (shipHullTypes.ContainsKey(knownBlueprint.hull))
						{
							System.Collections.Generic.Dictionary<Backend.Fleets.ShipHullType, float> hull = shipHullTypes;
							Backend.Fleets.ShipHullType shipHullType = knownBlueprint.hull;
							hull[shipHullType] = hull[shipHullType] + supportCost;
						}
						else
						{
							shipHullTypes.Add(knownBlueprint.hull, supportCost);
						}
						if (shipHullTypes1.ContainsKey(knownBlueprint.hull))
						{
							System.Collections.Generic.Dictionary<Backend.Fleets.ShipHullType, int> hulls = shipHullTypes1;
							Backend.Fleets.ShipHullType hullType = knownBlueprint.hull;
							hulls[hullType] = hulls[hullType] + shipsCountByBlueprint;
						}
						else
						{
							shipHullTypes1.Add(knownBlueprint.hull, shipsCountByBlueprint);
						}
						usedSupport = usedSupport + supportCost;
					}
				}
				foreach (Backend.Fleets.ShipBlueprint knownBaseBlueprint in civilization.knownBaseBlueprints)
				{
					Backend.Fleets.ShipBlueprint shipBlueprint = knownBaseBlueprint;
					if (shipBlueprint.IsObsolete())
					{
						continue;
					}
					// Starbases are counted by developments whose built structure uses this
					// blueprint's ship template. Obsolete base blueprints are skipped.
					int starbaseCount = civilization.developments.Count<Backend.Settlements.NodeDevelopment>((Backend.Settlements.NodeDevelopment d) => {
						if (d.GetBuildedStructure() == null)
						{
							return false;
						}
						return d.GetBuildedStructure().shipTemplate == shipBlueprint.template;
					});
					float starbaseSupportCost = starbaseCount * shipBlueprint.GetSupportCost();
					if (shipHullTypes.ContainsKey(shipBlueprint.hull))
					{
						System.Collections.Generic.Dictionary<Backend.Fleets.ShipHullType, float> hull1 = shipHullTypes;
						Backend.Fleets.ShipHullType hullType1 = shipBlueprint.hull;
						hull1[hullType1] = hull1[hullType1] + starbaseSupportCost;
					}
					else
					{
						shipHullTypes.Add(shipBlueprint.hull, starbaseSupportCost);
					}
					if (shipHullTypes1.ContainsKey(shipBlueprint.hull))
					{
						System.Collections.Generic.Dictionary<Backend.Fleets.ShipHullType, int> shipHullTypes2 = shipHullTypes1;
						Backend.Fleets.ShipHullType hullType2 = shipBlueprint.hull;
						shipHullTypes2[hullType2] = shipHullTypes2[hullType2] + starbaseCount;
					}
					else
					{
						shipHullTypes1.Add(shipBlueprint.hull, starbaseCount);
					}
					usedSupport = usedSupport + starbaseSupportCost;
				}
				// Hulls with no cost are skipped. A count in parentheses is added only when the
				// hull has more than one unit, such as "Frigate (3)".
				foreach (Backend.Fleets.ShipHullType shipHullType1 in shipHullTypes.Keys)
				{
					if (shipHullTypes[shipHullType1] <= 0)
					{
						continue;
					}
					string empty1 = string.Empty;
					if (shipHullTypes1[shipHullType1] > 1)
					{
						empty1 = string.Concat(new object[] { " (", shipHullTypes1[shipHullType1], ")" });
					}
					string name = shipHullType1.GetName();
					tooltipDatum.PushLine(string.Concat(name, empty1), StringEnrichment.Get().StrColor(shipHullTypes[shipHullType1].ToString(), StringEnrichment.ColorKey.NONE));
				}
			}
			if (usedSupport > 0)
			{
				string usedLabel = StringEnrichment.Get().GetLoc("TOOLTIP_EMPIRE_CP_USED");
				tooltipDatum.PushLine(StringEnrichment.Get().StrColor(usedLabel, StringEnrichment.ColorKey.SHIPS), StringEnrichment.Get().StrColor(string.Concat("", usedSupport.ToString()), StringEnrichment.ColorKey.SHIPS));
			}
			tooltipDatum.PopTab();
			tooltipDatum.PushEmptyLine();
			// The total support cost is added to support, so it is expected as a negative amount.
			// With support 20 and a cost of −15, 5 remains. With support 10 and −14, the shortfall
			// line shows "-4".
			float remainingSupport = System.Math.Max(0f, civilization.CalculateFleetSupport(true) + civilization.CalculateTotalFleetSupportCost());
			float supportShortfall = System.Math.Abs(System.Math.Min(0f, civilization.CalculateTotalFleetSupportCost() + civilization.CalculateFleetSupport(true)));
			string empty2 = StringEnrichment.Get().GetLoc("TOOLTIP_EMPIRE_COMMAND_POINTS_REMAINING");
			if (remainingSupport > 0)
			{
				tooltipDatum.PushLine(StringEnrichment.Get().StrColor(empty2, StringEnrichment.ColorKey.SHIPS), StringEnrichment.Get().StrColor(remainingSupport.ToString("0.##"), StringEnrichment.ColorKey.SHIPS));
			}
			if (supportShortfall > 0)
			{
				tooltipDatum.PushLine(StringEnrichment.Get().StrColor(empty2, StringEnrichment.ColorKey.SHIPS), StringEnrichment.Get().StrColor(string.Concat("-", supportShortfall.ToString("0.##")), StringEnrichment.ColorKey.NEGATIVE));
			}
		}
		return tooltipDatum;
	}

	/// <summary>
	/// Sums fleetSupportBonus per structure type over every colony and development of the
	/// civilization into the caller's dictionary. Duplicates add up: the same type with bonus 2 at
	/// two colonies gives 4. The dictionary must already exist; it is filled, not replaced.
	/// </summary>
	private static void CollectFleetSupportStructures(Backend.Civilizations.Civilization civilization, ref System.Collections.Generic.Dictionary<Backend.Settlements.ColonyStructureType, float> structuresBonusDicc)
	{
		foreach (Backend.Settlements.Colony colony in civilization.colonies)
		{
			foreach (Backend.Settlements.ColonyStructureType structure in colony.structures)
			{
				if (structuresBonusDicc.ContainsKey(structure))
				{
					structuresBonusDicc[structure] = structuresBonusDicc[structure] + structure.fleetSupportBonus;
				}
				else
				{
					structuresBonusDicc.Add(structure, structure.fleetSupportBonus);
				}
			}
		}
		foreach (Backend.Settlements.NodeDevelopment development in civilization.developments)
		{
			foreach (Backend.Settlements.ColonyStructureType colonyStructureType in development.structures)
			{
				if (structuresBonusDicc.ContainsKey(colonyStructureType))
				{
					structuresBonusDicc[colonyStructureType] = structuresBonusDicc[colonyStructureType] + colonyStructureType.fleetSupportBonus;
				}
				else
				{
					structuresBonusDicc.Add(colonyStructureType, colonyStructureType.fleetSupportBonus);
				}
			}
		}
	}

	/// <summary>
	/// Empire security breakdown: racial perk, average colony security, leader bonus,
	/// counter-espionage and structures with an empire security bonus. The total and level come
	/// from GetEmpireSecurity.
	/// </summary>
	private TooltipData GetTooltipEmpireSecurity(Backend.Civilizations.MajorCivilization civilization)
	{
		TooltipData tooltipDatum = new TooltipData();
		tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("ID_EMPIRE_SECURITY"), string.Empty);
		float bASEEMPIRESECURITY = Backend.Civilizations.MajorCivilization.BASE_EMPIRE_SECURITY;
		tooltipDatum.PushTab();
		// The perk value is a fraction scaled to a percentage. 0.15 shows "+15%", and a negative
		// value shows without the plus.
		float racialPerkValue = (float)civilization.GetRacialPerkValue("perk_counterespionage_leveling_rate") * 100f;
		if (racialPerkValue != 0)
		{
			tooltipDatum.PushFullLine(StringEnrichment.Get().GetLoc("FE_PERK_SECURITY_BONUS"), string.Empty, string.Concat(new object[] { (racialPerkValue >= 0 ? "+" : string.Empty), racialPerkValue.ToString("0"), "%" }));
			bASEEMPIRESECURITY = bASEEMPIRESECURITY + (racialPerkValue / 100);
		}
		tooltipDatum.PushFullLine(StringEnrichment.Get().GetLoc("FE_AVERAGE_COLONIAL_SECURITY_BONUS"), string.Empty, string.Concat("+", (civilization.GetAverageColonialSecurity() * 100).ToString("0"), "%"));
		bASEEMPIRESECURITY = bASEEMPIRESECURITY + civilization.GetAverageColonialSecurity();
		if (civilization.HasGeneralLeaderBonus(Backend.Leaders.LeaderBonus.TYPE_SECURITY))
		{
			float generalLeaderBonusValue = civilization.GetGeneralLeaderBonusValue(Backend.Leaders.LeaderBonus.TYPE_SECURITY, 0);
			// The leader value is shown as it stands with a "%" and is not multiplied by 100 like
			// the other lines.
			tooltipDatum.PushFullLine(StringEnrichment.Get().GetLoc("GENERAL_STRING_LEADER_BONUS"), string.Empty, string.Concat("+", generalLeaderBonusValue.ToString("0"), "%"));
			bASEEMPIRESECURITY = bASEEMPIRESECURITY + generalLeaderBonusValue;
		}
		if (civilization.GetCounterEspionageBonus() != 0)
		{
			tooltipDatum.PushFullLine(StringEnrichment.Get().GetLoc("FE_COUNTER_ESPIONAGE_SECURITY_BONUS"), string.Empty, string.Concat("+", (civilization.GetCounterEspionageBonus() * 100).ToString("0"), "%"));
			bASEEMPIRESECURITY = bASEEMPIRESECURITY + civilization.GetCounterEspionageBonus();
		}
		Backend.Settlements.Colony[] ownedColonies = civilization.colonies.ToArray<Backend.Settlements.Colony>();
		System.Collections.Generic.List<Backend.Settlements.ColonyStructureType> list = new System.Collections.Generic.List<Backend.Settlements.ColonyStructureType>();
		for (int i = 0; i < ownedColonies.Length; i++)
		{
			list.AddRange(
				from structure in ownedColonies[i].structures
				where structure.empireSecurityBonus != 0
				select structure);
		}
		// Structures from all colonies are sorted by ascending empire bonus before listing.
		// Repeated structure types each get a line.
		list = list.OrderBy<Backend.Settlements.ColonyStructureType, float>((Backend.Settlements.ColonyStructureType structure) => structure.empireSecurityBonus).ToList<Backend.Settlements.ColonyStructureType>();
		for (int j = 0; j < list.Count; j++)
		{
			tooltipDatum.PushFullLine(list[j].GetName(), string.Empty, string.Concat("+", (list[j].empireSecurityBonus * 100).ToString("0"), "%"));
			bASEEMPIRESECURITY = bASEEMPIRESECURITY + list[j].empireSecurityBonus;
		}
		tooltipDatum.PopTab();
		tooltipDatum.PushEmptyLine();
		int securityLevel = 0;
		float empireSecurity = civilization.GetEmpireSecurity();
		// Same level bands as colony security: 0 is level 0, below 0.2 is 1, below 0.4 is 2, below
		// 0.6 is 3, 0.6 up to 0.8 is 4, and 0.8 or more is 5.
		if (empireSecurity == 0)
		{
			securityLevel = 0;
		}
		else if (empireSecurity < 0.2f)
		{
			securityLevel = 1;
		}
		else if (empireSecurity < 0.4f)
		{
			securityLevel = 2;
		}
		else if (empireSecurity < 0.6f)
		{
			securityLevel = 3;
		}
		else if (empireSecurity >= 0.8f)
		{
			securityLevel = 5;
		}
		else
		{
			securityLevel = 4;
		}
		empireSecurity = (float)System.Math.Round((double)(empireSecurity * 100), 2);
		string colored = StringEnrichment.Get().ToFlashColored("FE_TOTAL_SECURITY_BONUS", "color_security");
		string colored1 = StringEnrichment.Get().ToFlashColored(string.Concat(new object[] { (empireSecurity >= 0 ? "+" : string.Empty), empireSecurity.ToString("0"), "% (", Localization.Get().GetText("UPPER:FE_LEVEL"), " ", securityLevel, ")" }), "color_security");
		tooltipDatum.PushFullLine(colored, string.Empty, colored1);
		return tooltipDatum;
	}

	/// <summary>
	/// The founding year is the universe's starting year plus the turn the colony was founded, with
	/// the localized era suffix added.
	/// </summary>
	private TooltipData GetTooltipColonyFoundation(Backend.Settlements.Colony colony)
	{
		TooltipData tooltipDatum = new TooltipData();
		string foundationDate = (Backend.Core.Client.GetUniverse().InitialYear + colony.TurnOfFoundation).ToString() + " " + Localization.Get().GetText("FE_AD");
		tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_FOUNDATION_DATE"), foundationDate);
		return tooltipDatum;
	}

	/// <summary>
	/// Colony credit breakdown: income sources with their subtotal, costs with their subtotal, and
	/// the net total. Each line appears only when its amount qualifies.
	/// </summary>
	private TooltipData GetTooltipColonyCredits(Backend.Settlements.Colony colony)
	{
		TooltipData tooltipDatum = new TooltipData();
		tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_COLONY_CREDITS_LINE_1"), string.Empty);
		tooltipDatum.PushEmptyLine();
		tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_COLONY_CREDITS_LINE_2"), string.Empty);
		tooltipDatum.PushEmptyLine();
		tooltipDatum.PushEmptyLine();
		tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_COLONY_CREDITS_INCOME"), string.Empty);
		tooltipDatum.PushTab();
		// The perk share is taken out of the population income and listed on its own line. The
		// same variable is then reused to hold each later line's amount.
		float incomeFromPopulation = colony.GetIncomeFromPopulation() - colony.GetIncomeFromPerk();
		if (incomeFromPopulation > 0)
		{
			tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("GENERAL_STRING_POPULATION"), StringEnrichment.Get().StrColor(incomeFromPopulation.ToString("0.##"), StringEnrichment.ColorKey.NONE));
		}
		if (colony.GetIncomeFromPerk() != 0)
		{
			TooltipData tooltipDatum1 = tooltipDatum;
			string str = StringEnrichment.Get().GetLoc("POLLUTION_REDUCTION_PERK");
			StringEnrichment stringEnrichment1 = StringEnrichment.Get();
			incomeFromPopulation = colony.GetIncomeFromPerk();
			tooltipDatum1.PushLine(str, stringEnrichment1.StrColor(incomeFromPopulation.ToString("0.##"), StringEnrichment.ColorKey.NONE));
		}
		if (colony.GetIncomeFromStructures() > 0)
		{
			TooltipData tooltipDatum2 = tooltipDatum;
			string empty1 = StringEnrichment.Get().GetLoc("GENERAL_STRING_BUILDINGS");
			StringEnrichment stringEnrichment2 = StringEnrichment.Get();
			incomeFromPopulation = colony.GetIncomeFromStructures();
			tooltipDatum2.PushLine(empty1, stringEnrichment2.StrColor(incomeFromPopulation.ToString("0.##"), StringEnrichment.ColorKey.NONE));
		}
		// Trade-goods income is listed under the general production label.
		if (colony.GetIncomeFromTradeGoods(false) > 0)
		{
			TooltipData tooltip = tooltipDatum;
			string tradeGoodsLabel = StringEnrichment.Get().GetLoc("GENERAL_STRING_PRODUCTION");
			StringEnrichment stringEnrichment3 = StringEnrichment.Get();
			incomeFromPopulation = colony.GetIncomeFromTradeGoods(false);
			tooltip.PushLine(tradeGoodsLabel, stringEnrichment3.StrColor(incomeFromPopulation.ToString("0.##"), StringEnrichment.ColorKey.NONE));
		}
		if (colony.GetIncomeFromResources() > 0)
		{
			TooltipData tooltipDatum3 = tooltipDatum;
			string empty2 = StringEnrichment.Get().GetLoc("TOOLTIP_EMPIRE_ECONOMY_RESOURCES");
			StringEnrichment stringEnrichment4 = StringEnrichment.Get();
			incomeFromPopulation = colony.GetIncomeFromResources();
			tooltipDatum3.PushLine(empty2, stringEnrichment4.StrColor(incomeFromPopulation.ToString("0.##"), StringEnrichment.ColorKey.NONE));
		}
		if (colony.HasLeaderBonus(Backend.Leaders.LeaderBonus.TYPE_COLONY_CREDITS))
		{
			TooltipData tooltip = tooltipDatum;
			string leaderBonusLabel = StringEnrichment.Get().GetLoc("GENERAL_STRING_LEADER_BONUS");
			StringEnrichment stringEnrichment5 = StringEnrichment.Get();
			incomeFromPopulation = colony.CalcIncomeFromLeaderBonus();
			tooltip.PushLine(leaderBonusLabel, stringEnrichment5.StrColor(incomeFromPopulation.ToString("0.##"), StringEnrichment.ColorKey.NONE));
		}
		float incomeFromIndependentAllies = colony.GetIncomeFromIndependentAllies();
		if (incomeFromIndependentAllies != 0)
		{
			// The independent civilization is looked up among the star's civilizations.
			// SingleOrDefault throws InvalidOperationException when more than one independent
			// civilization is present, and with none the line is skipped.
			Backend.Civilizations.IndependentCivilization independentCivilization = colony.ColonizedPlanet.homeStar.GetCivilizations().Where<Backend.Civilizations.Civilization>((Backend.Civilizations.Civilization m) => m is Backend.Civilizations.IndependentCivilization).SingleOrDefault<Backend.Civilizations.Civilization>() as Backend.Civilizations.IndependentCivilization;
			if (independentCivilization != null)
			{
				tooltipDatum.PushLine(StringEnrichment.Get().GetLoc(Localization.Get().GetText(independentCivilization.race.empireName)), StringEnrichment.Get().StrColor(incomeFromIndependentAllies.ToString("0.##"), StringEnrichment.ColorKey.NONE));
			}
		}
		TooltipData subtotalTooltip = tooltipDatum;
		string empty4 = StringEnrichment.Get().StrColor(StringEnrichment.Get().GetLoc("POLLUTION_GENERATION_SUBTOTAL"), StringEnrichment.ColorKey.CREDITS);
		StringEnrichment stringEnrichment7 = StringEnrichment.Get();
		// The income subtotal is read from GetCreditOutput, not summed from the lines above.
		incomeFromPopulation = colony.GetCreditOutput(false);
		subtotalTooltip.PushLine(empty4, stringEnrichment7.StrColor(incomeFromPopulation.ToString("0.##"), StringEnrichment.ColorKey.CREDITS));
		tooltipDatum.PopTab();
		tooltipDatum.PushEmptyLine();
		tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_COLONY_CREDITS_COSTS"), string.Empty);
		float buildingsUpkeep = 0f;
		float creditCost = 0f;
		tooltipDatum.PushTab();
		if (colony.GetBuildingsUpkeep() > 0)
		{
			TooltipData tooltip = tooltipDatum;
			string empty5 = StringEnrichment.Get().GetLoc("TOOLTIP_EMPIRE_ECONOMY_STRUCTURES_UPKEEP");
			StringEnrichment stringEnrichment8 = StringEnrichment.Get();
			incomeFromPopulation = colony.GetBuildingsUpkeep();
			// The "-0.##" format puts a literal minus before the number, so a positive upkeep of
			// 3.5 shows "-3.5".
			tooltip.PushLine(empty5, stringEnrichment8.StrColor(incomeFromPopulation.ToString("-0.##"), StringEnrichment.ColorKey.NONE));
			buildingsUpkeep = buildingsUpkeep + incomeFromPopulation;
		}
		if (colony.GetUnAssimilatedCitizenCost() > 0)
		{
			TooltipData tooltipDatum4 = tooltipDatum;
			string empty6 = StringEnrichment.Get().GetLoc("TOOLTIP_UNASSIMILATED_COST");
			StringEnrichment stringEnrichment9 = StringEnrichment.Get();
			incomeFromPopulation = colony.GetUnAssimilatedCitizenCost();
			tooltipDatum4.PushLine(empty6, stringEnrichment9.StrColor(incomeFromPopulation.ToString("-0.##"), StringEnrichment.ColorKey.NONE));
			buildingsUpkeep = buildingsUpkeep + incomeFromPopulation;
		}
		if (colony.IsBlockaded)
		{
			// The blockade loss applies only to positive income left after upkeep and the
			// unassimilated cost. Income of 10, upkeep 4 and cost 1 leave 5, which is multiplied
			// by BLOCKADE_INCOME_HIT.
			float blockadedIncome = (colony.GetCreditOutput(false) - colony.GetUpkeepValue()) - colony.GetUnAssimilatedCitizenCost();
			if (blockadedIncome > 0)
			{
				creditCost = blockadedIncome * Backend.Settlements.Colony.BLOCKADE_INCOME_HIT;
				tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("BLOCKADE"), StringEnrichment.Get().StrColor(creditCost.ToString("-0.##"), StringEnrichment.ColorKey.NONE));
				buildingsUpkeep = buildingsUpkeep + creditCost;
			}
		}
		tooltipDatum.PushLine(StringEnrichment.Get().StrColor(StringEnrichment.Get().GetLoc("POLLUTION_GENERATION_SUBTOTAL"), StringEnrichment.ColorKey.CREDITS), StringEnrichment.Get().StrColor(buildingsUpkeep.ToString("-0.##"), StringEnrichment.ColorKey.NEGATIVE));
		tooltipDatum.PopTab();
		tooltipDatum.PushEmptyLine();
		// Net income is output minus buildings upkeep, blockade loss and unassimilated cost. With
		// output 10, upkeep 3, blockade 1 and cost 1, the total is 5.
		float upkeepValue = (colony.GetCreditOutput(false) - colony.GetBuildingsUpkeep()) - creditCost;
		upkeepValue = upkeepValue - colony.GetUnAssimilatedCitizenCost();
		tooltipDatum.PushLine(StringEnrichment.Get().StrColor(StringEnrichment.Get().GetLoc("TOOLTIP_TOTAL_INCOME"), StringEnrichment.ColorKey.CREDITS), StringEnrichment.Get().StrColor(upkeepValue.ToString("0.##"), (upkeepValue >= 0 ? StringEnrichment.ColorKey.POSITIVE : StringEnrichment.ColorKey.NEGATIVE)));
		return tooltipDatum;
	}

	/// <summary>
	/// Colony research breakdown: population, buildings, leader bonus, heightened intelligence,
	/// independent ally, resources and gravity loss. The total is read from GetResearchPoints.
	/// </summary>
	private TooltipData GetTooltipColonyResearch(Backend.Settlements.Colony colony)
	{
		TooltipData tooltipDatum = new TooltipData();
		tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_COLONY_SCIENCE_LINE_1"), string.Empty);
		tooltipDatum.PushEmptyLine();
		tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_COLONY_SCIENCE_LINE_2"), string.Empty);
		tooltipDatum.PushEmptyLine();
		tooltipDatum.PushEmptyLine();
		tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_COLONY_SCIENCE_INCOME"), string.Empty);
		tooltipDatum.PushTab();
		float gravityLoss = 0f;
		if (colony.RequiresGravityGenerators())
		{
			gravityLoss = colony.CalculateLostOutput(Backend.Galaxy.ProductionSquare.SquareType.Research);
		}
		float researchFromPopulation = colony.GetResearchFromPopulation();
		float researchFromStructures = colony.GetResearchFromStructures();
		// The leader bonus is a percentage of population plus structure research. 20 points with a
		// 10 bonus gives 2.
		float leaderBonusValue = (researchFromPopulation + researchFromStructures) * (colony.GetLeaderBonusValue(Backend.Leaders.LeaderBonus.TYPE_COLONY_RESEARCH, 0) / 100);
		float researchFromIndependentAllies = colony.GetResearchFromIndependentAllies();
		// Heightened intelligence is researchers × the achievement value, and only when the owner
		// has that achievement. Otherwise it is 0.
		float researchFromResources = colony.Owner.HasAchievement("techachievement_heightened_intelligence") ? (float)colony.Researchers * colony.Owner.GetAchievementValue("techachievement_heightened_intelligence") : 0;
		// The population line removes the heightened-intelligence share and adds the gravity loss
		// back. The gravity line then shows that loss with a leading minus.
		tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("GENERAL_STRING_POPULATION"), StringEnrichment.Get().StrColor((researchFromPopulation - researchFromResources + gravityLoss).ToString("0.##"), StringEnrichment.ColorKey.RESEARCH));
		tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("GENERAL_STRING_BUILDINGS"), StringEnrichment.Get().StrColor(colony.GetResearchFromStructures().ToString("0.##"), StringEnrichment.ColorKey.RESEARCH));
		if (colony.HasLeaderBonus(Backend.Leaders.LeaderBonus.TYPE_COLONY_RESEARCH))
		{
			tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("GENERAL_STRING_LEADER_BONUS"), StringEnrichment.Get().StrColor(leaderBonusValue.ToString("0.##"), StringEnrichment.ColorKey.RESEARCH));
		}
		if (researchFromResources != 0)
		{
			tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("GENERAL_STRING_HEIGHTENED_INTELLIGENCE"), StringEnrichment.Get().StrColor(researchFromResources.ToString("0.##"), StringEnrichment.ColorKey.RESEARCH));
		}
		if (researchFromIndependentAllies != 0)
		{
			Backend.Civilizations.IndependentCivilization independentCivilization = colony.ColonizedPlanet.homeStar.GetCivilizations().Where<Backend.Civilizations.Civilization>((Backend.Civilizations.Civilization m) => m is Backend.Civilizations.IndependentCivilization).SingleOrDefault<Backend.Civilizations.Civilization>() as Backend.Civilizations.IndependentCivilization;
			if (independentCivilization != null)
			{
				tooltipDatum.PushLine(StringEnrichment.Get().GetLoc(Localization.Get().GetText(independentCivilization.race.empireName)), StringEnrichment.Get().StrColor(string.Concat("", researchFromIndependentAllies), (researchFromIndependentAllies > 0 ? StringEnrichment.ColorKey.RESEARCH : StringEnrichment.ColorKey.NEGATIVE)));
			}
		}
		if (colony.GetResearchFromResources() > 0)
		{
			tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_EMPIRE_ECONOMY_RESOURCES"), StringEnrichment.Get().StrColor(colony.GetResearchFromResources().ToString("0.##"), StringEnrichment.ColorKey.RESEARCH));
		}
		if (gravityLoss != 0)
		{
			tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("PLANET_PROP_GRAVITY"), StringEnrichment.Get().StrColor(string.Concat("-", gravityLoss.ToString("0.##")), StringEnrichment.ColorKey.NEGATIVE));
		}
		tooltipDatum.PopTab();
		tooltipDatum.PushEmptyLine();
		// The total uses GetResearchPoints, so it can differ from the sum of the listed lines.
		tooltipDatum.PushLine(StringEnrichment.Get().StrColor(StringEnrichment.Get().GetLoc("TOOLTIP_TOTAL"), StringEnrichment.ColorKey.RESEARCH), StringEnrichment.Get().StrColor(string.Concat("", colony.GetResearchPoints()), StringEnrichment.ColorKey.RESEARCH));
		return tooltipDatum;
	}

	/// <summary>
	/// Colony food breakdown: base and worker production, multipliers, leader and plague effects,
	/// consumption, resources, independent ally and gravity loss. Import or export appears when the
	/// system has a capitol, and the total is the turn's food delta.
	/// </summary>
	private TooltipData GetTooltipColonyFood(Backend.Settlements.Colony colony)
	{
		TooltipData tooltipDatum = new TooltipData();
		tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_COLONY_FOOD_LINE_1"), string.Empty);
		tooltipDatum.PushEmptyLine();
		tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_COLONY_FOOD_LINE_2"), string.Empty);
		tooltipDatum.PushEmptyLine();
		tooltipDatum.PushEmptyLine();
		tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_COLONY_FOOD_INCOME"), string.Empty);
		tooltipDatum.PushTab();
		float gravityLoss = 0f;
		if (colony.RequiresGravityGenerators())
		{
			gravityLoss = colony.CalculateLostOutput(Backend.Galaxy.ProductionSquare.SquareType.Food);
		}
		float baseFoodProduction = colony.GetBaseFoodProduction();
		float workerFoodProduction = colony.GetWorkerFoodProduction() + gravityLoss;
		float plagueModifier = colony.GetPlagueModifier();
		// The structure multiplier applies to base plus worker food. 10 food with a 0.2 multiplier
		// shows 2 under modifiers.
		float structuresFoodMultiplier = (baseFoodProduction + workerFoodProduction) * colony.GetStructuresFoodMultiplier();
		float leaderBonusValue = ((baseFoodProduction + workerFoodProduction) * colony.GetLeaderBonusValue(Backend.Leaders.LeaderBonus.TYPE_COLONY_FOOD, 0)) / 100;
		float foodProductionFromResources = colony.GetFoodProductionFromResources();
		tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("GENERAL_STRING_BUILDINGS"), StringEnrichment.Get().StrColor(baseFoodProduction.ToString("0.##"), StringEnrichment.ColorKey.FOOD));
		tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("FE_POPULATION"), StringEnrichment.Get().StrColor(workerFoodProduction.ToString("0.##"), StringEnrichment.ColorKey.FOOD));
		if (colony.GetStructuresFoodMultiplier() != 0)
		{
			tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("GENERAL_STRING_MODIFIERS"), StringEnrichment.Get().StrColor(structuresFoodMultiplier.ToString("0.##"), (structuresFoodMultiplier >= 0 ? StringEnrichment.ColorKey.FOOD : StringEnrichment.ColorKey.NEGATIVE)));
		}
		if (colony.HasLeaderBonus(Backend.Leaders.LeaderBonus.TYPE_COLONY_FOOD))
		{
			tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("GENERAL_STRING_LEADER_BONUS"), StringEnrichment.Get().StrColor(leaderBonusValue.ToString("0.##"), StringEnrichment.ColorKey.FOOD));
		}
		if (plagueModifier != 1)
		{
			// The plague takes the share (1 − modifier) of production after modifiers and leader.
			// 12 food with a 0.75 modifier loses 3.
			float plagueLoss = ((baseFoodProduction + workerFoodProduction) + structuresFoodMultiplier + leaderBonusValue) * (1f - plagueModifier);
			tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("GENERAL_STRING_PLAGUE"), StringEnrichment.Get().StrColor(plagueLoss.ToString("0.##"), StringEnrichment.ColorKey.NEGATIVE));
		}
		tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("GENERAL_STRING_CONSUMPTION"), StringEnrichment.Get().StrColor(colony.GetFoodConsumption().ToString("0.##"), StringEnrichment.ColorKey.NEGATIVE));
		if (foodProductionFromResources != 0)
		{
			tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_EMPIRE_ECONOMY_RESOURCES"), StringEnrichment.Get().StrColor(string.Concat("", foodProductionFromResources), (foodProductionFromResources > 0 ? StringEnrichment.ColorKey.FOOD : StringEnrichment.ColorKey.NEGATIVE)));
		}
		float foodProductionFromIndependentAllies = colony.GetFoodProductionFromIndependentAllies();
		if (foodProductionFromIndependentAllies != 0)
		{
			Backend.Civilizations.IndependentCivilization independentCivilization = colony.ColonizedPlanet.homeStar.GetCivilizations().Where<Backend.Civilizations.Civilization>((Backend.Civilizations.Civilization m) => m is Backend.Civilizations.IndependentCivilization).SingleOrDefault<Backend.Civilizations.Civilization>() as Backend.Civilizations.IndependentCivilization;
			if (independentCivilization != null)
			{
				tooltipDatum.PushLine(StringEnrichment.Get().GetLoc(Localization.Get().GetText(independentCivilization.race.empireName)), StringEnrichment.Get().StrColor(string.Concat("", foodProductionFromIndependentAllies), (foodProductionFromIndependentAllies > 0 ? StringEnrichment.ColorKey.FOOD : StringEnrichment.ColorKey.NEGATIVE)));
			}
		}
		if (gravityLoss != 0)
		{
			tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("PLANET_PROP_GRAVITY"), StringEnrichment.Get().StrColor(string.Concat("-", gravityLoss.ToString("0.##")), StringEnrichment.ColorKey.NEGATIVE));
		}
		if (Backend.Settlements.Colony.GetSystemCapitol(colony.ColonizedPlanet.homeStar, colony.Owner) != null)
		{
			// When the turn delta is above the colony's own net food, the gap is shown as imports;
			// otherwise the surplus is shown as exports. A delta of 3 against a net of 1 shows
			// imports of 2.
			if (colony.TurnFoodDelta > colony.GetNetFoodPoints())
			{
				tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("GENERAL_STRING_IMPORTS"), StringEnrichment.Get().StrColor(string.Concat("", Utils.ClampDecimals(colony.TurnFoodDelta - colony.GetNetFoodPoints(), 1)), StringEnrichment.ColorKey.FOOD));
			}
			else
			{
				tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("GENERAL_STRING_EXPORTS"), StringEnrichment.Get().StrColor(string.Concat("", Utils.ClampDecimals(colony.GetNetFoodPoints() - colony.TurnFoodDelta, 1)), StringEnrichment.ColorKey.FOOD));
			}
		}
		tooltipDatum.PopTab();
		tooltipDatum.PushEmptyLine();
		tooltipDatum.PushLine(StringEnrichment.Get().StrColor(StringEnrichment.Get().GetLoc("TOOLTIP_TOTAL"), StringEnrichment.ColorKey.FOOD), StringEnrichment.Get().StrColor(string.Concat("", colony.TurnFoodDelta), StringEnrichment.ColorKey.FOOD));
		tooltipDatum.PushEmptyLine();
		// When the raw-data user setting is on, a growth progress line shows accumulated over
		// required life points.
		if (UserSettings.GetSettings(UserSettings.Type.UCP).GetBool("UIShowRawData", false))
		{
			TooltipData tooltip = tooltipDatum;
			string empty = Localization.Get().GetText("FE_COLONY_WIDGET_POPULATION_GROWTH");
			string lifePoints = colony.GetAccumulatedLifePoints().ToString("0.##") + " / " + colony.GetRequiredLifePoints().ToString("0.##");
			tooltip.PushLine(empty, lifePoints);
			tooltipDatum.PushEmptyLine();
		}
		return tooltipDatum;
	}

	/// <summary>
	/// Colony production breakdown. Population and buildings parts are recovered by dividing out
	/// the leader bonus, the leader share is listed separately, and the total comes from
	/// GetProductionPoints.
	/// </summary>
	private TooltipData GetTooltipColonyProduction(Backend.Settlements.Colony colony)
	{
		TooltipData tooltipDatum = new TooltipData();
		tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_COLONY_PRODUCTION_LINE_1"), string.Empty);
		tooltipDatum.PushEmptyLine();
		tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_COLONY_PRODUCTION_LINE_2"), string.Empty);
		tooltipDatum.PushEmptyLine();
		tooltipDatum.PushEmptyLine();
		// This value is read by the leader-bonus formula before the variable is reused for the
		// buildings line, so the two statements must stay in this order.
		float productionPoints = colony.GetProductionPoints();
		tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_COLONY_PRODUCTION_INCOME"), string.Empty);
		tooltipDatum.PushTab();
		float gravityLoss = 0f;
		if (colony.RequiresGravityGenerators())
		{
			gravityLoss = colony.CalculateLostOutput(Backend.Galaxy.ProductionSquare.SquareType.Industry);
		}
		float productionFromResources = colony.GetProductionFromResources();
		float productionFromIndependentAllies = colony.GetProductionFromIndependentAllies();
		float rawIndustryProduction = colony.GetRawIndustryProduction() + gravityLoss;
		// Buildings are local points ÷ (1 + leader fraction), minus raw industry, resources and
		// independent allies. Local 12 with a 20 bonus gives 10, minus those parts.
		float localProductionPoints = (colony.GetLocalProductionPoints() / (1f + (colony.GetLeaderBonusValue(Backend.Leaders.LeaderBonus.TYPE_COLONY_PRODUCTION, 0) / 100))) - colony.GetRawIndustryProduction() - productionFromResources - productionFromIndependentAllies;
		// The leader share is fraction × total ÷ (1 + fraction). A total of 12 with a 20 bonus
		// gives 0.2 × 12 ÷ 1.2 = 2.
		float leaderBonusValue = ((colony.GetLeaderBonusValue(Backend.Leaders.LeaderBonus.TYPE_COLONY_PRODUCTION, 0) / 100) * productionPoints) / (1f + (colony.GetLeaderBonusValue(Backend.Leaders.LeaderBonus.TYPE_COLONY_PRODUCTION, 0) / 100));
		tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("GENERAL_STRING_POPULATION"), StringEnrichment.Get().StrColor(rawIndustryProduction.ToString("0.##"), StringEnrichment.ColorKey.PRODUCTION));
		TooltipData tooltip = tooltipDatum;
		string empty = StringEnrichment.Get().GetLoc("GENERAL_STRING_BUILDINGS");
		StringEnrichment stringEnrichment = StringEnrichment.Get();
		productionPoints = Utils.ClampDecimals(localProductionPoints, 1);
		tooltip.PushLine(empty, stringEnrichment.StrColor(productionPoints.ToString("0.##"), StringEnrichment.ColorKey.PRODUCTION));
		if (leaderBonusValue > 0)
		{
			tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("GENERAL_STRING_LEADER_BONUS"), StringEnrichment.Get().StrColor(leaderBonusValue.ToString("0.##"), StringEnrichment.ColorKey.PRODUCTION));
		}
		// Only the system capitol lists imported production.
		if (colony.IsSystemCapitol())
		{
			tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("GENERAL_STRING_IMPORTS"), StringEnrichment.Get().StrColor(string.Concat("", colony.GetImportedProduction()), StringEnrichment.ColorKey.PRODUCTION));
		}
		if (productionFromResources > 0)
		{
			tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_EMPIRE_ECONOMY_RESOURCES"), StringEnrichment.Get().StrColor(string.Concat("", productionFromResources), StringEnrichment.ColorKey.PRODUCTION));
		}
		if (productionFromIndependentAllies != 0)
		{
			Backend.Civilizations.IndependentCivilization independentCivilization = colony.ColonizedPlanet.homeStar.GetCivilizations().Where<Backend.Civilizations.Civilization>((Backend.Civilizations.Civilization m) => m is Backend.Civilizations.IndependentCivilization).SingleOrDefault<Backend.Civilizations.Civilization>() as Backend.Civilizations.IndependentCivilization;
			if (independentCivilization != null)
			{
				tooltipDatum.PushLine(StringEnrichment.Get().GetLoc(Localization.Get().GetText(independentCivilization.race.empireName)), StringEnrichment.Get().StrColor(string.Concat("", productionFromIndependentAllies), (productionFromIndependentAllies > 0 ? StringEnrichment.ColorKey.PRODUCTION : StringEnrichment.ColorKey.NEGATIVE)));
			}
		}
		if (gravityLoss != 0)
		{
			tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("PLANET_PROP_GRAVITY"), StringEnrichment.Get().StrColor(string.Concat("-", gravityLoss.ToString("0.##")), StringEnrichment.ColorKey.NEGATIVE));
		}
		tooltipDatum.PopTab();
		float autoCleanup = colony.autoCleanupPollution;
		if (autoCleanup > 0)
		{
			tooltipDatum.PushEmptyLine();
			// The division by a negated CLEANUP_RATE, with -autoCleanup on top, turns the cleanup
			// amount back into the production it uses. For example, 2 / 0.5 gives 4, shown as a
			// negative.
			tooltipDatum.PushLine(string.Concat(Localization.Get().GetText("FE_AUTO_CLEANUP"), ":"), StringEnrichment.Get().StrColor((-autoCleanup / -Backend.Settlements.Colony.CLEANUP_RATE).ToString("0.##"), StringEnrichment.ColorKey.NEGATIVE));
		}
		tooltipDatum.PushEmptyLine();
		string colored = StringEnrichment.Get().StrColor(StringEnrichment.Get().GetLoc("TOOLTIP_TOTAL"), StringEnrichment.ColorKey.MORALE);
		StringEnrichment stringEnrichment1 = StringEnrichment.Get();
		productionPoints = colony.GetProductionPoints();
		tooltipDatum.PushLine(colored, stringEnrichment1.StrColor(string.Concat("", productionPoints.ToString("0.##")), StringEnrichment.ColorKey.PRODUCTION));
		return tooltipDatum;
	}

	/// <summary>
	/// Colony morale breakdown. If the owner's morale perk is 1 or more, only a fixed "invariable"
	/// line is shown. Otherwise the race base, bonus and penalty groups, leader bonus and total are
	/// listed.
	/// </summary>
	private TooltipData GetTooltipColonyMorale(Backend.Settlements.Colony colony)
	{
		TooltipData tooltipDatum = new TooltipData();
		if ((float)colony.Owner.GetRacialPerkValue("perk_morale_bonus") >= 1f)
		{
			tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_COLONY_MORALE_RACIAL_PERK_INVARIABLE"), string.Empty);
			return tooltipDatum;
		}
		tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_COLONY_MORALE_LINE_1"), string.Empty);
		tooltipDatum.PushEmptyLine();
		tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_COLONY_MORALE_LINE_2"), string.Empty);
		tooltipDatum.PushEmptyLine();
		tooltipDatum.PushEmptyLine();
		bool showBonuses = false;
		bool showPenalties = false;
		float structuresMoraleBoost = colony.GetStructuresMoraleBoost();
		float racialPerkValue = (float)colony.Owner.GetRacialPerkValue("perk_morale_bonus");
		float resourcesMoraleBonus = colony.GetMoraleFromResources();
		// Penalties show when taxes are above zero on a colony that can be taxed, or when a
		// blockader is present. They also show when the multi-race penalty is negative while
		// neither the perk nor resources are negative.
		if ((int)colony.Owner.taxation > 0 && colony.HasTaxingCapacity() || colony.blockader != null || (racialPerkValue >= 0 && resourcesMoraleBonus >= 0 && colony.GetMultiRacePenatly() < 0))
		{
			showPenalties = true;
		}
		// Bonuses show when structures add morale, the owner has the virtual reality achievement,
		// or the perk or resources are positive.
		if (structuresMoraleBoost > 0 || colony.Owner.HasAchievement("techachievement_virtual_reality_network") || racialPerkValue > 0 || resourcesMoraleBonus > 0)
		{
			showBonuses = true;
		}
		tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_COLONY_MORALE_CALCULATION"), string.Empty);
		tooltipDatum.PushTab();
		// The race base morale is a fraction shown as a percentage, so 0.5 displays "50%".
		float raceBaseBonus = colony.Owner.race.moralBase * 100;
		tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_COLONY_MORALE_RACE"), StringEnrichment.Get().StrColor(string.Concat(raceBaseBonus, "%"), StringEnrichment.ColorKey.BUILDINGS));
		tooltipDatum.PopTab();
		if (showBonuses)
		{
			tooltipDatum.PushTab();
			if (colony.Owner.HasAchievement("techachievement_virtual_reality_network"))
			{
				float virtualRealityBonus = colony.Owner.GetAchievementValue("techachievement_virtual_reality_network") * 100;
				tooltipDatum.PushLine(SerializedData<Backend.Civilizations.TechAchievement>.Get("techachievement_virtual_reality_network").GetName(), StringEnrichment.Get().StrColor(string.Concat(virtualRealityBonus, "%"), StringEnrichment.ColorKey.ACHIEVEMENTS));
			}
			if (structuresMoraleBoost > 0)
			{
				System.Collections.Generic.List<Backend.Settlements.ColonyStructureType> colonyStructureTypes = new System.Collections.Generic.List<Backend.Settlements.ColonyStructureType>();
				System.Collections.Generic.List<Backend.Settlements.ColonyStructureType> colonyStructureTypes1 = new System.Collections.Generic.List<Backend.Settlements.ColonyStructureType>();
				// Collects this colony's structures with a local morale bonus plus every structure
				// at the owner's colonies in the same system that has a system morale bonus.
				colonyStructureTypes.AddRange(
					from cs in colony.structures
					where cs.moraleMultiplierBonus > 0f
					select cs);
				foreach (Backend.Settlements.Colony colony1 in colony.ColonizedPlanet.GetStar().GetColonies(colony.Owner))
				{
					colonyStructureTypes.AddRange(
						from cs in colony1.structures
						where cs.moraleMultiplierBonusSystem > 0f
						select cs);
				}
				colonyStructureTypes.OrderByDescending<Backend.Settlements.ColonyStructureType, float>((Backend.Settlements.ColonyStructureType c) => c.moraleMultiplierBonus + c.moraleMultiplierBonusSystem);
				foreach (Backend.Settlements.ColonyStructureType colonyStructureType in colonyStructureTypes)
				{
					// Each structure type is listed once: the second list records the types
					// already printed, and repeats are skipped.
					if (colonyStructureTypes1.Contains(colonyStructureType))
					{
						continue;
					}
					colonyStructureTypes1.Add(colonyStructureType);
					// The local bonus line needs the colony to have the structure itself. The
					// system bonus line is shown whichever colony in the system owns it.
					if (colonyStructureType.moraleMultiplierBonus > 0 && colony.HasStructure(colonyStructureType))
					{
						string name = colonyStructureType.GetName();
						tooltipDatum.PushLine(name, StringEnrichment.Get().StrColor(string.Concat(colonyStructureType.moraleMultiplierBonus * 100, "%"), StringEnrichment.ColorKey.CREDITS));
					}
					if (colonyStructureType.moraleMultiplierBonusSystem <= 0)
					{
						continue;
					}
					string systemBuildingLabel = StringEnrichment.Format(StringEnrichment.Get().GetLoc("TOOLTIP_COLONY_MORALE_SYSTEM_BUILDING"), colonyStructureType.GetName());
					StringEnrichment stringEnrichment2 = StringEnrichment.Get();
					float moraleMultiplierBonusSystem = colonyStructureType.moraleMultiplierBonusSystem * 100;
					tooltipDatum.PushLine(systemBuildingLabel, stringEnrichment2.StrColor(string.Concat(moraleMultiplierBonusSystem, "%"), StringEnrichment.ColorKey.CREDITS));
				}
			}
			if (resourcesMoraleBonus > 0)
			{
				tooltipDatum.PushLine(Localization.Get().GetText("TOOLTIP_EMPIRE_ECONOMY_RESOURCES"), StringEnrichment.Get().StrColor(string.Concat(resourcesMoraleBonus * 100, "%"), StringEnrichment.ColorKey.CREDITS));
			}
			if (racialPerkValue > 0)
			{
				tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_COLONY_MORALE_RACIAL_PERK_LOW"), StringEnrichment.Get().StrColor(string.Concat(new object[] { racialPerkValue * 100, "%" }), StringEnrichment.ColorKey.MORALE));
			}
			tooltipDatum.PopTab();
		}
		if (colony.Owner.HasStarSystemLeaderBonus(colony.Placement.GetStar(), Backend.Leaders.LeaderBonus.TYPE_COLONY_MORALE))
		{
			tooltipDatum.PushTab();
			float leaderBonusValue = colony.GetLeaderBonusValue(Backend.Leaders.LeaderBonus.TYPE_COLONY_MORALE, 0);
			tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("GENERAL_STRING_LEADER_BONUS"), StringEnrichment.Get().StrColor(string.Concat("+", leaderBonusValue.ToString(), "%"), StringEnrichment.ColorKey.MORALE));
			tooltipDatum.PopTab();
		}
		if (showPenalties)
		{
			tooltipDatum.PushTab();
			if ((int)colony.Owner.taxation > 0 && colony.HasTaxingCapacity())
			{
				// The tax penalty is the tax level × 10 percent. Level 3 shows "-30%".
				object[] taxPenaltyParts = new object[] { "-", (int)colony.Owner.taxation * 10, "%" };
				tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_COLONY_MORALE_TAXES"), StringEnrichment.Get().StrColor(string.Concat(taxPenaltyParts), StringEnrichment.ColorKey.NEGATIVE));
			}
			if (colony.IsBlockaded)
			{
				TooltipData tooltip = tooltipDatum;
				string empty2 = StringEnrichment.Get().GetLoc("TOOLTIP_COLONY_MORALE_BLOCKADED");
				StringEnrichment stringEnrichment5 = StringEnrichment.Get();
				float moralBlockadedBonus = colony.Owner.race.moralBlockadedBonus * 100;
				tooltip.PushLine(empty2, stringEnrichment5.StrColor(string.Concat(moralBlockadedBonus, "%"), StringEnrichment.ColorKey.BLOCKADE));
			}
			if (racialPerkValue < 0)
			{
				tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_COLONY_MORALE_RACIAL_PERK"), StringEnrichment.Get().StrColor(string.Concat(new object[] { racialPerkValue * 100, "%" }), StringEnrichment.ColorKey.MORALE));
			}
			if (resourcesMoraleBonus < 0)
			{
				tooltipDatum.PushLine(Localization.Get().GetText("TOOLTIP_EMPIRE_ECONOMY_RESOURCES"), StringEnrichment.Get().StrColor(string.Concat(resourcesMoraleBonus * 100, "%"), StringEnrichment.ColorKey.NONE));
			}
			float multiRacePenatly = colony.GetMultiRacePenatly();
			if (multiRacePenatly < 0)
			{
				tooltipDatum.PushLine(Localization.Get().GetText("TOOLTIP_COLONY_MIXED_RACE_MORALE"), StringEnrichment.Get().StrColor(string.Concat(multiRacePenatly * 100, "%"), StringEnrichment.ColorKey.NONE));
			}
			tooltipDatum.PopTab();
		}
		float morale = colony.Morale;
		tooltipDatum.PushEmptyLine();
		TooltipData totalTooltip = tooltipDatum;
		string empty5 = StringEnrichment.Get().StrColor(StringEnrichment.Get().GetLoc("TOOLTIP_TOTAL_COLONY_MORALE"), StringEnrichment.ColorKey.MORALE);
		StringEnrichment stringEnrichment9 = StringEnrichment.Get();
		// Morale is a fraction scaled for display, so 0.85 shows "85%". Full morale of 1 or more
		// adds the default explanation.
		morale = morale * 100;
		totalTooltip.PushLine(empty5, stringEnrichment9.StrColor(string.Concat("", morale.ToString(), "%"), StringEnrichment.ColorKey.MORALE));
		if (colony.Morale >= 1f)
		{
			tooltipDatum.PushEmptyLine();
			tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_COLONY_MORALE_DEFAULT"), string.Empty);
		}
		return tooltipDatum;
	}

	/// <summary>
	/// Ground defense tooltip: marines and armor each shown as count over capacity with the next
	/// ETA, then combat rating and hit points per unit type. Both lists scale with the colony's
	/// leader bonus.
	/// </summary>
	private TooltipData GetTooltipColonyGroundDefense(Backend.Settlements.Colony colony)
	{
		TooltipData tooltipDatum = new TooltipData();
		tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_COLONY_DEFENCE_LINE_1"), string.Empty);
		// The second header line appears only when the colony has any marine or armor capacity.
		if (colony.GetMarinesCapacity() + colony.GetArmorCapacity() != 0)
		{
			tooltipDatum.PushEmptyLine();
			tooltipDatum.PushEmptyLine();
			tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_COLONY_DEFENCE_LINE_2"), string.Empty);
		}
		tooltipDatum.PushTab();
		if (colony.GetMarinesCapacity() > 0)
		{
			// Capacity is cast to int for display, so 5.7 capacity shows "3 / 5".
			object[] marinesCapacity = new object[] { colony.MarinesCount, " / ", (int)colony.GetMarinesCapacity() };
			tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_COLONY_DEFENCE_MARINES"), StringEnrichment.Get().StrColor(string.Concat(marinesCapacity), StringEnrichment.ColorKey.GROUND_DEFENSES));
			TooltipData tooltip = tooltipDatum;
			string empty = StringEnrichment.Get().GetLoc("TOOLTIP_COLONY_DEFENCE_NEXT_MARINE_ETA");
			StringEnrichment stringEnrichment = StringEnrichment.Get();
			int nextMarineETA = colony.GetNextMarineETA();
			tooltip.PushLine(empty, stringEnrichment.StrColor(nextMarineETA.ToString(), StringEnrichment.ColorKey.GROUND_DEFENSES));
			tooltipDatum.PushEmptyLine();
		}
		if (colony.GetArmorCapacity() > 0)
		{
			object[] armorCapacity = new object[] { colony.ArmorCount, " / ", (int)colony.GetArmorCapacity() };
			tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_COLONY_DEFENCE_ARMOR"), StringEnrichment.Get().StrColor(string.Concat(armorCapacity), StringEnrichment.ColorKey.GROUND_DEFENSES));
			TooltipData tooltipDatum1 = tooltipDatum;
			string str = StringEnrichment.Get().GetLoc("TOOLTIP_COLONY_DEFENCE_NEXT_ARMOR_ETA");
			StringEnrichment stringEnrichment1 = StringEnrichment.Get();
			int nextArmorETA = colony.GetNextArmorETA();
			tooltipDatum1.PushLine(str, stringEnrichment1.StrColor(nextArmorETA.ToString(), StringEnrichment.ColorKey.GROUND_DEFENSES));
		}
		tooltipDatum.PopTab();
		// The leader bonus is a multiplier: a 10 bonus gives 1.1. Infantry rating 0.5 then shows
		// 0.5 × 100 × 1.1 = 55.
		float leaderBonusValue = 1f + colony.GetLeaderBonusValue(Backend.Leaders.LeaderBonus.TYPE_GROUND_COMBAT_DEFENSE, 0) / 100;
		if (colony.GetMarinesCapacity() > 0)
		{
			tooltipDatum.PushEmptyLine();
			float infantryCombatRating = colony.Owner.GetInfantryCombatRating() * 100 * leaderBonusValue;
			float infantryHitPoints = colony.Owner.GetInfantryHitPoints();
			tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("%ground_Defenses(TOOLTIP_COLONY_DEFENCE_MARINES)"), "BONUS_COLONY_GROUND_COMBAT_RATING_NAME");
			tooltipDatum.PushLine(string.Empty, string.Format(Localization.Get().GetText("UCP_COLONY_DEFENDER_TOOLTIP"), infantryCombatRating.ToString("0"), infantryHitPoints.ToString("0")));
		}
		if (colony.GetArmorCapacity() > 0)
		{
			tooltipDatum.PushEmptyLine();
			float armorCombatRating = colony.Owner.GetArmorCombatRating() * 100 * leaderBonusValue;
			float armorHitPoints = colony.Owner.GetArmorHitPoints();
			tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("%ground_Defenses(TOOLTIP_COLONY_DEFENCE_ARMOR)"), "BONUS_COLONY_GROUND_COMBAT_RATING_NAME");
			tooltipDatum.PushLine(string.Empty, string.Format(Localization.Get().GetText("UCP_COLONY_DEFENDER_TOOLTIP"), armorCombatRating.ToString("0"), armorHitPoints.ToString("0")));
		}
		return tooltipDatum;
	}

	/// <summary>
	/// Shows the tile count from planet size next to the maximum population.
	/// </summary>
	private TooltipData GetTooltipColonyPopulation(Backend.Settlements.Colony colony)
	{
		TooltipData tooltipDatum = new TooltipData();
		tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_COLONY_POPULATION_LINE_1"), string.Empty);
		tooltipDatum.PushEmptyLine();
		tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_COLONY_POPULATION_LINE_2"), string.Empty);
		tooltipDatum.PushEmptyLine();
		tooltipDatum.PushEmptyLine();
		int maxTiles = colony.ColonizedPlanet.Size.maxTiles;
		int maxPopulation = colony.MaxPopulation;
		tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_COLONY_POPULATION_LINE_3"), string.Empty);
		tooltipDatum.PushTab();
		tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_COLONY_POPULATION_TILES_FROM_SIZE"), StringEnrichment.Get().StrColor(string.Concat("", maxTiles), StringEnrichment.ColorKey.POPULATION));
		tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_COLONY_POPULATION_INHABITABLE_TILES"), StringEnrichment.Get().StrColor(string.Concat("", maxPopulation), StringEnrichment.ColorKey.POPULATION));
		tooltipDatum.PopTab();
		return tooltipDatum;
	}

	/// <summary>
	/// Four fixed explanation lines, each followed by a blank line.
	/// </summary>
	private TooltipData GetTooltipColonyBlockaded(Backend.Settlements.Colony colony)
	{
		TooltipData tooltipDatum = new TooltipData();
		tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_COLONY_BLOCKADE_LINE_1"), string.Empty);
		tooltipDatum.PushEmptyLine();
		tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_COLONY_BLOCKADE_LINE_2"), string.Empty);
		tooltipDatum.PushEmptyLine();
		tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_COLONY_BLOCKADE_LINE_3"), string.Empty);
		tooltipDatum.PushEmptyLine();
		tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_COLONY_BLOCKADE_LINE_4"), string.Empty);
		tooltipDatum.PushEmptyLine();
		return tooltipDatum;
	}

	/// <summary>
	/// This and the other independent-civilization builders below push fixed localized lines. The
	/// civilization argument is not read in any of them.
	/// </summary>
	private TooltipData GetTooltipIndependentCivilizationClass(Backend.Civilizations.IndependentCivilization civilization)
	{
		TooltipData tooltipDatum = new TooltipData();
		tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_INDEPENDENT_CIVILIZATION_CLASS_LINE_1"), string.Empty);
		tooltipDatum.PushEmptyLine();
		tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_INDEPENDENT_CIVILIZATION_CLASS_LINE_2"), string.Empty);
		tooltipDatum.PushEmptyLine();
		tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_INDEPENDENT_CIVILIZATION_CLASS_LINE_3"), string.Empty);
		tooltipDatum.PushEmptyLine();
		return tooltipDatum;
	}

	private TooltipData GetTooltipIndependentCivilizationResource(Backend.Civilizations.IndependentCivilization civilization)
	{
		TooltipData tooltipDatum = new TooltipData();
		tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_INDEPENDENT_CIVILIZATION_RESOURCE_LINE_1"), string.Empty);
		tooltipDatum.PushEmptyLine();
		return tooltipDatum;
	}

	private TooltipData GetTooltipIndependentCivilizationStatus(Backend.Civilizations.IndependentCivilization civilization)
	{
		TooltipData tooltipDatum = new TooltipData();
		tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_INDEPENDENT_CIVILIZATION_STATUS_LINE_1"), string.Empty);
		tooltipDatum.PushEmptyLine();
		return tooltipDatum;
	}

	/// <summary>
	/// Returns two blank lines only.
	/// </summary>
	private TooltipData GetTooltipIndependentCivilizationStatusBar(Backend.Civilizations.IndependentCivilization civilization)
	{
		TooltipData tooltipDatum = new TooltipData();
		tooltipDatum.PushEmptyLine();
		tooltipDatum.PushEmptyLine();
		return tooltipDatum;
	}

	private TooltipData GetTooltipIndependentCivilizationAllyWith(Backend.Civilizations.IndependentCivilization civilization)
	{
		TooltipData tooltipDatum = new TooltipData();
		tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_INDEPENDENT_CIVILIZATION_ALLY_WITH_LINE_1"), string.Empty);
		tooltipDatum.PushEmptyLine();
		return tooltipDatum;
	}

	private TooltipData GetTooltipIndependentCivilizationQuest(Backend.Civilizations.IndependentCivilization civilization)
	{
		TooltipData tooltipDatum = new TooltipData();
		tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_INDEPENDENT_CIVILIZATION_QUEST_LINE_1"), string.Empty);
		tooltipDatum.PushEmptyLine();
		return tooltipDatum;
	}

	private TooltipData GetTooltipIndependentCivilizationGift(Backend.Civilizations.IndependentCivilization civilization)
	{
		TooltipData tooltipDatum = new TooltipData();
		tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_INDEPENDENT_CIVILIZATION_GIFT_LINE_1"), string.Empty);
		tooltipDatum.PushEmptyLine();
		return tooltipDatum;
	}

	private TooltipData GetTooltipIndependentCivilizationDemand(Backend.Civilizations.IndependentCivilization civilization)
	{
		TooltipData tooltipDatum = new TooltipData();
		tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_INDEPENDENT_CIVILIZATION_DEMAND_LINE_1"), string.Empty);
		tooltipDatum.PushEmptyLine();
		return tooltipDatum;
	}

	private TooltipData GetTooltipIndependentCivilizationShareTech(Backend.Civilizations.IndependentCivilization civilization)
	{
		TooltipData tooltipDatum = new TooltipData();
		tooltipDatum.PushLine(StringEnrichment.Get().GetLoc("TOOLTIP_INDEPENDENT_CIVILIZATION_SHARE_TECH_LINE_1"), string.Empty);
		tooltipDatum.PushEmptyLine();
		return tooltipDatum;
	}

	/// <summary>
	/// Weapon-slot card for a design in the local player's known blueprints. extra[0] is the module
	/// key and extra[1] is the blueprint ID string. It shows facing, total damage with DPS, total
	/// credit cost, and space used over hull space.
	/// </summary>
	private AlternativeTooltipData GetTooltipShipModuleWeapon(params object[] parameters)
	{
		UnityEngine.Debug.Log("TOOLTIP FOR WEAPON SLOTS");
		AlternativeTooltipData alternativeTooltipDatum = new AlternativeTooltipData();
		if (parameters != null)
		{
			Backend.Civilizations.Civilization localPlayerCivilization = Backend.Core.Client.GetUniverse().GetLocalPlayerCivilization();
			string str = parameters[0] as string;
			int blueprintId = int.Parse(parameters[1] as string);
			System.Collections.Generic.List<Backend.Fleets.ShipBlueprint> shipBlueprints = localPlayerCivilization.knownBlueprints;
			// Finds the blueprint by ID and then the first weapon slot holding the module key. If
			// several slots share a module, only the first is described.
			Backend.Fleets.ShipBlueprint shipBlueprint = shipBlueprints.Find((Backend.Fleets.ShipBlueprint p) => p.ID == blueprintId);
			System.Collections.Generic.List<Backend.Fleets.WeaponSlot> weaponSlots = shipBlueprint.weapons;
			Backend.Fleets.WeaponSlot weaponSlot = weaponSlots.Find((Backend.Fleets.WeaponSlot p) => p.module.key == str);
			// A count suffix is added only for multiple weapons, such as "Laser (x3)".
			string countSuffix = (weaponSlot.count > 1 ? string.Concat(" (x", weaponSlot.count, ")") : string.Empty);
			alternativeTooltipDatum.title = weaponSlot.module.GetName() + countSuffix;
			alternativeTooltipDatum.icon = weaponSlot.module.icon;
			alternativeTooltipDatum.description = weaponSlot.module.GetDescription();
			System.Collections.Generic.List<string> list = new System.Collections.Generic.List<string>();
			// Facing defaults to "any". Values outside the four listed sides keep that default.
			string facingText = Localization.Get().GetText("FE_ANY");
			switch (weaponSlot.facing)
			{
				case Backend.Tactical.TacticalShip.Side.Front:
				{
					facingText = Localization.Get().GetText("FE_FRONT");
					break;
				}
				case Backend.Tactical.TacticalShip.Side.Sides:
				{
					facingText = Localization.Get().GetText("FE_SIDES");
					break;
				}
				case Backend.Tactical.TacticalShip.Side.Rear:
				{
					facingText = Localization.Get().GetText("FE_REAR");
					break;
				}
				case Backend.Tactical.TacticalShip.Side.Any:
				{
					facingText = Localization.Get().GetText("FE_ANY");
					break;
				}
			}
			float maxDamage = weaponSlot.WeaponType.maxDamage;
			float racialPerkValue = 1f + (float)localPlayerCivilization.GetRacialPerkValue("perk_ship_cost_modifier");
			float moduleCost = weaponSlot.module.GetCost(shipBlueprint.hull);
			// Base size is scaled by the miniaturization modifier and floored. Mods then add
			// unscaled base size × their size factor, and the sum is floored again.
			float size = (float)System.Math.Floor((double)(weaponSlot.module.GetSize(shipBlueprint.hull) * localPlayerCivilization.GetMiniaturizationSpaceModifier(weaponSlot.module)));
			foreach (Backend.Fleets.ShipModuleModType enabledMod in weaponSlot.enabledMods)
			{
				// Each mod adds base damage × its damage factor. Base 10 with a 0.2 mod gives 12.
				maxDamage = maxDamage + weaponSlot.WeaponType.maxDamage * enabledMod.damageFactor;
				moduleCost = moduleCost + weaponSlot.module.GetCost(shipBlueprint.hull) * enabledMod.costFactor;
				size = size + weaponSlot.module.GetSize(shipBlueprint.hull) * enabledMod.sizeFactor;
			}
			// Cost is the base plus mod shares, then scaled by miniaturization, resource modifier
			// and (1 + racial perk), then floored. Base 20 with a 0.5 cost mod and 0.9 overall
			// gives 27.
			moduleCost = moduleCost * localPlayerCivilization.GetMiniaturizationCostModifier(weaponSlot.module) * localPlayerCivilization.GetTradeableResourceCostModifier(weaponSlot.module) * racialPerkValue;
			moduleCost = (float)System.Math.Floor((double)moduleCost);
			size = (float)System.Math.Floor((double)size);
			// DPS is damage × count ÷ cooldown. 12 damage, 2 weapons and a cooldown of 3 give "24
			// (8) DPS".
			float damagePerSecond = (maxDamage * weaponSlot.count) / weaponSlot.WeaponType.tacticalCooldown;
			string damageLine = string.Concat(new object[] { Localization.Get().GetText("FE_DAMAGE"), " ", maxDamage * weaponSlot.count, " (", damagePerSecond, ") DPS" });
			string costLine = string.Concat(new object[] { Localization.Get().GetText("FE_TOTAL_COST"), " ", StringEnrichment.Get().ToFlashIcon("credits"), StringEnrichment.Get().ToFlashColored((moduleCost * weaponSlot.count).ToString(), "color_credits") });
			string spaceUsed = string.Concat(new object[] { StringEnrichment.Get().ToFlashIcon("space"), StringEnrichment.Get().ToFlashColored(string.Concat((size * weaponSlot.count).ToString("0.##"), "/", shipBlueprint.GetHullTotalSpace(null).ToString("0.##")), "color_ground_defenses") });
			string spaceLine = string.Concat(Localization.Get().GetText("FE_TOTAL_SPACE_USED"), " ", spaceUsed);
			list.Add(facingText);
			list.Add(damageLine);
			list.Add(costLine);
			list.Add(spaceLine);
			alternativeTooltipDatum.items = list;
		}
		else
		{
			UnityEngine.Debug.LogWarning("Invalid data for tooltip Ship Weapon");
		}
		return alternativeTooltipDatum;
	}

	/// <summary>
	/// Tooltip for a removed slot: extra[1] is the module key, and its name fills the removed text.
	/// </summary>
	private TooltipData GetTooltipEmptySlot(Backend.Fleets.ShipBlueprint blueprint, params object[] parameters)
	{
		TooltipData tooltipDatum = new TooltipData();
		if (parameters != null)
		{
			Backend.Fleets.ShipModule shipModule = SerializedData<Backend.Fleets.ShipModule>.Get(parameters[1] as string);
			tooltipDatum.PushLine(Localization.Format("FE_REMOVED", new object[] { shipModule.GetName() }), string.Empty);
		}
		else
		{
			UnityEngine.Debug.LogWarning("Invalid data for tooltip GetTacticalCombatSpeedStats");
		}
		return tooltipDatum;
	}

	/// <summary>
	/// Weapon popup card. extra[0] is a blueprint ID, optionally followed by an underscore suffix,
	/// extra[1] is the module key and extra[2] is a slot index (−1 means the first slot with that
	/// module).
	/// </summary>
	private TacticalTooltipData GetTooltipWeaponsPopup(params object[] parameters)
	{
		TacticalTooltipData tacticalTooltipDatum = new TacticalTooltipData();
		if (parameters != null)
		{
			string item = parameters[0] as string;
			// When the ID contains "_x", everything from its first underscore on is dropped, so
			// "42_x3" becomes "42" before parsing.
			if (item.Contains("_x"))
			{
				item = item.Remove(item.IndexOf("_"));
			}
			Backend.Fleets.ShipBlueprint object1 = Backend.Core.Client.GetUniverse().GetObject<Backend.Fleets.ShipBlueprint>(int.Parse(item));
			string str = parameters[1] as string;
			int slotIndex = int.Parse(parameters[2] as string);
			Backend.Fleets.ShipBlueprint shipBlueprint = object1;
			if (shipBlueprint == null)
			{
				UnityEngine.Debug.LogError("NULL blueprint!");
			}
			Backend.Fleets.ShipModule shipModule = SerializedData<Backend.Fleets.ShipModule>.Get(str);
			// Index −1 searches by module key. Any other index reads that slot, and an index out
			// of range gives null, which takes the no-slot branch.
			Backend.Fleets.WeaponSlot weaponSlot = (slotIndex == -1 ? shipBlueprint.weapons.Find((Backend.Fleets.WeaponSlot p) => p.module.key == shipModule.key) : shipBlueprint.weapons.ElementAtOrDefault<Backend.Fleets.WeaponSlot>(slotIndex));
			tacticalTooltipDatum.titleIcon = shipModule.GetTechTreeIcon();
			tacticalTooltipDatum.title = shipModule.GetName();
			tacticalTooltipDatum.description = shipModule.GetDescription();
			if (weaponSlot != null)
			{
				// Space details and richer stats are shown only in the ship blueprint editor view.
				bool currentStage = GameStage.Ref.CurrentStage is StageShipBlueprintView;
				tacticalTooltipDatum.items.AddRange(shipModule.GetTacticalStats(currentStage));
				tacticalTooltipDatum.modifiers = weaponSlot.enabledMods;
				// Facing is the slot's side for weapons that have a facing and 15 otherwise. Bombs
				// always get −1, which overrides both.
				if (shipModule.weaponType.hasFacing)
				{
					tacticalTooltipDatum.facing = (int)weaponSlot.facing;
				}
				else
				{
					tacticalTooltipDatum.facing = 15;
				}
				if (shipModule.subType == "shipmodulesubtype_bomb")
				{
					tacticalTooltipDatum.facing = -1;
				}
				string weaponCountText = (weaponSlot.count > 1 ? StringEnrichment.Format(StringEnrichment.Get().GetLoc("FE_WEAPONS"), weaponSlot.count) : StringEnrichment.Format(StringEnrichment.Get().GetLoc("FE_WEAPON"), weaponSlot.count));
				if (currentStage)
				{
					tacticalTooltipDatum.spaceInfo.Add(weaponCountText);
					tacticalTooltipDatum.spaceInfo.Add(shipBlueprint.GetSizeWithMods(weaponSlot).ToString());
					tacticalTooltipDatum.spaceInfo.Add(shipBlueprint.GetHullTotalSpace(shipBlueprint.owner).ToString());
				}
				tacticalTooltipDatum.weaponDescription = shipModule.GetWeaponTypeDescription();
			}
			else
			{
				// With no slot the module is described alone: an empty count entry, the module's
				// size for this hull, a cost line if positive, plain stats and no facing.
				string weaponCountText = string.Empty;
				if (GameStage.Ref.CurrentStage is StageShipBlueprintView)
				{
					tacticalTooltipDatum.spaceInfo.Add(weaponCountText);
					tacticalTooltipDatum.spaceInfo.Add(shipModule.GetSize(shipBlueprint.hull).ToString());
					tacticalTooltipDatum.spaceInfo.Add(shipBlueprint.GetHullTotalSpace(shipBlueprint.owner).ToString());
					if (shipModule.GetCost(shipBlueprint.hull) > 0)
					{
						tacticalTooltipDatum.items.Add(string.Concat(StringEnrichment.Get().ToFlashIcon("production"), " ", Localization.Get().GetText("FE_COST"), StringEnrichment.Get().ToFlashColored(shipModule.GetCost(shipBlueprint.hull).ToString(), "color_production")));
					}
				}
				tacticalTooltipDatum.items.AddRange(shipModule.GetTacticalStats(false));
				tacticalTooltipDatum.modifiers = new System.Collections.Generic.List<Backend.Fleets.ShipModuleModType>();
				tacticalTooltipDatum.facing = -1;
				tacticalTooltipDatum.weaponDescription = shipModule.GetWeaponTypeDescription();
			}
		}
		else
		{
			UnityEngine.Debug.LogWarning("Invalid data for tooltip Ship module");
		}
		return tacticalTooltipDatum;
	}

	/// <summary>
	/// Module card for a module on a ship. It uses the context blueprint, or the blueprint ID in
	/// extra[0]. extra[1] is the module key, extra[2] an optional slot index, and an optional
	/// extra[3] of "true" switches to the suggested upgrade.
	/// </summary>
	private TacticalTooltipData GetTooltipShipModuleOnShip(Backend.Fleets.ShipBlueprint blueprint = null, params object[] parameters)
	{
		TacticalTooltipData tacticalTooltipDatum = new TacticalTooltipData();
		if (parameters != null)
		{
			// The upgrade switch needs all of these: a fourth extra, a context blueprint and an
			// existing suggested upgrade. bool.Parse accepts "true" or "false" in any letter case
			// and throws on other text.
			if (parameters.ElementAtOrDefault<object>(3) != null && blueprint != null && blueprint.sugestedUpgrade != null && bool.Parse(parameters[3] as string))
			{
				blueprint = blueprint.sugestedUpgrade;
			}
			int slotIndex = -1;
			int blueprintId = int.Parse(parameters[0] as string);
			string item = parameters[1] as string;
			if (parameters.ElementAtOrDefault<object>(2) != null)
			{
				slotIndex = int.Parse(parameters[2] as string);
			}
			Backend.Fleets.ShipBlueprint shipBlueprint = blueprint;
			if (shipBlueprint == null)
			{
				shipBlueprint = Backend.Core.Client.GetUniverse().GetObject(blueprintId) as Backend.Fleets.ShipBlueprint;
			}
			if (shipBlueprint == null)
			{
				UnityEngine.Debug.LogError("NULL blueprint!");
			}
			Backend.Fleets.ShipModule shipModule1 = SerializedData<Backend.Fleets.ShipModule>.Get(item);
			Backend.Fleets.WeaponSlot weaponSlot = null;
			// Special-slot modules are never matched to a weapon slot, so they always take the
			// module-only branch.
			if (shipModule1.slot.key != "shipslot_special")
			{
				weaponSlot = (slotIndex != -1 ? shipBlueprint.weapons.ElementAtOrDefault<Backend.Fleets.WeaponSlot>(slotIndex) : shipBlueprint.weapons.Find((Backend.Fleets.WeaponSlot p) => p.module.key == shipModule1.key));
			}
			tacticalTooltipDatum.titleIcon = shipModule1.GetTechTreeIcon();
			tacticalTooltipDatum.title = shipModule1.GetName();
			tacticalTooltipDatum.description = shipModule1.GetDescription();
			if (weaponSlot != null)
			{
				bool currentStage = GameStage.Ref.CurrentStage is StageShipBlueprintView;
				tacticalTooltipDatum.items.AddRange(shipModule1.GetTacticalStats(currentStage, weaponSlot));
				tacticalTooltipDatum.modifiers = weaponSlot.enabledMods;
				if (shipModule1.weaponType.hasFacing)
				{
					tacticalTooltipDatum.facing = (int)weaponSlot.facing;
				}
				else
				{
					tacticalTooltipDatum.facing = 15;
				}
				if (shipModule1.subType == "shipmodulesubtype_bomb")
				{
					tacticalTooltipDatum.facing = -1;
				}
				string empty = (weaponSlot.count > 1 ? StringEnrichment.Format(StringEnrichment.Get().GetLoc("FE_WEAPONS"), weaponSlot.count) : StringEnrichment.Format(StringEnrichment.Get().GetLoc("FE_WEAPON"), weaponSlot.count));
				if (currentStage)
				{
					tacticalTooltipDatum.spaceInfo.Add(empty);
					tacticalTooltipDatum.spaceInfo.Add(shipBlueprint.GetSizeWithMods(weaponSlot).ToString("0.##"));
					tacticalTooltipDatum.spaceInfo.Add(shipBlueprint.GetHullTotalSpace(shipBlueprint.owner).ToString("0.##"));
				}
				tacticalTooltipDatum.weaponDescription = shipModule1.GetWeaponTypeDescription();
				// Range and the damage dissipation samples come from the slot, so any effects of
				// the slot's mods carry through.
				tacticalTooltipDatum.range = weaponSlot.Range;
				tacticalTooltipDatum.hasRangeDissipation = (!weaponSlot.WeaponType.rangeDissipation ? false : weaponSlot.WeaponType.rangeDecayFactor > 0);
				tacticalTooltipDatum.damageDissipation.Add(GetRangeFactor(weaponSlot.module, 0.33f));
				tacticalTooltipDatum.damageDissipation.Add(GetRangeFactor(weaponSlot.module, 0.66f));
				tacticalTooltipDatum.damageDissipation.Add(GetRangeFactor(weaponSlot.module, 1f));
			}
			else
			{
				string empty1 = string.Empty;
				if (GameStage.Ref.CurrentStage is StageShipBlueprintView)
				{
					tacticalTooltipDatum.spaceInfo.Add(empty1);
					tacticalTooltipDatum.spaceInfo.Add(shipModule1.GetSize(shipBlueprint.hull).ToString("0.##"));
					tacticalTooltipDatum.spaceInfo.Add(shipBlueprint.GetHullTotalSpace(shipBlueprint.owner).ToString("0.##"));
					if (shipModule1.GetCost(shipBlueprint.hull) > 0)
					{
						tacticalTooltipDatum.items.Add(string.Concat(StringEnrichment.Get().ToFlashIcon("production"), " ", Localization.Get().GetText("FE_COST"), StringEnrichment.Get().ToFlashColored(shipModule1.GetCost(shipBlueprint.hull).ToString(), "color_production")));
					}
				}
				tacticalTooltipDatum.items.AddRange(shipModule1.GetTacticalStats(false));
				tacticalTooltipDatum.modifiers = new System.Collections.Generic.List<Backend.Fleets.ShipModuleModType>();
				tacticalTooltipDatum.facing = -1;
				tacticalTooltipDatum.weaponDescription = shipModule1.GetWeaponTypeDescription();
				// A module without a weapon type gets range 0 and no dissipation samples.
				if (shipModule1.weaponType != null)
				{
					tacticalTooltipDatum.range = shipModule1.weaponType.weaponRange;
					tacticalTooltipDatum.hasRangeDissipation = (!shipModule1.weaponType.rangeDissipation ? false : shipModule1.weaponType.rangeDecayFactor > 0);
					tacticalTooltipDatum.damageDissipation.Add(GetRangeFactor(shipModule1, 0.33f));
					tacticalTooltipDatum.damageDissipation.Add(GetRangeFactor(shipModule1, 0.66f));
					tacticalTooltipDatum.damageDissipation.Add(GetRangeFactor(shipModule1, 1f));
				}
				else
				{
					tacticalTooltipDatum.range = 0;
				}
			}
		}
		else
		{
			UnityEngine.Debug.LogWarning("Invalid data for tooltip Ship module");
		}
		return tacticalTooltipDatum;
	}

	/// <summary>
	/// Module card for the editor's module list. extra[1] is a key looked up in the local player's
	/// known modules, and the context blueprint supplies the hull for cost and size.
	/// </summary>
	private AlternativeTooltipData GetTooltipShipModuleOnList(Backend.Fleets.ShipBlueprint blueprint, params object[] parameters)
	{
		AlternativeTooltipData alternativeTooltipDatum = new AlternativeTooltipData();
		if (parameters != null)
		{
			Backend.Civilizations.Civilization localPlayerCivilization = Backend.Core.Client.GetUniverse().GetLocalPlayerCivilization();
			string str = parameters[1] as string;
			Backend.Fleets.ShipBlueprint shipBlueprint = blueprint;
			Backend.Fleets.ShipModule shipModule = localPlayerCivilization.knownShipModules.Find((Backend.Fleets.ShipModule p) => p.key == str);
			System.Collections.Generic.List<string> list = new System.Collections.Generic.List<string>();
			alternativeTooltipDatum.title = shipModule.GetName();
			alternativeTooltipDatum.icon = shipModule.icon;
			alternativeTooltipDatum.description = shipModule.GetDescription();
			if (shipModule.GetCost(shipBlueprint.hull) > 0)
			{
				list.Add(string.Concat(Localization.Get().GetText("FE_COST"), " ", StringEnrichment.Get().ToFlashIcon("production"), StringEnrichment.Get().ToFlashColored(shipModule.GetCost(shipBlueprint.hull).ToString(), "color_production")));
			}
			if (shipModule.GetSize(shipBlueprint.hull) > 0)
			{
				string flashColored = StringEnrichment.Get().ToFlashIcon("space") + shipModule.GetSize(shipBlueprint.hull);
				list.Add(Localization.Get().GetText("FE_SIZE_DOTS") + " " + flashColored);
			}
			list.AddRange(shipModule.GetTacticalStats(false));
			alternativeTooltipDatum.items = list;
		}
		else
		{
			UnityEngine.Debug.LogWarning("Invalid data for tooltip Ship module");
		}
		return alternativeTooltipDatum;
	}

	/// <summary>
	/// Module card using the local player's known blueprints and modules. extra[0] is the module
	/// key and extra[1] the blueprint ID. Cost is shown in credits and space as module size over
	/// hull space.
	/// </summary>
	private AlternativeTooltipData GetTooltipShipModule(params object[] parameters)
	{
		AlternativeTooltipData alternativeTooltipDatum = new AlternativeTooltipData();
		if (parameters != null)
		{
			Backend.Civilizations.Civilization localPlayerCivilization = Backend.Core.Client.GetUniverse().GetLocalPlayerCivilization();
			string str = parameters[0] as string;
			int blueprintId = int.Parse(parameters[1] as string);
			System.Collections.Generic.List<Backend.Fleets.ShipBlueprint> shipBlueprints = localPlayerCivilization.knownBlueprints;
			Backend.Fleets.ShipBlueprint shipBlueprint = shipBlueprints.Find((Backend.Fleets.ShipBlueprint p) => p.ID == blueprintId);
			System.Collections.Generic.List<Backend.Fleets.ShipModule> shipModules = localPlayerCivilization.knownShipModules;
			Backend.Fleets.ShipModule shipModule = shipModules.Find((Backend.Fleets.ShipModule p) => p.key == str);
			System.Collections.Generic.List<string> list = new System.Collections.Generic.List<string>();
			alternativeTooltipDatum.title = shipModule.GetName();
			alternativeTooltipDatum.icon = shipModule.icon;
			alternativeTooltipDatum.description = shipModule.GetDescription();
			if (shipModule.GetCost(shipBlueprint.hull) > 0)
			{
				list.Add(string.Concat(Localization.Get().GetText("FE_TOTAL_COST"), " ", StringEnrichment.Get().ToFlashIcon("credits"), StringEnrichment.Get().ToFlashColored(shipModule.GetCost(shipBlueprint.hull).ToString(), "color_credits")));
			}
			if (shipModule.GetSize(shipBlueprint.hull) > 0)
			{
				string spaceUsed = StringEnrichment.Get().ToFlashIcon("space") + StringEnrichment.Get().ToFlashColored(string.Concat(shipModule.GetSize(shipBlueprint.hull).ToString("0.##"), "/", shipBlueprint.GetHullTotalSpace(null).ToString("0.##")), "color_ground_defenses");
				list.Add(string.Concat(Localization.Get().GetText("FE_TOTAL_SPACE_USED"), " ", spaceUsed));
			}
			list.AddRange(shipModule.GetTacticalStats(false));
			alternativeTooltipDatum.items = list;
		}
		else
		{
			UnityEngine.Debug.LogWarning("Invalid data for tooltip Ship module");
		}
		return alternativeTooltipDatum;
	}

	/// <summary>
	/// Card for one weapon mod type: name, description and stats, with no modifiers and no facing.
	/// </summary>
	private TacticalTooltipData GetTooltipWeaponModifier(params object[] parameters)
	{
		TacticalTooltipData tacticalTooltipDatum = new TacticalTooltipData();
		if (parameters != null)
		{
			Backend.Fleets.ShipModuleModType shipModuleModType = SerializedData<Backend.Fleets.ShipModuleModType>.Get(parameters[0] as string);
			tacticalTooltipDatum.title = shipModuleModType.GetName();
			tacticalTooltipDatum.description = shipModuleModType.GetDescription();
			tacticalTooltipDatum.items.AddRange(shipModuleModType.GetStats());
			tacticalTooltipDatum.modifiers = new System.Collections.Generic.List<Backend.Fleets.ShipModuleModType>();
			tacticalTooltipDatum.facing = -1;
			tacticalTooltipDatum.titleIcon = shipModuleModType.GetIcon();
		}
		else
		{
			UnityEngine.Debug.LogWarning("Invalid data for tooltip Ship module");
		}
		return tacticalTooltipDatum;
	}

	/// <summary>
	/// Module info card built from the module key in extra[0]: icon, upper-case name, plain stats
	/// and description.
	/// </summary>
	private AlternativeTooltipData GetShipModuleTooltip(params object[] parameters)
	{
		AlternativeTooltipData alternativeTooltipDatum = new AlternativeTooltipData();
		if (parameters != null)
		{
			Backend.Fleets.ShipModule module = SerializedData<Backend.Fleets.ShipModule>.Get(parameters[0] as string);
			alternativeTooltipDatum.titleIcon = module.GetIcon();
			alternativeTooltipDatum.title = module.GetName().ToUpper();
			alternativeTooltipDatum.items = module.GetTacticalStats(false);
			alternativeTooltipDatum.description = module.GetDescription();
		}
		return alternativeTooltipDatum;
	}

	/// <summary>
	/// Compact weapon card with upper-case name, short description and plain stats.
	/// </summary>
	private AlternativeTooltipData GetTacticalWeaponStats(params object[] parameters)
	{
		AlternativeTooltipData alternativeTooltipDatum = new AlternativeTooltipData();
		if (parameters != null)
		{
			Backend.Fleets.ShipModule module = SerializedData<Backend.Fleets.ShipModule>.Get(parameters[0] as string);
			alternativeTooltipDatum.title = module.GetName().ToUpper();
			alternativeTooltipDatum.description = module.GetShortDescription();
			alternativeTooltipDatum.items = module.GetTacticalStats(false);
		}
		return alternativeTooltipDatum;
	}

	/// <summary>
	/// Card for a tactical ship's special or weapon button. extra[0] is the module key and extra[1]
	/// the button index. A TacticalShip may be passed as the last extra.
	/// </summary>
	private AlternativeTooltipData GetTacticalSpecialStats(Backend.Fleets.ShipBlueprint blueprint, params object[] parameters)
	{
		AlternativeTooltipData alternativeTooltipDatum = new AlternativeTooltipData();
		if (parameters != null)
		{
			Backend.Tactical.TacticalShip tacticalShip = parameters.LastOrDefault<object>() as Backend.Tactical.TacticalShip;
			Backend.Fleets.ShipModule module = SerializedData<Backend.Fleets.ShipModule>.Get(parameters[0] as string);
			int buttonIndex = int.Parse(parameters[1].ToString());
			GameInput.TacticalActions sPECIAL1 = GameInput.TacticalActions.NONE;
			// Button indexes 0 to 7 map to special actions 1 to 8. Any other index leaves NONE.
			if (buttonIndex == 0)
			{
				sPECIAL1 = GameInput.TacticalActions.SPECIAL_1;
			}
			if (buttonIndex == 1)
			{
				sPECIAL1 = GameInput.TacticalActions.SPECIAL_2;
			}
			if (buttonIndex == 2)
			{
				sPECIAL1 = GameInput.TacticalActions.SPECIAL_3;
			}
			if (buttonIndex == 3)
			{
				sPECIAL1 = GameInput.TacticalActions.SPECIAL_4;
			}
			if (buttonIndex == 4)
			{
				sPECIAL1 = GameInput.TacticalActions.SPECIAL_5;
			}
			if (buttonIndex == 5)
			{
				sPECIAL1 = GameInput.TacticalActions.SPECIAL_6;
			}
			if (buttonIndex == 6)
			{
				sPECIAL1 = GameInput.TacticalActions.SPECIAL_7;
			}
			if (buttonIndex == 7)
			{
				sPECIAL1 = GameInput.TacticalActions.SPECIAL_8;
			}
			alternativeTooltipDatum.titleIcon = module.GetTechTreeIcon();
			alternativeTooltipDatum.title = module.GetName().ToUpper();
			// Only special-slot modules show their bound key in the title.
			if (module.slot.key == "shipslot_special")
			{
				alternativeTooltipDatum.title = string.Concat(alternativeTooltipDatum.title, "    (", GameInput.Get().GetKeyForAction(sPECIAL1), ")");
			}
			alternativeTooltipDatum.description = module.GetShortDescription();
            string str;
            if (module.slot.key != "shipslot_weapon")
            {
                alternativeTooltipDatum.items.AddRange(module.GetTacticalStats(false));
            }
            else
            {
                // Weapon-slot modules describe the live weapon state at index extra[1]. That extra
                // must be a string, since it is cast directly.
                Backend.Tactical.TacticalShip.WeaponState weaponState = tacticalShip.weapons[int.Parse((string)parameters[1])];
                string empty = string.Empty;
                System.Collections.Generic.List<string> strs = new System.Collections.Generic.List<string>();
                Backend.Fleets.ShipModule module1 = weaponState.Module;
                foreach (Backend.Fleets.ShipModuleModType enabledMod in weaponState.weaponSlot.enabledMods)
                {
                    strs.Add(enabledMod.GetShortHand());
                }
                // Mod shorthands are joined with ", " and no trailing comma, so "AP" and "HV" give
                // "AP, HV".
                for (int i = 0; i < strs.Count; i++)
                {
                    if (i + 1 != strs.Count)
                    {
                        empty = string.Concat(new object[] { empty, strs[i], ", " });
                    }
                    else
                    {
                        empty = string.Concat(empty, strs[i]);
                    }
                }
                str = "TOOLTIP_STAT_LINKS_modifiers";
                if (Localization.Get().HasKey(str) && empty != string.Empty)
                {
                    alternativeTooltipDatum.items.Add(StringEnrichment.Get().ParseAlternative(Localization.Get().GetText(str), empty));
                }
                alternativeTooltipDatum.items.AddRange(weaponState.GetTacticalStats());
            }
            // The autocast hint is added only when no ship was passed or the ship belongs to the
            // local civilization.
            if (tacticalShip != null && tacticalShip.owner.ID != Backend.Core.Client.GetLocalCivilizationID())
            {
                return alternativeTooltipDatum;
            }
            str = "ID_CLICK_TO_AUTOCAST";
            // Passive modules never get the autocast hint.
            if (Localization.Get().HasKey(str) && !module.isPassive)
            {
                alternativeTooltipDatum.autocast = Localization.Get().GetText(str);
            }
        }
		return alternativeTooltipDatum;
	}

	/// <summary>
	/// Card for one weapon of a ship on the battlefield. extra[0] is the ship ID, read from the
	/// server universe's battlefield, and extra[1] the weapon index as a string. It shows mods and
	/// the live weapon stats.
	/// </summary>
	private AlternativeTooltipData GetTacticalWeaponStateStats(params object[] parameters)
	{
		AlternativeTooltipData alternativeTooltipDatum = new AlternativeTooltipData();
		if (parameters != null)
		{
			int shipId = int.Parse(parameters[0].ToString());
			string empty = string.Empty;
			System.Collections.Generic.List<string> strs = new System.Collections.Generic.List<string>();
			Backend.Tactical.TacticalShip battlefield = Backend.Core.Server.GetUniverse().battlefield.GetObject<Backend.Tactical.TacticalShip>(shipId);
			Backend.Tactical.TacticalShip.WeaponState item = battlefield.weapons[int.Parse((string)parameters[1])];
			Backend.Fleets.ShipModule module = item.Module;
			alternativeTooltipDatum.titleIcon = module.GetIcon();
			alternativeTooltipDatum.title = module.GetName().ToUpper();
			alternativeTooltipDatum.description = module.GetShortDescription();
			foreach (Backend.Fleets.ShipModuleModType enabledMod in item.weaponSlot.enabledMods)
			{
				strs.Add(enabledMod.GetShortHand());
			}
			for (int i = 0; i < strs.Count; i++)
			{
				if (i + 1 != strs.Count)
				{
					empty = string.Concat(new object[] { empty, strs[i], ", " });
				}
				else
				{
					empty = string.Concat(empty, strs[i]);
				}
			}
			string modifiersKey = "TOOLTIP_STAT_LINKS_modifiers";
			if (Localization.Get().HasKey(modifiersKey) && empty != string.Empty)
			{
				alternativeTooltipDatum.items.Add(StringEnrichment.Get().ParseAlternative(Localization.Get().GetText(modifiersKey), empty));
			}
			alternativeTooltipDatum.items.AddRange(item.GetTacticalStats());
		}
		return alternativeTooltipDatum;
	}

	/// <summary>
	/// Combat speed tooltip for the blueprint ID in extra[0]: final combat speed, the hull's base
	/// drive velocity, and the engine impulse factor when an engine is fitted.
	/// </summary>
	private TooltipData GetTacticalCombatSpeedStats(params object[] parameters)
	{
		TooltipData tooltipDatum = new TooltipData();
		if (parameters != null)
		{
			int blueprintId = int.Parse(parameters[0].ToString());
			Backend.Fleets.ShipBlueprint object1 = Backend.Core.Client.GetUniverse().GetObject<Backend.Fleets.ShipBlueprint>(blueprintId);
			string str = "TOOLTIP_STAT_LINKS_combatSpeed";
			if (Localization.Get().HasKey(str))
			{
				tooltipDatum.PushLine(StringEnrichment.Get().ParseAlternative(Localization.Get().GetText(str), object1.GetCombatSpeed().ToString("0.##")), string.Empty);
			}
			str = "TOOLTIP_STAT_LINKS_baseDriveVelocity";
			if (Localization.Get().HasKey(str))
			{
				tooltipDatum.PushLine(StringEnrichment.Get().ParseAlternative(Localization.Get().GetText(str), object1.hull.baseDriveVelocity.ToString()), string.Empty);
			}
			str = "TOOLTIP_STAT_LINKS_impulseFactor";
			if (Localization.Get().HasKey(str) && object1.engine != null)
			{
				tooltipDatum.PushLine(StringEnrichment.Get().ParseAlternative(Localization.Get().GetText(str), object1.engine.impulseFactor.ToString()), string.Empty);
			}
		}
		else
		{
			UnityEngine.Debug.LogWarning("Invalid data for tooltip GetTacticalCombatSpeedStats");
		}
		return tooltipDatum;
	}

	/// <summary>
	/// Attack rating breakdown. It adds up energy, missile, torpedo and special DPS from the
	/// design's weapons and fighters, turns them into values through the blueprint, and shows each
	/// non-zero value with the bonus damage and the overall rating.
	/// </summary>
	private TooltipData GetTacticalAttackRatingStats(Backend.Fleets.ShipBlueprint bp = null)
	{
		TooltipData tooltipDatum = new TooltipData();
		float energyDps = 0f;
		float missileDps = 0f;
		float torpedoDps = 0f;
		float semiGuidedHitChance = 0f;
		float plainHitChance = 0f;
		float energyValue = 0f;
		float specialsDps = 0f;
		float missileValue = 0f;
		float torpedoValue = 0f;
		float energyDamageMultiplier = 1f;
		// A high-energy focus special raises energy damage by its bonus: a 0.25 bonus gives a
		// multiplier of 1.25 for lasers and beams.
		Backend.Fleets.ShipModule shipModule = bp.specials.Find((Backend.Fleets.ShipModule s) => s.key == "shipmodule_highenergy_focus");
		if (shipModule != null)
		{
			energyDamageMultiplier = energyDamageMultiplier + shipModule.bonusEnergyDamage;
		}
		System.Collections.Generic.List<Backend.Fleets.WeaponSlot> laser = bp.GetLasers();
		// Point-defense lasers are left out. Every other laser and beam adds DPS × facing
		// efficiency × the energy multiplier.
		foreach (Backend.Fleets.WeaponSlot weaponSlot in laser.FindAll((Backend.Fleets.WeaponSlot p) => !p.IsPointDefense()))
		{
			energyDps = energyDps + weaponSlot.DPS * weaponSlot.GetFacingEfficiency() * energyDamageMultiplier;
		}
		foreach (Backend.Fleets.WeaponSlot weaponSlot2 in bp.GetBeams())
		{
			energyDps = energyDps + weaponSlot2.DPS * weaponSlot2.GetFacingEfficiency() * energyDamageMultiplier;
		}
		foreach (Backend.Fleets.WeaponSlot fighter in bp.GetAllFighters())
		{
			Backend.Fleets.WeaponSlot item = fighter;
			// Each fighter slot uses the first non-obsolete base blueprint of the owner, other
			// than the repair drone, whose hull squadron matches the fighter type.
			Backend.Fleets.ShipBlueprint shipBlueprint = bp.owner.availableBaseBlueprints.Find((Backend.Fleets.ShipBlueprint bpp) => !bpp.IsObsolete() && bpp.template.key != Backend.Fleets.ShipBlueprintTemplate.REPAIR_DRONE && bpp.hull.fighterSquadron == item.WeaponType.GetFighterType());
			foreach (Backend.Fleets.WeaponSlot weapon in shipBlueprint.weapons)
			{
				if (weapon.module.subType == "shipmodulesubtype_cannon" || weapon.module.subType == "shipmodulesubtype_beam")
				{
					// Fighter weapons count per drone and per slot: DPS 2 with 3 drones per group
					// in 2 slots adds 12.
					energyDps += weapon.DPS * item.WeaponType.dronesPerGroup * item.count;
				}
				if (weapon.module.subType == "shipmodulesubtype_missile" || weapon.module.subType == "shipmodulesubtype_bomb")
				{
					missileDps += weapon.DPS * item.WeaponType.dronesPerGroup * item.count;
				}
			}
		}
		foreach (Backend.Fleets.WeaponSlot missile in bp.GetMissiles())
		{
			missileDps = missileDps + missile.DPS * missile.GetFacingEfficiency();
		}
		foreach (Backend.Fleets.WeaponSlot torpedo in bp.GetTorpedoes())
		{
			// Torpedo hit chances add up per slot: semi-guided slots add the semi-guided dummy
			// chance and others the plain one.
			if (torpedo.enabledMods.FindAll((Backend.Fleets.ShipModuleModType p) => p.isSemiGuided).Count > 0)
			{
				semiGuidedHitChance = semiGuidedHitChance + Backend.Fleets.ShipBlueprint.SHIP_DUMMY_TORPEDO_HIT_CHANCE_SG;
			}
			else
			{
				plainHitChance = plainHitChance + Backend.Fleets.ShipBlueprint.SHIP_DUMMY_TORPEDO_HIT_CHANCE;
			}
			torpedoDps = torpedoDps + torpedo.DPS * torpedo.GetFacingEfficiency();
		}
		foreach (Backend.Fleets.ShipModule special in bp.specials)
		{
			// Only specials whose weapon class is TacticalPulsar or TacticalPlasmaWeb count. Each
			// gets a temporary slot so CalculateFactors can work out its DPS.
			if (special.weaponType == null || special.weaponType.className == null || (!special.weaponType.className.Equals("TacticalPulsar") && !special.weaponType.className.Equals("TacticalPlasmaWeb")))
			{
				continue;
			}
			Backend.Fleets.WeaponSlot weaponSlot1 = new Backend.Fleets.WeaponSlot();
			weaponSlot1.module = special;
			weaponSlot1.CalculateFactors();
			specialsDps = specialsDps + weaponSlot1.DPS;
		}
		energyValue = bp.GetEnergyWeaponValue(energyDps);
		missileValue = bp.GetMissileValue(missileDps);
		if (bp.GetTorpedoes().Count > 0)
		{
			torpedoValue = bp.GetTorpedoeValue(torpedoDps, plainHitChance, semiGuidedHitChance);
		}
		string str = "ATT_RATING";
		if (Localization.Get().HasKey(str))
		{
			tooltipDatum.PushLine(Localization.Get().GetText(str), string.Empty);
		}
		tooltipDatum.PushLine(string.Empty, string.Empty);
		str = "TOOLTIP_STAT_LINKS_energyWeaponsvalue";
		// The line is gated on the energy value but shows the raw energy DPS, while the missile
		// and torpedo lines show their values.
		if (Localization.Get().HasKey(str) && energyValue != 0)
		{
			tooltipDatum.PushLine(StringEnrichment.Get().ParseAlternative(Localization.Get().GetText(str), energyDps.ToString("0.##")), string.Empty);
		}
		str = "TOOLTIP_STAT_LINKS_missilesvalue";
		if (Localization.Get().HasKey(str) && missileValue != 0)
		{
			tooltipDatum.PushLine(StringEnrichment.Get().ParseAlternative(Localization.Get().GetText(str), missileValue.ToString("0.##")), string.Empty);
		}
		str = "TOOLTIP_STAT_LINKS_torpedoesvalue";
		if (Localization.Get().HasKey(str) && torpedoValue != 0)
		{
			tooltipDatum.PushLine(StringEnrichment.Get().ParseAlternative(Localization.Get().GetText(str), torpedoValue.ToString("0.##")), string.Empty);
		}
		str = "TOOLTIP_STAT_LINKS_specialsDPS";
		if (Localization.Get().HasKey(str) && specialsDps != 0)
		{
			tooltipDatum.PushLine(StringEnrichment.Get().ParseAlternative(Localization.Get().GetText(str), specialsDps.ToString("0.##")), string.Empty);
		}
		str = "TOOLTIP_STAT_LINKS_bonusdamage";
		if (Localization.Get().HasKey(str) && bp.GetDamageBonus() != 0)
		{
			// Bonus damage is scaled by average armor penetration over the dummy resilience, with
			// ARMOR_PENETRATION_LOWER_CAP as the floor.
			tooltipDatum.PushLine(StringEnrichment.Get().ParseAlternative(Localization.Get().GetText(str), (bp.GetDamageBonus() * System.Math.Max(Backend.Tactical.TacticalShip.ARMOR_PENETRATION_LOWER_CAP, bp.GetAverageArmorPenetration() / Backend.Fleets.ShipBlueprint.SHIP_DUMMY_RESILIENCE)).ToString("0.##")), string.Empty);
		}
		tooltipDatum.PushLine(string.Empty, string.Empty);
		str = "TOOLTIP_STAT_LINKS_attackrating";
		if (Localization.Get().HasKey(str) && bp.GetAttackRating(null, null) != 0f)
		{
			tooltipDatum.PushLine(StringEnrichment.Get().ParseAlternative(Localization.Get().GetText(str), bp.GetAttackRating(null, null).ToString("0.##")), string.Empty);
		}
		return tooltipDatum;
	}

	/// <summary>
	/// Defense rating breakdown. It returns null for a design without armor, which GetTooltip
	/// passes on. It shows hull and shield strength, the point-defense bonus and the scaled rating.
	/// </summary>
	private TooltipData GetTacticalDefenseRatingStats(Backend.Fleets.ShipBlueprint bp = null)
	{
		TooltipData tooltipDatum = new TooltipData();
		if (bp.armor == null)
		{
			return null;
		}
		float defenseRating = 0f;
		float scaledDefenseRating = 0f;
		float shieldStrength = 0f;
		float pointDefenseBonus = 0f;
		// Hull strength is total hull ÷ max(cap, dummy penetration ÷ resilience). Hull 100 with a
		// ratio of 0.5 gives 200, as long as the cap is below 0.5.
		float hullStrength = bp.GetTotalHull() * (1f / System.Math.Max(Backend.Tactical.TacticalShip.ARMOR_PENETRATION_LOWER_CAP, Backend.Fleets.ShipBlueprint.SHIP_DUMMY_ARMOR_PENETRATION / bp.GetArmorResilience()));
		if (bp.shield != null)
		{
			// Shield strength is scaled by how far its damage reduction is from the mean. Equal to
			// the mean leaves it unchanged, and above the mean raises it by
			// SHIELD_ABSORPTION_FACTOR × the relative gap.
			shieldStrength = bp.GetShieldStrength() * (1f + (Backend.Fleets.ShipBlueprint.SHIELD_ABSORPTION_FACTOR * ((bp.GetShieldDamageReduction() - Backend.Fleets.ShipBlueprint.SHIELD_MEAN_VALUE) / Backend.Fleets.ShipBlueprint.SHIELD_MEAN_VALUE)));
		}
		float totalStrength = hullStrength * 1.1f + shieldStrength;
		pointDefenseBonus = bp.GetPointDefenseEffectiveness(Backend.Fleets.ShipBlueprint.SHIP_DUMMY_MISSILE_BEAM_DEFENSE, Backend.Fleets.ShipBlueprint.SHIP_DUMMY_MISSILE_HP) * Backend.Fleets.ShipBlueprint.SHIP_DUMMY_AVERAGE_MISSILE * Backend.Fleets.ShipBlueprint.SHIP_DUMMY_MISSILE_ROUNDS;
		// Combined strength is divided by each hit chance, with 0.01 as the floor, then weighted
		// 0.5 for beams and 0.25 for missiles, and the point-defense bonus is added. A total of
		// 100 against chances 0.5 and 0.25 gives 100 + 100 = 200.
		defenseRating = (((totalStrength) * (float)(1 / System.Math.Max(bp.GetEnergyWeaponChanceToHit(Backend.Fleets.ShipBlueprint.SHIP_DUMMY_BEAM_ATTACK, bp.GetBeamDefense()), 0.01f))) * 0.5f + ((totalStrength) * (float)(1 / System.Math.Max(bp.GetMissileWeaponChanceToHit(Backend.Fleets.ShipBlueprint.SHIP_DUMMY_MISSILE_ATTACK, bp.GetMissileDefense()), 0.01f))) * 0.25f) + pointDefenseBonus;
		scaledDefenseRating = defenseRating * Backend.Fleets.ShipBlueprint.DEFENSE_RATING_SCALE;
		// A positive rating below 1 after scaling is raised to 1, so a weak but non-zero defense
		// never displays as 0.
		if (scaledDefenseRating > 0f && scaledDefenseRating < 1f)
		{
			scaledDefenseRating = 1f;
		}
		string str = "DEF_RATING";
		if (Localization.Get().HasKey(str))
		{
			tooltipDatum.PushLine(Localization.Get().GetText(str), string.Empty);
		}
		tooltipDatum.PushLine(string.Empty, string.Empty);
		str = "TOOLTIP_STAT_LINKS_hullStrength";
		if (Localization.Get().HasKey(str) && hullStrength != 0)
		{
			tooltipDatum.PushLine(StringEnrichment.Get().ParseAlternative(Localization.Get().GetText(str), hullStrength.ToString("0.##")), string.Empty);
		}
		str = "TOOLTIP_STAT_LINKS_shieldStrength";
		if (Localization.Get().HasKey(str) && shieldStrength != 0)
		{
			tooltipDatum.PushLine(StringEnrichment.Get().ParseAlternative(Localization.Get().GetText(str), shieldStrength.ToString("0.##")), string.Empty);
		}
		str = "TOOLTIP_STAT_LINKS_bonusdefense";
		if (Localization.Get().HasKey(str) && pointDefenseBonus != 0)
		{
			tooltipDatum.PushLine(StringEnrichment.Get().ParseAlternative(Localization.Get().GetText(str), pointDefenseBonus.ToString("0.##")), string.Empty);
		}
		tooltipDatum.PushLine(string.Empty, string.Empty);
		str = "TOOLTIP_STAT_LINKS_defenserating";
		if (Localization.Get().HasKey(str) && defenseRating != 0)
		{
			// The gate tests the unscaled rating, while the line shows the scaled and floored
			// value.
			tooltipDatum.PushLine(StringEnrichment.Get().ParseAlternative(Localization.Get().GetText(str), scaledDefenseRating.ToString("0.##")), string.Empty);
		}
		return tooltipDatum;
	}

	/// <summary>
	/// Profile tooltip: extra[0] names the profile, and the keys "FE_" + name and "FE_" + name +
	/// "_DESC" give title and description. For example, "X" reads FE_X and FE_X_DESC.
	/// </summary>
	private TooltipData GetProfileTooltip(params object[] parameters)
	{
		TooltipData tooltipDatum = new TooltipData();
		if (parameters != null)
		{
			string item = parameters[0] as string;
			string str = string.Concat("FE_", item);
			tooltipDatum.PushLine(Localization.Get().GetText(str), string.Empty);
			str = string.Concat("FE_", item, "_DESC");
			tooltipDatum.PushLine(Localization.Get().GetText(str), string.Empty);
		}
		return tooltipDatum;
	}

	/// <summary>
	/// Formation tooltip for the formation key in extra[0]: a title with its hotkey, then the
	/// formation's stats. The automatic formation shows its description instead, and an
	/// unrecognized key gives an empty tooltip.
	/// </summary>
	private TooltipData GetFormationTooltip(params object[] parameters)
	{
		TooltipData tooltipDatum = new TooltipData();
		if (parameters != null)
		{
			Backend.Fleets.TacticalFormationType tacticalFormationType = SerializedData<Backend.Fleets.TacticalFormationType>.Get(parameters[0] as string);
			if (tacticalFormationType.key == "formation_circle")
			{
				tooltipDatum.PushLine(string.Concat(Localization.Get().GetText("ID_FORMATION_CIRCLE"), "     (", GameInput.Get().GetKeyForAction(GameInput.TacticalActions.FORMATION_1), ")"), string.Empty);
				foreach (string stat in tacticalFormationType.GetStats())
				{
					tooltipDatum.PushLine(stat, string.Empty);
				}
			}
			else if (tacticalFormationType.key == "formation_square")
			{
				tooltipDatum.PushLine(string.Concat(Localization.Get().GetText("ID_FORMATION_SQUARE"), "     (", GameInput.Get().GetKeyForAction(GameInput.TacticalActions.FORMATION_2), ")"), string.Empty);
				foreach (string stat in tacticalFormationType.GetStats())
				{
					tooltipDatum.PushLine(stat, string.Empty);
				}
			}
			else if (tacticalFormationType.key == "formation_arrow")
			{
				tooltipDatum.PushLine(string.Concat(Localization.Get().GetText("ID_FORMATION_ARROW"), "     (", GameInput.Get().GetKeyForAction(GameInput.TacticalActions.FORMATION_3), ")"), string.Empty);
				foreach (string stat1 in tacticalFormationType.GetStats())
				{
					tooltipDatum.PushLine(stat1, string.Empty);
				}
			}
			else if (tacticalFormationType.key == "formation_line")
			{
				tooltipDatum.PushLine(string.Concat(Localization.Get().GetText("ID_FORMATION_LINE"), "     (", GameInput.Get().GetKeyForAction(GameInput.TacticalActions.FORMATION_4), ")"), string.Empty);
				foreach (string stat in tacticalFormationType.GetStats())
				{
					tooltipDatum.PushLine(stat, string.Empty);
				}
			}
			else if (tacticalFormationType.key == "formation_automatic")
			{
				tooltipDatum.PushLine(string.Concat(Localization.Get().GetText("ID_FORMATION_AUTOMATIC"), "     (", GameInput.Get().GetKeyForAction(GameInput.TacticalActions.FORMATION_AUTOMATIC), ")"), string.Empty);
				tooltipDatum.PushLine(Localization.Get().GetText(tacticalFormationType.description), string.Empty);
			}
		}
		return tooltipDatum;
	}

	/// <summary>
	/// Shield tooltip for the blueprint ID in extra[0]. It returns null without a shield and lists
	/// strength, multiplier, absorption and bonuses from multiphased or hard shield specials.
	/// </summary>
	private TooltipData GetTacticalShieldStats(params object[] parameters)
	{
		TooltipData tooltipDatum = new TooltipData();
		if (parameters != null)
		{
			int blueprintId = int.Parse(parameters[0].ToString());
			Backend.Fleets.ShipBlueprint object1 = Backend.Core.Client.GetUniverse().GetObject<Backend.Fleets.ShipBlueprint>(blueprintId);
			if (object1.shield == null)
			{
				return null;
			}
			string str = "TOOLTIP_STAT_LINKS_shieldStrength";
			if (Localization.Get().HasKey(str))
			{
				tooltipDatum.PushLine(StringEnrichment.Get().ParseAlternative(Localization.Get().GetText(str), object1.GetShieldStrength().ToString()), string.Empty);
			}
			str = "TOOLTIP_STAT_LINKS_shieldStrengthMultiplier";
			if (Localization.Get().HasKey(str))
			{
				tooltipDatum.PushLine(StringEnrichment.Get().ParseAlternative(Localization.Get().GetText(str), object1.shield.shieldStrengthMultiplier.ToString()), string.Empty);
			}
			str = "TOOLTIP_STAT_LINKS_shieldStrengthBonus";
			if (Localization.Get().HasKey(str) && object1.HasSpecialModule("shipmodule_multiphased_shield"))
			{
				tooltipDatum.PushLine(StringEnrichment.Get().ParseAlternative(Localization.Get().GetText(str), SerializedData<Backend.Fleets.ShipModule>.Get("shipmodule_multiphased_shield").hullPointsMultiplier.ToString()), string.Empty);
			}
			str = "TOOLTIP_STAT_LINKS_shieldDamageAbsorption";
			if (Localization.Get().HasKey(str))
			{
				tooltipDatum.PushLine(StringEnrichment.Get().ParseAlternative(Localization.Get().GetText(str), object1.shield.shieldDamageAbsorption.ToString()), string.Empty);
			}
			str = "TOOLTIP_STAT_LINKS_bonusAbsorptionRate";
			if (Localization.Get().HasKey(str) && object1.HasSpecialModule("shipmodule_hard_shield"))
			{
				tooltipDatum.PushLine(StringEnrichment.Get().ParseAlternative(Localization.Get().GetText(str), SerializedData<Backend.Fleets.ShipModule>.Get("shipmodule_hard_shield").bonusAbsorptionRate.ToString()), string.Empty);
			}
		}
		else
		{
			UnityEngine.Debug.LogWarning("Invalid data for tooltip GetTacticalShieldStats");
		}
		return tooltipDatum;
	}

	/// <summary>
	/// This and the hotkey builders that follow add their localized label followed by the bound key
	/// in parentheses, and stay empty when the key is not localized.
	/// </summary>
	private TooltipData GetPlayTooltip()
	{
		TooltipData tooltipDatum = new TooltipData();
		string item = "ID_PAUSE_PLAY";
		if (Localization.Get().HasKey(item))
		{
			tooltipDatum.PushLine(string.Concat(Localization.Get().GetText(item), "     (", GameInput.Get().GetKeyForAction(GameInput.TacticalActions.PAUSE), ")"), string.Empty);
		}
		return tooltipDatum;
	}

	private TooltipData GetSlowTooltip()
	{
		TooltipData tooltipDatum = new TooltipData();
		string item = "ID_SLOW";
		if (Localization.Get().HasKey(item))
		{
			tooltipDatum.PushLine(string.Concat(Localization.Get().GetText(item), "     (", GameInput.Get().GetKeyForAction(GameInput.TacticalActions.SLOW_DOWN), ")"), string.Empty);
		}
		return tooltipDatum;
	}

	private TooltipData GetFastTooltip()
	{
		TooltipData tooltipDatum = new TooltipData();
		string item = "ID_FAST";
		if (Localization.Get().HasKey(item))
		{
			tooltipDatum.PushLine(string.Concat(Localization.Get().GetText(item), "     (", GameInput.Get().GetKeyForAction(GameInput.TacticalActions.SPEED_UP), ")"), string.Empty);
		}
		return tooltipDatum;
	}

	private TooltipData GetCameraTooltip()
	{
		TooltipData tooltipDatum = new TooltipData();
		string item = "ID_CAMERA";
		if (Localization.Get().HasKey(item))
		{
			tooltipDatum.PushLine(string.Concat(Localization.Get().GetText(item), "     (", GameInput.Get().GetKeyForAction(GameInput.TacticalActions.CHANGE_CAMERA), ")"), string.Empty);
		}
		return tooltipDatum;
	}

	private TooltipData GetMatchSpeedTooltip()
	{
		TooltipData tooltipDatum = new TooltipData();
		string item = "ID_MATCH_SPEED";
		if (Localization.Get().HasKey(item))
		{
			tooltipDatum.PushLine(string.Concat(Localization.Get().GetText(item), "     (", GameInput.Get().GetKeyForAction(GameInput.TacticalActions.MATCH_SPEED), ")"), string.Empty);
		}
		return tooltipDatum;
	}

	private TooltipData GetCeaseFireTooltip()
	{
		TooltipData tooltipDatum = new TooltipData();
		string item = "ID_CEASE_FIRE";
		if (Localization.Get().HasKey(item))
		{
			tooltipDatum.PushLine(string.Concat(Localization.Get().GetText(item), "     (", GameInput.Get().GetKeyForAction(GameInput.TacticalActions.CEASE_FIRE), ")"), string.Empty);
		}
		return tooltipDatum;
	}

	private TooltipData GetAttackTooltip()
	{
		TooltipData tooltipDatum = new TooltipData();
		string item = "ID_ATTACK";
		if (Localization.Get().HasKey(item))
		{
			tooltipDatum.PushLine(string.Concat(Localization.Get().GetText(item), "     (", GameInput.Get().GetKeyForAction(GameInput.TacticalActions.ATTACK), ")"), string.Empty);
		}
		return tooltipDatum;
	}

	private TooltipData GetMoveTooltip()
	{
		TooltipData tooltipDatum = new TooltipData();
		string item = "ID_MOVE";
		if (Localization.Get().HasKey(item))
		{
			tooltipDatum.PushLine(string.Concat(Localization.Get().GetText(item), "     (", GameInput.Get().GetKeyForAction(GameInput.TacticalActions.MOVE), ")"), string.Empty);
		}
		return tooltipDatum;
	}

	private TooltipData GetHoldPositionTooltip()
	{
		TooltipData tooltipDatum = new TooltipData();
		string item = "ID_HOLD_POSITION";
		if (Localization.Get().HasKey(item))
		{
			tooltipDatum.PushLine(string.Concat(Localization.Get().GetText(item), "     (", GameInput.Get().GetKeyForAction(GameInput.TacticalActions.HOLD_POSITION), ")"), string.Empty);
		}
		return tooltipDatum;
	}

	private TooltipData GetSpeedSliderTooltip()
	{
		TooltipData tooltipDatum = new TooltipData();
		string item = "ID_SPEED_SLIDER";
		if (Localization.Get().HasKey(item))
		{
			tooltipDatum.PushLine(Localization.Get().GetText(item), string.Empty);
		}
		return tooltipDatum;
	}

	private TooltipData GetEngageSliderTooltip()
	{
		TooltipData tooltipDatum = new TooltipData();
		string item = "ID_ENGAGE_SLIDER";
		if (Localization.Get().HasKey(item))
		{
			tooltipDatum.PushLine(Localization.Get().GetText(item), string.Empty);
		}
		return tooltipDatum;
	}

	/// <summary>
	/// Retreat button tooltip. A TacticalShip passed as the last extra that cannot retreat adds a
	/// red warning line.
	/// </summary>
	private TooltipData GetRetreatTooltip(params object[] parameters)
	{
		TooltipData tooltipDatum = new TooltipData();
		string item = "ID_RETREAT";
		Backend.Tactical.TacticalShip tacticalShip = parameters.LastOrDefault<object>() as Backend.Tactical.TacticalShip;
		if (Localization.Get().HasKey(item))
		{
			tooltipDatum.PushLine(string.Concat(Localization.Get().GetText(item), "     (", GameInput.Get().GetKeyForAction(GameInput.TacticalActions.RETREAT), ")"), string.Empty);
		}
		if (tacticalShip != null && !tacticalShip.CanRetreat())
		{
			tooltipDatum.PushLine(StringEnrichment.Get().ToFlashColored(Localization.Get().GetText("ID_RETREAT_NOT_AVAILABLE"), new UnityEngine.Color(0.65f, 0.1f, 0.1f, 1f)), string.Empty);
		}
		return tooltipDatum;
	}

	private TooltipData GetAutoPauseTooltip()
	{
		TooltipData tooltipDatum = new TooltipData();
		string item = "ID_AUTO_PAUSE";
		if (Localization.Get().HasKey(item))
		{
			tooltipDatum.PushLine(Localization.Get().GetText(item), string.Empty);
		}
		return tooltipDatum;
	}

	/// <summary>
	/// Status effect tooltip. A key containing "bonus" is read as a leader bonus whose value in
	/// extra[1] fills its description. Any other key is a weapon type's status title, description
	/// and stats.
	/// </summary>
	private TooltipData GetStatusEffectTooltip(params object[] parameters)
	{
		TooltipData tooltipDatum = new TooltipData();
		string str = parameters[0] as string;
		if (str.Contains("bonus"))
		{
			// float.Parse uses the current culture, so the decimal separator in extra[1] must
			// match that culture.
			float bonusValue = float.Parse(parameters[1] as string);
			Backend.Leaders.LeaderBonus leaderBonuses = SerializedData<Backend.Leaders.LeaderBonus>.Get(str);
			tooltipDatum.PushLine(Localization.Get().GetText(leaderBonuses.Name), string.Empty);
			tooltipDatum.PushLine(StringEnrichment.Get().ParseAlternative(Localization.Get().GetText(leaderBonuses.Desc), bonusValue.ToString()), string.Empty);
		}
		else
		{
			Backend.Fleets.WeaponType weaponType = SerializedData<Backend.Fleets.WeaponType>.Get(str);
			tooltipDatum.PushLine(Localization.Get().GetText(weaponType.statusTitle), string.Empty);
			tooltipDatum.PushLine(Localization.Get().GetText(weaponType.statusDescription), string.Empty);
			foreach (string stat in weaponType.GetStats())
			{
				tooltipDatum.PushLine(stat, string.Empty);
			}
		}
		return tooltipDatum;
	}

	private TooltipData GetEspionageMissionTooltip(string missionKey)
	{
		TooltipData tooltipDatum = new TooltipData();
		return tooltipDatum;
	}

	/// <summary>
	/// Shares needed to win for the number of live major civilizations, as a percentage, and the
	/// required turn count are filled into the ID's text. A 0.5 share shows 50.
	/// </summary>
	private TooltipData GetEconomicVictoryTooltip(string tooltipID)
	{
		TooltipData tooltipDatum = new TooltipData();
		tooltipDatum.PushLine(Localization.Format(tooltipID, new object[] { Backend.Settlements.InterstellarStockExchange.GetSharesToWin(Backend.Core.Client.GetUniverse().LiveMajorCivs.Count<Backend.Civilizations.MajorCivilization>()) * 100, Backend.Settlements.InterstellarStockExchange.GDP_ACCOMPLISHED_TURNS }), string.Empty);
		return tooltipDatum;
	}

	/// <summary>
	/// Racial perk tooltip: level-one icon, upper-case name and formatted description, then each
	/// sub-perk at its own level with category, name and description.
	/// </summary>
	private TooltipData GetRacialPerkTooltip(string parameter)
	{
		RacialPerkTooltip racialPerkTooltip = new RacialPerkTooltip();
		if (SerializedData<Backend.Civilizations.RacialPerk>.Has(parameter))
		{
			Backend.Civilizations.RacialPerk value = SerializedData<Backend.Civilizations.RacialPerk>.Get(parameter);
			string levelIcon = value.GetLevelIcon(1);
			object[] fEICON = new object[] { StringEnrichment.Get().ToFlashIconWithPath(levelIcon), "<b>", Localization.Get().GetText(value.GetLevelName(1)).ToUpper(), "</b>" };
			racialPerkTooltip.PushLine(string.Concat(fEICON), string.Empty);
			racialPerkTooltip.PushEmptyLine();
			racialPerkTooltip.PushLine(StringEnrichment.Get().GetLoc(Localization.Format(value.GetLevelDescription(1), new object[] { value.GetLevelDescriptionParameter(1) })), string.Empty);
			racialPerkTooltip.PushEmptyLine();
			foreach (System.Collections.Generic.KeyValuePair<Backend.Civilizations.RacialPerk, int> subperk in value.subperks)
			{
				racialPerkTooltip.PushLine("<b>" + StringEnrichment.Get().ToFlashIconWithPath(subperk.Key.GetLevelIcon(subperk.Value)) + Localization.Get().GetText(subperk.Key.category) + ": " + Localization.Format(subperk.Key.GetLevelName(subperk.Value), new object[] { subperk.Key.GetLevelDescriptionParameter(subperk.Value) }) + "</b>", string.Empty);
				racialPerkTooltip.PushLine(StringEnrichment.Get().GetLoc(Localization.Format(subperk.Key.GetLevelDescription(subperk.Value), new object[] { subperk.Key.GetLevelDescriptionParameter(subperk.Value) })), string.Empty);
				racialPerkTooltip.PushEmptyLine();
			}
		}
		else
		{
			racialPerkTooltip.PushLine(StringEnrichment.Get().GetLoc(parameter), string.Empty);
		}
		return racialPerkTooltip;
	}

	/// <summary>
	/// Fraction of damage left at a share of the weapon's range: 1 − (share × decay)^rate, kept
	/// between 0 and 1. Share 0.66, decay 1 and rate 2 give 1 − 0.4356 ≈ 0.56. The module must have
	/// a weapon type.
	/// </summary>
	private float GetRangeFactor(Backend.Fleets.ShipModule module, float rangePercentage)
	{
		float damageFactor = 1f - (float)System.Math.Pow((double)(rangePercentage * module.weaponType.rangeDecayFactor), module.weaponType.decayRate);
		if (damageFactor < 0)
		{
			damageFactor = 0;
		}
		else if (damageFactor > 1)
		{
			damageFactor = 1;
		}
		return damageFactor;
	}
}
