/*
 * A message named "MessageTacticalObjectDestroyed" that carries the destroyed tactical object as
 * its payload, read back through Obj.
 */
using Backend.Tactical;

public class MessageTacticalObjectDestroyed : Message
{
	public TacticalObject Obj
	{
		get
		{
			return Get<TacticalObject>();
		}
	}

	public MessageTacticalObjectDestroyed() : base(string.Empty, null)
	{
	}

	public MessageTacticalObjectDestroyed(TacticalObject obj) : base("MessageTacticalObjectDestroyed", obj)
	{
	}
}
