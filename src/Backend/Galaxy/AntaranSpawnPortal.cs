/*
 * Places an Antaran spawn portal near a star system and links it to a target colony.
 * CreateAntaranSpawnPortal builds the portal, takes its position from
 * GetAntaranSpawnPortalLocation and links it both ways to the colony's navigation node;
 * ClearConnections undoes such links. The location search draws random points in a ring around
 * random child nodes of the star. It rejects points by distance, visibility and whether the path
 * to the colony crosses a warpgate lane, using the private Segment type for that crossing test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Backend.AI;
using Backend.Civilizations;
using Backend.Core;
using Backend.Fleets;
using Backend.Settlements;
using GameCore.Utils;
using Backend.Tactical;

namespace Backend.Galaxy
{
    [GameData]
    public partial class AntaranSpawnPortal : CelestialBody
    {
        public AntaranSpawnPortal()
        {
        }

        public AntaranSpawnPortal(Universe universe) : base(universe)
        {
        }

        /// <summary>
        /// Samples candidates until one passes every check below or 100 have failed. Each pass
        /// picks a random child node of the star, a random distance between minDistance and
        /// maxDistance and a random angle.
        /// </summary>
        public static Vec3 GetAntaranSpawnPortalLocation(Star star, Colony targetColony, float minDistance, float maxDistance)
        {
            var random = star.universe.GetRandom();
            List<NavigationNode> list_locations = new List<NavigationNode>();
            list_locations.AddRange(star.Childs);
            // The minimum is raised to at least the solar system radius plus two warpgate orbit
            // offsets, and the maximum is capped at the universe's largest scanner range. For
            // example, radius 100 and offset 10 give 120, so a requested minimum of 50 becomes
            // 120.
            float min_safe_distance = SolarSystemGenerator.GetSolarSystemRadius() +
                                      (2.0f * SolarSystemGenerator.WARPGATE_ORBIT_RADIUS_OFFSET);
            if (minDistance < min_safe_distance)
            {
                minDistance = min_safe_distance;
            }

            float max_visibility_range = star.universe.GetMaximumScannerRange();
            if (maxDistance > max_visibility_range)
            {
                maxDistance = max_visibility_range;
            }

            int n_retry = 100;
            bool b_valid_spawn_location = false;
            Vec3 spawn_portal_location = Vec3.zero;
            while (!b_valid_spawn_location)
            {
                b_valid_spawn_location = true;
                NavigationNode spawn_around_location = null;
                spawn_around_location = list_locations[random.Next(list_locations.Count)];
                //find distance from spawn_around_location via random distance, random angle
                float distance_from_error = minDistance + (float) random.NextDouble() * (maxDistance - minDistance);
                float randomised_angle_direction = (float) (random.NextDouble() * Math.PI * 2.0);
                // Sin drives x and cos drives y, with z left at 0, so the point lies in the x-y
                // plane at distance_from_error from the chosen node.
                spawn_portal_location = spawn_around_location.position +
                                        new Vec3((float) (Math.Sin(randomised_angle_direction)),
                                            (float) (Math.Cos(randomised_angle_direction)),
                                            0.0f) * distance_from_error;
                // The AnomalyHop limit is measured from the chosen node's Root, not from the node
                // itself.
                if ((spawn_portal_location - spawn_around_location.Root.position).Length() > star.universe
                        .AnomalyHop)
                {
                    b_valid_spawn_location = false;
                }

                // Points within min_safe_distance of any star in the universe are rejected, not
                // only those near this star.
                Star[] stars = star.universe.Stars.ToArray();
                for (int i_star_index = 0; i_star_index < stars.Length; i_star_index++)
                {
                    if ((spawn_portal_location - stars[i_star_index].position).Length() < min_safe_distance)
                    {
                        b_valid_spawn_location = false;
                        break;
                    }
                }

                Star nearest_star = null;
                float min_star_distance = float.MaxValue;
                foreach (Star neighbouringStar in star.GetNeighbouringStars())
                {
                    float new_distance = Math.Abs((neighbouringStar.position - spawn_portal_location).Length());
                    if (new_distance < min_star_distance)
                    {
                        min_star_distance = new_distance;
                        nearest_star = neighbouringStar;
                    }
                }

                bool withLineCrossCheck = true;
                if (withLineCrossCheck)
                {
                    // The path from the candidate to the target colony is tested in 2D against
                    // every warpgate lane of this star and of its neighbours. Touching a lane, or
                    // overlapping it on the same line, also counts as a crossing.
                    Segment testSegment = new Segment(new Vec2(spawn_portal_location.x, spawn_portal_location.y),
                        new Vec2(targetColony.Placement.position.x, targetColony.Placement.position.y));
                    List<Warpgate> listWarpgates = star.GetWarpgates().ToList();
                    listWarpgates.AddRange(star.GetNeighbouringStars().SelectMany(m => m.GetWarpgates()));

                    foreach (Warpgate warpgate in listWarpgates)
                    {
                        IEnumerable<Star> connections = warpgate.GetInterstellarConnections();
                        foreach (Star connection in connections)
                        {
                            Segment warpgateSegment = new Segment(new Vec2(warpgate.position),
                                new Vec2(connection.position));
                            Vec2 intersection = new Vec2();
                            if (testSegment.Intersect(warpgateSegment, out intersection, true))
                            {
                                b_valid_spawn_location = false;
                                break;
                            }
                        }
                    }
                }


                if (!star.universe.IsPositionVisible(spawn_portal_location))
                {
                    b_valid_spawn_location = false;
                }

                if (!b_valid_spawn_location && n_retry > 0)
                {
                    n_retry--;
                }

                // After 100 rejected candidates the loop stops, and the last candidate left in
                // spawn_portal_location is what gets returned.
                if (n_retry <= 0)
                {
                    Client.LogError(
                        "[AntaranSpawnPortal] GetAntaranSpawnPortalLocation() there is not get valid location! return Vec3.zero!");
                    break;
                }
            }

            return spawn_portal_location;
        }

        public static AntaranSpawnPortal CreateAntaranSpawnPortal(Star star, Colony targetColony,
            AntaranSettings antaranSettings)
        {
            AntaranSpawnPortal antaranSpawnPortal = new AntaranSpawnPortal(star.universe);
            Vec3 newPosition = GetAntaranSpawnPortalLocation(star, targetColony,
                antaranSettings.GetSpawnPortalMinDistance(), antaranSettings.GetSpawnPortalMaxDistance());

            antaranSpawnPortal.position = newPosition;
            antaranSpawnPortal.CreateConnectionToTarget(targetColony);
            return antaranSpawnPortal;
        }

        /// <summary>
        /// Adds the colony's placement node to this portal's connections and this portal to that
        /// node's, so the link exists on both sides.
        /// </summary>
        public void CreateConnectionToTarget(Colony targetColony)
        {
            NavigationNode target = targetColony.Placement;
            connections.Add(target);
            target.connections.Add(this);
        }

        public void ClearConnections()
        {
            // Back-references are removed before the portal's own list is cleared, because
            // clearing first would leave no record of which nodes still point here.
            foreach (NavigationNode navNode in connections)
            {
                navNode.connections.Remove(this);
            }

            connections.Clear();
        }

        private static double AngleBetween(Vec3 vector1, Vec3 vector2)
        {
            double sin = vector1.x * vector2.y - vector2.x * vector1.y;
            double cos = vector1.x * vector2.x + vector1.y * vector2.y;
            return Math.Atan2(sin, cos) * (180 / Math.PI);
        }

        private partial class Circle
        {
            private Vec2 center;
            private float radius;

            public Circle(Vec2 center, float radius)
            {
                this.center = center;
                this.radius = radius;
            }

            public bool Intersects(Circle other)
            {
                bool result = false;
                return result;
            }

            /// <summary>
            /// Returns true as soon as any listed segment meets the circle's edge. A segment lying
            /// wholly inside the circle has no edge point, so it does not count.
            /// </summary>
            public bool Intersects(List<Segment> segment)
            {
                bool result = false;
                {
                    Vec2 p1, p2;
                    for (var i = 0; i < segment.Count(); i++)
                    {
                        if (Intersects(segment[i], out p1, out p2) > 0)
                        {
                            result = true;
                            break;
                        }
                    }
                }
                return result;
            }

            /// <summary>
            /// Number of points (0 to 2) where the segment crosses the circle's edge; unused
            /// points are NaN.
            /// </summary>
            public int Intersects(Segment segment, out Vec2 p1, out Vec2 p2)
            {
                p1 = p2 = new Vec2(float.NaN, float.NaN);
                // Solves |start + t·d − center|² = radius² for t, a quadratic with a = d·d, b = 2
                // f·d and c = f·f − radius², where the product of two Vec2 values serves as their
                // dot product.
                Vec2 d = segment.GetEnd() - segment.GetStart();
                Vec2 f = segment.GetStart() - center;
                double a = d * d;
                double b = 2 * (f * d);
                double c = f * f - radius * radius;
                double discriminant = b * b - 4 * a * c;
                // a is 0 only for a zero-length segment, which would divide by zero below; a
                // negative discriminant means the line misses the circle.
                if (a == 0 || discriminant < 0)
                    return 0;
                double root = Math.Sqrt(discriminant);
                int count = 0;
                // Roots outside [0, 1] lie beyond the segment's ends, and a double root from a
                // tangent line counts once. For center (0,0), radius 1 and segment (−2,0)→(2,0): a
                // = 16, b = −16, c = 3, discriminant 64, so t = 0.25 and 0.75, giving (−1,0),
                // (1,0) and a count of 2.
                foreach (double t in new[] { (-b - root) / (2 * a), (-b + root) / (2 * a) })
                {
                    if (t < 0 || t > 1 || (count == 1 && root == 0))
                        continue;
                    Vec2 point = segment.GetStart() + d * t;
                    if (count++ == 0)
                        p1 = point;
                    else
                        p2 = point;
                }
                return count;
            }
        }

        private class Segment
        {
            private const double Epsilon = 1e-10;

            private Vec2 start;
            private Vec2 end;

            public Segment(Vec2 start, Vec2 end)
            {
                this.start = start;
                this.end = end;
            }

            /// <summary>
            /// Sets intersection only for a single crossing point. When collinear overlap counts,
            /// it returns true with intersection left at the default Vec2.
            /// </summary>
            public bool Intersect(Segment other, out Vec2 intersection,
                bool considerCollinearOverlapAsIntersect = false)
            {
                intersection = new Vec2();

                Vec2 r = end - start;
                Vec2 s = other.GetEnd() - other.GetStart();

                double uNumerator = (other.GetStart() - start).Cross(r);
                double denominator = r.Cross(s);

                // Both cross products near zero means the segments lie on one line. They then
                // intersect only when the flag is set and one segment's start projects onto the
                // other, that is, when (other start − start)·r lies between 0 and r·r, or the same
                // holds with the roles swapped.
                if (IsZero(uNumerator) && IsZero(denominator))
                {
                    // The lines are collinear

                    if (considerCollinearOverlapAsIntersect)
                        if (0 <= (other.GetStart() - start) * r && (other.GetStart() - start) * r <= r * r ||
                            0 <= (start - other.GetStart()) * s && (start - other.GetStart()) * s <= s * s)
                            return true;

                    return false;
                }

                if (IsZero(denominator) && !IsZero(uNumerator))
                {
                    // The lines are parallel

                    return false;
                }

                // u is the fraction along this segment and t the fraction along other. For
                // (0,0)→(2,0) against (1,−1)→(1,1): r = (2,0), s = (0,2), the denominator is 4 and
                // both numerators are 2, so u = t = 0.5 and the point is (1,0).
                double u = (other.GetStart() - start).Cross(s) / denominator;
                double t = (other.GetStart() - start).Cross(r) / denominator;

                if (!IsZero(denominator) && 0 <= u && u <= 1 && 0 <= t && t <= 1)
                {
                    intersection = start + (r * u);
                    return true;
                }

                return false;
            }

            public bool IsZero(double d)
            {
                return Math.Abs(d) < Epsilon;
            }

            public Vec2 GetStart()
            {
                return start;
            }

            public Vec2 GetEnd()
            {
                return end;
            }
        }
    }

}
