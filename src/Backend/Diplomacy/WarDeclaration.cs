/*
 * Deal item holding war declaration details, exposed through a getter. It takes no parameter: it
 * reports -1 and an empty legend, and ignores SetParameter.
 */
using Backend.Core;
using Backend.Diplomacy;
using Backend.Civilizations;

namespace Backend.Diplomacy
{
	[GameData()]
	public class WarDeclaration : DealItem
	{
		private WarDeclarationInformation wardeclarationInformation;

		public WarDeclaration() : base()
		{
			
		}

        public WarDeclarationInformation GetWardeclarationInformation()
        {
            return wardeclarationInformation;
        }

		public override int GetParameter()
		{
			return -1;
		}

		public override string GetParameterLegend()
		{
			return string.Empty;
		}

		public override void SetParameter(int parameter)
		{
			
		}
	}
}
