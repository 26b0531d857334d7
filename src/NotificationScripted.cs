/*
 * A notification driven by NotificationType data. The type supplies the title key and the actions
 * performed on click, and a navigation node can serve as the target. The description localizes the
 * title key, formatting it first with stringFormatParameters when there are any.
 */
using Backend.Galaxy;
using Backend.Notifications;
using System.Collections.Generic;

[GameDataAttribute(order = 1)]
public class NotificationScripted : Notification
{
	public enum ScriptedAction
	{
		CAMERA_FOCUS,
		PLANET_VIEW,
		RESEARCH_VIEW,
		POI_BLING,
		AUDIENCE_VIEW,
		SHOW_TECH_UNLOCKED,
		PATH_TO_VICTORY_VIEW
	}

	protected NavigationNode navigationNode;

	protected List<ScriptedAction> actions = new List<ScriptedAction>();

	protected string[] DEPRECATED_stringFormatParameters;
	
	protected List<string> stringFormatParameters = new List<string> ();

	private object DEPRECATED_userData;
	
	private List<string> userKeys = new List<string>();

	public NotificationScripted()
	{
	}

	/// <summary>
	/// msg is cleared because clicking runs the type's actions instead.
	/// </summary>
	public NotificationScripted(NotificationType type, NavigationNode node = null, string[] stringFormatParameters = null)
		: base(type)
	{
		this.msg = null;
		this.navigationNode = node;
		// Shares the type's list object instead of copying it.
		this.actions = notificationType.actions;
		if (stringFormatParameters != null) {
			this.stringFormatParameters.AddRange (stringFormatParameters);
		}
	}

	/// <summary>
	/// A null type is ignored and leaves the current data in place.
	/// </summary>
	public override void SetDataFromNotificationType(NotificationType notificationType)
	{
		if (notificationType == null) {
			return ;
		}
		base.SetDataFromNotificationType(notificationType);
		this.actions							= notificationType.actions;
	}

	/// <summary>
	/// Gives the type a new empty list. A notification that already holds the old list keeps it.
	/// </summary>
	public override void BakeNotificationContent()
	{
		base.BakeNotificationContent();
		this.notificationType.actions = new List<ScriptedAction>();
	}

	public NavigationNode GetNavigationNodeTarget()
	{
		return this.navigationNode;
	}

	public override string ToString()
	{
		return base.ToString() + " (" + this.id + ")";
	}

	public IEnumerable<ScriptedAction> GetActions()
	{
		return this.actions;
	}
	
	/// <summary>
	/// With parameters, the formatted string is looked up as a key. Without them, the raw titleKey
	/// is looked up.
	/// </summary>
	public override string GetDescription()
	{
		string key = notificationType.titleKey;
		// formatparamters override title replacements
		if (stringFormatParameters.Count > 0) {
			key = Localization.Format (notificationType.titleKey, stringFormatParameters.ToArray ());
		} 
		return Localization.Get ().GetText (key);
	}
	
	/// <summary>
	/// Stores the caller's list itself, not a copy.
	/// </summary>
	public void SetUserKeys(List<string> userKeys)
	{
		this.userKeys = userKeys;
	}

	public object GetUserKeys()
	{
		return this.userKeys;
	}
}
