/*
 * Single-method sink that message dispatchers hand each Message to.
 */
using GameCore;

public interface IMessageReceiver
{
	void OnMessage(Message message);
}
