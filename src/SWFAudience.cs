/*
 * Runs the diplomatic audience screen of a Scaleform movie. It reads relationship, civilization
 * and deal data from the backend, packs them into strings with FlashString and pushes them to the
 * movie through CallSWFMethod; button presses come back through the public handlers. The
 * trade-table deal lives in currentDeal: AddDealItem, RemoveDealItem and UpdateDealItem change it,
 * then UpdateDeal re-sends both table columns and calls RefreshAudienceData, which rebuilds the
 * item lists and checks their availability against that same deal. dealsMap caches item instances
 * by name for each side, so clicks that carry only a name can be resolved; the list builders fill
 * it, so a refresh must run before any lookup. currentState mirrors the movie's state and decides
 * whether negotiation checks run and which keys OnUpdate handles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Scaleform;
using UnityEngine;

using Backend.Core;
using Backend.Civilizations;
using Backend.Diplomacy;
using Backend.Settlements;
using Backend.Espionage;
using Backend.Research;


/// <summary>
/// Screen controller that sits between the audience movie and StageAudienceView; results such as
/// proposing, answering, going back or breaking a treaty leave through the Action fields below.
/// </summary>
public class SWFAudience : SWFMovie
{

	/// <summary>
	/// The int value of each member is what ChangeState sends to the movie's setState, so the
	/// numbering must match the movie.
	/// </summary>
	public enum SWFAudienceState
	{
		MAIN = 0, //SDeclarationSection2 & sNegotiateSection
		DECLARATIONS = 1, // DeclarationSection31ButtonHandler
		NEGOCIATIONS = 2, // sNegotiateSection
		EXIT = 3, // this._visible = false
		EMPTY = 4,
		BREAK_TREATIES = 5 // Unilaterally Repeal
	};

	#region callbacks
	/// <summary>
	/// Hooks set by the owner of this screen; most of the handlers that fire them skip a hook left
	/// null.
	/// </summary>
	public Action onGoodByeButtonCallback = null;
	public Action onBackButtonCallback = null;
	public Action onNegociateButtonCallback = null;
	public Action onDeclareWarCallback = null;
	public Action<DealItem> onBreakTreatButtonCallback = null;
	public Action<Deal, bool> onResponseDealCallback = null;
	public Action<Deal> onRequestFeedbackCallback = null;
	public Action<Deal> onProposeDealCallback = null;
	public Action onTradeTableHideEnd = null;
	public Action onTradeTableRestoreEnd = null;
	public Action onShowDropdownCallback = null;
	public Action onHideDropdownCallback = null;  
	#endregion


	/// <summary>
	/// Changed only by ChangeState, so the movie always receives the same value; it starts EMPTY
	/// until Init or a pre-render call sets it.
	/// </summary>
	private SWFAudienceState currentState = SWFAudienceState.EMPTY;
	/// <summary>
	/// The deal on the trade table, or null outside a negotiation. CheckForStartDeals, UpdateDeal,
	/// AddDealItem and ShowDeclarationState set it; CancelDeal, Close and OnStageClose clear it.
	/// </summary>
	private Deal currentDeal = null;
	/// <summary>
	/// Item name to instance, one inner map per side. Both inner maps are created in the
	/// constructor, so dealsMap[Offer] and dealsMap[Demand] never miss, although a name inside them
	/// can.
	/// </summary>
	private Dictionary<Deal.ItemSide, Dictionary<string, DealItem>> dealsMap = new Dictionary<Deal.ItemSide, Dictionary<string, DealItem>>();
	/// <summary>
	/// Names of the treaties that can currently be broken, rebuilt on every SetBreakableTreaties;
	/// BreakTreaty acts only on names found here.
	/// </summary>
	private Dictionary<string, Type> pactTypes = new Dictionary<string, Type>();
	/// <summary>
	/// Floors used by AddDealItem when the incoming parameter is 1 or less, including the default
	/// -1.
	/// </summary>
	private const int minCreditsPayment = 1;
	private const int minLongTermPaymentCount = 1;
	private const int minGMFSharesExchange = 1;
	private const int minResourceExchangeCount = 1;

    public SWFAudience(string swfPath) : base(swfPath, ScaleModeType.SM_ShowAll)
	{
		Dictionary<string, DealItem> auxItems = new Dictionary<string, DealItem>();
		dealsMap.Add(Deal.ItemSide.Offer, auxItems);

		Dictionary<string, DealItem> auxDemands = new Dictionary<string, DealItem>();
		dealsMap.Add(Deal.ItemSide.Demand, auxDemands);
	}

	#region Refresher

	/// <summary>
	/// FlashString is one shared buffer that each builder clears, so every builder's result has to
	/// be taken as a string before the next builder runs; that is why the lists are held in locals
	/// one after another. Each Set* call sends its own SWF method, and FillAudienceScreen goes
	/// last.
	/// </summary>
	public void RefreshAudienceData()
	{
		Relationship relationship = GetRelationship();

		string ownerDiploInfo = GetCivDiplomacyData(relationship.owner);
		string targetDiploInfo = GetCivDiplomacyData(relationship.target, true);

        // Declarations are read from the Offer side only, and that same string later decides
        // whether the declarations button is enabled.
        string offers = GetDeclarations(relationship, Deal.ItemSide.Offer);
        string subsets = GetNegociations(relationship, Deal.ItemSide.Offer);
        string propositions = GetNegociations(relationship, Deal.ItemSide.Demand);

		SetTradeableColonies(relationship);
		SetTradeableTechApps(relationship);
		SetRacesNotAtWar(relationship);
		SetBreakableTreaties(relationship);
		SetTradeableAgents(relationship);

		Relationship.DiplomaticStatus status = relationship.GetDiplomaticStatus();

		// Turns the status into the int code the movie expects: NEUTRAL 0, ALLIED 1, ATWAR 2,
		// TRUCE 3, PEACE 5, and INVALID or any other value 4.
		int ds = 0;
		switch (status)
		{
			case Relationship.DiplomaticStatus.NEUTRAL:
				ds = 0;
				break;
			case Relationship.DiplomaticStatus.ALLIED:
				ds = 1;
				break;
			case Relationship.DiplomaticStatus.ATWAR:
				ds = 2;
				break;
			case Relationship.DiplomaticStatus.TRUCE:
				ds = 3;
				break;
			case Relationship.DiplomaticStatus.PEACE:
				ds = 5;
				break;
			case Relationship.DiplomaticStatus.INVALID:
			default:
				ds = 4;
				break;
		}

		bool warDeclarationEnabled = relationship.CanDeclareWar();
		bool setDeclarationEnabled = false;

		// The declarations button turns on only when at least one declaration was serialized and
		// the two civilizations are not at war.
		if (offers != null && offers != string.Empty && offers.Length>0 && !relationship.isAtWar)
		{
			setDeclarationEnabled = true;
		}
		CallSWFMethod("SetWarDeclarationEnabled", warDeclarationEnabled);
		CallSWFMethod("SetDeclarationEnabled", setDeclarationEnabled);

		// Sends the target race's UI icon index, the three lists, both civilization blocks, the
		// at-war flag and the status code from the switch above.
		CallSWFMethod("FillAudienceScreen", relationship.target.race.iconIndexInUI, offers, subsets, propositions, ownerDiploInfo, targetDiploInfo, relationship.IsAtWar, ds);
	}

	/// <summary>
	/// Both declaration buttons are switched off and the screen goes straight to EXIT, so this
	/// audience offers no trade table. The leader name is the first emperor name, which
	/// FirstOrDefault makes null when the list is empty. Status code 2 is the same code
	/// RefreshAudienceData uses for ATWAR.
	/// </summary>
	public void RefreshAudienceDataAntaran(MajorCivilization localCivilization, AntaranCivilization antaranCivilization)
	{
		CallSWFMethod("SetWarDeclarationEnabled", false);
		CallSWFMethod("SetDeclarationEnabled", false);

		string leaderName = antaranCivilization.race.emperorNames.FirstOrDefault();
		string diplomaticStatus = Relationship.DiplomaticStatus.ATWAR.ToString();

		CallSWFMethod("SetLeaderName", leaderName, Localization.Get().GetText("DIPLOMATIC_STATUS_WAR"), 2);

        ChangeState(SWFAudienceState.EXIT);
	}
	#endregion

	#region State manipulation

	/// <summary>
	/// Puts the screen in EMPTY and hides the message and the disposition bar; no data is sent.
	/// </summary>
	public void Init()
	{
		ChangeState(SWFAudienceState.EMPTY);

		HideMessage();
		HideDispositionBar();
	}
	

	/// <summary>
	/// The state is set to EMPTY before the refresh on purpose. CanAddItemToTradeTable runs its
	/// checks only in NEGOCIATIONS, so every proposition in the first fill is marked available and
	/// carries no red reasons.
	/// </summary>
	public void OnPreRenderer(bool interactsWithHumanPlayer)
	{
		ChangeState(SWFAudienceState.EMPTY);

		SetIsOnline(interactsWithHumanPlayer);
		RefreshAudienceData();
	}
	
	public void OnAntaranAudiencePreRenderer(MajorCivilization localCivilization, AntaranCivilization antaranCivilization)
	{
		ChangeState(SWFAudienceState.EMPTY);

		SetIsOnline(false); // Antaran should be always "offline"

		RefreshAudienceDataAntaran(localCivilization, antaranCivilization);
	}
	
	public void ShowExitState()
	{
		ChangeState(SWFAudienceState.EXIT);
	}

	/// <summary>
	/// Tooltips are switched off before the state change reaches the movie.
	/// </summary>
	public void ShowMainState()
	{
		EnableTootlips(false);

		ChangeState(SWFAudienceState.MAIN);
	}

    /// <summary>
    /// An incoming deal goes through the same path as a new one: StartDeal switches to NEGOCIATIONS
    /// and UpdateDeal makes the deal current.
    /// </summary>
    public void ShowPropositionState(Deal incomingDeal)
	{
		StartDeal(incomingDeal);
	}


	/// <summary>
	/// Takes the deal held by the stage and only raises the warning in the movie; currentState is
	/// left as it was.
	/// </summary>
	public void ShowDeclarationState()
	{
		currentDeal = GetCurrentStageDeal();

		CallSWFMethod("SetIncomingWarning");
	}

	/// <summary>
	/// Returns the reasons why dealItemToAdd cannot go on the given side of the table; an empty
	/// list means it can. Entries are either localization keys or text that is already formatted.
	/// The caller counts every entry, empty ones too, as "unavailable".
	/// </summary>
	private List<string> CanNegociate(Relationship relationship, Deal dealOnTradeTable, DealItem dealItemToAdd, Deal.ItemSide side)
	{

		List<string> unavailableReasons = new List<string>();

		// if it's a treaty closure in progress, don't check anything, just try to close the deal
        if (StageAudienceView.Instance.IsDealBlocked())
		{
			// The single empty string makes GetNegociations mark the item unavailable, but it is
			// filtered out before display, so no reason text appears.
			unavailableReasons.Add(string.Empty);
			return unavailableReasons;
		}

		// localCiv is whichever side of the relationship belongs to the local player, appliedCiv
		// is the other one, and sideCivilization is the civilization that would give the item on
		// this side.
		MajorCivilization localCiv = ((relationship.target.ID == Client.GetLocalCivilizationID()) ? relationship.target : relationship.owner);
		MajorCivilization appliedCiv = ((localCiv.ID == relationship.target.ID) ? relationship.owner : relationship.target);
		MajorCivilization sideCivilization = ((side == Deal.ItemSide.Offer) ? localCiv : appliedCiv);

		// Symmetric items, and asymmetric items on the Offer side, are checked from the
		// relationship as it is. Demand items are checked on the inverse relationship, so the
		// counterpart's own view decides.
		if (dealItemToAdd.isSymmetric)
		{
			unavailableReasons.AddRange(dealItemToAdd.GetUnavailableReasons(relationship));
		}
		else
		{
			if (side == Deal.ItemSide.Offer)
			{
				unavailableReasons.AddRange(dealItemToAdd.GetUnavailableReasons(relationship));
			}
			else if (side == Deal.ItemSide.Demand)
			{
				unavailableReasons.AddRange(dealItemToAdd.GetUnavailableReasons(relationship.GetInverseRelationship()));
			}
		}

		int fromID = (side == Deal.ItemSide.Offer) ? localCiv.ID : appliedCiv.ID;

		DealItem dealItemAlreadyOnNegotationTable = null;

		// An active item of the same type is looked up among the items given by that side, or with
		// fromID -1 for symmetric items. If one exists and the reasons already include the
		// already-has-deal key, the table checks below are skipped.
		if (!dealItemToAdd.isSymmetric)
		{
			dealItemAlreadyOnNegotationTable = relationship.GetActiveDealItems(dealItemToAdd.GetType(), fromID).FirstOrDefault();
		}
		else
		{
			dealItemAlreadyOnNegotationTable = relationship.GetActiveDealItems(dealItemToAdd.GetType(), -1).FirstOrDefault();
		}

		if (dealItemAlreadyOnNegotationTable != null)
		{
			if (unavailableReasons.Any(m => m == DealItem.UNAVAILABLE_ALREADY_HAS_DEAL))
			{
				return unavailableReasons;
			}
		}

		bool thereIsAlreadyADealItemOfThatType = false;

		// Items unique in a deal clash with any item of the same type; other items clash only with
		// one given by the same civilization.
		if (dealOnTradeTable != null)
		{
			if (dealItemToAdd.isUniqueInDeal)
			{
				thereIsAlreadyADealItemOfThatType = dealOnTradeTable.GetItems().Any(m => m.GetType() == dealItemToAdd.GetType());
			}
			else
			{
				thereIsAlreadyADealItemOfThatType = dealOnTradeTable.GetItems().Any(m => m.GetType() == dealItemToAdd.GetType() && m.fromID == sideCivilization.ID);
			}

		}

		// Colonies, tech applications and offensive pacts are exempt from the duplicate rule
		// because several can sit on the table at once. Their limits are enforced below by
		// comparing counts.
		if (thereIsAlreadyADealItemOfThatType
		    && dealItemToAdd.GetType() != typeof(GiveColony)
		    && dealItemToAdd.GetType() != typeof(TechAppTrade)
		    && dealItemToAdd.GetType() != typeof(OffensivePact))
		{
			unavailableReasons.Add(StringEnrichment.Format(Localization.Get().GetText(DealItem.UNAVAILABLE_ALREADY_IN_TRADE_TABLE), Localization.Get().GetText(dealItemToAdd.GetDealItemName())));
			return unavailableReasons;
		}

		// The civilization on this side can stack pacts until it has one for every civilization it
		// can declare war on. With 2 such targets and 2 pacts already on this side, the all-races
		// reason is added. The relationship is read again from the stage and inverted for Demand.
		if (dealItemToAdd.GetType() == typeof(OffensivePact) && dealOnTradeTable != null)
		{
			Relationship auxRelationship = null;
			if (side == Deal.ItemSide.Offer)
				auxRelationship = GetRelationship();
			else if (side == Deal.ItemSide.Demand)
				auxRelationship = GetRelationship().GetInverseRelationship();

			MajorCivilization[] ownerDeclareWarOnTargets = auxRelationship.GetOwnerDeclareWarOnTargets().ToArray();
			OffensivePact[] offensivePacts = dealOnTradeTable.GetItems(typeof(OffensivePact), side).Cast<OffensivePact>().ToArray();

			if (offensivePacts.Length > 0 && offensivePacts.Length == ownerDeclareWarOnTargets.Length)
			{
				unavailableReasons.Add(StringEnrichment.Format(Localization.Get().GetText(DealItem.ALL_RACES_TO_CAN_DECLARE_WAR_IN_TRADE_TABLE), Localization.Get().GetText(auxRelationship.owner.race.femaleSingularDemonymKey)));
			}
		}
		else if (dealItemToAdd.GetType() == typeof(TechAppTrade) && dealOnTradeTable != null)
		{
			// Same count limit for tech applications. Once every application the owner can share
			// is already on the table for this side, for example 4 of 4, another one is refused.
			TechApplication[] ownerTechnologyHasNotYetAcceptedTarget = null;

			Relationship auxRelationship = null;
			if (side == Deal.ItemSide.Offer)
				auxRelationship = GetRelationship();
			else if (side == Deal.ItemSide.Demand)
				auxRelationship = GetRelationship().GetInverseRelationship();

			ownerTechnologyHasNotYetAcceptedTarget = auxRelationship.GetOwnerTechnologyApplicationToShare().ToArray();
			TechAppTrade[] techAppTrade = dealOnTradeTable.GetItems(typeof(TechAppTrade), side).Cast<TechAppTrade>().ToArray();

			if (ownerTechnologyHasNotYetAcceptedTarget.Length > 0 && ownerTechnologyHasNotYetAcceptedTarget.Length == techAppTrade.Length)
			{
				unavailableReasons.Add(StringEnrichment.Format(Localization.Get().GetText(DealItem.ALL_TECHS_TO_TRADE_IN_TRADE_TABLE), auxRelationship.owner.race.Name));
			}
		}
		else if (dealItemToAdd.GetType() == typeof(GiveColony) && dealOnTradeTable != null)
		{
			// Demand takes colonies from the target and Offer from the owner. If that civilization
			// has 3 tradeable colonies and 3 of its GiveColony items are already on the table, the
			// all-colonies reason is added. If it has none, every earlier reason is dropped and
			// replaced by the not-enough-colonies text.
			MajorCivilization sourceCivilization = null;
			Colony[] tradableColonies = null;

			if (side == Deal.ItemSide.Demand)
			{
				tradableColonies = GetRelationship().GetTargetTradeableColonies();
				sourceCivilization = GetRelationship().target;
			}
			else
			{
				tradableColonies = GetRelationship().GetOwnerTradeableColonies();
				sourceCivilization = GetRelationship().owner;
			}

			int sourceColonies = tradableColonies.Length;
			if (sourceColonies > 0 && dealOnTradeTable != null)
			{
				int alreadyOnTradeTable = dealOnTradeTable.GetItems().Where(m => m.GetType() == typeof(GiveColony) && m.fromID == sourceCivilization.ID).Count();
				if (sourceColonies == alreadyOnTradeTable)
				{
					unavailableReasons.Add(StringEnrichment.Format(Localization.Get().GetText(DealItem.ALL_COLONIES_TO_TRADE_IN_TRADE_TABLE), Localization.Get().GetText(sourceCivilization.race.femaleSingularDemonymKey)));
				}
			}
			else
			{
				unavailableReasons.Clear();
				unavailableReasons.Add(StringEnrichment.Format(Localization.Get().GetText(DealItem.UNAVAILABLE_NOT_ENOUGH_COLONIES), Localization.Get().GetText(sourceCivilization.race.femaleSingularDemonymKey)));
			}
		}
		else if (dealItemToAdd is PrisonerExchange && currentDeal != null)
		{
			if (currentDeal.GetItems(typeof(PrisonerExchange), side).Count() > 0)
			{
				unavailableReasons.Add(DealItem.UNAVAILABLE_NO_CAPTURED_AGENTS);
			}
		}
		else if (dealItemToAdd.GetType() == typeof(CreditsPayment) || dealItemToAdd.GetType() == typeof(ResearchTreaty) || dealItemToAdd.GetType() == typeof(TradeTreaty))
		{
			if (dealOnTradeTable != null)
			{
				if (dealOnTradeTable.GetItems().Any(m => m.GetImmediateCreditCost() > 0))
				{
					if (dealItemToAdd.isSymmetric)
					{
						if (!CanPayForThis(localCiv, dealOnTradeTable, dealItemToAdd))
						{
							string text = (side == Deal.ItemSide.Offer) ? DealItem.UNAVAILABLE_NOT_ENOUGH_CREDITS : DealItem.UNAVAILABLE_COUNTERPART_NOT_ENOUGH_CREDITS;
							text = StringEnrichment.Format(Localization.Get().GetText(text), dealItemToAdd.GetImmediateCreditCost());
							unavailableReasons.Add(text);
						}
						if (!CanPayForThis(appliedCiv, dealOnTradeTable, dealItemToAdd))
						{
							string text = (side == Deal.ItemSide.Offer) ? DealItem.UNAVAILABLE_COUNTERPART_NOT_ENOUGH_CREDITS : DealItem.UNAVAILABLE_NOT_ENOUGH_CREDITS;
							text = StringEnrichment.Format(Localization.Get().GetText(text), dealItemToAdd.GetImmediateCreditCost());
							unavailableReasons.Add(text);
						}
					}
					else
					{
						if (!CanPayForThis(sideCivilization, dealOnTradeTable, dealItemToAdd))
						{
							string text = string.Empty;
							if (side == Deal.ItemSide.Offer)
								text = DealItem.UNAVAILABLE_NOT_ENOUGH_CREDITS;
							if (side == Deal.ItemSide.Demand)
								text = DealItem.UNAVAILABLE_COUNTERPART_NOT_ENOUGH_CREDITS; // Not our problem!

							text = StringEnrichment.Format(Localization.Get().GetText(text), dealItemToAdd.GetImmediateCreditCost());
							unavailableReasons.Add(text);
						}
					}
				}
			}
		}

		return unavailableReasons;
	}

	/// <summary>
	/// Serializes the proposition list for one side: the relationship's own list for Offer, the
	/// inverse relationship's list for Demand. It also refreshes dealsMap with the instances it
	/// sends. Each struct holds the name twice, the localized description with any reasons in red,
	/// an empty string, -1 and the availability flag.
	/// </summary>
	private string GetNegociations(Relationship relationship, Deal.ItemSide side)
	{
		
		List<DealItem> deals = null;
		if (side == Deal.ItemSide.Offer)
			deals = relationship.GetAllPropositions();
		else if (side == Deal.ItemSide.Demand)
			deals = relationship.GetInverseRelationship().GetAllPropositions();

		FlashString.Clear();
		foreach (DealItem propositionDealItem in deals)
		{
			// Resource exchanges the relationship reports as unavailable are left out of the list
			// entirely instead of being shown greyed out.
			if (propositionDealItem is TradeableResourceExchange && !propositionDealItem.IsAvailable(relationship))
			{
				continue;
			}

			// The entry is removed and added again, so the map always holds the instance sent most
			// recently; AddDealItem later finds that instance by name.
			if (dealsMap[side].ContainsKey(propositionDealItem.GetDealItemName()))
			{
				dealsMap[side].Remove(propositionDealItem.GetDealItemName());
			}

			dealsMap[side].Add(propositionDealItem.GetDealItemName(), propositionDealItem);

			FlashString.PushStruct();

			FlashString.Append(propositionDealItem.GetDealItemName());
			FlashString.Append(propositionDealItem.GetDealItemName());

			bool isAvaliable = false;
			string message = propositionDealItem.GetDealItemDescription();

			List<string> unavailableReasons = CanAddItemToTradeTable(relationship, side, currentDeal, propositionDealItem);

			isAvaliable = unavailableReasons.Count == 0; // the item is available (with no dependencies) only if unavailableReasons is 0

			unavailableReasons = unavailableReasons.Where(m => !String.IsNullOrEmpty(m)).ToList(); //removes empty unavailableReason strings

			string unavailableReasonLoc = string.Empty;
			for (int j = 0; j < unavailableReasons.Count; j++)
			{
				// Every reason is localized and ends with a newline, so two reasons A and B become
				// "A\nB\n" before they are wrapped in the red font tag.
				unavailableReasonLoc += Localization.Get().GetText(unavailableReasons[j]) + "\n";
			}
			

			if (unavailableReasons.Count > 0)
			{
				string messageDecoration = "ff0000"; // red

				string unavailableReason = "<font color='#" + messageDecoration + "'>" + Localization.Get().GetText(unavailableReasonLoc) + "</font>";

				message = Localization.Get().GetText(message) + "\n\n" + unavailableReason;
			}

			FlashString.Append(StringEnrichment.Get().GetLoc(message));
			FlashString.Append(string.Empty);
			FlashString.Append(-1);
			FlashString.Append(isAvaliable);

			FlashString.PopStruct();
		}

		return FlashString.ToString();
	}

	/// <summary>
	/// Serializes the declarations the owner of the chosen relationship can make. Demand reads the
	/// inverse relationship.
	/// </summary>
	private string GetDeclarations(Relationship audienceRelationship, Deal.ItemSide side)
	{
		Relationship currentRelationship = audienceRelationship;

		// if it's a One Sided Deal, getting declarations from the target it's inverse

		if (side == Deal.ItemSide.Demand)
		{
			currentRelationship = audienceRelationship.GetInverseRelationship();
		}

		List<DealItem> offers = currentRelationship.GetAvailableDeclarations();

		FlashString.Clear();

		// At war, the list is a single empty struct and dealsMap is not touched, so declaration
		// names are not mapped while the war lasts.
		if (currentRelationship.IsAtWar)
		{
			FlashString.PushStruct();

			FlashString.PopStruct();

			return FlashString.ToString();
		}

		foreach (DealItem dealItem in offers)
		{
			// Unlike GetNegociations, an existing entry is kept, so the first instance stored
			// under a name stays the one that SendDeclaration uses.
			if (!dealsMap[side].ContainsKey(dealItem.GetDealItemName()))
			{
				dealsMap[side].Add(dealItem.GetDealItemName(), dealItem);
			}

			// The war declaration is stored in the map but not listed; ProcessAudienceDeals routes
			// that name to onDeclareWarCallback on its own.
			if (dealItem.GetType() == typeof(WarDeclaration))
				continue;

			FlashString.PushStruct();
			FlashString.Append(dealItem.GetDealItemName());
			FlashString.Append(dealItem.GetDealItemName());
			FlashString.Append(dealItem.IsAvailable(currentRelationship));
			FlashString.PopStruct();
		}

		return FlashString.ToString();
	}

    #endregion

    /// <summary>
    /// Builds one civilization's info block in a fixed field order that the movie reads by
    /// position. It holds identity and totals, an allies struct and an enemies struct (each closed
    /// by an empty string), status, disposition and tone when civ is not the local player, then
    /// emperor, rounded credits and alive. With isEnemy on a living civilization, intel sections
    /// follow.
    /// </summary>
    private string GetCivDiplomacyData(Civilization civ, bool isEnemy = false)
	{
		FlashString.Clear();
		FlashString.Append(civ.race.logo);
		FlashString.Append(civ.race.color);
		FlashString.Append(civ.Name);
		FlashString.Append(civ.Colonies.Count);
		FlashString.Append(civ.GetTotalPopulation());
		FlashString.Append(civ.GetTotalMarines());
		FlashString.Append(civ.GetTotalShips());

		Civilization localCiv = Client.GetUniverse().GetLocalPlayerCivilization();

		Civilization[] knownCivEnemies = civ.diplomacy.GetEnemies();
		Civilization[] knownCivFriends = civ.diplomacy.GetAllies();

		FlashString.PushStruct();
		foreach (Civilization knownCivFriend in knownCivFriends)
		{
			FlashString.PushStruct();
			FlashString.Append(knownCivFriend.Name);
			FlashString.Append(knownCivFriend.race.iconIndexInUI);
			FlashString.Append(knownCivFriend.race.color);
			FlashString.PopStruct();
		}
		FlashString.Append(string.Empty);
		FlashString.PopStruct();

		FlashString.PushStruct();
		foreach (Civilization knownCivEnemy in knownCivEnemies)
		{
			FlashString.PushStruct();
			FlashString.Append(knownCivEnemy.Name);
			FlashString.Append(knownCivEnemy.race.iconIndexInUI);
			FlashString.Append(knownCivEnemy.race.color);
			FlashString.PopStruct();
		}
		FlashString.Append(string.Empty);
		FlashString.PopStruct();


		if (civ != localCiv)
		{
			FlashString.Append(GetDiplomaticStatus(civ));
			float disposition = -1f;

			// Maps disposition d to (d + 1) * 0.5 with a floor of 0.07. For example, d = 0 gives
			// 0.5 and d = -1 gives 0, which is raised to 0.07.
			disposition = Mathf.Max(0.07f, ((civ.GetRelationshipWith(localCiv).GetCurrentDisposition() + 1f) * 0.5f));

			FlashString.Append(disposition.ToString());
			FlashString.Append("FE_DIPLOMATIC_TONE_" + civ.GetRelationshipWith(localCiv).GetDiplomaticTone().ToString());
		}

		FlashString.Append(civ.EmperorName);
		// Math.Round with 0 digits rounds halves to even by default, so 2.5 billion credits is
		// sent as 2 and 3.5 as 4.
		FlashString.Append((int)System.Math.Round(civ.billionCredits, 0));
		FlashString.Append(civ.IsAlive);

		if (isEnemy && civ.IsAlive)
		{
			FlashString.Append(civ.homePlanet.Name);

			int numericPlanetsDiscoveredBy = 0; 
			// Counts the known planets whose known colony belongs to a civilization of the same
			// race key as civ.
			foreach (KnownPlanetData item in Client.GetLocalPlayerCivilization().GetKnownPlanets())
			{
				if (item.knownColony != null && civ.race.key == item.knownColony.Owner.race.key)
				{
					numericPlanetsDiscoveredBy++;
				}
			}
			FlashString.Append(numericPlanetsDiscoveredBy);

			int numbericFleetsDetected = 0; 
			// Counts fleets in the local player's visibility range that belong to a major
			// civilization of civ's race.
			foreach (Backend.Fleets.Fleet item in Client.GetLocalPlayerCivilization().GetFleetsInVisibilityRange())
			{
				if (item.owner.IsMajorCivilization() && civ.race.key == item.owner.race.key)
				{
					numbericFleetsDetected++;
				}
			}
			FlashString.Append(numbericFleetsDetected);

			Relationship rel = civ.GetRelationshipWith(localCiv);
			List<DealItem> symmetricalDealItems = new List<DealItem>();
			List<DealItem> asymmetricalDealItems = new List<DealItem>();

			// Sorts the active items of the relationship into two lists. Symmetric items go into
			// both. Asymmetric items given by civ go only into asymmetricalDealItems, and those
			// given by the other side go only into symmetricalDealItems.
			foreach (var item in rel.GetActiveDealItems())
			{
				if (item.isSymmetric)
				{
					symmetricalDealItems.Add(item);
					asymmetricalDealItems.Add(item);
				}
				else
				{
					if (item.fromID == civ.ID)
					{
						asymmetricalDealItems.Add(item);
					}
					else
					{
						symmetricalDealItems.Add(item);
					}
				}
			}

			FlashString.PushStruct(); //White Section
			FlashString.PushStruct(); //White Section

			// An empty list still gets one empty entry ahead of the stopper, so the section never
			// reaches the movie without entries.
			if (symmetricalDealItems.Count == 0)
			{
				FlashString.Append(string.Empty);
			}

			for (int i = 0; i < symmetricalDealItems.Count; i++)
			{
				FlashString.PushStruct();

				FlashString.Append(symmetricalDealItems[i].GetDealItemName());
				FlashString.Append(Localization.Get().GetText(symmetricalDealItems[i].GetDealItemName()));
				FlashString.Append(symmetricalDealItems[i].GetDealItemDescription());
				FlashString.Append(symmetricalDealItems[i].GetParameterLegend());
				FlashString.Append(symmetricalDealItems[i].GetParameter());
				FlashString.Append(true);
				FlashString.Append(symmetricalDealItems[i].icon);

				FlashString.PopStruct();
			}

			FlashString.Append(string.Empty); // stoper

			FlashString.PopStruct();
			FlashString.PushStruct(); //Blue Section

			if (asymmetricalDealItems.Count == 0)
			{
				FlashString.Append(string.Empty);
			}

			for (int i = 0; i < asymmetricalDealItems.Count; i++)
			{
				FlashString.PushStruct();

				FlashString.Append(asymmetricalDealItems[i].GetDealItemName());
				FlashString.Append(Localization.Get().GetText(asymmetricalDealItems[i].GetDealItemName()));
				FlashString.Append(asymmetricalDealItems[i].GetDealItemDescription());
				FlashString.Append(asymmetricalDealItems[i].GetParameterLegend());
				FlashString.Append(asymmetricalDealItems[i].GetParameter());
				FlashString.Append(true);
				FlashString.Append(asymmetricalDealItems[i].icon);

				FlashString.PopStruct();
			}

			FlashString.Append(string.Empty); // stoper

			FlashString.PopStruct();
			FlashString.PopStruct();


			// Embassy access is granted either by an accepted embassy or by the local empire
			// having infiltrated civ.
			bool hasEmbassy = false;

			if (civ.GetRelationshipWith(localCiv) != null)
			{
				hasEmbassy = civ.GetRelationshipWith(localCiv).HasAcceptEmbassy();

				if (!hasEmbassy)
				{
					hasEmbassy = ((MajorCivilization)localCiv).IsEmpireInfiltrated(civ.ID);
				}
			}

			FlashString.Append(hasEmbassy);
			FlashString.Append(civ.GetTotalPopulation());
			FlashString.Append(civ.GetTotalMarines());
			FlashString.Append((int)System.Math.Round(civ.billionCredits, 0));
			FlashString.PushStruct(); //fillObject_Red
			// Writes one struct per other major civilization. Civilizations the local player knows
			// get race key, status code, color and logo; the rest get the placeholder values
			// below.
			List<Civilization> auxKnownCivilizations = Client.GetUniverse().Civilizations.Where(m => m.IsMajorCivilization()).ToList();
			for (int i = 0; i < auxKnownCivilizations.Count; i++)
			{
				Civilization knownCiv = auxKnownCivilizations[i];
				if (knownCiv.ID == civ.ID) continue;

				FlashString.PushStruct();

				// A civilization counts as known when it is the local player or the local player
				// has a relationship with it.
				if (knownCiv.ID == localCiv.ID || localCiv.HasRelationshipWith(knownCiv))
				{
					FlashString.Append(knownCiv.race.key);
					// 0 no known 1 Freind 2 Neutral 3 Enemy
					if (civ.IsAlive && knownCiv.IsAlive && civ.HasRelationshipWith(knownCiv))
					{
						int diplomaticStatus = 0;
						if (civ.diplomacy.AlliedWith(knownCiv))
						{
							diplomaticStatus = 1;
						}
						else if (civ.diplomacy.AtWarWith(knownCiv))
						{
							diplomaticStatus = 3;
						}
						else
						{
							diplomaticStatus = 2;
						}
						FlashString.Append(diplomaticStatus);
					}
					else
					{
						FlashString.Append(0);
					}

					FlashString.Append(knownCiv.race.color);
					FlashString.Append(knownCiv.race.logo);
				}
				else
				{
					FlashString.Append("race_unknown");
					FlashString.Append(0);
					FlashString.Append(12369084); // 0xbcbcbc
					FlashString.Append("assets/races/UNKNOWN/logo.png");
				}

				FlashString.PopStruct();
			}

			FlashString.Append(string.Empty);  // stoper

			FlashString.PopStruct();
		}

		return FlashString.ToString();
	}

	/// <summary>
	/// Returns major civilizations with the local player first. When majorCivilization is the local
	/// one, the front end's known civilizations come next. Every remaining major civilization
	/// follows in universe order, and Contains keeps out any that are already listed.
	/// </summary>
	private List<Civilization> GetKnowCivilizationsByOrder(MajorCivilization majorCivilization)
	{
		List<Civilization> civilizations = Client.GetUniverse().Civilizations.Where(m => m.IsMajorCivilization()).ToList();
		List<Civilization> knowCivs = new List<Civilization>(civilizations.Count);
		knowCivs.Insert(0, Client.GetLocalPlayerCivilization());

		//Refresh frontEnd Models to DiplomacyView like has contact to Civs
		if (majorCivilization.ID == Client.GetLocalCivilizationID())
		{
			knowCivs.AddRange(GameStage.Ref.GetStage<StageDiplomacyView>().GetKnowMajorCivilizationsInFrontEnd().Cast<Civilization>());
		}

		for (int i = 0; i < civilizations.Count; i++)
		{
			if (!knowCivs.Contains(civilizations[i]) && Client.GetLocalPlayerCivilization() != civilizations[i])
			{
				knowCivs.Add(civilizations[i]);
			}
		}

		return knowCivs;
	}

	/// <summary>
	/// The text is built from the local player's relationship with civ, and a destroyed
	/// civilization is reported before the status is read. INVALID and any other status fall to the
	/// default branch, which logs and returns the unlocalized "INVALID".
	/// </summary>
	public string GetDiplomaticStatus(Civilization civ)
	{
		const string DIPLOMATIC_STATUS_WAR = "DIPLOMATIC_STATUS_WAR";
		const string DIPLOMATIC_STATUS_ALLIANCE = "DIPLOMATIC_STATUS_ALLIANCE";
		const string DIPLOMATIC_STATUS_NEUTRAL = "DIPLOMATIC_STATUS_NEUTRAL";
		const string DIPLOMATIC_STATUS_PEACE = "DIPLOMATIC_STATUS_PEACE";
		const string DIPLOMATIC_STATUS_DESTROYED = "DIPLOMATIC_STATUS_DESTROYED";

		Civilization localPlayer = Client.GetUniverse().GetLocalPlayerCivilization();

		if (!civ.IsAlive)
		{
			return Localization.Get().GetText(DIPLOMATIC_STATUS_DESTROYED);
		}

		Relationship.DiplomaticStatus status = localPlayer.GetRelationshipWith(civ).GetDiplomaticStatus();
		switch (status)
		{
			case Relationship.DiplomaticStatus.ALLIED:
				return Localization.Get().GetText(DIPLOMATIC_STATUS_ALLIANCE);
			case Relationship.DiplomaticStatus.ATWAR:
				return Localization.Get().GetText(DIPLOMATIC_STATUS_WAR);
			case Relationship.DiplomaticStatus.NEUTRAL:
				return Localization.Get().GetText(DIPLOMATIC_STATUS_NEUTRAL);
			case Relationship.DiplomaticStatus.PEACE:
				return Localization.Get().GetText(DIPLOMATIC_STATUS_PEACE);
			case Relationship.DiplomaticStatus.TRUCE:
				// One remaining turn picks the singular key; 3 turns use the plural key with 3
				// filled in.
				int truceTurns = localPlayer.GetRelationshipWith(civ).CeaseFireRemainingTurns();
				if (truceTurns == 1)
				{
					return Localization.Format("DIPLOMATIC_STATUS_TRUCE_SINGULAR", truceTurns);
				}
				return Localization.Format("DIPLOMATIC_STATUS_TRUCE", truceTurns);
			default:
				Client.LogError("Invalid Diplomatic Status");
				return "INVALID";
		}
	}

	#region Negociation & Declaration Related

	/// <summary>
	/// A fresh deal is started before the hook runs, so the hook already sees the screen in
	/// NEGOCIATIONS.
	/// </summary>
	public void OnNegociationCliked()
	{
		StartDeal();

		if (onNegociateButtonCallback != null)
		{
			onNegociateButtonCallback();
		}
	}

    /// <summary>
    /// The state has to change first: UpdateDeal ends in RefreshAudienceData, and availability
    /// checks run only in NEGOCIATIONS.
    /// </summary>
    public void StartDeal(Deal incomingDeal = null)
	{
		ChangeState(SWFAudienceState.NEGOCIATIONS);
		
		CheckForStartDeals(GetRelationship(), incomingDeal);

		UpdateDeal(incomingDeal);
	}

    /// <summary>
    /// An incoming deal is adopted as it is. Otherwise a new deal between owner and target is
    /// created, and when the two are at war it is seeded with a CeaseFire on the Offer side. A null
    /// relationship leaves currentDeal unchanged.
    /// </summary>
    private void CheckForStartDeals(Relationship relationship, Deal incomingDeal = null)
	{
		if (relationship == null)
		{
			return;
		}

		if (incomingDeal != null)
		{
			currentDeal = incomingDeal;
		}
		else if (relationship.IsAtWar)
		{
			currentDeal = new Deal(relationship.owner, relationship.target);

			CeaseFire cfDealItem = new CeaseFire();
			currentDeal.TryToAddItem(relationship, cfDealItem, Deal.ItemSide.Offer);
		}
		else
		{
			currentDeal = new Deal(relationship.owner, relationship.target);
		}
	}

    /// <summary>
    /// Returns to MAIN and drops the deal without refreshing the movie's lists.
    /// </summary>
    public void CancelDeal()
	{
		ChangeState(SWFAudienceState.MAIN);
		
		currentDeal = null;
	}

	/// <summary>
	/// param is ignored; Escape is pointed back at the movie's onBtnBackClicked handler.
	/// </summary>
	public void restoreEscCallback(object param)
	{
		OnRegisterSWFEscapeCallback("onBtnBackClicked");
	}
	
	#endregion

    #region Break Treaties

	/// <summary>
	/// Sends pairs of treaty name and localized break text, closed by an empty string. Names must
	/// be unique within one call, because Dictionary.Add throws on a repeated key.
	/// </summary>
	public void SetBreakableTreaties(Relationship reationship)
	{
		FlashString.Clear();

		List<DealItem> breakableDealsItems = reationship.GetBreakableDealsItems();
		pactTypes.Clear();
		for (int k = 0; k < breakableDealsItems.Count; k++)
		{
			String localizedTreaty = GetBrekeableDealItemKey(breakableDealsItems[k]);
			FlashString.PushStruct();
			FlashString.Append(breakableDealsItems[k].GetDealItemName());
			FlashString.Append(localizedTreaty);
			FlashString.PopStruct();
			pactTypes.Add(breakableDealsItems[k].GetDealItemName(), breakableDealsItems[k].GetType());
		}

		FlashString.Append(string.Empty);

		CallSWFMethod("FillBreakTretiesButtons", FlashString.ToString());
	}

	private string GetBrekeableDealItemKey(DealItem dealItem)
	{
		return Localization.Get().GetText(dealItem.GetBreakKey());
	}

	#endregion

	#region AddDealItems to trade table

	/// <summary>
	/// Sends two lists: civilizations the owner can declare war on, and civilizations the target
	/// can declare war on. From each list it leaves out any civilization already named as the
	/// target of an OffensivePact given by that side in currentDeal.
	/// </summary>
	public void SetRacesNotAtWar(Relationship relationship)
	{
		List<MajorCivilization> ownerDeclareWarOnTargets = relationship.GetOwnerDeclareWarOnTargets();
		List<MajorCivilization> targetDeclareWarOnOwners = relationship.GetInverseRelationship().GetOwnerDeclareWarOnTargets();

		FlashString.Clear();

		FlashString.PushStruct();
		foreach (Civilization civ in ownerDeclareWarOnTargets)
		{
			if (currentDeal != null
			    && currentDeal.GetItems().Any(m => m.GetType() == typeof(OffensivePact)
			    && ((OffensivePact)m).targetCivID == civ.ID
			    && m.fromID == relationship.owner.ID))
			{
				continue;
			}

			FlashString.PushStruct();
			FlashString.Append(civ.Name);
			FlashString.Append(civ.ID);
			FlashString.PopStruct();
		}
		FlashString.Append(string.Empty);
		FlashString.PopStruct();

		FlashString.PushStruct();
		foreach (Civilization civ in targetDeclareWarOnOwners)
		{

			if (currentDeal != null 
			    && currentDeal.GetItems().Any(m => m.GetType() == typeof(OffensivePact)
			    && ((OffensivePact)m).targetCivID == civ.ID
			    && m.fromID == relationship.target.ID))
			{
				continue;
			}

			FlashString.PushStruct();
			FlashString.Append(civ.Name);
			FlashString.Append(civ.ID);
			FlashString.PopStruct();
		}
		FlashString.Append(string.Empty);
		FlashString.PopStruct();

		CallSWFMethod("SetRacesNotAtWar", FlashString.ToString());
	}
	
	/// <summary>
	/// Colonies already on the table as GiveColony items are nulled in the working arrays by
	/// matching the item parameter to the colony ID. Null slots are then skipped, so the movie
	/// offers only colonies not yet added. The owner's list comes first, then the target's.
	/// </summary>
	public void SetTradeableColonies(Relationship relationship)
	{
		Colony[]  tradableColonies = relationship.GetOwnerTradeableColonies();

		if (currentDeal != null && currentDeal.GetItems(typeof(GiveColony), Deal.ItemSide.Offer) != null)
		{
			foreach (DealItem aux in currentDeal.GetItems(typeof(GiveColony), Deal.ItemSide.Offer))
			{
				for (int i = 0; i < tradableColonies.Length; i++)
				{
					if (tradableColonies[i] == null)
					{
					}
					else
					{
						if (aux.GetParameter() == tradableColonies[i].ID)
						{
							tradableColonies[i] = null;
						}
					}
				}
			}
		}

		Colony[]  tradableTargetColonies = relationship.GetTargetTradeableColonies();

		if (currentDeal != null &&  currentDeal.GetItems(typeof(GiveColony), Deal.ItemSide.Demand) != null )
		{
			foreach (DealItem aux in currentDeal.GetItems(typeof(GiveColony), Deal.ItemSide.Demand))
			{
				for (int i = 0; i < tradableTargetColonies.Length; i++)
				{
					if (tradableTargetColonies[i] == null)
					{
					}
					else
					{
						if (aux.GetParameter() == tradableTargetColonies[i].ID)
						{
							tradableTargetColonies[i] = null;
						}
					}
				}
			}
		}

		FlashString.Clear();

		FlashString.PushStruct();
		foreach (Colony col in tradableColonies)
		{
			if (col == null)
			{

			}
			else
			{
				FlashString.PushStruct();
				FlashString.Append(col.ColonizedPlanet.Name);
				FlashString.Append(col.ID);
				FlashString.PopStruct();
			}
		}
		FlashString.Append(string.Empty);
		FlashString.PopStruct();


		FlashString.PushStruct();
		foreach (Colony col in tradableTargetColonies)
		{
			if (col == null)
			{
			}
			else
			{
				FlashString.PushStruct();
				FlashString.Append(col.ColonizedPlanet.Name);
				FlashString.Append(col.ID);
				FlashString.PopStruct();
			}
		}
		FlashString.Append(string.Empty);
		FlashString.PopStruct();
		
		CallSWFMethod("SetTradableColonies", FlashString.ToString());
	}

	/// <summary>
	/// Same filtering as for colonies, applied to captured agents: the relationship's own captives
	/// for Offer and the inverse relationship's for Demand, matched to PrisonerExchange parameters
	/// by agent ID.
	/// </summary>
	private void SetTradeableAgents(Relationship relationship)
	{
		SpyAgent[] tradableAgents = relationship.GetCapturedAgents();

		if (currentDeal != null && currentDeal.GetItems(typeof(PrisonerExchange), Deal.ItemSide.Offer) != null)
		{
			foreach (DealItem aux in currentDeal.GetItems(typeof(PrisonerExchange), Deal.ItemSide.Offer))
			{
				for (int i = 0; i < tradableAgents.Length; i++)
				{
					if (tradableAgents[i] == null)
					{
					}
					else
					{
						if (aux.GetParameter() == tradableAgents[i].ID)
						{
							tradableAgents[i] = null;
						}
					}
				}
			}
		}

		SpyAgent[] tradableTargetAgents = relationship.GetInverseRelationship().GetCapturedAgents();

		if (currentDeal != null && currentDeal.GetItems(typeof(PrisonerExchange), Deal.ItemSide.Demand) != null)
		{
			foreach (DealItem aux in currentDeal.GetItems(typeof(PrisonerExchange), Deal.ItemSide.Demand))
			{
				for (int i = 0; i < tradableTargetAgents.Length; i++)
				{
					if (tradableTargetAgents[i] == null)
					{
					}
					else
					{
						if (aux.GetParameter() == tradableTargetAgents[i].ID)
						{
							tradableTargetAgents[i] = null;
						}
					}
				}
			}
		}

		FlashString.Clear();

		FlashString.PushStruct();
		foreach (SpyAgent agent in tradableAgents)
		{
			if (agent == null)
			{
				
			}
			else
			{
				FlashString.PushStruct();
				FlashString.Append(agent.Name);
				FlashString.Append(agent.ID);
				FlashString.PopStruct();
			}
		}
		FlashString.Append(string.Empty);
		FlashString.PopStruct();
		
		
		FlashString.PushStruct();
		foreach (SpyAgent agent in tradableTargetAgents)
		{
			if (agent == null)
			{

			}
			else
			{
				FlashString.PushStruct();
				FlashString.Append(agent.Name);
				FlashString.Append(agent.ID);
				FlashString.PopStruct();
			}

		}
		FlashString.Append(string.Empty);
		FlashString.PopStruct();
		CallSWFMethod("SetTradableAgents", FlashString.ToString());
	}
	
	/// <summary>
	/// The buffer is cleared once here, and the helper appends one struct per side into it, Offer
	/// before Demand.
	/// </summary>
	private void SetTradeableTechApps(Relationship relationship)
	{
		FlashString.Clear();
		
		RefreshResearchTecnologiesSideMap(relationship.GetOwnerTechnologyApplicationToShare(), Deal.ItemSide.Offer);
		RefreshResearchTecnologiesSideMap(relationship.GetInverseRelationship().GetOwnerTechnologyApplicationToShare(), Deal.ItemSide.Demand);

		CallSWFMethod("SetTradeableTechApps", FlashString.ToString());
	}
	
	/// <summary>
	/// Each application is identified by its position in the SerializedData array, found by key, or
	/// -1 when no key matches. It is left out when currentDeal already holds a TechAppTrade on this
	/// side with the same index and key.
	/// </summary>
	private void RefreshResearchTecnologiesSideMap(TechApplication[] techApplications, Deal.ItemSide side)
	{
		FlashString.PushStruct();
		TechApplication[] localTechApplications = SerializedData<TechApplication>.ToArray();

		for (int i = 0; i < techApplications.Length; i++)
		{
			if (techApplications[i] != null)
			{
				int index = -1;
				string key = string.Empty;
				for (int j = 0; j < localTechApplications.Length; j++)
				{
					if (localTechApplications[j].key == techApplications[i].key)
					{
						index = j;
						key = techApplications[i].key;
						break;
					}
				}
				
				bool hasIt = true;
				
				if (currentDeal != null)
				{
					TechAppTrade[] techAppTradesAdded = currentDeal.GetItems(typeof(TechAppTrade), side).Cast<TechAppTrade>().ToArray();
					TechAppTrade auxTechAppTrade = techAppTradesAdded.FirstOrDefault(m =>  m.GetTechAppIndex() == index && m.GetTechAppKey() == key);
					
					if (auxTechAppTrade != null && auxTechAppTrade.GetTechAppIndex() == index && auxTechAppTrade.GetTechAppKey() == key)
					{
						hasIt = false;
					}
				}
				
				if (hasIt)
				{
					FlashString.PushStruct();
					string techName = techApplications[i].GetName();
					int techLevel = Client.GetUniverse().GetTechLevel(techApplications[i].key);
					
					// The label is the tech name followed by the localized tier text filled with
					// the universe's tech level for that key.
					FlashString.Append(techName  + string.Format(Localization.Get().GetText("UCP_TECH_TIER"), techLevel.ToString()));
					FlashString.Append(index); // instaceID
					FlashString.PopStruct();
				}
			}
		}
		FlashString.Append(string.Empty);
		FlashString.PopStruct();
	}
	
	/// <summary>
	/// side 0 means Offer and 1 means Demand; any other value changes nothing. The first item with
	/// a matching name gets the new parameter. The button counts are always re-sent, but the table
	/// is redrawn only when an item was found.
	/// </summary>
	public void UpdateDealItem(string name, int side, int parameter)
	{
		if (currentDeal == null)
		{
			Client.LogWarning("currentDeal is null");
			return;
		}
		
		bool somethingWasClicked = false;
		if (side == 0) //Offer
		{
			foreach (DealItem di in currentDeal.GetOffer())
			{
				if (di == null)
				{
					Client.LogWarning("item in currentDeal.GetOffer() is null");
				}
				else if (di.GetDealItemName() == name)
				{
					di.SetParameter(parameter);
					somethingWasClicked = true;
					break;
				}
			}
		}
		else if (side == 1) //Demand
		{
			foreach (DealItem di in currentDeal.GetDemand())
			{
				if (di == null)
				{
					Client.LogWarning("item in currentDeal.GetDemand() is null");
				}
				else if (di.GetDealItemName() == name)
				{
					di.SetParameter(parameter);
					somethingWasClicked = true;
					break;
				}
			}
		}

		CallSWFMethod("SetProposeButtonStates", currentDeal.GetDemand().Count(), currentDeal.GetOffer().Count());

		if (somethingWasClicked)
		{
			UpdateDeal();
		}
	}
	
	public void AddDealItem(string name, Deal.ItemSide side, int parameter = -1)
	{
		DealItem di = null;

		Relationship relationship = GetRelationship();

		// Colonies, prisoner exchanges and star charts get a fresh instance so that several can
		// sit on the table at once. Other items use the shared map entry.
		if (dealsMap[side][name] is GiveColony)
		{
			di = new GiveColony();
		}
		else if (dealsMap[side][name] is PrisonerExchange)
		{
			di = new PrisonerExchange();
		}
		else if (dealsMap[side][name] is ShareStarCharts)
		{
			di = new ShareStarCharts();
		}
		else
		{
			di = dealsMap[side][name];
		}

		if (di == null) {
			Debug.LogError("Could not create deal item with key " + name);
			return;
		} else if (parameter != -1) {
			di.SetParameter(parameter);
		}

		// Counts of 1 or less, including the default -1, are raised to the minimum: a credits
		// payment added with -1 ends up with parameter 1.
		if (di is CreditsPayment)
		{
			int p = parameter;
			if (p <= 1)
			{
				p = minCreditsPayment;
			}
			di.SetParameter(p);
		}
		else if (di is LongTermPayment)
		{
			int p = parameter;
			
			if (p <= 1)
			{
				p = minLongTermPaymentCount;
			}
			
			di.SetParameter(p);
		}
		else if (di is GMFSharesExchange)
		{
			int p = parameter;
			
			if (p <= 1)
			{
				p = minGMFSharesExchange;
			}
			
			di.SetParameter(p);
		}
		else if (di is TradeableResourceExchange)
		{
			// A resource exchange always starts at the minimum count, whatever parameter was
			// passed.
			di.SetParameter(minResourceExchangeCount);
		}
		else if (di is ResearchTreaty)
		{
			// The mapped research treaty is replaced by a new instance built from owner and
			// target, so any parameter set above is dropped.
			di = new ResearchTreaty(relationship.owner, relationship.target);
		}

		// The first item added without a deal creates one, with the local player as sender, which
		// UpdateDeal uses to decide which way round to draw the table.
		if (currentDeal == null)
		{
            currentDeal = new Deal(relationship.owner, relationship.target);
			currentDeal.sender = Client.GetLocalPlayerCivilization() as MajorCivilization;
		}

		// Symmetric items always go on the Offer side, whichever column was clicked.
		if (di.isSymmetric)
		{
			currentDeal.TryToAddItem(GetRelationship(), di, Deal.ItemSide.Offer);
		}
		else
		{
			currentDeal.TryToAddItem(GetRelationship(), di, side);
		}

		CallSWFMethod("SetProposeButtonStates", currentDeal.GetDemand().Count(), currentDeal.GetOffer().Count());

		UpdateDeal();
	}

	/// <summary>
	/// currentDeal must be set. The first match needs name, legend and value; failing that, the
	/// first item with that name is used. For an asymmetric item the search is repeated with the
	/// giver's ID for side 0 (owner) or 1 (target), and if that exact search finds nothing, nothing
	/// is removed.
	/// </summary>
	public void RemoveDealItem(string name, int side, string legend = "", int value = -1)
	{
		DealItem di = currentDeal.GetItems().FirstOrDefault(m => m.GetDealItemName() == name && m.GetParameterLegend() == legend && m.GetParameter() == value);
		
		if (di == null)
		{
			di = currentDeal.GetItems().FirstOrDefault(m => m.GetDealItemName() == name);
		}

		if (di != null && !di.isSymmetric)
		{
			switch (side)
			{
				case 0: //owner
				di = currentDeal.GetItems().FirstOrDefault(m => m.GetDealItemName() == name
					&& m.GetParameterLegend() == legend
					&& m.GetParameter() == value
					&& m.fromID == GetRelationship().owner.ID);
					break;
				case 1: //target
				di = currentDeal.GetItems().FirstOrDefault(m => m.GetDealItemName() == name
					&& m.GetParameterLegend() == legend
					&& m.GetParameter() == value
					&& m.fromID == GetRelationship().target.ID);
					break;
			}
		}
            
		if (di != null && currentDeal.RemoveItem(di))
		{
			CallSWFMethod("SetProposeButtonStates", currentDeal.GetDemand().Count(), currentDeal.GetOffer().Count());

			UpdateDeal();
		}
	}

    /// <summary>
    /// Redraws both table columns from currentDeal, optionally adopting deal first. When the local
    /// player did not send the deal, Offer and Demand swap so that the local player's items always
    /// fill the first column, and nothing can be edited. Symmetric items are added to both columns
    /// and Distinct removes repeats. The final RefreshAudienceData re-checks the lists against the
    /// new table.
    /// </summary>
    public void UpdateDeal(Deal deal = null)
	{
		if (deal != null)
		{
			currentDeal = deal;
		}

		if (currentDeal == null)
		{
			return;
		}

		Relationship relationship = GetRelationship();

		bool oneSideDeal = !(currentDeal.sender.ID == Client.GetLocalCivilizationID());

		List<DealItem> offer = oneSideDeal ? currentDeal.GetDemand().ToList() : currentDeal.GetOffer().ToList();
		List<DealItem> demand = oneSideDeal ? currentDeal.GetOffer().ToList() : currentDeal.GetDemand().ToList();
		List<DealItem> symetricalOffer = currentDeal.GetSymetricalDealItems().ToList();

		offer.AddRange(symetricalOffer);
		demand.AddRange(symetricalOffer);

		offer = offer.Distinct().ToList();
		demand = demand.Distinct().ToList();

		// order things which should be positive first (propose deal button)
		// Note: must be ordered in UpdateDeal because in most cases (without visual feedback in the trading table)
		// UpdateDeal is called independent of the DealItem Set/Remove functions...
		offer = offer.OrderByDescending(m => m.isSymmetric).ToList();
		// OrderByDescending on a bool puts symmetric items first and, being a stable sort, keeps
		// the rest in their previous order.
		demand = demand.OrderByDescending(m => m.isSymmetric).ToList();

		
		FlashString.Clear();
		
		FlashString.PushStruct();//outer
		List<DealItem> dealItems = currentDeal.GetItems().ToList();

		foreach (DealItem offerDealItem in offer)
		{
			FlashString.PushStruct();
			
			
			FlashString.Append(offerDealItem.GetDealItemName());
			FlashString.Append(offerDealItem.GetDealItemName());

			// The index refers to the deal's full item list; IndexOf gives -1 for an item that
			// list does not hold.
			int index = dealItems.IndexOf(offerDealItem);
			FlashString.Append(index);

			FlashString.Append(offerDealItem.GetParameterLegend());
			FlashString.Append(offerDealItem.GetParameter());
			bool isEditable = oneSideDeal ? false : offerDealItem.isEditable;
			FlashString.Append(isEditable);

			// The limit for a payment is the giver's credits minus the cost of the other items in
			// this column. With 100 credits and 30 already committed elsewhere, the maximum sent
			// is 70.
			if (offerDealItem is CreditsPayment)
			{
				float debt = offerDealItem.GetImmediateCreditCost();
				Civilization civ = relationship.universe.GetCivilizationByID(offerDealItem.fromID);

				float civCredits = civ.billionCredits;

				float oferItemsCostWithoutOutCAO = offer.Where(m => m != offerDealItem).Sum(m => m.GetImmediateCreditCost());

				float civCreditsAux = civCredits - oferItemsCostWithoutOutCAO;

				FlashString.Append(civCreditsAux);
			}
			else if (offerDealItem is LongTermPayment)
			{
				FlashString.Append(LongTermPayment.GetAvailableQuantity(relationship.owner));
			}
			else if (offerDealItem is GMFSharesExchange)
			{
				FlashString.Append(GMFSharesExchange.GetAvailableQuantity(relationship.owner));
			}
			else if (offerDealItem is TradeableResourceExchange)
			{
				FlashString.Append(relationship.owner.GetAvailableTradeableResourceForTrading((offerDealItem as TradeableResourceExchange).resource));
			}
			else
			{
				// The limit for any other item is its Length, with negative values sent as 0.
				FlashString.Append((offerDealItem.Length > 0) ? offerDealItem.Length : 0);
			}

			FlashString.PopStruct(); // following treaties
		}
		
		FlashString.Append(string.Empty); // stoper
		FlashString.PopStruct(); //outer
		

		FlashString.PushStruct();
		foreach (DealItem demandDealItem in demand)
		{
			FlashString.PushStruct();
			
			FlashString.Append(demandDealItem.GetDealItemName());
			FlashString.Append(demandDealItem.GetDealItemName());

			int index = dealItems.IndexOf(demandDealItem);
			FlashString.Append(index);

			FlashString.Append(demandDealItem.GetParameterLegend());
			FlashString.Append(demandDealItem.GetParameter());
			bool isEditable = oneSideDeal ? false : demandDealItem.isEditable;

			FlashString.Append(isEditable);

			if (demandDealItem is CreditsPayment)
			{

				// On the Demand column, the target's available credit quantity is the base, again
				// minus the cost of the other items in that column.
				float oferItemsCostWithoutOutCAO = demand.Where(m => m != demandDealItem).Sum(m => m.GetImmediateCreditCost());

				FlashString.Append(CreditsPayment.GetAvailableQuantity(relationship.target) - oferItemsCostWithoutOutCAO);
			}
			else if (demandDealItem is LongTermPayment)
			{
				FlashString.Append(LongTermPayment.GetAvailableQuantity(relationship.target));
			}
			else if (demandDealItem is GMFSharesExchange)
			{
				FlashString.Append(GMFSharesExchange.GetAvailableQuantity(relationship.target));
			}
			else if (demandDealItem is TradeableResourceExchange)
			{
				FlashString.Append(relationship.target.GetAvailableTradeableResourceForTrading((demandDealItem as TradeableResourceExchange).resource));
			}
			else
			{
				FlashString.Append((demandDealItem.Length > 0) ? demandDealItem.Length : 0);
			}

			FlashString.PopStruct(); // following treaties
		}
		FlashString.Append(string.Empty); // stoper
		FlashString.PopStruct();//outer

		CallSWFMethod("SetDeal", FlashString.ToString(), oneSideDeal);

		RefreshAudienceData();
	}

    /// <summary>
    /// The live deal is passed, unlike RespondDeal, which passes a clone.
    /// </summary>
    public void ProposeDeal()
	{
		if (currentDeal == null)
		{
			Debug.LogError("There is no active deal to propose");
			return;
		}

		if (onProposeDealCallback != null)
		{
			onProposeDealCallback(currentDeal);
		}
	}

    public void RespondDeal(bool response)
	{
		if (currentDeal == null)
		{
			Debug.LogError("There is no active deal to respond");
			return;
		}

		if (onResponseDealCallback != null)
		{
			onResponseDealCallback(currentDeal.Clone(), response);
		}
	}

	/// <summary>
	/// An empty table asks for no feedback.
	/// </summary>
	public void OnRequestFeedback()
	{
		if (currentDeal == null)
		{
			Debug.LogError("There is no active deal to make work");
			return;
		}

		if (currentDeal.GetItems().Count() <= 0)
		{
			return;
		}

		if (onRequestFeedbackCallback != null)
		{
			onRequestFeedbackCallback(currentDeal);
		}
	}

	#endregion

	#region Back button management

	/// <summary>
	/// In MAIN or EXIT, back means goodbye. In every other state, EMPTY included, the back hook
	/// runs.
	/// </summary>
	public void OnBtnBackClicked()
	{
		if ( GetCurrentState() == SWFAudienceState.MAIN || GetCurrentState() == SWFAudienceState.EXIT)
		{
			OnMainStateBtnBackClicked();
		}
		else
		{
			OnDeclarationOrRepealStateBtnBackClicked();
		}
	}

	private void OnMainStateBtnBackClicked()
	{
		if (onGoodByeButtonCallback != null)
		{
			onGoodByeButtonCallback();
		}
	}

	private void OnDeclarationOrRepealStateBtnBackClicked()
	{
		if (onBackButtonCallback != null)
		{
			onBackButtonCallback();
		}
	}

	/// <summary>
	/// With a deal from the target, accepting answers it with true; with any other sender it
	/// proposes the deal. A null deal is logged, and an empty deal does nothing.
	/// </summary>
	public void OnAcceptClicked() 
	{
        if (currentDeal == null)
		{
			if (currentDeal != null)
			{
				Debug.LogError("[StageAudienceView] Current Deal: " + currentDeal.ToString() + " Can not Accept or Reject this Deal! these UI Buttons are wrong here! Return.");
			}
			else
			{
				Debug.LogError("[StageAudienceView] Current Deal is NULL! Can not Accept or Reject NULL Deals! these UI Buttons are wrong here! Return.");
			}
			return;
		}

		// if there were rtreaty offered by a civ and the player dont want to do excange on them
		if (currentDeal.GetItems().Count() <= 0)
		{
			return;
		}

		if (currentDeal.sender.ID == GetRelationship().target.ID)
		{
			RespondDeal(true);

		}
		else
		{
			ProposeDeal();
		}

	}

    public void OnDeclineClicked()
	{
		OnNegotiateStateBackBtnClicked();
	}

	/// <summary>
	/// An incoming deal is declined. Otherwise, in DECLARATIONS or NEGOCIATIONS, the deal is
	/// cancelled and the back hook runs; in other states nothing happens.
	/// </summary>
	private void OnNegotiateStateBackBtnClicked()
	{
		if (currentDeal != null && currentDeal.sender.ID == GetRelationship().target.ID)
		{
			RespondDeal(false);
		}
		else if (GetCurrentState() == SWFAudienceState.DECLARATIONS || GetCurrentState() == SWFAudienceState.NEGOCIATIONS)
		{
			CancelDeal();

			if (onBackButtonCallback != null)
			{
				onBackButtonCallback();
			}
		}
	}

	/// <summary>
	/// The name must be in pactTypes and must also be mapped on the Offer side of dealsMap, which
	/// the list builders fill; that mapped instance is passed to the hook.
	/// </summary>
	public void BreakTreaty(string dealString)
	{	
		if (onBreakTreatButtonCallback !=null && pactTypes.ContainsKey(dealString))
		{
			onBreakTreatButtonCallback(dealsMap[Deal.ItemSide.Offer][dealString]);
		}
	}

	public void ProcessAudienceDeals(string dealString)
	{
		if (dealString == "DEAL_ITEM_WAR_DECLARATION")
		{
			onDeclareWarCallback();
		}
		else
		{
			SendDeclaration(dealString);
		}
	}

    /// <summary>
    /// Builds a separate one-item deal with the declaration on the Demand side and hands it to the
    /// propose hook, leaving currentDeal untouched.
    /// </summary>
    private void SendDeclaration(string dealString)
	{
		DealItem dealToSend = dealsMap[Deal.ItemSide.Offer][dealString];

		List<DealItem> dealList = new List<DealItem>();
		dealList.Add(dealToSend);

		Relationship relationship = GetRelationship();

		Deal deal = new Deal(relationship.owner, relationship.target);
		deal.AddItems(dealList, Deal.ItemSide.Demand);

		if (onProposeDealCallback != null)
		{
			onProposeDealCallback(deal);
		}
	}
    #endregion

	#region Audience data

	public void ShowTextFromAudienceEventData(AudienceEvent.AudienceEventData data)
	{
		string text = data.GetTextContext().GetLocalizatedDialog();
		string description = data.GetTextContext().GetLocalizatedDescription();
		// Events with an empty dialog show nothing, even if they have a description.
		if (text != string.Empty) {
			CallSWFMethod("ShowMessage", text, description);
		}
	}

	#endregion

	#region Events

	public override void OnShowTooltip(string tooltip, params object[] additionalData)
	{
		ObjectBase tooltipObject = null;
		// Disposition and deal tooltips describe the relationship, and the trade-table tooltip
		// describes currentDeal; any other id gets a null object.
		if (tooltip == "ID_DIPLOMATIC_DISPOSITION" || tooltip == "ID_AUDIENCE_DEAL")
		{
			tooltipObject = GetRelationship();
		}
		else if (tooltip == "ID_AUDIENCE_DEAL_TRADE_TABLE")
		{
			tooltipObject = currentDeal;
		}
		UIManager.Get().ShowTooltip(TooltipGenerator.Get().GetTooltip(tooltip, tooltipObject, additionalData), this);
	}

	public void BlurAudience(string value)
	{
		// The exact type is compared, so a state derived from UIStateAudience is not blurred. Only
		// the string "true" turns blur on.
		if (UIManager.Get().GetCurrentState().GetType() == typeof(UIStateAudience))
		{
			UIManager.Get().GetCurrentState().Blur(value == "true", this);
		}
	}

	public void OnShowDropdown()
	{
		if (onShowDropdownCallback != null)
		{
			onShowDropdownCallback();
		}
	}

	public void OnHideDropdown()
	{
		if (onHideDropdownCallback != null)
		{
			onHideDropdownCallback();
		}
	}

	/// <summary>
	/// Unlike OnStageClose, this also sends Escape to the current UI state.
	/// </summary>
	public void Close()
	{
		ChangeState(SWFAudienceState.EMPTY);

		currentDeal = null;

		UIManager.Get().GetCurrentState().OnEscape();
	}

    public void OnStageClose()
	{
		ChangeState(SWFAudienceState.EMPTY);

		currentDeal = null;
	}

	#endregion

	#region Facade 

	/// <summary>
	/// Fetched from the stage on every call, so callers always get the relationship the stage
	/// currently holds.
	/// </summary>
	public Relationship GetRelationship()
	{
        return StageAudienceView.Instance.GetRelationship();
	}

	public void SetGoodbyeButtonLabel(string label)
	{
		CallSWFMethod("SetGoodByeButtonLabel", label);
	}

	public void ShowMessage(string text, string description)
	{
		CallSWFMethod("ShowMessage", text, description);
	}

	public void HideMessage()
	{
		CallSWFMethod("HideMessage");
	}

	public void SetIsOnline(bool mode)
	{
		CallSWFMethod("SetIsOnline", mode);
	}

	public void OnTradeTableHideEnd()
	{
		if (onTradeTableHideEnd != null)
		{
			onTradeTableHideEnd();
		}
	}

	public void OnTradeTableRestoreEnd()
	{
		if (onTradeTableRestoreEnd != null)
		{
			onTradeTableRestoreEnd();
		}
	}

	public void SetShowInfoEnable(bool show)
	{
		CallSWFMethod("SetShowInfoEnable", show);
	}

	/// <summary>
	/// Handle callback of show info click in UI to write in settings
	/// </summary>
	/// <param name="show"></param>
	public void OnRaceInfoClicked(bool show)
	{
		// The choice is stored under ShowInfoInAudience and saved at once, before the movie is
		// updated.
		SettingsGroup interfaceSettings = UserSettings.GetSettings(UserSettings.Type.Interface);

		interfaceSettings.Set("ShowInfoInAudience", show);

		UserSettings.Save();

		ShowInfo(show);
	}

	/// <summary>
	/// Show info of race on screen
	/// </summary>
	/// <param name="show"></param>
	public void ShowInfo(bool show)
	{
		CallSWFMethod("ShowInfo", show);
	}

	public void ShowDispositionBar()
	{
		CallSWFMethod("SetDispositionVisibility", true);
	}

	public void HideDispositionBar()
	{
		CallSWFMethod("SetDispositionVisibility", false);
	}

	public void HideTradeTable()
	{
		CallSWFMethod("HideTradeTable");
	}

	public void RestoreTradeTable()
	{
		CallSWFMethod("RestoreTradeTable");
	}

    /// <summary>
    /// The only place currentState is written, which keeps it in step with the movie.
    /// </summary>
    public void ChangeState(SWFAudienceState newState)
	{
		currentState = newState;
		CallSWFMethod("setState", (int)newState);
	}

    public void OnBreakTreatiesClicked()
	{
		ChangeState(SWFAudienceState.BREAK_TREATIES);
	}

    public void OnDeclarationsClicked()
	{
		ChangeState(SWFAudienceState.DECLARATIONS);
	}

    public SWFAudienceState GetCurrentState()
	{
		return currentState;
	}

	private Deal GetCurrentStageDeal()
	{
        return GameStage.Ref.GetStage<StageAudienceView>().GetCurrentStageDeal();
	}

	private bool InteractsWithHumanPlayer()
	{
        return GameStage.Ref.GetStage<StageAudienceView>().InteractsWithHumanPlayer();
	}

	#region AddDealItem
	
	/// <summary>
	/// Checks run only during negotiation; in any other state the list stays empty and every item
	/// counts as available.
	/// </summary>
	private List<string> CanAddItemToTradeTable(Relationship relationship, Deal.ItemSide side, Deal dealInTradeTable, DealItem dealItemToAdd)
	{
		
		List<string> unavailableReasons = new List<string>();

		if (currentState == SWFAudienceState.NEGOCIATIONS)
			unavailableReasons.AddRange(CanNegociate(relationship, dealInTradeTable, dealItemToAdd, side));

		return unavailableReasons;
	}

	/// <summary>
	/// The local named currentDeal hides the field and holds the credits already committed. With 50
	/// credits and 20 committed, an item costing 30 passes (30 &lt;= 30) and one costing 31 fails.
	/// </summary>
	private bool CanPayForThis(MajorCivilization sourceCivilization, Deal tradeTableDeal, DealItem dealItemToAdd)
	{
		float currentAdd = dealItemToAdd.GetImmediateCreditCost();
		float currentDeal = GetCreditsOnDeal(sourceCivilization, tradeTableDeal);
		float currentCredits = sourceCivilization.billionCredits;

		return currentAdd <= currentCredits - currentDeal;
	}

	private float GetCreditsOnDeal(MajorCivilization sourceCivilization, Deal tradeTableDeal)
	{
		// Commitments are the items this civilization gives plus every symmetric item, each
		// counted at its immediate credit cost.
		return tradeTableDeal.GetItems().Where(m => m.fromID == sourceCivilization.ID || m.isSymmetric).Sum(m => m.GetImmediateCreditCost());
	}

	#endregion

	#endregion

	#region Keyboard related

	public void EnableTootlips(bool enable)
	{
		CallSWFMethod("EnableTootlips", enable);
	}
	#endregion

	#region MonoBehaviour events

	/// <summary>
	/// Keys are handled only while the movie accepts mouse input and is visible. In EXIT, the UCP
	/// event is consumed and acts as back. In NEGOCIATIONS, CONFIRM accepts and ADVANCE asks for
	/// feedback, and both can fire in the same frame.
	/// </summary>
	public override void OnUpdate()
	{
		base.OnUpdate();
		
		if (AcceptMouseEvents() != SWFMouseButton.NONE && Visible)
		{
			if (currentState == SWFAudienceState.EXIT) 
			{
				if (GameInput.Get().OnUCPEvent("SWFAudience::OnUpdate"))
				{
					GameInput.Get().setUCPEventHandled();
					OnBtnBackClicked();
				}
			}
			else if (currentState == SWFAudienceState.NEGOCIATIONS)
			{
				if (GameInput.Get().GetActionDown("CONFIRM"))
				{
					OnAcceptClicked();
				}

				if (GameInput.Get().GetActionDown("ADVANCE"))
				{
					OnRequestFeedback();
				}
			}
		}
	}

	#endregion

}
