/*
 * Base class for mouse-driven targeting selectors in the tactical view. The object starts inactive
 * and only updates once Initialize has activated it. Each frame it projects the mouse onto the
 * ground, lets subclasses react in OnUpdate, and destroys itself on a secondary click or when its
 * owner is gone. Destroy always shows the cursor again, which Initialize may have hidden.
 */
using UnityEngine;
using Backend;
using System;
using Backend.Fleets;
using GameCore.Utils;

public class TacticalSelectorVisual : MonoBehaviour
{
	public float baseScale = 10;
	public bool hidesMouse = true;
	
	protected StageTacticalView stv;

	protected TacticalShipVisual owner;
	protected WeaponSlot weaponSlot;

	protected Vec3 mouseWorld;

	bool initialized = false;

	public virtual void Initialize(TacticalShipVisual owner, WeaponSlot weaponSlot = null)
	{
		stv = GameStage.Ref.GetStage<StageTacticalView>();

		this.owner = owner;
		this.weaponSlot  = weaponSlot;

		this.gameObject.SetActive(true);

		initialized = true;

		Cursor.visible = !hidesMouse;
	}

	void Awake()
	{
		this.gameObject.SetActive(false);
	}

	void Update()
	{
		if (!initialized)
		{
            Debug.LogWarning("Trying to update a non intialized selector...");
			return;
		}

		if (owner == null)
		{
			Destroy();
			return;
		}
		
		// Computed before OnUpdate so that subclasses and IsMouseOutOfRange see this frame's
		// point.
		mouseWorld = Utils.Vector3ToVec3(GetMouseWorldPosition());
		
		OnUpdate();
		
		if (GameInput.Get().OnSecondaryClick())
		{
			Destroy();
		}
	}

	protected virtual void OnUpdate()
	{
	}

	public virtual void Destroy()
	{
		Cursor.visible = true;
		UnityEngine.Object.Destroy(this.gameObject);
	}

	/// <summary>
	/// Casts a ray from the main camera through the input position and intersects it with the
	/// ground. The ground sits at the overlay grid height when useHeightValue is set, otherwise at
	/// 0.
	/// </summary>
	public UnityEngine.Vector3 GetMouseWorldPosition()
	{
		Ray mouseRay = Camera.main.ScreenPointToRay(GameInput.Get().GetInputPosition());
		return Utils.GroundIntersect(mouseRay.origin, mouseRay.direction, stv.tacticalOverlay.useHeightValue ? stv.tacticalOverlay.gridHeight : 0f);
	}

	public virtual Vector3 GetPosition()
	{
		return GetMouseWorldPosition();
	}

	/// <summary>
	/// Measures the distance from the mouse point to the lead ship, flattened to y = 0, and
	/// compares it with the slot's weapon range, so it needs a weaponSlot. If there is no owner, it
	/// destroys the selector and reports out of range.
	/// </summary>
	protected bool IsMouseOutOfRange()
	{
		if (owner == null)
		{
			Destroy();
			return true;
		}

		Vec3 leadShip = owner.ownerSquadronVisual.TacticalSquadron.leadShip.position;
		leadShip.y = 0f;

		// Return true if mouse is outside the weapon range
		return (mouseWorld - leadShip).Length() > weaponSlot.WeaponType.weaponRange;
}
}
