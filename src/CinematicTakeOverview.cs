/*
 * A take that only targets over-killed ships and picks that target inside CanBeSet. Each step it
 * pans wantedPos along the target's right axis at panSpeed per second and aims at GetCenter. Its
 * empty OnEnter rolls no duration or FOV and does not reset shake or the pose.
 */
using System;
using UnityEngine;

[Serializable]
public class CinematicTakeOverview : CinematicTakeBase {
    float finalForwardSpeed;
    float finalPanSpeed;

    [Range(0, 0.5f)]
    public float distanceVariance;

    [Space(10)]
    [Range(-5,5)]
    public float baseDistance = 10;
    public float distanceByHullSums = 1;
    public float distanceCap = 25;
    float distance;

    [Space(5)]
    [Range(-180,180)]
    public float yawOffset;
    [Space(5)]
    [Range(0,1)]
    public float goBackwardsChance = 0.5f;

    [Range(0,1)]
    public float panLeftChance = 0.5f;

    [Range(0,5)]
    public float advanzeSpeed = 0.5f;
    public float panSpeed = 0.5f;

    [Range(0,360)]
    public float yawRange = 180;

    [Range(-180,180)]
    [Space(2)]
    public float pitchOffset = 35;

    [Range(0,360)]
    public float pitchRange = 30;

    public override bool CanBeSet() {
        if (!base.CanBeSet()) {
            return false;
        }

        // Assigns Target as a side effect, leaving it null when no ship qualifies.
        Target = GetPossibleTarget();
        return Target != null;
    }

    public override bool IsTargetValid(TacticalShipVisual s) {
        // The over-kill filter runs before the base filters.
        if (!s.Ship.IsOverKilled()) {
            return false;
        }

        return base.IsTargetValid(s);
    }

    public override void OnEnter() {
    }

    public override void OnExit() {
        base.OnExit();
    }

    public override void Process() {
        Vector3 posMove = Vector3.zero;

        // wantedPos keeps accumulating from its previous value and must be updated before
        // base.Process copies it to the camera.
        posMove = GetTargetRot() * Vector3.right * panSpeed;

        wantedPos += posMove * Time.fixedDeltaTime;
        wantedLook = GetCenter();

        base.Process();
    }
};
