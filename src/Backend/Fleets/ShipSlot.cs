/*
 * Static data type for kinds of ship slot. It declares string key constants for eight slot kinds
 * (shield, computer, armor, drive, fuel, weapon, special, reactor) plus a display name.
 */
using Backend.Core;

namespace Backend.Fleets
{
	[GameStaticData]
	public class ShipSlot : SerializedData<ShipSlot>
	{
		public const string SHIELD = "shipslot_shield";

		public const string COMPUTER = "shipslot_computer";

		public const string ARMOR = "shipslot_armor";

		public const string DRIVE = "shipslot_drive";

		public const string FUEL = "shipslot_fuel";

		public const string WEAPON = "shipslot_weapon";

		public const string SPECIAL = "shipslot_special";

		public const string REACTOR = "shipslot_reactor";

		public string name;
	}
}
