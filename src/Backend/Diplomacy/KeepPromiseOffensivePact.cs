/*
 * Symmetric deal item, unique per deal, with zero length. Applying it makes the giving
 * civilization declare war on the civilization in targetID. The receiving civilization then joins
 * through its active offensive pact with the giver, unless it is already at war with that target.
 */
using Backend.Civilizations;
using System.Linq;

namespace Backend.Diplomacy
{
	[GameData()]
	public class KeepPromiseOffensivePact : DealItem
	{
		public int targetID;

		public KeepPromiseOffensivePact() : base()
		{
			this.itemName = "DEAL_ITEM_KEEP_PROMISE_OFFENSIVE_PACT";
			this.description = "DEAL_ITEM_KEEP_PROMISE_OFFENSIVE_PACT_DESCRIPTION";
			this.isSymmetric = true;
			this.isUniqueInDeal = true;
			Length = 0;
		}

		public KeepPromiseOffensivePact(int targetID) : this()
		{
			this.targetID = targetID;
		}

		public override void ApplyImmediateEffect(MajorCivilization from, MajorCivilization to)
		{
			MajorCivilization target = to.universe.GetObject(targetID) as MajorCivilization;
			from.diplomacy.SendWarDeclaration(target, new WarDeclarationInformation(Relationship.WarDeclarationType.INVALID, true, -1, -1, false, false, true));
			// The receiver declares only when it is not yet at war with the target, a relationship
			// with it exists, and that relationship holds an active OffensivePact.
			if (to.diplomacy.AtWarWith(target))
			{
				return;
			}
			Relationship rship = from.GetRelationshipWith(to);
			if (rship == null)
			{
				return;
			}
			OffensivePact offensivePact = rship.GetActiveDealItems<OffensivePact>().FirstOrDefault();
			if (offensivePact == null)
			{
				return;
			}
			// Unlike the giver's declaration, which passes -1, this one passes the pact's from and
			// to IDs.
			to.diplomacy.SendWarDeclaration(target, new WarDeclarationInformation(Relationship.WarDeclarationType.INVALID, true, offensivePact.fromID, offensivePact.toID, false, true, true));
		}

		public override string GetParameterLegend()
		{
			return string.Empty;
		}

		public override int GetParameter()
		{
			return -1;
		}

		/// <summary>
		/// The parameter is stored as the target civilization's ID.
		/// </summary>
		public override void SetParameter(int parameter)
		{
			targetID = parameter;
		}
	}
}
