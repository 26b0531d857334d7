/*
 * Global settings that reduce production-finished notifications, loaded from a YAML mapping into
 * static fields. DeSerializeGlobalMapping overwrites only the keys it recognizes, and
 * shouldNotifyFinishedProduction reads them. NotificationPollutionHigh uses
 * POLLUTION_WARNING_ON_TURN as its warning window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Backend.Civilizations;
using QiHe.Yaml.Grammar;
using Backend.Galaxy;
using Backend.Core;

namespace  Backend.Settlements
{
	[GameDataAttribute]
	public class NotificationReduction : ObjectBase
	{
		public static int ON_TURN = 100;
		public static List<string> items = new List<string>();
		
		public static int POLLUTION_WARNING_ON_TURN =5;
		public static int FOOD_WARNING_ON_TURN =5;
		
		public static void DeSerializeGlobalMapping(Mapping source)
		{
			if (source == null)
				return;
			
			foreach (var kvp in source.Entries)
			{
				switch (((Scalar)kvp.Key).Text)
				{
					case "ON_TURN": 
					{
						ON_TURN = int.Parse(kvp.Value.ToString());
						break;
					}
					case "NOTIFY_ON_COMPLETION": 
					{
						// Replaces the whole list with the sequence entries converted to strings.
						items = ((Sequence)kvp.Value).Entries.Select(e => e.ToString()).ToList();
						break;
					}
					case "POLLUTION_WARNING_ON_TURN":
					{
						POLLUTION_WARNING_ON_TURN = int.Parse(kvp.Value.ToString());
						break;
					}
					case "FOOD_WARNING_ON_TURN":
					{
						FOOD_WARNING_ON_TURN = int.Parse(kvp.Value.ToString());
						break;
					}
					default:
					{
						// Unknown keys are ignored and keep current values.
						break;
					}
				}
			}

		}

		public static bool shouldNotifyFinishedProduction(IBuildable buildable, Colony colony)
		{
			// Before turn ON_TURN, every finished item is notified.
			if (Client.GetUniverse().turn < ON_TURN)
				return true;
			// After that, colony projects and structures still notify for human-controlled major
			// civilizations, except in colonies they have flagged.
			if ((buildable is ColonyProject || buildable is ColonyStructureType) && colony.Owner is MajorCivilization && !((MajorCivilization)colony.Owner).IsAIControlled() && !((MajorCivilization)colony.Owner).flaggedColonies.Contains(colony))
				return true;
			
			// Otherwise, only identifiers listed under NOTIFY_ON_COMPLETION notify.
			return items.Contains(buildable.GetIdentifierAsString());
		}

		public NotificationReduction ()
		{

		}
	}
	
}
