/*
 * Fills one colony widget in the galaxy view from colony and planet data: a race-tinted title,
 * population and production bars, a pollution bar, a spy portrait and a row of event icons.
 * SetupPopulationInfo stores the colony data that the pointer handlers later read for tooltips.
 * SetupTitle stores the race color used to tint the capital icon. Population, production and
 * pollution sections are hidden unless the colony belongs to the local civilization. Icons and the
 * portrait load through AssetManager callbacks, and a content hash discards icon loads that a
 * newer SetupIcons call has made stale.
 */
using System;
using System.Collections.Generic;
using Backend.Core;
using Backend.Espionage;
using Backend.Fleets;
using Backend.Settlements;
using GameCore;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public class PlanetColonyInfo : MonoBehaviour
{
	[Header("Header info")]
	public Image tintable;
	public Image tintableOver;
	public Text planetName;

	[Header("Event Icons")]
	public HorizontalLayoutGroup indicators;
	#region Public Vars
	/// <summary>
	/// Uniform local scale given to each event icon in CreateImageIcon.
	/// </summary>
	public float iconScale = 1.0f;
	#endregion
    [Header("Population Info")]
	public Text populationLabel;
	public Text growEtaLabel;
	public Color etaColorPositive = Color.green;
	public Color etaColorNegative = Color.red;
	public Image populationFiller;
	public Image populationFillerNext;
	public Image populationFillerBack;

	/// <summary>
	/// Multipliers passed to ColorApplyIntensity to derive the front, next and back population bar
	/// colors from the green or red ETA color.
	/// </summary>
	[Range(0f,1f)]
	public float frontColorIntensity = 1.0f;
	[Range(0f,1f)]
	public float frontNextColorIntensity = 0.48f;
	[Range(0f,1f)]
	public float backColorIntensity = 0.2f;

	[Header("Production Info")]
	public Image productionType;
	public Text buildEtaLabel;
	public Image productionFiller;
	public Image productionFillerNext;
	public Sprite spriteStructure;
	public Sprite spriteShip;
	public Sprite spriteProject;
	
	[Header("Pollution Info")]
	public Image pollutionFiller;
	[Header("Spy Info")]
	public Image spyImage;
	
	/// <summary>
	/// Set by SetupTitle and used by AddColonyEventIcon to tint the capitol icon, so SetupTitle
	/// should run before icons arrive.
	/// </summary>
	private Color raceColor;
	/// <summary>
	/// Event icon Images currently under indicators, in the order their textures finished loading;
	/// ClearAllColonyEventIcons empties it back to front.
	/// </summary>
	private List<Image> images = new List<Image>();
	/// <summary>
	/// Stored by SetupPopulationInfo and read by every pointer-enter handler, so that call must
	/// come before any tooltip is shown.
	/// </summary>
	VisualColonyData colonyData;

	public void SetupTitle(string colonyName, Color raceColor)
	{
		tintable.color = raceColor;
		planetName.text = colonyName.ToUpper();
		planetName.color = raceColor;
		this.raceColor = raceColor;
	}

	public void SetupPopulationInfo(VisualColonyData colonyData)
	{
		this.colonyData = colonyData;

		// A foreign colony hides the whole population block through the label's parent object.
		bool isMine = colonyData.Owner.ID == Client.GetLocalCivilizationID();

		if (!isMine)
		{
			// We can't spy this stuff, remove the population bits
			populationLabel.transform.parent.gameObject.SetActive(false);
		}
		else
		{
			populationLabel.transform.parent.gameObject.SetActive(true);

			// A zero ETA counts as growing and gets the positive color. Example: ETA -3 shows "3"
			// in red, and ETA 0 shows "-" in green.
			bool isGrowing = colonyData.PopulationETA >= 0;

			Color populationTextColor = isGrowing ? etaColorPositive : etaColorNegative;

			populationLabel.text = colonyData.CurrentPopulation.ToString();

			var popEta = colonyData.PopulationETA;
			growEtaLabel.text = (popEta != 0) ? Mathf.Abs(popEta).ToString() : "-";
			growEtaLabel.color = populationTextColor;
			            
			// Current and next growth progress drive two stacked fills, each colored from the same
			// ETA color at its own intensity.
			populationFiller.fillAmount = colonyData.PopulationGrowthProgress;
			populationLabel.color = populationTextColor;

			populationFiller.color = populationTextColor.ColorApplyIntensity(frontColorIntensity);
			populationFillerNext.fillAmount = colonyData.PopulationGrowthProgressNext;
			populationFillerNext.color = populationTextColor.ColorApplyIntensity(frontNextColorIntensity);
			populationFillerBack.color = populationTextColor.ColorApplyIntensity(backColorIntensity);
		}
	}

	public void SetupProductionInfo(VisualColonyData colonyData)
	{
		bool isMine = colonyData.Owner.ID == Client.GetLocalCivilizationID();

		// Hidden both for foreign colonies and for the player's own colonies with nothing in
		// production.
		if (!isMine || !colonyData.IsBuildingSomething())
		{
			// We can't spy this stuff, remove the production bits
			productionFiller.transform.parent.gameObject.SetActive(false);
		}
		else
		{
			productionFiller.transform.parent.gameObject.SetActive(true);

			int buildEta = colonyData.ProductionETA;
			// Unlike the population ETA, this value is shown with its sign; zero shows "-".
			buildEtaLabel.text = (buildEta != 0) ? buildEta.ToString() : "-";
			productionFiller.fillAmount = colonyData.ProductionProgress;
			productionFillerNext.fillAmount = colonyData.ProductionProgressNext;

            var buildItem = colonyData.GetCurrentProduction();

			// Three ship production types share one sprite; an item of any other type leaves the
			// sprite from the previous call in place.
			if (buildItem is ColonyStructureType)
			{
				productionType.sprite = spriteStructure;
			} else
            if (buildItem is ShipMassProductionItem)
            {
                productionType.sprite = spriteShip;
            } 
            else if (buildItem is ShipRaceProductionItem)
            {
                productionType.sprite = spriteShip;
            }
            else if(buildItem is ShipBlueprint)
            {
                productionType.sprite = spriteShip;
            } 
            else if(buildItem is ColonyProject)
            {
                productionType.sprite = spriteProject;
            }
		}
	}

	public void SetupPollutionInfo(VisualPlanetData planetData)
	{
        try
        {
            bool isMine = planetData.Colony.Owner.ID == Client.GetLocalCivilizationID();

            // Pollution over capacity gives the fill fraction, e.g. 30 / 120 = 0.25;
            // Image.fillAmount clamps values outside 0 to 1.
            float pollutionAmount = planetData.Pollution / planetData.Size.pollutionCapacity;

            if (!isMine || !planetData.AffectedByPollution())
            {
                // We can't spy this stuff, remove the pollution bits
                pollutionFiller.transform.parent.gameObject.SetActive(false);
            }
            else
            {
                pollutionFiller.transform.parent.gameObject.SetActive(true);
                pollutionFiller.fillAmount = pollutionAmount;
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning("Exception on SetupPollutionInfo: " + e.Message);
        }
		
	}

	public void SetupSpyPortrait(string portraitPath)
	{
		// The texture arrives in a callback, so the portrait changes whenever the load completes.
		AssetManager.Get().ResourceExternal<Texture2D>(portraitPath, (t) =>
		{
			DoSetupSpyPortrait(t);
		});
	}

	private void DoSetupSpyPortrait(Texture2D portraitTexture)
	{
		// A missing texture hides the portrait image.
		spyImage.enabled = (portraitTexture != null);

		if (portraitTexture == null)
		{
			return;
		}

		// The sprite covers the whole texture and has a centered pivot, the same construction used
		// for event icons.
		var spriteImage = Sprite.Create(portraitTexture, new Rect(0, 0, portraitTexture.width, portraitTexture.height), new Vector2(0.5f, 0.5f));
		spriteImage.name = portraitTexture.name;

		spyImage.sprite = spriteImage;
	}

	/// <summary>
	/// Combined hash of the last requested icon list. Starting at -1 means a first call with no
	/// icons (hash 0) still clears and rebuilds.
	/// </summary>
	int lastContentHash = -1;

	public void SetupIcons(VisualPlanetData planetData, VisualColonyData colonyData)
	{
		// Paths are collected in a fixed order, and that order feeds the hash, so the same
		// conditions reproduce the same hash.
		List<string> eventTextures = new List<string>();

		bool isMine = colonyData.Owner.ID == Client.GetLocalCivilizationID();

		// The rally icon marks the colony the local player last chose as a destination.
		if (Client.GetLocalPlayerCivilization().lastPlanetDestination != null)
		{
			if (Client.GetLocalPlayerCivilization().lastPlanetDestination == colonyData.PlacementSource)
			{
				eventTextures.Add("assets/icons/icon_rally.png");
			}
		}
		if (colonyData.IsCapitalColony())
		{
			eventTextures.Add("assets/icons/capitol.png");
		}
		if (colonyData.IsInRevolt())
		{
			eventTextures.Add("assets/icons/revolt.png");
		}
		if (colonyData.IsBeenBlockaded())
		{
			eventTextures.Add("assets/icons/blockade.png");
		}
		if (colonyData.HasOrbitalDefenses())
		{
			eventTextures.Add("assets/icons/icon_starbase.png");
		}
		#region Colony Status Icons
		// The status icons below require ownership, except the system unique structures icon,
		// which shows for any colony.
		if (isMine && colonyData.HasGravityIntolerance())
		{
			eventTextures.Add("assets/icons/gravityBad.png");
		}
		if (isMine && colonyData.HasPopulationGrowthMultiplierFromEvents())
		{
			eventTextures.Add("assets/icons/populationGrowth.png");
		}
		if (isMine && colonyData.PopulationETA < 0 )
		{
			eventTextures.Add("assets/icons/starvation.png");
		}
		if (isMine && colonyData.IsAffectedByPlague)
		{
			eventTextures.Add("assets/icons/plague_small.png");
		}
		if (isMine && ((Colony) colonyData.SettlementSource).isCometDestination())
		{
			eventTextures.Add("assets/icons/comet_small.png");
		}
		if (isMine && ((Colony) colonyData.SettlementSource).inTimeAnomaly())
		{
			eventTextures.Add("assets/icons/time_anomaly_small.png");
		}
		if (isMine && ((Colony) colonyData.SettlementSource).isStarSupernova())
		{
			eventTextures.Add("assets/icons/supernova_small.png");
		}
		if (((Colony)colonyData.SettlementSource).GetSystemUniqueStructures().Count != 0)
		{
			eventTextures.Add("assets/icons/icon_system_unique.png");
		}
        if (isMine && colonyData.HasJumpGate())
        {
            eventTextures.Add("assets/icons/jumpgate.png");
        }
		#endregion
		// A spy shows its activity's own icon when there is one, otherwise the generic spy icon.
		if (planetData.HasSpy)
		{
			eventTextures.Add(planetData.SpyActivity != null
				? planetData.SpyActivity.Icon
				: "assets/icons/spy.png");
		}

		int newContentHash = 0;
		foreach (string spriteName in eventTextures)
		{
			// The multiply-then-XOR fold is order sensitive, so reordering icons changes the hash.
			// A matching hash skips the rebuild entirely.
			newContentHash = (newContentHash * 397) ^ spriteName.GetHashCode();

		}

		if (newContentHash != lastContentHash)
		{
			lastContentHash = newContentHash;

			ClearAllColonyEventIcons();

			foreach (string spriteName in eventTextures)
			{
				// Each load captures newContentHash, so AddColonyEventIcon can drop results that
				// belong to an older list.
				AssetManager.Get().ResourceExternal<Texture2D>(spriteName, (t) =>
				{
					AddColonyEventIcon(t, newContentHash);
				});
			}
		}
	}

	void AddColonyEventIcon(Texture2D spriteTexture, int requestHash)
	{
		// ignore outdated requests
		if (requestHash != lastContentHash)
		{
			return;
		}

		if (spriteTexture == null)
			return;

		var spriteImage = Sprite.Create(spriteTexture, new Rect(0, 0, spriteTexture.width, spriteTexture.height), new Vector2(0.5f, 0.5f));
		spriteImage.name = spriteTexture.name;

		Image im = CreateImageIcon(spriteImage);

		// Matching is by texture name, so only an asset loaded under the name capitol gets the
		// race tint.
		if(spriteTexture.name == "capitol")
		{
			im.color = this.raceColor;
		}
		// Lets the icon receive pointer events.
		im.raycastTarget = true;
		images.Add(im);
	}



	void RemoveLastColonyEventIcon()
	{
		if (images.Count > 0)
		{
			Image im = images[images.Count - 1];
			images.Remove(im);
			// Unity defers Destroy to the end of the frame, but the list entry is removed at once,
			// so later calls no longer see it.
			Destroy(im.gameObject);
		}
	}

	void ClearAllColonyEventIcons()
	{
		// Count is read once because each RemoveLastColonyEventIcon call shrinks the list; testing
		// images.Count in the loop would stop halfway.
		int l = images.Count;

		for (int i = 0; i < l; ++i)
		{
			RemoveLastColonyEventIcon();
		}
	}

	Image CreateImageIcon(Sprite spriteToAdd)
	{
		GameObject mgo = new GameObject(spriteToAdd.name, typeof (RectTransform));
		Image im = mgo.AddComponent<Image>();
		// worldPositionStays false keeps the position and scale local to the layout group, which
		// arranges the icons.
		mgo.transform.SetParent(indicators.transform, false);
		mgo.transform.localPosition = Vector3.zero;
		mgo.transform.localScale = Vector3.one * iconScale;
		im.sprite = spriteToAdd;
		// Sizes the rect to the sprite's pixel size, with iconScale applied on top through
		// localScale.
		im.SetNativeSize();

		return im;
	}

	// TOOLTIP EVENTS
	
	public void OnPointerEnterPopulation(BaseEventData data)
	{
		// Tooltips are suppressed while the galaxy camera does not allow interaction.
		if (!GameStage.Ref.GetStage<StageGalaxyView>().galaxyCameraController.canInteract())
		{
			return;
		}

		// Population and production tooltips appear only for the owner, checked by reference
		// against the local civilization; the body tooltip shows for any colony.
		if (colonyData.Owner == Client.GetLocalPlayerCivilization())
		{
			UIManager.Get().ShowTooltip(TooltipGenerator.Get().GetTooltip("TOOLTIP_COLONY_WIDGET1", colonyData.SettlementSource, colonyData), null, -1);
		}
	}

	public void OnPointerEnterProduction(BaseEventData data)
	{
		if (!GameStage.Ref.GetStage<StageGalaxyView>().galaxyCameraController.canInteract())
		{
			return;
		}

		if (colonyData.Owner == Client.GetLocalPlayerCivilization())
		{
			UIManager.Get().ShowTooltip(TooltipGenerator.Get().GetTooltip("TOOLTIP_COLONY_WIDGET2", colonyData.SettlementSource, colonyData), null, -1);
		}
	}

	public void OnPointerEnterBody(BaseEventData data)
	{
		if (!GameStage.Ref.GetStage<StageGalaxyView>().galaxyCameraController.canInteract())
		{
			return;
		}
        UIManager.Get().ShowTooltip(TooltipGenerator.Get().GetTooltip("TOOLTIP_COLONY_WIDGET", colonyData.SettlementSource, colonyData), null, -1);	
	}

	public void OnPointerExit(BaseEventData data)
	{
		// Hides the tooltip even when the camera check stopped it from showing.
		UIManager.Get().HideTooltip();
	}
}
