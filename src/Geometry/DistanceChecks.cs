using UnityEngine;
using Geometry.Structures;
using System;
using GameCore.Utils;

namespace Geometry
{
    /// <summary>
    /// Provides static methods to determine distance between point and segment, and also closest point.
    /// Provides static methods to acquire constrained motion sample.
    /// </summary>
    public static class DistanceChecks
    {
        #region Distance checks.
        /// <summary>
        /// Calculate squared distance from point to segment of plane points.
        /// </summary>
        /// <param name="point">Point to calculate distance for.</param>
        /// <param name="segment">Segment to calculate distance for.</param>
        /// <returns>Squared distance.</returns>
        public static float PointToSegmentSq(Vec2 point, Segment2d segment)
        {
            // Squared to avoid a square root; callers wanting a true distance must take the root.
            return (point - ClosestPoint(segment, point)).LengthSq;
        }
        
        /// <summary>
        /// Get the closest point in segment from which point is being referenced.
        /// </summary>
        /// <param name="segment">Segment to get closest point from.</param>
        /// <param name="point">Reference point.</param>
        /// <returns>Closest segment point from the referenced point.</returns>
        public static Vec2 ClosestPoint(Segment2d segment, Vec2 point)
        {
            float lengthSq = segment.LengthSq;
            // A degenerate segment has no direction, so its single point is the closest.
            if (lengthSq == 0f)
            {
                return segment.vertexA;
            }

            // t is the projection parameter along A to B: 0 at A, 1 at B; e.g. A=(0,0), B=(4,0),
            // point (1,3) gives t=0.25 and closest point (1,0).
            float t = Vec2.Dot(point - segment.vertexA, segment.vertexB - segment.vertexA) / segment.LengthSq;

            // Beyond the 'A' end of the segment
            if (t < 0f)
            {
                return segment.vertexA;
            }
            // Beyond the 'B' end of the segment
            else if (t > 1f)
            {
                return segment.vertexB;
            }

            return segment.vertexA + t * segment.Director;
        }
        #endregion


        #region Constrained movement.
        /// <summary>
        /// Get as closest intersection point as possible between two segments.
        /// 
        /// Tests continuously against any interception, as runs along both segments.
        /// </summary>
        /// <param name="segmentA">First segment to test against the second one.</param>
        /// <param name="segmentB">Second segment to test against the first one.</param>
        /// <returns>Point of intersection between both segments if intersection is found.
        /// Zero vector otherwise.</returns>
        public static Vec2 GetIntersectionPoint(Segment2d segmentA, Segment2d segmentB)
        {
            Vec2 novelDirector = segmentA.Director;
            // Rotating by minus the first segment's angle maps that segment onto the positive x
            // axis starting at the origin.
            float angle = -novelDirector.CalculateAngle();

            float s, c;
            c = (float) Math.Cos(angle);
            s = (float) Math.Sin(angle);
            // Forcing exact zeros at quarter turns removes float residue from sin and cos so
            // axis-aligned segments rotate onto exact axes.
            if (s == 1 || s == -1)
            {
                c = 0;
            }
            else if (c == 1 || c == -1)
            {
                s = 0;
            }

            Segment2d relativeSegment = segmentB.RelativeTo(segmentA.vertexA, s, c);

            // Intersection is not possible.
            if (relativeSegment.vertexA.y > 0.01f
                && relativeSegment.vertexB.y > 0.01f
                || relativeSegment.vertexA.y < -0.01f
                && relativeSegment.vertexB.y < -0.01f)
            {
                // The zero vector also means "no hit", so a real intersection at the world origin
                // cannot be told apart.
                return Vec2.Zero;
            }

            // A second segment parallel to the first never crosses y = 0 at a single x.
            if (relativeSegment.vertexB.y == relativeSegment.vertexA.y)
            {
                return Vec2.Zero;
            }

            // This is the x where the rotated second segment crosses y = 0; e.g. ends (1,-1) and
            // (3,1) give (1*1 - 3*-1)/(1 - -1) = 2.
            float displacement = (relativeSegment.vertexA.x * relativeSegment.vertexB.y - relativeSegment.vertexB.x * relativeSegment.vertexA.y)
                / (relativeSegment.vertexB.y - relativeSegment.vertexA.y);

            // Intersection lies outside the first segment.
            if (displacement < 0 || displacement > novelDirector.Length)
            {
                return Vec2.Zero;
            }
            // Maps the crossing distance back onto the unrotated first segment.
            return segmentA.vertexA + novelDirector * (displacement / novelDirector.Length);
        }


        /// <summary>
        /// Get border-constrained movement of a given body in its confined movement direction.
        /// </summary>
        /// <param name="edge">Border constraint segment.</param>
        /// <param name="movement">Movement of body.</param>
        /// <param name="body">Body to register motion of bounded to a border.</param>
        /// <returns>Position of the body after its movement is constrained by the border.</returns>
        public static Vec2 GetIntersectionPoint(Segment2d edge, Vec2 movement, Circle body)
        {
            Vec2 novelDirector = edge.Director;
            float angle = -novelDirector.CalculateAngle();

            float s, c;
            c = (float) Math.Cos(angle);
            s = (float) Math.Sin(angle);
            if (s == 1 || s == -1)
            {
                c = 0;
            }
            else if (c == 1 || c == -1)
            {
                s = 0;
            }

            Vec2 relativeMovement = movement.Rotate(s, c);
            Vec2 relativeBody = body.center.RelativeTo(edge.vertexA, s, c);

            // Gap between the circle's rim and the edge's line; negative once the circle overlaps
            // the line.
            float distancePerpendicular = Math.Abs(relativeBody.y) - body.radius;

            // Apply floating point error tolerance.
            if (distancePerpendicular < 1e-05f)
            {
                // Overlaps and tiny gaps are both clamped to zero so rounding cannot push the body
                // through.
                distancePerpendicular = 0;
            }

            // Intersection point.
            float displacement = relativeMovement.y != 0 ? relativeBody.x + relativeMovement.x * distancePerpendicular / Math.Abs(relativeMovement.y) : relativeBody.x;

            // Constrained motion.
            if (displacement > 0 && displacement < novelDirector.Length)
            {
                Vec2 clampedMovement = movement;
                // Clamping only applies when moving toward the edge's line, never when moving away
                // from it.
                if (relativeBody.y > 0 && relativeMovement.y < 0 || relativeBody.y < 0 && relativeMovement.y > 0)
                {
                    if (distancePerpendicular < Math.Abs(relativeMovement.y))
                    {
                        // Motion is scaled so its perpendicular part just closes the gap; e.g. gap
                        // 0.5 with perpendicular motion 2 keeps a quarter of the move.
                        clampedMovement = movement * (distancePerpendicular / Math.Abs(relativeMovement.y));
                    }
                }
                return body.center + clampedMovement;
            }


            // Only one of a tangent line's perimeter points can be intersected, and even then, independent of the segment dimension.
            Vec2 origin = Vec2.Zero;
            // The edge's far endpoint in the rotated frame; origin is its near endpoint.
            Vec2 other = new Vec2(novelDirector.Length, 0);

            Vec2 closestPoint = (ClosestPoint(new Segment2d(relativeBody, relativeBody + relativeMovement), origin));
            Vec2 otherClosestPoint = (ClosestPoint(new Segment2d(relativeBody, relativeBody + relativeMovement), other));
            float distance = 0;

            
            // Outside the span of the edge only an endpoint can be hit, so the endpoint closer to
            // the motion path is tested.
            if ((closestPoint - origin).LengthSq < (otherClosestPoint - other).LengthSq)
            {
                Vec2 secantPoint = origin - closestPoint; // Vector from closest motion point, to closest tangent point (body's coordinates).
                distance = (origin - (relativeBody + secantPoint)).Length - (float)Math.Sqrt(body.radius * body.radius - secantPoint.LengthSq);
            }
            else
            {
                Vec2 secantPoint = (other - otherClosestPoint);
                distance = (other - (relativeBody + secantPoint)).Length - (float)Math.Sqrt(body.radius * body.radius - secantPoint.LengthSq);
            }
            Vec2 distanceMotion = movement;
            // Motion is shortened only when the endpoint is reached before the full move ends.
            if (distance < relativeMovement.Length)
            {
                distanceMotion = movement * (distance / relativeMovement.Length);
            }
            return body.center + distanceMotion;


        }
        #endregion


        #region Depricate
        public static float CircleToSegment(Segment2d segment, Circle circle)
        {
            // The squared distance is rooted before the radius is taken off, as in
            // PointToCirclePerimeter; e.g. distance 3 and radius 1 give 2.
            return (float)Math.Sqrt(PointToSegmentSq(circle.center, segment)) - circle.radius;
        }

        public static float PointToCirclePerimeter(Vec2 point, Circle circle)
        {
            return (point - circle.center).Length - circle.radius;
        }

        public static float PointToPoint(Vec2 pointA, Vec2 pointB)
        {
            return (pointA - pointB).Length;
        }
        #endregion
    }
}
