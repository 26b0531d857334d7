/*
 * Feeds a Scaleform screen with the known planets the local civilization has visited, ordered by
 * estimated maximum population, highest first. It leaves out the civilization's own colonies and
 * biomes without an icon. LoadKnownPlanetsData writes each row into FlashString as nested structs,
 * using travel times from GetETAToCapital, and passes the text to FillColonizablePlanetsScreen.
 * The On handlers set fields that the next rebuild and TranslateCameraToFocusNode read: the
 * selected planet, the last focused star, the flagged-only filter and the panel width.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Backend.Civilizations;
using Backend.Core;
using Backend.Galaxy;
using Backend.Fleets;

using UnityEngine;
using GameCore.Utils;
using Scaleform;

public class SWFKnownPlanets : SWFMovie
{
	bool showOnlyFlaggedPlanets = false;  //Toggle button on flash screen to filter shown planets by flag

	/// <summary>
	/// Highlighted planet id, or -1 for none; each rebuild clears it when that planet is not
	/// flagged.
	/// </summary>
	int planetSelectedID = -1;
	/// <summary>
	/// Star id the camera last moved to, or -1 for none; asking to focus the same id again does
	/// nothing.
	/// </summary>
	int lastCameraFocusID = -1;

    /// <summary>
    /// Panel width in screen pixels, set by OnResized; the camera centers a planet at x =
    /// (Screen.width - windowWidth) / 2.
    /// </summary>
    float windowWidth = 420;
    float workingZoom = 0.03f;
	
	public bool canEscape = true;
	public int saveStartId = -1;

	public SWFKnownPlanets(string swfPath) : base(swfPath, Scaleform.ScaleModeType.SM_ShowAll)
	{ }

	public void EnableEscape(bool value)
	{
		canEscape = value;
	}

	public void LoadKnownPlanetsData()
	{
		Civilization civ = Client.GetUniverse().GetLocalPlayerCivilization();

		//Order planets by Estimated Population (from higher to lower)
		List<KnownPlanetData> planets = civ.GetKnownPlanets()
			.Where(p =>!(p.HasColony && p.ColonyData.owner == civ) && p.Biome.icon != null && civ.IsPlanetVisited (p.PlanetBase)).OrderByDescending(p => p.EstimateMaxPopulation())
			.ToList();
	
		// ETAs are computed for the whole list before the flag filter skips rows, so planetsETA[i]
		// always matches planets[i].
		int[] planetsETA = GetETAToCapital (planets);

		FlashString.Clear();

		// Each iteration in For means:
		// "resourceIcon", "resourceCount", "text1" (descripcion del recurso), "text2" o "container" esta vacio
		// "planetPopulationIcon" (imag tipica de description planeta), "planetPopulationCount" (valor de la consola del planeta)

		for ( int i = 0 ; i < planets.Count; i++ )
		{
			KnownPlanetData planet = planets[i];

			bool isPlanetFlagged = (civ as MajorCivilization).flaggedPlanets.Find((Planet flaggedPlanet) => { return flaggedPlanet.ID == planet.ID; }) != null;

			// This runs before the filter check, so an unflagged planet loses its selection even
			// when the filter is off.
			if (!isPlanetFlagged && planetSelectedID == planet.ID)
				planetSelectedID = -1;

			/*If User only want to view flagged planets, don't save this planet data into FlashString*/
			if(showOnlyFlaggedPlanets && !isPlanetFlagged)
				continue;

			FlashString.PushStruct();
			FlashString.Append(planet.Name); //knownPlanetName
			FlashString.Append(planet.Biome.icon); //knownPlanetIcon
			FlashString.Append(planet.Size.scaleFactor); // knownPlanetSize
			FlashString.Append((planet.knownColony != null) ? planet.knownColony.Owner.race.logo : string.Empty);//SettledSystem Icon
			FlashString.Append((int)((planet.knownColony != null) ? planet.knownColony.Owner.race.color : uint.MaxValue));// color for the WebString
			FlashString.Append(planet.HomeStar.ID); //starId
			FlashString.Append(planet.ID); // planetId
			FlashString.Append(planet.Size.name); // knownPlanetSizeTooltip
			FlashString.Append (Localization.Get().GetText(planet.Biome.name)); //knownPlanetBiomeTooltip
			FlashString.Append(planet.Biome.color); //biomeSoilFactor pero actualmente estan haciendo para tener el color
			FlashString.Append(planet.MineralRichness.name); //knownPlanetRichnessTooltip
			FlashString.Append (planet.MineralRichness.mineralProductionFactor); //knownPlanetRichness
			FlashString.Append(planet.MineralRichness.color); // mineralProductionFactor tambien estan haciendo para tener el color
			// The empty string comes before the nested mini-icon struct, which holds one
			// four-field struct per resource plus one for a moon.
			FlashString.Append(string.Empty);
			FlashString.PushStruct(); //miniician

			//Saving into FlashString Planetary Resources
			if (planet.PlanetaryResources.Count > 0) {

				string resourceIcon = string.Empty;
				int resourceCount = -1;
				string	resourceText1 = string.Empty; //For Resource Description
				string	resourceText2 = string.Empty;

				for(int j = 0; j < planet.PlanetaryResources.Count; j++)
				{
					resourceIcon = planet.PlanetaryResources.ElementAt(j).Key.icon;
					resourceCount = planet.PlanetaryResources.ElementAt(j).Value;
					resourceText1 = planet.PlanetaryResources.ElementAt(j).Key.description;
					resourceText2 = planet.PlanetaryResources.ElementAt(j).Key.name;
					FlashString.PushStruct();
					FlashString.Append(resourceIcon);
					FlashString.Append(resourceCount);
					FlashString.Append(resourceText1);
					FlashString.Append(resourceText2);
					FlashString.PopStruct();
				}
			}

			if (planet.PlanetBase.HasMoon()) 
			{ 
				FlashString.PushStruct();
				FlashString.Append("assets/resources/moon.png");
				FlashString.Append(1);
				FlashString.Append("UCP_MOON_TOOLTIP");
				FlashString.Append(Localization.Get ().GetText("UPPER:" +  "UCP_EMPIRE_MANAGEMENT_MOON"));
				FlashString.PopStruct();
			}

			FlashString.Append(string.Empty);
			FlashString.PopStruct(); //endminiicon

			FlashString.Append(isPlanetFlagged); 	//knownPlanetSelected
			FlashString.Append(planet.ID == planetSelectedID); //knownPlanetSelected
			FlashString.Append(planet.Size.level); //knownPlanetLevel
			FlashString.Append(planet.Biome.classType);//knownPlanetClassType
			FlashString.Append(planet.MineralRichness.key); //knownPlanetKey
			FlashString.Append(planet.Biome.biomeSoilFactor); //knownBiomeKey
			FlashString.Append(planet.MineralRichness.mineralProductionFactor); //knownMineralRichnessMultiply
			FlashString.Append((planet.PlanetaryResources.Count > 0));  //knownHasPlanetaryResources
			FlashString.Append(planet.GravityLevel.ToString()); //knownHasCircleIcon
			FlashString.Append(planet.EstimateMaxPopulation()); //knownMaxPopulation
			FlashString.Append((planet.knownColony != null) ? planet.knownColony.Owner.race.key : string.Empty); //knownRaceKey
			// A ceiling of 0 and the -1 for a node missing from the ETA map both show as "-".
			if (planetsETA[i] > 0)
				FlashString.Append(planetsETA[i]);
			else
				FlashString.Append("-");
			FlashString.PopStruct();
		}

		// The count is taken before filtering, so this is true even when the flagged-only filter
		// hides every row.
		CallSWFMethod("FillColonizablePlanetsScreen", FlashString.ToString(), planets.Count > 0);
	}

	/// <summary>
	/// The civilizations the local player has met, itself included, as the owners a planet row can
	/// show: race key, name, logo and color.
	/// </summary>
	public void FillCivsData()
	{
		Civilization civ = Client.GetUniverse().GetLocalPlayerCivilization();
		FlashString.Clear();
		foreach (MajorCivilization other in Client.GetUniverse().MajorCivilizations)
		{
			// Keeps the civilizations the local one has a relationship with, plus the local one
			// itself.
			if (!civ.HasRelationshipWith(other) && !other.IsLocal(true))
				continue;
			FlashString.PushStruct();
			FlashString.Append(other.race.key);
			FlashString.Append(other.Name);
			FlashString.Append(other.race.logo);
			FlashString.Append((int)other.race.color);
			FlashString.PopStruct();
		}
		CallSWFMethod("FillCivsData", FlashString.ToString());
	}

	/// <summary>
	/// Returns one value per target, in input order: the travel time from the main colony's planet
	/// at colony speed, rounded up (3.2 gives 4), or -1 if the NavNode is not in the map.
	/// </summary>
	public int[] GetETAToCapital(List<KnownPlanetData> potentialTargets)
	{
		var localPlayer = Client.GetLocalPlayerCivilization() as MajorCivilization;

		var MainColony = localPlayer.GetMainColony();

		var initialNode = MainColony.ColonizedPlanet;
		float travelSpeed = localPlayer.GetColonyTravelSpeed();
		var tv = FleetHelper.GetETAToAll(localPlayer, travelSpeed, initialNode);

		int[] retValue = new int[potentialTargets.Count];

		for (int i = 0; i < potentialTargets.Count; i++)
		{
			float dist = 0;
			if (!tv.TryGetValue(potentialTargets[i].NavNode, out dist))
			{
				Debug.LogWarning("Target not found on ETA MAP");
				retValue[i] = -1;
			}
			else {
				retValue [i] = (int)Math.Ceiling (dist);
			}
		}

		return retValue;
	}

	public void OnPlanetClick(int starID, int planetID)
	{
		saveStartId = -1;
		planetSelectedID = -1;

		MessageGoToObject msg = new MessageGoToObject(MessageGoToObject.ObjectType.NavigationNode, planetID);
		msg.bRestoreContext = false;

		Client.GetUniverse().DispatchMessage(msg);
	}

	/// <summary>
	/// Clears the highlight when the star differs from the last one focused, moves the camera to
	/// the star, and then highlights the planet's node.
	/// </summary>
	public void OnPlanetSelected(int starID, int planetID)
	{
		planetSelectedID = planetID;

		if (lastCameraFocusID != starID) 
		{
			Client.GetUniverse().DispatchMessage(new MessageHighlightNode(null));
		}
		TranslateCameraToFocusNode(starID);

		NavigationNode selectedNode = Backend.Core.Client.GetUniverse().GetObject<NavigationNode>(planetID);
		if(selectedNode != null)
			Client.GetUniverse().DispatchMessage(new MessageHighlightNode(selectedNode));
	}

    void TranslateCameraToFocusNode(int nodeID)
    {
		if (lastCameraFocusID == nodeID)
			return;

        NavigationNode node = Backend.Core.Client.GetUniverse().GetObject<NavigationNode>(nodeID);
        if (node == null)
        {
            return;
        }

        StageGalaxyView stage = GameStage.Ref.GetStage<StageGalaxyView>();
        GalaxyCamera cam = stage.galaxyCameraController;

		float cameraOffset = (Screen.width - windowWidth)/2;

		// The zoom is set to workingZoom only while the rays are cast and is then restored, so the
		// measured offset matches the zoom sent in the focus message.
		float previousZoom = cam.zoom;
		cam.zoom = workingZoom;
        cam.ForcedRefresh();

		// With Screen.width 1920 and windowWidth 420, these rays pass through x = 750 and x = 960.
		Ray offsetCenterRay = Camera.main.ScreenPointToRay (new Vector2 (cameraOffset, Screen.height / 2));
		Ray worldCenterRay = Camera.main.ScreenPointToRay (new Vector2 (Screen.width / 2, Screen.height / 2));

        cam.zoom = previousZoom;
        cam.ForcedRefresh();


		float t = 0;
		// Both rays hit the y = 0 plane; the gap between the two hits moves the node from the
		// screen center to the offset center.
		Plane XZPlane = new Plane(Vector3.up, 0);
        XZPlane.Raycast(offsetCenterRay, out t);
        Vector3 hitWorldPos = offsetCenterRay.origin + offsetCenterRay.direction * t;

        XZPlane.Raycast(worldCenterRay, out t);
        Vector3 hitWorldRendPos2 = worldCenterRay.origin + worldCenterRay.direction * t;

		Vector3 displacement = hitWorldPos - hitWorldRendPos2;
        Vec3 toCenter = (node.Position - Utils.Vector3ToInvVec3(displacement / Universe.scale));

        Client.GetUniverse().DispatchMessage(new MessageCameraFocuser(toCenter, workingZoom, null));
		// This is set only after the message is sent; an unknown node returns early and keeps the
		// old id.
		lastCameraFocusID = nodeID;
    }

	public void OnFadeComplete()
	{
    }

	public void OnShowFlaggedPlanetsChanged(bool value)
	{
		showOnlyFlaggedPlanets = value;
		LoadKnownPlanetsData();
	}

	/// <summary>
	/// When the filter is off, rows keep their old flag display until the next load.
	/// </summary>
	public void OnPlanetFlagged(int planetID, bool value)
	{
		if(value)
			Client.Send (new ActionFlagPlanet (Client.GetLocalCivilizationID (), planetID));
		else
			Client.Send (new ActionUnflagPlanet (Client.GetLocalCivilizationID (), planetID));

		if (showOnlyFlaggedPlanets)
			LoadKnownPlanetsData ();
	}

	public void OnBtnBackClicked()
	{
		UIManager.Get().GetCurrentState().OnEscape();
	}

	/// <summary>
	/// All three ids are reset, so the next camera focus always moves the camera.
	/// </summary>
	public void OnBtnBackClick()
	{
		saveStartId = -1;
		planetSelectedID = -1;
		lastCameraFocusID = -1;

		CallSWFMethod("OnStartFade");
	}

	public void OnResized(double width)
	{
		windowWidth = (float)width;

	}

	public override void OnUpdate()
	{
		base.OnUpdate();

		// When every condition holds, the event is marked handled and the current UI state's
		// OnEscape runs.
		if (AcceptMouseEvents() != SWFMouseButton.NONE && Visible && VelnotoGame.Get().IsHumanPlayersTurn && GameInput.Get().OnUCPEvent("SWFKnownPlanets::OnUpdate"))
        {
            GameInput.Get().setUCPEventHandled();
            OnBtnBackClicked();
		}
	}
}
