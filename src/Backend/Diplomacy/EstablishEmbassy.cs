/*
 * Deal item without a parameter. It leaves availability checks to the base class and prints as
 * DEPRECATED. Setting a parameter does nothing, and reading one returns -1.
 */
using System.Collections.Generic;
using Backend.Civilizations;

namespace Backend.Diplomacy
{
	[GameData()]
	public class EstablishEmbassy : DealItem
	{
		public EstablishEmbassy() : base()
		{
			
		}

		public override void SetParameter(int parameter)
		{
			
		}

		public override int GetParameter()
		{
			return -1;
		}

		public override string GetParameterLegend()
		{
			return string.Empty;
		}

		public override List<string> GetUnavailableReasons(Relationship relationship)
		{
			return base.GetUnavailableReasons(relationship);
		}

		public override string ToString()
		{
			return "DEPRECATED";
		}
	}
}
