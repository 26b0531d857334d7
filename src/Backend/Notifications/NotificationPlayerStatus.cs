/*
 * Builds a notification for a disconnected player or host. The constructor maps the status to a
 * notification type key, loads that type's data and sets the icon. The description is produced by
 * localizing the title on first use. ShouldSerialize returns false, so this notification is never
 * written out with saved data.
 */
using System;
using Backend.Core;

namespace Backend.Notifications
{
    [GameDataAttribute]
    public class NotificationPlayerStatus : NotificationScripted
    {
		const string NOTIFICATION_PLAYER_DISCONNECTED = "notification_player_disconnected";
		const string NOTIFICATION_HOST_DISCONNECTED = "notification_host_disconnected";
		
		public enum Status : int 
		{
			HostDisconnected,
			Disconnected,
		}
		
        public NotificationPlayerStatus() : base() { }
        
        public NotificationPlayerStatus(NotificationPlayerStatus.Status status, string playerName)
        {
			this.status = status;
			this.playerName = playerName;
			
			string notificationType;
			switch(status)
			{
			case NotificationPlayerStatus.Status.HostDisconnected:
				notificationType = NOTIFICATION_HOST_DISCONNECTED;
				break;
			case NotificationPlayerStatus.Status.Disconnected:
				notificationType = NOTIFICATION_PLAYER_DISCONNECTED;
				break;
			default:
				notificationType = String.Empty;
				break;
			}
			
			// Loads title and other data from the registered notification type chosen by the
			// switch above.
			SetDataFromNotificationType(SerializedData<NotificationType>.Get(notificationType));
			icon = "audience_decline";
        }

        public override string GetDescription()
        {
			// Formats title in place on the first call; later calls return the formatted title.
			FormatTitle();
			
			return title;
        }
		
		public void FormatTitle()
		{
			// The guard is needed because title is overwritten with the localized text; formatting
			// it a second time would treat that text as a key.
			if (titleFormatted)
				return;

			// We format the name separately to avoid problems with capitals in player names.
			string format = Localization.Get().GetText(title);
			
			// Only Disconnected puts the player's name into the text; HostDisconnected uses the
			// plain localized title.
			if (status == NotificationPlayerStatus.Status.Disconnected)
			{
				format = Localization.Format(title, Utils.ToTitleCase(playerName));
			}

			title = format;
			titleFormatted = true;
		}

		public override bool ShouldSerialize()
		{ return false; }

		private string playerName;
		/// <summary>
		/// Tracks whether title already holds the localized text, and is kept out of serialization.
		/// </summary>
		[NonSerialized] private bool titleFormatted;
		private NotificationPlayerStatus.Status status;
    }
}
