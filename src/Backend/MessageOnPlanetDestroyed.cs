/*
 * Reports a destroyed planet, recording its biome, its visibility bits and the attacking fleet, if
 * any, at creation. It also adds the home star to the message targets.
 */
using Backend.Galaxy;
using Backend.Fleets;

namespace Backend {
	// A planet was destroyed, optionally by an attacking fleet
	public class MessageOnPlanetDestroyed : MessageOnPlanetChanged {
		private PlanetBiomeType newBiome;
		public BitField visibility;
		public bool byStellarConverter;
		public Fleet attacker;

		public MessageOnPlanetDestroyed(Planet planet, Fleet attacker) : base(planet, attacker) {
			this.attacker = attacker;
			newBiome = planet.biome;
			visibility = planet.Visibility;
			// The home star is added as a target so it is affected alongside the planet itself.
			targets.Add(planet.homeStar.ID);
			// Any non-null attacker marks the destruction as by stellar converter. A null attacker
			// leaves the flag false.
			if (attacker != null)
				byStellarConverter = true;
		}

		public PlanetBiomeType NewBiome{get{return newBiome;}}

		public override string ToString() {
			return base.ToString();
		}

		public bool PlanetDestroyedByStellarConverter() {
			return byStellarConverter;
		}
	}
}
