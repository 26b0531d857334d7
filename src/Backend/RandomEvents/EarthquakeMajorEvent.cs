/*
 * Major earthquake event on the target colony. It demolishes a share of the ground structures,
 * chosen at random, and then kills a share of the population. Both percentages are read from the
 * template attributes.
 */
using UnityEngine;

using Backend.Civilizations;
using Backend.Settlements;
using Backend.Core;
using Backend.Galaxy;
	
namespace Backend.RandomEvents
{
	[GameDataAttribute]
	public class EarthquakeMajorEvent : RandomEventBase
	{
		private const string BUILDINGS_DESTROYED_PERCENTAGE = "buildingsDestroyedPercentage";
		private const string POPULATION_KILLED_PERCENTAGE = "populationKilledPercentage";

		public EarthquakeMajorEvent () {}

		public EarthquakeMajorEvent(Universe localUniverse, RandomEvent template, Civilization civ, Colony colony) : base(localUniverse, template, civ, colony) {}

		public override void ApplyAttributes()
		{
			//Destroy a percentage of the ground structures
			var percentage = (float)Utils.ParseFloat(templateEvent.attributes[BUILDINGS_DESTROYED_PERCENTAGE]);
			var ammount = targetColony.GetGroundStructures().Count;
			// The demolition count is rounded from the initial total: for 7 structures at 0.3, 2.1
			// rounds to 2 demolitions.
			var destroy = Mathf.RoundToInt(ammount * percentage);
			var random = GetRandom(0);

			for (var i = 0; i < destroy; i++)
			{
				// Recounted on each pass because every demolition shrinks the list.
				ammount = targetColony.GetGroundStructures().Count;
				var name = targetColony.GetGroundStructures()[random.Next(ammount)].key;
				targetColony.DemolishStructure(name, Backend.Settlements.Settlement.LostReason.Earthquake, this);
			}

			//Kill a percentage of population
			var value = (float)Utils.ParseFloat(templateEvent.attributes[POPULATION_KILLED_PERCENTAGE]);
			// Population drops one step at a time. For 10 population at 0.25, the result is 2.5,
			// and Mathf.RoundToInt rounds halves to even, giving 2.
			var killed = Mathf.RoundToInt(targetColony.Population * value);
			
			for (var i = 0; i < killed; i++)
				targetColony.DecreasePopulation(false);
		}
	}
}
