/// <summary>
/// Queueable backend message carrying a planet visual, passing true to the base constructor;
/// ToString appends the planet's own text.
/// </summary>
public class MessagePlanetView : Backend.Core.MessageQueueable {
    public PlanetInfo planetInfo;
    public MessagePlanetView(PlanetInfo planetInfo) : base(true) {
        this.planetInfo = planetInfo;
    }
    
    public override string ToString() {
        return base.ToString() + " to " + planetInfo.ToString();
    }
}
