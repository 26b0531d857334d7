/*
 * Overrides enter, exit and per-step hooks with empty bodies, so it neither times out nor moves
 * the camera.
 */
using System;
using Backend.Tactical;
using UnityEngine;

[Serializable]
public class CinematicTakeFrame : CinematicTakeBase {
    public override void OnEnter() {
    }

    public override void OnExit() {
    }

    public override void Process() {
    }
}
