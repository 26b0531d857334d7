/*
 * A random event that moves the target colony's planet one step along the mineral richness scale:
 * up for positive templates, down otherwise. After the change it refreshes the target
 * civilization's known data for that planet. It then dispatches a planet-refresh message and a
 * colony-economy message, so the data is updated before anyone is notified.
 */
using Newtonsoft.Json;
using Backend.Settlements;
using Galaxy;
using UnityEngine;
using UnityEngine.UI;
using Backend.Galaxy;

namespace Backend.RandomEvents
{
	[GameDataAttribute]
	public class MineralEvent : RandomEventBase
	{
		public MineralEvent()
		{
		}
		

		public MineralEvent(Core.Universe localUniverse, RandomEvent template, Civilizations.Civilization civ, Colony colony)
			: base(localUniverse, template, civ, colony)
		{
		}

		/// <summary>
		/// Steps one level down the scale ultra_rich, rich, abundant, poor, ultra_poor; ultra_poor
		/// and any unlisted key come back unchanged, so the lowest richness cannot fall further.
		/// </summary>
		private string GetWorseMineralRichness(string previousRichness)
		{
			switch(previousRichness)
			{
			case "planetmineralrichness_ultra_rich": return "planetmineralrichness_rich";
			case "planetmineralrichness_rich": return "planetmineralrichness_abundant";
			case "planetmineralrichness_abundant": return "planetmineralrichness_poor";
			case "planetmineralrichness_poor": return "planetmineralrichness_ultra_poor";
			default: return previousRichness;
			}
		}

		/// <summary>
		/// The upward mirror of GetWorseMineralRichness; ultra_rich and unlisted keys come back
		/// unchanged, so a positive event on an ultra-rich planet leaves its key as it was.
		/// </summary>
		private string GetBetterMineralRichness(string previousRichness)
		{
			switch(previousRichness)
			{
			case "planetmineralrichness_ultra_poor": return "planetmineralrichness_poor";
			case "planetmineralrichness_poor": return "planetmineralrichness_abundant";
			case "planetmineralrichness_abundant": return "planetmineralrichness_rich";
			case "planetmineralrichness_rich": return "planetmineralrichness_ultra_rich";
			default: return previousRichness;
			}
		}

		public override void ApplyAttributes()
		{
			if(templateEvent.isPositive)
			{
				targetColony.ColonizedPlanet.OnMineralRichnessChanged(Galaxy.PlanetMineralRichnessType.Get(this.GetBetterMineralRichness(targetColony.ColonizedPlanet.MineralRichness.key)));
			}
			else
			{
				targetColony.ColonizedPlanet.OnMineralRichnessChanged(Galaxy.PlanetMineralRichnessType.Get(this.GetWorseMineralRichness(targetColony.ColonizedPlanet.MineralRichness.key)));
			}

			// Runs after the richness change and before the messages below, so the civilization's
			// recorded data already shows the new richness when they go out.
			this.targetCiv.GetKnownPlanetData(targetColony.ColonizedPlanet).Refresh();
			
			this.universe.DispatchMessage(new MessageRefreshPlanet(targetColony.ColonizedPlanet.ID, null));
			this.universe.DispatchMessage(new global::Galaxy.MessageOnColonyEconomyChanged(targetColony.ColonizedPlanet, targetColony.Owner, global::Galaxy.MessageOnColonyEconomyChanged.Reason.Unknown));
		}
	} // public class MineralEvent:RandomEventBase
} // namespace Backend.RandomEvents
