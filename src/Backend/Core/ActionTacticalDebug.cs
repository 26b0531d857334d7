/*
 * Game action that carries the inputs for a tactical debug request: a fleet id, which side it is
 * on, a hull key and blueprint name, a quantity, a civilization name and a list of tactical module
 * options.
 */
using System.Collections.Generic;

namespace Backend.Core
{
    [GameData]
    public class ActionTacticalDebug : GameAction
    {
        public int fleetID;
        public bool attacker;
        public string blueprintHullKey;
        public string blueprintName;
        public int quantity;
        public string civName;
        public List<TacticalModuleOptions> modules = new List<TacticalModuleOptions>();

        public ActionTacticalDebug() { }

        /// <summary>
        /// Passes ActionType.TacticalDebug and 0 to the base; the parameterless constructor skips
        /// the base call and leaves every field at its default, with modules an empty list.
        /// </summary>
        public ActionTacticalDebug(int fleetID, bool attacker, string blueprintHullKey, string blueprintName, int quantity, List<TacticalModuleOptions> modules, string civName)
            : base(ActionType.TacticalDebug, 0)
        {
            this.fleetID = fleetID;
            this.attacker = attacker;
            this.blueprintHullKey = blueprintHullKey;
            this.blueprintName = blueprintName;
            this.quantity = quantity;
            // Copies the caller's elements into this action's own list instead of keeping the
            // caller's list; a null argument makes AddRange throw.
            this.modules.AddRange(modules);
            this.civName = civName;
        }
    }
}
