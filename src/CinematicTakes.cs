/*
 * Defines four camera takes built on CinematicTakeBase: a chase orbit around a ship, a ride-along
 * at a ship's own view point, a missile flight with a HUD overlay, and a slow pan around an
 * overkilled ship. Each take picks its target in CanBeSet and sets the starting wantedPos and
 * wantedLook in OnEnter. Process then updates those two values every fixed step before handing off
 * to base.Process. The missile take also draws a HUD in OnGUI and plays sounds in order, using a
 * soundStages counter that both OnGUI and Process advance.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using Backend.Tactical;

/// <summary>
/// Places the camera at a random angle around the target, at a distance that grows with the
/// target's size. Each step it moves with the target and adds a sideways drift whose direction is
/// fixed when the take starts.
/// </summary>
[System.Serializable]
public class CinematicTakeChase : CinematicTakeBase
{
	[Range(-5, 5)]
	[Space(10)]
	public float baseDistance = 2;
	[Range(0, 5)]
	public float distancePerSize = 2;
	[Range(0, 0.5f)]
	public float distanceVariance;
	[Range(0, 1)]
	[Space(5)]
	public float goBackwardsChance = 0.5f;
	[Range(0, 5)]
	public float followBaseSpeed = 0.5f;
	[Range(0.0001f, 5)]
	public float followMultiplier = 1;
	/// <summary>
	/// Used in Process as a root exponent. At 1 the follow offset stays linear, and higher values
	/// shrink large offsets more.
	/// </summary>
	[Range(1, 3)]
	public float followExpKill = 1;
	[Range(0, 0.5f)]
	public float speedVariance;
	[Range(0, 360)]
	public float yawRange = 180;
	[Range(-180, 180)]
	[Space(5)]
	public float yawOffset;
	[Range(-180, 180)]
	[Space(2)]
	public float pitchOffset = 35;
	[Range(0, 360)]
	public float pitchRange = 30;
	/// <summary>
	/// Signed. Its sign sets both the mirroring of the yaw angle in OnEnter and the direction of
	/// the sideways drift in Process.
	/// </summary>
	float followSpeed;
	public override bool CanBeSet()
	{
		if (!base.CanBeSet()) return false;
		Target = GetPossibleTarget();
		return Target != null;
	}
	public override bool IsTargetValid(TacticalShipVisual s)
	{
		return base.IsTargetValid(s);
	}

	public override void OnEnter()
	{
		// Debug pinning. While debugfixShip is set and the last filmed ship is not destroyed, that
		// ship replaces the chosen target; otherwise the current target is recorded as the last
		// ship.
		if (CinematicCamera.debugfixShip && CinematicCamera.debugLastShip != null && !(CinematicCamera.debugLastShip.Ship.HasState(TacticalObject.State.Destroyed)))
		{
			Target = CinematicCamera.debugLastShip;
		}
		else
		{
			CinematicCamera.debugLastShip = Target;
		}

		// The value is negated with probability goBackwardsChance, so the default 0.5 gives an
		// even split between the two drift directions.
		followSpeed = followMultiplier
			* GetVariance(speedVariance)
			* (UnityEngine.Random.value <= goBackwardsChance ? -1 : 1);

		// su is 0 for defenders and 180 for attackers. For example, with yawRange 180, yawOffset 0
		// and a random value of 0.75, the raw yaw is 45; a defender with positive followSpeed gets
		// 45*1*-1+0 = -45, and an attacker gets 45*1*1+180 = 225.
		float su = Target.Ship.BattlefieldSide == TaskForce.BattlefieldSide.Defender ? 0 : 180;
		// With the default pitch settings, pitch falls between 20 and 50 degrees, plus the debug
		// pitch offset.
		Quaternion q = Quaternion.Euler(UnityEngine.Random.value * pitchRange - pitchRange / 2 + pitchOffset + CinematicCamera.debugPitchOffset,
			(UnityEngine.Random.value * yawRange - yawRange / 2 + yawOffset) * Mathf.Sign(followSpeed) * (su > 0 ? 1 : -1) + su,
			0);
		// Rotating by the target's own rotation makes the chosen angles relative to the ship's
		// heading, not to world axes.
		Vector3 dest = Target.transform.rotation * (q * Vector3.forward);
		// For example, with baseDistance 2, distancePerSize 2 and a target size of 3, the distance
		// is 8 before the variance and debug scale are applied.
		float personalDistance = (baseDistance + distancePerSize * GetTargetSize()) * GetVariance(distanceVariance) * CinematicCamera.debugScaleDistance;
		wantedPos = Target.GetPosition() + personalDistance * dest;
		wantedLook = GetCenter();
		// The return value is discarded here.
		GetTargetPos();

		base.OnEnter();
	}

	public override void OnExit()
	{
		base.OnExit();
	}

	public override void Process()
	{
		Vector3 followPos = Vector3.zero;
		Vector3 baseSpeed = Vector3.zero;
		if (Target != null)
		{
			// The target's movement relative to GetTargetPos is added in full each step, so the
			// camera keeps pace with the ship.
			followPos = Target.GetPosition() - GetTargetPos();
		}
		Vector3 followDist = followPos * followSpeed;
		// A magnitude m becomes (m+1)^(1/followExpKill) - 1. With an exponent of 2 and m = 3 the
		// result is 1, and with an exponent of 1 it is unchanged. A zero vector stays zero because
		// its normalized form is zero.
		followDist = followDist.normalized * (Mathf.Pow(followDist.magnitude + 1, 1 / followExpKill) - 1);
		// Drifts along the target's right axis, in the direction given by the sign of followSpeed.
		baseSpeed = GetTargetRot() * Vector3.right * followBaseSpeed * Mathf.Sign(followSpeed);
		// Only baseSpeed is scaled by fixedDeltaTime, so it is a per-second rate. The two follow
		// terms are added per step as they are.
		wantedPos += followPos + followDist * CinematicCamera.debugScaleFollow + baseSpeed * CinematicCamera.debugScaleSpeed * Time.fixedDeltaTime;
		wantedLook = GetCenter();

		base.Process();
	}
}
/// <summary>
/// Places the camera at the target's povCam transform and looks along its forward axis.
/// </summary>
[System.Serializable]
public class CinematicTakePOV : CinematicTakeBase
{
	public CinematicTakePOV()
		: base()
	{
	}
	public override bool CanBeSet()
	{
		if (!base.CanBeSet()) return false;
		Target = GetPossibleTarget();
		return Target != null;
	}
	public override bool IsTargetValid(TacticalShipVisual s)
	{
		// Ships without a povCam are rejected, so Process can read Target.povCam without a null
		// check.
		if (s.povCam == null) return false;
		return base.IsTargetValid(s);
	}

	public override void OnEnter()
	{
		// Unlike the chase take, base.OnEnter runs before the debug pinning, so the target may
		// change afterwards.
		base.OnEnter();

		if (CinematicCamera.debugfixShip && CinematicCamera.debugLastShip != null && !(CinematicCamera.debugLastShip.Ship.HasState(TacticalObject.State.Destroyed)))
		{
			Target = CinematicCamera.debugLastShip;
		}
		else
		{
			CinematicCamera.debugLastShip = Target;
		}
	}

	public override void OnExit()
	{
		base.OnExit();
	}

	public override void Process()
	{
		if (Target != null)
		{
			wantedPos = Target.povCam.transform.position;
			// Looks at a point one unit ahead of the view point along its forward direction.
			wantedLook = wantedPos +  Target.povCam.transform.rotation * Vector3.forward;
		}
		base.Process();
	}
}
/// <summary>
/// Flies the camera like a missile from the launching side toward the target, with noise, shake and
/// a height curve. It draws a HUD with target markers and a white flash on impact, and signals the
/// camera when the flight is over.
/// </summary>
[System.Serializable]
public class CinematicTakeMissile : CinematicTakeBase
{
	public Texture2D flashTexture;

	public float missileHeight;

	[Space(10)]
	public float missileDistance = 40;
	public float missileSpeed = 10;
	public float postImpactDelay = 2;

	public float preImpactSoundTime = 2;

	[Space(5)]
	public float flashDistance = 1;
	public float flashTime = 1;

	public AnimationCurve flashCurve = AnimationCurve.EaseInOut(0, 0, 1, 1);

	[Space(5)]
	public AnimationCurve missileSpeedCurve = AnimationCurve.Linear(0, 1, 1, 1);
	public AnimationCurve missileHeightCurve = AnimationCurve.Linear(0, 0, 1, 0);

	public float noiseKillDistance = 3;

	public NoiseConfig[] noises;

	[Space(5)]
	public Vector2 shakeIntervals = new Vector2(0.2f,0.5f);
	public Vector2 shakePowers = new Vector2(0.05f, 0.1f);

	[Space(5)]
	public TextureColor interleavedFilter;

	public TextureColor centerHud;
	public TextureColor primaryTargetIndicator;
	public TextureColor secondaryTargetIndicator;

	public TextureColor headingRuler;
	public TextureColor headingIndicator;

	public TextureColor altittudeRuler;
	public TextureColor altittudeIndicator;

	
	[Space(5)]
	public GUIStyle playerStyle;
	public GUIStyle enemyStyle;

	[Space(5)]
	public Color textColor;
	public Vector2 tCoordinates;
	public Vector2 tFakeStatsA;
	public Vector2 tFakeStatsB;
	public Vector2 tSpeed;
	public float tSeparation = 15;

	CurveXYZ[] noiseCurves;
	float shakeTimer;
	Vector3 position;
	float postImpactDelayTimer;
	float flashTimer;
	bool hitted;

	int soundStages;
	AudioSourceConfig sndLoop;
	public override bool IsTargetValid(TacticalShipVisual s)
	{
		return base.IsTargetValid(s);
	}
	public override bool CanBeSet()
	{

		// Nearly paused or heavily slowed time rules this take out.
		if (Time.timeScale < 0.1f)
		{
			return false;
		}

		// tmp counts down once for each target that is neither destroyed nor overkilled, so
		// needMin becomes true at the third such ship. The take needs at least three of these,
		// with at least one unable to fire any weapon, before the base check runs.
		int tmp = 3;
		List<TacticalShipVisual> LEGIONOFSHIT = GetPossibleTargets();
		bool shipCantFire = false;
		bool needMin = false;
		foreach (TacticalShipVisual shipIt in LEGIONOFSHIT)
		{
			if (shipIt.Ship.state != TacticalObject.State.Destroyed && !shipIt.Ship.IsOverKilled())
			{
				tmp--;
				if (tmp == 0) needMin = true;
				if (!shipIt.Ship.CanFireAnyWeapon())
				{
					shipCantFire = true;
				}
			}
		}
		if (!shipCantFire || !needMin) return false;
		return base.CanBeSet();
	}
	public override float GetShipScore(TacticalShipVisual sv)
	{
		// For example, 20 incoming damage on hull class 3 gives (20+10)*3 = 90. The +10 gives
		// undamaged ships a nonzero score.
		float w = (sv.Ship.incomingPotentialDamage + 10);
		return w * sv.Ship.blueprint.hull.hullClass;
	}
	/// <summary>
	/// The side opposite the target, which is treated as the side that launched the missile.
	/// </summary>
	TaskForce.BattlefieldSide side;

	public bool IsPlayersMissile()
	{
		return cam.stv.GetPlayerSide() == side;
	}

	public override void OnEnter()
	{
		// The soundStages sequence runs 0 (lock-on, in OnGUI), then 1 (pre-impact, in Process),
		// then 2 (explosion, in OnGUI), then 3.
		sndLoop = AudioManager.Ref.Play("TSND_MC_LOOP");
		hitted = false;
		soundStages = 0;
		Target = GetPossibleTarget();
		cam.SetMissileCamState(true);
		postImpactDelayTimer = postImpactDelay;
		side = Target.Ship.BattlefieldSide == TaskForce.BattlefieldSide.Attacker ? TaskForce.BattlefieldSide.Defender : TaskForce.BattlefieldSide.Attacker;
		var var = Vector3.zero;
		int divisor = 0;
		// Averages the ground positions of the launching side's ships, with y set to 0.
		foreach (var shipIt in cam.stv.tacticalShipVisuals)
		{
			if (shipIt.Ship.BattlefieldSide == side)
			{
				Vector3 s = shipIt.transform.position;
				s.y = 0;
				var += s;
				divisor++;
			}
		}
		var /= divisor;
		// The start point is missileDistance back from the target, on the line from that average.
		// For example, with the target at (10,0,0), the average at the origin and a distance of
		// 40, the start is (-30,0,0).
		position = GetDestination() - (GetDestination() - var).normalized * missileDistance;
		wantedPos = position;
		// Process replaces this look point with the destination on every step.
		wantedLook = wantedPos - var.normalized;

		// Builds one curve per noise config, sized to the full flight distance.
		noiseCurves = new CurveXYZ[noises.Length];
		for (int i = 0; i < noises.Length; i++)
		{
			noiseCurves[i] = new CurveXYZ(noises[i], missileDistance);
		}
		base.OnEnter();
	}

	public override void OnExit()
	{
		if (sndLoop != null)
		{
			sndLoop.Stop();
		}
		AudioManager.Ref.StopChannel("TacticalMissileCamera");
		AudioManager.Ref.StopChannel("TacticalMissileCameraFX");
		cam.SetMissileCamState(false);
		base.OnExit();
	}
	/// <summary>
	/// t is the distance travelled. The summed noise fades in linearly until noiseKillDistance; for
	/// example, t = 1.5 with a kill distance of 3 halves it. The noise is then rotated into a frame
	/// facing from the destination toward the camera.
	/// </summary>
	public Vector3 GetNoisePos(float t)
	{
		Vector3 noisePos = Vector3.zero;
		for (int i = 0; i < noises.Length; i++)
		{
			noisePos += noiseCurves[i].Evaluate(t);
		}
		noisePos *= Mathf.Min(1, t / noiseKillDistance);
		return (Quaternion.LookRotation(currentPos - GetDestination())) * noisePos;
	}
	public override void Process()
	{

		// Each shake comes after a random interval and with a random power, both drawn from the
		// configured ranges.
		shakeTimer -= Time.fixedDeltaTime;
		if (shakeTimer <= 0)
		{
			shakeTimer = UnityEngine.Random.Range(shakeIntervals.x, shakeIntervals.y);
			DoShake(UnityEngine.Random.Range(shakePowers.x, shakePowers.y));
		}
		Vector3 dest = GetDestination() - position;
		Vector3 dir = dest.normalized;
		float distance = dest.magnitude;
		if(soundStages==1)
		{
			// Estimated time to impact. For example, 15 units left at speed 10 gives 1.5 seconds,
			// which is below the default 2, so the pre-impact sound plays once.
			float timeMissile = distance / (missileSpeed * CinematicCamera.debugScaleSpeed);
			if (timeMissile < preImpactSoundTime)
			{
				AudioManager.Ref.Play("TSND_MC_EXP_PREV");
				soundStages++;
			}
		}
		// Within 0.2 units the missile stops. After postImpactDelay the camera is told the take is
		// done, and until then base.Process is not called.
		if (distance < 0.2f)
		{
			postImpactDelayTimer -= Time.fixedDeltaTime;
			if (postImpactDelayTimer < 0)
			{
				cam.OnCameraTakeDone();
			}
			return;
		}
		float distanceX = missileDistance - distance;
		// The fraction of the flight completed, from 0 to 1. For example, 30 units left out of 40
		// gives 0.25.
		float t = (missileDistance - distance) / missileDistance;
		Vector3 displacement = dir * (missileSpeed * CinematicCamera.debugScaleSpeed) * missileSpeedCurve.Evaluate(t) * Time.fixedDeltaTime;
		// Clamping keeps the last step from overshooting the destination.
		if(displacement.magnitude > distance)
		{
			displacement = displacement.normalized * distance;
		}
		position += displacement;
		Vector3 height = Vector3.up * missileHeightCurve.Evaluate(t) * missileHeight;
		wantedPos = position + GetNoisePos(distanceX) + height;
		wantedLook = GetDestination();

		// The current values are set directly, as well as the wanted ones.
		currentPos = wantedPos;
		currentLook = wantedLook;
		base.Process();	
	}
	public override void OnExplosion(TacticalShipVisual vs)
	{
		// If a ship of the same hull class explodes on the other side from the target, the missile
		// take restarts aimed at that ship.
		if (vs.Ship.blueprint.hull.hullClass == this.Target.Ship.blueprint.hull.hullClass && vs.Ship.BattlefieldSide != this.Target.Ship.BattlefieldSide)
		{
			cam.takeMissile.Target = vs;
			cam.SetTake(cam.takeMissile, true);
		}
		else base.OnExplosion(vs);
	}
	public Vector3 lastDestination;
	/// <summary>
	/// Caches the target position, so the last known point is still returned after Target becomes
	/// null.
	/// </summary>
	Vector3 GetDestination()
	{
		if (Target != null)
		{
			lastDestination = Target.transform.position;
		}
		return lastDestination;
	}
	
	float FixCoordN(float v)
	{
		// For example, -725.456 gives 725.456 % 360 = 5.456, which rounds to 5.46.
		return (float)Math.Round(Mathf.Abs(v) % 360, 2);
	}

	
	/// <summary>
	/// Only the position is scaled to the screen, using a 1080-unit reference on both axes. The
	/// style depends on which side fired.
	/// </summary>
	public void DrawHUDText(Rect r, string text)
	{
		r.x *= (Screen.width / 1080.0f);
		r.y *= (Screen.height / 1080.0f);
		GUI.Label(r, text, IsPlayersMissile() ? playerStyle : enemyStyle);
	}

	public override void OnGUI()
	{
		Vector3 dest = GetDestination() - wantedPos;
		float distance = dest.magnitude;

		DrawTexture(interleavedFilter, 0, 0, Screen.width, Screen.height);

		DrawTexture(centerHud, new Vector2(Screen.width / 2f, Screen.height / 2f));

		DrawTexture(headingRuler, new Vector2(Screen.width / 2f, altittudeRuler.rect.y));
		// Multiplying the yaw by 10 makes the indicator sweep the ruler ten times per turn. For
		// example, a yaw of 40 gives (400+3600)%360 = 40, which maps to 0.111.
		float heading = ((cam.transform.rotation.eulerAngles.y * 10 + 3600) % 360) / 360.0f;
		DrawTexture(headingIndicator, new Vector2(Screen.width / 2f - headingRuler.rect.width/2 + headingRuler.rect.width * heading, altittudeIndicator.rect.y));

		DrawTexture(altittudeRuler, new Vector2(altittudeRuler.rect.x, Screen.height / 2f));
		// Height is clamped to the range -5 to 5 and mapped to 0 to 1; for example, y = 2.5 maps
		// to 0.75.
		float alt = (Mathf.Clamp(currentPos.y, -5, 5) + 5) / 10.0f;
		DrawTexture(altittudeIndicator, new Vector2(altittudeIndicator.rect.x, Screen.height / 2f - altittudeRuler.rect.height + altittudeRuler.rect.height * alt));

		float sep = tSeparation * (Screen.height / 1080.0f);

		GUI.color = textColor;

		Rect r = new Rect(tCoordinates.x, tCoordinates.y, 400, 20);
		DrawHUDText(r, "CUR LOC");
		r.y += sep;
		Vector3 pos = currentPos;
		DrawHUDText(r, "N " + FixCoordN(pos.x) + " " + FixCoordN(pos.y) + "  " + FixCoordN(pos.z));
		r.y += sep;
		DrawHUDText(r, "E " + FixCoordN(-pos.z + 1337) + " " + FixCoordN(-pos.y + 1337) + "  " + FixCoordN(-pos.x + 1337));
		r.y += sep * 2;
		DrawHUDText(r, "TGT LOC");
		r.y += sep;
		Vector3 dpos = GetDestination();
		DrawHUDText(r, "N " + FixCoordN(dpos.x) + " " + FixCoordN(dpos.y) + "  " + FixCoordN(dpos.z));
		r.y += sep;
		DrawHUDText(r, "E " + FixCoordN(-dpos.z + 1337) + " " + FixCoordN(-dpos.y + 1337) + "  " + FixCoordN(-dpos.x + 1337));

		r = new Rect(tSpeed.x, tSpeed.y, 400, 20);
		// This uses only the base missileSpeed, without the debug scale or the speed curve.
		DrawHUDText(r, "SPD " + (float)Math.Round(missileSpeed * Time.fixedDeltaTime * 1000, 3));
		r.y += sep;
		DrawHUDText(r, "DTT " + (float)Math.Round(distance, 3));
		r.y += sep;
		// About 30, jittered by up to 0.5 each call.
		DrawHUDText(r, "DAH " + ((30 + (float)Math.Round(UnityEngine.Random.value-0.5f, 3))));
		r.y += sep;

		r = new Rect(tFakeStatsA.x,tFakeStatsA.y, 400, 20);
		DrawHUDText(r, " JLC KAST ");
		r.y += sep;
		DrawHUDText(r, ">GHK PIL7 ");
		r.y += sep;
		DrawHUDText(r, " KTF T8 " + (float)Math.Round(CurrentTime, 2));
		r.y += sep;
		DrawHUDText(r, " TGT LOCK ");
		r.y += sep;
		DrawHUDText(r, " THR " + (float)Math.Round((wantedPos.y + wantedPos.x) % 100, 2));

		r = new Rect(tFakeStatsB.x, tFakeStatsB.y, 400, 20);
		DrawHUDText(r, "GID " + Target.Ship.ID);
		r.y += sep;
		DrawHUDText(r, "CLK " + (float)Math.Round(CurrentTime * 3.7f , 2));
		r.y += sep;
		DrawHUDText(r, "STP " + Target.Ship.owner.ID);
		r.y += sep;
		DrawHUDText(r, "TME " + (float)Math.Round(Time.fixedDeltaTime * 100, 2));
		r.y += sep;

		//individual target markers
		foreach (TacticalShipVisual itV in cam.stv.tacticalShipVisuals)
		{
			if (itV.Ship.BattlefieldSide == side) continue;
			if (itV.Ship is TacticalFighter) continue;
			if (itV.Ship.blueprint.hull.hullClass <= 2 && !itV.Ship.IsLeader(false) && itV != this.Target) continue;

			Vector3 v = cam.CamRef.WorldToViewportPoint(itV.transform.position);
			// Only points strictly inside the viewport get a marker.
			if (v.x <= 0 || v.y <= 0 || v.x >= 1 || v.y >= 1) continue;
			// GUI coordinates start at the top-left, while viewport coordinates start at the
			// bottom-left.
			v.y = 1 - v.y;
			v.x *= Screen.width;
			v.y *= Screen.height;
			if (itV == Target)
			{
				DrawTexture(primaryTargetIndicator, v);
			}
			else
			{
				DrawTexture(secondaryTargetIndicator, v);
			}
			if (soundStages == 0)
			{
				AudioManager.Ref.Play("TSND_MC_LOCKON");
			}
		}
		// The stage advances after the first pass even if no marker was drawn, so the lock-on
		// sound plays during one pass at most.
		if(soundStages==0)
		{
			soundStages++;
		}
		//hit detection
		RaycastHit[] rh = Physics.RaycastAll(currentPos, (currentLook - currentPos).normalized, flashDistance*2);
		if(rh.Length>0)
		{
			for (int i = 0;i<rh.Length;i++)
			{
				RaycastHit hit = rh[i];
				Transform hitParent = hit.collider.transform.parent;
				if (hitParent == Target.transform || (hitParent != null && hitParent.parent == Target.transform))
				{
					float distF = (currentPos - hit.point).magnitude;
					if (distF < flashDistance)
					{
						hitted = true;
						// The explosion sound plays only after the pre-impact stage has completed.
						if(soundStages==2)
						{
							AudioManager.Ref.Play("TSND_MC_EXPLOSION");
							soundStages++;
						}
					}
				}
			}
		}
		// Being close to the destination counts as a hit even when no collider was struck.
		if((currentPos - GetDestination()).magnitude < flashDistance)
		{
			hitted = true;
		}

		if (hitted)
		{
			flashTimer += Time.fixedDeltaTime;
			// The flash alpha follows flashCurve as t runs from 0 to 1 over flashTime.
			float t = flashTimer / flashTime;
			Color c = Color.white;
			c.a = flashCurve.Evaluate(t);
			GUI.color = c;
			GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), flashTexture);
		}
	}
	void DrawTexture(TextureColor t, Nullable<Vector2> pos = null)
	{
		// With autoScale on, sizes follow screen height against 1080. rect.width and rect.height
		// multiply the texture size, and center shifts the anchor; for example, (0.5,0.5) centers
		// the texture on pos. A 200-pixel texture with rect.width 0.5 on a 540-pixel-high screen
		// is 50 pixels wide.
		float s = t.autoScale ? Screen.height / 1080.0f : 1;
		float w = t.texture.width * s * t.rect.width;
		float h = t.texture.height * s * t.rect.height;
		float x = t.rect.x * s;
		float y = t.rect.y * s;
		if (pos != null) { x += pos.Value.x; y += pos.Value.y; }
		x -= w * t.center.x; y -= h * t.center.y;
		DrawTexture(t, x, y, w, h);
	}
	void DrawTexture(TextureColor t, float x, float y, float w, float h)
	{
		// GUI.color keeps this value after the call, which is why OnGUI sets textColor again
		// before drawing text.
		GUI.color = t.color;
		GUI.DrawTexture(new Rect(x, y, w, h), t.texture);
	}
}
/// <summary>
/// Frames an overkilled ship from a random angle and then pans sideways at a constant speed. Unlike
/// the chase take, it does not follow the ship's movement.
/// </summary>
[System.Serializable]
public class CinematicTakeExplosion : CinematicTakeBase
{
	[Range(0, 0.5f)]
	public float distanceVariance;
	[Range(-180, 180)]
	[Space(5)]
	public float yawOffset;
	float speed;

	[Space(10)]
	public float takeOverrideMinTime = 3;
	[Range(0, 1)]
	public float overrideChance = 0.25f;

	[Range(-5, 5)]
	[Space(10)]
	public float baseDistance = 2;
	[Range(0, 5)]
	public float distancePerSize = 2;
	[Range(0, 1)]
	[Space(5)]
	public float goBackwardsChance = 0.5f;
	[Range(0, 5)]
	public float panSpeed = 0.5f;
	[Range(0, 360)]
	public float yawRange = 180;
	[Range(-180, 180)]
	[Space(2)]
	public float pitchOffset = 35;
	[Range(0, 360)]
	public float pitchRange = 30;
	public CinematicTakeExplosion()
		: base()
	{
		
	}
	public override bool CanBeSet()
	{
		if (!base.CanBeSet()) return false;
		Target = GetPossibleTarget();
		return Target != null;
	}

	public override bool IsTargetValid(TacticalShipVisual s)
	{
		// Only ships that have been overkilled qualify.
		if (!s.Ship.IsOverKilled()) return false;
		return base.IsTargetValid(s);
	}

	public override void OnEnter()
	{
		speed = UnityEngine.Random.value < goBackwardsChance ? -panSpeed : panSpeed;
		float su = Target.Ship.BattlefieldSide == TaskForce.BattlefieldSide.Defender ? 0 : 180;
		// Uses the same angle scheme as the chase take, but without the debug pitch and distance
		// scales.
		Quaternion q = Quaternion.Euler(UnityEngine.Random.value * pitchRange - pitchRange / 2 + pitchOffset,
			(UnityEngine.Random.value * yawRange - yawRange / 2 + yawOffset) * Mathf.Sign(speed) * (su > 0 ? 1 : -1) + su,
			0);
		Vector3 dest = Target.transform.rotation * (q * Vector3.forward);
		float personalDistance = (baseDistance + distancePerSize * GetTargetSize()) * GetVariance(distanceVariance);
		wantedPos = Target.GetPosition() + personalDistance * dest;
		wantedLook = GetCenter();
		GetTargetPos();

		base.OnEnter();
	}

	public override void OnExit()
	{
		base.OnExit();
	}

	public override void Process()
	{
		Vector3 baseSpeed = Vector3.zero;
		// Moves along the target's right axis at panSpeed units per second.
		baseSpeed = GetTargetRot() * Vector3.right * panSpeed ;
		wantedPos += baseSpeed * Time.fixedDeltaTime;
		wantedLook = GetCenter();

		base.Process();
	}
}
