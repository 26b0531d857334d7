/*
 * Asks the client to show an independent civilization's planet. It adds the fixed target -13 when
 * waitForCamera is set and carries a flag saying whether to open the planet view.
 */
using Backend;
using Backend.Civilizations;

public class MessageShowIndependentPlanet : Backend.Core.MessageQueueable
{
    public IndependentCivilization civ;
    public bool showViewPlanet;

    public MessageShowIndependentPlanet() : base(true)
    {
    }
    public MessageShowIndependentPlanet(IndependentCivilization civ, bool waitForCamera = false, bool showViewPlanet = false) : base(true)
    {
        this.civ = civ;
        if (waitForCamera)
        {
            targets.Add(-13);
        }
        this.showViewPlanet = showViewPlanet;
    }
}
