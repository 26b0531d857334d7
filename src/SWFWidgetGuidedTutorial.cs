/*
 * Shows guided-tutorial hint widgets anchored to world positions, batching changes through an
 * ABMManager of tutorial steps that reports to this listener. Show and Hide record or drop a step
 * together with its world position and message. The movie is updated only when
 * FlushFrameChangesToFlash runs the manager's Flush, which leads to DoAddABMElements or
 * DoRemoveABMElements. The widget never intercepts mouse events. Positions are mapped into a Flash
 * space centred at (960, 540).
 */
using System.Collections.Generic;
using Scaleform;
using UnityEngine;

public class SWFWidgetGuidedTutorial : SWFMovie, ABMManager<MessageGuidedTutorial.Step>.Listener
{
    private const float FLAHEIGHT = 1080;
    private const float FLAWIDTH_HALF = 960;
    private const float FLAHEIGHT_HALF = 540;

     /// <summary>
     /// tut, posByStep and infoByStep are kept in step: every step added to the manager has an
     /// entry in both dictionaries until Hide or HideAll removes it.
     /// </summary>
     private ABMManager<MessageGuidedTutorial.Step> tut = new ABMManager<MessageGuidedTutorial.Step>();
    private Dictionary<MessageGuidedTutorial.Step, Vector3> posByStep = new Dictionary<MessageGuidedTutorial.Step, Vector3>();
    private Dictionary<MessageGuidedTutorial.Step, MessageGuidedTutorial> infoByStep = new Dictionary<MessageGuidedTutorial.Step, MessageGuidedTutorial>();
    
    public SWFWidgetGuidedTutorial(string swfPath) : base(swfPath, ScaleModeType.SM_NoScale)
    {
        Priority = 1;
        tut.SetListener(this);
    }

    public override SWFMouseButton InterceptsMouseEvents()
    {
        return SWFMouseButton.NONE;
    }

    public void Show(MessageGuidedTutorial guidedMessage, Vector3 worldPos)
    {
        // Dictionary.Add throws if the step is already shown, so hide a step before showing it
        // again.
        tut.Add(guidedMessage.CurrentStep);
        posByStep.Add(guidedMessage.CurrentStep, worldPos);
        infoByStep.Add(guidedMessage.CurrentStep, guidedMessage);
    }

    public void Hide(MessageGuidedTutorial.Step step)
    {
        tut.Remove(step);
        posByStep.Remove(step);
        infoByStep.Remove(step);
    }

    public void HideAll()
    {
        tut.Cleanup();
        posByStep.Clear();
        infoByStep.Clear();

        // Flushes right away so the cleared state reaches the movie without waiting for the next
        // frame flush.
        FlushFrameChangesToFlash();
    }

    public void FlushFrameChangesToFlash()
    {
        tut.Flush();
    }

    public bool IsValid(MessageGuidedTutorial.Step element)
    {
        return true;
    }

    public void DoAddABMElements(List<MessageGuidedTutorial.Step> elementsToAdd)
    {
        // planetInfoScale comes from the galaxy camera's zoom curve and is sent with every added
        // widget, so StageGalaxyView must be present.
        StageGalaxyView galaxyStage =  GameStage.Ref.GetStage<StageGalaxyView>();
        float planetInfoScale = 0f;
        planetInfoScale = galaxyStage.galaxyCameraController.planetInfoScaleCurve.Evaluate(galaxyStage.galaxyCameraController.zoom);

        foreach (MessageGuidedTutorial.Step step in elementsToAdd)
        {
            Vector3 worldPositionKeyArea = posByStep[step];
            MessageGuidedTutorial guidedMessage = infoByStep[step];

            Vector2 screenPositionKeyAreaFlash = GetWorldToScreenPos(worldPositionKeyArea);

            FlashString.Clear();
            FlashString.Append(step.ToString());

            int arrowUIDirection = GetArrowDirectionByScreenPosition(screenPositionKeyAreaFlash);

            FlashString.Append(0);
            FlashString.Append(guidedMessage.keyHelpTitle); 
            FlashString.Append(guidedMessage.keyHelpDescription); 
            // Scales a 30-unit offset with screen height. A 1080-pixel screen gives mod 1 and a
            // total offset of 35; a 720-pixel screen gives about 0.667 and about 25.
            float mod = Screen.height / FLAHEIGHT;
            FlashString.Append(screenPositionKeyAreaFlash.x + 5 + mod * 30 ); 
            FlashString.Append(screenPositionKeyAreaFlash.y + 5 + mod * 30 ); 
            FlashString.Append((int)guidedMessage.mouseClickType);
            FlashString.Append(planetInfoScale);
            
            string ss = FlashString.ToString();
            if(ss!= string.Empty)   
                this.CallSWFMethod("AddWidgetGuidedTutorial", ss);
        }
    }

    public void DoRemoveABMElements(List<MessageGuidedTutorial.Step> elementsToRemove)
    {
        // Any batch of removals results in one RemovePlanetInfo call with no step id.
        this.CallSWFMethod("RemovePlanetInfo", string.Empty);
    }

    public void DoRefreshNotChangedABMElements(List<MessageGuidedTutorial.Step> elementsToRefresh)
    {
    }

    public void DoRefreshChangedABMElements(List<MessageGuidedTutorial.Step> elementsToRefresh)
    {
    }

    public string ABMDebugName()
    {
        return this.GetType().Name;
    }

    /// <summary>
    /// Chooses a quadrant relative to the centre, where y grows downward: left-bottom gives 3,
    /// left-top 4, right-bottom 1, right-top 2. Points exactly on a centre line fall to the right
    /// or top branch.
    /// </summary>
    private int GetArrowDirectionByScreenPosition(Vector2 screenPos)
    {
        if((screenPos.x - FLAWIDTH_HALF) < 0)
        {
            if((screenPos.y - FLAHEIGHT_HALF) > 0)
                return 3;
            else
                return 4;
        }
        else
        {
            if((screenPos.y - FLAHEIGHT_HALF) > 0)
                return 1;
            else
                return 2;
        }
    }

    /// <summary>
    /// Maps viewport coordinates into Flash space. The offset from the viewport centre is scaled by
    /// the real screen size and added to (960, 540), with y flipped. For example, viewport (0.75,
    /// 0.25) on a 1920x1080 screen gives (1440, 810).
    /// </summary>
    private Vector2 GetWorldToScreenPos(Vector3 worldPos)
    {
        Vector2 screenPosKeyArea = new Vector2();
        Vector3 posInViewport = GameStage.Ref.gameCamera.WorldToViewportPoint(worldPos);

        screenPosKeyArea.x = FLAWIDTH_HALF + ((posInViewport.x - 0.5f) * Screen.width);
        screenPosKeyArea.y = FLAHEIGHT_HALF +  ((0.5f - posInViewport.y) * Screen.height);

        return screenPosKeyArea;
    }
}
