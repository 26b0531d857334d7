// Stand-in for QiHe.Yaml's DataItem, the base of every YAML node.
namespace QiHe.Yaml.Grammar
{
	public abstract class DataItem
	{
		public Property Property = new Property();
	}
}
