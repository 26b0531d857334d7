/*
 * ScriptableObject asset holding tactical-view tuning: effect and selector prefabs, warp effects
 * and sounds, line, bar and selection colors, cloak values, trail widths and camera intro
 * animations. It has no logic of its own; TacticalSquadronVisual, for example, reads the squadron
 * join effect and its two colors from it. CamIntroConfig describes a camera transition with
 * offsets, a rotation, a duration and per-axis curves, and BattlefieldConfig holds per-battlefield
 * zoom, camera angles, pan positions and grid layout values.
 */
using UnityEngine;
using System;
using Rewired;
using Backend.Tactical;

public class TacticalSettings : ScriptableObject
{
	public Material abstractMaterial;
	public GameObject moveEffect;
	public GameObject attackEffect;
	public GameObject defendEffect;
	public GameObject squadronJoinEffect;
	public Color squadronJoinYes;
	public Color squadronJoinNo;

	[Space(10)]
	public GameObject[] warpShipEffects;
	public TaskForce.BattlefieldSide warpEffectRotateOnSide;
	public AudioClip[] warpShipEffectSounds;

	[Space(10)]
	public GameObject[] selectors;
	
	[Space(10)]
	public bool animDebug;
	public bool animPlay = false;
	[Range(0.0f, 1.0f)]
	public float animDebugRange;
	public CamIntroConfig animToIsometric;
	public CamIntroConfig animToTopDown;
	
	/// <summary>
	/// Marked Serializable so Unity stores instances inline in the asset and shows their fields in
	/// the inspector.
	/// </summary>
	[Serializable]
	public class CamIntroConfig
	{
		public Vector3 absoluteOffset = Vector3.zero;
		public Vector3 relativeOffset = Vector3.zero;
		public Vector3 rotation = Vector3.zero;

		public float animDuration = 2f;
		/// <summary>
		/// Each default curve maps 0 to 0 and 1 to 1 linearly, so every axis follows a straight
		/// ramp until it is edited.
		/// </summary>
		public AnimationCurve animPosX = AnimationCurve.Linear(0.0f, 0.0f, 1.0f, 1.0f);
		public AnimationCurve animPosY = AnimationCurve.Linear(0.0f, 0.0f, 1.0f, 1.0f);
		public AnimationCurve animPosZ = AnimationCurve.Linear(0.0f, 0.0f, 1.0f, 1.0f);	

		public AnimationCurve animRotX = AnimationCurve.Linear(0.0f, 0.0f, 1.0f, 1.0f);
		public AnimationCurve animRotY = AnimationCurve.Linear(0.0f, 0.0f, 1.0f, 1.0f);
		public AnimationCurve animRotZ = AnimationCurve.Linear(0.0f, 0.0f, 1.0f, 1.0f);
	}
	
	public BattlefieldConfig[] battlefieldConfigs;

	/// <summary>
	/// Serializable for the same reason as CamIntroConfig, so the battlefieldConfigs array can be
	/// edited in the asset.
	/// </summary>
	[Serializable]
	public class BattlefieldConfig
	{
		public float zoomFar = 0f;

		public Vector2 isometricPitchYaw = Vector2.zero;
		public Vector3 isometricPanPos = Vector3.zero;
		public float isometricZoom = 0.76f;

		public Vector2 topDownPitchYaw = Vector2.zero;
		public Vector3 topDownPanPos = Vector3.zero;
		public float topdownZoom = 1.0f;

		public int gridCircleCount = 5;
		public int gridCircleSeparation = 12;
		public float gridCircleIncreaseFactor = 1.2f;
		public int gridLineCount = 10;
	}

	/// <summary>
	/// The values are explicit, so stored integers keep their meaning even if the members are
	/// reordered.
	/// </summary>
	public enum SelectorType
	{
		Circle = 0,
		Line = 1
	}

	[Space(10)]
	public float lineFeedbackTime = 0.5f;
	[Space(15)]
	public bool debugRefreshAbstractTrail;
	public Vector3 trailPos;
	public float uvScalePerDistance = 1f;
	public float uvAnimSpeed = 5;
	public Color moveLineColor = Color.green;
	public Color attackLineColor = Color.red;
	public Color defendLineColor = Color.yellow;

	[Space(10)]
	public Color barEmptyColor = Color.grey;
	public Color fullHullBarColor = Color.green;
	public Color midHullBarColor = Color.yellow;
	public Color emptyHullBarColor = Color.red;
	
	[Space(10)]
	public Color shieldBarColor = Color.blue;
	/// <summary>
	/// Defaults to the same blue as shieldBarColor, so disabled shields look the same unless the
	/// asset sets another color.
	/// </summary>
	public Color shieldBarDisabledColor = Color.blue;

	[Space(10)]
	public Color selectionFillColor = Color.grey;
	public Color selectionRectColor = Color.green;
	public Color selectionGlowAlly = Color.green;
	public Color selectionGlowEnemy = Color.red;
	public Color selectionGlowHoverAlly = Color.green;
	public Color selectionGlowHoverEnemy = Color.red;

	[Space(10)]
	public float cloakAlphaAlly = 0.25f;
	public float cloakAlphaEnemy = 0.1f;
	public float cloakFxSpeed = 1.3f;

	[Space(10)]
	public float holdSelfCastTime = 1;
	public float warpShipEffectDistance = 0.8f;

	public Color trailColorMul = Color.grey;
	/// <summary>
	/// Trail width and time settings come in Base and Hull pairs, each with its own default.
	/// </summary>
	public float trailBase_StartWidthBase = 0.15f;
	public float trailBase_StartWidthHull = 0.01f;
	[Space(5)]
	public float trailBase_EndWidthBase = 0.15f;
	public float trailBase_EndWidthHull = 0.01f;
	[Space(5)]
	public float trailBase_TimeBase = 2.0f;
	public float trailBase_TimeHull = 0.5f;
}
