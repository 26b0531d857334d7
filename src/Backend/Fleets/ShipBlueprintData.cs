/*
 * A serializable snapshot of a ship blueprint as edited: ID, hull and template keys, name, visual
 * model and decal indices, module list, weapon slots, tactical profile, and two extra weapon
 * slots.
 */
using System.Collections.Generic;
using Backend.Tactical;

namespace Backend.Fleets
{
	[GameData]
	public class ShipBlueprintData
	{
		/// <summary>
		/// For an upgrade in ActionBlueprintEditor, this ID is used to look up the blueprint being
		/// replaced.
		/// </summary>
		public int id;

		public string hullKey;

		public string templateKey;

		public string name;

		public string model;

		public int modelIdx;

		public int decalIdx;

		public List<ShipModule> modules = new List<ShipModule>();

		public List<WeaponSlot> weapons = new List<WeaponSlot>();

		public TacticalSquadron.Profile profile;

		public WeaponSlot pointD;

		public WeaponSlot bombP;
	}
}
