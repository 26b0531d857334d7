/*
 * Static data that describes one kind of notification, loaded from a YAML mapping.
 * DeSerializeMappingEntry is called for each entry, and each recognized key sets its matching
 * field. Keys it does not recognize are ignored, and fields whose keys are absent keep their
 * initializer defaults.
 */
using System;
using QiHe.Yaml.Grammar;
using System.Collections.Generic;
using Backend.Notifications;

namespace Backend.Notifications
{
	[GameStaticData]
	public class NotificationType : SerializedData<NotificationType>
	{
        public bool unique = false;
		public int priorityNumber = 0;
        public bool showOnlyPlayerTurn = false;

        //Unused , might be keeped if we need to have a variable part remnplacing a specific Ref
        static Dictionary<string, int> variableReferenceValues;
        static Dictionary<string, int> variableReplacements;
        public string titleKey = string.Empty;
		public string icon = string.Empty;
		public string soundKey = string.Empty;
		public bool removeOnClick = true;
		public bool show = true;
		public Notification.Priority priority = Notification.Priority.Moderate;
		/// <summary>
		/// Actions run on click, listed in the order they appear in the data.
		/// </summary>
		public List<NotificationScripted.ScriptedAction> actions = new List<NotificationScripted.ScriptedAction>();

		public NotificationType()
		{
		}
		/// <summary>
		/// Reads the entry's key as a scalar. Enum.Parse is case-sensitive, and it, int.Parse and
		/// bool.Parse all throw on text they cannot parse.
		/// </summary>
		public override void DeSerializeMappingEntry(MappingEntry entry)
		{
			switch (((Scalar)entry.Key).Text) {
				case "titleKey":
					titleKey = ((Scalar)entry.Value).Text;
					break;
				case "icon":
					icon = ((Scalar)entry.Value).Text;
					break;
				case "sound":
					soundKey = ((Scalar)entry.Value).Text;
					break;
				case "priority":
					string priorityString = ((Scalar)entry.Value).Text;
					// The text must match a Notification.Priority member name exactly.
					priority = (Notification.Priority)Enum.Parse(typeof(Notification.Priority), priorityString);
					break;
				case "priorityNumber":
					priorityNumber = int.Parse(((Scalar)entry.Value).Text);
					break;
				case "removeOnClick":
					removeOnClick = bool.Parse(((Scalar)entry.Value).Text);
					break;
				case "unique":
					unique = bool.Parse(((Scalar)entry.Value).Text);
					break;
				case "show":
					show = bool.Parse(((Scalar)entry.Value).Text);
					break;
				case "showOnlyPlayerTurn":
					showOnlyPlayerTurn = bool.Parse(((Scalar)entry.Value).Text);
					break;
				// Replaces any earlier list. Each sequence item is a mapping, and only its
				// "action" entries add actions. For example, two items with CAMERA_FOCUS and
				// PLANET_VIEW give those two actions in that order.
				case "actionsOnClickOn":
					actions.Clear();
					List<DataItem> l = ((Sequence)entry.Value).Entries;
					foreach (Mapping e in l) {
						foreach (MappingEntry entr in e.Entries) {
							switch (((Scalar)entr.Key).Text) {
								case "action":
									string actionString = ((Scalar)entr.Value).Text;
									var action = (NotificationScripted.ScriptedAction)System.Enum.Parse (typeof(NotificationScripted.ScriptedAction), actionString);
									actions.Add(action);
									break;
							}
						}
					}
					break;
			}
		}
	}
}
