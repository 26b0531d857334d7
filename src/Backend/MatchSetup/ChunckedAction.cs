/*
 * Holds one numbered part (currentPart of totalParts) of a byte payload split into chunks.
 */
using System;
using Backend.Core;

namespace Backend.MatchSetup
{
    [GameDataAttribute(order = 2)]
    public class ChunckedAction : GameAction
    {
        public byte[] data;
        public int currentPart;
        public int totalParts;

        // For serialization
        public ChunckedAction() { }

        /// <summary>
        /// Copies only the first length bytes of indata into a new array, so the caller can reuse
        /// its buffer; a length larger than indata throws.
        /// </summary>
        public ChunckedAction(byte[] indata, int length, int currentPart, int totalParts) : base(ActionType.ChunkedAction)
        {
            data = new byte[length];
            System.Array.Copy(indata, data, length);
            this.currentPart = currentPart;
            this.totalParts = totalParts;
        }
    }
}
