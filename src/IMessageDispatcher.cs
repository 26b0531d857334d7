/*
 * Delivers a message either to a given receiver or by receiver type.
 */
using GameCore;

public interface IMessageDispatcher
{
	void DispatchMessage(Message message, IMessageReceiver receiver);

	void DispatchMessage<T>(Message message) where T : IMessageReceiver;
}
