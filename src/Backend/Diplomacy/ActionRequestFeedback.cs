/*
 * Game action asking for feedback on a prospective deal, sent over a relationship. It carries the
 * offered and demanded items plus explicit sender and receiver civilization IDs. The items are
 * stored as given, without their from and to IDs being filled in. Telemetry emits a
 * RequestFeedback event with item counts per name, only on the client whose civilization owns the
 * relationship.
 */
using System.Collections.Generic;
using Backend.Core;
using Backend.Diplomacy;
using System;
using static Telemetry;

namespace Backend.Diplomacy
{
	[GameData()]
    public class ActionRequestFeedback : GameAction
    {
		/// <summary>
		/// The sender and receiver are passed in separately and are not checked against the
		/// relationship's owner and target. Both stay 0 under the parameterless constructor.
		/// </summary>
		public int dealSenderID;
		public int dealReceiverID;
        public List<DealItem> offer = new List<DealItem>();
		public List<DealItem> demand = new List<DealItem>();

        public ActionRequestFeedback() : base()
        {
            
        }
		
		public ActionRequestFeedback(Relationship target, IEnumerable<DealItem> offer, IEnumerable<DealItem> demand, int dealSenderID, int dealReceiverID)
			: base(ActionType.RequestFeedback, target.ID)
		{
			// The constructor throws only when both sides are null. A single null side yields an
			// empty list.
			if (offer == null && demand == null)
				throw new NullReferenceException("newDeal parameter for AcceptDeal cannot be null");

			this.dealSenderID = dealSenderID;
			this.dealReceiverID = dealReceiverID;

			if (offer != null)
			{
				this.offer.AddRange(offer);
			}
			if (demand != null)
			{
				this.demand.AddRange(demand);
			}
		}
		
        #region TELEMETRY
        public override TelemetryEvent GetTelemetryClientEvent(Universe universe)
        {
            Relationship relationship = universe.GetObject(targetID) as Relationship;

            // With no local player, or when another civilization owns the relationship, no event
            // is produced.
            if (universe.GetLocalPlayerID() <= 0 || relationship.owner.ID != universe.GetLocalCivID())
                return null;

            TelemetryEvent e = Telemetry.CreateTelemetryEvent("RequestFeedback");

            if (e == null)
                return null;

            Civilizations.MajorCivilization civ = relationship.owner;

            e.Add("game_id", Client.Get().GetGameID());

            string raceKey = civ.race.key;
            if (civ.race.isCustom)
            {
                raceKey = civ.race.stereotype;
            }

            e.Add("player_race_key", raceKey);
            e.Add("is_custom_race", civ.race.isCustom);
            e.Add("is_artificial_intelligence", civ.IsAIControlled());
            e.Add("turn_number", universe.turn);
            e.Add("receiver_race_key", relationship.target.race.key);

            e.Add("offeredItems", CreateDealItemMap(universe, offer));
            e.Add("demandedItems", CreateDealItemMap(universe, demand));

            return e;
        }

        /// <summary>
        /// Counts items by their deal item name. For example, offers named X, X and Y become {X: 2,
        /// Y: 1}.
        /// </summary>
        private Dictionary<string, int> CreateDealItemMap(Universe universe, List<DealItem> dealItems)
        {
            Dictionary<string, int> map = new Dictionary<string, int>();

            for (int i = 0; i < dealItems.Count; i++)
            {
                DealItem dealItem = dealItems[i];
                string dealItemName = dealItem.GetDealItemName();
                if (map.ContainsKey(dealItemName))
                {
                    map[dealItemName] += 1;
                }
                else
                {
                    map.Add(dealItemName, 1);
                }
            }

            return map;
        }
        #endregion //TELEMETRY
    }
}
