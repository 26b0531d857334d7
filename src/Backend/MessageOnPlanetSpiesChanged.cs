/*
 * Planet-changed message that also carries a civilization, stored as spy and exposed read-only
 * through Spy.
 */
using Backend.Galaxy;
using Backend.Fleets;
using Backend.Core;

namespace Backend
{
	public class MessageOnPlanetSpiesChanged : MessageOnPlanetChanged
	{
		private Civilizations.Civilization spy;

		public MessageOnPlanetSpiesChanged(Planet planetChanged, Civilizations.Civilization spy) : base(planetChanged)
		{
			this.spy = spy;
		}

		public Civilizations.Civilization Spy
		{
			get { return this.spy; }
		}
	}
}
