/*
 * The base notification, holding display state and an ID-based context. It is built either from a
 * context object, which links a go-to message for navigation nodes and fleets, or from a
 * NotificationType whose settings are copied into fields. Virtual hooks default to always valid,
 * an empty description, no action on activation or cancel, and serializable. Subclasses can
 * override any of them.
 */
using Backend.Galaxy;
using Backend.Fleets;
using Backend.Core;
using Backend.Civilizations;

namespace Backend.Notifications
{
	[GameData]
	public class Notification
	{
		public enum Priority
		{
			/// <summary>
			/// Starting Low at 1 makes Moderate 2, High 3 and MustResolve 4, so 0 matches no named
			/// priority.
			/// </summary>
			Low = 1,

			Moderate,

			High,

			MustResolve
		}

		public enum Topic
		{
			Colony,

			Movement,

			Star,

			SpacePirate,

			Credits,

			Scrap,

			Research,

			Diplomacy,

			Espionage
		}

		public Universe universe;

		public ID<ObjectBase> context;

		public bool show = true;

		public bool unique;

		public string icon = string.Empty;

		public int id;

		public string title = string.Empty;

		public Priority priority;

		public int priorityNumber;

		public Topic topic;

		/// <summary>
		/// -1 is the default sound value. soundKey is what SetDataFromNotificationType fills in.
		/// </summary>
		public int sound = -1;

		public string soundKey = string.Empty;

		public bool removeOnClick = true;

		public MessageGoToObject msg;

		protected NotificationType notificationType;

		protected bool showOnlyWhenPlayerTurn;

		public Notification() { }

		/// <summary>
		/// Only navigation nodes and fleets get a go-to message; other contexts leave msg null.
		/// </summary>
		public Notification(ObjectBase context)
		{
			this.context = new ID<ObjectBase>(context);
			universe = context.universe;
			if (context is NavigationNode)
			{
				this.msg = new MessageGoToObject(MessageGoToObject.ObjectType.NavigationNode, context.ID);
			}
			else if (context is Fleet)
			{
				this.msg = new MessageGoToObject(MessageGoToObject.ObjectType.Fleet, context.ID);
			}
		}

		public Notification(NotificationType notificationType)
		{
			SetDataFromNotificationType(notificationType);
		}

		public MessageGoToObject TransitionMessage
		{
			get
			{
				return msg;
			}
		}

		public virtual void SetDataFromNotificationType(NotificationType notificationType)
		{
			// A null type is logged and replaced by a baked default. The parameter is then pointed
			// at that default so the copy below reads defaults instead of dereferencing null.
			if (notificationType != null)
			{
				this.notificationType = notificationType;
			}
			else
			{
				Client.LogError("Creating notification with null scripted content, baking empty notification!!");
				BakeNotificationContent();
				notificationType = this.notificationType;
			}
			title = notificationType.titleKey;
			icon = notificationType.icon;
			removeOnClick = notificationType.removeOnClick;
			show = notificationType.show;
			unique = notificationType.unique;
			priority = notificationType.priority;
			priorityNumber = notificationType.priorityNumber;
			soundKey = notificationType.soundKey;
			showOnlyWhenPlayerTurn = notificationType.showOnlyPlayerTurn;
		}

		/// <summary>
		/// The defaults are empty key, icon, title and sound, Low priority with number 0, shown,
		/// removed on click, not unique, and only shown on the player's turn.
		/// </summary>
		public virtual void BakeNotificationContent()
		{
			notificationType = new NotificationType();
			notificationType.key = string.Empty;
			notificationType.icon = string.Empty;
			notificationType.titleKey = string.Empty;
			notificationType.removeOnClick = true;
			notificationType.show = true;
			notificationType.unique = false;
			notificationType.priority = Priority.Low;
			notificationType.priorityNumber = 0;
			notificationType.soundKey = string.Empty;
			notificationType.showOnlyPlayerTurn = true;
		}

		public virtual bool IsStillValid()
		{
			return true;
		}

		public virtual string GetDescription()
		{
			return string.Empty;
		}

		public virtual void OnActivated()
		{
		}

		public virtual void OnCancelled()
		{
		}

		public override string ToString()
		{
			// Appends the type's key when a type is set, for example "Notification somekey".
			if (notificationType != null)
			{
				return GetType().Name + " " + notificationType.key;
			}
			return GetType().Name;
		}

		public NotificationType GetNotificationType()
		{
			return notificationType;
		}

		public bool ShowOnlyWhenPlayerTurn()
		{
			return showOnlyWhenPlayerTurn;
		}

		public virtual bool ShouldSerialize()
		{
			return true;
		}
	}
}
