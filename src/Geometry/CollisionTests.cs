using GameCore.Utils;

using Geometry.Structures;

using System;
using System.Collections.Generic;
using System.Linq;

namespace Geometry
{
    /// <summary>
    /// Contains static methods for each type of colision test within a vector space
    /// </summary>
    public static class CollisionTests
    {
        /// <summary>
        /// 2π as a float.
        /// </summary>
        public const float FULL_CIRCLE = 6.2831855f;

        /// <summary>
        /// Verifies if the <paramref name="segment"/> is colliding with the specified <paramref name="circle"/>
        /// </summary>
        static public bool SegmentToCircle (Segment2d segment, Circle circle)
        {
            Vec2 segmentDirection = segment.Director;
            // The negated angle rotates the world so the segment lies along +x from vertexA.
            var segmentAngle = -segmentDirection.CalculateAngle();

            float cosSignal = (float)Math.Cos(segmentAngle),
                  sinSignal = (float)Math.Sin(segmentAngle);

            // Filtering for very precise angles
            // because they might result in near zero cosine and/or sine errors
            if (sinSignal == 1 || sinSignal == -1)
                cosSignal = 0;
            else if (cosSignal == 1 || cosSignal == -1)
                sinSignal = 0;

            // Controls
            Circle relativeCircle = circle.RelativeTo(segment.vertexA, sinSignal, cosSignal);
                        
            // In segment space, |y| is the distance from the center to the segment's line.
            if (Math.Abs(relativeCircle.center.y) > relativeCircle.radius)
                return false; // too far away from the direction of the segment

            // Compares squared x with LengthSq so no square root is needed; this is true only past
            // the far end when x is at least 0.
            if (relativeCircle.center.x < 0 || relativeCircle.center.x*relativeCircle.center.x > segmentDirection.LengthSq)
            {
                // check if at least one of the circle collides with one of the segment vertices (distance < radius)
                if ((circle.center - segment.vertexA).Length < circle.radius)
                    return true;

                if ((circle.center - segment.vertexB).Length < circle.radius)
                    return true;

                return false; // too far away from (beyond) the edges of the segment
            }

            return true; // intercepted
        }

        /// <summary>
        /// Verifies agains all <paramref name="circles"/> if the <paramref name="segment"/> is colliding with any of them
        /// </summary>
        static public bool SegmentToAnyCircle (Segment2d segment, ref Circle[] circles)
        {
            Vec2 segmentDirection = segment.Director;
            float segmentLength = segmentDirection.Length;
            var segmentAngle = -segmentDirection.CalculateAngle();

            float cosSignal = (float)Math.Cos(segmentAngle),
                  sinSignal = (float)Math.Sin(segmentAngle);

            // Filtering for very precise angles
            // because they might result in near zero cosine and/or sine errors
            if (sinSignal == 1 || sinSignal == -1)
                cosSignal = 0;
            else if (cosSignal == 1 || cosSignal == -1)
                sinSignal = 0;

            // Controls
            Circle relativeCircle;
            for (int i = 0; i < circles.Length; i++)
            {
                relativeCircle = circles[i].RelativeTo(segment.vertexA, sinSignal, cosSignal);
                
                if (Math.Abs(relativeCircle.center.y) > relativeCircle.radius )
                    continue;

                // Unlike SegmentToCircle, the end check is a box widened by the radius, so near
                // the corners it reports a hit where SegmentToCircle may not.
                if (relativeCircle.center.x < -relativeCircle.radius || relativeCircle.center.x > segmentLength + relativeCircle.radius)
                    continue;

                return true; // if intercepts with some circles, return true
            }

            return false;
        }

        /// <summary>
        /// Verifies agains all <paramref name="circles"/> if the <paramref name="segment"/> is colliding with any of them
        /// </summary>
        /// <remarks>Returns a List of all colliding circles</remarks>
        static public List<Circle> SegmentToCircles(Segment2d segment, ref Circle[] circles)
        {
            List<Circle> intercepted = new List<Circle>();

            Vec2 segmentDirection = segment.Director;
            float segmentLength = segmentDirection.Length;
            var segmentAngle = -segmentDirection.CalculateAngle();

            float cosSignal = (float)Math.Cos(segmentAngle),
                  sinSignal = (float)Math.Sin(segmentAngle);

            // Filtering for very precise angles
            // because they might result in near zero cosine and/or sine errors
            if (sinSignal == 1 || sinSignal == -1)
                cosSignal = 0;
            else if (cosSignal == 1 || cosSignal == -1)
                sinSignal = 0;

            // Controls
            Circle relativeCircle;
            for (int i = 0; i < circles.Length; i++)
            {
                relativeCircle = circles[i].RelativeTo(segment.vertexA, sinSignal, cosSignal);
                
                if (Math.Abs(relativeCircle.center.y) > relativeCircle.radius )
                    continue;

                if (relativeCircle.center.x < -relativeCircle.radius || relativeCircle.center.x > segmentLength + relativeCircle.radius)
                    continue;

                intercepted.Add(circles[i]); // if intercepts with some circles, add then
            }

            return intercepted;
        }

        /// <summary>
        /// Verifies if the first <paramref name="segmentA"/> is colliding with the second <paramref name="segmentB"/>
        /// </summary>
        static public bool SegmentToSegment (Segment2d segmentA, Segment2d segmentB)
        {
            Vec2 segmentDirectionA = segmentA.Director;
            var segmentAAngle = -segmentDirectionA.CalculateAngle();

            float cosSignal = (float)Math.Cos(segmentAAngle),
                  sinSignal = (float)Math.Sin(segmentAAngle);

            // Filtering for very precise angles
            // because they might result in near zero cosine and/or sine errors
            if (sinSignal == 1 || sinSignal == -1)
                cosSignal = 0;
            else if (cosSignal == 1 || cosSignal == -1)
                sinSignal = 0;

            // Variables to avoid recomputing the dots mult
            Segment2d relativeSegmentB = segmentB.RelativeTo(segmentA.vertexA, sinSignal, cosSignal);
            
            // Controls
            if (relativeSegmentB.vertexA.y > 0.01f && relativeSegmentB.vertexB.y > 0.01f)
                return false; // both vertices are in the negative level or above it

            if (relativeSegmentB.vertexA.y < -0.01f && relativeSegmentB.vertexB.y < -0.01f)
                return false; // both vertixes are in the positive level or above it

            // x where B crosses y = 0 in A's frame. If both ends sit inside the band at equal y,
            // this divides by zero.
            float intercept = (relativeSegmentB.vertexA.x * relativeSegmentB.vertexB.y - relativeSegmentB.vertexB.x * relativeSegmentB.vertexA.y) / (relativeSegmentB.vertexB.y - relativeSegmentB.vertexA.y);

            // The crossing must lie on A, between 0 and its length.
            // When B lies along A's line the intercept is NaN, so the x ranges are compared instead.
            if (float.IsNaN(intercept) ? !OverlapsAlongX(relativeSegmentB, segmentDirectionA.Length) : (intercept < 0 || intercept > segmentDirectionA.Length))
                return false; // too far away from the edges of the segment

            return true; // intercepted
        }

        /// <summary>
        /// Verifies if the <paramref name="segmentA"/> is colliding with any of the specified <paramref name="segments"/>
        /// </summary>
        static public bool SegmentToAnySegment (Segment2d segmentA, ref Segment2d[] segments)
        {
            Vec2 segmentDirectionA = segmentA.Director;

            var segmentAAngle = -segmentDirectionA.CalculateAngle();

            float cosSignal = (float)Math.Cos(segmentAAngle),
                  sinSignal = (float)Math.Sin(segmentAAngle);

            // Filtering for very precise angles
            // because they might result in near zero cosine and/or sine errors
            if (sinSignal == 1 || sinSignal == -1)
                cosSignal = 0;
            else if (cosSignal == 1 || cosSignal == -1)
                sinSignal = 0;

            // Variable to avoid recomputing some dot mult
            Segment2d segment;
            segment = new Segment2d();
            
            // Controls
            for (int i = 0; i < segments.Length; i++)
            {
                segment = segments[i].RelativeTo(segmentA.vertexA, sinSignal, cosSignal);

                if (segment.vertexA.y > 0.01f && segment.vertexB.y > 0.01f)
                    continue; // both vertices are in the negative level or above it

                if (segment.vertexA.y < -0.01f && segment.vertexB.y < -0.01f)
                    continue; // both vertixes are in the positive level or above it

                float intercept = (segment.vertexA.x * segment.vertexB.y - segment.vertexB.x * segment.vertexA.y) / (segment.vertexB.y - segment.vertexA.y);
                
                if (float.IsNaN(intercept) ? !OverlapsAlongX(segment, segmentDirectionA.Length) : (intercept < 0 || intercept > segmentDirectionA.Length))
                    continue; // too far away from the edges of the segment

                return true; // intercepted
            }

            return false;
        }

        /// <summary>
        /// Verifies if the <paramref name="segmentA"/> is colliding with any of the specified <paramref name="segments"/>
        /// </summary>
        /// <remarks>Returns a List with all segments that intercepted with the segmentA</remarks>
        static public List<Segment2d> SegmentToSegments(Segment2d segmentA, ref Segment2d[] segments)
        {
            List<Segment2d> intercepted = new List<Segment2d>();

            Vec2 segmentDirectionA = segmentA.Director;

            var segmentAAngle = -segmentDirectionA.CalculateAngle();

            float cosSignal = (float)Math.Cos(segmentAAngle),
                  sinSignal = (float)Math.Sin(segmentAAngle);

            // Filtering for very precise angles
            // because they might result in near zero cosine and/or sine errors
            if (sinSignal == 1 || sinSignal == -1)
                cosSignal = 0;
            else if (cosSignal == 1 || cosSignal == -1)
                sinSignal = 0;

            // Variable to avoid recomputing some dot mult
            Segment2d segment;
            segment = new Segment2d();
            
            // Controls
            for (int i = 0; i < segments.Length; i++)
            {
                segment = segments[i].RelativeTo(segmentA.vertexA, sinSignal, cosSignal);

                if (segment.vertexA.y > 0.01f && segment.vertexB.y > 0.01f)
                    continue; // both vertices are in the negative level or above it

                if (segment.vertexA.y < -0.01f && segment.vertexB.y < -0.01f)
                    continue; // both vertixes are in the positive level or above it

                float intercept = (segment.vertexA.x * segment.vertexB.y - segment.vertexB.x * segment.vertexA.y) / (segment.vertexB.y - segment.vertexA.y);
                
                if (float.IsNaN(intercept) ? !OverlapsAlongX(segment, segmentDirectionA.Length) : (intercept < 0 || intercept > segmentDirectionA.Length))
                    continue; // too far away from the edges of the segment

                intercepted.Add(segments[i]); // intercepted
            }

            return intercepted;
        }

        private static bool OverlapsAlongX(Segment2d segment, float length)
        {
            return Math.Max(segment.vertexA.x, segment.vertexB.x) >= 0 && Math.Min(segment.vertexA.x, segment.vertexB.x) <= length;
        }

        static public bool PointToTriangle (Vec2 point, Triangle triangle)
        {
            Vec2[] vertices = triangle.vertices;

            float triDenominator = triangle.CalculateDenominator();

            // Barycentric weights; CalculateDenominator must be non-zero, so a flat triangle gives
            // Inf or NaN.
            float barycentricA = ((vertices[1].y - vertices[2].y) * (point.x - vertices[2].x) + (vertices[2].x - vertices[1].x) * (point.y - vertices[2].y)) / triDenominator;

            if (barycentricA < 0 || barycentricA > 1)
                return false;

            float barycentricB = ((vertices[2].y - vertices[0].y) * (point.x - vertices[2].x) + (vertices[0].x - vertices[2].x) * (point.y - vertices[2].y)) / triDenominator;

            if (barycentricB < 0 || barycentricB > 1)
                return false;

            // The third weight is derived so the three sum to 1.
            float barycentricC = 1 - barycentricA - barycentricB;

            if (barycentricC < 0 || barycentricC > 1)
                return false;

            return true;
        }

        /// <summary>
        /// Edges count as inside.
        /// </summary>
        static public bool AlignedRectangleToPoint(AlignedRect rectangle, Vec2 point)
        {
            if (point.x < rectangle.minVertex.x || point.x > rectangle.maxVertex.x)
                return false;

            if (point.y < rectangle.minVertex.y || point.y > rectangle.maxVertex.y)
                return false;

            return true;
        }

        /// <summary>
        /// This checks only vertices on each side, so crossing shapes with no vertex inside the
        /// other are missed.
        /// </summary>
        static public bool AlignedRectangleToTriangle (AlignedRect rectangle, Triangle triangle)
        {
            // the plan here is to check if either one of the triangle vertices or from any rectangle vertices
            //   is intercepted by the other

            // check if any triangle's vertices are inside the rectangle
            for (int i = 0; i < triangle.vertices.Length; i++)
                if (AlignedRectangleToPoint(rectangle, triangle.vertices[i]))
                    return true;

            //check if ALL of any of the rectangle vertices are inside the triangle (controls for the rectangle being just a single line against the triangle)
            Vec2[] rectangleVertices = rectangle.GetAllVertices();
            for (int i = 0; i < rectangleVertices.Length; i++)
                if (PointToTriangle(rectangleVertices[i], triangle))
                    return true;

            return false;
        }

        public static List<Triangle> AlignedRectToTriangles(AlignedRect rectangle, ref Triangle[] triangles)
        {
            var intercepted = new List<Triangle>();

            Vec2[] rectangleVertices = rectangle.GetAllVertices();
            // collects the triangles that collide with the selection
            foreach (var t in triangles)
            {
                var hasAdded = false;
                // check if any triangle's vertices are inside the rectangle
                for (int i = 0; i < t.vertices.Length; i++)
                {
                    // One vertex inside is enough; the break keeps a triangle from being added
                    // twice.
                    if (AlignedRectangleToPoint(rectangle, t.vertices[i]))
                    {
                        intercepted.Add(t);
                        hasAdded = true;
                        break;
                    }
                }
                if (hasAdded)
                    continue;
                //check if ALL of any of the rectangle vertices are inside the triangle (controls for the rectangle being just a single line against the triangle)
                for (int i = 0; i < rectangleVertices.Length; i++)
                    if (PointToTriangle(rectangleVertices[i], t))
                    {
                        intercepted.Add(t);
                        break;
                    }
            }
            return intercepted;
        }

        static public bool PointToAnyTriangle (Vec2 point, Triangle[] collidingTriangles)
        {
            for (int i = 0; i < collidingTriangles.Length; i++)
                if (PointToTriangle(point, collidingTriangles[i]))
                    return true; // intercepted

            return false;
        }

        static public bool CircleToCircle(Circle circleA, Circle circleB)
        {
            float distance = (circleA.center - circleB.center).Length;
            // Strict: circles that only touch do not collide.
            return distance < (circleA.radius + circleB.radius);
        }

        static public Circle[] CircleToCircles(Circle circle, Circle[] circles)
        {
            var collidingCirles = new List<Circle>();
            for (int i = 0; i < circles.Length; i++)
                if (circle != circles[i] && CircleToCircle(circle, circles[i]))
                    collidingCirles.Add(circles[i]);
            return collidingCirles.ToArray();
        }

        static public Segment2d[] CircleToSegments(Circle circle, Segment2d[] segments)
        {
            var collidingSegments = new List<Segment2d>();
            for (int i = 0; i < segments.Length; i++)
                if (SegmentToCircle(segments[i], circle))
                    collidingSegments.Add(segments[i]);
            return collidingSegments.ToArray();
        }
    }
}
