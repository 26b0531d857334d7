/*
 * Game action declaring war on a relationship's target, with the declaration details held in a
 * public field.
 */
using Backend.Core;

namespace Backend.Diplomacy
{
	[GameData()]
	public class ActionDeclareWar : GameAction
	{
		public WarDeclarationInformation information;
		public ActionDeclareWar() : base() { }

		public ActionDeclareWar(Relationship target, WarDeclarationInformation declarationInformation) :
			base(ActionType.DeclareWar, target.ID)
		{
			this.information = declarationInformation;
		}
	}
}
