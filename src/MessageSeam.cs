/*
 * Two message contracts: changed-object messages expose a base id, and sink layers register or
 * unregister observers per message type.
 */
using GameCore;

public interface MessageObjectChanged
{
	int GetObjectBaseID();
}

public interface MessageSinkLayer
{
	void RegisterObserver<T>(IMessageReceiver receiver, int baseObjectID = -1) where T : Message;

	void UnregisterObserver<T>(IMessageReceiver receiver, int baseObjectID = -1) where T : Message;
}
