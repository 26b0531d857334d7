// Stand-in for QiHe.Yaml's Mapping node: its entries in file order, repeated keys kept.
using System.Collections.Generic;

namespace QiHe.Yaml.Grammar
{
	public class Mapping : DataItem
	{
		public List<MappingEntry> Entries = new List<MappingEntry>();
	}
}
