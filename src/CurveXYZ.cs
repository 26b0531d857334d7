/*
 * Builds one random noise curve per axis from a NoiseConfig over a given length. Each curve starts
 * and ends at zero, with keys spaced by random steps from noiseFrequency and values from that
 * axis's min and max, and tangents are smoothed afterwards. Evaluate samples all three curves at a
 * single position.
 */
using System;
using Backend.Tactical;
using UnityEngine;

[Serializable]
public class CurveXYZ {
    public AnimationCurve curveX = new AnimationCurve();
    public AnimationCurve curveY = new AnimationCurve();
    public AnimationCurve curveZ = new AnimationCurve();

    public CurveXYZ(NoiseConfig noise, float length) {
        for (int i = 0; i < 3; i++) {
            float min = 0;
            float max = 0;

            if (i == 0) {
                min = noise.noiseMin.x;
                max = noise.noiseMax.x;

            } else if(i == 1) {
                min = noise.noiseMin.y;
                max = noise.noiseMax.y;
            } else {
                min = noise.noiseMin.z;
                max = noise.noiseMax.z;
            }

            AnimationCurve curve = GetAxis(i);

            // An axis whose bounds are both zero gets no random keys.
            if (min == 0 && max == 0) {
                curve = AnimationCurve.Linear(0, 0, length, 0);
                continue;
            }

            float curTime = 0;
            float curValue = 0;
            float totalTime = 0;

            curve.AddKey(0, 0);

            while (true) {

                curTime = UnityEngine.Random.Range(noise.noiseFrequency.x, noise.noiseFrequency.y);
                curValue = UnityEngine.Random.Range(min, max);
                totalTime += curTime;
                // Stops once the next key would fall within noiseFrequency.x of the end. With a
                // length of 10 and a frequency of (1, 2), keys stop at or after 9, which leaves
                // room for the closing zero key.
                if (totalTime >= length - noise.noiseFrequency.x) {
                    break;
                }
                curve.AddKey(totalTime, curValue);

            }
            curve.AddKey(length, 0);
            // Weight 0 smooths every key, including the zero endpoints.
            for (int x = 0; x < curve.length; x++) {
                curve.SmoothTangents(x, 0);
            }
        }
    }

    AnimationCurve GetAxis(int index) {
        if (index == 0) {
            return curveX;
        } else if (index == 1) {
            return curveY;
        } else {
            return curveZ;
        }
    }

    public Vector3 Evaluate(float position) {
        return new Vector3(curveX.Evaluate(position), curveY.Evaluate(position), curveZ.Evaluate(position));
    }
}
