using Newtonsoft.Json;
using Backend.Settlements;
using Galaxy;
using UnityEngine;
using UnityEngine.UI;
using Backend.Galaxy;
using Backend.Core;
using Backend.Fleets;

namespace Backend.RandomEvents
{
	[GameDataAttribute]
	public class ShipwreckEvent : RandomEventBase
	{
		
		public ShipwreckEvent()
		{
		}

		public ShipwreckEvent(Core.Universe localUniverse, RandomEvent template, Civilizations.Civilization civ, Colony colony)
			: base(localUniverse, template, civ, colony)
		{
		}

		public override void ApplyAttributes()
		{
			GameRandom rand = GetRandom();

			// get a random ship of a CIV's random fleet, destroy it 
			int numFleets = this.targetCiv.fleets.Count;
			// Assumes the civilization has at least one fleet and that the chosen fleet has ships;
			// with an empty list, indexing throws.
			Fleet randomFleet = this.targetCiv.fleets[rand.Next(numFleets)];
			int numShips = randomFleet.Ships.Count;
			Ship ship = randomFleet.Ships[rand.Next(numShips)];
			// Name and location are captured before the ship is destroyed, while the ship and
			// fleet can still be read.
			ucpName = ship.blueprint.GetName();
			// keep track of destroyed ship's fleets location
			navNode = randomFleet.StarSystemNode;
			randomFleet.DestroyShip(ship, null, Fleet.DestroyReason.Shipwreck);
		}
	} // public class ShipwreckEvent:RandomEventBase
} // namespace Backend.RandomEvents
