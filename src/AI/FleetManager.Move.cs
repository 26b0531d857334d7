using System.Collections.Generic;
using Backend.Core;
using Backend.Fleets;
using Backend.Galaxy;

namespace AI
{
public partial class FleetManager
{
	/// <summary>
	/// Gives the ships picked from input by selectFlags (Direct: as given) a move command towards
	/// destination, one fleet at a time; ApplyMoves later sends each fleet to its next node.
	/// hostilesThreshold (or, with AvoidHostiles, the fleet's own firepower) makes the path avoid
	/// stars remembered with more hostile firepower. True when every selected ship got a command.
	/// </summary>
	public bool Move(ShipList input, NavigationNode destination, MoveType type, MoveFlags moveFlags = MoveFlags.None, SelectFlags selectFlags = SelectFlags.None, EngageType engageType = EngageType.None, float hostilesThreshold = 0f)
	{
		if (input == null || destination == null)
		{
			return false;
		}

		ShipList ships = GetSelectedShips(input, type, selectFlags & ~SelectFlags.Direct);
		if (ships == null)
		{
			return false;
		}

		bool useKnownData = (moveFlags & MoveFlags.UseKnownData) != 0;
		bool allowIncomplete = (moveFlags & MoveFlags.AllowIncompletePath) != 0;
		bool failed = false;
		foreach (ShipList fleetShips in ships.SplitByFleet())
		{
			Fleet fleet = fleetShips.GetFleet();
			NavigationNode nextNode = destination;
			if (fleet.orbiting != destination)
			{
				float threshold = hostilesThreshold;
				if ((moveFlags & MoveFlags.AvoidHostiles) != 0 && threshold <= 0f)
				{
					threshold = System.Math.Max(fleetShips.GetFP(), 1f);
				}

				List<NavigationNode> path = null;
				if (allowIncomplete || fleet.AI_CanTravelTo(destination))
				{
					bool complete = fleet.FindPath(destination, out path, false, false, useKnownData, false, threshold);
					if (!complete && !allowIncomplete)
					{
						path = null;
					}
				}

				// The path starts at the fleet's own node; only the first hop is commanded now.
				if (path == null || path.Count < 2)
				{
					failed = true;
					continue;
				}
				nextNode = path[1];

				if ((moveFlags & MoveFlags.IgnoreSelfPreservation) == 0 && !IsSafeToTravel(fleetShips.GetFP(), fleet.orbiting, nextNode))
				{
					failed = true;
					continue;
				}
			}

			Move move = new Move(type, priorities[type], destination, nextNode, player.civilization.universe.turn, engageType);
			foreach (Ship ship in fleetShips.ships)
			{
				ship.aiship.SetMoveCommand(move);
			}

			if ((moveFlags & MoveFlags.Report) != 0)
			{
				Client.UCPDebugLog(player.civilization.Name + " :: " + move + " :: " + fleetShips.ToStringMini(), "FleetManager");
			}
		}

		return !failed;
	}
}
}
