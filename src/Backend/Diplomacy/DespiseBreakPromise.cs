/*
 * Deal item without a parameter: it reports -1 and an empty legend, and ignores any value set.
 */
namespace Backend.Diplomacy
{
	[GameData()]
	public class DespiseBreakPromise : DealItem
	{
		public DespiseBreakPromise() : base()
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

		public override void SetParameter(int parameter)
		{
			
		}
	}
}
