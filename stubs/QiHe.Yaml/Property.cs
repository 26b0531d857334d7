// Stand-in for QiHe.Yaml's node properties: the anchor a node carries (null when it has none).
namespace QiHe.Yaml.Grammar
{
	public class Property
	{
		public string Anchor;
	}
}
