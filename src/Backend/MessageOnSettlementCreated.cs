/*
 * Captures the settlement standing on a celestial body when the message is built, together with a
 * copy of a KnownSettlementData, and names the settlement's owner in ToString.
 */
using System;

namespace Backend
{
    public class MessageOnSettlementCreated : MessageOnNodeChanged
    {
        private Settlements.Settlement settlement;

        private Civilizations.KnownSettlementData knownInfo;

        public MessageOnSettlementCreated(Galaxy.CelestialBody place, Civilizations.KnownSettlementData knownData, Fleets.Fleet builder) : base(place, builder)
        {
            if (place == null)
                throw new InvalidOperationException("place is null");

            if (place.Settlement == null)
                throw new InvalidOperationException("place.Settlement is null");

            if (knownData == null)
                throw new InvalidOperationException("knownData is null");

            // The settlement reference is captured now, so SettlementBuilded keeps returning this
            // object even if place.Settlement is later replaced.
            this.settlement = place.Settlement;
            // Stores what DeepCopy returns rather than the caller's instance, so later edits to
            // that instance are not seen through KnownInfo.
            this.knownInfo = knownData.DeepCopy();
        }

        public Settlements.Settlement SettlementBuilded
        {
            get
            {
                return settlement;
            }
        }

        public Civilizations.KnownSettlementData KnownInfo
        {
            get
            {
                return this.knownInfo;
            }
        }

        public override string ToString()
        {
            return base.ToString() + " by " + this.settlement.Owner.Name;
        }
    }
}
