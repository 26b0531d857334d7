// Stand-in for QiHe.Yaml's Scalar node: its text, without quotes.
namespace QiHe.Yaml.Grammar
{
	public class Scalar : DataItem
	{
		public string Text;

		public override string ToString()
		{
			return Text;
		}
	}
}
