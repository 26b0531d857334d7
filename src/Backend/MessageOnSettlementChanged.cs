/*
 * Describes a change to the settlement on a celestial body, with an optional cause. The cause is a
 * civilization (given directly, or taken from the owner of the first involved fleet) or a random
 * event. Every constructor first passes the node to the MessageOnNodeChanged base. It then checks
 * that the node is a CelestialBody with a settlement, so Placement and SettlementChanged can be
 * read afterwards without null checks. ToString names the civilization in preference to the event.
 */
using Backend.Civilizations;
using Backend.Fleets;
using Backend.Galaxy;
using Backend.RandomEvents;
using Backend.Settlements;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Backend
{
    public class MessageOnSettlementChanged : MessageOnNodeChanged
    {
        /// <summary>
        /// Set by the fleet-list and civilization constructors; the event and node-only
        /// constructors leave it null.
        /// </summary>
        private Civilization changedBy;

        /// <summary>
        /// Set only by the random-event constructor, so at most one of changedBy and changeByEvent
        /// is non-null.
        /// </summary>
        private RandomEventBase changeByEvent;

        public MessageOnSettlementChanged(NavigationNode placement, List<Fleet> involvedFleets) : base(placement, involvedFleets)
        {
            // Placement is checked before SettlementChanged because SettlementChanged reads
            // Placement.Settlement, which would throw a NullReferenceException for a node that is
            // not a CelestialBody.
            if (this.Placement == null)
            {
                throw new InvalidOperationException("node is not CelestialBody!");
            }
            if (this.SettlementChanged == null)
            {
                throw new InvalidOperationException("SettlementChanged is null!");
            }
            // An empty list is rejected because the cause is read from involvedFleets[0] just
            // below.
            if (involvedFleets.Count == 0)
            {
                throw new InvalidOperationException("involvedFleets is null!");
            }
            this.changedBy = involvedFleets[0].owner;
        }

        public MessageOnSettlementChanged(NavigationNode placement, Civilization changedBy) : base(placement, (Fleet)null)
        {
            if (this.Placement == null)
            {
                throw new InvalidOperationException("node is not CelestialBody!");
            }
            if (this.SettlementChanged == null)
            {
                throw new InvalidOperationException("SettlementChanged is null!");
            }
            if (changedBy == null)
            {
                throw new InvalidOperationException("changedBy is null!");
            }
            this.changedBy = changedBy;
        }

        public MessageOnSettlementChanged(NavigationNode placement, RandomEventBase changedBy) : base(placement, (Fleet)null)
        {
            if (this.Placement == null)
            {
                throw new InvalidOperationException("node is not CelestialBody!");
            }
            if (this.SettlementChanged == null)
            {
                throw new InvalidOperationException("SettlementChanged is null!");
            }
            if (changedBy == null)
            {
                throw new InvalidOperationException("changedBy is null!");
            }
            this.changeByEvent = changedBy;
        }

        public MessageOnSettlementChanged(NavigationNode placement) : base(placement, (Fleet)null)
        {
            if (this.Placement == null)
            {
                throw new InvalidOperationException("node is not CelestialBody!");
            }
            if (this.SettlementChanged == null)
            {
                throw new InvalidOperationException("SettlementChanged is null!");
            }
        }

        public CelestialBody Placement
        {
            get
            {
                // Null when the node is not a CelestialBody; every constructor rejects that case.
                return this.NodeChanged as CelestialBody;
            }
        }

        public Settlements.Settlement SettlementChanged
        {
            get
            {
                return this.Placement.Settlement;
            }
        }

        public override string ToString()
        {
            if (this.SettlementChanged == null)
            {
                return base.ToString() + "<Invalid Settlement>";
            }
            // Falls back from civilization to event to an empty string, so an event-caused change
            // ends with "changed by " plus the event's own text.
            string byWho = (this.changedBy != null) ? this.changedBy.ToString() : ((this.changeByEvent != null) ? this.changeByEvent.ToString() : string.Empty);
            return base.ToString() + " with " + this.SettlementChanged.DebugShortName() + " changed by " + byWho;
        }
    }
}
