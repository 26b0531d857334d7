/*
 * Holds what a civilization knows about a star on top of the node data base class; Type reads
 * starType straight from the stored node, which must be a Star.
 */
using Backend.Diplomacy;
using Backend.Galaxy;

namespace Backend.Civilizations
{
    [GameData()]
    public class KnownStarData : KnownNodeData {
        public KnownStarData()
        {

        }

        public KnownStarData (Star planetBase, Civilization dataOwner) : base(planetBase, dataOwner)
        {
        }

        protected Star SourceStar {
            get { return nodeBase as Star; }
        }

        public StarType Type {
            get { return SourceStar.starType; }
        }
    }
}
