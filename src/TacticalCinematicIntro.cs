/*
 * Plays the battle intro. Initialize saves the camera pose and reads one list of slot transforms
 * per child of sideTransform. AddShip hides each ship and seats it in the next free slot named by
 * its hull's intro slot, or else keeps it aside. ShowShips reveals seated ships with a sound.
 * LateUpdate applies the fading shake started by DoShake; once the animation stops while the
 * tactical view is current, it reveals the rest and hands over to the tactical controller.
 */
using System;
using System.Collections.Generic;
using Backend;
using UnityEngine;
using Random = UnityEngine.Random;

public class TacticalCinematicIntro : MonoBehaviour
{
    public Transform sideTransform;

    private float shakeDuration = 0.0f;          // time the shake should take (in seconds)
    private Vector2 shakeStrength = Vector2.zero; // amount by which the camera will shake
    private Vector2 shakeFreq = Vector2.one;      // how fast the camera will shake
    private Vector3 shakeStrengthRot = Vector3.zero;
    private Vector3 shakeFreqRot = Vector3.zero;
    private Vector3 shakeOffset = Vector3.zero;  // random shake offset
    private float shakeTime = 0.0f;              // current shake time.
    private Vector3 camOrigPos = Vector3.zero;   // original camera position
    private Quaternion camOrigRot = Quaternion.identity; // original camera rotation
    private Camera cam;

    public float mainScale = 1.0f;
    public float shipsScale = 1.0f;
    public bool showShipTrails = true;

    public string introSoundKey = string.Empty;

    private bool isAttacker;

    /// <summary>
    /// Ships seated in a slot, revealed by ShowShips; ships without a slot only go under the
    /// container and wait for ShowRemainingShips.
    /// </summary>
    List<TacticalShipVisual> addedShips = new List<TacticalShipVisual>();
    List<TacticalShipVisual> remainingShips = new List<TacticalShipVisual>();

    /// <summary>
    /// For each child name of the container, maxShips holds the slot transforms and currentShips
    /// the ships seated so far; the slot list's count caps how many ships that name takes.
    /// </summary>
    public class Side
    {
        public Transform container;
        public Dictionary<string, List<TacticalShipVisual>> currentShips = new Dictionary<string, List<TacticalShipVisual>>();
        public Dictionary<string, List<Transform>> maxShips = new Dictionary<string, List<Transform>>();
    }
    Side side = new Side();

    /// <summary>
    /// Each call picks new random phases so shakes differ, and restarts the fade at full strength;
    /// the rotation arguments are Vector2, so the z rotation strength and frequency become zero.
    /// </summary>
    public void DoShake(float shakeDuration, Vector2 shakeStrength, Vector2 shakeFreq, Vector2 shakeStrengthRot, Vector2 shakeFreqRot)
    {
        shakeOffset = new Vector3(Random.value * Mathf.PI * 2, Random.value * Mathf.PI * 2, Random.value * Mathf.PI * 2);

        this.shakeDuration = shakeDuration;
        this.shakeStrength = shakeStrength;
        this.shakeFreq = shakeFreq;
        this.shakeStrengthRot = shakeStrengthRot;
        this.shakeFreqRot = shakeFreqRot;
        this.shakeTime = shakeDuration;
    }

    public void Initialize(bool isAttacker)
    {
        this.cam = GetComponentInChildren<Camera>();
        // LateUpdate rebuilds the pose from these every frame, so shake never drifts the camera.
        camOrigPos = this.cam.transform.localPosition;
        camOrigRot = this.cam.transform.localRotation;

        this.side.container = sideTransform;
        this.isAttacker = isAttacker;
        foreach (Transform child in this.side.container)
        {
            // Names are lowercased here, but AddShip looks up the hull's intro slot as is, so only
            // lowercase slot values match; a repeated child name replaces the earlier list.
            string name = child.gameObject.name.ToLower();
            List<Transform> lst = new List<Transform>();
            foreach (Transform childChild in child)
                lst.Add(childChild);
            this.side.maxShips[name] = lst;
            this.side.currentShips[name] = new List<TacticalShipVisual>();
        }
    }

    public void ShowShips()
    {
        foreach(TacticalShipVisual sv in addedShips)
        {
            SpawnShip(sv);
        }
    }

    public void ShowRemainingShips()
    {
        foreach (TacticalShipVisual sv in remainingShips)
        {
            SpawnShip(sv, false);
        }
    }

    public void AddShip(TacticalShipVisual sv)
    {
        this.HideShip(sv);

        string type = sv.Ship.baseShip.blueprint.hull.introSlot;

        // is no usefull hull
        if (type == null) 
        {
            this.remainingShips.Add(sv);
            sv.transform.parent = side.container;
            return;
        }
        else if (this.side.maxShips.ContainsKey(type) == false)
        {
            this.remainingShips.Add(sv);
            sv.transform.parent = side.container;
            return;
        }
        else if (this.side.currentShips[type].Count >= this.side.maxShips[type].Count)
        {
            this.remainingShips.Add(sv);
            sv.transform.parent = this.side.container;
            return;
        }
        else
        {
            // The count of seated ships is the next free index: with two slots, the first ship
            // takes slot 0, the second slot 1, and the third falls to the branch above.
            int i = this.side.currentShips[type].Count;
            sv.transform.parent = this.side.maxShips[type][i];
            sv.transform.localPosition = Vector3.zero;
            sv.transform.localRotation = Quaternion.identity;
            // Divides out the main scale, e.g. shipsScale 2 and mainScale 4 give 0.5.
            sv.transform.localScale = Vector3.one * shipsScale / mainScale;
            this.side.currentShips[type].Add(sv);
            this.addedShips.Add(sv);
        }
    }

    void LateUpdate()
    {
        Vector3 offset = Vector3.zero;
        Quaternion rot = Quaternion.identity;
        if(shakeTime>0)
        {
            shakeTime -= Time.deltaTime;
            // t falls from 1 to 0 over the shake, fading every wave linearly; DoShake with zero
            // duration leaves shakeTime at 0, so this division is never reached.
            float t = shakeTime / shakeDuration;

            offset = cam.transform.rotation * Vector3.left * shakeStrength.x * Mathf.Sin(shakeFreq.x * Time.time + shakeOffset.x) * t;
            offset += cam.transform.rotation * Vector3.up * shakeStrength.y * Mathf.Sin(shakeFreq.y * Time.time + shakeOffset.y) * t;

            Vector3 angs = Vector3.zero;
            // Rotation waves double the random phases so they do not line up with the position
            // waves.
            angs.x = shakeStrengthRot.x * Mathf.Sin(shakeFreqRot.x * Time.time + shakeOffset.x * 2) * t;
            angs.y = shakeStrengthRot.y * Mathf.Sin(shakeFreqRot.y * Time.time + shakeOffset.y * 2) * t;
            angs.z = shakeStrengthRot.z * Mathf.Sin(shakeFreqRot.z * Time.time + shakeOffset.z * 2) * t;
            rot = Quaternion.Euler(angs.x, angs.y, angs.z);
        }
        cam.transform.localPosition = camOrigPos + offset;
        cam.transform.localRotation = camOrigRot * rot;

        // finish the intro when the animation is done.
        if (GetComponentInChildren<Animation>().isPlaying == false && GameStage.Ref.CurrentStage is StageTacticalView)
        {
            AudioManager.Ref.StopChannel("TacticalIntro", false);
            ShowRemainingShips();

            GameStage.Ref.GetStage<StageTacticalView>().tacticalController.OnIntroPlayNextTake();
            gameObject.SetActive(false);
        }
    }

    public void HideShip(TacticalShipVisual sv)
    {
        sv.SetTrails(false);
        sv.rendererContainer.SetActive(false);
        sv.enabled = false;
        sv.GetComponent<TacticalObjectVisualPos>().enabled = false;
        if(sv.enginesEffectOff != null)
        {
            sv.enginesEffectOff.SetActive(false);
        }
        sv.SetActive(false);
    }

    private void SpawnShip(TacticalShipVisual sv, bool playSound = true)
    {
        sv.SetActive(true);
        sv.GetComponent<TacticalShipVisual>().rendererContainer.SetActive(true);
        sv.SetTrails(this.showShipTrails);
        if(sv.enginesEffectOff != null)
        {
            sv.enginesEffectOff.SetActive(true);
        }

        if (playSound)
        {
            // The hull key with its prefix removed goes to the sound call, e.g. hull_frigate
            // becomes frigate.
            AudioManager.Ref.Play("TSND_INTRO", sv, false, sv.Ship.blueprint.hull.key.Replace("hull_", string.Empty));
        }
    }
}
