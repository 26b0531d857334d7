/*
 * Keeps star name labels in a Scaleform overlay in step with the galaxy camera. An ABMManager
 * holds the set of labelled stars and calls back into the Do methods to add, hide or refresh them
 * in the movie. A star qualifies when it is explored or hosts a major civilization the local
 * player has a relationship with. Label positions are projected from each StarIcon through the
 * game camera into movie coordinates. The owner calls SetDirtyPositions when positions change and
 * checks IsDirty; FlushFrameChangesToFlash then clears the flag and lets the manager flush its
 * pending changes.
 */
using System.Collections.Generic;
using Backend.Core;
using Backend.Civilizations;
using Backend.Galaxy;
using Scaleform;
using UnityEngine;

public class SWFStarNames : SWFMovie, ABMManager<VisualStarData>.Listener
{
	/// <summary>
	/// Half of the movie's width and height. GetStar2DPos centers viewport points on these same
	/// values.
	/// </summary>
	private const float FLAWIDTH_HALF = 960f;

	private const float FLAHEIGHT_HALF = 540f;

	private ABMManager<VisualStarData> stars;

	/// <summary>
	/// Set by SetDirtyPositions and cleared on flush. It makes IsDirty report true even when the
	/// manager itself has nothing pending.
	/// </summary>
	private bool dirtyPositions;

	public SWFStarNames(string swfPath)
		: base(swfPath, ScaleModeType.SM_NoScale)
	{
		stars = new ABMManager<VisualStarData>();
		// The manager calls back into this instance through the Listener methods below.
		stars.SetListener(this);
	}

	/// <summary>
	/// Labels never take mouse input.
	/// </summary>
	public override SWFMouseButton InterceptsMouseEvents()
	{
		return SWFMouseButton.NONE;
	}

	public void ClearAll()
	{
		stars.Cleanup();
	}

	public void AddFromStarList(List<VisualStarData> visualStars)
	{
		foreach (VisualStarData visualStar in visualStars)
		{
			if (visualStar.IsExplored() || ContainsContactedCivilization(visualStar))
			{
				stars.Add(visualStar);
			}
		}
	}

	/// <summary>
	/// Unlike AddFromStarList, this also removes stars that no longer qualify.
	/// </summary>
	internal void RefreshFromStarList(List<VisualStarData> visualStars)
	{
		foreach (VisualStarData visualStar in visualStars)
		{
			if (visualStar.IsExplored() || ContainsContactedCivilization(visualStar))
			{
				stars.Add(visualStar);
			}
			else
			{
				stars.Remove(visualStar);
			}
		}
	}

	private bool ContainsContactedCivilization(VisualStarData star)
	{
		Civilization localPlayerCivilization = Client.GetLocalPlayerCivilization();
		Universe universe = Client.GetUniverse();
		// Looks up the live Star by the visual data's ID. The search stops at the first major
		// civilization the local player has a relationship with.
		Star starObject = universe.GetObject<Star>(star.ID);
		foreach (Civilization item in starObject.GetMajorCivilizations())
		{
			if (localPlayerCivilization.HasRelationshipWith(item))
			{
				return true;
			}
		}
		return false;
	}

	public void AddStarInfo(VisualStarData star)
	{
		if (star.IsExplored() || ContainsContactedCivilization(star))
		{
			stars.Add(star);
		}
	}

	public void RemoveStarInfo(VisualStarData star)
	{
		// Removal is skipped while the star still hosts a contacted civilization, whether or not
		// it is explored.
		if (!ContainsContactedCivilization(star))
		{
			stars.Remove(star);
		}
	}

	public void RefreshStarInfo(VisualStarData star)
	{
		if (star.IsExplored() || ContainsContactedCivilization(star))
		{
			// A star that still qualifies is force-refreshed; one that stopped qualifying is
			// removed.
			stars.ForceRefresh(star);
		}
		else
		{
			stars.Remove(star);
		}
	}

	public bool IsDirty()
	{
		return dirtyPositions || stars.IsDirty();
	}

	public void SetDirtyPositions()
	{
		dirtyPositions = true;
	}

	public void FlushFrameChangesToFlash()
	{
		dirtyPositions = false;
		stars.Flush();
	}

	/// <summary>
	/// The manager calls this to test a star, using the same rule as the add paths: explored, or
	/// hosting a contacted civilization.
	/// </summary>
	public bool IsValid(VisualStarData element)
	{
		if (element != null && element.IsExplored())
		{
			return true;
		}
		return ContainsContactedCivilization(element);
	}

	public void DoAddABMElements(List<VisualStarData> elementsToAdd)
	{
		StageGalaxyView stage = GameStage.Ref.GetStage<StageGalaxyView>();
		Civilization localPlayerCivilization = Client.GetLocalPlayerCivilization();
		// 1 when the camera zoom shows the whole galaxy, else 0. The value is sent with every
		// batch.
		float value = ((!stage.galaxyCameraController.IsZoomShowingGalaxy()) ? 0f : 1f);
		Universe universe = Client.GetUniverse();
		string text = string.Empty;
		FlashString.Clear();
		foreach (VisualStarData item in elementsToAdd)
		{
			// Stars with no icon, or whose projected position is NaN, are skipped and never sent.
			StarIcon starIcon = stage.stars[item.ID];
			if (starIcon == null)
			{
				continue;
			}
			Star star = universe.GetObject<Star>(item.ID);
			Civilization dominantCivilization = star.GetDominantCivilization();
			// The dominant civilization's color is shown only if it is the local player or a
			// civilization the player has a relationship with; otherwise the default color is
			// used.
			if (dominantCivilization != null && dominantCivilization.ID != localPlayerCivilization.ID && !localPlayerCivilization.HasRelationshipWith(dominantCivilization))
			{
				dominantCivilization = null;
			}
			int starColor = 16777215;
			if (dominantCivilization != null)
			{
				starColor = (int)dominantCivilization.race.color;
			}
			Vector2 star2DPos = GetStar2DPos(starIcon.transform.position);
			if (float.IsNaN(star2DPos.x) || float.IsNaN(star2DPos.y))
			{
				continue;
			}
			// Each star record holds a struct of ID and name, then x, y, color, 0 if visible or
			// 0.5 if not, and a struct with one owner color per child planet.
			FlashString.PushStruct();
			FlashString.PushStruct();
			FlashString.Append(item.ID);
			FlashString.Append(item.Name);
			FlashString.PopStruct();
			FlashString.Append(star2DPos.x);
			FlashString.Append(star2DPos.y);
			FlashString.Append(starColor);
			FlashString.Append(item.IsVisible() ? 0f : 0.5f);
			FlashString.PushStruct();
			List<VisualPlanetData> childs = item.GetChilds<VisualPlanetData>();
			foreach (VisualPlanetData planet in childs)
			{
				uint planetColor = 16777215u;
				if (planet.Settlement != null)
				{
					planetColor = planet.Settlement.Owner.race.color;
				}
				FlashString.Append(planetColor);
			}
			FlashString.PopStruct();
			FlashString.PopStruct();
		}
		text = FlashString.ToString();
		// An empty string means no star was written, so the movie call is skipped.
		if (text != string.Empty)
		{
			CallSWFMethod("SetStars", value, text, Utils.SWFScaleY());
		}
	}

	public void DoRemoveABMElements(List<VisualStarData> elementsToRemove)
	{
		FlashString.Clear();
		foreach (VisualStarData item in elementsToRemove)
		{
			// Only IDs are sent for the stars to hide.
			FlashString.Append(item.ID);
		}
		CallSWFMethod("HideStars", FlashString.ToString());
	}

	public void DoRefreshNotChangedABMElements(List<VisualStarData> elementsToRefresh)
	{
		// Without a game camera no positions can be projected, so nothing is refreshed.
		if (GameStage.Ref.gameCamera == null)
		{
			return;
		}
		StageGalaxyView stage = GameStage.Ref.GetStage<StageGalaxyView>();
		float value = ((!stage.galaxyCameraController.IsZoomShowingGalaxy()) ? 0f : 1f);
		string text = string.Empty;
		FlashString.Clear();
		foreach (VisualStarData item in elementsToRefresh)
		{
			StarIcon starIcon = stage.stars[item.ID];
			if (!(starIcon == null))
			{
				Vector2 star2DPos = GetStar2DPos(starIcon.transform.position);
				if (!(float.IsNaN(star2DPos.x) || float.IsNaN(star2DPos.y)))
				{
					// Position-only records hold ID and name, x, y and the visibility value, with
					// no colors or planets.
					FlashString.PushStruct();
					FlashString.PushStruct();
					FlashString.Append(item.ID);
					FlashString.Append(item.Name);
					FlashString.PopStruct();
					FlashString.Append(star2DPos.x);
					FlashString.Append(star2DPos.y);
					FlashString.Append(item.IsVisible() ? 0f : 0.5f);
					FlashString.PopStruct();
				}
			}
		}
		text = FlashString.ToString();
		if (text != string.Empty)
		{
			CallSWFMethod("SetStarsPosOnly", value, text, Utils.SWFScaleY());
		}
	}

	public void DoRefreshChangedABMElements(List<VisualStarData> elementsToRefresh)
	{
		StageGalaxyView stage = GameStage.Ref.GetStage<StageGalaxyView>();
		float value = ((!stage.galaxyCameraController.IsZoomShowingGalaxy()) ? 0f : 1f);
		Universe universe = Client.GetUniverse();
		Civilization localPlayerCivilization = Client.GetLocalPlayerCivilization();
		foreach (VisualStarData item in elementsToRefresh)
		{
			StarIcon starIcon = stage.stars[item.ID];
			if (starIcon == null)
			{
				continue;
			}
			Star star = universe.GetObject<Star>(item.ID);
			Civilization dominantCivilization = star.GetDominantCivilization();
			if (dominantCivilization != null && dominantCivilization.ID != localPlayerCivilization.ID && !localPlayerCivilization.HasRelationshipWith(dominantCivilization))
			{
				dominantCivilization = null;
			}
			// The default color here is a different value from the default in DoAddABMElements.
			uint starColor = 8421504u;
			if (dominantCivilization != null)
			{
				starColor = dominantCivilization.race.color;
			}
			Vector2 star2DPos = GetStar2DPos(starIcon.transform.position);
			if (!(float.IsNaN(star2DPos.x) || float.IsNaN(star2DPos.y)))
			{
				// The string is cleared for each star, and each star goes out in its own
				// RefreshStar call rather than in one batch.
				FlashString.Clear();
				FlashString.PushStruct();
				FlashString.Append(item.ID);
				FlashString.Append(item.Name);
				FlashString.PopStruct();
				FlashString.Append(star2DPos.x);
				FlashString.Append(star2DPos.y);
				FlashString.Append(starColor);
				FlashString.Append(item.IsVisible() ? 0f : 0.5f);
				FlashString.PushStruct();
				List<VisualPlanetData> childs = item.GetChilds<VisualPlanetData>();
				foreach (VisualPlanetData planet in childs)
				{
					uint planetColor = 16777215u;
					if (planet.Settlement != null)
					{
						planetColor = planet.Settlement.Owner.race.color;
					}
					FlashString.Append(planetColor);
				}
				FlashString.PopStruct();
				string starData = FlashString.ToString();
				CallSWFMethod("RefreshStar", starData, value);
			}
		}
	}

	public string ABMDebugName()
	{
		return GetType().Name;
	}

	private Vector2 GetStar2DPos(Vector3 position)
	{
		Vector3 vector = GameStage.Ref.gameCamera.WorldToViewportPoint(position);
		// Viewport y grows upward while movie y grows downward, hence 0.5 minus y. For example,
		// viewport (0.5, 0.5) maps to (960, 540), and on a 1920-wide screen viewport x 1.0 maps to
		// 960 + 0.5 × 1920 = 1920.
		return new Vector2(960f + (vector.x - 0.5f) * Screen.width, 540f + (0.5f - vector.y) * Screen.height);
	}
}
