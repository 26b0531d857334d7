/*
 * Carries a planet's biome, read when the message is built, and a flag telling whether the planet
 * should be recreated. ToString appends that stored biome to the base text.
 */
using Backend.Galaxy;

namespace Backend {

	// The major composition of the planet changed
	public class MessageOnPlanetBiomeChanged : MessageOnPlanetChanged {
		private PlanetBiomeType newBiome;
		private bool recreatePlanet;

		public MessageOnPlanetBiomeChanged(Planet planetChanged, bool recreatePlanet = false) : base(planetChanged) {
			// NewBiome returns this stored reference, not the planet's Biome at the time it is
			// read.
			this.newBiome = planetChanged.Biome;
			this.recreatePlanet = recreatePlanet;
		}

		public PlanetBiomeType NewBiome{get{return newBiome;}}
		public bool RecreatePlanet { get { return recreatePlanet; } }

		public override string ToString() {
			return base.ToString() + " now is " + newBiome;
		}
	}
}
