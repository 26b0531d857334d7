/*
 * Static game data, read from YAML, listing the events to play during an audience. Each entry has
 * an event key, a type key and a text index. DeSerializeMappingEntry handles only the events key,
 * rebuilding the list from a sequence of mappings. GetPlayListArray hands out an array snapshot of
 * that list.
 */
using UnityEngine;
using System.Collections.Generic;

using Backend.Core;
using Backend.Galaxy;
using Backend.Diplomacy;

namespace Backend.Diplomacy
{
	[GameStaticData]
	public class AudienceEventPlaylist : SerializedData<AudienceEventPlaylist>
	{
		/// <summary>
		/// One playlist entry. Fields missing from the YAML keep their empty-string or zero
		/// defaults.
		/// </summary>
		public class AudienceEventPlaylistData
		{
            public int textIndex = 0;
            public string eventKey = string.Empty;
			public string typeKey = string.Empty;
			public AudienceEventPlaylistData() { }
		}

		private List<AudienceEventPlaylistData> playList = new List<AudienceEventPlaylistData>();

		public AudienceEventPlaylist() { }

		public AudienceEventPlaylistData[] GetPlayListArray()
		{
			return playList.ToArray();
		}

		public override void DeSerializeMappingEntry(QiHe.Yaml.Grammar.MappingEntry entry)
		{
			switch ((entry.Key as QiHe.Yaml.Grammar.Scalar).Text)
			{
				case "events":
					{
						// The list is cleared first, so a repeated events entry replaces the list
						// instead of appending to it.
						playList.Clear();

						List<QiHe.Yaml.Grammar.DataItem> playListData = (entry.Value as QiHe.Yaml.Grammar.Sequence).Entries;
						// The foreach casts each sequence entry to a mapping. Keys other than
						// event, type and textIndex are ignored.
						foreach (QiHe.Yaml.Grammar.Mapping map in playListData)
						{
							AudienceEventPlaylistData item = new AudienceEventPlaylistData();
							foreach (QiHe.Yaml.Grammar.MappingEntry mapEntry in map.Entries)
							{
								switch ((mapEntry.Key as QiHe.Yaml.Grammar.Scalar).Text)
								{
									case "event":
										{
											item.eventKey = (mapEntry.Value as QiHe.Yaml.Grammar.Scalar).Text;
											break;
										}
									case "type":
										{
											item.typeKey = (mapEntry.Value as QiHe.Yaml.Grammar.Scalar).Text;
											break;
										}
                                    case "textIndex":
                                        {
                                            // int.Parse throws when the text is not an integer.
                                            item.textIndex = int.Parse((mapEntry.Value as QiHe.Yaml.Grammar.Scalar).Text);
                                            break;
                                        }
								}
							}
							playList.Add(item);
						}
						break;
					}
			}
		}
	}
}
