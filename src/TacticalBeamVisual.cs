/*
 * Renders a beam weapon as a two-point LineRenderer whose ends come from the public backendOrig
 * and backendEnd fields. OnFired spawns the flash and traveling effects, preferring heavy-mount
 * variants, and takes the line from the traveling effect. Each OnUpdate sizes continuous-fire
 * beams and plays the impact effects once when backendShowFX is raised. Until the backend reports
 * impact, it also moves the line's end. After that, both tint alphas of the line fade and the
 * visual destroys itself when they reach zero.
 */
using UnityEngine;
using Backend;
using Backend.Tactical;

public class TacticalBeamVisual : TacticalProjectileVisual
{
	public WeaponEffectStep flashEffectConstant;

	private LineRenderer line;

	public float fadeTime = 1.5f;
	private float fadeTimer = 0;

	public Vector3 backendOrig;
	public Vector3 backendEnd;

	public bool backendShowFX;

	public AnimationCurve continuousFireWidth = AnimationCurve.Linear(0, 0.75f, 1, 1.25f);
	public AnimationCurve continuousFireWidthHM = AnimationCurve.Linear(0, 1.25f, 1, 1.75f);

	private Vector3 origin = Vector3.zero;
	private Vector3 end = Vector3.zero;

	public TacticalBeam Beam { get { return (TacticalBeam)tacticalObj; } }

	public override void Initialize(TacticalObject beam)
	{
		base.Initialize(beam);
	}

	public override void OnUpdate()
	{
		if (Beam.weapon.IsContinuosFire())
		{
			AnimationCurve curve = Beam.weapon.IsHeavyMount() ? continuousFireWidthHM : continuousFireWidth;
			float totalTimeInSeconds = Beam.WeaponType.weaponSteps * Beam.WeaponType.weaponStepDuration;
			float curTime = Beam.stepIndex * Beam.WeaponType.weaponStepDuration + Beam.stepTime;
			// Fraction of the whole firing run elapsed: with 4 steps of 0.5s (2s total), stepIndex
			// 1 and stepTime 0.25 give 0.75/2 = 0.375, so the default curve yields a width of 0.75
			// + 0.5*0.375 = 0.9375.
			float curPoint = curTime / totalTimeInSeconds;
			float value = curve.Evaluate(curPoint);
			this.line.SetWidth(value, value);
		}

		OnFrontEndCollide();

		if (backendImpacted)
		{
			if (!frontendImpacted)
			{
				// If the beam ended before any frontend hit was recorded, the impact is reported
				// at backendEnd.
				OnFrontendImpacted(frontendImpactHit ?? new RaycastHit { point = backendEnd});
			}

			this.fadeTimer += Time.deltaTime;
			Color targetColor = line.material.GetColor("_TintColor");
			// Lerps from the already reduced alpha, so the fade is faster than linear; once
			// fadeTimer reaches fadeTime (1.5s by default), t clamps to 1 and alpha is exactly 0,
			// which triggers the destruction below.
			float alpha = Mathf.Lerp(targetColor.a, 0.0f, this.fadeTimer / this.fadeTime);
			targetColor.a = alpha;
			line.material.SetColor("_TintColor", targetColor);
			targetColor = line.material.GetColor("_SecondLayerColor");
			targetColor.a = alpha;
			line.material.SetColor("_SecondLayerColor", targetColor);
			if (alpha == 0.0f)
			{
				this.OnDestroyed(false);
			}
		}
		else
		{
			origin = backendOrig;
			// end starts at backendOrig from OnFired, so after a frontend hit the beam grows
			// toward the hit point at maxVelocity units per second instead of jumping there.
			end = frontendImpactHit == null ? backendEnd : Vector3.MoveTowards(end, frontendImpactHit.Value.point, Beam.maxVelocity * Time.deltaTime);
			RefreshLinePos();
		}
	}

	private void OnFrontEndCollide()
	{
		if (Beam.owner.HasState(TacticalObject.State.Destroyed))
			return;

		damageResult = (Projectile.ImpactDamageResult);

		// Beams don't need to detect collision in the frontend since we know from backend that it will hit
		// all we need to to is show the collision effect
		if (backendShowFX)
		{
			// Casts along the beam direction from origin to end; a miss still places the effect at
			// backendEnd.
			RaycastHit hit = this.GetImpactHit(backendEnd, (backendEnd - backendOrig).normalized, true);
			if (!Unity3dExt.IsHit(hit))
			{
				hit.point = (backendEnd);
			}
			frontendImpactHit = hit;
			DoImpactEffect(frontendImpactHit.Value);
			// Cleared so the impact effects play once for each time the flag is raised.
			backendShowFX = false;
		}
	}

	public override void OnWarmUp()
	{
		if (Projectile.warmupTime > 0 && Projectile.weapon.IsHeavyMount())
		{
			warmupEffect = WeaponEffectsManager.Get().CreateEffect(this, this, "warmupEffectHM", (this.TacticalObjectPosition));
		}
		else if (Projectile.warmupTime > 0)
		{
			warmupEffect = WeaponEffectsManager.Get().CreateEffect(this, this, "warmupEffect", (this.TacticalObjectPosition));
		}
	}

	public override void OnFired()
	{
		WeaponEffectStep effFlash = null;
		WeaponEffectStep effTravel = null;
		// Heavy-mount names are tried first; whichever comes back null falls back to the standard
		// effect name.
		if (Projectile.weapon.IsHeavyMount())
		{
			 effFlash = WeaponEffectsManager.Get().CreateEffect(this, this, "flashEffectHM", (this.TacticalObjectPosition));
			 effTravel = WeaponEffectsManager.Get().CreateEffect(this, this, "travelingEffectHM");
		}
		
		if (effFlash == null)
			effFlash = WeaponEffectsManager.Get().CreateEffect(this, this, "flashEffect", (this.TacticalObjectPosition));
		if (effTravel == null)
			effTravel = WeaponEffectsManager.Get().CreateEffect(this, this, "travelingEffect");

		this.flashEffect = effFlash;
		this.travelingEffect = effTravel;

		WeaponEffectsManager.Get().CreateEffect(this, this, "flashEffectConstant", this.TacticalObjectPosition);

		//We need a new instance of the material here
		this.line = travelingEffect.GetComponent<LineRenderer>();
		// The fade writes colors into this material, so a shared one would fade every beam using
		// it.
		this.line.material = new Material(travelingEffect.originalMaterial);

		origin = backendOrig;
		// The line starts at zero length, and OnUpdate extends it.
		end = backendOrig;

		RefreshLinePos();
	}

	private void RefreshLinePos()
	{
		line.SetPosition(0, origin);
		line.SetPosition(1, end);
	}

	private void DoImpactEffect(RaycastHit hit)
	{
		if (ImpactedObjectVisual == null)
			return;


		if (damageResult != null)
		{
			SingletonMono<DamageFeedback>.Get().CreateDamageText(damageResult, this.TargetObjectVisual);
		}

		Quaternion rot = Quaternion.identity;
		// A zero normal cannot define a look rotation, so identity is kept.
		if (hit.normal != Vector3.zero)
		{
			rot = Quaternion.LookRotation(hit.normal);
		}

		if (damageResult.shieldHit)
		{
			ImpactedObjectVisual.OnShieldImpact(this, hit);
			WeaponEffectsManager.Get().CreateEffect(this, ImpactedObjectVisual, "impactEffectDestroy", hit.point, rot);
			WeaponEffectsManager.Get().CreateEffect(this, ImpactedObjectVisual, "impactEffectOnShield", hit.point, rot);
		}
		else
		{
			if (impactEffectOnHull)
			{
				if (Projectile.weapon.IsHeavyMount())
				{
					WeaponEffectsManager.Get().CreateEffect(this, ImpactedObjectVisual, "impactEffectOnHullHM", hit.point, rot);
				}
				else
				{
					WeaponEffectsManager.Get().CreateEffect(this, ImpactedObjectVisual, "impactEffectOnHull", hit.point, rot);
				}
			}
		}

		// Show enveloping fx if applicable
		if (Projectile.weapon.IsEnveloping())
		{
			enveloping = WeaponEffectsManager.Get().CreateEffect(this, ImpactedObjectVisual, "enveloping", hit.point, rot);
		}

		WeaponEffectsManager.Get().CreateEffect(this, ImpactedObjectVisual, "flashEffectConstant", hit.point, rot);
		ImpactedObjectVisual.OnReceiveImpact(this, hit);

		// The target's destruction uses the projectile's normalized facing as its direction.
		if (damageResult.targetDestroyed) {
			ImpactedObjectVisual.OnDestroyed (Utils.Vec3ToVector3 (Projectile.rotation.Direction ().Normal ()), false);
		}
	}
}
