/*
 * Match setup action that either adds an AI player of a given race or removes the player with a
 * given id; bAdd picks which.
 */
using UnityEngine;

namespace Backend.MatchSetup
{
    [GameData]
    public class ActionAddRemoveAI : Backend.Core.GameAction
    {
        public string raceKey;
        public bool bAdd = true;
        public int playerIDToRemove = -1;

        public ActionAddRemoveAI() { }

        /// <summary>
        /// The race key may be null, which is also what this constructor uses when called with no
        /// argument.
        /// </summary>
        public ActionAddRemoveAI(string raceKey = null)
            : base(Backend.Core.ActionType.AddRemoveAI, 0)
        {
            this.bAdd = true;
            this.raceKey = raceKey;
        }

        /// <summary>
        /// Only this constructor sets playerIDToRemove; otherwise it stays -1.
        /// </summary>
        public ActionAddRemoveAI(int playerIDToRemove)
            : base(Backend.Core.ActionType.AddRemoveAI, 0)
        {
            this.bAdd = false;
            this.playerIDToRemove = playerIDToRemove;
        }
    }
}
