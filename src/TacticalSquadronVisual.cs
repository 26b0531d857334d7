/*
 * Visual container for one tactical squadron. It keeps the list of ship visuals, places each ship
 * at its simulation position, and computes two rectangles on the XZ plane from the ships' hull
 * bounds. AddShip and RemoveShip keep the list and each ship's ownerSquadronVisual in step, and
 * every add or move ends in RealocateShips, which recomputes the rectangles. The padded rect is
 * returned by GetSquadronRect and sizes the join effect, while the unpadded rectAbs centers it.
 * Removing the last ship schedules the object's destruction after that ship's fade-out.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using System.Collections;
using Backend.Tactical;
using GameCore.Utils;

public class TacticalSquadronVisual : MonoBehaviour
{
	public bool invalidated = false;

	public List<TacticalShipVisual> shipVisuals = new List<TacticalShipVisual>();

	StageTacticalView stv;
	Backend.Tactical.TacticalSquadron tacticalSquadron;
	public Backend.Tactical.TacticalSquadron TacticalSquadron { get { return this.tacticalSquadron; } }

	bool selected = false;
	bool hovered = false;

	public float rectScaleValueAbs = 1f;
	public float rectScaleValueRel = 1f;
	/// <summary>
	/// Both rects use x for world X and y for world Z. rect is rectAbs grown by rectScaleValueAbs
	/// on every side and then multiplied by rectScaleValueRel about the world origin.
	/// </summary>
	Rect rect;
	Rect rectAbs;

	GameObject joinEffect;

	public bool Hovered
	{
		set { this.hovered = value; }
		get { return this.hovered; }
	}

	public bool Selected
	{
		set { this.selected = value; }
		get { return this.selected; }
	}

	public virtual void Initialize(Backend.Tactical.TacticalSquadron tacticalSquadron)
	{
		this.stv = GameStage.Ref.GetStage<StageTacticalView>();
		this.tacticalSquadron = tacticalSquadron;

		hovered = false;
		selected = false;

		// Replaces Unity's "(Clone)" suffix with the squadron ID; for example "Squadron(Clone)"
		// becomes "Squadron_7".
		this.name = this.name.Replace("(Clone)", "_" + tacticalSquadron.ID);
	}

	/// <summary>
	/// Moves the squadron object, then snaps every ship back to its own simulation position, so the
	/// ships do not follow the offset.
	/// </summary>
	public void SetPosition(Vector3 pos)
	{
		this.gameObject.transform.position = pos;

		foreach (TacticalShipVisual shipVisual in shipVisuals)
		{
			TacticalShip ship = shipVisual.TacticalObject as TacticalShip;
			if (ship == this.tacticalSquadron.leadShip)
			{
				break;
			}
		}

		RealocateShips();
	}

	public void SetJoinable(bool value = true)
	{
		if (this.joinEffect != null)
		{
			Destroy(this.joinEffect);
			this.joinEffect = null;
		}

		if (value)
		{
			// Centred on the unpadded rect at height 0 and scaled uniformly by the padded width.
			// Parenting happens after placement, so the world position is kept.
			this.joinEffect = Instantiate(stv.tacticalSettings.squadronJoinEffect);
			joinEffect.transform.position = new Vector3(rectAbs.center.x, 0, rectAbs.center.y);
			joinEffect.transform.localScale = new Vector3(rect.width, rect.width, rect.width);
			joinEffect.transform.parent = this.transform;
		}
	}

	public void DoJoinFeedback(bool value = true)
	{
		if (joinEffect == null)
		{
			return;
		}

		Renderer r = joinEffect.GetComponent<Renderer>();
		// Accessing r.material gives this renderer its own material instance, so the tint does not
		// change other join effects.
		r.material.SetColor("_TintColor", value ? stv.tacticalSettings.squadronJoinYes : stv.tacticalSettings.squadronJoinNo);
	}

	public void AddShip(int shipID)
	{
		// A ship ID already in the list is ignored.
		if (shipVisuals.Find(s => s.Ship.ID == shipID) != null)
			return;

		TacticalShipVisual tsv = stv.tacticalObjectVisuals[shipID] as TacticalShipVisual;
		TacticalShip ts = tsv.TacticalObject as TacticalShip;

		shipVisuals.Add(tsv);
		tsv.ownerSquadronVisual = this;

		if (selected)
		{
			tsv.Selected = true;
		}

		// When the lead ship joins, its simulation position is set to the squadron object's
		// position, so the squadron placement drives the lead ship.
		if (ts == this.tacticalSquadron.leadShip)
		{
			ts.position = Utils.Vector3ToVec3(this.gameObject.transform.position);
		}

		RealocateShips();
	}

	public void RemoveShip(int shipID)
	{
		if (shipVisuals.Find(s => s.Ship.ID == shipID) == null)
			return;

		TacticalShipVisual tsv = stv.tacticalObjectVisuals[shipID] as TacticalShipVisual;

		if (selected)
		{
			tsv.Selected = false;
		}

		shipVisuals.Remove(tsv);
		tsv.ownerSquadronVisual = null;

		if (shipVisuals.Count == 0)
		{
			// Waits for the last ship's destroy time plus its fade time plus 0.2 s before
			// destroying the squadron; for example 1 + 0.5 gives 1.7 s.
			StartCoroutine(Destroy(tsv.destroyTime + tsv.destroyAlphaTime + 0.2f));
		}
	}

	IEnumerator Destroy(float time)
	{
		yield return new WaitForSeconds(time);
		Destroy(this.gameObject);
	}

	/// <summary>
	/// For example, one ship at x = 10 with a hull width of 4 gives rectAbs from 8 to 12. With abs
	/// 1 and rel 1 the padded rect spans 7 to 13, and with rel 2 it spans 14 to 26.
	/// </summary>
	public void RealocateShips()
	{
		foreach(TacticalShipVisual shipVis in shipVisuals)
		{
			TacticalShip ship = shipVis.TacticalObject as TacticalShip;

			shipVis.transform.position = Utils.Vec3ToVector3(ship.position);
			shipVis.originalParent = this.gameObject.transform;
		}

		float minDummyX = float.MaxValue;
		float minDummyZ = float.MaxValue;

		float maxDummyX = float.MinValue;
		float maxDummyZ = float.MinValue;

		foreach(TacticalShipVisual shipVis in shipVisuals)
		{
			float minX = shipVis.gameObject.transform.position.x - shipVis.hullBounds.size.x / 2f;
			float minZ = shipVis.gameObject.transform.position.z - shipVis.hullBounds.size.z / 2f;

			float maxX = minX + shipVis.hullBounds.size.x;
			float maxZ = minZ + shipVis.hullBounds.size.z;

			if (minX < minDummyX) minDummyX = minX;
			if (minZ < minDummyZ) minDummyZ = minZ;

			if (maxX > maxDummyX) maxDummyX = maxX;
			if (maxZ > maxDummyZ) maxDummyZ = maxZ;
		}

		rectAbs = new Rect(minDummyX, minDummyZ, maxDummyX - minDummyX, maxDummyZ - minDummyZ);

		minDummyX -= rectScaleValueAbs;
		minDummyX *= rectScaleValueRel;

		// Sign squared is always 1, so the max edge always grows by exactly rectScaleValueAbs.
		maxDummyX += rectScaleValueAbs * Mathf.Sign(maxDummyX)*Mathf.Sign(maxDummyX);
		maxDummyX *= rectScaleValueRel;


		minDummyZ -= rectScaleValueAbs;
		minDummyZ *= rectScaleValueRel;

		maxDummyZ += rectScaleValueAbs * Mathf.Sign(maxDummyZ) * Mathf.Sign(maxDummyZ);
		maxDummyZ *= rectScaleValueRel;

		this.rect = new Rect(minDummyX, minDummyZ, maxDummyX - minDummyX, maxDummyZ - minDummyZ);
	}

	public Rect GetSquadronRect()
	{
		return rect;
	}
}
