/*
 * A queueable message carrying GNN event data to one or more civilizations. Both constructors
 * record the targets and read allwaysNotifyGNN from the static event entry found by the data's
 * event key. IsClientRelevant is true on every client when that flag is set, and otherwise only
 * when the local civilization is a target. The primary target ID prefers the local player's
 * civilization when it is among the targets.
 */
using Backend.Core;
using System.Collections.Generic;
using System.Linq;

public class MessageGNNEvent : MessageQueueable
{
	public bool alwaysNotifyGNN;

	private int targetCivilizationID = -1;

	private List<int> targetCivsID = new List<int>();

	private Backend.Civilizations.GNNEvent.GNNEventData gnnEventData;

	public MessageGNNEvent(int targetCivilizationID, Backend.Civilizations.GNNEvent.GNNEventData data)
		: base(true)
	{
		gnnEventData = data;
		this.targetCivilizationID = targetCivilizationID;
		targetCivsID.Add(targetCivilizationID);
		// Only the single-target constructor sets this post-turn priority.
		postTurnShowPriority = 10000;
		alwaysNotifyGNN = SerializedData<Backend.Civilizations.GNNEvent>.Get(gnnEventData.GetEventKey()).allwaysNotifyGNN;
		showOnlyWhenPlayerTurn = true;
	}

	public MessageGNNEvent(IEnumerable<int> targetCivilizationsID, Backend.Civilizations.GNNEvent.GNNEventData data)
		: base(true)
	{
		gnnEventData = data;
		targetCivsID.AddRange(targetCivilizationsID);
		// If the local player's civilization is among the targets, it becomes the primary one;
		// otherwise the first listed does. An empty sequence makes First throw
		// InvalidOperationException.
		if (targetCivsID.Contains(Client.GetLocalPlayerCivilization().ID))
		{
			this.targetCivilizationID = Client.GetLocalPlayerCivilization().ID;
		}
		else
		{
			this.targetCivilizationID = targetCivsID.First();
		}
		alwaysNotifyGNN = SerializedData<Backend.Civilizations.GNNEvent>.Get(gnnEventData.GetEventKey()).allwaysNotifyGNN;
		showOnlyWhenPlayerTurn = true;
	}

	public override bool IsClientRelevant()
	{
		bool result = true;
		if (!alwaysNotifyGNN)
		{
			result = targetCivsID.Contains(Client.GetLocalCivilizationID());
		}
		return result;
	}

	public int GetTargetCivilizationID()
	{
		return targetCivilizationID;
	}

	public Backend.Civilizations.GNNEvent.GNNEventData GetGNNEventData()
	{
		return gnnEventData;
	}

	public Backend.Civilizations.GNNEvent.GNNEventContext GetContext()
	{
		return gnnEventData.GetGNNEventContext();
	}
}
