// Stand-in for QiHe.Yaml's YamlParser: builds the node tree from YamlDotNet's event parser, which keeps
// mapping order and repeated keys.
using System;
using System.IO;
using YamlDotNet.Core;
using Events = YamlDotNet.Core.Events;

namespace QiHe.Yaml.Grammar
{
	public class YamlParser
	{
		/// <summary>Returns null, with success false, when the text is not valid YAML.</summary>
		public YamlStream ParseYamlStream(TextInput input, out bool success)
		{
			var stream = new YamlStream();
			success = false;
			try
			{
				var parser = new Parser(new StringReader(input.Text));
				parser.Consume<Events.StreamStart>();
				while (parser.TryConsume<Events.DocumentStart>(out _))
				{
					var document = new YamlDocument();
					ReadNode(parser, document);
					parser.Consume<Events.DocumentEnd>();
					stream.Documents.Add(document);
				}
				parser.Consume<Events.StreamEnd>();
			}
			catch (Exception)
			{
				return null;
			}
			success = true;
			return stream;
		}

		private static DataItem ReadNode(IParser parser, YamlDocument document)
		{
			if (parser.TryConsume<Events.AnchorAlias>(out var alias))
			{
				if (!document.AnchoredItems.TryGetValue(alias.Value.Value, out DataItem anchored))
					throw new YamlException(alias.Start, alias.End, "Unknown anchor " + alias.Value);
				return anchored;
			}

			var node = parser.Consume<Events.NodeEvent>();
			DataItem item;
			if (node is Events.Scalar scalar)
				item = new Scalar { Text = scalar.Value };
			else if (node is Events.SequenceStart)
				item = new Sequence();
			else
				item = new Mapping();

			// Anchors are taken before the children are read, so AnchoredItems follows document order.
			if (!node.Anchor.IsEmpty)
			{
				item.Property.Anchor = node.Anchor.Value;
				document.AnchoredItems[node.Anchor.Value] = item;
			}

			if (item is Sequence sequence)
			{
				while (!parser.TryConsume<Events.SequenceEnd>(out _))
					sequence.Entries.Add(ReadNode(parser, document));
			}
			else if (item is Mapping mapping)
			{
				while (!parser.TryConsume<Events.MappingEnd>(out _))
					mapping.Entries.Add(new MappingEntry { Key = ReadNode(parser, document), Value = ReadNode(parser, document) });
			}
			return item;
		}
	}
}
