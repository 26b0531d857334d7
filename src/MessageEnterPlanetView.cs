/*
 * A queued message asking to enter a planet's view. Both constructors pass true to the base, and
 * waitForCamera adds -13 to targets.
 */
using Backend.Core;
using Backend.Galaxy;

public class MessageEnterPlanetView : MessageQueueable
{
    public Planet planet;

    public MessageEnterPlanetView() : base(true)
    {
    }

    public MessageEnterPlanetView(Planet planet, bool waitForCamera = false) : base(true)
    {
        this.planet = planet;
        if (waitForCamera) {
            targets.Add(-13);
        }
    }
}
