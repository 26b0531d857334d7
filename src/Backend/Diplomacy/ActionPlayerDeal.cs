/*
 * Game action carrying one step of a player-to-player deal inside a relationship: an OFFER or
 * DEMAND proposal, or an ACCEPT or DECLINE response. The constructor adds the given items to the
 * action's own offer and demand lists. The stored type drives IsDealProposition, IsDealResponse,
 * Accepted and Declined. Telemetry builds a PlayerDeal event only on the client whose civilization
 * owns the relationship, and reports the items as counts per name.
 */
using System.Collections.Generic;
using Backend.Core;
using Backend.Civilizations;
using System;
using AudienceNegociateActionType = MessageAudienceFrontend.AudienceNegociateActionType;
using static Telemetry;

namespace Backend.Diplomacy
{
    [GameData()]
    public class ActionPlayerDeal : GameAction
    {
        public List<DealItem> offer = new List<DealItem>();
		public List<DealItem> demand = new List<DealItem>();
        /// <summary>
        /// OFFER is the default, and the parameterless constructor keeps it.
        /// </summary>
        private AudienceNegociateActionType actionPlayerDealType = AudienceNegociateActionType.OFFER;

        public ActionPlayerDeal() : base()
        {
            
        }
		
		public ActionPlayerDeal(Relationship target, AudienceNegociateActionType actionPlayerDealType, IEnumerable<DealItem> offer, IEnumerable<DealItem> demand)
			: base(ActionType.ActionPlayerDeal, target.ID)
		{
			// At least one side must be given. A single null side simply leaves that list empty.
			if (offer == null && demand == null)
				throw new NullReferenceException("newDeal parameter for AcceptDeal cannot be null");

			if (offer != null)
			{
				this.offer.AddRange(offer);
			}
			if (demand != null)
			{
				this.demand.AddRange(demand);
			}

            this.actionPlayerDealType = actionPlayerDealType;
		}
		
        public AudienceNegociateActionType GetActionPlayerDealType()
        {
            return actionPlayerDealType;
        }

        /// <summary>
        /// OFFER and DEMAND count as propositions, and ACCEPT and DECLINE as responses. A value
        /// outside these four satisfies neither check.
        /// </summary>
        public bool IsDealProposition()
        {
            return (actionPlayerDealType == AudienceNegociateActionType.DEMAND || actionPlayerDealType == AudienceNegociateActionType.OFFER);
        }

        public bool IsDealResponse()
        {
            return (actionPlayerDealType == AudienceNegociateActionType.ACCEPT || actionPlayerDealType == AudienceNegociateActionType.DECLINE);
        }

        public bool Accepted()
        {
            return (actionPlayerDealType == AudienceNegociateActionType.ACCEPT);
        }

        public bool Declined()
        {
            return (actionPlayerDealType == AudienceNegociateActionType.DECLINE);
        }

        #region TELEMETRY
        public override TelemetryEvent GetTelemetryClientEvent(Universe universe)
        {
            Relationship relationship = universe.GetObject(targetID) as Relationship;

            // With no local player, or when another civilization owns the relationship, no event
            // is produced.
            if (universe.GetLocalPlayerID() <= 0 || relationship.owner.ID != universe.GetLocalCivID())
                return null;

            TelemetryEvent e = Telemetry.CreateTelemetryEvent("PlayerDeal");

            if (e == null)
                return null;

            MajorCivilization civ = relationship.owner;

            e.Add("game_id", Client.Get().GetGameID());

            string raceKey = civ.race.key;
            // A custom race reports its stereotype in place of its own key.
            if (civ.race.isCustom)
            {
                raceKey = civ.race.stereotype;
            }

            e.Add("player_race_key", raceKey);
            e.Add("is_custom_race", civ.race.isCustom);
            e.Add("is_artificial_intelligence", civ.IsAIControlled());
            e.Add("turn_number", universe.turn);
            e.Add("receiver_race_key", relationship.target.race.key);

            e.Add("dealType", actionPlayerDealType.ToString());
            // Offered and demanded items are tallied separately, each into its own name-to-count
            // map.
            e.Add("offeredItems", CreateDealItemMap(universe, offer));
            e.Add("demandedItems", CreateDealItemMap(universe, demand));

            return e;
        }

        /// <summary>
        /// Counts items by their deal item name. For example, items named A, A and B give {A: 2, B:
        /// 1}, and an empty list gives an empty map.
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
