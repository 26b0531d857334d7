/*
 * Holds the outcome of one weapon shot from an attacker against a target. It records the incoming
 * damage, what the shield absorbed and took, what the armor absorbed, the hull damage and what is
 * left, plus flags for a miss, a destroyed target and a one-shot kill. ToDebug turns a
 * ship-versus-ship result into a one-line trace string.
 */
using Backend.Fleets;
using GameCore.Utils;
namespace Backend.Tactical
{
    [GameData()]
    public class DamageResult
    {
        public TacticalObject attacker;
        public TacticalObject target;
        public TacticalObject tacticalTarget;
        public WeaponSlot weaponSlot;
        /// <summary>
        /// This reads through weaponSlot and its module on every access, so weaponSlot must be set
        /// before it is used.
        /// </summary>
        public WeaponType WeaponType {
            get {
                return weaponSlot.module.weaponType;
            }
        }

        public bool shieldHit;
        public float incomingDamage;
        public float shieldDamageAbsorved;
        public float shieldDamageTaken;
        public float rawShieldDamageTaken;
        public float shieldRemaining;
        public float armorDamageAbsorved;
        public float rawHullDamageTaken;
        public float hullDamageTaken;
        public float hullRemaining;
        public bool targetDestroyed;
        public bool missed;
        public bool oneKillShot;
        public float time;
        public bool frontEndProcessed;
        /// <summary>
        /// Defaults to 1, the neutral value for a multiplier, so an unset result does not scale
        /// anything.
        /// </summary>
        public float flankingMultiplier = 1f;

        public string ToDebug()
        {
            var result = "DamageResult::";

            var attackerShip = attacker as TacticalShip;
            var targetShip = target as TacticalShip;

            // Only ship-versus-ship results get details; for any other pair, such as a missile as
            // the target, the string is just the prefix.
            if (attackerShip != null && targetShip != null) {
                result += attackerShip.owner.Name + "::";
                result += attackerShip.blueprint.GetName();

                if (!missed) {
                    result += "::HIT::";
                } else {
                    result += "::MISS::";
                }

                result += targetShip.owner.Name + "::";
                result += targetShip.blueprint.GetName() + "::";
                result += weaponSlot.module.weaponType.key + ":: incomingDamage = ";
                result += incomingDamage.ToString() + ", shieldDamage = ";
                // The raw shield and hull figures are printed here, not shieldDamageTaken or
                // hullDamageTaken.
                result += rawShieldDamageTaken.ToString() + ", hullDamage = ";
                result += rawHullDamageTaken.ToString() + " ";
            }

            return result;
        }
    }

}
