/*
 * A random event that targets the colony's home star and randomizes its own lifetime. Once
 * launched, it pushes the universe's next available supernova turn back by the template's
 * cooldown.
 */
using System;
using Newtonsoft.Json;
using Backend.Settlements;
using Backend.Core;
using Galaxy;
using UnityEngine;
using UnityEngine.UI;
using Backend.Civilizations;

namespace Backend.RandomEvents
{
	[GameDataAttribute]
	public class TimeAnomalyEvent : RandomEventBase
	{
		
		public TimeAnomalyEvent()
		{
		}

		public TimeAnomalyEvent(Core.Universe localUniverse, RandomEvent template, Civilizations.Civilization civ, Colony colony)
			: base(localUniverse, template, civ, colony)
		{
            launchEndGNN = true;
			// Replaces the inherited ttl with a random draw bounded by it, plus 2; for example, a
			// draw of 3 gives 5.
			ttl = GetRandom().Next(ttl) + 2;
			targetStar = colony.ColonizedPlanet.homeStar;
		}
		

		public override void ApplyAttributes()
		{
			Client.UCPDebugLog("TimeAnomalyEvent::ApplyAttributes()", "RandomEvent");
			if( this.launched )
			{
                // The cooldown counts from the next turn: on turn 40 with a cooldown of "10", the
                // next supernova turn becomes 51. Int32.Parse throws if the attribute is not an
                // integer.
                this.universe.supernovaNextTurnAvailable = this.universe.turn + 1 + Int32.Parse(templateEvent.attributes["cooldown"]);
			}
		}
	} // public class TimeAnomalyEvent:RandomEventBase
} // namespace Backend.RandomEvents
