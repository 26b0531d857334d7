/*
 * Runs the full-planet view of one planet. When the view is not opened by combat, OnPushed turns
 * on drag rotation, creates the building-info and planet SWFs and applies category filters. For a
 * colony owned by the local player, OnUpdate projects the planet's centre and radius to the screen
 * each frame to place the building widgets. FocusStructure turns the model to a structure and
 * marks it selected, and OnStructureCentered completes that focus by opening the structure popup
 * or resuming rotation. OnPopped turns drag off, resets the filters and widgets, and may return
 * the planet state to production.
 */
using UnityEngine;

using Backend.Core;
using Backend.Galaxy;

public class UIStateFullPlanet : UIState
{
    public Planet currentPlanet;
    public PlanetInfo currentPlanetVisual;
    public SWFPlanetBuildingInfo swfPlanetBuildingsInfo;
    public SWFPlanet swfFullPlanet;
    public Vector2 planetPositionProjection;
    public float planetRadiusProjection;
    public bool isPlayerColony;
    public string focusedStructure = string.Empty;
    public string finishedStructure = string.Empty;
    public bool triggeredByCombat = false;

    /// <summary>
    /// One flag per structure category, seven in all, each starting false.
    /// </summary>
    public bool [] categoryFilters = new bool[7];

    public UIStateFullPlanet(Planet planet, string focusedStructure, bool triggeredByCombat)
        : base(string.Empty)
    {
        this.Clear();

        currentPlanet = planet;
        // The constructor's structure key is stored as finishedStructure. The focusedStructure
        // field stays empty until FocusStructure sets it.
        finishedStructure = focusedStructure;
        this.triggeredByCombat = triggeredByCombat;
    }

    public override void OnPushed(UIState from)
    {
        // The visual is found by planet ID in the galaxy stage's planet table.
        currentPlanetVisual = GameStage.Ref.GetStage<StageGalaxyView>().planets[currentPlanet.ID];

        // True only for a Colony settlement owned by the local civilization. OnUpdate does nothing
        // otherwise.
        isPlayerColony = currentPlanet.Settlement != null &&
                         currentPlanet.Settlement is Backend.Settlements.Colony && 
                         currentPlanet.Settlement.Owner.ID == Backend.Core.Client.GetLocalCivilizationID();
        // When opened by combat, none of the setup below runs, so both SWF fields stay null and
        // OnUpdate skips widget placement.
        if (!triggeredByCombat)
        {

            DragRotate drag = null;
            if (currentPlanetVisual != null)
            {
                // Takes the first DragRotate under the visual, including inactive children.
                drag = currentPlanetVisual.GetComponentsInChildren<DragRotate>(true)[0];
            }

            if (drag != null)
            {
                drag.enabled = true;
            }

            currentPlanetVisual.structureBuilder.ShowArea(-1);

            swfPlanetBuildingsInfo = AddSWF<SWFPlanetBuildingInfo>("PlanetView/PlanetBuildingInfo.swf");
            swfPlanetBuildingsInfo.AddBuildingWidgets();

            swfFullPlanet = AddSWF<SWFPlanet>("PlanetView/Planet.swf");
            UIManager.Get().GetCurrentState().GetSWF<SWFPlanetBasis>().IsFullMode(true);
            swfFullPlanet.IsFullMode(true);
            swfFullPlanet.Refresh();
            swfFullPlanet.SetFilters(categoryFilters);
            // Runs after both SWFs exist because it writes to both. It sets category 0 to false
            // and pushes the whole filter array.
            OnChangeStructureCategories( 0, false); // Reset all filters

            // A finished structure gets its widget shown and the model turned to it.
            if (finishedStructure != string.Empty)
            {
                swfPlanetBuildingsInfo.SetBuildingWidgetVisibility(finishedStructure, true);
                FocusStructure(finishedStructure);
            }

            // When FocusStructure found a DragRotate, focusedStructure is now set and
            // auto-rotation stays off. Otherwise the planet auto-rotates.
            if (focusedStructure != string.Empty)
            {
                FocusStructure(focusedStructure);
            }
            else
            {
                currentPlanetVisual.autoRotate.enabled = true;
            }
        }
    }

    public override void OnCameraTransitionFinished()
    {
        // Once the camera reaches full view, a finished structure opens the production chooser.
        if (finishedStructure != string.Empty && swfFullPlanet != null)
        {
            swfFullPlanet.ShowChooseProduction();
        }
    }

    override public void OnUpdate(bool isCurrentState)
    {
        base.OnUpdate(isCurrentState);

        if (!isCurrentState || !isPlayerColony)
        {
            return;
        }

        if (swfPlanetBuildingsInfo != null)
        {
            planetPositionProjection = currentPlanetVisual.structureBuilder.GetPlanetScreenPos(currentPlanetVisual.transform.position);
            // The radius is the screen distance from the centre to a point PlanetRadius above it,
            // enlarged by 4%. A centre at (400,300) and a top at (400,200) give 100 × 1.04 = 104.
            planetRadiusProjection = (currentPlanetVisual.structureBuilder.GetPlanetScreenPos(currentPlanetVisual.transform.position + new Vector3(0, currentPlanetVisual.structureBuilder.PlanetRadius, 0)) - planetPositionProjection).magnitude * 1.04f;
            swfPlanetBuildingsInfo.UpdateBuildingWidgets(currentPlanetVisual.structureBuilder.GetBuildingsPositions(planetPositionProjection, planetRadiusProjection));
        }
    }

    public override void OnPopped(UIState to)
    {
        DragRotate drag = null;
        if (currentPlanetVisual != null)
        {
            drag = currentPlanetVisual.GetComponentsInChildren<DragRotate>(true)[0];
        }

        if (drag != null)
        {
            drag.enabled = false;
            currentPlanetVisual.autoRotate.enabled = true;
        }

        // Cleared before the focus handling below, so the DragRotate branch of FocusStructure is
        // skipped from here on.
        currentPlanetVisual = null;

        if (swfFullPlanet != null)
        {
            // A new array is all false, which clears every filter on the SWF.
            bool [] resetFilter = new bool[7];
            swfFullPlanet.SetFilters(resetFilter); // Resets filters
        }

        swfFullPlanet = null;
        
        if (swfPlanetBuildingsInfo != null)
        {
            swfPlanetBuildingsInfo.ClearBuildingWidgets();
            swfPlanetBuildingsInfo.OnHideStructureData();
        }
        swfPlanetBuildingsInfo = null;
        
        
        // Leaving after a finished structure sends the planet state to its production screen.
        if (finishedStructure != string.Empty)
        {
            UIManager.Get().GetState<UIStatePlanet>().GoToProduction();
            finishedStructure = string.Empty;
        }

        if (focusedStructure != string.Empty)
        {
            focusedStructure = string.Empty;

            FocusStructure(focusedStructure);

            if (currentPlanetVisual != null && currentPlanetVisual.autoRotate != null)
            {
                currentPlanetVisual.autoRotate.enabled = true;
            }
        }
    }

    public void OnChangeStructureCategories(int targetCategory, bool newValue)
    {
		// targetCategory must be 0 to 6, or the array index throws.
		categoryFilters[targetCategory] = newValue;

        if (swfFullPlanet != null )
        {            
            swfFullPlanet.SetFilters(categoryFilters);
        }
        else
        {
            Client.LogError("swfFullPlanet is null");
        }

        // Widget visibility follows the filters even when the planet SWF is missing.
        swfPlanetBuildingsInfo.SetBuildingWidgetsVisibility(categoryFilters);
    }

    override public bool OnEscape()
    {
        StageGalaxyView stage = GameStage.Ref.GetStage<StageGalaxyView>();

        // If the camera is in transition from Full to Planet we end the transition
        if (stage.galaxyCameraController.IsTransitioningFromFullToPlanet())
        {
            stage.galaxyCameraController.OnFullToPlanetTransitionEnded();
        }
        else if (stage.galaxyCameraController.showFullPlanet)
        {
            stage.galaxyCameraController.ToggleShowFullPlanet(triggeredByCombat, focusedStructure);
        }

        return true;
    }

    public void HideBack()
    {
    }

    internal void OnRotationEngaged()
    {
    }

    internal void OnRotationReleased()
    {
    }

    internal void OnStructureCentered()
    {
        // With no finished structure, a click is simulated at the focused structure's screen
        // position so the building-info SWF opens its popup. Otherwise focus is dropped and
        // auto-rotation resumes.
        if (finishedStructure == string.Empty)
        {
            Vector2 screenPos = currentPlanetVisual.structureBuilder.GetBuildingPositionOnScreen(focusedStructure);
            UIManager.Get().DispatchMessage<SWFPlanetBuildingInfo>(new MessagePlanetStructureClick(focusedStructure, screenPos.x, screenPos.y, true));
        }
        else
        {
            DragRotate drag = null;
            if (currentPlanetVisual != null)
            {
                drag = currentPlanetVisual.GetComponentsInChildren<DragRotate>(true)[0];
            }

            if (drag != null)
            {
                focusedStructure = string.Empty;
            }

            currentPlanetVisual.autoRotate.enabled = true;
        }
    }

    public void FocusStructure(string structureKey)
    {
        DragRotate drag = null;
        if (currentPlanetVisual != null)
        {
            drag = currentPlanetVisual.GetComponentsInChildren<DragRotate>(true)[0];
        }

        if (drag != null)
        {
            currentPlanetVisual.autoRotate.enabled = false;

            // An empty key centres on a null target.
            drag.CenterOnTarget((structureKey != string.Empty) ? currentPlanetVisual.structureBuilder.GetIconObject(structureKey) : null);

            // The focus key is only stored when a DragRotate exists, but the SWF selection below
            // is updated either way.
            this.focusedStructure = structureKey;
        }

        if (swfPlanetBuildingsInfo != null)
        {
            swfPlanetBuildingsInfo.CallSWFMethod("SetSelected", structureKey);
        }
    }

    internal void OnBuildingPopupClosed()
    {
        // Closing the popup clears both the model focus and the SWF selection.
        FocusStructure(string.Empty);
    }

    internal void OnStructureScrapped(string structureKey)
    {
        currentPlanetVisual.structureBuilder.RemoveBuilding(structureKey);
    }
}
