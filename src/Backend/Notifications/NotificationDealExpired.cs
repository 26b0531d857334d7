/*
 * High-priority diplomacy notification shown when a deal item expires. The constructor picks a
 * localization key from the item's runtime type. For one-sided items it chooses the TO or FROM
 * variant by isOfferFromOwner, and it records the resource or reward that the text needs.
 * GetDescription formats that key with the other civilization's name, the localized resource name
 * and the reward truncated to an integer.
 */
using Backend.Civilizations;
using Backend.Diplomacy;
using Backend.Galaxy;

namespace Backend.Notifications
{
	[GameData]
	public class NotificationDealExpired : Notification
	{
		public Civilization otherCiv;

        /// <summary>
        /// Set only for resource exchanges; otherwise it keeps its default and shows as an empty
        /// string.
        /// </summary>
        public PlanetaryResourceType resource; //for tradeable resource
        /// <summary>
        /// Set only for research and trade treaties; otherwise it is 0.
        /// </summary>
        public float researchPoints; //for ResearchTreaty and TradeTreaty
		public string textKey = string.Empty;

		public const string LONG_TERM_PAYMENT_TO = "NOTIFICATION_LONG_TERM_PAYMENT_TO_EXPIRED_DESCRIPTION";
		public const string LONG_TERM_PAYMENT_FROM = "NOTIFICATION_LONG_TERM_PAYMENT_FROM_EXPIRED_DESCRIPTION";

        public const string RESOURCES_TO = "NOTIFICATION_RESOURCES_TO_EXPIRED_DESCRIPTION";
        public const string RESOURCES_FROM = "NOTIFICATION_RESOURCES_FROM_EXPIRED_DESCRIPTION";

        public const string DEFENSIVE_PACT = "NOTIFICATION_DEFENSIVE_PACT_EXPIRED_DESCRIPTION";

        public const string OFFENSIVE_PACT = "NOTIFICATION_OFFENSIVE_PACT_EXPIRED_DESCRIPTION";

        public const string CEASE_FIRE = "NOTIFICATION_CEASE_FIRE_EXPIRED_DESCRIPTION";

        public const string RESEARCH_TREATY = "NOTIFICATION_RESEARCH_TREATY_EXPIRED_DESCRIPTION";

        public const string NON_SETTLEMENT_TO = "NOTIFICATION_NON_SETTLEMENT_PROMISE_TO_EXPIRED_DESCRIPTION";
        public const string NON_SETTLEMENT_FROM = "NOTIFICATION_NON_SETTLEMENT_PROMISE_FROM_EXPIRED_DESCRIPTION";

        public const string NON_ESPIONAGE_TO = "NOTIFICATION_NON_ESPIONAGE_PROMISE_TO_EXPIRED_DESCRIPTION";
        public const string NON_ESPIONAGE_FROM = "NOTIFICATION_NON_ESPIONAGE_PROMISE_FROM_EXPIRED_DESCRIPTION";

        public const string OPEN_BORDERS_TO = "NOTIFICATION_OPEN_BORDERS_TO_EXPIRED_DESCRIPTION";
        public const string OPEN_BORDERS_FROM = "NOTIFICATION_OPEN_BORDERS_FROM_EXPIRED_DESCRIPTION";

        public const string TRADE_TREATY = "NOTIFICATION_TRADE_TREATY_EXPIRED_DESCRIPTION";

        public NotificationDealExpired()
			: base()
		{
			
		}

		public NotificationDealExpired(Civilization civ, Civilization other, DealItem dealItem, bool isOfferFromOwner)
		{
			this.priority = Notification.Priority.High;
			this.topic = Notification.Topic.Diplomacy;
			// The title is localized once here. The description is formatted anew on each
			// GetDescription call.
			this.title = Localization.Get().GetText("NOTIFICATION_DEAL_EXPIRED_TITLE");
			this.soundKey = "NOTIFICATION_DEAL_EXPIRED";
			this.priorityNumber = 9;
			this.icon = "deal_expired";
			this.otherCiv = other;

			// Types are tested in this order and the first match wins. An item whose class derives
			// from one listed earlier takes that earlier branch.
			if (dealItem is LongTermPayment)
			{
				// TO is used when the owner made the offer and FROM otherwise. For example, an
				// expiring payment the owner offered uses LONG_TERM_PAYMENT_TO.
				textKey = isOfferFromOwner ? LONG_TERM_PAYMENT_TO : LONG_TERM_PAYMENT_FROM;
			}
            else if (dealItem is TradeableResourceExchange)
            {
                textKey = isOfferFromOwner ? RESOURCES_TO : RESOURCES_FROM;
                resource = (dealItem as TradeableResourceExchange).resource;
            }
            else if (dealItem is DefensivePact)
            {
                textKey = DEFENSIVE_PACT;
            }
            else if (dealItem is OffensivePact)
            {
                textKey = OFFENSIVE_PACT;
            }
            else if (dealItem is CeaseFire)
            {
                textKey = CEASE_FIRE;
            }
            else if (dealItem is ResearchTreaty)
            {
                textKey = RESEARCH_TREATY;
                // The reward is kept as a float and truncated only when formatted, so 12.7
                // displays as 12.
                researchPoints = (dealItem as ResearchTreaty).reward;
            }
            else if (dealItem is SettlementWarning)
            {
                textKey = isOfferFromOwner ? NON_SETTLEMENT_TO : NON_SETTLEMENT_FROM;
            }
            else if (dealItem is EspionageWarning)
            {
                textKey = isOfferFromOwner ? NON_ESPIONAGE_TO : NON_ESPIONAGE_FROM;
            }
            else if (dealItem is OpenBorders)
            {
                textKey = isOfferFromOwner ? OPEN_BORDERS_TO : OPEN_BORDERS_FROM;
            }
            else if (dealItem is TradeTreaty)
            {
                textKey = TRADE_TREATY;
                researchPoints = (dealItem as TradeTreaty).reward;
            }
            else
            {
                // Item types not listed above get an empty key.
                textKey = string.Empty;
            }
		}

		public override string GetDescription()
		{
			// The arguments are always passed as name, resource, points, whatever key is chosen. A
			// null civilization or resource becomes an empty string.
			return Localization.Format(textKey, this.otherCiv != null ? this.otherCiv.Name : string.Empty, this.resource != null ? Localization.Get().GetText(this.resource.name) : string.Empty, (int)this.researchPoints);
		}
	}
}
