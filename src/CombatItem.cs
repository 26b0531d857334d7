/*
 * Holds one participant in a combat record: an identifier, a side, a quantity, health, a unique
 * ID, an optional author item and an attack type code.
 */
using Backend.Core;
using Backend.Fleets;

    public class CombatItem
    {
        public string identifier;
        public int uniqueID;
        public bool isAttacker;
        public int quantity;
        public float health;
        /// <summary>
        /// The item that produced this one, if any; only the first two constructors set it.
        /// </summary>
        public CombatItem author;

        /// <summary>
        /// Holds a Ship.KillReason value as an int; constructors without this parameter use
        /// UNKNOWN_ENEMY.
        /// </summary>
        public int attackType;

        public CombatItem(string id, bool isAttacker, CombatItem author, float health, int uniqueID, int attackType)
        {
            this.identifier = id;
            this.isAttacker = isAttacker;
            this.quantity = 1;
            this.health = health;
            this.uniqueID = uniqueID;
            this.author = author;          
            this.attackType = attackType;
        }

        public CombatItem(string id, bool isAttacker, CombatItem author, float health = 0, int uniqueID = -1)        
        {
            this.identifier = id;
            this.isAttacker = isAttacker;
            this.quantity = 1;
            this.health = health;
            this.uniqueID = uniqueID;
            this.author = author;
            this.attackType = (int)Ship.KillReason.UNKNOWN_ENEMY;
        }

        /// <summary>
        /// The only constructor that takes quantity from its argument; the others fix it at 1.
        /// </summary>
        public CombatItem(string id, bool isAttacker, int quantity = 1, float health = 0, int uniqueID = -1)
        {
            this.identifier = id;
            this.isAttacker = isAttacker;
            this.quantity = quantity;
            this.health = health;
            this.uniqueID = uniqueID;
            this.attackType = (int)Ship.KillReason.UNKNOWN_ENEMY;
        }
    }
