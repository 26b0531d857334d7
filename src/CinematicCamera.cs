/*
 * Runs the cinematic camera mode by holding a fixed set of takes and switching between them: at
 * random weighted by each take's chances, on a click, or when an explosion overrides the current
 * take. Each switch calls OnExit on the old take and OnEnter on the new one, then sends the new
 * cinematic data to the tactical UI. Awake must run first, because it sets the static Ref, finds
 * the camera, builds the take list and gives each take a back-reference to this object.
 * FixedUpdate drives the active take's Process, and OnGUI draws letterbox bands when the screen is
 * no wider than 16:9.
 */
using UnityEngine;
using Backend;
using System.Collections.Generic;
using System;
using GameCore;
using Backend.Tactical;
using System.Linq;

public class CinematicCamera : MonoBehaviour
{
    [Space(10)]
	public CinematicTakeChase takeChase;
	public CinematicTakePOV takePov;
	public CinematicTakeMissile takeMissile;
	public CinematicTakeExplosion takeExplosion;

	CinematicTakeBase currentTake;
	/// <summary>
	/// Awake fills this in a fixed order (POV, missile, chase, explosion), and debugFixedTake
	/// indexes into that order.
	/// </summary>
	List<CinematicTakeBase> takes;
    
    [Space(30)]
    public float lowPassFilterPos = 0.1f;
    public float lowPassFilterRot = 0.1f;
    
    public float explosionShakeDurationByHull = 0.5f;
    public float shakeDuration = 2;
    public Vector2 shakeStrength = new Vector2(0.1f, 0.06f);
    public Vector2 shakeFreq = new Vector2(40, 35);
    public Vector3 shakeStrengthRot = new Vector3(5, 1, 0);
    public Vector3 shakeFreqRot = new Vector2(40, 35);
    
    public float cinemaBandsRelativeHeight = 0.1f;
    
	public MonoBehaviour[] missileCamEffects;
	public MonoBehaviour[] normalCamEffects;

	public StageTacticalView stv;

	Texture2D blank;

	Camera cam;
	public Camera CamRef {get{ return cam; }}
	public CinematicTakeBase CurrentTake { get { return currentTake; } }
	
	public static CinematicCamera Ref;

	/// <summary>
	/// Divides the explosion override chance in OnExplosion and is refreshed before each use there.
	/// </summary>
	float biggestHull = 0;

    public static bool debugActive = false;
	public static bool debugDontChangeTakes = false;
    public static float debugScaleDistance = 1;
    public static float debugScaleFollow = 1;
    public static float debugScaleSpeed = 1;
    /// <summary>
    /// A value of -1 makes clicks pick a random take, and 0 or more makes them set the take at that
    /// index in takes.
    /// </summary>
    public static int debugFixedTake = -1;
    public static bool debugfixShip = false;
    public static TacticalShipVisual debugLastShip;
    public static float debugPitchOffset = 0;

    public void OnDisable()
    {
        if(currentTake != null) currentTake.OnExit();
    }
    
	public void OnCameraTakeDone()
	{
        SetRandomTake();
	}
	
	/// <summary>
	/// Draws up to 100 weighted picks and keeps the first one that CanBeSet accepts. If every pick
	/// fails, it re-sets the current take, which is not forced, so it also has to pass CanBeSet. A
	/// null current take is rejected, so in that case nothing changes.
	/// </summary>
	public void SetRandomTake()
	{
		for (int i = 0; i < 100; ++i)
		{
			CinematicTakeBase take = Utils.GetItemByChances<CinematicTakeBase>(takes, t => t.chances);
			
            if (SetTake(take))
            {
                return;
            }
        }

        SetTake(currentTake);
	}

	/// <summary>
	/// Returns false and changes nothing for a null take or, unless forced, for a take whose
	/// CanBeSet refuses. On success the old take exits before the new one enters. Setting the same
	/// take again still runs its OnExit and then its OnEnter.
	/// </summary>
	public bool SetTake(CinematicTakeBase take, bool forced = false)
	{
        if (take == null)
        {
            return false;
        }

		if (!forced && !take.CanBeSet())
		{
			return false;
		}

        if (currentTake != null)
        {
            currentTake.OnExit();
        }

        currentTake = take;
		currentTake.OnEnter();

		stv.uiStateTactical.SWFTacticalCombat.SendCinematicData();

		return true;
	}
	
	public void SetMissileCamState(bool state)
	{
		for (int i = 0; i < missileCamEffects.Length; ++i)
		{
			missileCamEffects[i].enabled = state;
		}
		
		for (int i = 0; i < normalCamEffects.Length; ++i)
		{
			normalCamEffects[i].enabled = !state;
		}
	}

	/// <summary>
	/// Entering cinematic mode uses a closer near clip plane (0.01) and picks a take. Leaving exits
	/// the current take, restores 0.1 and disables both effect sets, but currentTake keeps its
	/// value.
	/// </summary>
	public void OnCameraState(bool state)
	{
        if (state)
        {
            CamRef.nearClipPlane = 0.01f;
            SetRandomTake();
        }
        else
        {
            if (currentTake != null)
            {
                currentTake.OnExit();
            }

            CamRef.nearClipPlane = 0.1f;

            for (int i = 0; i < missileCamEffects.Length; ++i)
            {
                missileCamEffects[i].enabled = false;
            }

            for (int i = 0; i < normalCamEffects.Length; ++i)
            {
                normalCamEffects[i].enabled = false;
            }
        }
	}

	/// <summary>
	/// Takes the hull class of the first non-fighter, non-structure ship in squadron order, with no
	/// size comparison. If there is no such ship, the previous value stays.
	/// </summary>
	void RefreshBiggestHull()
	{
		TacticalShipVisual tsv = stv.tacticalSquadronsVisuals.Values.SelectMany(s => s.shipVisuals).Where(s => !(s.Ship is TacticalFighter) && !s.Ship.blueprint.hull.isStructure).FirstOrDefault();

		if (tsv != null)
		{
			biggestHull = tsv.Ship.blueprint.hull.hullClass;
		}
	}
	
	/// <summary>
	/// An override needs an overridable current take that has run longer than the explosion take's
	/// minimum time. It then succeeds with probability overrideChance × hull class / biggestHull;
	/// for example 0.5 × 2 / 4 gives 0.25.
	/// </summary>
	public void OnExplosion(TacticalShipVisual sv)
	{
		if (currentTake != null)
		{
			RefreshBiggestHull();

			// take override
			if (currentTake.CanBeOverriden() && currentTake.CurrentTime > takeExplosion.takeOverrideMinTime && UnityEngine.Random.value < takeExplosion.overrideChance * (sv.Ship.blueprint.hull.hullClass / biggestHull))
			{
				takeExplosion.Target = sv;
				SetTake(takeExplosion, true);
			}

			// Runs after any override, so when the explosion take was just set, it is the take
			// that receives this event.
			currentTake.OnExplosion(sv);
		}
	}

	public void OnProjectileImpact(TacticalProjectileVisual projectile, TacticalShipVisual target)
	{
		if (currentTake != null)
		{
			currentTake.OnProjectileImpact(projectile, target);
		}
	}
	
	void Awake()
	{
		Ref = this;
		
		stv = GameStage.Ref.GetStage<StageTacticalView>();
		
		// Takes the first Camera among the children, inactive ones included; indexing throws if
		// there is none.
		cam = GetComponentsInChildren<Camera>(true)[0];
		// A 1x1 white texture, which OnGUI tints black through GUI.color to draw the bands.
		blank = new Texture2D(1,1);
		blank.SetPixel(0, 0, new Color(1,1,1,1));
		blank.Apply();
		
		takes = new List<CinematicTakeBase>();
		
		takes.Add(takePov);
		takes.Add(takeMissile);
		takes.Add(takeChase);
		takes.Add(takeExplosion);
		
		foreach (var take in takes)
		{
			take.cam = this;
		}
	}
	
	/// <summary>
	/// Returns true only when width/height is above 16:9 (1.7777778). For example, 2560x1080 gives
	/// about 2.37 and returns true, while 1600x1200 gives 1.33 and returns false.
	/// </summary>
	bool CheckAspect()
	{
		int minWidth = Screen.width;
		int minHeight = Screen.height;
		
		bool widerHeight = false;
		
		float aspect = ((float)minWidth/minHeight);

		if (aspect <= 1.7777778f)
		{
			widerHeight = false;
		}
		else
		{
			widerHeight = true;
		}

		return widerHeight;
	}
	
	void OnGUI()
	{
        if (stv.tacticalController.cameraMode == TacticalController.CameraMode.Cinematic)
		{
			if (currentTake != null)
			{
				currentTake.OnGUI();
			}
			
			GUI.color = Color.black;
			if (!CheckAspect())
			{
				// Each band is cinemaBandsRelativeHeight of the screen height, one at the top and
				// one at the bottom; at 0.1 on a 1080-pixel-high screen each band is 108 pixels.
				GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height * cinemaBandsRelativeHeight), blank);
				GUI.DrawTexture(new Rect(0, Screen.height - Screen.height * cinemaBandsRelativeHeight, Screen.width, Screen.height * cinemaBandsRelativeHeight), blank);
			}
		}
	}
	
	/// <summary>
	/// A click outside debug mode forces a new take. Process runs here at the physics rate, not
	/// once per rendered frame.
	/// </summary>
	void FixedUpdate()
	{
		if(GameInput.Get().OnClick() && !debugActive)
		{
			if (debugFixedTake >= 0)
			{
				SetTake(takes[debugFixedTake]);
			}
			else
			{
				SetRandomTake();
			}
		}
		
		if (currentTake == null)
		{
			return;
		}

		currentTake.Process();
	}
}
