using GameCore.Utils;

namespace Backend.Tactical
{
    [GameData]
    /// <summary>
    /// This order force a squadron to disable/enable one of its modules.
    /// </summary>
    public class TacticalOrderToggleModule : TacticalSquadronOrder
    {
        /// <summary>
        /// Key index for module to toggle.
        /// </summary>
        public string key;

        /// <summary>
        /// If the module to toggle is a special module.
        /// </summary>
        public bool isSpecial;

        public TacticalOrderToggleModule() { }

        public TacticalOrderToggleModule(TacticalSquadron squadron, string key, bool isSpecial)
            : base(squadron)
        {
            this.key = key;
            this.isSpecial = isSpecial;
        }

        #region ITacticalOrder Overrides
        /// <summary>
        /// Always free to engage.
        /// </summary>
        /// <returns></returns>
        public override bool IsFreeToEngage()
        {
            return true;
        }

        /// <summary>
        /// Toggles the module auto cast on every ship of the squadron.
        /// </summary>
        public override void OnEnter()
        {
            if (isSpecial)
            {
                bool state = false;
                // The new state is the inverse of the leader's state, so all ships end up in the
                // same state even if they did not match before.
                var moduleState = squadron.leadShip.specialModules.Find(p => p.weaponSlot.module.key == this.key);
                // If the leader lacks the module, every ship gets state false.
                if (moduleState != null) state = !moduleState.autoCast;
                foreach (var ship in squadron.ships)
                {
                    moduleState = ship.specialModules.Find(p => p.weaponSlot.module.key == this.key);
                    if (moduleState != null)
                        moduleState.autoCast = state;
                }
            }
            else
            {
                // For ordinary weapons the key is a weapon index in text form; a value that is not
                // numeric makes int.Parse throw.
                int index = int.Parse(key);
                foreach (var ship in squadron.ships) 
                {
                    // Every ship needs at least index+1 weapon entries or the indexer throws.
                    var state = ship.weapons[index];
                    if (state != null)
                    {
                        // Each ship flips its own state here, so ships whose states differ stay
                        // different, unlike the special-module branch.
                        state.autoCast = !state.autoCast;
                        // Writes the state back into the slot map so lookups by slot return this
                        // entry.
                        ship.weaponSlotToState[state.weaponSlot] = state;
                    }
                }
            }
        }

        /// <summary>
        /// Nothing to do. This is a pure toggle command.
        /// </summary>
        /// <returns>Always true.</returns>
        public override bool Run(float deltaTime)
        {
            return true;
        }

        /// <summary>
        /// Always a priority order to keep moving on the battlefield.
        /// </summary>
        /// <returns></returns>
        public override bool IsPriorityOrder()
        {
            return true;
        }
        #endregion

    }
}
