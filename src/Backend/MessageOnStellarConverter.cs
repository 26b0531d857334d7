using Backend.Core;
using Backend.Fleets;
using Backend.Galaxy;
using Backend.Settlements;

namespace Backend
{
    // A message that something changed on a planet and the client need to visually update
    public class MessageOnStellarConverter : MessageQueueable
    {
        public int planetID;
        public int attackerFleetID; // ID of the attacking fleet
        public string biomeKey; // biome type that'll be after the stellar conversion
        private int settlementOwnerID; // settlement owner civilization ID
        
        /// <summary>
        /// The settlement owner is captured at creation, before the conversion, so the affected
        /// owner can still be notified afterwards.
        /// </summary>
        public MessageOnStellarConverter(Planet planet, string biomeKey, Fleet attacker) : base(true) {
            planetID = planet.ID;
            this.biomeKey = biomeKey;
            attackerFleetID = attacker.ID;
            
            // The planet is looked up again from the client universe by ID. Its settlement decides
            // the owner, and -1 means no settlement.
            Planet p = Client.GetUniverse().GetObject<Planet>(planetID);
            if(p.Settlement != null)
                settlementOwnerID = p.Settlement.Owner.ID;
            else settlementOwnerID = -1;
        }

        /// <summary>
        /// Only the attacking fleet's owner and the settlement's former owner receive this message.
        /// </summary>
        public override bool IsClientRelevant() {
            Fleet fleet = Client.GetUniverse().GetObject<Fleet>(attackerFleetID);
            int clientID = Client.GetLocalCivilizationID();
            return fleet.owner.ID == clientID || clientID == settlementOwnerID || false;
        }

        public override string ToString() {
            return base.ToString();
        }
    }
}
