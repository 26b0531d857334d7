/*
 * Answers a diplomatic deal on a relationship, keeping the proposal and response types, the
 * offered and demanded items and whether the answer is positive. The constructor copies the given
 * items into lists owned by the action. The telemetry method reports the answer only when the
 * relationship belongs to the local player's civilization, and turns each item list into counts
 * per item name.
 */
using System.Collections.Generic;
using Backend.Core;
using Backend.Diplomacy;
using static Telemetry;

namespace Backend.Diplomacy
{
    [GameData]
    public class ActionResponseDeal : GameAction
    {
        public bool response;
        public Relationship.DealProposalType dealProposalType;
        public Relationship.DealResponseType dealResponseType;
        public List<DealItem> offer = new List<DealItem>();
        public List<DealItem> demand = new List<DealItem>();

        public ActionResponseDeal()
        {
        }

        public ActionResponseDeal(Relationship target, Relationship.DealProposalType dealProposalType, Relationship.DealResponseType dealResponseType, IEnumerable<DealItem> offer, IEnumerable<DealItem> demand, bool response)
            : base( ActionType.ResponseDeal, target.ID )
        {
            // At least one side of the deal must be given; a null side then stays an empty list,
            // never null.
            if ( offer == null && demand == null )
            {
                throw new System.NullReferenceException( "newDeal parameter for AcceptDeal cannot be null" );
            }

            if ( offer != null )
            {
                // The items are copied into this action's own lists, so later changes to the
                // caller's collections do not change it.
                this.offer.AddRange( offer );
            }

            if ( demand != null )
            {
                this.demand.AddRange( demand );
            }

            this.response = response;
            this.dealProposalType = dealProposalType;
            this.dealResponseType = dealResponseType;
        }

        public override TelemetryEvent GetTelemetryClientEvent(Core.Universe universe)
        {
            Relationship relationship = universe.GetObject(targetID) as Relationship;

            // Only answers given by the local civilization, as owner of the relationship, are
            // reported, and only when a local player ID above 0 exists.
            if(universe.GetLocalPlayerID() <= 0 || relationship.owner.ID != universe.GetLocalCivID())
            {
                return null; // it's not valid
            }

            TelemetryEvent telemetryEvent = Telemetry.CreateTelemetryEvent( "ResponseDeal" );
            if (telemetryEvent == null)
            {
                return null; // telemetry is disabled
            }

            Civilizations.MajorCivilization owner = relationship.owner;

            telemetryEvent.Add( "game_id", Client.Get().GetGameID() );
            string raceKey = owner.race.key;
            if ( owner.race.isCustom ) raceKey = owner.race.stereotype; //for custom races, we use the stereotype key as the race Key.
            telemetryEvent.Add( "player_race_key", raceKey );
            telemetryEvent.Add( "is_custom_race", owner.race.isCustom );
            telemetryEvent.Add( "is_artificial_intelligence", owner.IsAIControlled() );
            telemetryEvent.Add( "turn_number", universe.turn );
            telemetryEvent.Add( "receiver_race_key", relationship.target.race.key );

            // Both item lists are sent as name-to-count maps, not as individual items.
            telemetryEvent.Add( "offeredItems", CreateDealItemMap(universe, offer));
            telemetryEvent.Add( "demandedItems", CreateDealItemMap(universe, demand));
            telemetryEvent.Add( "isPositiveResponse", response );

            return telemetryEvent;
        }

        /// <summary>
        /// Counts items by their deal item name. Example: items named A, B, A give {A: 2, B: 1}; an
        /// empty list gives an empty map.
        /// </summary>
        private Dictionary<string, int> CreateDealItemMap(Core.Universe universe, List<DealItem> dealItems)
        {
            Dictionary<string, int> map = new Dictionary<string, int>();
            for (int i = 0; i < dealItems.Count; i++)
            {
                string name = dealItems[i].GetDealItemName();
                if(map.ContainsKey(name))
                {
                    ++map[name];
                } else
                {
                    map.Add(name, 1);
                }
            }

            return map;
        }
    }
}
