/*
 * Static helpers that append sampled curves to the caller's list without clearing it.
 * BuildStraightCubic adds segments + 1 evenly spaced points on the straight line. Each BuildCubic
 * adds exactly segments points on a cubic Bezier with absolute control points P1 and P2, running
 * from src at t = 0 to dst at t = 1.
 */
using System.Collections.Generic;
using GameCore.Utils;
using UnityEngine;

public class Bezier
{
    private Bezier() { }

    public static void BuildStraightCubic(List<Vector3> data, Vector3 src, Vector3 dst, int segments = 20)
    {
        float step = (dst - src).magnitude / segments;
        for (int i = 0; i < segments; ++i)
        {
            data.Add(src);
            // MoveTowards never overshoots dst, so each step stays on the segment, and the final
            // Add places dst exactly.
            src = Vector3.MoveTowards(src, dst, step);
        }
        data.Add(dst);
    }

    public static void BuildCubic(List<Vector3> data, Vector3 src, Vector3 dst, Vector3 P1, Vector3 P2, int segments = 20)
    {
        for (int i = 0, segMinus = segments - 1; i < segments; ++i)
        {
            // Dividing by segments - 1 makes the last sample t = 1; for example, 50 segments give
            // t = 0, 1/49, ..., 1.
            float t = (float)(i) / segMinus;
            float tt = t * t;
            float ttt = tt * t;
            float u = 1.0f - t;
            float uu = u * u;
            float uuu = uu * u;

            Vector3 v = src * uuu;
            v += 3 * P1 * t * uu;
            v += 3 * P2 * tt * u;
            v += dst * ttt;

            data.Add(v);
        }
    }

    /// <summary>
    /// Same sampling as the Vector3 overload, for Vec3, with the scalar written after the vector.
    /// </summary>
    public static void BuildCubic(List<Vec3> data, Vec3 src, Vec3 dst, Vec3 P1, Vec3 P2, int segments = 20)
    {
        for (int i = 0, segMinus = segments - 1; i < segments; ++i)
        {
            float t = (float)(i) / segMinus;
            float tt = t * t;
            float ttt = tt * t;
            float u = 1.0f - t;
            float uu = u * u;
            float uuu = uu * u;

            Vec3 v = src * uuu;
            v += P1 * 3 * t * uu;
            v += P2 * 3 * tt * u;
            v += dst * ttt;

            data.Add(v);
        }
    }
}
