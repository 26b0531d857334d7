using Backend.Galaxy;
using Backend.Settlements;

namespace Backend.Civilizations
{
    /// <summary>
    /// What a civilization (the data owner) knows of a navigation node: the state seen at the
    /// last refresh, and the settlement there as last seen.
    /// </summary>
    [GameData]
    public class KnownNodeData
    {
        public NavigationNode nodeBase;
        public Civilization dataOwner;
        public KnownSettlementData knownSettlement;
        public Civilization blocker;
        public int lastRefreshTurn = -1;
        public int turnExplored = -1;
        public bool pointOfInterest;

        public KnownNodeData()
        {
        }

        public KnownNodeData(NavigationNode node, Civilization dataOwner)
        {
            nodeBase = node;
            this.dataOwner = dataOwner;
            Refresh();
        }

        public NavigationNode NodeBase
        {
            get { return nodeBase; }
        }

        public Civilization DataOwner
        {
            get { return dataOwner; }
        }

        public int ID
        {
            get { return nodeBase.ID; }
        }

        public string Name
        {
            get { return nodeBase.Name; }
        }

        public string ShortName
        {
            get { return nodeBase.DebugShortName(); }
        }

        public KnownSettlementData KnownSettlement
        {
            get { return knownSettlement; }
        }

        public Civilization Blocker
        {
            get { return blocker; }
        }

        public int LastRefreshTurn
        {
            get { return lastRefreshTurn; }
        }

        public int GetTurnExplorated()
        {
            return turnExplored;
        }

        /// <summary>
        /// Takes a new look at the node; the settlement is seen only when MustRevealSettlement.
        /// </summary>
        public void Refresh()
        {
            lastRefreshTurn = nodeBase.universe.turn;
            if (turnExplored < 0 && IsExplored())
                turnExplored = lastRefreshTurn;
            blocker = nodeBase.Blocker;
            OnRefresh();
            if (MustRevealSettlement())
                RefreshSettlement(nodeBase.GetSettlement(), false);
        }

        protected virtual void OnRefresh()
        {
        }

        public virtual bool MustRevealSettlement()
        {
            return true;
        }

        /// <summary>
        /// Sees the settlement (none when null); with renew, or when it is another settlement than
        /// the one known, the known settlement data is made anew instead of updated.
        /// </summary>
        public void RefreshSettlement(Settlement settlement, bool renew)
        {
            if (settlement == null)
            {
                knownSettlement = null;
                return;
            }
            if (renew || knownSettlement == null || knownSettlement.SettlementBase != settlement)
            {
                if (settlement is Colony)
                    knownSettlement = new KnownColonyData(this as KnownPlanetData);
                else if (settlement is NodeDevelopment)
                    knownSettlement = new KnownDevelopmentData(this);
                else
                    knownSettlement = new KnownSettlementData(this);
            }
            knownSettlement.Refresh(settlement);
        }

        public void CloneSettlement(KnownSettlementData source)
        {
            knownSettlement = source == null ? null : source.DeepCopy();
            if (knownSettlement != null)
                knownSettlement.knownNode = this;
        }

        public bool HasSettlement()
        {
            return knownSettlement != null;
        }

        public bool IsExplored()
        {
            return nodeBase.WasExploredBy(dataOwner);
        }

        public bool IsVisible()
        {
            return nodeBase.IsInScannerRange(dataOwner);
        }

        public bool IsSourceInScanRangeBy(Civilization civ)
        {
            return nodeBase.IsInScannerRange(civ);
        }

        public void ChangeOwner(Civilization civ)
        {
            dataOwner = civ;
        }

        /// <summary>
        /// A copy with its own copy of the known settlement.
        /// </summary>
        public KnownNodeData DeepCopy()
        {
            var copy = MemberwiseClone() as KnownNodeData;
            copy.CloneSettlement(knownSettlement);
            return copy;
        }

        public void SetAsPointOfInterest()
        {
            pointOfInterest = true;
        }
    }
}
