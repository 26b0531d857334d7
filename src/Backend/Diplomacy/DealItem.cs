using System;
using System.Collections.Generic;
using System.Linq;

using System.Xml.Serialization;

using Backend;
using Backend.Achievements;
using Backend.Civilizations;
using Backend.Core;

namespace Backend.Diplomacy{
	[GameData]
	public abstract class DealItem
	{
		public static string UNAVAILABLE_NO_XENO_DIPLOMACY = "DEAL_ITEM_UNAVAILABLE_NO_XENO_DIPLOMACY"; // ARE WE XENOPHOBE ?
		public static string UNAVAILABLE_NO_EMBASSY = "DEAL_ITEM_UNAVAILABLE_NO_EMBASSY";
		public static string UNAVAILABLE_NO_NON_AGGRESSION = "DEAL_ITEM_UNAVAILABLE_NO_NON_AGGRESSION";
		public static string UNAVAILABLE_ALREADY_HAS_DEAL = "DEAL_ITEM_UNAVAILABLE_ALREADY_HAS_DEAL";
		public static string UNAVAILABLE_AT_WAR = "DEAL_ITEM_UNAVAILABLE_AT_WAR";
		public static string UNAVAILABLE_NO_THIRD_PARTY = "DEAL_ITEM_UNAVAILABLE_NO_THIRD_PARTY";
		public static string UNAVAILABLE_NOT_ENOUGH_CREDITS = "DEAL_ITEM_UNAVAILABLE_NOT_ENOUGH_CREDITS";
		public static string UNAVAILABLE_COUNTERPART_NOT_ENOUGH_CREDITS = "DEAL_ITEM_UNAVAILABLE_COUNTERPART_NOT_ENOUGH_CREDITS";
		public static string UNAVAILABLE_NOT_ENOUGH_COLONIES = "DEAL_ITEM_UNAVAILABLE_NOT_ENOUGH_COLONIES";
		public static string UNAVAILABLE_RESOURCE_NOT_AVAILABLE = "DEAL_ITEM_UNAVAILABLE_RESOURCE_NOT_AVAILABLE";
		public static string UNAVAILABLE_COUNTERPART_NO_XENO_DIPLOMACY = "DEAL_ITEM_UNAVAILABLE_COUNTERPART_NO_XENO_DIPLOMACY";
		public static string UNAVAILABLE_NO_TECH_APP_TO_TRADE = "DEAL_ITEM_UNAVAILABLE_NO_TECH_APP_TO_TRADE"; // You can not obtain Tech Applications
		public static string UNAVAILABLE_NOT_AT_WAR = "DEAL_ITEM_UNAVAILABLE_NOT_AT_WAR";
		public static string UNAVAILABLE_NOT_ALLIES = "DEAL_ITEM_UNAVAILABLE_NOT_ALLIES";
		public static string UNAVAILABLE_NOT_DIPLOMATIC_VICTORY = "DEAL_ITEM_UNAVAILABLE_NOT_DIPLOMATIC_VICTORY";
		public static string UNAVAILABLE_GALACTIC_COUNCIL_NOT_OPERATIONAL = "DEAL_ITEM_UNAVAILABLE_GALACTIC_COUNCIL_NOT_OPERATIONAL"; // The Galactic Council needs a president, therefore, changes are not possible.
		public static string UNAVAILABLE_NOT_ENOUGH_FUNDS = "DEAL_ITEM_UNAVAILABLE_NOT_ENOUGH_FUNDS"; // "You don't have enough credits to create this deal. Please change some purchases in the TRADE menu first."
		public static string UNAVAILABLE_NO_GMF_SHARES = "DEAL_ITEM_UNAVAILABLE_NO_GMF_SHARES";
		public static string UNAVAILABLE_ALREADY_HAS_DEFENSIVE_PACT = "DEAL_ITEM_UNAVAILABLE_ALREADY_HAS_DEFENSIVE_PACT";
		public static string UNAVAILABLE_ALREADY_IN_TRADE_TABLE = "DEAL_ITEM_UNAVAILABLE_ALREADY_IN_TRADE_TABLE";
		public static string ALL_TECHS_TO_TRADE_IN_TRADE_TABLE = "DEAL_ITEM_UNAVAILABLE_ALL_TECHS_TO_TRADE_IN_TRADE_TABLE";
		public static string ALL_COLONIES_TO_TRADE_IN_TRADE_TABLE = "DEAL_ITEM_UNAVAILABLE_ALL_COLONIES_TO_TRADE_IN_TRADE_TABLE";
		public static string ALL_RACES_TO_CAN_DECLARE_WAR_IN_TRADE_TABLE = "DEAL_ITEM_UNAVAILABLE_ALL_RACES_TO_CAN_DECLARE_WAR_IN_TRADE_TABLE";
		public static string ALL_CAUGHT_SPIES_TO_CAN_TRADE_IN_TRADE_TABLE = "DEAL_ITEM_UNAVAILABLE_ALL_CAUGHT_SPIES_TO_CAN_TRADE_IN_TRADE_TABLE";
		public static string UNAVAILABLE_NO_CAPTURED_AGENTS = "DEAL_ITEM_UNAVAILABLE_NO_CAPTURED_AGENTS";

		/// <summary>
		/// The numeric values are set explicitly, so keep them fixed if status values are stored as
		/// numbers.
		/// </summary>
		public enum DealItemStatus {ACTIVE = 0, EXPIRED = 1, REJECTED = 2, BROKEN = 3};
		protected string itemName = string.Empty;

		///	
		/// Only edit? This is a boolean to determine whether the item is going to allow you modify or not the parameter.
		/// If false, additionally, you MUST implement SetParameter(), GetParameter(), GetParameterLegend(), that
		///	way the parameter of the dealItem is set at the beginning, and there's no way to change it later, and otherwise.
		/// 
		public bool isEditable = true;


		/** The length of the deal in turns */
		private int length = 20;

	/// <summary>
	/// In turns, 20 by default. A value of 0 turns off the already-has-deal check in
	/// GetUnavailableReasons.
	/// </summary>
	public int Length
	{
		get { return length; }
		set { length = value; }
	}

		// METADATA
		public string description = string.Empty;
		/// <summary>
		/// Both turns stay -1 until set; turnTerminated is set on expiry, break or rejection and
		/// cleared to -1 again by RestartStatus.
		/// </summary>
		public int turnCreated = -1;
		public int turnTerminated = -1;
		// Important to empire version
		public int fromID = -1;
		public int toID = -1;
		/// <summary>
		/// Stays -1 unless the term is broken or rejected; RestartStatus sets it back to -1.
		/// </summary>
		public int breakerID = -1;
		public int rejecterID = -1;
		public string icon = string.Empty;


		/// <summary>
		/// This ID refers to the Deal which this item is attached. Example: Open Borders attached to the Inter-race Peace
		/// Treaty -> Peace Treaty ID.
		/// </summary>
		private int parentDealID = -1;


		/** Signals this DealItem's need that the other one was born for it to live. */
		public bool isSymmetric = false;

		/** Signals this DealItem needs to be unique. */
		public bool isUniqueInDeal = false;

		/** Signals this DealItem needs to be unique within a deal side. */
		public bool isUniqueInSide = false;

		/* If this DealItem forbids its race from attacking the race it's attached to. Defined outside of DataAddOn
		 * so we can hard-code it here */
		public bool forbidsAttacking = false;


		/* If this DealItem forbids the player from declaring war. */
		public bool preventsWarDeclaration = false;

		public bool isBreakable = false;

		public virtual void ApplyImmediateEffect (MajorCivilization from, MajorCivilization to) {}
		public virtual void ApplyPerTurnEffect (MajorCivilization from, MajorCivilization to) {}
		public abstract void SetParameter (int parameter);
		public abstract int GetParameter ();
		public abstract string GetParameterLegend ();
		public virtual IEnumerable<Type> GetParentDealItemType ()
		{
			return Enumerable.Empty<Type>();
		}

		/// <summary>
		/// Maps a required parent type to its unavailability key. Only NonAggressionPact is mapped;
		/// any other type logs an error and returns an empty string, which is still added as a
		/// reason.
		/// </summary>
		public string GetParentNotAvailableLegend (Type parentDealItemType)
		{
			Dictionary<Type, string> knownTypes = new Dictionary<Type, string>
			{
				{ typeof(NonAggressionPact), UNAVAILABLE_NO_NON_AGGRESSION },
			};

			if (knownTypes.ContainsKey(parentDealItemType))
			{
				return knownTypes[parentDealItemType];
			}
			Client.LogError("[DealItem] Can not find parent Type: " + parentDealItemType);
			return string.Empty;
		}

		/**
		 * Somehow. Might need to be overriden but in general use this signature.
		 */
		public virtual void OnItemExpired (MajorCivilization from, MajorCivilization to)
		{
			turnTerminated = from.universe.turn;
			status = DealItemStatus.EXPIRED;
			from.OnKeepPromise(GetPromiseKeepValue());
			to.OnKeepPromise(GetPromiseKeepValue());
			from.OnPeacemonger(GetPeacemongerValue());
			to.OnPeacemonger(GetPeacemongerValue());
		}



		/// <summary>
		/// Only the breaker is penalized and credited with a BREAK_PACT achievement event; the
		/// other side's standing is not changed here.
		/// </summary>
		public virtual void OnItemBroken (MajorCivilization breaker)
		{
			turnTerminated = breaker.universe.turn;
			status = DealItemStatus.BROKEN;
			breakerID = breaker.ID;
			breaker.OnBrokePromise(GetPromiseBreakValue());
			breaker.OnAchievementEvent(AchievementEventType.BREAK_PACT, 1);
		}



		/// <summary>
		/// A rejection sets no reputation values; it only records the turn and who rejected.
		/// </summary>
		public virtual void OnItemRejected (MajorCivilization rejecter)
		{
			turnTerminated = rejecter.universe.turn;
			status = DealItemStatus.REJECTED;
			rejecterID = rejecter.ID;
		}

		/// <summary>
		/// Returns null, not an empty string, when the term is available. Otherwise it returns the
		/// localized description, a blank line, then every localized reason in red, one per line.
		/// </summary>
		public virtual string GetUnavailableLegend (Relationship relationship)
		{
			List<string> unavailableReasons = GetUnavailableReasons(relationship);
			string legend = string.Empty;
			if (unavailableReasons.Count > 0)
			{
				for (int i = 0 ; i < unavailableReasons.Count ; i++ )
				{
					legend += Localization.Get().GetText(unavailableReasons[i]) + "\n";
				}
				string color = "ff0000";
				string formattedLegend = "<font color='#" + color + "'>" + legend + "</font>";

				string description = Localization.Get().GetText(GetDealItemDescription());

				return description + "\n\n" + formattedLegend;
			}

			return null;
		}

		/// <summary>
		/// True when GetUnavailableReasons finds no reason, so overrides of that method also change
		/// availability.
		/// </summary>
		public bool IsAvailable (Relationship relationship)
		{
			return GetUnavailableReasons(relationship).Count <= 0;
		}

		/// <summary>
		/// Lists localization keys explaining why this term cannot be offered; an empty list means
		/// it is available. When length is 0 the duplicate-deal check is skipped, so a zero-length
		/// term never conflicts with an existing one of the same type.
		/// </summary>
		public virtual List<string> GetUnavailableReasons (Relationship relationship)
		{
			List<string> reasons = new List<string>();

			if(length != 0)
			{
				// A non-symmetric term is blocked only when the owner already gives one of this
				// type; a symmetric term is blocked by any active one of this type, whoever gives
				// it.
				if (!isSymmetric)
				{
					if (relationship.GetActiveDealItems(GetType(), -1).Where(m => m.fromID == relationship.owner.ID).Count() > 0)
					{
						reasons.Add(UNAVAILABLE_ALREADY_HAS_DEAL);
					}
				}
				else
				{
					if (relationship.GetActiveDealItems(GetType(), -1).Count() > 0)
					{
						reasons.Add(UNAVAILABLE_ALREADY_HAS_DEAL);
					}
				}
			}

			foreach (Type parentDealItemType in GetParentDealItemType())
			{
				// AcceptEmbassy is one-way, so it is checked on the inverse relationship, and the
				// generic active-item checks below do not apply to it.
				if (parentDealItemType == typeof(AcceptEmbassy))
				{
					// it's one-way
					if (!relationship.GetInverseRelationship().HasAcceptEmbassy())
					{
						reasons.Add(UNAVAILABLE_NO_EMBASSY);
					}
					continue;
				}

				// With no active parent of the required type, the reason comes from
				// GetParentNotAvailableLegend, which yields an empty string for types it does not
				// map.
				if (relationship.GetActiveDealItems(parentDealItemType, -1).Count() <= 0)
				{
					reasons.Add(GetParentNotAvailableLegend(parentDealItemType));
					continue;
				}


				// Only the first active parent decides whether the parent type is symmetric; the
				// check above ensures at least one exists.
				DealItem parentDealItem = relationship.GetActiveDealItems(parentDealItemType, -1).FirstOrDefault();

				// For a one-way parent, an active item is not enough: one given by the owner must
				// exist.
				if(!parentDealItem.isSymmetric)
				{
					// we have to ensure that he is giving it, not that we're giving
					if (relationship.GetActiveDealItems(parentDealItemType, -1).
						Where(m => m.fromID == relationship.owner.ID).Count() <= 0)
					{
						reasons.Add(GetParentNotAvailableLegend(parentDealItemType));
					}
				}
			}
			return reasons;
		}
		///	
		/// Status helpers
		///	
		public bool IsActive()
		{ return status == DealItemStatus.ACTIVE; }
		public bool IsExpired()
		{ return status == DealItemStatus.EXPIRED; }
		public bool IsBroken()
		{ return status == DealItemStatus.BROKEN; }
		public bool IsRejected()
		{ return status == DealItemStatus.REJECTED; }
		public DealItemStatus GetStatus()
		{ return status; }
		/// <summary>
		/// Returns the term to ACTIVE and clears the termination turn, breaker and rejecter to -1,
		/// the same sentinels used when nothing has happened.
		/// </summary>
		public void RestartStatus()
		{
			status = DealItemStatus.ACTIVE;
			turnTerminated = -1;
			breakerID = -1;
			rejecterID = -1;
		}
		public float GetPromiseBreakValue() {return promiseBreakValue; }
		public float GetPromiseKeepValue() {return promiseKeepValue; }
		public float GetWarmongerValue() {return warmongerValue; }
		public float GetPeacemongerValue() {return peacemongerValue; }
		protected float promiseBreakValue;	// The value we get from breaking promises
		protected float promiseKeepValue;	// The value we get from keeping promises
		protected float warmongerValue;				// The value we get/lose from relationship of our actions
		protected float peacemongerValue;				// The value we get/lose from relationship of our actions
		protected float relevanceOnDeal;
    /// <summary>
    /// Not set here, so it starts as ACTIVE, the enum value 0.
    /// </summary>
    protected DealItemStatus status;
		/// <summary>
		/// Any two terms of the same runtime type count as similar, whatever their parameters or
		/// parties.
		/// </summary>
		public virtual bool IsSimilar (DealItem item)
		{
			return item.GetType().Equals(GetType());
		}
		public int GetSigningTurn()
		{
			return turnCreated;
		}
		public int GetTerminatedTurn()
		{
			return turnTerminated;
		}
		public virtual float GetRelevanceOnDeal()
		{
			return relevanceOnDeal;
		}

		public virtual string GetDealItemName()
		{
			return itemName;
		}
		/// <summary>
		/// The break key is the item name with "FE_BREAK_" in front, so an item name of X gives
		/// FE_BREAK_X.
		/// </summary>
		public virtual string GetBreakKey()
		{
			return "FE_BREAK_" + itemName;
		}
		public virtual string GetDealItemDescription()
		{
			return description;
		}


		public void SetDealParentID(int dealID)
		{
			parentDealID = dealID;
		}

		public int GetDealParentID()
		{
			return parentDealID;
		}


		/// <summary>
		/// Defaults to 0 for terms with no upfront credit cost.
		/// </summary>
		public virtual float GetImmediateCreditCost()
		{
			return 0;
		}

	}
}
