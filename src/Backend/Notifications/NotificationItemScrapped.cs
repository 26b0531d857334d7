/*
 * Notification that a structure or a ship was scrapped, raised with MustResolve priority. The
 * scrap type picks both the display order number and the ending of the description.
 */
using Backend;
using Backend.Core;
using Backend.Civilizations;

namespace Backend.Notifications
{
	[GameData]
	public class NotificationItemScrapped : Notification
	{
		public enum ScrapType
		{
			STRUCTURE,
			SHIP
		}

		public string itemName;
		public string from;
		public ScrapType scrapType;

		public NotificationItemScrapped () {}

		public NotificationItemScrapped(Civilization owner, 
										string itemName, 
										string from, 
										ScrapType scrapType) : base(owner)
		{
			this.priority = Notification.Priority.MustResolve;

			this.topic = Topic.Scrap;

			this.title = Localization.Get().GetText("NOTIFICATION_ITEM_SCRAPPED_TITLE");
			this.itemName = itemName;
			this.from = from;
			this.scrapType = scrapType;

			this.icon = "structure_scraped";
			this.soundKey = "NOTIFICATION_ITEM_SCRAPPED";

			if (scrapType == ScrapType.SHIP)
			{
				this.priorityNumber = 11;  //priority in showing the notification
			}
			else
			{
				this.priorityNumber = 10;  //priority in showing the notification
			}
		}
			
		public override string GetDescription()
		{
			// itemName and from are inserted as given, without localization. Structures end the
			// text with a period, while ships end it with the localized fleet suffix.
			return Localization.Format("NOTIFICATION_ITEM_SCRAPPED_DESCRIPTION", 
				                       this.itemName, 
				                       this.from, 
									   (this.scrapType == ScrapType.STRUCTURE ? "." :
									    Localization.Get().GetText("NOTIFICATION_ITEM_SCRAPPED_DESCRIPTION_FLEET")));
		}
	}
}
