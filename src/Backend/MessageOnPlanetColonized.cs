/*
 * Reports a new colony on a planet, recording the owner and the planet's visibility and
 * exploration bit fields as they were at creation. IsVisibleBy lets a receiver check whether a
 * given civilization may see the event.
 */
using Backend.Core;
using Backend.Fleets;
using Backend.Galaxy;
using Backend.Settlements;
using Backend.Civilizations;

namespace Backend {
	public class MessageOnPlanetColonized : MessageOnSettlementCreated {
		public Civilization owner;
		public BitField visibility;
		public BitField exploration;

		public MessageOnPlanetColonized(Planet colonizedPlanet, KnownSettlementData knownData, Fleet colonyFleet) : base(colonizedPlanet, knownData, colonyFleet) {
				owner = colonizedPlanet.Settlement.Owner;
				visibility = colonizedPlanet.Visibility;
				exploration = colonizedPlanet.ExploreStatus;
		}

		public Planet PlanetChanged { get { return NodeChanged as Planet; } }
		public Colony ColonyBuilded { get { return SettlementBuilded as Colony; } }

		public bool IsVisibleBy(Civilization viewer) {
			// True only when the viewer's index bit is set in both captured fields. An explored
			// but currently unseen planet returns false.
			return exploration.Get(viewer.index) && visibility.Get(viewer.index);
		}
	}
}
