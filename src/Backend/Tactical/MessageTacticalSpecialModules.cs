/*
 * Six special-module messages, each built for one ship through the base message. The matrix
 * shield, afterburner and energy absorber messages carry an on/off state. The FTL warmup, start
 * and end messages carry the jump position.
 */
namespace Backend.Tactical
{
    public class MessageTacticalOnMatrixShield : MessageTacticalSpecialModule
    {
        public bool state;
        /// <summary>
        /// The constructor takes a TacticalShip while the base accepts any TacticalObject, so these
        /// messages can only be built for ships.
        /// </summary>
        public MessageTacticalOnMatrixShield(TacticalShip ship, bool state) : base(ship)
        {
            this.state = state;
        }
    }

    public class MessageTacticalOnAfterburner : MessageTacticalSpecialModule
    {
        public bool state;
        public MessageTacticalOnAfterburner(TacticalShip ship, bool state) : base(ship)
        {
            this.state = state;
        }
    }

	public class MessageTacticalOnFTLWarmup : MessageTacticalSpecialModule
	{
        public GameCore.Utils.Vec3 jumpPos;
		/// <summary>
		/// jumpPos is stored as given. The three FTL messages have the same shape and differ only
		/// in type.
		/// </summary>
		public MessageTacticalOnFTLWarmup(TacticalShip ship, GameCore.Utils.Vec3 jumpPos) : base(ship)
		{
            this.jumpPos = jumpPos;
		}
	}

    public class MessageTacticalOnEnergyAbsorber : MessageTacticalSpecialModule
    {
        public bool state;
        public MessageTacticalOnEnergyAbsorber(TacticalShip ship, bool state) : base(ship)
        {
            this.state = state;
        }
    }

	public class MessageTacticalOnFTLStart : MessageTacticalSpecialModule
	{
        public GameCore.Utils.Vec3 jumpPos;
		public MessageTacticalOnFTLStart(TacticalShip ship, GameCore.Utils.Vec3 jumpPos) : base(ship)
		{
            this.jumpPos = jumpPos;
		}
	}
	public class MessageTacticalOnFTLEnd : MessageTacticalSpecialModule
	{
        public GameCore.Utils.Vec3 jumpPos;
		public MessageTacticalOnFTLEnd(TacticalShip ship, GameCore.Utils.Vec3 jumpPos) : base(ship)
		{
            this.jumpPos = jumpPos;
		}
	}
}
