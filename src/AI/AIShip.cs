/*
 * Keeps per-ship AI state, the ship, its destination, the current and last Move orders and a bit
 * field of State flags, and defines Move, one movement order with its type, priority, issue turn,
 * destination and next node. SetMoveCommand stores an order and sets the Moved flag. Reset clears
 * only the flags in ResetClear, so Defensive survives while Moved is cleared.
 */
using System;
using Backend.Core;
using Backend.Diplomacy;
using Backend.Fleets;
using Backend.Galaxy;
using ProtoBuf;
using UnityEngine;

namespace AI
{
    //We will use this to store some things on a per-Ship basis.
    [GameData]
    public class AIShip
    {
        public Ship ship;
        public NavigationNode destination;
        public Move moveCommand = null;
        public Move lastMoveCommand = null;

        /// <summary>
        /// Bit field of State values; SetState, ClearState and HasState read and write it with
        /// bitwise operations.
        /// </summary>
        public int flags = 0;

        [Flags]
        public enum State {
            Moved = 0x1,
            Defensive = 0x2,

            /// <summary>
            /// Mask of the flags Reset clears; it is equal to Moved, so it is not a separate flag.
            /// </summary>
            ResetClear = Moved
        }

        public AIShip()
        {
        }

        public AIShip(Ship ship)
        {
            this.ship = ship;
        }

        public void SetState(State state)
        {
            this.flags |= (int)state;
        }

        public void ClearState(State state)
        {
            this.flags &= ~(int)state;
        }

        public bool HasState(State state)
        {
            return (this.flags & (int)state) != 0;
        }

        public bool HasMoved()
        {
            return this.HasState(State.Moved);
        }

        public void Reset()
        {
            // Example: flags = 3 (Moved | Defensive) becomes 2, leaving only Defensive set.
            this.flags &= ~(int)State.ResetClear;
        }

        public void SetMoveCommand(Move moveCommand)
        {
            // Assigning an order also counts as having moved, so HasMoved is true until the next
            // Reset.
            this.moveCommand = moveCommand;
            this.SetState(State.Moved);
        }
    }

    [GameData]
    public class Move {

        public MoveType type;
        public int priority;
        public int turn;
        public NavigationNode destination;
        public NavigationNode nextNode;
        public int REMOVED_engageTargetIndex;
        public EngageType engageType;

        public enum Result {

            Success,
            Failed,
            Unreachable
        }

        public Move() {
        }

        public Move(MoveType type, int priority, NavigationNode destination, NavigationNode nextNode, int turn, EngageType et = EngageType.None)
        {
            this.type = type;
            this.priority = priority;
            this.destination = destination;
            this.nextNode = nextNode;
            this.turn = turn;
            this.engageType = et;
        }

        public override string ToString () {
            // Needs a non-null destination; nextNode is printed only when it is a different node
            // from destination.
            string s = "" + type + ": " + destination.ToStringShort();
            if (nextNode != destination) s += " (next = " + nextNode.ToStringShort() + ")";
            s += " [ turn " + turn + " ]";
            return s;
        }
    }
}
