#define FEATURE_GHOST_SHIPS
using UnityEngine;
using System;
using Backend;
using Backend.Tactical;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using ProtoBuf;

/// <summary>
/// Weapon effects manager.
/// </summary>
public class WeaponEffectsManager : MonoBehaviour, IMessageReceiver
{
	private static WeaponEffectsManager self;

	private StageTacticalView stv;

	private Dictionary<string, Dictionary<string, List<WeaponEffectStep>>> effectPool = new Dictionary<string, Dictionary<string, List<WeaponEffectStep>>>();

	private Dictionary<Backend.Fleets.WeaponSlot, WeaponSlotData> weaponSlotData = new Dictionary<Backend.Fleets.WeaponSlot, WeaponSlotData>();

	public static WeaponEffectsManager Get()
	{
		return self;
	}

	private void Awake()
	{
		self = this;
		this.stv = GameStage.Ref.GetStage<StageTacticalView>();
	}

	private void OnEnable()
	{
	}

	private void OnDisable()
	{
		effectPool.Clear();
		weaponSlotData.Clear();
	}

	/// <summary>
	/// Message handler logic.
	/// </summary>
	public void OnMessage(Message message)
	{
	}

	public TacticalObjectVisual CreateProjectile(TacticalProjectile projectile)
	{
		String effectPath =  "/ContentPrefabs/Tactical/WeaponEffects/weaponeffect_" + projectile.WeaponType.model + ".prefab";
		if (projectile.weapon.IsPointDefense() && ! projectile.weapon.module.isSpecialPointDefense) {
			effectPath =  "/ContentPrefabs/Tactical/WeaponEffects/weaponeffect_" + projectile.WeaponType.model + "_point_defense.prefab";
		}
		GameObject go = AssetManager.Get().Resource<GameObject>(effectPath, true);

		if (go == null) {
			Debug.LogWarning ("Weapon effect " + effectPath + " not found. Using /ContentPrefabs/Tactical/WeaponEffects/weaponeffect_" + projectile.WeaponType.model + ".prefab");
			go = AssetManager.Get().Resource<GameObject>("/ContentPrefabs/Tactical/WeaponEffects/weaponeffect_" + projectile.WeaponType.model + ".prefab", true);

		}
			TacticalProjectileVisual v = Unity3dExt.InstantiateChild<TacticalProjectileVisual>(
			this, go, this.transform.position, Quaternion.identity);

		if (v == null) {
			Debug.LogError (go.name + " Does not have a TacticalProjectileVisual component");
		}

		v.Initialize(projectile);

		return v;
	}

	/// <summary>
	/// Creates the effect pool.
	/// </summary>
	/// <param name="battlefield">Battle setup and state.</param>
	public void CreateEffectPool(Battlefield battlefield)
	{
		List<TacticalShip> ships = new List<TacticalShip>(battlefield.ships[0]);
		ships.AddRange(battlefield.ships[1]);

		Dictionary<string, int> uniqueWeapons = new Dictionary<string, int>();
		string effectPath;

		Dictionary<int, int> createdShips = new Dictionary<int, int>();
		int maxUniqueShips = 30;

		for (int i = 0; i < ships.Count; i++)
		{
			TacticalShip ship = ships[i];

			int shipCount = 0;
			createdShips.TryGetValue(ship.blueprint.ID, out shipCount);
			shipCount++;
			if (shipCount > maxUniqueShips)
			{
				continue;
			}
			createdShips[ship.blueprint.ID] = shipCount;
			for (int j = 0; j < ship.weapons.Count; j++)
			{
				var ws = ship.weapons[j];
				if (ws.WeaponType.className.Equals("TacticalFighter"))
				{
					Backend.Fleets.ShipBlueprint  hangarShip= ship.owner.availableBaseBlueprints.Find(bp=> !bp.IsObsolete() && bp.hull.fighterSquadron == ws.WeaponType.GetFighterType());
					for (int k = 0; k < hangarShip.weapons.Count; k++) {
						Backend.Fleets.WeaponSlot fighterWeapon = hangarShip.weapons[k];
						int fighterEffectCount = fighterWeapon.count*4;

						effectPath =  "/ContentPrefabs/Tactical/WeaponEffects/weaponeffect_" + fighterWeapon.WeaponType.model;
						if (fighterWeapon.IsPointDefense() && ! ws.Module.isSpecialPointDefense) {
							effectPath =  "/ContentPrefabs/Tactical/WeaponEffects/weaponeffect_" + fighterWeapon.WeaponType.model + "_point_defense";
						}

						if (!uniqueWeapons.ContainsKey(effectPath))
						{
							uniqueWeapons.Add(effectPath, 0);
						}

						uniqueWeapons[effectPath] += fighterEffectCount;
					}
					continue;
				}
				if (ws.WeaponType.onUseFunc != null)
					continue;

				effectPath =  "/ContentPrefabs/Tactical/WeaponEffects/weaponeffect_" + ws.WeaponType.model;
				if (ws.IsPointDefense() && ! ws.Module.isSpecialPointDefense) {
					effectPath =  "/ContentPrefabs/Tactical/WeaponEffects/weaponeffect_" + ws.WeaponType.model + "_point_defense";
				}

				if (!uniqueWeapons.ContainsKey(effectPath))
				{
					uniqueWeapons.Add(effectPath, 0);
				}

				uniqueWeapons[effectPath] += 2; // x2 because it fires two streams of bullets

			}
		}

		foreach (string effect in uniqueWeapons.Keys)
		{
			GameObject rsrc = AssetManager.Get().Resource<GameObject>(effect + ".prefab", true);

			if (rsrc == null) {
				continue;
			}

			TacticalProjectileVisual tpv = rsrc.GetComponent<TacticalProjectileVisual>();

			if (tpv == null)
			{
				Debug.LogWarning("Projectile " + effect + " doesn't have a TacticalProjectileVisual component!");
				continue;
			}

			System.Type type = tpv.GetType();
			string effectClass = effect.Substring(effect.IndexOf("weaponeffect_"));
			int maxEffects = uniqueWeapons[effect]*3;//x3 to have 1 in pool 2 in world
			List<FieldInfo> fields = new List<FieldInfo>(type.GetFields(BindingFlags.Instance | BindingFlags.Public).Where(f => f.FieldType == typeof(WeaponEffectStep)));

			for (int j = 0; j < fields.Count; j++) {
				FieldInfo field = fields[j];
				for (int i = 0; i < maxEffects; i++)
				{
					AddEffect(effectClass, (WeaponEffectStep)field.GetValue(tpv), field.Name);
				}
			}

		}

	}

	public void Clear()
	{
		foreach (Transform child in transform)
		{
			if (child != null)
				Destroy(child.gameObject);
		}

		foreach (string effectClass in effectPool.Keys)
		{
			foreach(string effectName in effectPool[effectClass].Keys)
			{
				List<WeaponEffectStep> effects = effectPool[effectClass][effectName];
				foreach (WeaponEffectStep effect in effects)
				{
					if (effect != null)
						Destroy(effect.gameObject);
				}
			}
		}
		effectPool.Clear();
		weaponSlotData.Clear();

	}

	private WeaponEffectStep SearchEffect(TacticalObjectVisual trigger, string effectClass, string effectName)
	{
		System.Type type = trigger.GetType();

		FieldInfo fieldInfo = type.GetField(effectName, BindingFlags.Instance | BindingFlags.Public);
		var o = fieldInfo.GetValue(trigger);
		WeaponEffectStep effect = o is GameObject ? ((GameObject)o).GetComponent<WeaponEffectStep>() : o as WeaponEffectStep;
		
		if (effect == null)
			return null;

		return AddEffect(effectClass, effect, effectName);
	}

	private WeaponEffectStep AddEffect(string effectClass, WeaponEffectStep effect, string effectName)
	{
		if (effect == null)
			return null;
		GameObject go = Instantiate(effect.gameObject);
		go.transform.parent = self.transform;

		// Make sure this key exists in the effectPool Dictionary 
		if (!effectPool.ContainsKey(effectClass))
		{
			effectPool.Add(effectClass, new Dictionary<string, List<WeaponEffectStep>>());
		}

		if (!effectPool[effectClass].ContainsKey(effectName))
		{
			effectPool[effectClass].Add(effectName, new List<WeaponEffectStep>());
		}

		WeaponEffectStep newEffect = go.GetComponent<WeaponEffectStep>();
		newEffect.effectClass = effectClass;
		newEffect.effectName = effectName;
		newEffect.Init();

		return newEffect;
	}

	private WeaponEffectStep PickEffect(TacticalProjectileVisual trigger, TacticalObjectVisual target, string effectName)
	{
		// Get the weapon effect class

		string effectClass = "general";
		if (trigger != null)
		{
			effectClass = "weaponeffect_" + trigger.Projectile.weapon.WeaponType.model;
			if (trigger.Projectile.weapon.IsPointDefense () && !trigger.Projectile.weapon.module.isSpecialPointDefense) {
				effectClass += "_point_defense";
			}
		}

		// Get the last one in the Pool that matches this weapon and effect name (effectRenderer, effectCollider)

		WeaponEffectStep effect = null;

		if (!effectPool.ContainsKey(effectClass) || !effectPool[effectClass].ContainsKey(effectName))
		{
			effect = SearchEffect(((trigger!=null) ? trigger : target), effectClass, effectName);

			if (effect == null)
				return null;
		}
		else
		{
			effect = effectPool[effectClass][effectName].LastOrDefault();
		}

		if (effect == null)
		{
			effect = SearchEffect(((trigger!=null) ? trigger : target), effectClass, effectName);

			if (effect == null)
				return null;
		}

		// Remove it from the list of available effects
		var effList = effectPool[effectClass][effectName];
		effList.RemoveAt(effList.Count - 1);

		effect.Reuse(target);

		return effect;


	}

	/// <summary>
	/// This method is used for stationary particle effects that are not necessarily bullets, rockets, nor beams
	/// (e.g. Explosions, Flashes, Lube Splashes, etc...)
	/// </summary>
	/// <returns>The effect.</returns>
	/// <param name="target">Target.</param>
	/// <param name="effectName">Effect name.</param>
	/// <param name="pos">Position.</param>
	/// <param name="rot">Rotation.</param>
	public WeaponEffectStep CreateEffect(TacticalObjectVisual target, string effectName, Vector3? pos=null, Quaternion? rot=null)
	{
		return CreateEffect (null, target, effectName, pos, rot);
	}

	#if FEATURE_GHOST_SHIPS || FEATURE_LOD_CONTROL

	public bool ShouldShowEffect(UnityEngine.Vector3 pos)
	{
		if (!ShouldShowEffect())
		{
			return false;
		}
		return Utils.IsVisibleOnCamera(pos,stv.tacticalCamera);
	}

	public bool ShouldShowEffect()
	{
		return stv.tacticalController.tacticalCamera.zoom < stv.tacticalController.tacticalCamera.abstractZoom;
	}

	#endif

	public WeaponEffectStep CreateEffect(TacticalProjectileVisual trigger, TacticalObjectVisual target, string effectName, Vector3? pos=null, Quaternion? rot=null)
	{
		//In world effects are ones that dont parent and move go in the world space created from;
		//these need to be scaled because they will not be evaluated by the scaling focibly.
		bool world = false;
		switch(effectName[0])
		{
			case 'w':
			case 'f':
			case 'i':
			case 's':
				world = true;
				break;
		}

		#if FEATURE_GHOST_SHIPS || FEATURE_LOD_CONTROL
		// Save on instantiation of these effects when too small on screen
		if (world)
		{
			// With no explicit surface position, it's an effect created from a projectile trigger
			// Other effects that can be discarded don't have a trigger, likely used as ground effects too
			// a flash, a weld, an enveloping ship, a splinters from map, these have explicit position to render
			if (!pos.HasValue && !ShouldShowEffect())
			{
				return null;
			}

			if (pos.HasValue && !ShouldShowEffect(pos.Value))
			{
				return null;
			}
		}
		#endif
		WeaponEffectStep effect = PickEffect(trigger, target, effectName);
		if (effect == null)
			return null;

		if (pos.HasValue)
			effect.transform.position = pos.Value;

		if (rot.HasValue)
			effect.transform.rotation = rot.Value;

		effect.transform.parent = target.transform;
		effect.transform.localScale = Utils.DivideVector3(effect.scale, target.transform.lossyScale);

		return effect;
	}

	public void OnEffectRecycled(WeaponEffectStep effect)
	{

		if (string.IsNullOrEmpty(effect.effectClass) || string.IsNullOrEmpty(effect.effectName))
		{
			return;
		}

		effect.gameObject.transform.parent = self.transform;
		effectPool[effect.effectClass][effect.effectName].Add(effect);

	}

	public void OnProjectileCreated(TacticalProjectileVisual visualProjectile, out bool visible)
	{
		WeaponSlotData wsd;
		visible = false;
		if (!weaponSlotData.TryGetValue(visualProjectile.Projectile.weapon, out wsd))
		{
			wsd = new WeaponSlotData(visualProjectile.Projectile.weapon);
			weaponSlotData.Add(visualProjectile.Projectile.weapon, wsd);
		}
		wsd.launchRate += wsd.sumRate;
		if (wsd.launchRate >= 1.0f)
		{
			visible = true;
			wsd.launchRate-=1.0f;
		}
	}

	/// <summary>
	/// Update this instance.
	/// </summary>
	void Update()
	{
	}

	private class WeaponSlotData
	{
		private const float minCount = 5;
		private const float scaleFactor = 1.5f;
		private float skipRate;
		public float sumRate;
		public float launchRate;

		public WeaponSlotData(Backend.Fleets.WeaponSlot ws)
		{
			this.skipRate = (float)Math.Ceiling(Math.Pow(ws.count + minCount, 2.0f/scaleFactor));
			this.sumRate = ws.count/this.skipRate;
			this.launchRate = 1.0f - sumRate;
		}
	}

	/*
	 * Static Wrappers
	 */
	public static WeaponEffectStep CreateEffectWorld(TacticalObjectVisual target, WeaponEffectStep  effect, Vector3? pos=null, Quaternion? rot=null)
	{
		if (effect == null)
			return null;

		WeaponEffectStep e = Unity3dExt.InstantiateChild<WeaponEffectStep>(target, effect, pos, rot);

		e.transform.parent = Get().transform;
		e.transform.localScale = Utils.MultiplyVector3(effect.transform.localScale, target.GetScale());

		return e;
	}

	public static WeaponEffectStep CreateEffectLocal(TacticalObjectVisual target, WeaponEffectStep  effect)
	{
		if (effect == null)
			return null;

		WeaponEffectStep e = Unity3dExt.InstantiateChild<WeaponEffectStep>(target, effect, null, null);

		e.transform.localScale = Utils.MultiplyVector3(effect.transform.localScale, target.GetScale());

		return e;
	}
}
