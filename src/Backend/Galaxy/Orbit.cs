using System;
using System.Linq;
using System.Collections.Generic;

using GameCore.Utils;

namespace Backend.Galaxy
{
    /// <summary>
    /// Radius of one orbit plus the angle ranges already taken on it.
    /// </summary>
    public class Orbit
    {
        public float radius;
        public List<float> bodyAngles = new List<float>(); // all celestial bodies angular position of this orbit
        /// <summary>
        /// Each Vec2 is an angle range: x is the start, y is the end, in radians within [0, 2π].
        /// </summary>
        public List<Vec2> blockedRanges = new List<Vec2>(); // list of angle ranges that already have celestial bodies
        /// <summary>
        /// existingOrbits is not used.
        /// </summary>
        public Orbit (float radius, Orbit[] existingOrbits)
        {
            this.radius = radius;
        }

        /// <summary>
        /// Registers the occupation of this orbit slot by a celestial body
        /// <para>'New Range' means [<paramref name="newRange"/>.x, <paramref name="newRange"/>.y], both KnightRadians, <paramref name="newRange"/>.x &lt; <paramref name="newRange"/>.y</para>
        /// </summary>
        /// <param name="newRange"></param>
        public void AddRangeBlock (Vec2 newRange)
        {
            // A range whose start is past its end crosses angle 0 and is split in two; for example
            // (6, 0.5) becomes (6, 2π) and (0, 0.5).
            if (newRange.x > newRange.y) // test if it would wrap the 0th angle
            {
                AddRangeBlock(new Vec2( newRange.x, 6.2831855f ));
                AddRangeBlock(new Vec2( 0, newRange.y ));
            }
            else if (!blockedRanges.Any(range =>(newRange.x > range.x && newRange.x < range.y) || (newRange.y > range.x && newRange.y < range.y) || (range.x > newRange.x && range.x < newRange.y) || (range.y > newRange.x && range.y < newRange.y)))
            {
                // New Range does not intercept any to blocked ranges, so just add it
                blockedRanges.Add(newRange);
            }
            else
            {
                // New Range intercepts some range/s
                int merged = -1;
                for ( int i = 0; i < blockedRanges.Count; i++)
                {
                    //           [-----current----]
                    //  [---new---]  or   [--new--]
                    if ((blockedRanges[i].y > newRange.x && blockedRanges[i].y < newRange.y) ||
                        (blockedRanges[i].x > newRange.x && blockedRanges[i].x < newRange.y))
                    {
                        // Merges every overlapping range into the first one found; the pass below joins
                        // neighbours that now overlap.
                        var min = Math.Min(blockedRanges[i].x, newRange.x);
                        var max = Math.Max(blockedRanges[i].y, newRange.y);
                        if (merged < 0)
                        {
                            blockedRanges[i] = new Vec2(min, max);
                            merged = i;
                        }
                        else
                        {
                            blockedRanges[merged] = new Vec2(min, max);
                            blockedRanges.RemoveAt(i);
                            i--;
                        }
                        newRange = new Vec2(min, max);
                    }
                }
            }

            // check again for any wrap-up or block sewing (where blockRanges objects are joined)
            for (int i = blockedRanges.Count -1; i > 0; i--)
                if ((blockedRanges[i-1].y > blockedRanges[i].x && blockedRanges[i-1].y < blockedRanges[i].y) ||
                    (blockedRanges[i-1].x > blockedRanges[i].x && blockedRanges[i-1].x < blockedRanges[i].y))
                {
                    blockedRanges[i-1] = new Vec2(Math.Min(blockedRanges[i-1].x, blockedRanges[i].x), Math.Max(blockedRanges[i-1].y, blockedRanges[i].y));
                    blockedRanges.RemoveAt(i);
                }
        }
    }
}
