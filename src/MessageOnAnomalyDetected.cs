/*
 * Reports an anomaly detection by the given fleet, and also adds that fleet's ID to the message
 * targets.
 */
using ProtoBuf;
using Backend.Core;

public class MessageOnAnomalyDetected : MessageQueueable
{
	public int fleetID = -1;
	
	public MessageOnAnomalyDetected (int fleetID) : base(false)
	{
		this.fleetID = fleetID;
		targets.Add (fleetID);
	}
}
