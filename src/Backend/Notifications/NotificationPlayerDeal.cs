/*
 * Scripted notification for a deal proposed by another player, or for that player's accept or
 * reject reply. The constructor loads presentation data from the notification type for a proposal
 * or a response, and sets an accept or decline icon on responses. GetDescription returns the title
 * localized with the relevant player's name and then restores the stored title key.
 */
using Backend.Core;
using Backend.Galaxy;
using Backend.Civilizations;
using Backend.Diplomacy;

namespace Backend.Notifications
{
	[GameData()]
	public class NotificationPlayerDeal : NotificationScripted
	{
		private const string NOTIFICATION_AUDIENCE_PLAYER_DEAL = "notification_audience_player_deal";
		private const string NOTIFICATION_AUDIENCE_PLAYER_RESPONSE = "notification_audience_player_response";

		private Deal deal;
		private bool isDealResponse = false;
		private bool accepted = false;

		public NotificationPlayerDeal()
			: base()
		{

		}

		public NotificationPlayerDeal(Deal deal, bool isDealResponse, bool accepted)
		{
			this.deal = deal;
			this.isDealResponse = isDealResponse;
			this.accepted = accepted;

			string notificationType = isDealResponse ? NOTIFICATION_AUDIENCE_PLAYER_RESPONSE : NOTIFICATION_AUDIENCE_PLAYER_DEAL;

			SetDataFromNotificationType(SerializedData<NotificationType>.Get(notificationType));

			if (isDealResponse)
			{
				this.icon = accepted ? "audience_accept" : "audience_decline";
			}
		}

		public override string GetDescription()
		{
			// FormatTitle overwrites title, so the key is saved and put back. Repeated calls
			// therefore always format from the key, never from an already formatted string.
			string titleKey = title;
			FormatTitle();
			string description = title;
			title = titleKey;
			return description;
		}

		public void FormatTitle()
		{            
			// A response names the receiver who answered; a proposal names the sender.
			int playerID = isDealResponse ? deal.receiver.ID : deal.sender.ID;

            string playerName = Client.GetUniverse().GetCivilizationByID(playerID).player.name;

            string titleString = title;
            
			if (isDealResponse)
			{
				// A response replaces the type's title with an accept or reject key.
				titleString = accepted ? "NOTIFICATION_AUDIENCE_PLAYER_ACCEPT_DEAL" : "NOTIFICATION_AUDIENCE_PLAYER_REJECT_DEAL";
			}
			string tmpTitle = Localization.Format(titleString, Utils.ToTitleCase(playerName));

			title = tmpTitle;
		}

		public Deal GetDeal()
		{
			return deal;
		}

		public bool IsProposition()
		{
			// Anything not marked as a response, and not accepted, counts as a proposition.
			return (!accepted && !isDealResponse);
		}
	}
}
