/*
 * Shows a tactical minefield. On initialize it spawns mine models from a prefab at the configured
 * positions and attaches TacticalObjectVisualPos to follow the backend position. It hides itself
 * from non-owners unless mine debugging is on. Update watches the backend mine's activated flag
 * and fires OnActivated once. OnActivated reveals the field, plays a sound, spawns an activation
 * effect on each mine and schedules per-mine explosions by coroutine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Backend;
using Backend.Core;
using GameCore;
using UnityEngine.Rendering;
using Backend.Tactical;
using Backend.Fleets;

public class TacticalMineVisual : TacticalObjectVisual
{
    /// <summary>
    /// With randomSpread, at most mineCount mines spawn, each jittered. Without it, one unjittered
    /// mine spawns per position and mineCount is ignored.
    /// </summary>
    public bool randomSpread = true;
    public int mineCount = 5;
    /// <summary>
    /// Used only for the selection gizmo; spawning uses minePositions.
    /// </summary>
    public float spawnRadius = 3f;
    public float spawnPosRnd = 0.5f;
    public AutoDestroy mineActivatedEffect;
    public AutoDestroy mineExplosionEffect;
    public float mineExplosionDelay;
    public GameCore.Utils.Vec2 mineExplosionDelayRnd;

    public GameObject minePrefabs;
    public Transform[] minePositions;

    /// <summary>
    /// Local copy of the backend flag, so OnActivated runs once, on the false-to-true transition.
    /// </summary>
    private bool activated = false;

    List<GameObject> mines;

    public TacticalMine Mine
    {
        get { return tacticalObj as TacticalMine; }
    }

    public override void Initialize(TacticalObject nebulae)
    {
        base.Initialize(nebulae);
        mines = new List<GameObject>();
        TacticalObjectVisualPos pos = gameObject.AddComponent<TacticalObjectVisualPos>();
        pos.Init(this);

        SpawnSpaceMines();

        // Non-owners see nothing unless Battlefield.DEBUG_MINES is set.
        if (Mine.Owner.ID != Client.GetLocalPlayerCivilization().ID && !Battlefield.DEBUG_MINES)
        {
            gameObject.SetActive(false);
        }
    }

    public void SpawnSpaceMines()
    {
        if (minePrefabs)
        {
            if (randomSpread)
            {
                // Example: 8 positions and mineCount 5 give five mines at the first five
                // positions, each offset by up to ±spawnPosRnd on every axis.
                int numMines = Mathf.Min(minePositions.Length, mineCount);

                for (int i = 0; i < numMines; i++)
                {
                    Vector3 spawnPos = minePositions[i].position +
                        new Vector3(UnityEngine.Random.Range(-spawnPosRnd, spawnPosRnd), UnityEngine.Random.Range(-spawnPosRnd, spawnPosRnd), UnityEngine.Random.Range(-spawnPosRnd, spawnPosRnd));

                    var mineObj = Instantiate(minePrefabs, spawnPos, minePositions[i].rotation) as GameObject;

                    mineObj.transform.parent = transform;

                    mines.Add(mineObj);

                    // Give them a bit of randomness.
                    if (mineObj.transform.FindChild("MineGlow"))
                    {
                        // A random glow start delay of 0 to 2 seconds keeps the mines from pulsing
                        // in sync.
                        mineObj.transform.FindChild("MineGlow").GetComponent<ParticleSystem>().startDelay = UnityEngine.Random.Range(0f, 2f);
                    }
                }
            }
            else
            {
                foreach (Transform trans in minePositions)
                {
                    var mineObj = Instantiate(minePrefabs, trans.position, trans.rotation) as GameObject;
                    mineObj.transform.parent = transform;

                    mines.Add(mineObj);

                    // Give them a bit of randomness.
                    if (mineObj.transform.FindChild("MineGlow"))
                    {
                        mineObj.transform.FindChild("MineGlow").GetComponent<ParticleSystem>().startDelay = UnityEngine.Random.Range(0f, 2f);
                    }
                }
            }
        }

    }

    public override void Update()
    {
        base.Update();

        if (destroyed)
        {
            return;
        }

        if (Mine.activated && !activated)
        {
            activated = true;
            OnActivated();
        }
    }

    public void OnActivated()
    {
        // The object is activated first because Unity cannot start coroutines on an inactive
        // GameObject.
        gameObject.SetActive(true);

        AudioManager.Ref.Play("TSN_MINE_ACTIVATED");

        if (mineActivatedEffect != null)
        {
            foreach (GameObject mine in mines)
            {
                var ae = UnityEngine.Object.Instantiate(mineActivatedEffect.gameObject);
                ae.transform.position = mine.transform.position;

                // Explosions are scheduled only inside the mineActivatedEffect branch, so both
                // effects must be assigned for them to appear.
                if(mineExplosionEffect != null)
                {
                    StartCoroutine(SpawnExplosion(mine));
                }
            }
        }
    }

    public System.Collections.IEnumerator SpawnExplosion(GameObject m)
    {
        // Waits out the remaining arm time plus a fixed and a random extra. Example: armTime 3,
        // timer 1, delay 0.5 and random 0.2 give 2.7 seconds.
        float delay = Mine.slot.WeaponType.armTime - Mine.timer + mineExplosionDelay + UnityEngine.Random.Range(mineExplosionDelayRnd.x, mineExplosionDelayRnd.y);

        yield return new WaitForSeconds(delay);

        // The model is hidden rather than destroyed, so it stays in the mines list.
        m.SetActive(false);

        AudioManager.Ref.Play("TSN_MINE_INDIVIDUAL_EXPLOSION");

        var go = UnityEngine.Object.Instantiate(mineExplosionEffect.gameObject);
        go.transform.position = m.transform.position;
    }

    public override void OnDestroyed(bool skipEffect = false)
    {
        AudioManager.Ref.Play("TSN_MINE_EXPLOSION");
        base.OnDestroyed(skipEffect);
    }

    /// <summary>
    /// Left empty so that only TacticalObjectVisualPos positions the object.
    /// </summary>
    public override void UpdateTransform()
    {
    }

    public void OnDrawGizmosSelected()
    {
        Gizmos.DrawWireSphere(transform.position, spawnRadius);
    }
}
