/*
 * Queued message to show or hide a spy agent's portrait, recording the spy's ID in the inherited
 * targets and its current colony location.
 */
using Backend.Espionage;
using Backend.Galaxy;
using Backend.Core;

public class MessageToggleAgentPortrait : MessageQueueable
{
    public SpyAgent targetSpy;
    public CelestialBody atPlanet;
    public bool show = true;

    public MessageToggleAgentPortrait(SpyAgent spy, bool show = true) : base(true)
    {
        if (spy != null && targets != null)
        {
            targets.Add(spy.ID);
            atPlanet = spy.CurrentColonyLocation;
        }

        this.show = show;
        targetSpy = spy;
    }
}
