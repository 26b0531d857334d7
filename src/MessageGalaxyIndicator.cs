/*
 * Queues a request to show or hide a GalaxyIndicator for a civilization, optionally tied to an
 * object and a notification. The accessors read back what the constructor stored.
 */
using Backend.Civilizations;
using Backend.Core;

public class MessageGalaxyIndicator : MessageQueueable
{
    public ID<Civilization> civilization;
    public ID<ObjectBase> context;
    public bool mustShow = false;
    /// <summary>
    /// -1 is the default when no notification is linked.
    /// </summary>
    public int linkedNotification = -1;

    public MessageGalaxyIndicator(bool mustShow, GalaxyIndicator indicatorID, ObjectBase context, Civilization civilization, int linkedNotification = -1) : base(false)
    {
        this.data = indicatorID;
        this.linkedNotification = linkedNotification;
        this.context = new ID<ObjectBase>(context);
        this.mustShow = mustShow;
        this.civilization = new ID<Civilization>(civilization);

        // The context ID is added to targets only when a context object exists, while the ID
        // wrapper is created either way.
        if (context != null)
            this.targets.Add(context.ID);
    }

    public ID<Civilization> GetCivilization()
    {
        return this.civilization;        
    }

    public int GetNotificationLink()
    {
        return this.linkedNotification;
    }

    public GalaxyIndicator Get()
    {
        return this.Get<GalaxyIndicator>();
    }

    public ID<ObjectBase> GetContext()
    {
        return this.context;
    }

    public bool MustShow()
    {
        return this.mustShow;
    }

    /// <summary>
    /// Hiding is the negation of mustShow, so each message asks for exactly one of the two.
    /// </summary>
    public bool MustHide()
    {
        return !MustShow();
    }
}
