/*
 * Loads GNN broadcast definitions from YAML mappings and holds the data used to play them at
 * runtime. DeSerializeMappingEntry fills a GNNEvent one entry at a time. Flags and keys go to
 * plain fields, "groups" to the trigger-group dictionary, and "types" to GNNEventType objects,
 * each with an optional GNNIntroduction and ordered GNNEventStep records that may carry
 * GNNRobotLipSyncSettings; "jokes" become string keys. Callers then pick a type by name or at
 * random and walk its steps, while GNNEventContext and GNNEventData carry the race, colony, star,
 * monster and extra values for one occurrence. The static GNN_SOUNDS_PATH is set separately by
 * DeSerializeGlobalMapping, and GetTriggersFromGroup resolves group names through the shared entry
 * named by genericGNNEventWithGroups.
 */
using Backend.Civilizations;
using QiHe.Yaml.Grammar;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Backend
{
	namespace Civilizations
	{
		/// <summary>
		/// GNN Event. Used for show information on GNN with video.
		/// Useful for write pre-renderized videos with commercials or informations.
		/// </summary>
		[GameStaticData]
		public class GNNEvent : SerializedData<GNNEvent>
		{
			/// <summary>
			/// GNN notification!
			/// </summary>
			public const string GNN_EVENT_TYPE_RANDOM = "random";

			#region Notly events

			/// <summary>
			/// Identifiers for individual GNN events. Most follow the lower-case gnn_event_
			/// pattern, but the Antaran ruin, portal and fleet sub-entries use spaced title-case
			/// names with a numbered line and an A/B letter.
			/// </summary>
			public const string GNN_EVENT_SCIENCE = "gnn_event_science";
			public const string GNN_EVENT_COMET_DISCOVERED ="gnn_event_comet_discovered";
			public const string GNN_EVENT_COMET_PARTIALLY_DESTROYED ="gnn_event_comet_partially_destroyed";
			public const string GNN_EVENT_COMET_SUCCESS = "gnn_event_comet_success";
			public const string GNN_EVENT_COMET_FAILURE = "gnn_event_comet_failure";
			public const string GNN_EVENT_COMPUTER_VIRUS = "gnn_event_computer_virus";
			public const string GNN_EVENT_DIPLOMACY = "gnn_event_diplomacy";
			public const string GNN_EVENT_CREDITS = "gnn_event_credits"; // Depreciated event
			public const string GNN_EVENT_MINERALS_UPGRADE = "gnn_event_minerals_upgrade";
			public const string GNN_EVENT_MINERALS_DOWNGRADE= "gnn_event_minerals_downgrade";
			public const string GNN_EVENT_PIRATES_START = "gnn_event_pirates_start";
			public const string GNN_EVENT_PIRATES_END = "gnn_event_pirates_end";
			public const string GNN_EVENT_PLAGUE_START = "gnn_event_plague_start";
			public const string GNN_EVENT_PLAGUE_CONTD = "gnn_event_plague_contd";
			public const string GNN_EVENT_PLAGUE_END = "gnn_event_plague_end";
			public const string GNN_EVENT_POPULATION_BOOM_START = "gnn_event_population_boom_start";
			public const string GNN_EVENT_POPULATION_BOOM_END = "gnn_event_population_boom_end";
			public const string GNN_EVENT_SUPERNOVA_START = "gnn_event_supernova_start";
			public const string GNN_EVENT_SUPERNOVA_TIME_RUNNING_OUT ="gnn_event_supernova_time_running_out";
			public const string GNN_EVENT_SUPERNOVA_SUCCESS = "gnn_event_supernova_success";
			public const string GNN_EVENT_SUPERNOVA_FAILURE = "gnn_event_supernova_failure";
			public const string GNN_EVENT_GROWTH = "gnn_event_growth";
			public const string GNN_EVENT_PATH_TO_SCIENTIFIC_VICTORY = "gnn_event_path_to_scientific_victory";
			public const string GNN_EVENT_BIGGEST_EMPIRE = "gnn_event_biggest_empire";
			public const string GNN_EVENT_EMPIRE_DEFEAT = "gnn_event_empire_defeat";
			public const string GNN_EVENT_WAR_DECLARATION = "gnn_event_war_declaration";
			public const string GNN_EVENT_RANKINGS = "gnn_event_rankings";
			public const string GNN_EVENT_SPACE_MONSTER_DISCOVERY = "gnn_event_monster_activity_discovery";
			public const string GNN_EVENT_SPACE_MONSTER_VANISH = "gnn_event_monster_activity_vanish";
			public const string GNN_EVENT_SPACE_MONSTER_DESTROYED = "gnn_event_monster_activity_destroyed";
			public const string GNN_EVENT_PATH_TO_ECONOMIC_VICTORY = "gnn_event_path_to_economic_victory";
			public const string GNN_EVENT_ANTARAN_RUIN_DISCOVERY ="gnn_event_antaran_ruin_discovery";
			/// <summary>
			/// The ruin discovery, construction and result groups each have three numbered lines
			/// (1, 2, 3) with an A and a B variant, for six names per group.
			/// </summary>
			public const string GNN_EVENT_ANTARAN_RUIN_DISCOVERY_1_A ="Ruin Discovery 1 A"; //Tech pointed events without full discovery
			public const string GNN_EVENT_ANTARAN_RUIN_DISCOVERY_1_B ="Ruin Discovery 1 B";
			public const string GNN_EVENT_ANTARAN_RUIN_DISCOVERY_2_A ="Ruin Discovery 2 A"; // Generic ruin discovery events
			public const string GNN_EVENT_ANTARAN_RUIN_DISCOVERY_2_B ="Ruin Discovery 2 B";
			public const string GNN_EVENT_ANTARAN_RUIN_DISCOVERY_3_A ="Ruin Discovery 3 A"; // Event to be used if discovered ruin tech progress history not recorded
			public const string GNN_EVENT_ANTARAN_RUIN_DISCOVERY_3_B ="Ruin Discovery 3 B";
			public const string GNN_EVENT_ANTARAN_RUIN_CONSTRUCTION ="gnn_event_antaran_ruin_construction";
			public const string GNN_EVENT_ANTARAN_RUIN_CONSTRUCTION_1_A ="Ruin Construction 1 A"; //Tech pointed events without full discovery
			public const string GNN_EVENT_ANTARAN_RUIN_CONSTRUCTION_1_B ="Ruin Construction 1 B";
			public const string GNN_EVENT_ANTARAN_RUIN_CONSTRUCTION_2_A ="Ruin Construction 2 A"; // Generic ruin discovery events
			public const string GNN_EVENT_ANTARAN_RUIN_CONSTRUCTION_2_B ="Ruin Construction 2 B";
			public const string GNN_EVENT_ANTARAN_RUIN_CONSTRUCTION_3_A ="Ruin Construction 3 A"; // Event to be used if discovered ruin tech progress history not recorded
			public const string GNN_EVENT_ANTARAN_RUIN_CONSTRUCTION_3_B ="Ruin Construction 3 B";
			public const string GNN_EVENT_ANTARAN_RUIN_RESULT ="gnn_event_antaran_ruin_result";
			public const string GNN_EVENT_ANTARAN_RUIN_RESULT_1_A ="Ruin Result 1 A"; //Tech pointed events without full discovery
			public const string GNN_EVENT_ANTARAN_RUIN_RESULT_1_B ="Ruin Result 1 B";
			public const string GNN_EVENT_ANTARAN_RUIN_RESULT_2_A ="Ruin Result 2 A"; // Generic ruin discovery events
			public const string GNN_EVENT_ANTARAN_RUIN_RESULT_2_B ="Ruin Result 2 B";
			public const string GNN_EVENT_ANTARAN_RUIN_RESULT_3_A ="Ruin Result 3 A"; // Event to be used if discovered ruin tech progress history not recorded
			public const string GNN_EVENT_ANTARAN_RUIN_RESULT_3_B ="Ruin Result 3 B";
			public const string GNN_EVENT_ANTARAN_PORTAL = "gnn_event_d_portal";
			public const string GNN_EVENT_ANTARAN_FIRST_PORTAL_BUILT_A = "First Portal Built A";
			public const string GNN_EVENT_ANTARAN_FIRST_PORTAL_BUILT_B = "First Portal Built B";
			public const string GNN_EVENT_ANTARAN_ADDITIONAL_PORTAL_BUILT_A = "Additional Portal Built A";
			public const string GNN_EVENT_ANTARAN_ADDITIONAL_PORTAL_BUILT_B = "Additional Portal Built B";
			public const string GNN_EVENT_ANTARAN_FLEET_DEFEATED_A = "Fleet Defeated A";
			public const string GNN_EVENT_ANTARAN_FLEET_DEFEATED_B = "Fleet Defeated B";
			/// <summary>
			/// These counts match the constant names above. There are 3 numbered lines, and each
			/// line has 2 lettered variants (A and B), so for example the discovery group has 3 × 2
			/// = 6 names.
			/// </summary>
			public const int ANTARAN_RUINS_DISCOVER_LINES = 3; // Number of lines
			public const int ANTARAN_RUINS_DISCOVER_TYPE_COUNT = 2; // Number of types per line
			public const int ANTARAN_RUINS_CONSTRUCTION_TYPE_COUNT = 2; // Number of types per line
			public const int ANTARAN_RUINS_RESULT_TYPE_COUNT = 2; // Number of types per line
			public const int ANTARAN_PORTAL_FLEET_DEFEATED_TYPE_COUNT = 2; // Number of types per line
			public const string GNN_EVENT_ANTARAN_FIRST_SIGHTING = "gnn_event_first_antaran_sighting";
			#endregion
			/// <summary>
			/// Filled from the YAML keys of the same names. bool.Parse accepts only "true" or
			/// "false" (case-insensitive) and throws on anything else.
			/// </summary>
			public bool showOnlyOnce = false;
			public bool allwaysNotifyGNN = false;
			/// <summary>
			/// Read from the YAML key "headLine", not "headLineKey".
			/// </summary>
			public string headLineKey = string.Empty;
			/// <summary>
			/// An empty value here means HaveNotification returns false.
			/// </summary>
			public string notificationTypeName = string.Empty;
			/// <summary>
			/// Keyed by each GNNEventType.typeName and filled only by the "types" entry. Lookups by
			/// name and both random pickers read from it.
			/// </summary>
			private Dictionary<string, GNNEventType> eventTypesMap = new Dictionary<string, GNNEventType>(); 
			/// <summary>
			/// Contains the trigger group as a key and all triggers on value in a key:value|key:value way
			/// Example:
			/// TRIGGER_FIELD1:SPIRITUALIST|TRIGGER_FIELD2:AGRI_BOOSTER|TRIGGER_FIELD3:SPIRITUALIST
			/// </summary>
			private Dictionary<string, string> triggerGroup = new Dictionary<string, string>(); 
			/// <summary>
			/// Holds the values (not the keys) of each mapping in the YAML "jokes" sequence, in
			/// file order.
			/// </summary>
			private List<string> jokes = new List<string>();

			/// <summary>
			/// Key of the shared GNNEvent entry whose "groups" data GetTriggersFromGroup reads. It
			/// is a mutable static field, not a constant.
			/// </summary>
			public static string genericGNNEventWithGroups = "gnn_trigger_group";
			/// <summary>
			/// Stays empty until DeSerializeGlobalMapping finds a GNN_SOUNDS_PATH key.
			/// </summary>
			public static string GNN_SOUNDS_PATH = string.Empty;


			public GNNEvent()
			{
			}

			/// <summary>
			/// Returns the live dictionary, the same one GetEventTypes returns, so any change a
			/// caller makes alters this event's types.
			/// </summary>
			public Dictionary<string, GNNEventType> getEventsTypesMap()
			{
				return eventTypesMap;
			}

			/// <summary>
			/// Returns the type whose typeName matches exactly, or null with a warning that names
			/// this event's key. A null type argument makes ContainsKey throw
			/// ArgumentNullException.
			/// </summary>
			public GNNEventType getEventbyType(string type)
			{
				GNNEventType gnnEvent = null;
				// Checking ContainsKey first avoids the KeyNotFoundException the indexer would
				// throw, so a missing type becomes a logged null instead.
				if(this.eventTypesMap.ContainsKey(type))
				{
					gnnEvent = this.eventTypesMap[type];
				}
				else
				{
					Debug.LogWarning("[GNNEvent] GNN Event: " + this.key + " not contain Event Type: " + type + ". Return NULL!");
				}

				return gnnEvent;
			}
			
			/// <summary>
			/// Picks a type through StageGNNView.GetRandomInt over the current key list. Unlike the
			/// overload that takes System.Random, this one does not check for an empty map first.
			/// </summary>
			public GNNEventType getRandomEventType()
			{
				List<string> eventTypeNames = this.eventTypesMap.Keys.ToList();
				int randomTypeIndex = StageGNNView.GetRandomInt(eventTypeNames.Count);
				return this.eventTypesMap[eventTypeNames[randomTypeIndex]];
			}
			
			/// <summary>
			/// Draws uniformly from the keys using the given generator, so a seeded Random repeats
			/// its choices. With 3 types, random.Next(3) yields 0, 1 or 2. With no types it returns
			/// null.
			/// </summary>
			public GNNEventType GetRandomEventType(System.Random random)
			{
				GNNEventType eventType = null;
				string[] keys = eventTypesMap.Keys.ToArray();
				if(keys.Length > 0)
				{
					int index = random.Next(keys.Length);
					eventType = eventTypesMap[keys[index]];	
				}
				return eventType;
			}

			public Dictionary<string, GNNEventType> GetEventTypes()
			{
				return this.eventTypesMap;
			}
			
			/// <summary>
			/// Copies the values into a new array. The array is independent, but its elements are
			/// the same GNNEventType objects held in the map.
			/// </summary>
			public GNNEventType[] GetEventTypesArray()
			{
				GNNEventType[] eventTypes = new GNNEventType[this.eventTypesMap.Values.Count];
				this.eventTypesMap.Values.CopyTo(eventTypes, 0);
				
				return eventTypes;
			}
			
			/// <summary>
			/// Builds a new snapshot of the type names. Later changes to the map do not affect an
			/// array already returned.
			/// </summary>
			public string[] GetEventTypesToStringArray()
			{
				return this.eventTypesMap.Keys.ToArray();
			}
			
			/// <summary>
			/// The test compares against string.Empty only. The field starts empty and stays empty
			/// when the YAML has no notificationTypeName key, which gives false.
			/// </summary>
			public bool HaveNotification()
			{
				return this.notificationTypeName != string.Empty;
			}
			
			/// <summary>
			/// Returns the live list typed as IEnumerable, in the order the jokes were loaded.
			/// </summary>
			public IEnumerable<string> GetJokes()
			{
				return jokes;
			}

			/// <summary>
			/// Resolves a group name to its trigger string through the shared GNNEvent stored under
			/// genericGNNEventWithGroups. A name that is not a known group comes back unchanged, so
			/// plain trigger names pass through: "X" with no group "X" returns "X".
			/// </summary>
			public static string GetTriggersFromGroup(string groupName)
			{
				string result = groupName;
				GNNEvent genericGNNEvent = SerializedData<GNNEvent>.Get(genericGNNEventWithGroups);
				if(genericGNNEvent.GetTriggerGroup().ContainsKey(groupName))
				{
					// The value is the raw key:value|key:value trigger text described on
					// triggerGroup. It is not split here.
					result = genericGNNEvent.GetTriggerGroup()[groupName];
				}
				return result;
			}

			/// <summary>
			/// Returns the live dictionary, which GetTriggersFromGroup reads on the shared
			/// instance.
			/// </summary>
			public Dictionary<string, string> GetTriggerGroup()
			{
				return triggerGroup;
			}

			#region private methods
			/// <summary>
			/// Handles one top-level YAML entry, chosen by its scalar key, and ignores unknown
			/// keys. Every cast assumes the expected YAML shape, so a scalar where a sequence or
			/// mapping is expected throws InvalidCastException.
			/// </summary>
			public override void DeSerializeMappingEntry(MappingEntry entry)
			{
				switch (((Scalar)entry.Key).Text)
				{
					case "showOnlyOnce":
						this.showOnlyOnce = bool.Parse(((Scalar)entry.Value).Text);
						break;
					case "allwaysNotifyGNN":
						this.allwaysNotifyGNN = bool.Parse(((Scalar)entry.Value).Text);
						break;
					case "headLine":
						this.headLineKey = ((Scalar)entry.Value).Text;
						break;
					case "notificationTypeName": 
						this.notificationTypeName = ((Scalar)entry.Value).Text;
						break;
					// Each item is a mapping with "group" and "triggers" scalars. A missing one
					// stays empty, so a mapping without "group" is stored under the empty-string
					// key.
					case "groups":
						// Clearing first means a repeated "groups" entry replaces, rather than
						// merges with, what was loaded before.
						this.triggerGroup.Clear();
						List<DataItem> groupMappings = ((Sequence)entry.Value).Entries;
						// The explicit Mapping type in foreach casts each item, so a sequence item
						// that is not a mapping throws.
						foreach(Mapping m in groupMappings)
						{
							string group = string.Empty;
							string triggers =string.Empty;
							foreach(MappingEntry me in m.Entries)
							{
								switch(((Scalar)me.Key).Text)
								{
									case "group":
										group = ((Scalar)me.Value).Text;
										break;
									case "triggers":
										triggers = ((Scalar)me.Value).Text;
										break;
									default:
										break;
								}
							}
							// Dictionary.Add throws ArgumentException when two mappings share a
							// group name. This includes two mappings that both omit "group".
							this.triggerGroup.Add(group,triggers);
						}
						break;
					case "types":
						// Like "groups", a repeated "types" entry discards the previously loaded
						// types.
						this.eventTypesMap.Clear();
						List<DataItem> eventMappings = ((Sequence)entry.Value).Entries;
						foreach(Mapping m in eventMappings)
						{
							// A fresh GNNEventType is built for each sequence item and added only
							// after all of its keys are read, so key order inside the item does
							// not matter.
							GNNEventType eventType = new GNNEventType();
							foreach(MappingEntry me in m.Entries)
							{
								switch(((Scalar)me.Key).Text)
								{
									case "type":
										eventType.typeName = ((Scalar)me.Value).Text;
										break;
									case "introduction":
										string camTrigger = string.Empty;
										string femaleRobotTrigger = string.Empty;
										string maleRobotTrigger = string.Empty;
										string narratorVoicePath = string.Empty;
										// These defaults, camera 5 and 4.8 seconds, apply when the
										// introduction mapping omits cameraNumber or duration. The
										// trigger and voice strings stay empty when absent.
										int camera = GNNEvent.GNNIntroduction.defaultCameraNumber;
										float time = GNNEvent.GNNIntroduction.defaultTimeToFinishIntro;
										List<MappingEntry> introductionMappings = ((Mapping)me.Value).Entries;
										foreach(MappingEntry mapEntry in introductionMappings)
										{
											switch(((Scalar)mapEntry.Key).Text)
											{
												case "cameraTrigger":
													camTrigger = ((Scalar)mapEntry.Value).Text;
													break;
												case "femaleRobotTrigger":
													femaleRobotTrigger = ((Scalar)mapEntry.Value).Text;
													break;
												case "maleRobotTrigger":
													maleRobotTrigger = ((Scalar)mapEntry.Value).Text;
													break;
												case "narratorVoicePath":
													narratorVoicePath = ((Scalar)mapEntry.Value).Text;
													break;
												case "cameraNumber":
													// int.Parse throws on non-integer text.
													camera = int.Parse(((Scalar)mapEntry.Value).Text);
													break;
												case "duration":
													time = Utils.ParseFloat(((Scalar)mapEntry.Value).Text);
													break;
												default:
													break;
											}
										} 
										// A GNNIntroduction is created whenever the "introduction"
										// key exists, even an empty one. A type without that key
										// keeps a null introduction.
										eventType.SetGNNIntroduction(new GNNIntroduction(camTrigger,femaleRobotTrigger,maleRobotTrigger,narratorVoicePath,camera,time));
										break;
									case "steps":
										List<DataItem> stepsMappings = ((Sequence)me.Value).Entries;
										// Steps are appended in YAML order, so a step's index in
										// GNNEventType.steps follows the file.
										foreach(Mapping m2 in stepsMappings)
										{								
											GNNEventStep step = new GNNEventStep();
											foreach(MappingEntry me2 in m2.Entries)
											{
												switch(((Scalar)me2.Key).Text)
												{
													case "textKey":
														step.textKey = ((Scalar)me2.Value).Text;
														break;
													case "sounds":
														// Each sound item is a mapping, and every value in
														// it is added in order while its keys are ignored. A
														// mapping with two entries adds two sounds.
														List<DataItem> sounds = ((Sequence)me2.Value).Entries;
														foreach(Mapping m3 in sounds)
														{
															foreach(MappingEntry me3 in m3.Entries)
															{
																string sound = ((Scalar)me3.Value).Text;
																step.sounds.Add(sound);
															}
														}
														break;
													case "delay":
														// Any delay at or below 0.1 is raised to 0.1. For
														// example, 0 or -2 become 0.1, while 0.5 stays 0.5.
														// A step with no "delay" key also keeps the 0.1
														// field default.
														float delay = Utils.ParseFloat(((Scalar)me2.Value).Text);
														if(delay <= 0.1f)
														{
															delay = 0.1f;
														}
														step.delay = delay;
														break;
													case "activeAnchorTrigger":
														step.activeAnchorTrigger = ((Scalar)me2.Value).Text;
														break;
													case "inactiveAnchorTrigger":
														step.inactiveAnchorTrigger = ((Scalar)me2.Value).Text;
														break;
													case "cameraTrigger":
														step.cameraTrigger = ((Scalar)me2.Value).Text;
														break;
													case "cameraNumber":
														// Stored as cameraIndex, while the introduction
														// stores the same YAML key as its camera number.
														step.cameraIndex = int.Parse(((Scalar)me2.Value).Text);
														break;
													case "anchor":
														step.anchor = ((Scalar)me2.Value).Text;
														break;
													case "imageLabel":
														step.imageLabel = ((Scalar)me2.Value).Text;
														break;
													case "stopMusic":
														step.stopMusic = bool.Parse(((Scalar)me2.Value).Text);
														break;
													case "imageSide":
														step.imageSide = ((Scalar)me2.Value).Text;
														break;
													case "timeToClose":
														step.timeToClose = Utils.ParseFloat(((Scalar)me2.Value).Text);
														break;
													case "rankingType":
														string rankingTypeAsString = ((Scalar)me2.Value).Text;
														// The ranking type is kept as plain text with no
														// conversion or validation.
														step.rankingType = rankingTypeAsString;
														break;
													case "rankingTitle":
														step.rankingTitle = ((Scalar)me2.Value).Text;
														break;
													case "rankingSubtitle":
														step.rankingSubtitle = ((Scalar)me2.Value).Text;
														break;
													case "headLine":
														step.headLineKey = ((Scalar)me2.Value).Text;
														break;
													case "music":
														step.backGroundMusicPath = ((Scalar)me2.Value).Text;
														break;
													case "subtitles":
														step.subtitlesKey = ((Scalar)me2.Value).Text;
														break;
													// All six values start at the sentinel -1, and only
													// settings read as non-negative count as provided.
													// Unknown keys inside the mapping are ignored.
													case "Robot_Male_LipSync_Settings":
														int smoothTimes_M = -1;
														int smoothNeighbours_M = -1;
														float jawSpeed_M = -1;
														float minTolerance_M = -1;
														int promedyNeighbours_M = -1;
														float ampFactor_M= -1;
														List<MappingEntry> settingsListMale = ((Mapping)me2.Value).Entries;
														foreach(MappingEntry settingEntry in settingsListMale)
														{
															switch(((Scalar)settingEntry.Key).Text)
															{
																case "smoothTimes":
																	smoothTimes_M = int.Parse(((Scalar)settingEntry.Value).Text);
																	break;
																case "smoothNeighbours":
																	smoothNeighbours_M = int.Parse(((Scalar)settingEntry.Value).Text);
																	break;
																case "jawSpeed":
																	jawSpeed_M = Utils.ParseFloat(((Scalar)settingEntry.Value).Text);
																	break;
																case "minTolerance":
																	minTolerance_M = Utils.ParseFloat(((Scalar)settingEntry.Value).Text);
																	break;
																case "promedyNeighbours":
																	promedyNeighbours_M = int.Parse(((Scalar)settingEntry.Value).Text);
																	break;
																case "ampFactor":
																	ampFactor_M = Utils.ParseFloat(((Scalar)settingEntry.Value).Text);
																	break;
															}
														}
														// The settings object is built only when all six
														// values are non-negative. If ampFactor is missing
														// or written as -1, for example, it stays -1 and the
														// step's male settings remain null.
														if(smoothTimes_M >= 0 && smoothNeighbours_M >= 0 && jawSpeed_M >= 0 && minTolerance_M >= 0 && promedyNeighbours_M >= 0 && ampFactor_M >= 0)
														{
															step.SetMaleGNNRobotLipSyncSettings(new GNNRobotLipSyncSettings(smoothTimes_M,smoothNeighbours_M,jawSpeed_M,minTolerance_M,promedyNeighbours_M,ampFactor_M));
														}
														break;
													// Same parsing and all-or-nothing rule as the male
													// block above, but stored through
													// SetFemaleGNNRobotLipSyncSettings.
													case "Robot_Female_LipSync_Settings":
														int smoothTimes_F = -1;
														int smoothNeighbours_F = -1;
														float jawSpeed_F = -1;
														float minTolerance_F = -1;
														int promedyNeighbours_F = -1;
														float ampFactor_F= -1;
														List<MappingEntry> settingsListFemale = ((Mapping)me2.Value).Entries;
														foreach(MappingEntry settingEntry in settingsListFemale)
														{
															switch(((Scalar)settingEntry.Key).Text)
															{
																case "smoothTimes":
																	smoothTimes_F = int.Parse(((Scalar)settingEntry.Value).Text);
																	break;
																case "smoothNeighbours":
																	smoothNeighbours_F = int.Parse(((Scalar)settingEntry.Value).Text);
																	break;
																case "jawSpeed":
																	jawSpeed_F = Utils.ParseFloat(((Scalar)settingEntry.Value).Text);
																	break;
																case "minTolerance":
																	minTolerance_F = Utils.ParseFloat(((Scalar)settingEntry.Value).Text);
																	break;
																case "promedyNeighbours":
																	promedyNeighbours_F = int.Parse(((Scalar)settingEntry.Value).Text);
																	break;
																case "ampFactor":
																	ampFactor_F = Utils.ParseFloat(((Scalar)settingEntry.Value).Text);
																	break;
															}
														}
														if(smoothTimes_F >= 0 && smoothNeighbours_F >= 0 && jawSpeed_F >= 0 && minTolerance_F >= 0 && promedyNeighbours_F >= 0 && ampFactor_F >= 0)
														{
															step.SetFemaleGNNRobotLipSyncSettings(new GNNRobotLipSyncSettings(smoothTimes_F,smoothNeighbours_F,jawSpeed_F,minTolerance_F,promedyNeighbours_F,ampFactor_F));
														}
														break;
													default:
														break;
												}
											}
											eventType.steps.Add(step);
										}
										break;
									default:
										break;
								}
							}
							// Add throws ArgumentException on a duplicate typeName. A type without
							// a "type" key is stored under the empty string, so a second such type
							// also throws.
							this.eventTypesMap.Add(eventType.typeName,eventType);
						}
						break;
					case "jokes":
						// Reloading replaces the whole list. As with sounds, only the values of
						// each mapping are kept.
						this.jokes.Clear();
						List<DataItem> sequenceJokes = ((Sequence)entry.Value).Entries;
						foreach(Mapping map in sequenceJokes)
						{
							foreach(MappingEntry mEntry in map.Entries)
							{
								string key = ((Scalar)mEntry.Value).Text;
								this.jokes.Add(key);
							}
						}
						break;						
					default:
						break;
				}
			}

			private void ModifyAnchor(ref string line)
			{
			}

			private void ModifySubject(ref string line, string subjectToSearch, string newSubject)
			{
			}
			#endregion

			/// <summary>
			/// Reads settings shared by all GNN events rather than one instance. Only
			/// GNN_SOUNDS_PATH is recognised, and a null mapping is logged and skipped without
			/// throwing.
			/// </summary>
			public static void DeSerializeGlobalMapping(Mapping source)
			{
				if (source == null)
				{
					Debug.LogError("Unable to deserialize null mapping");
					return;
				}

				foreach (MappingEntry me in source.Entries)
				{
					switch (((Scalar)me.Key).Text)
					{
						case "GNN_SOUNDS_PATH":
							GNN_SOUNDS_PATH = ((Scalar)me.Value).Text;
							break;
						default:
							break;
					}
				}
			}

			/// <summary>
			/// Per-occurrence values used to fill a broadcast: up to two races, two colonies, a
			/// star, a space monster, a number, a UCP name key and free-form extra fields. Getters
			/// that depend on a race return string.Empty, or null for demonym lists, when that race
			/// was not supplied.
			/// </summary>
			public class GNNEventContext
			{		
				private RaceType raceType;
				private RaceType otherRaceType;
				private string colonyNameKey = string.Empty;
				private string colonyNameSuffixKey = string.Empty;
				private string otherColonyNameKey = string.Empty;
				private string otherColonyNameSuffixKey = string.Empty;
				private string starNameKey = string.Empty;
				private string spaceMonsterNameKey = string.Empty;
				private string spaceMonsterSoundKey = string.Empty;
				private string numberContext = string.Empty;
				private string ucpName = string.Empty;
				private Dictionary<string, string> extraDataMap = new Dictionary<string, string>();
				/// <summary>
				/// Both races default to null, so a context built with no arguments answers empty
				/// or null for every race-based getter until SetRaceType or SetOtherRaceType is
				/// called.
				/// </summary>
				public GNNEventContext(RaceType raceType = null, RaceType otherRaceType = null)
				{
					this.raceType = raceType;
					this.otherRaceType = otherRaceType;
				}

				public override int GetHashCode()
				{
					return base.GetHashCode();
				}
				
				/// <summary>
				/// Returns the raceType.name key translated through language.GetText. The
				/// Get…NameKey variants return the untranslated key.
				/// </summary>
				public string GetRaceNameLocalizated(Language language)
				{
					if(this.raceType != null)
					{
						return language.GetText(this.raceType.name);
					}else
					{
						return string.Empty;
					}
				}
				
				public string GetOtherRaceNameLocalizated(Language language)
				{
					if(this.otherRaceType != null)
					{
						return language.GetText(this.otherRaceType.name);
					}else
					{
						return string.Empty;
					}
				}
				
				public string GetRaceNameKey()
				{
					if(this.raceType != null)
					{
						return this.raceType.name;
					}else
					{
						return string.Empty;
					}
				}
				
				public string GetRaceFileName()
				{
					if(this.raceType != null)
					{
						return this.raceType.filename;
					}else
					{
						return string.Empty;
					}
				}

				public void SetRaceType(RaceType raceType)
				{
					this.raceType = raceType;
				}

				public string GetUCPNameKey()
				{
					return ucpName;
				}

				public void SetUCPNameKey(string ucp)
				{
					this.ucpName = ucp;
				}

				public void SetOtherRaceType(RaceType otherRaceType)
				{
					this.otherRaceType = otherRaceType;
				}
				
				public string GetOtherRaceFileName()
				{
					if(this.otherRaceType != null)
					{
						return this.otherRaceType.filename;
					}else
					{
						return string.Empty;
					}
				}
				
				public string GetOtherRaceNameKey()
				{
					if(this.otherRaceType != null)
					{
						return this.otherRaceType.name;
					}else
					{
						return string.Empty;
					}
				}
				
				public string GetEmpireNameKey()
				{
					if(this.raceType != null)
					{
						return this.raceType.empireName;
					}else
					{
						return string.Empty;
					}
				}

				/// <summary>
				/// Returns null, not an empty list, when no race is set, so callers must check
				/// before iterating.
				/// </summary>
				public List<string> GetDemonymsKeys()
				{
					if(this.raceType != null)
					{
						return this.raceType.GetDemonymsKeys();
					}else
					{
						return null;
					}
				}

				public List<string> GetLocalizatedDemonyms(Language language)
				{
					if(this.raceType != null)
					{
						return this.raceType.GetLocalizatedDemonyms(language);
					}else
					{
						return null;
					}
				}

				public List<string> GetOtherRaceDemonymsKeys()
				{
					if(this.otherRaceType != null)
					{
						return this.otherRaceType.GetDemonymsKeys();
					}else
					{
						return null;
					}
				}
				
				public List<string> GetOtherRaceLocalizatedDemonyms(Language language)
				{
					if(this.otherRaceType != null)
					{
						return this.otherRaceType.GetLocalizatedDemonyms(language);
					}else
					{
						return null;
					}
				}
				
				public string GetEmpireNameLocalizated(Language language)
				{
					if(this.raceType != null)
					{
						return language.GetText(this.raceType.empireName);
					}else
					{
						return string.Empty;
					}
				}
				
				public string GetOtherEmpireNameKey()
				{
					if(this.otherRaceType != null)
					{
						return this.otherRaceType.empireName;
					}else
					{
						return string.Empty;
					}
				}
				
				public string GetOtherEmpireNameLocalizated(Language language)
				{
					if(this.otherRaceType != null)
					{
						return language.GetText(this.otherRaceType.empireName);
					}else
					{
						return string.Empty;
					}
				}
				
				public string GetColonyNameKey()
				{
					return this.colonyNameKey;
				}
				
				public void SetColonyNameKey(string colonyNameKey)
				{
					this.colonyNameKey = colonyNameKey;
				}

				public string GetColonyNameSuffixKey()
				{
					return this.colonyNameSuffixKey;
				}
				
				public void SetColonyNameSuffixKey(string colonyNameSuffixKey)
				{
					this.colonyNameSuffixKey = colonyNameSuffixKey;
				}				

				/// <summary>
				/// Translates the colony name key first, then passes the result as the argument to
				/// Localization.Format with the suffix key. When no colony was set, both keys are
				/// the empty string.
				/// </summary>
				public string GetColonyNameLocalizated(Language language)
				{
					return Localization.Format(language, colonyNameSuffixKey, language.GetText(colonyNameKey));
				}
				
				public void SetOtherColonyNameKey(string otherColonyNameKey)
				{
					this.otherColonyNameKey = otherColonyNameKey;
				}
				
				public void SetOtherColonyNameSuffixKey(string otherColonyNameSuffixKey)
				{
					this.otherColonyNameSuffixKey = otherColonyNameSuffixKey;
				}
				
				public string GetOtherColonyNameSuffixKey()
				{
					return this.otherColonyNameSuffixKey;
				}
				
				public string GetOtherColonyNameKey()
				{
					return this.otherColonyNameKey;
				}
				
				/// <summary>
				/// Same two-step translation as GetColonyNameLocalizated, applied to the other
				/// colony's keys.
				/// </summary>
				public string GetOtherColonyNameLocalizated(Language language)
				{
					return Localization.Format(language, otherColonyNameSuffixKey, language.GetText(otherColonyNameKey));
				}
				
				/// <summary>
				/// Despite its name, this returns the stored star key unchanged, the same value as
				/// GetStarNameKey.
				/// </summary>
				public string SetStarNameLocalizated()
				{
					return this.starNameKey;
				}
				
				public void SetStarNameKey(string starNameKey)
				{
					this.starNameKey = starNameKey;
				}
				
				public string GetStarNameKey()
				{
					return this.starNameKey;
				}
				
				/// <summary>
				/// Translates the star key with language.GetText. No check is made for an empty
				/// key.
				/// </summary>
				public string GetStarNameLocalizated(Language language)
				{
					return language.GetText(this.starNameKey);
				}
				
				public void SetSpaceMosterNameKey(string spaceMonsterNameKey)
				{
					this.spaceMonsterNameKey = spaceMonsterNameKey;
				}
				
				public string GetSpaceMonsterNamekey()
				{
					return this.spaceMonsterNameKey;
				}
				
				public string GetSpaceMonsterNameLocalizated(Language language)
				{
					return language.GetText(this.spaceMonsterNameKey);
				}
				
				public void SetNumberContext(string numberContext)
				{
					this.numberContext = numberContext;
				}
				
				public string GetNumberContext()
				{
					return this.numberContext;
				}
				
				/// <summary>
				/// Inserts a new field or overwrites an existing one, so the last value set for a
				/// field wins.
				/// </summary>
				public void SetExtraDataContext(string extraDataContextField, string extraDataValue)
				{
					if(extraDataMap.ContainsKey(extraDataContextField))
					{
						extraDataMap[extraDataContextField] = extraDataValue;
					}else
					{
						extraDataMap.Add(extraDataContextField, extraDataValue);
					}
				}
				
				/// <summary>
				/// Returns string.Empty for a field that was never set, so a missing field cannot
				/// be told apart from one set to empty.
				/// </summary>
				public string GetExtraDataContext(string extraDataContextField)
				{
					if(extraDataMap.ContainsKey(extraDataContextField))
					{
						return extraDataMap[extraDataContextField];
					}else
					{
						return string.Empty;
					}
				}
			}

			/// <summary>
			/// Bundles which event and type to play with its context, an optional introduction and
			/// an anchor, where -1 means no anchor has been set.
			/// </summary>
			public class GNNEventData
			{
				private GNNEventContext context;
				private GNNIntroduction intro;
				private string eventKey = string.Empty;
				private string typeName = string.Empty;
				private int anchor = -1;

				/// <summary>
				/// This shortcut uses the GNN_EVENT_TYPE_RANDOM type name, no anchor (-1) and no
				/// introduction.
				/// </summary>
				public GNNEventData(string eventKey, GNNEventContext context)
				{
					this.eventKey = eventKey;
					this.typeName = GNN_EVENT_TYPE_RANDOM;
					
					this.context = context;
					this.anchor = -1;
					this.intro = null;
				}
				
				public GNNEventData(string eventKey, string typeName, GNNEventContext context,int anchor = -1, GNNIntroduction intro = null)
				{
					this.eventKey = eventKey;
					this.typeName = typeName;

					this.context = context;
					this.anchor = anchor;
					this.intro = intro;
				}

				public GNNEventContext GetGNNEventContext()
				{
					return this.context;
				}

				public GNNIntroduction GetGNNIntroduction()
				{
					return this.intro;
				}

				/// <summary>
				/// Lower-cases the stored key with the current culture on every call. For example,
				/// "Ruin Discovery 1 A" comes back as "ruin discovery 1 a", while gnn_event_ keys
				/// are already lower case.
				/// </summary>
				public string GetEventKey()
				{
					return eventKey.ToString().ToLower();
				}
				
				public string GetEventTypeName()
				{
					return this.typeName;
				}
				
				public void SetAnchor(int anchor)
				{
					this.anchor = anchor;
				}
				
				public int GetAnchor()
				{
					return this.anchor;
				}
			}
		

			/// <summary>
			/// Immutable opening settings for an event type: camera and robot triggers, the
			/// narrator audio path, the camera number and the duration. The constructor sets all
			/// six fields, and the getters only read them.
			/// </summary>
			public class GNNIntroduction
			{
				private string cameraTrigger = string.Empty;
				private string femaleRobotTrigger = string.Empty;
				private string maleRobotTrigger = string.Empty;
				private string narratorAudioclipPath = string.Empty;
				private int cameraNumber = -1;
				private float duration = 4f;

				public GNNIntroduction(
					string cameraTrigger,
					string femaleRobotTrigger,	
					string maleRobotTrigger,
					string narratorAudioclipPath, 
					int cameraNumber, 
					float duration)
				{
					this.cameraTrigger = cameraTrigger;
					this.femaleRobotTrigger = femaleRobotTrigger;
					this.maleRobotTrigger = maleRobotTrigger;
					this.narratorAudioclipPath = narratorAudioclipPath;
					this.cameraNumber = cameraNumber;
					this.duration = duration;
				}
				
				/// <summary>
				/// Mutable statics that DeSerializeMappingEntry reads as fallbacks for each
				/// introduction. Changing them affects only introductions parsed afterwards.
				/// </summary>
				public static int defaultCameraNumber = 5;
				public static float defaultTimeToFinishIntro = 4.8f;
				
				public string GetCameraTrigger()
				{
					return cameraTrigger;
				}
				
				public string GetFemaleRobotTrigger()
				{
					return femaleRobotTrigger;
				}
				
				public string GetMaleRobotTrigger()
				{
					return maleRobotTrigger;
				}
				
				public string GetNarratorAudioclipPath()
				{
					return narratorAudioclipPath;
				}
				
				public int GetCameraNumber()
				{
					return cameraNumber;
				}
				
				public float GetDuration()
				{
					return duration;
				}
			}

			/// <summary>
			/// Six lip-sync parameters for a GNN robot, fixed at construction and only read
			/// afterwards. DeSerializeMappingEntry creates one only when all six values in the YAML
			/// are non-negative.
			/// </summary>
			public class GNNRobotLipSyncSettings
			{
				private int smoothTimes = 1;
				private int smoothNeighbours = 5;
				private float jawSpeed = 1f;
				private float minTolerance = 0.1f;
				private int promedyNeighbours = 2056;
				private float ampFactor = 3f;

				public GNNRobotLipSyncSettings(int smoothTimes,int smoothNeighbours,float jawSpeed,float minTolerance,int promedyNeighbours,float ampFactor)
				{
					this.smoothTimes = smoothTimes;
					this.smoothNeighbours = smoothNeighbours;
					this.jawSpeed = jawSpeed;
					this.minTolerance = minTolerance;
					this.promedyNeighbours = promedyNeighbours;
					this.ampFactor = ampFactor;
				}
				
				public int GetSmoothTimes()
				{
					return smoothTimes;
				}
				
				public int GetSmoothNeighbours()
				{
					return smoothNeighbours;
				}
				
				public float GetJawSpeed()
				{
					return jawSpeed;
				}
				
				public float GetMinTolerance()
				{
					return minTolerance;
				}
				
				public int GetPromedyNeighbours()
				{
					return promedyNeighbours;
				}
				
				public float GetAmpFactor()
				{
					return ampFactor;
				}				
			}
			
			/// <summary>
			/// One step of a broadcast. The fields from textKey through subtitlesKey, plus the
			/// lip-sync settings, are filled by DeSerializeMappingEntry. activeRobot,
			/// inactiveRobot, context, headLineLocalizated and localizatedAndFormatedText are never
			/// assigned in this file and keep their defaults until other code sets them.
			/// </summary>
			public class GNNEventStep
			{
				public bool stopMusic;
				public string textKey = string.Empty;
				public List<string> sounds = new List<string>();
				/// <summary>
				/// Matches the lower bound that the loader enforces on parsed delays.
				/// </summary>
				public float delay = 0.1f;
				public string activeAnchorTrigger = string.Empty;
				public string inactiveAnchorTrigger = string.Empty;
				public string cameraTrigger = string.Empty;
				public int cameraIndex = -1;
				public string anchor = string.Empty;
				public string imageLabel = string.Empty;
				public string imageSide = string.Empty;
				public float timeToClose = 1f;
				public string rankingType = string.Empty;
				public string rankingTitle = string.Empty;
				public string rankingSubtitle = string.Empty;
				public string headLineKey = string.Empty;
				public string headLineLocalizated = string.Empty;
				public string backGroundMusicPath = string.Empty;
				public string subtitlesKey = string.Empty;
				public GNNRobotController activeRobot;
				public GNNRobotController inactiveRobot;
				public GNNRobotLipSyncSettings gnnMaleRobotLipSyncSettings;
				public GNNRobotLipSyncSettings gnnFemaleRobotLipSyncSettings;
				public GNNEventContext context;
				public string localizatedAndFormatedText = string.Empty;
				
				public GNNEventStep()
				{
				}

				public void SetMaleGNNRobotLipSyncSettings(GNNRobotLipSyncSettings gnnMaleRobotLipSyncSettings)
				{
					this.gnnMaleRobotLipSyncSettings = gnnMaleRobotLipSyncSettings;
				}

				/// <summary>
				/// Null when the YAML step had no complete male lip-sync block.
				/// </summary>
				public GNNRobotLipSyncSettings GetMaleLipSyncSettings()
				{
					return this.gnnMaleRobotLipSyncSettings;
				}

				public void SetFemaleGNNRobotLipSyncSettings(GNNRobotLipSyncSettings gnnFemaleRobotLipSyncSettings)
				{
					this.gnnFemaleRobotLipSyncSettings = gnnFemaleRobotLipSyncSettings;
				}
				
				/// <summary>
				/// Null when the YAML step had no complete female lip-sync block.
				/// </summary>
				public GNNRobotLipSyncSettings GetFemaleLipSyncSettings()
				{
					return this.gnnFemaleRobotLipSyncSettings;
				}
			}
			
			/// <summary>
			/// One named variant of a GNN event: an optional introduction plus its steps in YAML
			/// order. Instances are stored in GNNEvent's map under typeName.
			/// </summary>
			public class GNNEventType
			{
				public GNNIntroduction introduction;
				public string typeName = string.Empty;
				public List<GNNEventStep> steps = new List<GNNEventStep>();

				public GNNEventType()
				{
				}
				
				/// <summary>
				/// Scans the steps in order and stops at the first one whose anchor string equals
				/// the argument with ordinal ==. Because step anchors default to empty, passing ""
				/// returns true for any type that has a step without an anchor.
				/// </summary>
				public bool HasAnchorStep(string anchor)
				{
					bool result = false;

					for(int i = 0; i < this.steps.Count; i++)
					{
						if(this.steps[i].anchor == anchor)
						{
							result = true;
							break;
						}
					}
					return result;
				}

				public void SetGNNIntroduction(GNNIntroduction introduction)
				{
					this.introduction = introduction;
				}
				
				/// <summary>
				/// Null when the type's YAML had no "introduction" key.
				/// </summary>
				public GNNIntroduction GetGNNIntroduction()
				{
					return introduction;
				}
			}
		}

		
	}
}
