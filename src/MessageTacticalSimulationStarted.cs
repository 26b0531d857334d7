/*
 * A Message with no payload, named after its own class.
 */
using Backend;
using GameCore;

public class MessageTacticalSimulationStarted : Message
{
	public MessageTacticalSimulationStarted()
		: base ("MessageTacticalSimulationStarted")
	{
	}
}
