// Stand-in for QiHe.Yaml's YamlStream (a parsed YAML text).
using System.Collections.Generic;

namespace QiHe.Yaml.Grammar
{
	public class YamlStream
	{
		public List<YamlDocument> Documents = new List<YamlDocument>();
	}
}
