/*
 * Message asking to go to a navigation node or a fleet; objectType says which kind of object the
 * id names.
 */
using Backend;
using Backend.Core;

[GameData]
public class MessageGoToObject : Message
{
	public ObjectType objectType;
	public int id;

	public bool bRestoreContext = true;


	public enum ObjectType
	{
		NavigationNode,
		Fleet
	}

	public MessageGoToObject() : base(string.Empty)
	{
	}

	public MessageGoToObject(ObjectType objectType, int id) : base("MessageGoToObject")
	{
		this.objectType = objectType;
		this.id = id;
	}
}
