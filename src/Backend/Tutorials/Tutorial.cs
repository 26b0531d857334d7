/*
 * Holds one tutorial or advice popup read from YAML static data: its texts, image, audio key,
 * flags, screen placement, target screen and optional action and link buttons.
 * DeSerializeMappingEntry is called with each key/value pair of a tutorial's mapping and fills the
 * matching field, using ParseDocking and ParseTargetScreen to turn strings into enums. At display
 * time GetTitle, GetDescription and GetImage put the owner's name in place of the %civ%
 * placeholder. The ADVICE_ constants are string keys for individual tutorials.
 */
namespace Backend.Tutorials
{
	using QiHe.Yaml.Grammar;
	using System;
	using System.Collections.Generic;
	using System.Linq;

	[GameStaticData]
	public class Tutorial : SerializedData<Tutorial>
	{
		#region CONSTANT
		/// <summary>
		/// Most values are the constant name in lower case, but some differ: ADVICE_MOVE_SPY is
		/// "advice_relocate_spy", and the guided ones put guided_tut before the topic. Match on the
		/// value, not on the name.
		/// </summary>
		public const string ADVICE_COLONIZABLE_PLANET_REACHED = "advice_colonizable_planet_reached";
		public const string ADVICE_PIRATE_COLONY_REACHED = "advice_pirate_colony_reached";
		public const string ADVICE_ALIEN_SHIP_DETECTED = "advice_alien_ship_detected";
		public const string ADVICE_COLONY_GROWTH = "advice_colony_growth";
		public const string ADVICE_INTERPLANETARY_ADMINISTRATION = "advice_interplanetary_administration";
		public const string ADVICE_DEEP_SCANNER = "advice_deep_scanner";
		public const string ADVICE_MILITARY_TRANSPORT = "advice_military_transport";
		public const string ADVICE_CIVIL_TRANSPORT = "advice_civil_transport";
		public const string ADVICE_FLEET_MOVEMENT = "advice_fleet_movement";
		public const string ADVICE_ANOMALY_DETECTED = "advice_anomaly_detected";
		public const string ADVICE_BLACKHOLE = "advice_blackhole";
		public const string ADVICE_TAXES = "advice_taxes";
		public const string ADVICE_REASIGN_POPULATION = "advice_reasign_population";
		public const string ADVICE_POLLUTION_START = "advice_pollution_start";
		public const string ADVICE_HIGH_POLLUTION = "advice_high_pollution";
		public const string ADVICE_NEXT_TURN = "advice_next_turn";
		public const string ADVICE_WELCOME = "advice_welcome";
		public const string ADVICE_WELCOME_GUIDED_TUTORIAL = "advice_welcome_guided_tut";
		public const string ADVICE_SPY_CENTER = "advice_spy_center";
		public const string ADVICE_SPY_READY = "advice_spy_ready";
		public const string ADVICE_MORALE_GENERAL = "advice_morale_general";
		public const string ADVICE_BUILD_SPACE_FACTORY = "advice_build_space_factory";
		public const string ADVICE_SPACE_FACTORY = "advice_space_factory";
		public const string ADVICE_DIPLOMACY = "advice_diplomacy";
		public const string ADVICE_SPACE_MONSTER_DETECTED = "advice_space_monster_detected";
		public const string ADVICE_STARVATION = "advice_starvation";
		public const string ADVICE_BUILD_CIVIL_TRANSPORT = "advice_build_civil_transport";
		public const string ADVICE_BUILD_MILITARY_TRANSPORT = "advice_build_military_transport";
		public const string ADVICE_TERRAFORMING = "advice_terraforming";
		public const string ADVICE_GAIA_TRANSFORM = "advice_gaia_transform";
		public const string ADVICE_UBER_TRANSFORM = "advice_uber_transform";
		public const string ADVICE_PLANET_CONSTRUCTION = "advice_planet_construction";
		public const string ADVICE_ORION = "advice_orion";
		public const string ADVICE_SPY_RESULT = "advice_spy_result";
		public const string ADVICE_INDEPENDENT_PLANET = "advice_independent_planet";
		public const string ADVICE_POINT_OF_INTEREST = "advice_point_of_interest";
		public const string ADVICE_REVOLT_WARNING = "advice_revolt_warning";
		public const string ADVICE_REVOLT_START = "advice_revolt_start";
		public const string ADVICE_DEFAULT = "advice_default";
		public const string ADVICE_DEFICIT = "advice_deficit";
		public const string ADVICE_HIGH_TAXES = "advice_high_taxes";
		public const string ADVICE_COLONY_SHIP_READY = "advice_colony_ship_ready";
		public const string ADVICE_COMPARE_STRENGTH = "advice_compare_strength";
		public const string ADVICE_POPULATION_MANAGEMENT = "advice_population_management";
		public const string ADVICE_FIRST_CHOOSE_PRODUCTION = "advice_first_choose_production";
		public const string ADVICE_MOVE_SPY = "advice_relocate_spy";
		public const string ADVICE_LEARN_MOVE_CITIZEN = "advice_learn_move_citizen";
		public const string ADVICE_SPY_ORDERS = "advice_spy_orders";
		public const string ADVICE_EMPIRE_MANAGEMENT_GUIDED_TUTORIAL = "advice_guided_tut_empire_management";
		public const string ADVICE_RESEARCH_GUIDED_TUTORIAL = "advice_guided_tut_research";
		public const string ADVICE_FIRST_CHOOSE_PRODUCTION_GUIDED_TUTORIAL = "advice_guided_tut_first_choose_production";
		public const string ADVICE_ESPIONAGE_GUIDED_TUTORIAL = "advice_guided_tut_espionage";
		public const string ADVICE_FLEETS_GUIDED_TUTORIAL = "advice_guided_tut_fleets";
		public const string ADVICE_PATH_VICTORY_GUIDED_TUTORIAL = "advice_guided_tut_path_victory";
		public const string ADVICE_TIMELINE_GUIDED_TUTORIAL = "advice_guided_tut_timeline";
		public const string ADVICE_REACHED_NEW_STAR_GUIDED_TUTORIAL = "advice_guided_tut_new_star_reached";
		public const string ADVICE_NEED_FRIGATE_GUIDED_TUTORIAL = "advice_guided_tut_need_frigate";
		public const string ADVICE_INTERCEPT_THEM_GUIDED_TUTORIAL = "advice_guided_tut_intercept_them";
		public const string ADVICE_SET_GUARD_GUIDED_TUTORIAL = "advice_guided_tut_set_guard";
		public const string ADVICE_CHECK_COLONIES_GUIDED_TUTORIAL = "advice_guided_tut_check_colonies";
		public const string ADVICE_BUY_FRIGATE_GUIDED_TUTORIAL = "advice_guided_tut_buy_frigate";
		public const string ADVICE_BAD_COLONIZABLE_PLANET_REACHED = "advice_bad_colonizable_planet_reached";
		public const string ADVICE_BEING_ATTACKED_GUIDED_TUTORIAL = "advice_guided_tut_being_attacked";
		public const string ADVICE_TACTICAL_START_GUIDED_TUTORIAL = "advice_guided_tut_tactical_start";
		public const string ADVICE_PRESS_PLAY_GUIDED_TUTORIAL = "advice_guided_tut_press_play";
		public const string ADVICE_TACTICAL_VICTORY_GUIDED_TUTORIAL = "advice_guided_tut_tactical_victory";
		public const string ADVICE_COMBAT_RESULT_GUIDED_TUTORIAL = "advice_guided_tut_combat_result";
		public const string ADVICE_SPY_CENTER_READY = "advice_spy_center_ready";
		public const string ADVICE_FIRST_LEADER = "advice_first_leader";
		public const string ADVICE_ANTARAN_RELIC_DISCOVER_1 = "advice_antaran_relic_discover_1";
		public const string ADVICE_ANTARAN_RELIC_CONSTRUCTION_1 = "advice_antaran_relic_construction_1";
		public const string ADVICE_ANTARAN_RELIC_RESEARCH_COMPLETE_1 = "advice_antaran_relic_research_complete_1";
		public const string ADVICE_ANTARAN_RELIC_RESEARCH_COMPLETE_2 = "advice_antaran_relic_research_complete_2";
		public const string ADVICE_ANTARAN_PORTAL_INVESTIGATED = "advice_antaran_portal_investigated";
		public const string ADVICE_ANTARAN_PORTAL_CONSTRUCTION_FINISHED = "advice_antaran_portal_construction_finished";
		#endregion

		/// <summary>
		/// title and description may contain %civ%, which is replaced only for race-dependant
		/// entries; see GetTitle.
		/// </summary>
		public string title = string.Empty;
		public string description = string.Empty;
		/// <summary>
		/// These defaults stay when the YAML omits a key: isUnique and clearedOnNextTurn start
		/// true, and the other flags start false.
		/// </summary>
		public bool isUnique = true;
		public string image = string.Empty;
		public bool isRaceDependant;
		public string audioKey = string.Empty;
		public bool clearedOnNextTurn = true;
		/// <summary>
		/// Keeps the enum default, LEFT_TOP, when no docking key is read.
		/// </summary>
		public Tutorial.DockingPosition dockingPosition;
		/// <summary>
		/// A value-type struct; without an actionButton key its fields stay default, so enabled is
		/// false and name and action are null.
		/// </summary>
		public Tutorial.ActionButton actionButton;
		/// <summary>
		/// Stays null unless a linkButtons key is read, so readers get null rather than an empty
		/// list.
		/// </summary>
		public List<Tutorial.LinkButton> links;
		/// <summary>
		/// Keeps GALAXY_VIEW, the enum's zero value, when no targetScreen key is read.
		/// </summary>
		public Tutorial.TargetScreen targetScreen;
		public bool dontShowIfDrivenTutorialOn;
		public bool alwaysShow;
		public bool dequeueAll;
		public bool inmediate;

		public Tutorial()
		{
		}

		/// <summary>
		/// Compares the lower-cased text with the nine docking names, and any other text, including
		/// an empty string, falls back to LEFT_TOP. For example, "Right_Bottom" becomes
		/// "right_bottom" and gives RIGHT_BOTTOM, while "middle" gives LEFT_TOP. The argument must
		/// not be null, because ToLower is called on it first.
		/// </summary>
		public Tutorial.DockingPosition ParseDocking(string docking)
		{
			Tutorial.DockingPosition dockingPosition;
			string lower = docking.ToLower();
			if (lower != null)
			{
				if (lower == "left_top")
				{
					dockingPosition = Tutorial.DockingPosition.LEFT_TOP;
					return dockingPosition;
				}
				else if (lower == "top")
				{
					dockingPosition = Tutorial.DockingPosition.TOP;
					return dockingPosition;
				}
				else if (lower == "right_top")
				{
					dockingPosition = Tutorial.DockingPosition.RIGHT_TOP;
					return dockingPosition;
				}
				else if (lower == "left")
				{
					dockingPosition = Tutorial.DockingPosition.LEFT;
					return dockingPosition;
				}
				else if (lower == "center")
				{
					dockingPosition = Tutorial.DockingPosition.CENTER;
					return dockingPosition;
				}
				else if (lower == "right")
				{
					dockingPosition = Tutorial.DockingPosition.RIGHT;
					return dockingPosition;
				}
				else if (lower == "left_bottom")
				{
					dockingPosition = Tutorial.DockingPosition.LEFT_BOTTOM;
					return dockingPosition;
				}
				else if (lower == "bottom")
				{
					dockingPosition = Tutorial.DockingPosition.BOTTOM;
					return dockingPosition;
				}
				else if (lower == "right_bottom")
				{
					dockingPosition = Tutorial.DockingPosition.RIGHT_BOTTOM;
					return dockingPosition;
				}
			}
			dockingPosition = Tutorial.DockingPosition.LEFT_TOP;
			return dockingPosition;
		}

		/// <summary>
		/// Maps lower-cased screen names to TargetScreen by name, not by declaration order, so
		/// "research" gives RESEARCH even though that member is declared after
		/// KNOWN_PLANET_MANAGEMENT. Unknown text falls back to GALAXY_VIEW. The argument must not
		/// be null.
		/// </summary>
		public Tutorial.TargetScreen ParseTargetScreen(string targetScreen)
		{
			Tutorial.TargetScreen screen;
			string lower = targetScreen.ToLower();
			if (lower != null)
			{
				if (lower == "galaxy_view")
				{
					screen = Tutorial.TargetScreen.GALAXY_VIEW;
					return screen;
				}
				else if (lower == "empire_management")
				{
					screen = Tutorial.TargetScreen.EMPIRE_MANAGEMENT;
					return screen;
				}
				else if (lower == "tech_tree")
				{
					screen = Tutorial.TargetScreen.TECH_TREE;
					return screen;
				}
				else if (lower == "colony_management")
				{
					screen = Tutorial.TargetScreen.COLONY_MANAGEMENT;
					return screen;
				}
				else if (lower == "research")
				{
					screen = Tutorial.TargetScreen.RESEARCH;
					return screen;
				}
				else if (lower == "espionage")
				{
					screen = Tutorial.TargetScreen.ESPIONAGE;
					return screen;
				}
				else if (lower == "path_to_victory")
				{
					screen = Tutorial.TargetScreen.PATH_TO_VICTORY;
					return screen;
				}
				else if (lower == "fleet_management")
				{
					screen = Tutorial.TargetScreen.FLEET_MANAGEMENT;
					return screen;
				}
				else if (lower == "known_planet_management")
				{
					screen = Tutorial.TargetScreen.KNOWN_PLANET_MANAGEMENT;
					return screen;
				}
				else if (lower == "combat")
				{
					screen = Tutorial.TargetScreen.COMBAT;
					return screen;
				}
				else if (lower == "tactical")
				{
					screen = Tutorial.TargetScreen.TACTICAL;
					return screen;
				}
			}
			screen = Tutorial.TargetScreen.GALAXY_VIEW;
			return screen;
		}

		/// <summary>
		/// Always replaces every %civ% with ownerName exactly as given. GetTitle and GetDescription
		/// instead check isRaceDependant and upper-case the name.
		/// </summary>
		public string GetImage(string ownerName)
		{
			string str = this.image.Replace("%civ%", ownerName);
			return str;
		}

		/// <summary>
		/// Puts the upper-cased owner name in place of each %civ% only when the entry is
		/// race-dependant and a non-empty name is given. Otherwise it returns the raw title with
		/// the placeholder still in it. For example, "%civ% scientists" with owner "Humans" gives
		/// "HUMANS scientists".
		/// </summary>
		public string GetTitle(string ownerName)
		{
			string str;
			if (this.isRaceDependant && !string.IsNullOrEmpty(ownerName))
			{
				str = this.title.Replace("%civ%", ownerName.ToUpper());
			}
			else
			{
				str = this.title;
			}
			return str;
		}

		/// <summary>
		/// Uses the same rule as GetTitle, applied to the description text.
		/// </summary>
		public string GetDescription(string ownerName)
		{
			string str;
			if (this.isRaceDependant && !string.IsNullOrEmpty(ownerName))
			{
				str = this.description.Replace("%civ%", ownerName.ToUpper());
			}
			else
			{
				str = this.description;
			}
			return str;
		}

		/// <summary>
		/// Handles one key/value pair of a tutorial's YAML mapping. The key must be a Scalar, and
		/// unknown keys are ignored, which leaves the field at its default. Boolean values go
		/// through bool.Parse, which accepts only "true" or "false" in any letter case and throws
		/// on anything else.
		/// </summary>
		public override void DeSerializeMappingEntry(MappingEntry entry)
		{
			string text = ((Scalar)entry.Key).Text;
			if (text != null)
			{
				if (text == "title")
				{
					this.title = entry.Value.ToString();
					return;
				}
				else if (text == "description")
				{
					this.description = entry.Value.ToString();
					return;
				}
				else if (text == "isUnique")
				{
					this.isUnique = bool.Parse(entry.Value.ToString());
					return;
				}
				else if (text == "isRaceDependant")
				{
					this.isRaceDependant = bool.Parse(entry.Value.ToString());
					return;
				}
				else if (text == "image")
				{
					this.image = entry.Value.ToString();
					return;
				}
				else if (text == "audioKey")
				{
					this.audioKey = entry.Value.ToString();
					return;
				}
				else if (text == "docking")
				{
					this.dockingPosition = this.ParseDocking(entry.Value.ToString());
					return;
				}
				else if (text == "actionButton")
				{
					// Resets the one button and then reads a sequence whose entries must each be a
					// Mapping, all into this single struct. Each mapping overwrites name, action
					// and enabled only where it has that key, so later mappings win key by key.
					// Any mapping that lacks clearedOnAction sets it back to false.
					this.actionButton = default(Tutorial.ActionButton);
					this.actionButton.enabled = false;
					foreach (Mapping buttonMapping in ((Sequence)entry.Value).Entries)
					{
						MappingEntry nameEntry = Enumerable.FirstOrDefault<MappingEntry>(buttonMapping.Entries, (MappingEntry e) => e.Key.ToString() == "name");
						if (nameEntry != null && nameEntry.Value != null)
						{
							this.actionButton.name = nameEntry.Value.ToString();
						}
						MappingEntry actionEntry = Enumerable.FirstOrDefault<MappingEntry>(buttonMapping.Entries, (MappingEntry e) => e.Key.ToString() == "action");
						if (actionEntry != null && actionEntry.Value != null)
						{
							this.actionButton.action = actionEntry.Value.ToString();
						}
						MappingEntry enabledEntry = Enumerable.FirstOrDefault<MappingEntry>(buttonMapping.Entries, (MappingEntry e) => e.Key.ToString() == "enabled");
						if (enabledEntry != null && enabledEntry.Value != null)
						{
							this.actionButton.enabled = bool.Parse(enabledEntry.Value.ToString());
						}
						MappingEntry clearedOnActionEntry = Enumerable.FirstOrDefault<MappingEntry>(buttonMapping.Entries, (MappingEntry e) => e.Key.ToString() == "clearedOnAction");
						if (clearedOnActionEntry != null && clearedOnActionEntry.Value != null)
						{
							this.actionButton.clearedOnAction = bool.Parse(clearedOnActionEntry.Value.ToString());
						}
						else
						{
							this.actionButton.clearedOnAction = false;
						}
					}
					return;
				}
				else if (text == "linkButtons")
				{
					// Creates a new list, so a second linkButtons key replaces the earlier links.
					// Each mapping adds one LinkButton even if it lacks name or link; a missing
					// key leaves that field null.
					this.links = new List<Tutorial.LinkButton>();
					foreach (Mapping linkMapping in ((Sequence)entry.Value).Entries)
					{
						Tutorial.LinkButton linkButton = default(Tutorial.LinkButton);
						MappingEntry nameEntry = Enumerable.FirstOrDefault<MappingEntry>(linkMapping.Entries, (MappingEntry e) => e.Key.ToString() == "name");
						if (nameEntry != null && nameEntry.Value != null)
						{
							linkButton.name = nameEntry.Value.ToString();
						}
						MappingEntry linkEntry = Enumerable.FirstOrDefault<MappingEntry>(linkMapping.Entries, (MappingEntry e) => e.Key.ToString() == "link");
						if (linkEntry != null && linkEntry.Value != null)
						{
							linkButton.linkedAction = linkEntry.Value.ToString();
						}
						this.links.Add(linkButton);
					}
					return;
				}
				else if (text == "targetScreen")
				{
					this.targetScreen = this.ParseTargetScreen(entry.Value.ToString());
					return;
				}
				else if (text == "clearedOnNextTurn")
				{
					this.clearedOnNextTurn = bool.Parse(entry.Value.ToString());
					return;
				}
				else if (text == "dontShowIfDrivenTutorialOn")
				{
					this.dontShowIfDrivenTutorialOn = bool.Parse(entry.Value.ToString());
					return;
				}
				else if (text == "alwaysShow")
				{
					this.alwaysShow = bool.Parse(entry.Value.ToString());
					return;
				}
				else if (text == "dequeueAll")
				{
					this.dequeueAll = bool.Parse(entry.Value.ToString());
					return;
				}
				else if (text == "inmediate")
				{
					this.inmediate = bool.Parse(entry.Value.ToString());
					return;
				}
			}
		}

		/// <summary>
		/// Nine anchors forming a 3x3 grid, read row by row from the top left; LEFT_TOP is value 0
		/// and is also ParseDocking's fallback.
		/// </summary>
		public enum DockingPosition
		{
			LEFT_TOP,
			TOP,
			RIGHT_TOP,
			LEFT,
			CENTER,
			RIGHT,
			LEFT_BOTTOM,
			BOTTOM,
			RIGHT_BOTTOM
		}

		/// <summary>
		/// Filled by the actionButton branch of DeSerializeMappingEntry; a tutorial holds at most
		/// one.
		/// </summary>
		public struct ActionButton
		{
			public string name;

			public string action;

			public bool enabled;

			public bool clearedOnAction;
		}

		/// <summary>
		/// Built from one mapping under linkButtons; linkedAction is read from the YAML key "link".
		/// </summary>
		public struct LinkButton
		{
			public string name;

			public string linkedAction;
		}

		/// <summary>
		/// GALAXY_VIEW is value 0 and is both the field's default and ParseTargetScreen's fallback.
		/// </summary>
		public enum TargetScreen
		{
			GALAXY_VIEW,
			EMPIRE_MANAGEMENT,
			TECH_TREE,
			COLONY_MANAGEMENT,
			ESPIONAGE,
			FLEET_MANAGEMENT,
			KNOWN_PLANET_MANAGEMENT,
			RESEARCH,
			PATH_TO_VICTORY,
			COMBAT,
			TACTICAL
		}
	}
}
