/*
 * Message sent when a tactical battle ends. It carries the winner's civilization ID, whether the
 * battle was simulated, the processed statistics as returned by GameSerializer.Clone, and a list
 * of combat items. The constructor adds one event per destroyed ship, attacker losses first and
 * then defender losses, each with zero hull integrity.
 */
using System.Collections.Generic;
using Backend;
using Backend.Fleets;
using Backend.Tactical;

public class MessageTacticalBattleEnded : Message
{
	public MessageTacticalBattleEnded(bool isTacticalSimulated, int winnerCivID, List<Ship> attackerDestroyedShips, List<Ship> defenderDestroyedShips, TacticalCombatResult.ProcessedResult pr)
		: base("MessageTacticalBattleEnded")
	{
		this.winnerCivID = winnerCivID;
		this.tacticalProcessedResult = GameSerializer.Clone<TacticalCombatResult.ProcessedResult>(pr);
		this.isTacticalSimulated = isTacticalSimulated;
		for (int i = 0; i < attackerDestroyedShips.Count; i++)
		{
			this.ReportShipEvent(attackerDestroyedShips[i].blueprint.ID, attackerDestroyedShips[i].ID, 0f, true);
		}
		for (int i = 0; i < defenderDestroyedShips.Count; i++)
		{
			this.ReportShipEvent(defenderDestroyedShips[i].blueprint.ID, defenderDestroyedShips[i].ID, 0f, false);
		}
	}

	public void ReportShipEvent(int blueprintID, int shipID, float hullIntegrity, bool isAttackerLoss)
	{
		// Turns the blueprint ID into a string for the CombatItem and flags which side lost the
		// ship.
		this.events.Add(new CombatItem(blueprintID.ToString(), isAttackerLoss, null, hullIntegrity, shipID));
	}

	public void ReportShipEvent(Ship ship, bool isAttackerLoss, int quantity = 1)
	{
		// Uses the ship's current hull integrity rather than zero.
		this.events.Add(new CombatItem(ship.blueprint.id.ToString(), isAttackerLoss, null, ship.hullIntegrity, ship.ID));
	}

	public int winnerCivID;

	public List<CombatItem> events = new List<CombatItem>();

	public TacticalCombatResult.ProcessedResult tacticalProcessedResult;

	public bool isTacticalSimulated;
}
