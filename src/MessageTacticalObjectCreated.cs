/*
 * A message named "MessageTacticalObjectCreated" that carries the new tactical object as its
 * payload; Obj reads that payload back.
 */
using Backend.Tactical;

public class MessageTacticalObjectCreated : Message
{
	public TacticalObject Obj
	{
		get
		{
			return Get<TacticalObject>();
		}
	}

	public MessageTacticalObjectCreated() : base(string.Empty, null)
	{
	}

	public MessageTacticalObjectCreated(TacticalObject obj) : base("MessageTacticalObjectCreated", obj)
	{
	}
}
