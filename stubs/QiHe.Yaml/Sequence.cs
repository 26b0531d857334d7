// Stand-in for QiHe.Yaml's Sequence node.
using System.Collections.Generic;

namespace QiHe.Yaml.Grammar
{
	public class Sequence : DataItem
	{
		public List<DataItem> Entries = new List<DataItem>();
	}
}
