/*
 * A message named "MessageTacticalSquadronDestroyed" that carries the destroyed squadron as its
 * payload, read back through Obj.
 */
using Backend.Tactical;

public class MessageTacticalSquadronDestroyed : Message
{
	public TacticalSquadron Obj
	{
		get
		{
			return Get<TacticalSquadron>();
		}
	}

	public MessageTacticalSquadronDestroyed() : base(string.Empty, null)
	{
	}

	public MessageTacticalSquadronDestroyed(TacticalSquadron obj) : base("MessageTacticalSquadronDestroyed", obj)
	{
	}
}
