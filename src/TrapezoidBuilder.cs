/*
 * Finds the four points where the two outer common tangent lines touch two circles lying in the XZ
 * plane. Calculate gets the direction from the first center to the second, turns it both ways by
 * an angle from CalculateAngleA, and puts one point on each circle per direction. The y of every
 * result stays 0.
 */
using UnityEngine;
using System;

public class TrapezoidBuilder
{
    public class TrapezoidPoints
    {
        public Vector3 tangentC1A;
        public Vector3 tangentC1B;
        public Vector3 tangentC2A;
        public Vector3 tangentC2B;
    }

    /// <summary>
    /// Equal to 180 divided by pi, used for converting between degrees and radians.
    /// </summary>
    const float RadiansToDegrees = 57.295776f;

    public static TrapezoidPoints Calculate(Vector3 centerC1, Vector3 centerC2, float radiusC1, float radiusC2)
    {
        TrapezoidPoints t = new TrapezoidPoints();


        float angleCCBetween0To360 = CalculateAngleRelativeToXAxis(centerC1, centerC2);
        float angleA = CalculateAngleA(centerC1, centerC2, radiusC1, radiusC2);

        float angleC1 = angleCCBetween0To360 + angleA;
        float cosCommon1 = Mathf.Cos(angleC1 / RadiansToDegrees);

        float offsetX1 = cosCommon1 * radiusC1;
        t.tangentC1A.x = centerC1.x + offsetX1;

        float offsetX2 = cosCommon1 * radiusC2;
        t.tangentC2A.x = centerC2.x + offsetX2;

        float sinCommon1 = Mathf.Sin(angleC1 / RadiansToDegrees);

        float offsetZ1 = sinCommon1 * radiusC1;
        t.tangentC1A.z = centerC1.z + offsetZ1;

        float offsetZ2 = sinCommon1 * radiusC2;
        t.tangentC2A.z = centerC2.z + offsetZ2;


        // point B calculations
        float angleC2 = angleCCBetween0To360 - angleA;
        float cosCommon2 = Mathf.Cos(angleC2 / RadiansToDegrees);

        offsetX1 = cosCommon2 * radiusC1;
        t.tangentC1B.x = centerC1.x + offsetX1;

        offsetX2 = cosCommon2 * radiusC2;
        t.tangentC2B.x = centerC2.x + offsetX2;

        float sinCommon2 = Mathf.Sin(angleC2 / RadiansToDegrees);

        offsetZ1 = sinCommon2 * radiusC1;
        t.tangentC1B.z = centerC1.z + offsetZ1;

        offsetZ2 = sinCommon2 * radiusC2;
        t.tangentC2B.z = centerC2.z + offsetZ2;



        return t;
    }

    /// <summary>
    /// Returns acos((r0 - r1) / d) in degrees; equal radii give 90, so the tangents run parallel to
    /// the center line. When the radius difference exceeds the distance, Acos gives NaN.
    /// </summary>
    static float CalculateAngleA(Vector3 pointC0, Vector3 pointC1, float radius0, float radius1)
    {
        float dx = pointC1.x - pointC0.x;
        float dz = pointC1.z - pointC0.z;

        float distanceBetweenPoints = Mathf.Sqrt((dx * dx) + (dz * dz));

        float radiusDifference = radius0 - radius1;

        float angleInsideCosine = radiusDifference / distanceBetweenPoints;

        float angleBetweenPoints = Mathf.Acos(angleInsideCosine);

        float angleInDegrees = angleBetweenPoints * RadiansToDegrees;

        return angleInDegrees;
    }

    static float CalculateAngleRelativeToXAxis(Vector3 point0, Vector3 point1)
    {
        try
        {
            float dx = point1.x - point0.x;
            float dz = point1.z - point0.z;

            float angleInRadians = Mathf.Atan2(dx, dz);

            float angleInDegreesRelativeToZAxis = angleInRadians * RadiansToDegrees;

            // Atan2(dx, dz) measures from +Z, so subtracting from 90 measures from +X; a step
            // along +X gives 0 and one along +Z gives 90, with results from -90 to 270.
            float angleInDegreesRelativeToXAxis = 90.0f - angleInDegreesRelativeToZAxis;

            return angleInDegreesRelativeToXAxis;
        }
        catch (Exception e)
        {
            Debug.LogError(e.Message);
        }
        return 0.0f;
    }
}
