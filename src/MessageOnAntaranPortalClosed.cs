using Backend.Core;
using Backend.Civilizations;
using Backend.Fleets;
using Backend.Galaxy;
using Backend.Settlements;

// Used to notificate the UI system to visually present the 'portal closes' event 
public class MessageOnAntaranPortalClosed : MessageQueueable {
    private Civilization closerCivilization;
    private Star star;
    
    /// <summary>
    /// This message is non-blocking, unlike the stellar converter message, and it carries no
    /// visibility data.
    /// </summary>
    public MessageOnAntaranPortalClosed(Civilization closerCivilization, Star star) : base(false) {
        this.closerCivilization = closerCivilization;
        this.star = star;
    }

    public Civilization GetCloserCivilization() { return closerCivilization; }

    public Star GetStar() { return star; }
}
