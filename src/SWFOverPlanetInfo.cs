/*
 * Drives a non-interactive Scaleform tooltip over the galaxy view for whatever the pointer rests
 * on: stars, planets, Antaran relic planets, warp gates and colony structures. ShowHoveringInfo
 * and ShowHoveringStructureInfo are called with the hovered object and start a half-second dwell
 * timer; only after it expires do they fill FlashString with the screen position, the centre
 * alignment and then type-specific details. A change of focused ID, or of explored state, sends
 * the full SetFocusedPlanet payload; otherwise only SetFocusedPlanetPos is sent. The focus fields
 * are shared state across all these paths, and RefreshOverPosition and OnFadeOutFinished also use
 * them. Initialize seeds the explored-planet set that decides whether details or an unexplored
 * marker are shown.
 */
using System.Collections.Generic;
using System.Linq;
using Backend;
using Backend.Core;
using Backend.Civilizations;
using Backend.Galaxy;
using Backend.Settlements;
using Scaleform;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Built with ExactFit scaling and priority 2; it never takes mouse input, so it overlays the
/// galaxy view without blocking it.
/// </summary>
public class SWFOverPlanetInfo : SWFMovie
{
	private const float FLAWIDTH_HALF   = 960f;
	private const float FLAHEIGHT_HALF  = 540f;
	const int UNKNOWN_PLANET_COLOR = 0xCCCCCC;
	
	/// <summary>
	/// ID of the node whose full tooltip is currently shown, or -1 for none; comparing against it
	/// decides between a full payload and a position-only update.
	/// </summary>
	private int				lastFocusedID			= -1;
	/// <summary>
	/// Explored state recorded with the last full planet payload, so a planet that becomes explored
	/// while still hovered gets its details re-sent.
	/// </summary>
	private bool			lastFocusPlanetKnown	= false;
	/// <summary>
	/// Node whose tooltip position RefreshOverPosition keeps updating. It survives lastFocusedID
	/// being reset so a fading tooltip still follows, and OnFadeOutFinished clears it.
	/// </summary>
	private int				updatePositionID		= -1;
	/// <summary>
	/// Key of the structure whose tooltip is shown; while it is non-empty, ShowHoveringInfo returns
	/// early so node hovers cannot replace it.
	/// </summary>
	private string			lastFocusedStructure	= null;

	public SWFOverPlanetInfo(string swfPath) : base(swfPath, ScaleModeType.SM_ExactFit)
	{
		Priority				= 2;
	}

	public override void OnPopped(UIState byState)
	{
	}

	public override SWFMouseButton InterceptsMouseEvents()
	{
		// NONE lets clicks and hovers fall through to the galaxy view underneath.
		return SWFMouseButton.NONE;
	}

	public void Initialize()
	{
		Civilization civ = Client.GetLocalPlayerCivilization();

		// Cleared first so a repeated Initialize does not carry planets over from a previous
		// seeding.
		exploredNodes.Clear();

		foreach (KnownPlanetData knownPlanetData in civ.GetKnownPlanets())
		{
			if (exploredNodes.Contains(knownPlanetData.ID)) continue;

			Planet planet = knownPlanetData.PlanetBase;

			// Only planets the local civilization has explored are added; merely known planets
			// still show the unexplored marker.
			if (planet.WasExploredBy(civ))
			{
				exploredNodes.Add(knownPlanetData.ID);
			}
		}
	}

	/// <summary>
	/// Adds a planet as soon as it is visited, so its next hover shows details without another
	/// Initialize.
	/// </summary>
	public void OnPlanetVisited(int planetID)
	{
		if (exploredNodes.Contains(planetID))
			return;

		exploredNodes.Add(planetID);
	}
		
	/// <summary>
	/// IDs of planets whose details may be shown; read as known in both planet tooltip builders.
	/// </summary>
	private HashSet<int>	exploredNodes = new HashSet<int>();
		
	/// <summary>
	/// Measured against Time.realtimeSinceStartup, which is unaffected by Time.timeScale, so the
	/// dwell still completes while the game is paused.
	/// </summary>
	private const float delayedHoveringDuration = 0.5f;
	private int				delayedHoveringID;
	private float			delayedHoveringTime;

	public void ShowHoveringInfo(NavigationNode navNode)
	{				

		// After a gamepad motion warp, all three IDs are reset and the tooltip hidden, so the next
		// hover restarts the dwell and sends a full payload.
		var gmw = GameInput.Get().GamepadMotionWarp;
		if (gmw != null && gmw.JustWarped)
		{
			// force re-hover
			delayedHoveringID = -1;
			lastFocusedID = -1;
			updatePositionID = -1;

			CallSWFMethod("SetFocusedPlanet", string.Empty);
		}


		// A structure tooltip takes precedence over node hovers until ShowHoveringStructureInfo
		// clears it.
		if (lastFocusedStructure != null && !string.IsNullOrEmpty(lastFocusedStructure))
			return;

		if (navNode == null)
		{
			// Hides only if something was shown, so hovering empty space does not send a clear
			// call every frame.
			if (lastFocusedID != -1)
			{
				delayedHoveringID = -1;
				lastFocusedID = -1;
				CallSWFMethod("SetFocusedPlanet", string.Empty);
			}
			return;
		}

		// Example: node 7 is first hovered at 10.0 s, so the ID and time are stored and nothing is
		// shown. A call at 10.3 s returns (0.3 < 0.5), and a call at 10.6 s falls through to
		// display.
		if (delayedHoveringID != navNode.ID)
		{
			// Begin waiting to display info
			delayedHoveringID = navNode.ID;
			delayedHoveringTime = Time.realtimeSinceStartup;
			return;
		}

		if (Time.realtimeSinceStartup - delayedHoveringTime < delayedHoveringDuration)
		{
			// Still waiting to display info
			return;
		}

		// Other NavigationNode types produce no tooltip.
		if (navNode is Star)
		{
			ShowHoveringInfo(navNode as Star);
		}
		else if (navNode is Planet)
		{
			Planet planet = navNode as Planet;

			if (!planet.IsAntaranRelic())
			{
				ShowHoveringPlanetInfo(planet);
			}
			else
			{
				ShowHoveringAntaranRelicInfo(planet);
			}
			
		}
		else if (navNode is Warpgate)
		{
			ShowHoveringWargateInfo(navNode as Warpgate);
		}
	}

	private void ShowHoveringWargateInfo(Warpgate navNode)
	{
		
		StageGalaxyView stage				= GameStage.Ref.GetStage<StageGalaxyView>();
		// Warp gate visuals are looked up by node ID in the stage's warpGates collection.
		Vector2 pos = GetPlanetScreenPos(stage.warpGates[navNode.ID].transform.position);	

		// Every payload starts with x, y and the centre alignment; position-only calls send just
		// these three values.
		FlashString.Clear();
		FlashString.Append(pos.x);
		FlashString.Append(pos.y);
		FlashString.Append((int)Scaleform.GFX_AlignType.GFX_ALIGN_Center);

		if (navNode.ID != lastFocusedID)
		{
			lastFocusedID = navNode.ID;
			updatePositionID = lastFocusedID;
			FlashString.Append("WARP_POINT");
			FlashString.Append(true);
			CallSWFMethod("SetFocusedPlanet", FlashString.ToString());
		}
		else
		{
			CallSWFMethod("SetFocusedPlanetPos", FlashString.ToString());
		}
	}

	/// <summary>
	/// The full payload adds the localized star-type name, two flags, the description and a banner
	/// path built from the type name.
	/// </summary>
	private void ShowHoveringInfo(Star star)
	{
		StageGalaxyView stage				= GameStage.Ref.GetStage<StageGalaxyView>();
		Vector2 pos = GetPlanetScreenPos(stage.Get<NavNodeVisual>(star.ID).transform.position);
		FlashString.Clear();
		FlashString.Append(pos.x);
		FlashString.Append(pos.y);
		FlashString.Append((int)Scaleform.GFX_AlignType.GFX_ALIGN_Center);

		if (star.ID != lastFocusedID)
		{
			lastFocusedID = star.ID;
			updatePositionID = lastFocusedID;
			FlashString.Append(Localization.Get().GetText(star.starType.name));
			FlashString.Append(false);
			FlashString.Append(true);
			FlashString.Append(star.starType.description);
			FlashString.Append("assets/empire_management/banner_" + star.starType.name +".png");

		CallSWFMethod("SetFocusedPlanet", FlashString.ToString());
		}
		else
		{
			CallSWFMethod("SetFocusedPlanetPos", FlashString.ToString());
		}
	}

	/// <summary>
	/// Clears the tracked position only when no new focus arrived during the fade; a new hover
	/// keeps its own updatePositionID.
	/// </summary>
	public void OnFadeOutFinished()
	{
		if (lastFocusedID == -1)
			updatePositionID = -1;
	}

	/// <summary>
	/// Relic planets get a fixed localized name and description plus the biome banner, or the
	/// unexplored marker.
	/// </summary>
	private void ShowHoveringAntaranRelicInfo(Planet planet)
	{
		var civ = Client.GetUniverse().GetLocalPlayerCivilization();
		StageGalaxyView stage				= GameStage.Ref.GetStage<StageGalaxyView>();
		PlanetInfo		planetVisual		= stage.planets[planet.ID];
		Vector2 pos = GetPlanetScreenPos(planetVisual.transform.position);


		FlashString.Clear();
		FlashString.Append(pos.x);
		FlashString.Append(pos.y);
		FlashString.Append((int)Scaleform.GFX_AlignType.GFX_ALIGN_Center);


		bool known = exploredNodes.Contains(planet.ID);

		// Either the universe's show-all setting or local omniscience reveals details regardless
		// of exploration. Only true exploration is stored in lastFocusPlanetKnown, though.
		bool allKnown = false;
		if (civ.universe.showAllPlanets)
			allKnown |= true;

		if (civ != null && civ.IsOmniscient())
			allKnown |= true;
			
		if (known || allKnown)
		{
			// A full payload is sent when the node changes or its explored state flips since the
			// last full send.
			if (lastFocusedID != planet.ID || lastFocusPlanetKnown != known)
			{
			
				lastFocusedID = planet.ID;
				updatePositionID = lastFocusedID;
				lastFocusPlanetKnown = known;
				
				FlashString.Append(Localization.Get().GetText("FE_ANTARAN_RELIC_PLANET_NAME"));
				FlashString.Append(false);
				FlashString.Append(true);
			
			
				FlashString.Append(Localization.Get().GetText("FE_ANTARAN_RELIC_PLANET_DESCRIPTION"));
				FlashString.Append(planet.biome.banner);

				CallSWFMethod("SetFocusedPlanet", FlashString.ToString());
			}
			else
			{
				CallSWFMethod("SetFocusedPlanetPos", FlashString.ToString());
			}
		}
		else
		{
			if (lastFocusedID != planet.ID)
			{
				lastFocusedID = planet.ID;
				updatePositionID = lastFocusedID;

				// The unexplored payload is just a marker key and a flag after the position
				// prefix.
				FlashString.Append("PLANET_UNEXPLORED");
				FlashString.Append(true);
				CallSWFMethod("SetFocusedPlanet", FlashString.ToString());
			}
			else
			{
				CallSWFMethod("SetFocusedPlanetPos", FlashString.ToString());
			}
			
			// Marks the shown tooltip as unexplored so a later exploration fails the comparison
			// above and triggers a full refresh.
			lastFocusPlanetKnown = false;
		}

		lastFocusedID = planet.ID;
		updatePositionID = lastFocusedID;
	}

	/// <summary>
	/// Builds the planet tooltip from the civilization's known data when it exists, otherwise from
	/// the live planet. Both paths share the same field order so the Flash side can read either.
	/// </summary>
	private void ShowHoveringPlanetInfo(Planet planet)
	{
		StageGalaxyView stage				= GameStage.Ref.GetStage<StageGalaxyView>();
		var civ = Client.GetUniverse().GetLocalPlayerCivilization();
		bool known = exploredNodes.Contains(planet.ID);

		bool allKnown = false;
		if (civ.universe.showAllPlanets)
			allKnown |= true;

		if (civ != null && civ.IsOmniscient())
			allKnown |= true;
			
		PlanetInfo		planetVisual		= stage.planets[planet.ID];
		Vector2 pos = GetPlanetScreenPos(planetVisual.transform.position);


		FlashString.Clear();
		FlashString.Append(pos.x);
		FlashString.Append(pos.y);
		FlashString.Append((int)Scaleform.GFX_AlignType.GFX_ALIGN_Center);


		if (known || allKnown)
		{
			// knownPlanet can be null when details are shown only because of allKnown; the else
			// branch below handles that case.
			var knownPlanet = civ.GetKnownPlanetData(planet);

			if (lastFocusedID != planet.ID || lastFocusPlanetKnown != known)
			{
				lastFocusedID = planet.ID;
				updatePositionID = lastFocusedID;
				lastFocusPlanetKnown = known;
				
				if (knownPlanet != null)
				{
					
					// Asteroid fields send only their name and a flag and return early; focus was
					// already recorded above.
					if (knownPlanet.PlanetBase.IsAsteroidField())
					{
						FlashString.Append(knownPlanet.Name);
						FlashString.Append(true);

						CallSWFMethod("SetFocusedPlanet", FlashString.ToString());
						return;
					}
					
					FlashString.Append(knownPlanet.Name);
					FlashString.Append(false);
					FlashString.Append(false);
					
					FlashString.Append(knownPlanet.Size.name);
					FlashString.Append(knownPlanet.Size.level);
				
					FlashString.Append(knownPlanet.Biome.name);
					FlashString.Append(knownPlanet.Biome.classType);
				
					FlashString.Append(knownPlanet.MineralRichness.name);
					FlashString.Append(knownPlanet.MineralRichness.key);

					// With perks allowed, the race's own gravity-tolerance value is used,
					// otherwise the default. A multiplier other than 1.0 renders the gravity label
					// in red.
					string gravTolerancePerk = (string) ((Client.GetLocalPlayerCivilization().universe.allowPerks) ? (Client.GetLocalPlayerCivilization().race.GetRacialPerkValue("perk_gravity_tolerance")) : (Client.GetLocalPlayerCivilization().race.GetDefaultRacialPerkValue("perk_gravity_tolerance")));
					float gravPenalty = Client.GetLocalPlayerCivilization().race.GetNaturalGravityProductionMultiplier(knownPlanet.GravityLevel, gravTolerancePerk);

										
					if (gravPenalty != 1.0f)
						FlashString.Append("<font color='#ff0000'>" + Localization.Get().GetText("FE_GRAVITY_" + knownPlanet.GravityLevel.ToString()) +"</font>" );
					else
						FlashString.Append(Localization.Get().GetText("FE_GRAVITY_" + knownPlanet.GravityLevel.ToString()) );

					FlashString.Append("assets/racial_traits/gravity_" + knownPlanet.GravityLevel.ToString().ToLower() + ".png");
				
					// The outer struct holds the colony-trait entries: one per resource, an
					// optional moon, and a trailing empty string.
					FlashString.PushStruct();
					// Each resource becomes a nested struct of icon, quantity, description key and
					// uppercase localized name, inside the outer colony-traits struct.
					if (knownPlanet.PlanetaryResources.Count > 0)
					{
						string resourceIcon				= string.Empty;
						int resourceQuantity			= -1;
						string resourceKey				= string.Empty;
						string resourceName				= string.Empty;

						//draw the resources
						for (int i = 0; i < knownPlanet.PlanetaryResources.Count; i++)
						{
							resourceIcon = knownPlanet.PlanetaryResources.ElementAt(i).Key.icon;
							resourceQuantity = knownPlanet.PlanetaryResources.ElementAt(i).Value;
							resourceKey = knownPlanet.PlanetaryResources.ElementAt(i).Key.description;
							resourceName = knownPlanet.PlanetaryResources.ElementAt(i).Key.name;
							FlashString.PushStruct();
							FlashString.Append(resourceIcon);
							FlashString.Append(resourceQuantity);
							FlashString.Append(resourceKey);
							FlashString.Append(Localization.Get().GetText("UPPER:"+resourceName));
							FlashString.PopStruct();
						}
					}		

					if (planet.HasMoon())
					{
						// The moon entry reuses the resource layout with a fixed quantity of 1.
						FlashString.PushStruct();
						FlashString.Append("assets/resources/moon.png");
						FlashString.Append(1);
						FlashString.Append("UCP_MOON_TOOLTIP");
						FlashString.Append(Localization.Get().GetText("UPPER:UCP_EMPIRE_MANAGEMENT_MOON"));
						FlashString.PopStruct();
					}
					
					FlashString.Append(string.Empty);
					FlashString.PopStruct();						//end the colony traits struct
				
					FlashString.Append(knownPlanet.Biome.banner);
			
					// An owned colony sends race name, colour and logo; otherwise a single empty
					// string takes their place.
					if (knownPlanet.HasColony)
					{
						FlashString.Append(knownPlanet.ColonyData.owner.race.name);
						FlashString.Append(knownPlanet.ColonyData.owner.race.color);
						FlashString.Append(knownPlanet.ColonyData.owner.race.logo);
					}
					else
						FlashString.Append(string.Empty);
					
					// The estimated maximum population is appended only on this known-data path.
					FlashString.Append(knownPlanet.EstimateMaxPopulation());
				}
				else
				{
					
					// Fallback when no known data exists. It reads size and biome keys from the
					// planet itself and sends no population estimate.
					FlashString.Append(planet.Name);
					FlashString.Append(false);
					FlashString.Append(false);
					
					FlashString.Append(planet.Size.name);
					FlashString.Append(planet.Size.key);
				
					FlashString.Append(planet.Biome.name);
					FlashString.Append(planet.Biome.key);
				
					FlashString.Append(planet.MineralRichness.name);
					FlashString.Append(planet.MineralRichness.key);

					string gravTolerancePerk = (string) ((Client.GetLocalPlayerCivilization().universe.allowPerks) ? (Client.GetLocalPlayerCivilization().race.GetRacialPerkValue("perk_gravity_tolerance")) : (Client.GetLocalPlayerCivilization().race.GetDefaultRacialPerkValue("perk_gravity_tolerance")));
					float gravPenalty = Client.GetLocalPlayerCivilization().race.GetNaturalGravityProductionMultiplier(planet.GetGravityLevel(), gravTolerancePerk);

										
					if (gravPenalty != 1.0f)
						FlashString.Append("<font color='#ff0000'>" + Localization.Get().GetText("FE_GRAVITY_" + planet.GetGravityLevel().ToString()) +"</font>" );
					else
						FlashString.Append(Localization.Get().GetText("FE_GRAVITY_" + planet.GetGravityLevel().ToString()) );


					FlashString.Append("assets/racial_traits/gravity_" + planet.GetGravityLevel().ToString().ToLower() + ".png");
				
					FlashString.PushStruct();
					if (planet.planetaryResources.Count > 0)
					{
						string resourceIcon				= string.Empty;
						int resourceQuantity			= -1;
						string resourceKey				= string.Empty;
						string resourceName				= string.Empty;

						//draw the resources
						for (int i = 0; i < planet.planetaryResources.Count; i++)
						{
							resourceIcon = planet.planetaryResources.ElementAt(i).Key.icon;
							resourceQuantity = planet.planetaryResources.ElementAt(i).Value;
							resourceKey = planet.planetaryResources.ElementAt(i).Key.description;
							resourceName = planet.planetaryResources.ElementAt(i).Key.name;
							FlashString.PushStruct();
							FlashString.Append(resourceIcon);
							FlashString.Append(resourceQuantity);
							FlashString.Append(resourceKey);
							// Resource labels on this path are cut to the first three characters
							// of the uppercase localized name.
							FlashString.Append(Localization.Get().GetText("UPPER:"+resourceName).Substring(0,3));
							FlashString.PopStruct();
						}
					}				
					FlashString.Append(string.Empty);
					FlashString.PopStruct();						//end the colony traits struct
				
					FlashString.Append(planet.biome.banner);
			
					if (planet.HasColony())
					{
						FlashString.Append(planet.Colony.Owner.race.name);
						FlashString.Append(planet.Colony.Owner.race.color);
						FlashString.Append(planet.Colony.Owner.race.logo);
					}
					else
						FlashString.Append(string.Empty);
					
				}

				CallSWFMethod("SetFocusedPlanet", FlashString.ToString());
			}
			else
			{
				CallSWFMethod("SetFocusedPlanetPos", FlashString.ToString());
			}
		}
		else
		{
			if (lastFocusedID != planet.ID)
			{
				lastFocusedID = planet.ID;
				updatePositionID = lastFocusedID;

				FlashString.Append("PLANET_UNEXPLORED");
				FlashString.Append(true);
				CallSWFMethod("SetFocusedPlanet", FlashString.ToString());
			}
			else
			{
				CallSWFMethod("SetFocusedPlanetPos", FlashString.ToString());
			}
			
			lastFocusPlanetKnown = false;
		}

		lastFocusedID = planet.ID;
		updatePositionID = lastFocusedID;
	}
	
	/// <summary>
	/// Called to keep the tooltip on the tracked node; it returns without sending anything when
	/// nothing is tracked, the node no longer exists or it has no visual.
	/// </summary>
	public void RefreshOverPosition()
	{
		if (updatePositionID == -1) return;
		
		StageGalaxyView stage				= GameStage.Ref.GetStage<StageGalaxyView>();

		NavigationNode navNode =	Client.GetUniverse().GetObject<NavigationNode>(updatePositionID);
		Vector2 pos = Vector2.zero;
		if (navNode == null)
			return;
		
		NavNodeVisual planetVisual = stage.Get<NavNodeVisual>(navNode.ID);
		
		if (planetVisual == null)
			return;	
		
		pos = GetPlanetScreenPos(planetVisual.transform.position);		
		
		FlashString.Clear();
		FlashString.Append(pos.x);
		FlashString.Append(pos.y);
		FlashString.Append((int)Scaleform.GFX_AlignType.GFX_ALIGN_Center);

		CallSWFMethod("SetFocusedPlanetPos", FlashString.ToString());
	}

	/// <summary>
	/// The tooltip is placed at the pointer. The y value is flipped because input positions count
	/// from the bottom of the screen while Flash counts from the top: with a height of 1080,
	/// pointer y 300 becomes 780.
	/// </summary>
	private Vector2 GetPlanetScreenPos(Vector3 planetTransformPos)
	{
		Vector2 screenPos = new Vector2();
		screenPos.x = GameInput.Get().GetInputPosition().x;
		screenPos.y = Screen.height - GameInput.Get().GetInputPosition().y;
		return screenPos;
	}


	/// <summary>
	/// Structure tooltips use the same delayedHoveringID and dwell time as node hovers, keyed by
	/// the development's node ID, and set lastFocusedStructure once shown.
	/// </summary>
	internal void ShowHoveringStructureInfo(GalaxyTargeteable target)
	{
		ColonyStructureType structure = null;
		string structureKey = null;
		if (target != null && target.GetDevelopment() != null)
		{
			structure = target.GetDevelopment().GetStructure();
			if (structure != null)
				structureKey = structure.key;
		}
	
		
		
		// Only a structure different from the one already shown restarts the dwell; the same
		// structure falls through to the position update below.
		if (target != null && structure != null && lastFocusedStructure != structureKey)
		{
			
			//HOTKEYS HOVER
			if (delayedHoveringID != target.GetDevelopment().NodeID)
			{
				// Begin waiting to display info
				delayedHoveringID = target.GetDevelopment().NodeID;
				delayedHoveringTime = Time.realtimeSinceStartup;
			}			
			else // Is the player still hovering over same thing?
			{
		
				if (Time.realtimeSinceStartup - delayedHoveringTime < delayedHoveringDuration)
				{
					// Still waiting to display info
				}
				else // SHOW HOVER!
				{
					lastFocusedID = target.GetDevelopment().NodeID;
					updatePositionID = lastFocusedID;
					lastFocusedStructure = structureKey;
					Vector2 pos = GetPlanetScreenPos(target.transform.position);

					FlashString.Clear();
					FlashString.Append(pos.x);
				
					bool isOutpost = structure.IsMilitaryOutpost();
				
					FlashString.Append(pos.y);
					FlashString.Append((int) Scaleform.GFX_AlignType.GFX_ALIGN_Center);
					string initialName = target.GetDevelopment().GetStructure().GetName();

					// A relic research lab owned by the local major civilization on a relic planet
					// shows research progress instead of its name.
					if (target.GetDevelopment().GetStructure().key == AntaranCivilization.RELIC_RESEARCH_LAB && target.GetDevelopment().Owner is MajorCivilization && target.GetDevelopment().PlacementSource is Planet)
					{
						MajorCivilization mapMicivOwner = target.GetDevelopment().Owner as MajorCivilization;
					
						if (mapMicivOwner.ID == Client.GetLocalCivilizationID())
						{	//You see the progress on the research lab hover
							Planet relicPlanet = target.GetDevelopment().PlacementSource as Planet;

							if (relicPlanet.IsAntaranRelic())
							{
								
								
								#region Localised Research Progress
				
								//calculate the percentage
								int researchPercentInt = (int)(mapMicivOwner.GetAntaranRelicResearchProgress(relicPlanet) * 100.0f) ;
				
								//replace any $'s in the string with our percentage
								string researchString = Localization.Format("FE_ANTARAN_RUIN_RESEARCH_PROGRESS", researchPercentInt);
				
								// Progress is truncated to a whole percentage: 0.374 becomes 37
								// before being formatted into the localized text.
								initialName = researchString;
				
								#endregion Localised Research Progress

							}
					
					
						}
					
					}


					FlashString.Append(initialName);
					
					if (isOutpost)
					{
						// Another civilization's outpost, while a fleet icon is selected, empties
						// the buffer. The following SetFocusedPlanet call then receives an empty
						// string, the same payload used elsewhere to hide the tooltip.
						if (target.GetDevelopment().Owner.ID != Client.GetLocalCivilizationID() && GameStage.Ref.GetStage<StageGalaxyView>().fleetIcons3D.GetSelectedFleetIcon() != null)
						{

							FlashString.Clear();
					
						}
						else
						{
						
							FlashString.Append(false);
							FlashString.Append(true);
							FlashString.Append(StringEnrichment.Get().ToFlashIcon("dot") + Localization.Get().GetText("UPPER:FE_CARACTERISTICS") +"<BR>" + target.GetDevelopment().DevelopmentSource.GetOrbitalDefenseStatus(null));
							FlashString.Append("assets/empire_management/banner_military_outpost.png");
					
							FlashString.Append(target.GetDevelopment().DevelopmentSource.Owner.race.name);
							FlashString.Append(target.GetDevelopment().DevelopmentSource.Owner.race.color);
							FlashString.Append(target.GetDevelopment().DevelopmentSource.Owner.race.logo);
						}
					}
					else
					{
						// Non-outpost structures send only a flag after the name.
						FlashString.Append(true);		//mostlikely a relic lab
					}

					CallSWFMethod("SetFocusedPlanet", FlashString.ToString());
					return;
				}
			}
		}

		// When the pointer leaves, the tooltip is hidden only if a structure was shown and no node
		// holds focus. lastFocusedStructure is always cleared, so ShowHoveringInfo resumes.
		if (target == null)
		{
			if (lastFocusedStructure != null && lastFocusedID == -1)
				CallSWFMethod("SetFocusedPlanet", string.Empty);				//if we did not hover over something else, hover off the structure
			lastFocusedStructure = null;
		}
		else
		{
			// While a structure is hovered but not newly shown, only the position is refreshed.
			Vector2 pos = GetPlanetScreenPos(target.transform.position);

			FlashString.Clear();
			FlashString.Append(pos.x);
			if (structure != null)
			{
				bool outpost = structure.IsMilitaryOutpost();
			}

			FlashString.Append(pos.y);
			FlashString.Append((int) Scaleform.GFX_AlignType.GFX_ALIGN_Center);
			CallSWFMethod("SetFocusedPlanetPos", FlashString.ToString());
		}
	}
}
