/*
 * Pooled visual step of a weapon effect. Init caches trails, particle systems, an optional
 * MaterialFade and the original scale and material, then parks the object. Reuse attaches it to an
 * owner and turns every part on. Update ends the step after timeToLive for ordinary owners; for
 * projectile owners it ends once the projectile's front has impacted, through a PreReset that
 * stops emission, a wait of timeToLive, and a Reset that hides everything and hands the step back
 * to WeaponEffectsManager. AutoDestroy takes the step out of this cycle and destroys it after
 * timeToLive.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Collections;
using System;
using Backend.Fleets;

public class WeaponEffectStep : MonoBehaviour
{
	public float timeToLive = 3;
	public string soundKey;

	[NonSerialized]
	public string effectClass;
	[NonSerialized]
	public string effectName;

    [NonSerialized]
    public Vector3 scale;

	[NonSerialized]
	public Material originalMaterial;

	TacticalObjectVisual owner;
	bool recycle = false;

	MaterialFade materialFade;
	float timer = 0;

	/// <summary>
	/// recycle marks a pending delayed recycle, and recycling is true between PreReset and Reset;
	/// ResetInmediate does nothing while either one is set.
	/// </summary>
	bool autoDestroy;
	bool recycling;

	public class TrailInfo
	{
		public TrailRenderer trail;
		public float time;
		public Material originalMaterial;
	}

	List<TrailInfo> trails = new List<TrailInfo>();
	List<ParticleSystem> particleSystems = new List<ParticleSystem>();
	public List<ParticleSystem> ParticleSystems { get { return particleSystems; } }
	public List<TrailInfo> Trails { get { return trails; } }

	public void Init()
	{
        // Records each trail's time so Reset can restore it after use changed it.
        UnityEngine.TrailRenderer[] allTrails = GetComponentsInChildren<TrailRenderer>();
		for (int i = 0; i < allTrails.Length; ++i)
		{
			TrailInfo info = new TrailInfo();
			info.trail = allTrails[i];
			info.time = info.trail.time;
			info.originalMaterial = info.trail.sharedMaterial;
			
			trails.Add(info);
		}

		// if our scale is manually set on the editor we dont want to inherit shipVisual scale, we want our own
		scale = transform.localScale;

		particleSystems.AddRange(GetComponentsInChildren<ParticleSystem>());

		materialFade = GetComponent<MaterialFade>();

		if (GetComponent<Renderer>() != null)
		{
			originalMaterial = GetComponent<Renderer>().sharedMaterial;
		}

		// Ends with the step hidden and reported to the manager as recycled, so a fresh step sits
		// unused until Reuse.
		ResetInmediate();
	}

	// Update is called once per frame
	void Update()
	{
		if (autoDestroy)
		{
			return;
		}

		if (recycle)
		{
			// DoRecycle runs PreReset right away, which clears recycle and owner, so only one
			// coroutine starts per recycle.
			StartCoroutine(DoRecycle());
		}

		if (owner != null)
		{
			// Counts only while the step is owned. Projectile owners ignore timeToLive here and
			// end on impact instead.
			timer += Time.deltaTime;
			if (owner is TacticalProjectileVisual)
			{
				if ((owner as TacticalProjectileVisual).FrontedImpacted)
				{
					recycle = true;
				}
			}
			else if (timer >= timeToLive)
			{
				ResetInmediate();
			}
		}
	}

    /// <summary>
    /// Returns the step to the pool at once, running both phases with no wait.
    /// </summary>
    public void ResetInmediate()
    {
		if (recycle || recycling)
		{
			return;
		}

		PreReset();
		Reset();
	}

	void PreReset()
	{
		// Includes inactive children, so meshes under inactive parents are disabled as well.
		MeshRenderer[] allMeshes = GetComponentsInChildren<MeshRenderer>(true);
		foreach (MeshRenderer m in allMeshes)
		{
			m.enabled = false;
		}

		for (int i = 0; i < particleSystems.Count; ++i)
		{
			ParticleSystem ps = particleSystems[i];
			ps.Stop();
		}

		if (materialFade != null)
		{
			materialFade.Reset();
			materialFade.SetActive(false);
		}

		owner = null;
		recycle = false;
		timer = 0;
		recycling = true;
	}

	void Reset()
	{
        // Restores the scale captured in Init, undoing any scaling applied while the step was in
        // use.
        transform.localScale = scale;
		
		for (int i = 0; i < trails.Count; ++i)
		{
			TrailInfo ti = trails[i];
			ti.trail.time = ti.time;
			ti.trail.gameObject.SetActive(false);
		}
		
		for (int i = 0; i < particleSystems.Count; ++i)
		{
			ParticleSystem ps = particleSystems[i];
			ps.gameObject.SetActive(false);
		}

		if (materialFade != null)
		{
			materialFade.Reset();
			materialFade.SetActive(false);
		}

		gameObject.SetActive(false);
		
		// Called after the object has been deactivated; recycling is cleared only after this call.
		WeaponEffectsManager.Get().OnEffectRecycled(this);
		
		recycling = false;
	}

	IEnumerator DoRecycle()
	{
		PreReset();

		// Lets trails and particles that were already emitted play out for timeToLive before
		// everything is hidden.
		yield return new WaitForSeconds(timeToLive);

		Reset();
	}

	IEnumerator DoAutoDestroy()
	{
		yield return new WaitForSeconds(timeToLive);
		Destroy(this.gameObject);
	}

	public void AutoDestroy(bool value = true)
	{
		autoDestroy = value;
		if (value)
		{
			StartCoroutine(DoAutoDestroy());
		}
	}

	/// <summary>
	/// Activates the object first, then re-enables meshes, trails and particle systems and restarts
	/// emission, and plays soundKey at this transform when it is set. Setting owner here starts the
	/// timer in Update again from 0.
	/// </summary>
	public void Reuse(TacticalObjectVisual owner)
	{
		this.owner = owner;
		gameObject.SetActive(true);

        MeshRenderer[] allMeshes = gameObject.GetComponentsInChildren<MeshRenderer>(true);
		foreach(MeshRenderer m in allMeshes)
		{
			m.enabled = true;
		}

		for (int i = 0; i < trails.Count; ++i)
		{
			TrailInfo ti = trails[i];
			ti.trail.gameObject.SetActive(true);
		}
		
		for (int i = 0; i < particleSystems.Count; ++i)
		{
			ParticleSystem ps = particleSystems[i];
			ps.gameObject.SetActive(true);
			ps.Play();
		}

		if (materialFade)
		{
			materialFade.SetActive(true);
		}

		if (!string.IsNullOrEmpty(soundKey))
		{
            AudioManager.Ref.Play(soundKey, this.gameObject.transform);
		}
	}
}
