/*
 * Carries an Antaran portal opening for UI presentation. It records the turn, the opening
 * civilization, the star and a visibility bit field at creation, and exposes per-civilization
 * visibility through IsVisible.
 */
using Backend.Core;
using Backend.Civilizations;
using Backend.Fleets;
using Backend.Galaxy;
using Backend.Settlements;

// Used to notificate the UI system to visually present the 'portal opens' event 
public class MessageOnAntaranPortalOpened : MessageQueueable
{
    private int turn;
    private Civilization openerCivilization;
    private Star star;
    private BitField visibility;
    
    public MessageOnAntaranPortalOpened(Civilization openerCivilization, Star star, BitField visibility) : base(false)
    {
        // The turn is read from the opener's universe when the message is built, not when it is
        // presented.
        this.turn = openerCivilization.universe.turn;
        this.openerCivilization = openerCivilization;
        this.star = star;
        this.visibility = visibility;
    }
    
    public int GetTurn() { return turn; }
    
    public Civilization GetOpenerCivilization() { return openerCivilization; }

    public Star GetStar() { return star; }

    /// <summary>
    /// Tests this civilization's index bit in the bit field passed to the constructor.
    /// </summary>
    public bool IsVisible(Civilization civilization) {
        return visibility.Get(civilization.index);
    }
}
