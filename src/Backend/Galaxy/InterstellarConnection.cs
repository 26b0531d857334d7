/*
 * A typed link between two solar systems. CreateConnection turns it into game objects: a black
 * hole link retypes both stars and joins them directly, while other types place a pair of
 * connected warp gates. The 2D segment between the stars gives the link's length for path finding.
 */
using System.Linq;

namespace Backend.Galaxy
{
    public class InterstellarConnection
    {
        /// <summary>
        /// ConnectivityMap skips None links in searches, and CleanDiscardedConnections removes
        /// them.
        /// </summary>
        public enum ConnectionType
        {
            StarLane,
            Wormhole,
            BlackHole,
            None
        };

        public SolarSystem nodeA;
        public SolarSystem nodeB;

        public Geometry.Structures.Segment2d segment;

        public ConnectionType linkType;

        public InterstellarConnection(SolarSystem nodeA, SolarSystem nodeB, ConnectionType linkType)
        {
            this.nodeA = nodeA;
            this.nodeB = nodeB;
            this.linkType = linkType;

            // Only x and y of each star position are used, so Distance ignores any difference in
            // z.
            segment = new Geometry.Structures.Segment2d(new GameCore.Utils.Vec2(nodeA.star.position.x, nodeA.star.position.y), new GameCore.Utils.Vec2(nodeB.star.position.x, nodeB.star.position.y));
        }

        public float Distance
        {
            get
            {
                return segment.Length;
            }
        }

        public void CreateConnection()
        {
            if (linkType == ConnectionType.BlackHole)
            {
                // Both stars become black holes and are joined star to star, without warp gates.
                nodeA.star.starType = SerializedData<StarType>.Get("star_black_hole");
                nodeB.star.starType = SerializedData<StarType>.Get("star_black_hole");
                nodeA.star.connections.Add(nodeB.star);
                nodeB.star.connections.Add(nodeA.star);
            }
            else
            {
                // Get direction from B to A
                GameCore.Utils.Vec3 dir = nodeA.star.position - nodeB.star.position;

                // Connect A's warpgate to B
                Warpgate wg = new Warpgate(nodeA.star, nodeA.star.universe);
                // StarLane gives Basic gates; every other type that reaches this branch gives
                // Advanced.
                wg.linkType = (linkType == ConnectionType.StarLane) ? LinkType.Basic : LinkType.Advanced;
                nodeA.star.AddWarpgate(wg);
                // dir points from B to A. A's gate therefore sits on the side facing B, and B's
                // gate on the side facing A, each just beyond the outermost planetary orbit plus
                // the gate offset.
                wg.position = nodeA.star.position - dir.Normal() * (SolarSystemGenerator.PLANETARY_ORBITS.Last().maxOrbitRadius + SolarSystemGenerator.WARPGATE_ORBIT_RADIUS_OFFSET);
                
                // Connect B's warpgate to A
                Warpgate wg2 = new Warpgate(nodeB.star, nodeB.star.universe);
                wg2.linkType = (linkType == ConnectionType.StarLane) ? LinkType.Basic : LinkType.Advanced;
                nodeB.star.AddWarpgate(wg2);
                wg2.position = nodeB.star.position + dir.Normal() * (SolarSystemGenerator.PLANETARY_ORBITS.Last().maxOrbitRadius + SolarSystemGenerator.WARPGATE_ORBIT_RADIUS_OFFSET);

                // Connect them to each other
                wg.connections.Add(wg2);
                wg2.connections.Add(wg);
            }
        }
    }
}
