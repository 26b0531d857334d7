/*
 * Shows a tactical obstacle, scaled per axis from the backend's final visual scale and positioned
 * by TacticalObjectVisualPos. On destruction it resets the destroy effect to unit scale. When the
 * obstacle struck a ship, it also spawns a hit effect under the weapon effects manager and plays a
 * type-specific explosion sound.
 */
using System;
using UnityEngine;
using Backend;
using GameCore;
using UnityEngine.Rendering;
using Backend.Tactical;

public class TacticalObstacleVisual : TacticalObjectVisual {

    public TacticalObstacle Obstacle
    {
        get { return tacticalObj as TacticalObstacle; }
    }

    public override void Initialize(TacticalObject obstacle)
    {
        base.Initialize(obstacle);
        transform.localScale = new Vector3(Obstacle.finalVisualScale.x, Obstacle.finalVisualScale.y, Obstacle.finalVisualScale.z);

        TacticalObjectVisualPos pos = gameObject.AddComponent<TacticalObjectVisualPos>();
        pos.Init(this);
    }

    public override void Update()
    {
        base.Update();

        if (destroyed)
        {
            return;
        }
    }

    public override void OnDestroyed(bool skipEffect = false)
    {
        base.OnDestroyed(skipEffect);

        if(destroyEffect != null)
        {
            // Reset after the base handling has run; skipped when no effect exists.
            destroyEffect.transform.localScale = Vector3.one;
        }

        if (Obstacle.hitAgainst is TacticalShip)
        {
			var prefab = UnityEngine.Object.Instantiate(AssetManager.Get().Resource<GameObject>("ContentPrefabs/Tactical/Obstacles/Asteroid-hit-ship.prefab"));
			prefab.transform.parent = WeaponEffectsManager.Get().transform;
			prefab.transform.position = transform.position;
            // The sound key is the type key without its prefix plus a suffix, e.g.
            // obstacle_asteroid becomes asteroid_EXPLOSION.
            PlaySound(Obstacle.type.key.Replace("obstacle_",string.Empty) + "_EXPLOSION");
        }
    }
}
