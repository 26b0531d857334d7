/*
 * A scripted notification whose title is filled from the localization keys of a GNN event context.
 * The constructor gathers the keys in a fixed order, together with suffix keys for the two colony
 * names. FormatTitle localizes every key, wraps both colony names with their suffix formats and
 * formats the notification type's titleKey with the result. Because GetDescription reformats on
 * each call, the title follows the current language.
 */
using System.Collections.Generic;
using System.Linq;
using Backend.Civilizations;
using Backend.Galaxy;
using QiHe.Yaml.Grammar;

namespace Backend.Notifications
{
	[GameData]
    public class NotificationGNNEvent : NotificationScripted
	{
		/// <summary>
		/// Order is positional. Indexes 0 to 8 are always present, the UCP key follows only when it
		/// is non-empty, and demonym keys come after that. FormatTitle relies on the colony names
		/// being at indexes 4 and 5.
		/// </summary>
		List<string> contextKeys = new List<string>();
		string colonyNameSuffixKey = string.Empty;
		string otherColonyNameSuffixKey = string.Empty;

		string[] DEPRECATED_contextStrings;

		public NotificationGNNEvent()
		{
		}

		public NotificationGNNEvent(NavigationNode navigationNode, NotificationType notificationType, GNNEvent.GNNEventContext gnnContext)
			: base(notificationType, navigationNode)
		{
			contextKeys.Add(gnnContext.GetRaceNameKey());
			contextKeys.Add(gnnContext.GetOtherRaceNameKey());
			contextKeys.Add(gnnContext.GetEmpireNameKey());
			contextKeys.Add(gnnContext.GetOtherEmpireNameKey());
			contextKeys.Add(gnnContext.GetColonyNameKey());
			contextKeys.Add(gnnContext.GetOtherColonyNameKey());
			contextKeys.Add(gnnContext.GetStarNameKey());
			contextKeys.Add(gnnContext.GetSpaceMonsterNamekey());
			contextKeys.Add(gnnContext.GetNumberContext());
			if (gnnContext.GetUCPNameKey() != string.Empty)
				contextKeys.Add(gnnContext.GetUCPNameKey());

			List<string> raceDemonyms = gnnContext.GetDemonymsKeys ();
			if (raceDemonyms != null) {
				contextKeys.AddRange (raceDemonyms);
			}
			List<string> otherRaceDemonyms = gnnContext.GetOtherRaceDemonymsKeys ();
			if (otherRaceDemonyms != null) {
				contextKeys.AddRange (otherRaceDemonyms);
			}

			colonyNameSuffixKey = gnnContext.GetColonyNameSuffixKey ();
			otherColonyNameSuffixKey = gnnContext.GetOtherColonyNameSuffixKey ();
		}

		public override string GetDescription()
		{
			// Rebuilds title on every call rather than caching it.
			FormatTitle();
			return title;
		}

		public void FormatTitle()
		{
			List<string> args = new List<string>();

			// Each key becomes one format argument, in the same order as contextKeys.
			for (int i = 0; i < contextKeys.Count; i++) {
				args.Add (Localization.Get().GetText(contextKeys[i]));
			}
			Language currentLang = Localization.Get ().GetCurrentLanguage ();
			// The colony name arguments are replaced by the suffix format applied to the localized
			// name. For example, a suffix format "{0} Prime" on colony name X gives "X Prime".
			args[4] = Localization.Format(colonyNameSuffixKey, currentLang.GetText (contextKeys[4]));
			args[5] = Localization.Format(otherColonyNameSuffixKey, currentLang.GetText (contextKeys[5]));

			string temp = Localization.Format(this.GetNotificationType().titleKey, args.ToArray() );
			this.title = temp;
		}
	}	
}
