using UnityEngine;

/// <summary>
/// Shared asset holding icon, orbit, parking, path style and travel curve values for fleet markers.
/// </summary>
public class FleetIconSettings : ScriptableObject
{
	public float 	IconNormalScale 	= 0.01f;
	public float 	IconInTransitScale 	= 0.01f;
	
	public float 	IconSelectScale 	= 0.01f;
	public float 	IconSelectAlpha 	= 0.5f;
	
	public Texture IconNormal;
	public Texture IconInTransit;
	public Texture IconSelect;
	
	public float orbitARadius 		= 0.2f;
	public float orbitBRadius 		= 0.4f;
	/// <summary>
	/// Angles are in radians; this start is three eighths of a turn.
	/// </summary>
	public float orbitArcStart 		= (Mathf.PI * 3f) / 4f;
	public float orbitArcEnd 		= 0f;
	public float orbitRedockSpeed 	= 80f;
	
	public float warpgateParkingRadiusWithSettlement = 1.2f;
	public float warpgateParkingRadiusMin  = 0.33f;
	public float warpgateParkingRadiusStep = 0.13f;
	
	public bool debugShowCollision;
	public bool debugShowIDs;
	public bool debugPauseOnAnim;
	public bool debugShowRealTravelLine;
	
	public GameObject fleetIconDefaultPrefab;
	
	// animation
	public float collideAreaFactor = 1f;
	public float focusedScaleFactor = 1f;
	
	public float overScaleTime = 0.12f;

	public float scaleFactorByZoomMultiplier = 1f;
	
	public string	ship3dResourcePath 		= "ContentPrefabs/FleetIconsStarSystem/fleeticon_";
	
	/// <summary>
	/// Base speeds in distance per second, multiplied by the user speed boost and the node curve
	/// value.
	/// </summary>
	public float animSpeedFTL 				= 18f;
	public float animSpeedImpulse 			= 18f;
	
	public PathDrawerSettings pathSetupEstimated;
	public PathDrawerSettings pathSetupPlayer;
	public PathDrawerSettings pathSetupNoPlayer;
	public PathDrawerSettings pathSetupThreat;
	public PathDrawerSettings pathSetupDebug;
	
	// Transitions
	
	// To FTL: 
	// FTL stage 1: curving edges simulating charge
	public AnimationCurve impulseDepartingNavigationNodeTravelCurve;
	/// <summary>
	/// Each curve distance is the stretch of a step over which its curve is evaluated from 0 to 1;
	/// a zero here gives a division by zero while that curve applies.
	/// </summary>
	public float impulseDepartingNavigationNodeTravelCurveDistance;
	public AnimationCurve impulseDepartingMiddleNodeTravelCurve;
	public float impulseDepartingMiddleNodeTravelCurveDistance;
	
	// FTL stage2: fast travel with close to 0 updates. 
	// no Lerp In. no Lerp Out. fast movement.
	// NOTHING CRITICAL HERE NOR IN ANY OTHER SECTION
	
	// To Impulse: 
	// stage 0 Displacing: animated movement through curved edge into the system plane
	// usually the FTL halo shinks from 1 to 0, reaching 0 in the same frame in which the animation is done
	public AnimationCurve impulseArrivingNavigationNodeTravelCurve;
	public float impulseArrivingNavigationNodeTravelCurveDistance;
	public AnimationCurve impulseArrivingMiddleNodeTravelCurve;
	public float impulseArrivingMiddleNodeTravelCurveDistance;
	
	// stage 1 Sonic Boom: simulating high energy combustion leaving plane
	// eventually leaving an AOE explosion behind the fleet. Sonic Boom
	
	// FTL (FTL2FTL and FTL2SYSTEM)
	
	public AnimationCurve warpDepartingMiddleNodeTravelCurve;
	public float warpDepartingMiddleNodeTravelCurveDistance;
	
	public AnimationCurve warpArrivingNavigationNodeTravelCurve;
	public float warpArrivingNavigationNodeTravelCurveDistance;
	public AnimationCurve warpArrivingMiddleNodeTravelCurve;
	public float warpArrivingMiddleNodeTravelCurveDistance;
	
	/// <summary>
	/// This curve and its distance are not read by the traveller.
	/// </summary>
	public AnimationCurve warpDepartingInitialNavigationNodeTravelCurve;
	public float warpDepartingInitialNavigationNodeTravelCurveDistance;

	public GameObject explosion;
}
