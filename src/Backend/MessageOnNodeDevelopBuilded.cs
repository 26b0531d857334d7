/*
 * Builds a settlement-created message for a node development and copies the production ETA, next
 * progress, and project or structure in progress out of the known development data.
 */
using System;

using Backend.Civilizations;
using Backend.Fleets;
using Backend.Galaxy;
using Backend.Settlements;

namespace Backend
{
    public class MessageOnNodeDevelopBuilded : MessageOnSettlementCreated
    {
        public int productionETA;
        public float nextProductionProgress;
        public ColonyProject projectToBuild;
        public ColonyStructureType structureToBuild;

        public MessageOnNodeDevelopBuilded(CelestialBody place, KnownDevelopmentData knownData, Fleet builderFleet)
            : base(place, knownData, builderFleet)
        {
            // The `as` cast below yields null for any other settlement type, so construction fails
            // early here.
            if (DevelopBuilded == null) { throw new InvalidOperationException("NodeDevelopment is null"); }

            productionETA = knownData.productionETA;
            nextProductionProgress = knownData.nextProductionProgress;
            projectToBuild = knownData.projectInProgress;
            structureToBuild = knownData.structureInProgress;
        }

        public NodeDevelopment DevelopBuilded {
            get { return SettlementBuilded as NodeDevelopment; }
        }

        public override string ToString() {
            // The project takes precedence over the structure. If both are null,
            // structureToBuild.ToString() throws NullReferenceException.
            if (projectToBuild != null)
                return base.ToString() + " building " + projectToBuild.ToString();
            else
                return base.ToString() + " building " + structureToBuild.ToString();
        }
    }
}
