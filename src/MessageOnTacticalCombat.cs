/*
 * A queueable message naming a battle's attacker and defender civilizations, which matters to a
 * client only when its local civilization is one of the two.
 */
using UnityEngine;
using Backend;
using Backend.Core;

public class MessageOnTacticalCombat : MessageQueueable
{
    public int attackerCivID;
    public int defenderCivID;
    public bool isSimulatedBattle;

    public MessageOnTacticalCombat():base(false)
    {
    }

    public MessageOnTacticalCombat(int attackerCivID, int defenderCivID, bool isSimulatedBattle) : base(true)
    {
        this.attackerCivID = attackerCivID;
        this.defenderCivID = defenderCivID;
        this.isSimulatedBattle = isSimulatedBattle;
    }

	public override bool IsClientRelevant ()
	{
		return Client.GetLocalCivilizationID () == attackerCivID || Client.GetLocalCivilizationID () == defenderCivID;
	}
}
