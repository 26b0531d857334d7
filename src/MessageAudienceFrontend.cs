/*
 * Builds a queued diplomacy audience message from a sender civilization to a target civilization,
 * carrying the event, type and context keys that pick its dialog text. Most constructors look up
 * the sender–target Relationship through GetRelationship, start from the type key derived from its
 * diplomatic tone, and then narrow the keys with a switch over their input kind before storing an
 * AudienceEventData. The negotiation action type and the optional Deal stored alongside are what
 * the Is* queries and GetDealResponse read. The event-key and deal-action constructors go through
 * CreateAudienceEventData, where SetEventContext can swap in a memory-driven variant taken from
 * the relationship's history.
 */
#define ASSERTS_ON
using System;
using System.Collections.Generic;
using System.Linq;
using Backend;
using Backend.Diplomacy;
using Backend.Civilizations;
using Backend.Core;
using EventKey = Backend.Diplomacy.AudienceEvent.EventKey;
using TypeKey = Backend.Diplomacy.AudienceEvent.TypeKey;
using ContextKey = Backend.Diplomacy.AudienceEvent.ContextKey;
using WarDeclarationType = Backend.Diplomacy.Relationship.WarDeclarationType;
using UnityEngine;

public class MessageAudienceFrontend : MessageQueueable
{
	/// <summary>
	/// Shared by every instance and flipped each time a GENERIC deal response is built. Consecutive
	/// generic responses therefore alternate between the tone's type key and its "_2" twin.
	/// </summary>
	private static bool alternativeDealResponse = false;

	/// <summary>
	/// The values form groups read by isDealFeedBack, IsDealResponse, IsReaction and
	/// IsDealProposal. SIMPLE and MOCKUP_DEAL belong to none of them.
	/// </summary>
	public enum AudienceNegociateActionType
	{
		SIMPLE,
		OFFER,
		DEMAND,
		ACCEPT,
		DECLINE,
		REACT_ACCEPT,
		REACT_DECLINE,
		FEEDBACK_ACCEPT,
		FEEDBACK_DECLINE,
		FEEDBACK_DEAL_UPDATED,
		MOCKUP_DEAL
	}
	
	private AudienceEvent.AudienceEventData audienceEventData;
	private Deal deal;
	/// <summary>
	/// Stays at SIMPLE, the enum's zero value, in every constructor that does not assign it.
	/// </summary>
	private AudienceNegociateActionType negociateActionType;
	private IPositionScanner trigger;
	private bool forcedCloseAudienceView;
	private bool isAILocked;
	private WarDeclarationInformation wardeclarationInformation;
	public Relationship.DealProposalType dealProposalType;
	/// <summary>
	/// Both IDs stay -1 when a constructor rejects its input and returns early. IsClientRelevant
	/// then compares the local civilization ID against -1.
	/// </summary>
	private int senderID = -1;
	private int targetID = -1;
	
	/// <summary>
	/// Builds a deal proposal. Cases that do not assign a key keep the defaults set before the
	/// switch: the AUDIENCE_PROPOSE_DEAL event, the tone-based type and the DEFAULT context.
	/// </summary>
	public MessageAudienceFrontend(Civilization sender, Civilization target, 
	                               Relationship.DealProposalType dealProposalType, Deal deal) : base(true)
	{
		EventKey eventKey = EventKey.AUDIENCE_PROPOSE_DEAL;

		// INVALID is rejected before any field is set, so such a message has null event data and
		// GetLocalizatedDialog would throw on it.
		if (dealProposalType == Relationship.DealProposalType.INVALID) {
			Client.LogError("INVALID DEAL PROPOSAL TYPE!");
			return;
		}

		senderID = sender.ID;
		targetID = target.ID;
		Relationship relationship = GetRelationship();
		// Every case that leaves the type key alone keeps this tone-based value, for example
		// OFFENSIVE_PACT or GIFT.
		TypeKey eventTypeKey = AudienceEvent.GetTypeKey(relationship.GetDiplomaticTone());
		ContextKey contextKey = ContextKey.DEFAULT;
		// The text context is seeded with the sender's race file name and localized name. The
		// remaining fields start null and some cases fill them in below.
		AudienceEvent.TextContext textContext = new AudienceEvent.TextContext(sender.race.filename, sender.race.Name, 
		                                                                      null, null, null);
		switch (dealProposalType) {
			
		case Relationship.DealProposalType.SETTLEMENT_WARNING:
			eventKey = EventKey.AUDIENCE_WARNING;
			contextKey = ContextKey.COLONIZE;
			break;
			
		case Relationship.DealProposalType.SETTLEMENT_WARNING_REPEAT:
			eventKey = EventKey.AUDIENCE_WARNING;
			eventTypeKey = TypeKey.MEMORY_REPEAT;
			contextKey = ContextKey.COLONIZE;
			break;
			
		case Relationship.DealProposalType.ESPIONAGE_WARNING:
			eventKey = EventKey.AUDIENCE_WARNING;
			contextKey = ContextKey.SPY;
			// This case requires the deal to hold an EspionageWarning on its demand side.
			// Otherwise the as-cast gives null and the call on the next line throws.
			EspionageWarning espionageWarningCompareEspionageDealProposal =
				deal.GetItem(typeof(EspionageWarning), Deal.ItemSide.Demand) as EspionageWarning;
			// The number of discovered spies is passed as text, so the dialog can show it as a
			// count.
			textContext.SetCountContext(espionageWarningCompareEspionageDealProposal.GetSpiesDiscoveredCount().ToString());
			break;
			
		case Relationship.DealProposalType.ESPIONAGE_WARNING_REPEAT:
			eventKey = EventKey.AUDIENCE_WARNING;
			eventTypeKey = TypeKey.MEMORY_REPEAT;
			contextKey = ContextKey.SPY;
			EspionageWarning ew = deal.GetItem(typeof(EspionageWarning), Deal.ItemSide.Demand) as EspionageWarning;
			textContext.SetCountContext(ew.GetSpiesDiscoveredCount().ToString());
			break;
			
		case Relationship.DealProposalType.CEASE_FIRE:
			eventKey = EventKey.AUDIENCE_PEACE;
			break;
			
		case Relationship.DealProposalType.CEASE_FIRE_APOLOGIES:
			eventKey = EventKey.AUDIENCE_PEACE;
			eventTypeKey = TypeKey.MEMORY_APOLOGIES;
			break;
			
		case Relationship.DealProposalType.CEASE_FIRE_FORGIVING:
			eventKey = EventKey.AUDIENCE_PEACE;
			eventTypeKey = TypeKey.MEMORY_FORGIVING;
			break;
			
		case Relationship.DealProposalType.CEASE_FIRE_APOLOGIES_PACT:
			eventKey = EventKey.AUDIENCE_PEACE;
			eventTypeKey = TypeKey.MEMORY_APOLOGIES;
			contextKey = ContextKey.PACT;
			break;
			
		case Relationship.DealProposalType.CEASE_FIRE_FORGIVING_PACT:
			eventKey = EventKey.AUDIENCE_PEACE;
			eventTypeKey = TypeKey.MEMORY_FORGIVING;
			contextKey = ContextKey.PACT;
			break;
			
		case Relationship.DealProposalType.OFFENSIVE_PACT:
			contextKey = ContextKey.OFFENSE;
			break;
			
		case Relationship.DealProposalType.DEFENSIVE_PACT:
			contextKey = ContextKey.DEFENSE;
			break;
			
		case Relationship.DealProposalType.DEMAND:
			contextKey = ContextKey.DEMAND;
			break;
			
		case Relationship.DealProposalType.THREATEN_DEMAND:
			// A threatened demand is the only proposal here that uses the OPPORTUNITY type key and
			// also sets a description key.
			eventKey = EventKey.AUDIENCE_THREATEN;
			eventTypeKey = TypeKey.OPPORTUNITY;
			contextKey = ContextKey.DEMAND;
			textContext.SetDescriptionKey("DEMAND");
			break;
			
		case Relationship.DealProposalType.GIFT:
			contextKey = ContextKey.GIFT;
			break;
			
		case Relationship.DealProposalType.GENERIC_FORGIVING:
			eventTypeKey = TypeKey.MEMORY_FORGIVING;
			break;
			
		case Relationship.DealProposalType.GENERIC_RENEWAL:
			eventTypeKey = TypeKey.MEMORY_RENEWAL;
			break;
			
		case Relationship.DealProposalType.GENERIC:
			break;
			
		// An unmapped proposal type is only logged. The message is still built with the default
		// keys.
		default:
			Client.LogError("CASE NOT HANDLED!");
			break;
		}
		audienceEventData = new AudienceEvent.AudienceEventData(eventKey, eventTypeKey, contextKey, textContext);
		// The action is OFFER for every proposal type, so IsDealProposal reports true whenever the
		// deal is non-null.
		negociateActionType = AudienceNegociateActionType.OFFER;
		this.dealProposalType = dealProposalType;
		
		SetDeal(deal);
	}

	/// <summary>
	/// Builds an accept or decline answer to a deal. The first switch picks the context from the
	/// deal's subject, and the second picks the type key from the mood suffix (GLAD, GUARDED or
	/// REBUKED).
	/// </summary>
	public MessageAudienceFrontend(Civilization sender, Civilization target, 
	                               Relationship.DealResponseType dealResponseType, Deal deal, bool response) : base(true)
	{
		// The event key is fixed by the response flag alone. The switches below only refine the
		// type and context keys.
		EventKey eventKey = response ? EventKey.AUDIENCE_ACCEPT : EventKey.AUDIENCE_DECLINE;

		if (dealResponseType == Relationship.DealResponseType.INVALID) {
			Client.LogError("INVALID DEAL RESPONSE TYPE!");
			return;
		}

		senderID = sender.ID;
		targetID = target.ID;
		Relationship relationship = GetRelationship();
		TypeKey eventTypeKey = AudienceEvent.GetTypeKey(relationship.GetDiplomaticTone());
		ContextKey contextKey = ContextKey.DEFAULT;
		AudienceEvent.TextContext textContext = new AudienceEvent.TextContext(sender.race.filename, sender.race.Name, 
		                                                                      null, null, null);
		// SETTLEMENT_WARNING and ESPIONAGE_WARNING take a context key here but no mood variant in
		// the second switch.
		switch (dealResponseType) {
	
		case Relationship.DealResponseType.GENERIC:
		case Relationship.DealResponseType.GENERIC_GLAD:
		case Relationship.DealResponseType.GENERIC_GUARDED:
		case Relationship.DealResponseType.GENERIC_REBUKED:
			break;
			
		case Relationship.DealResponseType.CEASE_FIRE:
		case Relationship.DealResponseType.CEASE_FIRE_GLAD:
		case Relationship.DealResponseType.CEASE_FIRE_GUARDED:
			contextKey = ContextKey.PEACE;
			break;
			
		case Relationship.DealResponseType.DEFENSIVE_PACT:
		case Relationship.DealResponseType.DEFENSIVE_PACT_GLAD:
		case Relationship.DealResponseType.DEFENSIVE_PACT_GUARDED:
			contextKey = ContextKey.DEFENSE;
			break;
			
		case Relationship.DealResponseType.OFFENSIVE_PACT:
		case Relationship.DealResponseType.OFFENSIVE_PACT_GLAD:
		case Relationship.DealResponseType.OFFENSIVE_PACT_GUARDED:
			contextKey = ContextKey.OFFENSE;
			break;
			
		case Relationship.DealResponseType.SETTLEMENT_WARNING:
			contextKey = ContextKey.COLONIZE;
			break;
			
		case Relationship.DealResponseType.ESPIONAGE_WARNING:
			contextKey = ContextKey.SPY;
			break;
			
		case Relationship.DealResponseType.GIFT:
			contextKey = ContextKey.GIFT;
			break;
			
		default:
			Client.LogError("CASE NOT HANDLED!");
			break;
			
		}
		// Mood variants override the tone key. The plain subject types (CEASE_FIRE,
		// DEFENSIVE_PACT, OFFENSIVE_PACT, GIFT, SETTLEMENT_WARNING and ESPIONAGE_WARNING) keep it.
		switch (dealResponseType) {
			
		case Relationship.DealResponseType.GENERIC_GLAD:
		case Relationship.DealResponseType.CEASE_FIRE_GLAD:
		case Relationship.DealResponseType.DEFENSIVE_PACT_GLAD:
		case Relationship.DealResponseType.OFFENSIVE_PACT_GLAD:
			eventTypeKey = TypeKey.MEMORY_GLAD;
			break;
			
		case Relationship.DealResponseType.GENERIC_GUARDED:
		case Relationship.DealResponseType.CEASE_FIRE_GUARDED:
		case Relationship.DealResponseType.DEFENSIVE_PACT_GUARDED:
		case Relationship.DealResponseType.OFFENSIVE_PACT_GUARDED:
			eventTypeKey = TypeKey.MEMORY_GUARDED;
			break;
			
		case Relationship.DealResponseType.GENERIC_REBUKED:
			eventTypeKey = TypeKey.MEMORY_REBUKED;
			break;
			
		case Relationship.DealResponseType.GENERIC:
			// Suppose the tone maps to FRIENDLY. This builds "FRIENDLY" on one call and
			// "FRIENDLY_2" on the next. Enum.Parse throws ArgumentException if TypeKey has no
			// member with that name, so every tone key needs a "_2" twin.
			string key = eventTypeKey.ToString().ToUpper();
			string key2 = alternativeDealResponse ? key + "_2" : key;
			eventTypeKey = (TypeKey)Enum.Parse(typeof(TypeKey), key2);
			alternativeDealResponse = !alternativeDealResponse;
			break;
			
		case Relationship.DealResponseType.CEASE_FIRE:
		case Relationship.DealResponseType.DEFENSIVE_PACT:
		case Relationship.DealResponseType.OFFENSIVE_PACT:
		case Relationship.DealResponseType.GIFT:
		case Relationship.DealResponseType.SETTLEMENT_WARNING:
		case Relationship.DealResponseType.ESPIONAGE_WARNING:
			break;
	
		default:
			Client.LogError("CASE NOT HANDLED!");
			break;
		}
		audienceEventData = new AudienceEvent.AudienceEventData(eventKey, eventTypeKey, contextKey, textContext);
		// ACCEPT or DECLINE makes IsDealResponse true when a deal is stored, and GetDealResponse
		// then returns the response flag.
		negociateActionType = response ? AudienceNegociateActionType.ACCEPT : AudienceNegociateActionType.DECLINE;
		
		SetDeal(deal);
	}

	/// <summary>
	/// Builds a reaction to a proposal's outcome. It stores no deal and leaves the action type at
	/// SIMPLE, so none of the Is* queries report true for this message.
	/// </summary>
	public MessageAudienceFrontend(Civilization sender, Civilization target, 
	                               Relationship.DealResponseReactionType dealResponseReactionType, bool response)
		: base(true)
	{
		EventKey eventKey = response ? EventKey.AUDIENCE_REACT_TO_PROPOSAL_ACCEPT : EventKey.AUDIENCE_REACT_TO_PROPOSAL_DECLINE;

		if (dealResponseReactionType == Relationship.DealResponseReactionType.INVALID) {
			Client.LogError("INVALID DEAL RESPONSE REACTION TYPE!");
			return;
		}

		senderID = sender.ID;
		targetID = target.ID;
		Relationship relationship = GetRelationship();
		TypeKey eventTypeKey = AudienceEvent.GetTypeKey(relationship.GetDiplomaticTone());
		ContextKey contextKey = ContextKey.DEFAULT;
		AudienceEvent.TextContext textContext = new AudienceEvent.TextContext(sender.race.filename, sender.race.Name, 
		                                                                      null, null, null);
		// Only the type key varies here. The context stays DEFAULT for every reaction type.
		switch (dealResponseReactionType) {
			
		case Relationship.DealResponseReactionType.GENERIC:
			break;
			
		case Relationship.DealResponseReactionType.HAD_ACCEPTED:
			eventTypeKey = TypeKey.MEMORY_HAD_ACCEPTED;
			break;
			
		case Relationship.DealResponseReactionType.HAD_REJECTED:
			eventTypeKey = TypeKey.MEMORY_HAD_REJECTED;
			break;
			
		case Relationship.DealResponseReactionType.THREAT:
			eventTypeKey = TypeKey.THREAT;
			break;
			
		default:
			Client.LogError("CASE NOT HANDLED!");
			break;
			
		}
		
		audienceEventData = new AudienceEvent.AudienceEventData(eventKey, eventTypeKey, contextKey, textContext);
	}
	
	/// <summary>
	/// Builds a war declaration. The type key comes from a memory (grudge or revenge) where one
	/// applies, and the context records who is involved.
	/// </summary>
	public MessageAudienceFrontend(Civilization sender, Civilization target, 
	                               WarDeclarationInformation warDeclarationInformation) : base(true)
	{
		EventKey eventKey = EventKey.AUDIENCE_WAR_DECLARATION;
		if (warDeclarationInformation == null) {
			Client.LogError("NULL WAR DECLARATION INFORMATION!");
			return;
		}
		// A DEFAULT declaration type is rejected before any ID is set.
		if (warDeclarationInformation.type == WarDeclarationType.DEFAULT) {
			Client.LogError("INVALID TYPE FOR WAR DECLARATION!");
			return;
		}
		
		senderID = sender.ID;
		targetID = target.ID;
		Relationship relationship = GetRelationship();
		wardeclarationInformation = warDeclarationInformation;
		TypeKey eventTypeKey = AudienceEvent.GetTypeKey(relationship.GetDiplomaticTone());
		ContextKey contextKey = ContextKey.DEFAULT;
		AudienceEvent.TextContext textContext = new AudienceEvent.TextContext(sender.race.filename, sender.race.Name, 
		                                                                      null, null, null);
		// The third civilization is resolved relative to the sender. If the lookup gives null, the
		// other race names are left unset and the dialog has no third party.
		Civilization other = relationship.universe.GetCivilizationByID(wardeclarationInformation.GetOtherCivilizationID(sender.ID));
		if (other != null) {
			textContext.SetOthersRacesLocalizatedName(new string[] { other.race.Name });
			textContext.SetOthersRacesFileName(new string[] { other.race.filename });
		}
		switch (wardeclarationInformation.type) {
		
		case WarDeclarationType.DEFAULT:
			break;
		
		case WarDeclarationType.GRUDGE:
			eventTypeKey = TypeKey.MEMORY_GRUDGE;
			// Loads the text key templates of this event's MEMORY_GRUDGE entry. The lookup name is
			// the lower-cased event key.
			string[] textKeys = SerializedData<AudienceEvent>.Get(eventKey.ToString().ToLower()).GetByType(eventTypeKey.ToString()).GetTextKeys().ToArray();
			int indexMax = 0;
			// Each template is formatted with the owner's upper-cased race file name and then
			// localized. The first text that contains the target's name fixes the index. If no
			// text matches, the index stays 0 and the context stays DEFAULT.
			for (int i = 0; i < textKeys.Count(); ++i) {
				textKeys[i] = StringEnrichment.Format(textKeys[i], relationship.owner.race.filename.ToUpper());
				if (Localization.Get().GetText(textKeys[i]).Contains(relationship.target.Name)) {
					indexMax = i;
					break;
				}
			}
			// Index i selects GRUDGE_i, so a match at i = 2 gives GRUDGE_2. An index above 3
			// matches no case and leaves the context at DEFAULT.
			switch (indexMax) {
			
			case 0:
				contextKey = ContextKey.DEFAULT;
				break;
			
			case 1:
				contextKey = ContextKey.GRUDGE_1;
				break;
			
			case 2:
				contextKey = ContextKey.GRUDGE_2;
				break;
		
			case 3:
				contextKey = ContextKey.GRUDGE_3;
				break;
			}
			break;

		case WarDeclarationType.REVENGE:
			eventTypeKey = TypeKey.MEMORY_REVENGE;
			break;
		
		case WarDeclarationType.REVENGE_ATTACKED:
			eventTypeKey = TypeKey.MEMORY_REVENGE;
			contextKey = ContextKey.ATTACKED;
			break;
			
		case WarDeclarationType.REVENGE_BETRAYED:
			eventTypeKey = TypeKey.MEMORY_REVENGE;
			contextKey = ContextKey.BETRAYED;
			break;
		
		case WarDeclarationType.PACT:
			// Both branches use the PACT context. Only the description key separates the
			// civilization that started the pact war from one that joins it.
			if (wardeclarationInformation.GetInstigatorID() == senderID) {
				contextKey = ContextKey.PACT;
				textContext.SetDescriptionKey("INSTIGATOR");
			}
			else {
				contextKey = ContextKey.PACT;
				textContext.SetDescriptionKey("JOIN");
			}
			break;
			
		default:
			Client.LogError("CASE NOT HANDLED!");
			break;		
		}
		audienceEventData = new AudienceEvent.AudienceEventData(eventKey, eventTypeKey, contextKey, textContext);
	}

	/// <summary>
	/// Builds the target's reaction to a war declaration. The declaration kind picks the event and
	/// context, and the reaction type only overrides the type key.
	/// </summary>
	public MessageAudienceFrontend(Civilization sender, Civilization target, 
	                               Relationship.WarDeclarationReactionType warDeclarationReactionType, 
	                               WarDeclarationInformation warDeclarationInformation) : base(true)
	{
		if (warDeclarationInformation == null) {
			Client.LogError("NULL WAR DECLARATION INFORMATION!");
			return;
		}

		if (warDeclarationReactionType == Relationship.WarDeclarationReactionType.INVALID) 
		{
			Client.LogError("INVALID DEAL RESPONSE REACTION TYPE!");
			return;
		}

		senderID = sender.ID;
		targetID = target.ID;
		EventKey eventKey;
		Relationship relationship = GetRelationship();
		wardeclarationInformation = warDeclarationInformation;
		TypeKey eventTypeKey = AudienceEvent.GetTypeKey(relationship.GetDiplomaticTone());
		ContextKey contextKey = ContextKey.DEFAULT;
		AudienceEvent.TextContext textContext = new AudienceEvent.TextContext(sender.race.filename, sender.race.Name, 
		                                                                      null, null, null);
		// The third civilization is taken relative to the target, and -1 means there is none. The
		// same ID is looked up three times to fill the name, file name and key arrays.
		if (wardeclarationInformation.GetOtherCivilizationID(target.ID) != -1) {
			string otherRacesLocalizedName = relationship.universe.GetCivilizationByID(
				wardeclarationInformation.GetOtherCivilizationID(target.ID)).race.Name;
			string otherRacesFileName = relationship.universe.GetCivilizationByID(
				wardeclarationInformation.GetOtherCivilizationID(target.ID)).race.filename;
			string otherRacesKey = relationship.universe.GetCivilizationByID(
				wardeclarationInformation.GetOtherCivilizationID(target.ID)).race.key;
			textContext.SetOthersRacesLocalizatedName(new string[] { otherRacesLocalizedName });
			textContext.SetOthersRacesFileName(new string[] { otherRacesFileName });
			textContext.SetOthersRacesKey(new string[] { otherRacesKey });
		}
		textContext.SetDescriptionKey("DEFAULT");
		// Automatic declarations use the external-attack event with the ATTACK context. Direct
		// declarations use AUDIENCE_REACT_TO_ATTACK with DECLARATION.
		if (wardeclarationInformation.isAutomaticDeclaration()) {
			eventKey = EventKey.AUDIENCE_REACT_TO_ATTACK_EXTERNAL;
			contextKey = ContextKey.ATTACK;
		}
		else {
			eventKey = EventKey.AUDIENCE_REACT_TO_ATTACK;
			contextKey = ContextKey.DECLARATION;
		}

		switch (warDeclarationReactionType) {
		case Relationship.WarDeclarationReactionType.GENERIC:
			break;
			
		case Relationship.WarDeclarationReactionType.WAS_ATTACKED:
			eventTypeKey = TypeKey.MEMORY_WAS_ATTACKED;
			break;
			
		case Relationship.WarDeclarationReactionType.HAS_DEALS:
			eventTypeKey = TypeKey.MEMORY_HAS_DEALS;
			break;
			
		case Relationship.WarDeclarationReactionType.DEAL_HISTORY:
			eventTypeKey = TypeKey.MEMORY_DEAL_HISTORY;
			break;
			
		default:
			Client.LogError("CASE NOT HANDLED!");
			break;
			
		}
		
		audienceEventData = new AudienceEvent.AudienceEventData(eventKey, eventTypeKey, contextKey, textContext);
	}

	/// <summary>
	/// Builds a message from a bare event key. The type key and possibly the context come from
	/// CreateAudienceEventData, so for AUDIENCE_HELLO the keys depend on the relationship's
	/// memories.
	/// </summary>
	public MessageAudienceFrontend(Civilization sender, Civilization target, 
	                               EventKey eventKey, ContextKey contextKey = ContextKey.DEFAULT, 
	                               IPositionScanner trigger = null,
	                               WarDeclarationInformation wardeclarationInformation = null) : base(true)
	{
		senderID = sender.ID;
		targetID = target.ID;
		this.trigger = trigger;
		if (trigger != null) {
			// The trigger's ID is appended to the inherited targets collection besides being kept
			// in the trigger field.
			targets.Add(trigger.GetID());
		}
		this.wardeclarationInformation = wardeclarationInformation;
		audienceEventData = CreateAudienceEventData(eventKey, contextKey);
	}
	
	/// <summary>
	/// Takes ready-made event data, so this constructor does no relationship lookup and no key
	/// selection.
	/// </summary>
	public MessageAudienceFrontend(Civilization sender, Civilization target, 
	                               AudienceEvent.AudienceEventData audienceEventData, 
	                               WarDeclarationInformation wardeclarationInformation = null,
	                               Deal deal = null,
	                               IPositionScanner trigger = null) : base(true)
	{
		senderID = sender.ID;
		targetID = target.ID;
		this.trigger = trigger;
		if (trigger != null) {
			targets.Add(trigger.GetID());
		}
		this.wardeclarationInformation = wardeclarationInformation;
		this.audienceEventData = audienceEventData;
		if (deal != null) {
			SetDeal(deal);
		}
	}

	public MessageAudienceFrontend(Civilization sender, Civilization target, 
	                               Deal deal, AudienceNegociateActionType negociateActionType, 
	                               WarDeclarationInformation wardeclarationInformation = null) : base(true)
	{
		senderID = sender.ID;
		targetID = target.ID;
		if (trigger != null) {
			targets.Add(trigger.GetID());
		}
		// The action type is stored only alongside a deal. Without a deal it stays SIMPLE, even
		// though it still chooses the event data below.
		if (deal != null) {
			SetDeal(deal);
			this.negociateActionType = negociateActionType;
		}
		this.wardeclarationInformation = wardeclarationInformation;
		// For any action other than the feedback kinds or MOCKUP_DEAL, the event data comes back
		// null.
		audienceEventData = CreateAudienceEventDataFromDealAction(deal, negociateActionType);
		if (deal != null) {
			SetDeal(deal);
		}
	}

	/// <summary>
	/// FEEDBACK_DECLINE maps to AUDIENCE_NO_OFFER with DEFAULT. FEEDBACK_ACCEPT maps to
	/// AUDIENCE_MAKE_OFFER with FINE, and FEEDBACK_DEAL_UPDATED to AUDIENCE_MAKE_OFFER with UPDATE.
	/// MOCKUP_DEAL maps to AUDIENCE_HELLO and so passes through memory selection.
	/// </summary>
	private AudienceEvent.AudienceEventData CreateAudienceEventDataFromDealAction(Deal deal, 
	                                                                              AudienceNegociateActionType negociateActionType)
	{
		AudienceEvent.AudienceEventData audienceEventData = null;

		switch (negociateActionType) {
		
		case AudienceNegociateActionType.FEEDBACK_ACCEPT:
		case AudienceNegociateActionType.FEEDBACK_DECLINE:
		case AudienceNegociateActionType.FEEDBACK_DEAL_UPDATED:
			EventKey eventKey = EventKey.AUDIENCE_NO_OFFER;
			ContextKey contextKey = ContextKey.DEFAULT;
			if (negociateActionType == AudienceNegociateActionType.FEEDBACK_ACCEPT
			    || negociateActionType == AudienceNegociateActionType.FEEDBACK_DEAL_UPDATED) {
				eventKey = EventKey.AUDIENCE_MAKE_OFFER;
				if (negociateActionType == AudienceNegociateActionType.FEEDBACK_ACCEPT) {
					contextKey = ContextKey.FINE;
				}
				else if (negociateActionType == AudienceNegociateActionType.FEEDBACK_DEAL_UPDATED) {
					contextKey = ContextKey.UPDATE;
				}
			}
			audienceEventData = CreateAudienceEventData(eventKey, contextKey);
			break;
			
		case AudienceNegociateActionType.MOCKUP_DEAL:
			audienceEventData = CreateAudienceEventData(EventKey.AUDIENCE_HELLO, ContextKey.DEFAULT);
			break;
			
		default:
			Client.LogError("CASE NOT HANDLED!");
			break;
			
		}
		
		return audienceEventData;
	}

	/// <summary>
	/// Resolved from the universe on each call using the stored IDs, so it needs senderID and
	/// targetID set first. Both civilizations must be MajorCivilization, or the as-cast gives null
	/// and the call throws.
	/// </summary>
	private Relationship GetRelationship()
	{
		MajorCivilization sender = Client.GetUniverse().GetCivilizationByID(senderID) as MajorCivilization;
		MajorCivilization target = Client.GetUniverse().GetCivilizationByID(targetID) as MajorCivilization;
		return sender.GetRelationshipWith(target);
	}

	/// <summary>
	/// Only the client whose local civilization is the target handles this message.
	/// </summary>
	public override bool IsClientRelevant()
	{
		return Client.GetLocalCivilizationID() == targetID;
	}

	public int GetSenderID()
	{
		return senderID;
	}
	
	public int GetTargetID()
	{
		return targetID;
	}

	public void SetDeal(Deal deal)
	{
		this.deal = deal;
	}
	
	public Deal GetDeal()
	{
		return deal;
	}

	/// <summary>
	/// Each Is* query requires a stored deal. An action type with no deal counts as false.
	/// </summary>
	public bool isDealFeedBack()
	{
		return (deal != null) 
			&& (negociateActionType == AudienceNegociateActionType.FEEDBACK_ACCEPT
			|| negociateActionType == AudienceNegociateActionType.FEEDBACK_DECLINE
			
			|| negociateActionType == AudienceNegociateActionType.FEEDBACK_DEAL_UPDATED);
	}
	
	public bool IsDealResponse()
	{
		return (deal != null) 
							  && (negociateActionType == AudienceNegociateActionType.ACCEPT
							  || negociateActionType == AudienceNegociateActionType.DECLINE);
	}

	public bool IsReaction()
	{
		return (deal != null) 
							  && (negociateActionType == AudienceNegociateActionType.REACT_ACCEPT
							  || negociateActionType == AudienceNegociateActionType.REACT_DECLINE);
	}

	public bool IsDealProposal()
	{
		return (deal != null) 
							  && (negociateActionType == AudienceNegociateActionType.OFFER
							  || negociateActionType == AudienceNegociateActionType.DEMAND);
	}

	/// <summary>
	/// True only for ACCEPT. DECLINE and every non-response action both give false, so this is
	/// meaningful only where IsDealResponse holds.
	/// </summary>
	public bool GetDealResponse()
	{
		bool isAccepted = false;
		if (negociateActionType == AudienceNegociateActionType.ACCEPT) {
			isAccepted = true;
		}
		return isAccepted;
	}

	public AudienceEvent.AudienceEventData GetAudienceEventData()
	{
		return audienceEventData;
	}

	public string GetLocalizatedDialog()
	{
		return audienceEventData.GetTextContext().GetLocalizatedDialog();
	}

	public string GetLocalizatedDescription()
	{
		return audienceEventData.GetTextContext().GetLocalizatedDescription();
	}

	public AudienceNegociateActionType GetNegociateActionType()
	{
		return negociateActionType;
	}

	public IPositionScanner GetPositionTriggerScanner()
	{
		return trigger;
	}

	public void SetForcedCloseAudienceView(bool forcedCloseAudienceView)
	{
		this.forcedCloseAudienceView = forcedCloseAudienceView;
	}

	public bool GetForcedCloseAudienceView()
	{
		return forcedCloseAudienceView;
	}

	public void SetAILock(bool isAILock)
	{
		this.isAILocked = isAILock;
	}

	public bool IsAILocked()
	{
		return isAILocked;
	}

	public WarDeclarationInformation GetWarDeclarationInformation()
	{
		return wardeclarationInformation;
	}

	/// <summary>
	/// Starts from the tone-based type key and, when no text context is given, builds one from the
	/// relationship owner with the DEFAULT description key. SetEventContext may then rewrite all
	/// three keys through its ref parameters. No deal is passed to it.
	/// </summary>
	private AudienceEvent.AudienceEventData CreateAudienceEventData(EventKey eventKey, 
	                                                                ContextKey contextKey = ContextKey.DEFAULT,
	                                                                AudienceEvent.TextContext textContext = null)
	{
		Relationship relationship = GetRelationship();
		TypeKey typeKey = AudienceEvent.GetTypeKey(relationship.GetDiplomaticTone());
		var textCtxt = textContext;
		if (textCtxt == null) {
			textCtxt = new AudienceEvent.TextContext(relationship.owner.race.filename, relationship.owner.Name, 
			                                         null, null, null);
			textCtxt.SetDescriptionKey("DEFAULT");
		}
		SetEventContext(ref eventKey, ref typeKey, ref contextKey, ref textCtxt);
		return new AudienceEvent.AudienceEventData(eventKey, typeKey, contextKey, textCtxt);
	}

	/// <summary>
	/// Pairs the type key and context key into one dictionary key, so each memory weight is tied to
	/// the keys it would select. Adding the same pair twice would make Dictionary.Add throw.
	/// </summary>
	private KeyValuePair<TypeKey, ContextKey> CreateMemoryPair(TypeKey typeKey, ContextKey contextKey)
	{
		return new KeyValuePair<TypeKey, ContextKey>(typeKey, contextKey);
	}

	/// <summary>
	/// Only AUDIENCE_HELLO and AUDIENCE_BETRAY are handled. Any other event key is logged and
	/// leaves every ref argument unchanged.
	/// </summary>
	private void SetEventContext(ref EventKey eventKey, ref TypeKey eventTypeKey, ref ContextKey contextKey, 
	                             ref AudienceEvent.TextContext textContext, Deal deal = null)
	{  
		Relationship relationship = GetRelationship();
		MajorCivilization sender = relationship.owner;

		Dictionary<KeyValuePair<TypeKey, ContextKey>, float> memories = new Dictionary<KeyValuePair<TypeKey, ContextKey>, float>();
		// The turn rate is passed to every memory query, and a memory must weigh more than the
		// tolerance to take effect.
		int memoryTurnRate = relationship.GetMemoryTurnRate();
		float minWeightTolerance = relationship.GetMinWeightTolerance();
		switch (eventKey) {

		case EventKey.AUDIENCE_HELLO:
			TypeKey memoryEventTypeKey = eventTypeKey;
			ContextKey memoryContextKey = contextKey;
			// An oath-breaking target skips every other memory and yields NEGATIVE with
			// OATHBREAKER. That result is still subject to the disposition check below.
			if (relationship.TargetIsOathBreaker()) {
				memoryEventTypeKey = TypeKey.MEMORY_NEGATIVE;
				memoryContextKey = ContextKey.OATHBREAKER;
			}
			else { 
				memories.Add(CreateMemoryPair(TypeKey.MEMORY_POSITIVE, ContextKey.GIFT), 
				             relationship.MemoryTargetGiveGift(memoryTurnRate));
				// The two pact-honoring memories share one entry that takes the larger weight of
				// the two.
				float honorMemory = Mathf.Max(relationship.MemoryTargetHonoredDefensivePact(memoryTurnRate), 
				                              relationship.MemoryTargetHonoredOffensivePact(memoryTurnRate));
				memories.Add(CreateMemoryPair(TypeKey.MEMORY_POSITIVE, ContextKey.HONOR), honorMemory);
				memories.Add(CreateMemoryPair(TypeKey.MEMORY_NEGATIVE, ContextKey.ATTACKED), 
				             relationship.MemoryTargetAttack(memoryTurnRate, true));
				memories.Add(CreateMemoryPair(TypeKey.MEMORY_NEGATIVE, ContextKey.BETRAYED), 
				             relationship.MemoryTargetBetray(memoryTurnRate));
				memories.Add(CreateMemoryPair(TypeKey.MEMORY_NEGATIVE, ContextKey.DESTROYER), 
				             relationship.MemoryTargetDestroyOwnerColony(memoryTurnRate));
				memories.Add(CreateMemoryPair(TypeKey.MEMORY_NEGATIVE, ContextKey.BIOWEAPONS), 
				             relationship.MemoryTargetUseBioWarfare(memoryTurnRate));
				// The largest of the six weights is found first. The lookups below then take the
				// first dictionary entry holding that value, so among tied weights only one of
				// them is used.
				float maxMemoryWeight = Mathf.Max(memories.Values.ToArray());
				// For example, gift 0.2, attacked 0.7 and tolerance 0.3 give NEGATIVE with
				// ATTACKED.
				if (maxMemoryWeight > 0 && maxMemoryWeight > minWeightTolerance) {
					memoryEventTypeKey = memories.FirstOrDefault(m => (m.Value == maxMemoryWeight)).Key.Key;
					memoryContextKey = memories.FirstOrDefault(m => (m.Value == maxMemoryWeight)).Key.Value;
				}
				else if (relationship.GetCurrentDisposition() >= 0.5f) {
					memoryEventTypeKey = TypeKey.MEMORY_POSITIVE;
					memoryContextKey = ContextKey.DEFAULT;
				}
				else if (relationship.GetCurrentDisposition() < -0.5f) {
					memoryEventTypeKey = TypeKey.MEMORY_NEGATIVE;
					memoryContextKey = ContextKey.DEFAULT;
				}
			}
			// A candidate is applied only when its sign agrees with the current disposition. For
			// example, NEGATIVE with ATTACKED at disposition 0.2 is discarded, and the tone key
			// and the caller's context stay.
			if ((memoryEventTypeKey == TypeKey.MEMORY_POSITIVE && relationship.GetCurrentDisposition() >= 0f)
			    || (memoryEventTypeKey == TypeKey.MEMORY_NEGATIVE && relationship.GetCurrentDisposition() < 0f)) {
				eventTypeKey = memoryEventTypeKey;
				contextKey = memoryContextKey;
			}
			break;

		case EventKey.AUDIENCE_BETRAY:
			contextKey = ContextKey.DEFAULT;
			float memoryBreakDefensivePact = relationship.MemoryTargetBetray(memoryTurnRate);
			float memoryBrokenDealAttack = relationship.MemoryTargetBrokeDealAttacking(memoryTurnRate);
			// A betrayal memory is required for the hostile branch. Its weight is the larger of
			// the betrayal memory and the broken-deal-attack memory.
			if (memoryBreakDefensivePact > 0) {
				memories.Add(CreateMemoryPair(TypeKey.MEMORY_HAD_BETRAYED, ContextKey.VINDICTIVE), 
				             Mathf.Max(memoryBreakDefensivePact, memoryBrokenDealAttack));
				float maxMemoryWeight = Mathf.Max(memories.Values.ToArray());
				if (maxMemoryWeight > 0 && maxMemoryWeight > minWeightTolerance) {
					// The context comes from the single VINDICTIVE entry, and the type key ends as
					// HOSTILE.
					KeyValuePair<TypeKey, ContextKey> betrayMemory = memories.FirstOrDefault(m => (m.Value == maxMemoryWeight)).Key;
					eventTypeKey = betrayMemory.Key;
					contextKey = betrayMemory.Value;   
					eventTypeKey = TypeKey.HOSTILE;
				}
			}
			else if (deal != null) {
				// With no betrayal memory and a deal present, the tone becomes FRIENDLY. The
				// context then depends on the defensive pact's attackers.
				eventTypeKey = TypeKey.FRIENDLY;
				// The item is matched by its exact runtime type, so subclasses of
				// KeepPromiseDefensivePact are not found.
				DealItem defensivePactItem = deal.GetItems().FirstOrDefault(m => m.GetType() == typeof(KeepPromiseDefensivePact));
				KeepPromiseDefensivePact keepPromiseDefensivePact = defensivePactItem as KeepPromiseDefensivePact;
				if (keepPromiseDefensivePact != null) {
					List<Relationship> relationshipsDefensivePactAttackers = new List<Relationship>();
					int[] idsAttackers = keepPromiseDefensivePact.GetAttackers();
					// Only living major civilizations with which the sender has a relationship are
					// collected. Other attacker IDs are skipped.
					for (int i = 0; i < idsAttackers.Count(); ++i) {
						MajorCivilization attacker = 
							(Client.GetUniverse().GetCivilizationByID(idsAttackers[i]) as MajorCivilization);
						if (attacker != null && attacker.IsAlive) {
							Relationship attackerRelationship = sender.GetRelationshipWith(attacker);
							if (attackerRelationship != null) {
								relationshipsDefensivePactAttackers.Add(attackerRelationship);
							}
						}
					}
					// An alliance with any attacker takes precedence and gives INDISPOSED.
					// Otherwise more than one attacker, or any attacker relationship reporting the
					// target as more powerful, gives SURVIVAL. Failing both, the context stays
					// DEFAULT.
					if (relationshipsDefensivePactAttackers.Any(m => m.IsAllied)) {
						contextKey = ContextKey.INDISPOSED;
					}
					else if (relationshipsDefensivePactAttackers.Count > 1 
					         || relationshipsDefensivePactAttackers.Any(m => m.TargetIsMorePowerful())) {
						contextKey = ContextKey.SURVIVAL;
					}
				}
			}
		break;
		default:
			Client.Log("SetEventContext eventKey " + eventKey.ToString() + " not handled");
			break;
			
		}
	}
 }
