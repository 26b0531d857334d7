/*
 * Holds one galaxy type read from YAML. DeSerializeMappingEntry runs once per mapping key, setting
 * the name or building the galaxy size array from a sequence of mappings. GetGalaxySize then looks
 * a size up by its Key.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Linq;
using QiHe.Yaml.Grammar;


namespace Backend.Galaxy.GalaxyModels
{
	/// <summary>
	/// Stores a full re-definition of galaxy type, overriding entire galaxy type data.
	/// </summary>
	[GameStaticData]
	public class GalaxyType : SerializedData<GalaxyType>
	{
		string			name = string.Empty;
		ModelledGalaxyData[]	galaxySizes;


		public GalaxyType()
		{
		}


		public string Name
		{
			get { return name; }
		}


		public ModelledGalaxyData[] GalaxySizes
		{
			get { return galaxySizes; }
		}


		public override void DeSerializeMappingEntry(MappingEntry entry)
		{
			// Keys other than name and galaxySizes are ignored, and each galaxySizes entry
			// replaces the whole array.
			switch (((Scalar)entry.Key).Text)
			{
			 case "name": name = ((Scalar)entry.Value).Text; break;
			 case "galaxySizes":
				List<ModelledGalaxyData> list = new List<ModelledGalaxyData>();
				foreach (Mapping seqMap in ((Sequence)entry.Value).Entries)
				{
					ModelledGalaxyData galaxySize = new ModelledGalaxyData();
					galaxySize.DeSerializeMapping(seqMap);
					list.Add(galaxySize);
				}
				galaxySizes = list.ToArray();
				break;
			}
		}


		/// <summary>
		/// Copies the array into a list to use List.Find, which returns the first size whose Key
		/// equals sizeName.
		/// </summary>
		public ModelledGalaxyData GetGalaxySize(string sizeName) {
			List<ModelledGalaxyData> tmp = new List<ModelledGalaxyData>(GalaxySizes);
			return tmp.Find(delegate(ModelledGalaxyData m) { return m.Key == sizeName; });
		}

		static Dictionary<string, int> dqv;
	}
}
