/*
 * Drives the in-game diplomacy screen: it gathers data on major and independent civilizations from
 * the client universe, flattens it into FlashString structs and hands it to the Flash movie
 * through CallSWFMethod. SendDiplomacyData fills both overview lists, and
 * refreshIndependentPlanetInfo fills the detail panel of the independent picked with
 * SetSelectedIndependentPlanet. Flash callbacks (civ, spy, invest and back buttons) switch game
 * stages or send actions. chosenRelationship ties a civ click to the later MessageAudienceResponse
 * handled in OnMessage. OnAdded must run before those messages arrive, and OnRemoved undoes its
 * registration.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Scaleform;
using Backend.Civilizations;
using Backend.Diplomacy;
using Backend.Espionage;
using Backend.Fleets;
using Backend.Galaxy;
using Backend.Research;
using Backend.Settlements;
using Core = Backend.Core;

public class SWFDiplomacy : SWFMovie
{
	/// <summary>
	/// Race key last passed to OnShowModel; OnUpdate replays it through OnCivButtonClicked when the
	/// ADVANCE navigation action fires.
	/// </summary>
	private string selectedRaceKey;

	/// <summary>
	/// Relationship of the local player picked by a civ click; read by OnMessage and OnShowTooltip.
	/// SendDiplomacyData resets it to null, so tooltips shown before the next click get a null
	/// relationship.
	/// </summary>
	private Backend.Diplomacy.Relationship chosenRelationship;

	/// <summary>
	/// Independent civilization whose detail panel is shown; set by SetSelectedIndependentPlanet
	/// and read by refreshIndependentPlanetInfo and OnInvestClicked.
	/// </summary>
	private Backend.Civilizations.IndependentCivilization civ;

	/// <summary>
	/// One slot per entry of the ordered major-civ list: the race color cast to int when known,
	/// otherwise -1.
	/// </summary>
	public int[] knownCivs;

	/// <summary>
	/// One slot per independent civilization in universe order: 1 when it was sent to Flash, -1
	/// otherwise.
	/// </summary>
	public int[] knownIndp;

	public SWFDiplomacy(string swfPath) : base(swfPath, ScaleModeType.SM_ShowAll)
	{

		// Sizes the lookup arrays at construction; the override runs again for each new match.
		OnMatchInitialized();
	}

	public override void OnMatchInitialized()
	{
		// Both arrays are reallocated so their lengths follow the current universe, then every
		// slot is set to -1 (not shown).
		knownCivs = new int[Core.Client.GetUniverse().MajorCivilizations.Count()];
		knownIndp = new int[Core.Client.GetUniverse().IndependentCivilizations.Count()];
		List<MajorCivilization> list = Core.Client.GetUniverse().MajorCivilizations.ToList();
		for (int i = 0; i < list.Count; i++)
		{
			knownCivs[i] = -1;
		}
		List<IndependentCivilization> independentCivilizations = Core.Client.GetUniverse().IndependentCivilizations;
		for (int j = 0; j < independentCivilizations.Count; j++)
		{
			knownIndp[j] = -1;
		}
	}

	public override void OnAdded(UIState byState)
	{
		// Pairs with OnRemoved; OnMessage only gets audience responses and planet refreshes while
		// the movie is added to a UI state.
		Core.Client.Get().RegisterMessageObserver<MessageAudienceResponse>(this);
		Core.Client.Get().RegisterMessageObserver<MessageRefreshPlanet>(this);
	}

	public override void OnRemoved(UIState byState)
	{
		Core.Client.Get().UnregisterMessageObserver<MessageAudienceResponse>(this);
		Core.Client.Get().UnregisterMessageObserver<MessageRefreshPlanet>(this);
	}

	public override void OnLoaded()
	{
	}

	public void SendDiplomacyData()
	{
		// Dropped so a relationship picked before the redraw is not reused by OnMessage or
		// tooltips.
		chosenRelationship = null;
		MajorCivilization majorCivilization = Core.Client.GetUniverse().GetLocalPlayerCivilization() as MajorCivilization;
		List<Civilization> knowCivilizationsByOrder = GetKnowCivilizationsByOrder(majorCivilization);
		List<IndependentCivilization> independentCivilizations = Core.Client.GetUniverse().IndependentCivilizations;
		Dictionary<string, int> dictionary = new Dictionary<string, int>();
		// Counts visible fleets per race key, major owners only. Example: three visible fleets of
		// one race give that key 3, and races with none have no key and are later shown as "0".
		var fleets = majorCivilization.GetFleetsInVisibilityRange();

		foreach (Fleet fleet in fleets)
		{
			if (fleet.owner.IsMajorCivilization())
			{
				string key = fleet.owner.race.key;
				if (dictionary.ContainsKey(key))
				{
					dictionary[key] = dictionary[key] + 1;
				}
				else
				{
					dictionary.Add(key, 1);
				}
			}
		}
		Dictionary<string, int> dictionary2 = new Dictionary<string, int>();

		// Counts known colonized planets per owner race key; the same map gates the spy flag
		// further down.
		foreach (KnownPlanetData knownPlanet in majorCivilization.GetKnownPlanets())
		{
			if (knownPlanet.knownColony != null)
			{
				string key2 = knownPlanet.knownColony.Owner.race.key;
				if (dictionary2.ContainsKey(key2))
				{
					dictionary2[key2] = dictionary2[key2] + 1;
				}
				else
				{
					dictionary2.Add(key2, 1);
				}
			}
		}
		// Builds one struct per civ in display order; nothing is sent to FillDiplomacyScreen when
		// the list is empty.
		if (knowCivilizationsByOrder.Count > 0)
		{
			Civilization civilization2 = null;
			FlashString.Clear();
			for (int i = 0; i < knowCivilizationsByOrder.Count; i++)
			{
				civilization2 = knowCivilizationsByOrder[i];
				knownCivs[i] = -1;
				if (civilization2 == null)
				{
					continue;
				}
				// The local player always counts as known; others depend on what the diplomacy
				// stage reports as known in the front end.
				bool isLocalPlayer = civilization2.ID == majorCivilization.ID;
				bool isKnown = isLocalPlayer || GameStage.Ref.GetStage<StageDiplomacyView>().KnowMajorCivilizationInFrontEnd(civilization2);
				// A known civ stores its race color; otherwise the unchecked cast turns
				// uint.MaxValue into -1, matching the reset value.
				knownCivs[i] = (int)(isKnown ? civilization2.race.color : uint.MaxValue);
				// Audience flag: true only for a living, known civ other than the local player,
				// and never under automatic play.
				bool val = !isLocalPlayer && civilization2.IsAlive && !Core.Client.GetLocalPlayer().automaticPlay && isKnown;
				FlashString.PushStruct();
				FlashString.Append(isKnown ? civilization2.Name : "RACE_TYPE_UNKNOWN");
				FlashString.Append(isKnown ? civilization2.race.color.ToString() : "0xCCCCCC");
				// Unknown civs show "?" for colony and fleet counts even when the maps hold a
				// value for their race.
				if (dictionary2.ContainsKey(civilization2.race.key))
				{
					FlashString.Append(isKnown ? dictionary2[civilization2.race.key].ToString() : "?");
				}
				else
				{
					FlashString.Append(isKnown ? "0" : "?");
				}
				if (dictionary.ContainsKey(civilization2.race.key))
				{
					FlashString.Append(isKnown ? dictionary[civilization2.race.key].ToString() : "?");
				}
				else
				{
					FlashString.Append(isKnown ? "0" : "?");
				}
				if (isKnown && civilization2.IsAlive && !isLocalPlayer)
				{
					// Splits active deals by who gives: symmetric items go to both sides, items
					// sent by the other civ are what the local player receives, and all the rest
					// are what it gives.
					Relationship relationshipWith = civilization2.GetRelationshipWith(majorCivilization);
					List<DealItem> localPlayerGiving = new List<DealItem>();
					List<DealItem> localPlayerReciving = new List<DealItem>();
					foreach (DealItem activeDealItem in relationshipWith.GetActiveDealItems())
					{
						if (activeDealItem.isSymmetric)
						{
							localPlayerGiving.Add(activeDealItem);
							localPlayerReciving.Add(activeDealItem);
						}
						else if (activeDealItem.fromID == civilization2.ID)
						{
							localPlayerReciving.Add(activeDealItem);
						}
						else
						{
							localPlayerGiving.Add(activeDealItem);
						}
					}
					// Reference order for sorting: every proposition followed by every available
					// declaration. Items are ordered by the first index of their type there, so a
					// type absent from that list gets -1 and sorts first.
					List<DealItem> dealItems = relationshipWith.GetAllPropositions();
					dealItems.AddRange(relationshipWith.GetAvailableDeclarations());
					localPlayerGiving = localPlayerGiving.OrderBy((DealItem g) => dealItems.FindIndex((DealItem a) => (object)a.GetType() == g.GetType())).ToList();
					localPlayerReciving = localPlayerReciving.OrderBy((DealItem r) => dealItems.FindIndex((DealItem a) => (object)a.GetType() == r.GetType())).ToList();
					List<DealItem> movedItems = new List<DealItem>();
					// Walks backwards so RemoveAt keeps lower indices valid. Giving items with no
					// item of the same type on the receiving side move to the end, in reverse of
					// their sorted order. Example: giving [A,B,C], receiving [A,C] gives [A,C,B].
					for (int givingIndex = localPlayerGiving.Count - 1; givingIndex >= 0; givingIndex--)
					{
						if (!localPlayerReciving.Any((DealItem m) => (object)m.GetType() == localPlayerGiving[givingIndex].GetType()))
						{
							DealItem item = localPlayerGiving[givingIndex];
							localPlayerGiving.RemoveAt(givingIndex);
							movedItems.Add(item);
						}
					}
					localPlayerGiving.AddRange(movedItems);
					movedItems.Clear();
					// Same pass for the receiving side, checked against the already reordered
					// giving list.
					for (int receivingIndex = localPlayerReciving.Count - 1; receivingIndex >= 0; receivingIndex--)
					{
						if (!localPlayerGiving.Any((DealItem m) => (object)m.GetType() == localPlayerReciving[receivingIndex].GetType()))
						{
							DealItem receivingItem = localPlayerReciving[receivingIndex];
							localPlayerReciving.RemoveAt(receivingIndex);
							movedItems.Add(receivingItem);
						}
					}
					localPlayerReciving.AddRange(movedItems);
					// Outer struct holds two lists, giving then receiving. An empty side gets one
					// extra empty-string entry, and each list is closed with an empty string like
					// the other lists built here.
					FlashString.PushStruct();
					FlashString.PushStruct();
					if (localPlayerGiving.Count == 0)
					{
						FlashString.Append(string.Empty);
					}
					for (int givingIndex = 0; givingIndex < localPlayerGiving.Count; givingIndex++)
					{
						FlashString.PushStruct();
						FlashString.Append(localPlayerGiving[givingIndex].GetDealItemName());
						FlashString.Append(Localization.Get().GetText(localPlayerGiving[givingIndex].GetDealItemName()));
						FlashString.Append(localPlayerGiving[givingIndex].GetDealItemDescription());
						FlashString.Append(localPlayerGiving[givingIndex].GetParameterLegend());
						FlashString.Append(localPlayerGiving[givingIndex].GetParameter());
						FlashString.Append(true);
						FlashString.Append(localPlayerGiving[givingIndex].icon);
						FlashString.PopStruct();
					}
					FlashString.Append(string.Empty);
					FlashString.PopStruct();
					FlashString.PushStruct();
					if (localPlayerReciving.Count == 0)
					{
						FlashString.Append(string.Empty);
					}
					for (int receivingIndex = 0; receivingIndex < localPlayerReciving.Count; receivingIndex++)
					{
						FlashString.PushStruct();
						FlashString.Append(localPlayerReciving[receivingIndex].GetDealItemName());
						FlashString.Append(Localization.Get().GetText(localPlayerReciving[receivingIndex].GetDealItemName()));
						FlashString.Append(localPlayerReciving[receivingIndex].GetDealItemDescription());
						FlashString.Append(localPlayerReciving[receivingIndex].GetParameterLegend());
						FlashString.Append(localPlayerReciving[receivingIndex].GetParameter());
						FlashString.Append(true);
						FlashString.Append(localPlayerReciving[receivingIndex].icon);
						FlashString.PopStruct();
					}
					FlashString.Append(string.Empty);
					FlashString.PopStruct();
					FlashString.PopStruct();
				}
				else
				{
					// Unknown, dead or local civs still get the same nested shape, with two empty
					// entries per side.
					FlashString.PushStruct();
					FlashString.PushStruct();
					FlashString.Append(string.Empty);
					FlashString.Append(string.Empty);
					FlashString.PopStruct();
					FlashString.PushStruct();
					FlashString.Append(string.Empty);
					FlashString.Append(string.Empty);
					FlashString.PopStruct();
					FlashString.PopStruct();
				}
				// The status text is left empty for unknown civs and for the local player.
				FlashString.Append(isKnown && !isLocalPlayer ? GetDiplomaticStatus(civilization2) : string.Empty);
				float value = -1f;
				if (isKnown && !isLocalPlayer && civilization2.IsAlive)
				{
					// Maps disposition d to (d + 1) * 0.5 with a floor of 0.07. Example: d = 0
					// gives 0.5 and d = -1 gives 0.07. Dead civs are forced to 0, and unknown or
					// local civs stay at -1.
					value = Mathf.Max((civilization2.GetRelationshipWith(majorCivilization).GetCurrentDisposition() + 1f) * 0.5f, 0.07f);
				}
				if (!civilization2.IsAlive)
				{
					value = 0f;
				}
				FlashString.Append(value.ToString());
				FlashString.Append(civilization2.race.key);
				FlashString.Append(val);
				FlashString.Append(isKnown);
				bool val2 = false;
				// Details flag: true for a known, living civ when it has accepted an embassy or
				// the local player has infiltrated its empire.
				if (isKnown && civilization2.IsAlive && civilization2.GetRelationshipWith(majorCivilization) != null)
				{
					val2 = civilization2.GetRelationshipWith(majorCivilization).HasAcceptEmbassy();
					if (!val2)
					{
						val2 = majorCivilization.IsEmpireInfiltrated(civilization2.ID);
					}
				}
				FlashString.Append(val2);
				FlashString.Append(civilization2.GetTotalPopulation());
				FlashString.Append(civilization2.GetTotalMarines());
				FlashString.Append((int)Math.Round(civilization2.billionCredits, 0));
				// Uses the capital colony's planet name, falling back to the home planet when
				// there is no capital.
				FlashString.Append((civilization2.CapitalColony != null) ? civilization2.CapitalColony.ColonizedPlanet.Name : civilization2.homePlanet.Name);
				FlashString.PushStruct();
				// Lists every other civ in the ordered list from the viewpoint of this one. Civs
				// the local player has no relationship with get placeholder key, color and logo
				// values.
				for (int j = 0; j < knowCivilizationsByOrder.Count; j++)
				{
					Civilization civilization3 = knowCivilizationsByOrder[j];
					if (civilization3.ID == civilization2.ID)
					{
						continue;
					}
					FlashString.PushStruct();
					if (civilization3.ID == majorCivilization.ID || majorCivilization.HasRelationshipWith(civilization3))
					{
						FlashString.Append(civilization3.race.key);
						if (civilization2.IsAlive && civilization3.IsAlive && civilization2.HasRelationshipWith(civilization3))
						{
							// Stance of this civ toward the other: 1 allied, 3 at war, 2 any other
							// relationship, and 0 when either side is dead or they have no
							// relationship.
							int stanceCode = 0;
							if (civilization2.diplomacy.AlliedWith(civilization3))
							{
								stanceCode = 1;
							}
							else if (civilization2.diplomacy.AtWarWith(civilization3))
							{
								stanceCode = 3;
							}
							else
							{
								stanceCode = 2;
							}
							FlashString.Append(stanceCode);
						}
						else
						{
							FlashString.Append(0);
						}
						FlashString.Append(civilization3.race.color);
						FlashString.Append(civilization3.race.logo);
					}
					else
					{
						FlashString.Append("race_unknown");
						FlashString.Append(0);
						FlashString.Append(12369084);
						FlashString.Append("assets/races/UNKNOWN/logo.png");
					}
					FlashString.PopStruct();
				}
				bool flag = false;
				FlashString.Append(string.Empty);
				FlashString.PopStruct();
				FlashString.Append((isKnown ? civilization2.EmperorName : "RACE_TYPE_UNKNOWN"));
				FlashString.Append((isKnown && civilization2.IsAlive && !isLocalPlayer) ? ("FE_DIPLOMATIC_TONE_" + civilization2.GetRelationshipWith(majorCivilization).GetDiplomaticTone().ToString()) : string.Empty);
				// Spy flag: known, living, not local, has at least one known colony of its race,
				// and the local player owns at least one spy agent.
				FlashString.Append(isKnown && !isLocalPlayer && civilization2.IsAlive && dictionary2.ContainsKey(civilization2.race.key) && dictionary2[civilization2.race.key] > 0 && majorCivilization.GetSpyAgents().ToArray().Length > 0);
				FlashString.Append(isLocalPlayer);
				FlashString.Append(!civilization2.IsAIControlled());
				FlashString.Append(flag);
				FlashString.Append(civilization2.race.logo);
				FlashString.Append(civilization2.race.thumbnail);
				FlashString.PushStruct();
				// Only base perks with a positive level are listed. Perks with subperks send their
				// key, others a text built as "Category: level name", a blank line, then the level
				// description.
				if (civilization2.universe.allowPerks)
				{
					var positivePerks = ((IEnumerable<KeyValuePair<RacialPerk, int>>)((IEnumerable)from p in (IEnumerable<KeyValuePair<RacialPerk, int>>)civilization2.race.GetBaseRacialPerks()
																			  where p.Value > 0
																			  select p)).ToList();
					foreach (KeyValuePair<RacialPerk, int> perk in positivePerks)
					{
						FlashString.PushStruct();
						FlashString.Append(perk.Key.GetLevelIcon(perk.Value));
						if (perk.Key.subperks.Count > 0)
						{
							FlashString.Append(perk.Key.key);
						}
						else
						{
							string text = string.Empty;
							if (perk.Key.subperks.Count == 0)
							{
								text = Localization.Get().GetText(perk.Key.category) + ": ";
							}
							FlashString.Append(string.Format("{0}\n\n{1}", string.Format("{0}{1}", text, Localization.Format(perk.Key.GetLevelName(perk.Value), perk.Key.GetLevelDescriptionParameter(perk.Value))), Localization.Format(perk.Key.GetLevelDescription(perk.Value), perk.Key.GetLevelDescriptionParameter(perk.Value))));
						}
						FlashString.PopStruct();
					}
				}
				FlashString.Append(string.Empty);
				FlashString.PopStruct();
				// Numeric status for Flash: NEUTRAL 0, ALLIED 1, ATWAR 2, TRUCE 3, PEACE 5, any
				// other value 4. It stays 0 when the civ has no relationship with the local
				// player.
				int statusCode = 0;
				Relationship relationshipWith2 = civilization2.GetRelationshipWith(majorCivilization);
				if (relationshipWith2 != null)
				{
					switch (relationshipWith2.GetDiplomaticStatus())
					{
						case Relationship.DiplomaticStatus.NEUTRAL:
							statusCode = 0;
							break;
						case Relationship.DiplomaticStatus.ALLIED:
							statusCode = 1;
							break;
						case Relationship.DiplomaticStatus.ATWAR:
							statusCode = 2;
							break;
						case Relationship.DiplomaticStatus.TRUCE:
							statusCode = 3;
							break;
						case Relationship.DiplomaticStatus.PEACE:
							statusCode = 5;
							break;
						default:
							statusCode = 4;
							break;
					}
				}
				FlashString.Append(statusCode);
				FlashString.PopStruct();
			}
			FlashString.Append(string.Empty);
			// The whole major-civ payload goes to Flash in one call after the list-closing empty
			// string.
			CallSWFMethod("FillDiplomacyScreen", FlashString.ToString());
		}
		if (independentCivilizations.Count > 0)
		{
			IndependentCivilization independentCivilization = null;
			FlashString.Clear();
			for (int l = 0; l < independentCivilizations.Count; l++)
			{
				independentCivilization = independentCivilizations[l];
				// Slot stays -1 for null or dead independents and for those without a home colony;
				// the others get 1.
				knownIndp[l] = -1;
				if (independentCivilization == null || !independentCivilization.IsAlive)
				{
					continue;
				}
				// The struct is pushed only once the home colony is known.
				Colony colony = independentCivilization.homePlanet.Colony;
				if (colony == null)
				{
					// A live independent with no home colony is skipped.
					continue;
				}
				knownIndp[l] = 1;
				FlashString.PushStruct();
				// The name and color are hidden unless the diplomacy stage reports this
				// independent as known; the biome, class and resources are sent either way.
				bool val3 = GameStage.Ref.GetStage<StageDiplomacyView>().KnowIndependentCivilizationInFrontEnd(independentCivilization);
				FlashString.Append(val3 ? Localization.Get().GetText(independentCivilization.race.empireName) : "RACE_TYPE_UNKNOWN");
				FlashString.Append(val3 ? independentCivilization.race.color.ToString() : "0xCCCCCC");
				FlashString.Append(independentCivilization.homePlanet.Biome.icon);
				FlashString.Append(val3);
				FlashString.Append(independentCivilization.Class.Name);
				FlashString.Append(independentCivilization.Class.Icon);
				// Each tradeable resource becomes an icon, amount and description triple; with no
				// resources a single empty string is sent instead of a list.
				if (independentCivilization.homePlanet.TradeableResources.Count > 0)
				{
					FlashString.PushStruct();
					string val4 = string.Empty;
					int val5 = -1;
					string val6 = string.Empty;
					for (int m = 0; m < independentCivilization.homePlanet.TradeableResources.Count; m++)
					{
						val4 = independentCivilization.homePlanet.TradeableResources.ElementAt(m).Key.icon;
						val5 = independentCivilization.homePlanet.TradeableResources.ElementAt(m).Value;
						val6 = independentCivilization.homePlanet.TradeableResources.ElementAt(m).Key.description;
						FlashString.PushStruct();
						FlashString.Append(val4);
						FlashString.Append(val5);
						FlashString.Append(val6);
						FlashString.PopStruct();
					}
					FlashString.Append(string.Empty);
					FlashString.PopStruct();
				}
				else
				{
					FlashString.Append(string.Empty);
				}
				FlashString.Append(colony.Population);
				FlashString.PushStruct();
				// With a protector, the status list holds a type-0 entry with its logo,
				// protectorate text and color, then a type-2 entry with a zero count. Without one
				// it holds a single type-3 entry.
				if (independentCivilization.GetProtector() != null)
				{
					FlashString.PushStruct();
					FlashString.Append(0);
					FlashString.Append(independentCivilization.GetProtector().race.logo);
					FlashString.Append(Localization.Format("FE_PROTECTORATE", independentCivilization.GetProtector().Name));
					FlashString.Append(independentCivilization.GetProtector().race.color);
					FlashString.PopStruct();
					int val7 = 0;
					FlashString.PushStruct();
					FlashString.Append(2);
					FlashString.Append(val7);
					FlashString.PopStruct();
				}
				else
				{
					FlashString.PushStruct();
					FlashString.Append(3);
					FlashString.Append("assets/races/INDEPENDENT/logo.png");
					FlashString.Append(Localization.Get().GetText("FE_NO_PROTECTORATE"));
					FlashString.PopStruct();
				}
				FlashString.Append(string.Empty);
				FlashString.PopStruct();
				FlashString.Append(3);
				FlashString.Append("The rare resources found on this planet provide the protecting empire with +10 BC per turn.");
				FlashString.Append(true);
				FlashString.Append("AT LEVEL 3, PROVIDES 20 BC / TURN");
				FlashString.Append("200 BC required to reach Invest level 3");
				FlashString.Append(200);
				FlashString.Append(true);
				FlashString.Append(independentCivilization.ID);
				FlashString.Append(independentCivilization.HasMoreInvestLevels());
				FlashString.PopStruct();
			}
			CallSWFMethod("FillIndDiplomacyScreen", FlashString.ToString());
		}
		// Runs after both payloads are sent.
		Owner.ApplyKeyboardSchemeEx();
	}

	public string GetDiplomaticStatus(Backend.Civilizations.Civilization civ)
	{
		Backend.Civilizations.Civilization localPlayerCivilization = Backend.Core.Client.GetUniverse().GetLocalPlayerCivilization();
		// Dead civs are reported as destroyed before any relationship is read.
		if (!civ.IsAlive)
		{
			return Localization.Get().GetText("DIPLOMATIC_STATUS_DESTROYED");
		}
		Backend.Diplomacy.Relationship.DiplomaticStatus diplomaticStatus = localPlayerCivilization.GetRelationshipWith(civ).GetDiplomaticStatus();
		switch (diplomaticStatus)
		{
			case Backend.Diplomacy.Relationship.DiplomaticStatus.ALLIED:
				{
					return Localization.Get().GetText("DIPLOMATIC_STATUS_ALLIANCE");
				}
			case Backend.Diplomacy.Relationship.DiplomaticStatus.ATWAR:
				{
					return Localization.Get().GetText("DIPLOMATIC_STATUS_WAR");
				}
			case Backend.Diplomacy.Relationship.DiplomaticStatus.NEUTRAL:
				{
					return Localization.Get().GetText("DIPLOMATIC_STATUS_NEUTRAL");
				}
			case Backend.Diplomacy.Relationship.DiplomaticStatus.PEACE:
				{
					return Localization.Get().GetText("DIPLOMATIC_STATUS_PEACE");
				}
			case Backend.Diplomacy.Relationship.DiplomaticStatus.TRUCE:
				{
					// The truce text includes the remaining cease-fire turns: exactly 1 picks the
					// singular key, any other count (0, 3) the plural key.
					int ceaseFireTurns = localPlayerCivilization.GetRelationshipWith(civ).CeaseFireRemainingTurns();
					string result;
					if (ceaseFireTurns == 1)
					{
						result = Localization.Format("DIPLOMATIC_STATUS_TRUCE_SINGULAR", ceaseFireTurns);
					}
					else
					{
						result = Localization.Format("DIPLOMATIC_STATUS_TRUCE", ceaseFireTurns);
					}
					return result;
				}
			case Backend.Diplomacy.Relationship.DiplomaticStatus.INVALID:
			default:
				{
					// INVALID or any unlisted status is logged and returned as a raw, unlocalized
					// string.
					Backend.Core.Client.LogError("Invalid Diplomatic Status!");
					return "INVALID";
				}
		}
	}

	public void OnShowModel(string raceKey)
	{
		// Remembered so keyboard or gamepad ADVANCE in OnUpdate opens an audience with this race.
		selectedRaceKey = raceKey;
		// Looks the civ up by race key and shows its emperor model by race filename; the
		// independent variant passes the key straight through.
		Civilization civilization = Core.Client.GetUniverse().Civilizations.Find((Civilization data) => data.race.key == raceKey);
		GameStage.Ref.GetStage<StageDiplomacyView>().ShowEmperor(civilization.race.filename);
	}

	public void OnShowIndModel(string raceKey)
	{
		GameStage.Ref.GetStage<StageDiplomacyView>().ShowEmperor(raceKey);
	}

	public void OnChangeChossenRelationship(string raceKey)
	{
		Dictionary<int, Relationship> relationships = Core.Client.GetUniverse().GetLocalPlayerCivilization().diplomacy.relationships;
		Civilization civilization = Core.Client.GetUniverse().Civilizations.Find((Civilization data) => data.race.key == raceKey);
		// An unknown relationship leaves the previous choice in place.
		if (relationships.ContainsKey(civilization.ID))
		{
			chosenRelationship = relationships[civilization.ID];
		}
	}

	public void OnSpyButtonClicked(string raceKey)
	{
		// An empty key does nothing; any other key opens the espionage state regardless of which
		// race it names.
		if (!(raceKey == string.Empty))
		{
			AudioManager.Ref.Play("DIPLOMACY_CLICK", null, false);
			UIManager.Get().PushState<UIStateEspionage>();
		}
	}

	public void OnCivButtonClicked(string raceKey)
	{
		if (!string.IsNullOrEmpty(raceKey))
		{
			MajorCivilization majorCivilization = Core.Client.GetUniverse().GetLocalPlayerCivilization() as MajorCivilization;
			Dictionary<int, Relationship> relationships = Core.Client.GetUniverse().GetLocalPlayerCivilization().diplomacy.relationships;
			// Clicks on the local player's own race, or while it has no relationships, play no
			// sound and open nothing.
			if (!(majorCivilization.race.key == raceKey) && relationships.Count != 0)
			{
				AudioManager.Ref.Play("DIPLOMACY_CLICK", null, false);
				Civilization civilization = Core.Client.GetUniverse().Civilizations.Find((Civilization data) => data.race.key == raceKey);
				if (civilization.IsAlive && relationships.ContainsKey(civilization.ID))
				{
					// Only a living target with a relationship entry is handled.
					chosenRelationship = relationships[civilization.ID];
					// AI civs get a P2P audience request built from the reverse relationship, and
					// the answer comes back as a MessageAudienceResponse. Civs not under AI
					// control open the audience view at once with a hello event.
					if (civilization.IsAIControlled())
					{
						chosenRelationship.owner.SendP2P(chosenRelationship.target, new ActionRequestAudience(chosenRelationship.GetInverseRelationship()));
					}
					else
					{
						GameStage.Ref.GetStage<StageDiplomacyView>().End();
						GameStage.Ref.SetCurrent<StageAudienceView>();
						GameStage.Ref.GetStage<StageAudienceView>().AddMessage(new MessageAudienceFrontend(chosenRelationship.target, chosenRelationship.owner, AudienceEvent.EventKey.AUDIENCE_HELLO, AudienceEvent.ContextKey.DEFAULT, null, null));
						GameStage.Ref.GetStage<StageAudienceView>().Launch(chosenRelationship, false);
					}
				}
			}
		}
	}

	public void OnBtnBackClicked()
	{
		UIManager.Get().GetCurrentState().OnEscape();
	}

	public override void OnMessage(Message msg)
	{
		if (msg.IsType<MessageAudienceResponse>())
		{
			MessageAudienceResponse messageAudienceResponse = msg as MessageAudienceResponse;
			// An accepted request leaves the diplomacy stage and launches the audience with the
			// message carried in the response and the relationship stored by the click.
			if (messageAudienceResponse.response)
			{
				GameStage.Ref.GetStage<StageDiplomacyView>().End();
				GameStage.Ref.SetCurrent<StageAudienceView>();
				GameStage.Ref.GetStage<StageAudienceView>().AddMessage(messageAudienceResponse.audienceMessage);
				GameStage.Ref.GetStage<StageAudienceView>().Launch(chosenRelationship, true);
			}
			else if (Core.Client.GetLocalCivilizationID() == chosenRelationship.owner.ID)
			{
				string text = Localization.Get().GetText("POPUP_AUDIENCE_REJECTED_TITLE");
				text = StringEnrichment.Format(text, Localization.Get().GetText(chosenRelationship.target.EmperorName));
				string message = Localization.Get().GetText("POPUP_AUDIENCE_REJECTED_DESCRIPTION");
				message = StringEnrichment.Format(message, Localization.Get().GetText(chosenRelationship.target.EmperorName));
				UIManager.Get().ShowPopup(text, message, new ButtonData("POPUP_DONE_BUTTON", "OnPopupDone", null, null, false));
			}
		}
		else if (msg.IsType<MessageRefreshPlanet>())
		{
			refreshIndependentPlanetInfo();
		}
	}

	public override void OnShowTooltip(string tooltip, params object[] additionalData)
	{
		// The chosen relationship is passed as tooltip context next to the Flash data.
		UIManager.Get().ShowTooltip(TooltipGenerator.Get().GetTooltip(tooltip, chosenRelationship, additionalData), this);
	}

	private void refreshIndependentPlanetInfo()
	{
		// Returns without calling Flash when no independent is selected or its home planet has no
		// colony.
		FlashString.Clear();
		Civilization localCivilization = Core.Client.GetUniverse().GetLocalPlayerCivilization();
		if (civ == null)
		{
			return;
		}
		Colony col = civ.homePlanet.Colony;
		if (col == null)
		{
			return;
		}
		FlashString.Append(Localization.Get().GetText(civ.race.empireName));
		FlashString.Append(civ.race.color.ToString());
		FlashString.Append(civ.homePlanet.Biome.icon);
		FlashString.Append(true);
		FlashString.Append(civ.Class.Name);
		FlashString.Append(civ.Class.Icon);

		if (civ.homePlanet.TradeableResources.Count > 0)
		{
			FlashString.PushStruct();
			string val = string.Empty;
			int val2 = -1;
			string val3 = string.Empty;
			for (int i = 0; i < civ.homePlanet.TradeableResources.Count; i++)
			{
				val = civ.homePlanet.TradeableResources.ElementAt(i).Key.icon;
				val2 = civ.homePlanet.TradeableResources.ElementAt(i).Value;
				val3 = civ.homePlanet.TradeableResources.ElementAt(i).Key.description;
				FlashString.PushStruct();
				FlashString.Append(val);
				FlashString.Append(val2);
				FlashString.Append(val3);
				FlashString.PopStruct();
			}
			FlashString.Append(string.Empty);
			FlashString.PopStruct();
		}
		else
		{
			FlashString.Append(string.Empty);
		}
		FlashString.Append(col.Population);
		FlashString.PushStruct();
		// A blockaded capital adds a type-3 status entry ahead of the protector entry.
		if (civ.CapitalColony.IsBlockaded)
		{
			FlashString.PushStruct();
			FlashString.Append(3);
			FlashString.Append("assets/minorCivs/icons/blockade.png");
			FlashString.Append(Localization.Format("FE_CIV_BLOCKADED", civ.CapitalColony.blockader));
			FlashString.PopStruct();
		}

		List<string> list = IndependentCivilization.CollectAllowedStructureFamilies();
		List<string> interestedStructures = new List<string>();
		bool hasValidColony = false;
		int interestCount = 0;
		// Interest scoring: with a protector, a valid colony in the capital's star system counts 1
		// and each allowed structure family the protector has there adds 1. Example: valid colony
		// plus two families gives a total of 3. Without a protector the total is 0.
		MajorCivilization protector = civ.GetProtector();
		if (protector != null)
		{
			FlashString.PushStruct();
			FlashString.Append(0);
			FlashString.Append(civ.GetProtector().race.logo);
			FlashString.Append(Localization.Format("FE_PROTECTORATE", civ.GetProtector().Name));
			FlashString.Append(civ.GetProtector().race.color);
			FlashString.PopStruct();
			hasValidColony = IndependentCivilization.HasValidColony(civ.CapitalColony.Placement.GetStar(), protector);
			interestedStructures = IndependentCivilization.CollectMinorCivsInterestedStructures(civ.CapitalColony.Placement.GetStar(), protector);
			if (hasValidColony)
			{
				interestCount = 1;
			}
		}
		else
		{
			FlashString.PushStruct();
			FlashString.Append(0);
			FlashString.Append("assets/races/INDEPENDENT/logo.png");
			FlashString.Append(Localization.Get().GetText("FE_NO_PROTECTORATE"));
			FlashString.Append(0);
			FlashString.PopStruct();
		}
		// Type-1 rows are single interest items (colony first, then each family with 0 or 1) and
		// the type-2 row carries the total.
		FlashString.PushStruct();
		FlashString.Append(1);
		FlashString.Append("FE_COLONY");
		FlashString.Append(interestCount);
		FlashString.PopStruct();
		foreach (string item in list)
		{
			FlashString.PushStruct();
			FlashString.Append(1);
			FlashString.Append(IndependentCivilization.GetStructureFamilyName(item));
			FlashString.Append(interestedStructures.Contains(item) ? 1 : 0);
			FlashString.PopStruct();
			if (interestedStructures.Contains(item))
			{
				interestCount++;
			}
		}
		FlashString.PushStruct();
		FlashString.Append(2);
		FlashString.Append(interestCount);
		FlashString.PopStruct();
		FlashString.Append(string.Empty);
		FlashString.PopStruct();
		// The current bonus text comes from the bonus type of the current invest level; if that
		// type is not in BONUSES, the text stays empty.
		string text = civ.Class.GetDefaultBonusType(civ.CurrentInvestLevel);
		string currentBonusText = string.Empty;
		string nextBonusText = string.Empty;
		if (IndependentCivilization.BONUSES.TryGetValue(text, out var value))
		{
			currentBonusText = string.Format(value.Desc, civ.Class.GetBonusValue(civ.CurrentInvestLevel, text));
		}
		if (civ.HasMoreInvestLevels())
		{
			string nextBonusType = civ.Class.GetDefaultBonusType(civ.CurrentInvestLevel + 1);
			// The next-level text uses the bonus type found for the next level.
			if (IndependentCivilization.BONUSES.TryGetValue(nextBonusType, out var value2))
			{
				nextBonusText = string.Format(value2.Next, civ.Class.GetBonusValue(civ.CurrentInvestLevel + 1, nextBonusType));
			}
		}
		else
		{
			nextBonusText = "FE_NO_INVEST_AVAILABLES";
		}
		// Invest levels are zero-based internally and shown one-based. Example: level 0 shows as
		// 1, and the credits text names level 2 as the next one.
		FlashString.Append(civ.CurrentInvestLevel + 1);
		FlashString.Append(currentBonusText);
		FlashString.Append(civ.CanInvest(localCivilization));
		FlashString.Append(nextBonusText);
		FlashString.Append(string.Format(Localization.Get().GetText("FE_INVEST_CREDITS_REQUIRED"), civ.GetInvestRequiredCredits(), civ.CurrentInvestLevel + 2));
		FlashString.Append(civ.GetInvestRequiredCredits());
		// The invest button is enabled only when the local player has enough credits and CanInvest
		// also allows it.
		FlashString.Append(localCivilization.billionCredits >= civ.GetInvestRequiredCredits() && civ.CanInvest(localCivilization));
		FlashString.Append(civ.ID);
		FlashString.Append(civ.HasMoreInvestLevels());
		CallSWFMethod("RefreshIndependentDetails", FlashString.ToString());
	}

	private bool CanShowShareTech(IndependentCivilization civInd)
	{
		return false;
	}

	private bool CanShowDemand(IndependentCivilization civInd)
	{
		return false;
	}

	private bool CanShowGift(IndependentCivilization civInd)
	{
		return true;
	}

	public void OnDemandCreditsClicked()
	{
	}

	public void OnGiftClicked()
	{
	}

	public void OnPopupClosed()
	{
	}

	public void SetSelectedIndependentPlanet(int civID)
	{
		// A non-independent object ID gives null, and the refresh then returns without drawing
		// anything.
		civ = Core.Client.GetUniverse().GetObject(civID) as IndependentCivilization;
		refreshIndependentPlanetInfo();
	}

	public void OnTechTreeLinkPressed(string techKey)
	{
		// Leaves the current UI state before switching stages. The SWFTechTree is fetched only
		// after Launch, so it comes from the new current state.
		UIManager.Get().GetCurrentState().OnEscape();
		AudioManager.Ref.StopChannel("VO");
		GameStage.Ref.SetCurrent<StageResearchView>();
		GameStage.Ref.GetStage<StageResearchView>().Launch(StageResearchView.ResearchState.TECH_TECHTREE, string.Empty, -1, ResearchComponent.NewTechOrigin.NORMAL, null);
		UIManager.Get().GetCurrentState().GetSWF<SWFTechTree>().OnFocusNode(techKey);
	}

	private List<Civilization> GetRelationshipCivilizations(MajorCivilization majorCivilization)
	{
		// Collects the target civ of each relationship in the dictionary's value order.
		Relationship[] relationships = majorCivilization.diplomacy.relationships.Values.ToArray();
		List<Civilization> list = new List<Civilization>(relationships.Length);
		for (int i = 0; i < relationships.Length; i++)
		{
			list.Add(relationships[i].target);
		}
		return list;
	}

	private List<Civilization> GetKnowCivilizationsByOrder(MajorCivilization majorCivilization)
	{
		// Order: the local player first, then (when the given civ is the local one) the majors the
		// diplomacy stage reports as known, then every remaining major civ not yet listed.
		List<Civilization> list = Core.Client.GetUniverse().Civilizations.Where((Civilization m) => m.IsMajorCivilization()).ToList();
		List<Civilization> orderedCivilizations = new List<Civilization>(list.Count);
		orderedCivilizations.Insert(0, Core.Client.GetLocalPlayerCivilization());
		if (majorCivilization.ID == Core.Client.GetLocalCivilizationID())
		{
			orderedCivilizations.AddRange(GameStage.Ref.GetStage<StageDiplomacyView>().GetKnowMajorCivilizationsInFrontEnd().Cast<Civilization>());
		}
		for (int i = 0; i < list.Count; i++)
		{
			if (!orderedCivilizations.Contains(list[i]) && Core.Client.GetLocalPlayerCivilization() != list[i])
			{
				orderedCivilizations.Add(list[i]);
			}
		}
		return orderedCivilizations;
	}

	public override void OnUpdate()
	{
		base.OnUpdate();
		// ADVANCE acts like clicking the civ last shown by OnShowModel, but only while the movie
		// accepts mouse events.
		if (AcceptMouseEvents() != SWFMouseButton.NONE && GameInput.Get().GetNavigationActionDown("ADVANCE"))
		{
			OnCivButtonClicked(selectedRaceKey);
		}
		StageAudienceView stage = GameStage.Ref.GetStage<StageAudienceView>();
		// Each update, a pending audience message takes over: its sender's relationship is looked
		// up in the local player's relationships, the diplomacy stage ends and the audience view
		// launches.
		if (stage != null && stage.HasPendingMessages())
		{
			MessageAudienceFrontend messageAudienceFrontend = stage.GetPendingMessages().FirstOrDefault();
			Relationship val = Core.Client.GetLocalPlayerCivilization().diplomacy.relationships[messageAudienceFrontend.GetSenderID()];
			StageDiplomacyView stage2 = GameStage.Ref.GetStage<StageDiplomacyView>();
			stage2.End();
			GameStage.Ref.SetCurrent<StageAudienceView>();
			GameStage.Ref.GetStage<StageAudienceView>().Launch(val, true);
		}
		// Handles the UCP event only when visible during a human player's turn, and marks it
		// handled before leaving the screen.
		if (stage != null && base.Visible && VelnotoGame.Get().IsHumanPlayersTurn && GameInput.Get().OnUCPEvent("SWFDiplomacy::OnUpdate"))
		{
			GameInput.Get().setUCPEventHandled();
			OnBtnBackClicked();
		}
	}

	public void OnInvestClicked()
	{
		// Sends the investment action, then redraws the panel right away; a later
		// MessageRefreshPlanet redraws it again through OnMessage.
		Core.Client.Send(new ActionMinorCivInvestment(civ));
		refreshIndependentPlanetInfo();
	}
}
