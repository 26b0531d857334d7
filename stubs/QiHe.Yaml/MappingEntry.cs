// Stand-in for QiHe.Yaml's MappingEntry (one key: value pair of a mapping).
namespace QiHe.Yaml.Grammar
{
	public class MappingEntry
	{
		public DataItem Key;
		public DataItem Value;
	}
}
