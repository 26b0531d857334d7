// Stand-in for QiHe.Yaml's YamlDocument: the game reads a document through its anchored nodes only.
using System.Collections.Generic;

namespace QiHe.Yaml.Grammar
{
	public class YamlDocument
	{
		/// <summary>Every anchored node, in document order; an alias is the same object as its anchored node.</summary>
		public Dictionary<string, DataItem> AnchoredItems = new Dictionary<string, DataItem>();
	}
}
