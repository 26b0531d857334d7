/*
 * A random event that shifts diplomatic disposition between the target civilization and one other
 * major civilization. The constructor picks that partner at random from the target's known living
 * major civilizations. ApplyAttributes parses the template's disposition-change attribute into a
 * reason and applies it to both sides of their relationship. GetNotificationTypeName picks the
 * notification key from the template's event type name.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Backend.Settlements;
using Backend.Core;
using Galaxy;
using UnityEngine;
using UnityEngine.UI;
using Backend.Diplomacy;
using Backend.Civilizations;

namespace Backend.RandomEvents
{
	
	[GameDataAttribute]
	public class DiplomaticIncidentEvent : RandomEventBase
	{
		
		public DiplomaticIncidentEvent()
		{
		}

		public DiplomaticIncidentEvent(Core.Universe localUniverse, RandomEvent template, Civilizations.Civilization civ, Colony colony)
			: base(localUniverse, template, civ, colony)
		{
			// The event's own random source picks one contact; when the list is empty, otherCiv is
			// not assigned here.
			GameRandom rand = GetRandom();
			List<MajorCivilization> politicalContacts = civ.GetKnownMajorCivilizationsAliveOnly();
			if(politicalContacts.Count > 0)
			{
				int contactID = rand.Next(politicalContacts.Count); 
				otherCiv = politicalContacts[contactID];
			}
		}

		public override void ApplyAttributes()
		{
			Client.UCPDebugLog("DiplomaticIncidentEvent::ApplyAttributes()::" + this.templateEvent.gnnEventTypeName + "::" + this.targetCiv.Name + " and " + this.otherCiv.Name, "RandomEvent");
			// Enum.Parse matches the attribute text to a DispositionChangeReason name regardless
			// of case and throws ArgumentException when no name matches.
			Relationship.DispositionChangeReason dispChangeReason = (Relationship.DispositionChangeReason) Enum.Parse(typeof(Relationship.DispositionChangeReason), templateEvent.attributes[RandomEvent.DISPOSITION_CHANGE], ignoreCase: true);
			targetCiv.GetRelationshipWith(otherCiv).AffectDispositionMutually(dispChangeReason);
		}

		public override string GetNotificationTypeName(string gnnEvent)
		{
			// The key comes from the template's type name alone: "Long 1" gives assassination,
			// "Short 2" cooperation, "Long 2" union, and any other value keeps misunderstanding.
			string gnnEventTypeName = this.templateEvent.gnnEventTypeName;
			string notificationTypeName = "notification_gnn_diplomatic_misunderstanding";
			if(gnnEventTypeName == "Long 1")
			{
				notificationTypeName = "notification_gnn_diplomatic_assassination";
			}
			else if(gnnEventTypeName == "Short 2")
			{
				notificationTypeName = "notification_gnn_diplomatic_cooperation";
			}
			else if(gnnEventTypeName == "Long 2")
			{
				notificationTypeName = "notification_gnn_diplomatic_union";
			}
			return notificationTypeName;
		}
	} // public class DiplomaticIncidentEvent:RandomEventBase
} // namespace Backend.RandomEvents
