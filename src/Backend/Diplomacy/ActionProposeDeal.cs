/*
 * Game action proposing a deal over a relationship, tagged with a Relationship.DealProposalType
 * and holding the offered and demanded items. Before storing the items, the constructor fills in
 * the direction of any item whose from or to ID is still -1, so every stored item names both
 * parties. Telemetry emits a ProposeDeal event with item counts per name, only on the client that
 * owns the relationship.
 */
using System.Collections.Generic;
using Backend.Core;
using Backend.Civilizations;
using Backend.Diplomacy;
using System;
using static Telemetry;

namespace Backend.Diplomacy
{
	[GameData()]
    public class ActionProposeDeal : GameAction
    {
        public Relationship.DealProposalType dealProposalType;
        public List<DealItem> offer = new List<DealItem>();
		public List<DealItem> demand = new List<DealItem>();

        public ActionProposeDeal() : base()
        {
            
        }
		
		public ActionProposeDeal(Relationship target,Relationship.DealProposalType type, IEnumerable<DealItem> offer, IEnumerable<DealItem> demand)
			: base(ActionType.ProposeDeal, target.ID)
		{
			// The constructor throws only when both lists are null. A single null side leaves that
			// list empty.
			if (offer == null && demand == null)
				throw new NullReferenceException("newDeal parameter for AcceptDeal cannot be null");

			this.dealProposalType=type;

			// An offered item with -1 at either end is set to flow from the relationship's target
			// to its owner; items with both IDs set are left untouched. These assignments change
			// the caller's DealItem objects themselves.
			if (offer != null)
				foreach (DealItem dealItem in offer)
				{
					if(dealItem.fromID == -1 || dealItem.toID == -1)
					{
						dealItem.fromID = target.target.ID;
						dealItem.toID = target.owner.ID;
					}
				}
			// Demanded items take the reverse direction, from the owner to the target.
			if (demand != null)
				foreach (DealItem dealItem in demand)
				{
					if(dealItem.fromID == -1 || dealItem.toID == -1)
					{
						dealItem.fromID = target.owner.ID;
						dealItem.toID = target.target.ID;
					}
				}

			// Items are added only after their IDs are completed, so the lists hold the updated
			// objects.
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

            TelemetryEvent e = Telemetry.CreateTelemetryEvent("ProposeDeal");

            if (e == null)
                return null;

            MajorCivilization civ = relationship.owner;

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
        /// Counts items by their deal item name. For example, X, X and Y become {X: 2, Y: 1}.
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
