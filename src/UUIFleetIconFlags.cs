/*
 * Keeps one flag object per visible fleet icon, placed over the icon's on-screen position, by
 * acting as the Listener of an ABMManager. TryToAdd, TryToRemove and TryToRefresh filter icons and
 * queue them. RefreshPositions flushes the queue, which calls back into the explicit Listener
 * methods to create, move, rescale, show or hide, and destroy flags. flagsByFissID maps each
 * icon's FleetIconID to its flag and is the state those callbacks share. Awake registers the
 * listener, and this has to happen before the first flush.
 */
using System;
using System.Collections.Generic;
using Backend.Civilizations;
using Backend.Settlements;
using Velnoto;
using Velnoto.UI;
using UnityEngine;

public class UUIFleetIconFlags : MonoBehaviour, ABMManager<FleetIconStarSystem2>.Listener
{
	public FleetIconFlags iconFlagPrefab;

	private ABMManager<FleetIconStarSystem2> fleetIconFlags = new ABMManager<FleetIconStarSystem2>();

	private Dictionary<int, FleetIconFlags> flagsByFissID = new Dictionary<int, FleetIconFlags>();

	bool ABMManager<FleetIconStarSystem2>.Listener.IsValid(FleetIconStarSystem2 element)
	{
		// Unity's overloaded bool test and == treat a destroyed object as null, so an icon
		// destroyed after being queued fails here.
		return element && element != null && element.gameObject != null;
	}

	void ABMManager<FleetIconStarSystem2>.Listener.DoAddABMElements(List<FleetIconStarSystem2> elementsToAdd)
	{
		StageGalaxyView stage = GameStage.Ref.GetStage<StageGalaxyView>();
		// Scale is read once per batch from a curve over the camera zoom.
		float scale = stage.galaxyCameraController.planetInfoScaleCurve.Evaluate(stage.galaxyCameraController.zoom);
		foreach (FleetIconStarSystem2 fleetIconStarSystem in elementsToAdd)
		{
			// A second icon with the same FleetIconID only logs an error and gets no flag.
			if (this.flagsByFissID.ContainsKey(fleetIconStarSystem.FleetIconID))
			{
				Reporter.LogError("Trying to add progress bar twice at " + fleetIconStarSystem.ToString());
			}
			else
			{
				GameObject gameObject = UnityEngine.Object.Instantiate<GameObject>(this.iconFlagPrefab.gameObject);
				FleetIconFlags component = gameObject.GetComponent<FleetIconFlags>();
				gameObject.transform.SetParent(base.transform);
				gameObject.name = fleetIconStarSystem.name;
				Vector3 ship2DPos = this.GetShip2DPos(fleetIconStarSystem.transform.position);
				gameObject.transform.localPosition = ship2DPos;
				gameObject.transform.localScale = Vector3.one * scale;
				this.RefreshFleetFlagInfo(fleetIconStarSystem, component);
				this.flagsByFissID.Add(fleetIconStarSystem.FleetIconID, component);
			}
		}
	}

	void ABMManager<FleetIconStarSystem2>.Listener.DoRemoveABMElements(List<FleetIconStarSystem2> elementsToRemove)
	{
		foreach (FleetIconStarSystem2 fleetIconStarSystem in elementsToRemove)
		{
			// Throws KeyNotFoundException if the icon's ID has no entry; the key is removed before
			// the null check, so a flag Unity has already destroyed still leaves the map.
			FleetIconFlags fleetIconFlags = this.flagsByFissID[fleetIconStarSystem.FleetIconID];
			this.flagsByFissID.Remove(fleetIconStarSystem.FleetIconID);
			if (!(fleetIconFlags == null))
			{
				UnityEngine.Object.Destroy(fleetIconFlags.gameObject);
			}
		}
	}

	void ABMManager<FleetIconStarSystem2>.Listener.DoRefreshNotChangedABMElements(List<FleetIconStarSystem2> elementsToRefresh)
	{
		StageGalaxyView stage = GameStage.Ref.GetStage<StageGalaxyView>();
		float scale = stage.galaxyCameraController.planetInfoScaleCurve.Evaluate(stage.galaxyCameraController.zoom);
		foreach (FleetIconStarSystem2 fleetIconStarSystem in elementsToRefresh)
		{
			// Flags destroyed elsewhere are skipped but keep their map entry.
			FleetIconFlags fleetIconFlags = this.flagsByFissID[fleetIconStarSystem.FleetIconID];
			if (!(fleetIconFlags == null))
			{
				Vector3 ship2DPos = this.GetShip2DPos(fleetIconStarSystem.transform.position);
				fleetIconFlags.transform.localPosition = ship2DPos;
				fleetIconFlags.transform.localScale = Vector3.one * scale;
				UUIFleetIconFlags.RefreshFleetFlagVisibility(fleetIconStarSystem, fleetIconFlags);
				this.RefreshFleetFlagInfo(fleetIconStarSystem, fleetIconFlags);
			}
		}
	}

	void ABMManager<FleetIconStarSystem2>.Listener.DoRefreshChangedABMElements(List<FleetIconStarSystem2> elementsToRefresh)
	{
		StageGalaxyView stage = GameStage.Ref.GetStage<StageGalaxyView>();
		float scale = stage.galaxyCameraController.planetInfoScaleCurve.Evaluate(stage.galaxyCameraController.zoom);
		foreach (FleetIconStarSystem2 fleetIconStarSystem in elementsToRefresh)
		{
			// Same work as the settled refresh: position, scale, visibility, and owner colour and
			// icons.
			FleetIconFlags fleetIconFlags = this.flagsByFissID[fleetIconStarSystem.FleetIconID];
			if (!(fleetIconFlags == null))
			{
				Vector3 ship2DPos = this.GetShip2DPos(fleetIconStarSystem.transform.position);
				fleetIconFlags.transform.localPosition = ship2DPos;
				fleetIconFlags.transform.localScale = Vector3.one * scale;
				UUIFleetIconFlags.RefreshFleetFlagVisibility(fleetIconStarSystem, fleetIconFlags);
				this.RefreshFleetFlagInfo(fleetIconStarSystem, fleetIconFlags);
			}
		}
	}

	string ABMManager<FleetIconStarSystem2>.Listener.ABMDebugName()
	{
		return "UUIFleetIconFlags";
	}

	public bool IsDirty()
	{
		return this.fleetIconFlags.IsDirty();
	}

	private void Awake()
	{
		this.fleetIconFlags.SetListener(this);
	}

	private void RefreshFleetFlagInfo(FleetIconStarSystem2 fiss, FleetIconFlags iconFlag)
	{
		Color ownerColor = Utils.IntToColor(fiss.FocusedFleet.Owner.race.color);
		iconFlag.Setup((int)fiss.GetFleetStateIcon(), (int)fiss.GetShipRank(), ownerColor);
	}

	private Vector3 GetShip2DPos(Vector3 worldPos)
	{
		// Viewport coordinates run from 0 to 1; subtracting 0.5 centres them, and multiplying by
		// the UI root size gives offsets around the centre. For example, viewport (0.75, 0.25) on
		// a 1920 by 1080 root gives (480, -270).
		Vector3 result = GameStage.Ref.gameCamera.WorldToViewportPoint(worldPos);
		result.x = (result.x - 0.5f) * VelnotoGame.Get().UIRoot.rect.width;
		result.y = (result.y - 0.5f) * VelnotoGame.Get().UIRoot.rect.height;
		result.z = 0f;
		return result;
	}

	private static void RefreshFleetFlagVisibility(FleetIconStarSystem2 fiss, FleetIconFlags iconFlag)
	{
		// Visibility changes only when the pixel radar check is on; otherwise the flag keeps its
		// current active state, and SetActive is called only when the state differs.
		if (fiss.Common.shouldCheckPixelPerfectRadar)
		{
			if (iconFlag.gameObject.activeSelf && !fiss.Common.VisibleByPixelRadar)
			{
				iconFlag.gameObject.SetActive(false);
			}
			else if (!iconFlag.gameObject.activeSelf && fiss.Common.VisibleByPixelRadar)
			{
				iconFlag.gameObject.SetActive(true);
			}
		}
	}

	public void RefreshPositions()
	{
		this.fleetIconFlags.Flush();
	}

	public void TryToAdd(FleetIconStarSystem2 fiss)
	{
		// Icons owned by monster or Orion civilizations, and icons not currently visible, never
		// get flags.
		if (fiss.Owner is MonsterCivilization || fiss.Owner is OrionCivilization)
		{
			return;
		}
		if (!fiss.GetVisibility())
		{
			return;
		}
		this.fleetIconFlags.Add(fiss);
	}

	public void TryToRemove(FleetIconStarSystem2 fiss)
	{
		this.fleetIconFlags.Remove(fiss);
	}

	/// <summary>
	/// An icon that fails a check here is left as the manager holds it and is not removed; one that
	/// passes is added if unknown, or else queued for refresh.
	/// </summary>
	public void TryToRefresh(FleetIconStarSystem2 fiss)
	{
		if (fiss.FirstTrackedFleet == null)
		{
			return;
		}
		if (fiss.Owner is MonsterCivilization || fiss.Owner is OrionCivilization)
		{
			return;
		}
		if (!fiss.GetVisibility())
		{
			return;
		}
		if (!this.fleetIconFlags.Contains(fiss))
		{
			this.fleetIconFlags.Add(fiss);
		}
		else
		{
			this.fleetIconFlags.ForceRefresh(fiss);
		}
	}
}
