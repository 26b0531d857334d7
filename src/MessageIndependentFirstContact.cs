/*
 * Queued first-contact message between a major civilization and an independent planet. The
 * independent civilization is taken from the owner of the planet's colony, and the long text is
 * its race's localized first-contact text.
 */
using Backend;
using Backend.Core;
using Backend.Galaxy;
using Backend.Civilizations;

public class MessageIndependentFirstContact : MessageQueueable
{
	public MajorCivilization mayorCiv;
	public IndependentCivilization civ;
	public Planet planet;

	public MessageIndependentFirstContact() : base(true)
	{
	}

	public MessageIndependentFirstContact(MajorCivilization mayorCiv, Planet planet, bool waitForCamera = false) : base(true)
	{
		this.mayorCiv = mayorCiv;
		civ = planet.Colony.Owner as IndependentCivilization;
		this.planet = planet;
		if (waitForCamera)
		{
			this.targets.Add(-13);
		}
	}

	public string LongDescription
	{
		get
		{
			return Localization.Get().GetText(civ.race.firstContactText);
		}
	}

	/// <summary>
	/// Only the client playing mayorCiv treats it as relevant.
	/// </summary>
	public override bool IsClientRelevant()
	{
		return Client.GetLocalCivilizationID() == mayorCiv.ID;
	}
}
