/*
 * A civilization's recorded view of a planet, built on KnownNodeData. Biome, size, mineral
 * richness, gravity, pollution and resources are snapshots taken in OnRefresh, so they reflect the
 * last refresh. Orbit, artifact, gold, gems, satellites, fleets, colonizability and
 * point-of-interest checks read the live Planet on every call. Colony details come from the base
 * class's known settlement cast to KnownColonyData, and the population estimate and rating pass
 * that known owner, or null, to the planet.
 */
using System.Collections.Generic;
using Backend;
using Backend.Fleets;
using Backend.Galaxy;

namespace Backend.Civilizations
{
    //=================================================================================

    [GameData]
    public class KnownPlanetData : KnownNodeData
    {
        private PlanetBiomeType biome;
        private PlanetSizeType size;
        private PlanetMineralRichnessType mineralRichness;
        private GravityTable.GravityLevels gravityLevel;
        private float pollution;
        /// <summary>
        /// OnRefresh replaces this with the planet's own dictionary reference, so after a refresh
        /// it is shared with the planet and not copied.
        /// </summary>
        private Dictionary<PlanetaryResourceType, int> planetaryResources = new Dictionary<PlanetaryResourceType, int>();

        public KnownPlanetData()
        {

        }

        public KnownPlanetData(Planet planetBase, Civilization dataOwner) : base(planetBase, dataOwner)
        {

        }

        public Planet PlanetBase
        {
            // The as-cast yields null if the node is not a Planet; almost every other member then
            // dereferences it.
            get { return this.nodeBase as Planet; }
        }

        public KnownColonyData knownColony
        {
            // Null when no settlement is known or the known settlement is not a colony; HasColony
            // and the owner checks rely on this.
            get { return this.KnownSettlement as KnownColonyData; }
        }

        public Star HomeStar
        {
            get { return this.PlanetBase.homeStar; }
        }

        public int OrbitIndex
        {
            get { return this.PlanetBase.orbitIndex; }
        }

        public float OrbitDistance
        {
            get { return this.PlanetBase.orbitDistance; }
        }

        public float Angle
        {
            get { return this.PlanetBase.angle; }
        }

        public PlanetBiomeType Biome
        {
            get { return this.biome; }
        }

        public PlanetSizeType Size
        {
            get { return this.size; }
        }

        public PlanetMineralRichnessType MineralRichness
        {
            get { return this.mineralRichness; }
        }

        public GravityTable.GravityLevels GravityLevel
        {
            get { return this.gravityLevel; }
        }

        public KnownColonyData ColonyData
        {
            get { return this.knownColony; }
        }

        public float Pollution
        {
            get { return this.pollution; }
        }

        public bool HasColony
        {
            get { return this.knownColony != null; }
        }

        public bool HasIndependentColony
        {
            // Checks the owner recorded in the known colony, not the planet's live colony.
            get { return this.HasColony && this.knownColony.Owner is IndependentCivilization; }
        }

        public bool HasPirateColony
        {
            get { return this.HasColony && this.knownColony.Owner is PirateCivilization; }
        }

        public bool HasArtifact
        {
            get { return this.PlanetBase.HasArtifact; }
        }

        public bool HasGold
        {
            get { return this.PlanetBase.HasGold; }
        }

        public bool HasGems
        {
            get { return this.PlanetBase.HasGems; }
        }

        public List<Satellite> Satellites
        {
            get { return this.PlanetBase.satellites; }
        }

        public List<Fleet> GetLocalFleets(Civilization skipCivilization = null)
        {
            return this.PlanetBase.GetLocalFleets(skipCivilization);
        }

        public bool IsColonizable(Civilization civ)
        {
            return this.PlanetBase.IsColonizable(civ);
        }

        public float EstimateMaxPopulation()
        {
            // Passes the known colony owner, or null when no colony is known.
            return this.PlanetBase.EstimateMaxPopulation(this.HasColony ? this.knownColony.Owner : null);
        }

        public float GetRating()
        {
            return this.PlanetBase.GetRating(this.HasColony ? this.knownColony.Owner : null);
        }

        public List<Fleet> GetOrbitingHostileFleets(Civilization civ)
        {
            return this.PlanetBase.GetOrbitingHostileFleets(civ);
        }

        public string ToStringShort()
        {
            return this.PlanetBase.ToStringShort();
        }

        public bool HasOrbitingHostileFleetsTo(Civilization civ)
        {
            return this.PlanetBase.HasOrbitingHostileFleetsTo(civ);
        }

        public NavigationNode NavNode
        {
            get { return this.PlanetBase; }
        }

        public Dictionary<PlanetaryResourceType, int> PlanetaryResources
        {
            get { return this.planetaryResources; }
        }

        public override bool MustRevealSettlement()
        {
            // A known settlement is revealed once the planet is explored.
            return this.IsExplored();
        }

        public bool HasPointOfInterest()
        {
            // True for an unexplored planet that actually holds a colony. This uses the live
            // planet, not the known data.
            return !this.IsExplored() && this.PlanetBase.HasColony();
        }

        protected override void OnRefresh()
        {
            // The base refresh runs first, then the planet's current values are copied in.
            base.OnRefresh();
            this.biome = this.PlanetBase.Biome;
            this.size = this.PlanetBase.Size;
            this.mineralRichness = this.PlanetBase.MineralRichness;
            this.gravityLevel = this.PlanetBase.GetGravityLevel();
            this.planetaryResources = this.PlanetBase.planetaryResources;
            this.pollution = this.PlanetBase.Pollution;
        }
    }

    //=================================================================================
}
