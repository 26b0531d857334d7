/*
 * Bridges MessageOnGalaxyEvent messages to a Scaleform movie. Each message is sent to the movie
 * through AddGalaxyEvent, stored under its contextA string, and reported to the synchronizator as
 * a started animation. The movie reports back through OnAnimEnded with that same string, which
 * ends the animation and drops the stored event. UpdatePositions resends the position of every
 * stored event, and OnAdded/OnRemoved bound the period in which messages are observed.
 */
using Backend;
using Backend.Core;
using System.Collections.Generic;
using UnityEngine;

public class SWFGalaxyEvents : SWFMovie
{
    /// <summary>
    /// Events whose Flash animation has not ended, keyed by contextA.ToString(), with at most one
    /// entry per contextA.
    /// </summary>
    private Dictionary<string, MessageOnGalaxyEvent> events = new Dictionary<string, MessageOnGalaxyEvent>();

	public SWFGalaxyEvents(string swfPath) : base(swfPath, Scaleform.ScaleModeType.SM_NoScale)
	{
	}

    public override void OnAdded(UIState byState)
    {
        base.OnAdded(byState);
		// Clears on both add and remove (OnRemoved first reports the pending animations as ended),
		// so a late end callback from an earlier session is ignored.
		events.Clear();
        VelnotoGame.Get().MsgSink.RegisterObserver<MessageOnGalaxyEvent>(this, -1);
    }

    public override void OnRemoved(UIState byState)
    {
        base.OnRemoved(byState);
        // Every pending animation is reported as ended before the dictionary is cleared. The loop
        // works on a copy of the values so that it does not depend on the dictionary staying
        // unchanged while notifications run.
        foreach (MessageOnGalaxyEvent pending in new List<MessageOnGalaxyEvent>(events.Values))
            VelnotoGame.Get().synchronizator.NotifyAnimationEnded(pending.contextA);
        events.Clear();
        VelnotoGame.Get().MsgSink.UnregisterObserver<MessageOnGalaxyEvent>(this, -1);
    }

	public override void OnMessage(Message message)
	{
		if (message.IsType<MessageOnGalaxyEvent>())
		{
			MessageOnGalaxyEvent msg = (MessageOnGalaxyEvent)message;
            StageGalaxyView stage = GameStage.Ref.GetStage<StageGalaxyView>();
            // Is2DFeedbackVisibleOnStarSystem always returns false, so this is effectively the
            // galaxy-zoom flag.
            bool visible = stage.galaxyCameraController.IsZoomShowingGalaxy() || msg.Is2DFeedbackVisibleOnStarSystem();
			Vector2 pos = msg.GetPos(msg.contextA);

            CallSWFMethod("AddGalaxyEvent", new object[] {
                msg.contextA.ToString(),
                msg.GetFlashType(),
                pos.x,
                pos.y,
                (int)msg.colorA,
                (int)msg.colorB,
                visible
            });
            // An event with the same contextA that is still animating is ended and replaced.
            MessageOnGalaxyEvent previous;
            if (events.TryGetValue(msg.contextA.ToString(), out previous))
                VelnotoGame.Get().synchronizator.NotifyAnimationEnded(previous.contextA);
            events[msg.contextA.ToString()] = msg;
            VelnotoGame.Get().synchronizator.NotifyAnimationStarted(msg.contextA, msg);
		}
	}

    public void OnAnimEnded(string hash)
    {
        // Unknown keys are ignored, such as an end that arrives after OnRemoved has cleared the
        // dictionary.
        if (events.ContainsKey(hash))
        {
            VelnotoGame.Get().synchronizator.NotifyAnimationEnded(this.events[hash].contextA);
            events.Remove(hash);
        }
    }

    public void UpdatePositions()
    {
        // Skips the Flash call entirely when nothing is animating.
        if (this.events.Keys.Count == 0)
            return;

        StageGalaxyView stage = GameStage.Ref.GetStage<StageGalaxyView>();
        FlashString.Clear();
        foreach (string hash in this.events.Keys)
        {
            MessageOnGalaxyEvent msg = this.events[hash];
            bool visible = stage.galaxyCameraController.IsZoomShowingGalaxy() || msg.Is2DFeedbackVisibleOnStarSystem();

            // Each event becomes one struct holding its key, x, y and visibility.
            FlashString.PushStruct();
            FlashString.Append(hash);
            Vector2 pos = msg.GetPos(msg.contextA);
            FlashString.Append(pos.x);
            FlashString.Append(pos.y);
            FlashString.Append(visible);
            FlashString.PopStruct();
        }
        // Positions are already in Flash frame units, so the scale passed is fixed at 1.
        float scale = 1f;
        CallSWFMethod("SetPositions", new object[] {
            FlashString.ToString(),
            scale
        });

    }
}
