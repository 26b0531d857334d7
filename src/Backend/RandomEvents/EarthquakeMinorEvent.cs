/*
 * Minor earthquake event that demolishes a fixed number of randomly chosen ground structures on
 * the target colony, with the count taken from the template attributes.
 */
using Backend.Civilizations;
using Backend.Settlements;
using Backend.Core;
using Backend.Galaxy;

namespace Backend.RandomEvents
{
	[GameDataAttribute]
	public class EarthquakeMinorEvent : RandomEventBase
	{
		private const string BUILDINGS_TO_DESTROY = "buildingsToDestroy";

		public EarthquakeMinorEvent () {}

		public EarthquakeMinorEvent(Universe localUniverse, RandomEvent template, Civilization civ, Colony colony) : base(localUniverse, template, civ, colony) {}

		public override void ApplyAttributes()
		{
			var ammount = int.Parse(templateEvent.attributes[BUILDINGS_TO_DESTROY]);
			var random = GetRandom(0);


			for (var i = 0; i < ammount; i++)
			{
				var list = targetColony.GetGroundStructures();
				var count = list.Count;

				// Stops early once no ground structures remain, so a count larger than the list
				// just ends the loop.
				if (count == 0)
					break;

				var name = list[random.Next(count)].key;
				targetColony.DemolishStructure(name, Backend.Settlements.Settlement.LostReason.Earthquake, this);
			}
		}
	}
}
