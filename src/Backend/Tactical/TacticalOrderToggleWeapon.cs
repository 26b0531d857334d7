using System;
using GameCore.Utils;

namespace Backend.Tactical
{
    [GameData]
    /// <summary>
    /// Used to toggle one weapon on all ships of the squadron.
    /// </summary>
    public class TacticalOrderToggleWeapon : TacticalSquadronOrder
    {
        /// <summary>
        /// Index of the weapon state in the ships' weapons.
        /// </summary>
        public int weaponStateID;

        public TacticalOrderToggleWeapon() { }

        public TacticalOrderToggleWeapon(TacticalSquadron squadron, int weaponStateID)
            : base(squadron)
        {
            this.weaponStateID = weaponStateID;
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
        /// Sets the leader's toggled auto cast state on every ship of the squadron.
        /// </summary>
        public override void OnEnter()
        {
            bool state = false;

            // All ships share the index, so each weapons list must be long enough for it.
            var weaponState = squadron.leadShip.weapons[this.weaponStateID];
            
            // A leader with no weapon at this index gives false to the whole squadron.
            if (weaponState != null) state = !weaponState.autoCast;

            foreach (var ship in squadron.ships)
            {
                var shipState = ship.weapons[this.weaponStateID];

                if (shipState == null) continue;

                shipState.autoCast = state;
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
