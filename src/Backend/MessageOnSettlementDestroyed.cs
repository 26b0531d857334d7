/*
 * Records a lost settlement: the node, its last owner, the reason, a copy of the destroying fleets
 * and the node's visibility at construction time. It also adds each destroyer's ID, plus the
 * star's ID for supernova losses, to the inherited targets.
 */
using System.Collections.Generic;

using Backend.Civilizations;
using Backend.Fleets;
using Backend.Galaxy;
using Backend.Settlements;

namespace Backend
{
    public class MessageOnSettlementDestroyed : MessageOnNodeChanged
    {
        public NavigationNode navigationNode;
        public Civilization lastOwner;
        public Settlement.LostReason reason;

        public List<Fleet> destroyerFleets;

        public BitField visibility;

		public MessageOnSettlementDestroyed(NavigationNode node, Civilization lastOwner, Settlement.LostReason reason, List<Fleet> destroyers) : base(node, (Fleet)null)
		{
			navigationNode = node;
			this.reason = reason;
			visibility = node.Visibility;

			this.lastOwner = lastOwner;

			// A null list is stored as an empty list, so destroyerFleets is never null.
			if (destroyers == null)
				destroyerFleets = new List<Fleet>();
			else {
				// Copying keeps later changes to the caller's list out of this message.
				destroyerFleets = new List<Fleet>(destroyers);

				foreach (var destroyerFleet in destroyerFleets)
					targets.Add(destroyerFleet.ID);
			}

			if (reason == Settlement.LostReason.Supernova && node.GetStar() != null)
				targets.Add(node.GetStar().ID);
		}

        public override string ToString() {
            return base.ToString() + " because " + reason;
        }
    }
}
