/*
 * Base message for one ship's special-module events. The ship's ID is passed to the base message
 * and also copied into shipID.
 */
using GameCore;
using Backend.Fleets;

namespace Backend.Tactical
{
	public class MessageTacticalSpecialModule : Message
	{
		public int shipID;
		
		public MessageTacticalSpecialModule()
		{
		}
		
		public MessageTacticalSpecialModule(TacticalObject ship)
			: base("MessageTacticalSpecialModule", ship.ID)
		{
			this.shipID = ship.ID;
		}
	}
}
