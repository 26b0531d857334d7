/*
 * Holds one static mission definition read from YAML. DeSerializeMappingEntry fills the private
 * fields one mapping entry at a time, and read-only properties expose them; any field missing from
 * the data keeps its initializer default. An eligibility check runs through CanPerformMission: a
 * null check first, then ValidTarget for the relationship and diplomatic-stance rules, then
 * ValidEffect. Dependancies looks up the stored mission keys with MissionType.Has/Get on every
 * access, so it sees whichever types are loaded when it is called.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using Backend.Civilizations;
using Backend.Fleets;
using Backend.Settlements;
using QiHe.Yaml.Grammar;
using System;

namespace Backend.Espionage {
	[GameStaticDataAttribute]
	public class MissionType : SerializedData<MissionType> {
		private string name = string.Empty;
		private string description = string.Empty;
		private string icon = string.Empty;
		private string thumbnail = string.Empty;
		private int executionLength = 1;
		/// <summary>
		/// With this default, no MissionTarget case in ValidTarget matches, so a type whose data
		/// omits "target" is rejected for every civilization, including itself.
		/// </summary>
		private MissionTarget target = MissionTarget.MissionTargetCount;
		private int effectsDuration = 0;
		/// <summary>
		/// Raw mission keys from the "unlocks" list; they are resolved only when Dependancies is
		/// read.
		/// </summary>
		private string[] dependancies = new string[0];
		private bool isLocked = true;
		private string disabledTooltipKey = string.Empty;
		private string successDescriptionKey = string.Empty;
		private string abortDescriptionKey = string.Empty;

		private int level = 0;
		private float riskFactor = 1f;
		private int experienceReward = 1;
		private MissionLocationType locationType = MissionLocationType.Colony;
		/// <summary>
		/// Stays null until an "effects" entry is read, so Effects can return null.
		/// </summary>
		private MissionEffect[] effects = null;
		private bool providesInfiltration = false;

		public int displayOrder = 1;


		public MissionType( ) {
		}
		
		public string Name {
			get {
				return name;
			}
		}
		
		public string Description {
			get {
				return description;
			}
		}
		
		public string Icon {
			get {
				return icon;
			}
		}
		
		public string Thumbnail {
			get {
				return thumbnail;
			}
		}
		
		public int Length {
			get {
				return executionLength;
			}
		}
		
		public MissionTarget Target {
			get {
				return target;
			}
		}

		public MissionEffect[] Effects {
			get { return effects; }
		}
		
		public bool IsLocked {
			get {
				return isLocked;
			}
		}
		
		public int EffectsDuration {
			get {
				return effectsDuration;
			}
		}
		
		public MissionType[] Dependancies {
			get {
				// Builds a new array of the same length on each access. A key with no loaded
				// MissionType logs an error and leaves a null slot at its index, so callers must
				// skip nulls.
				MissionType[] missionTypes = new MissionType[dependancies.Length];
				for (int i=0; i<dependancies.Length; ++i) {
					if (MissionType.Has(dependancies[i])) {
						missionTypes[i] = MissionType.Get(dependancies[i]);
					} else {
						Debug.LogError(key + " is attempting to unlock an inexistent mission: " + dependancies[i]);
						continue;
					}
				}
				return missionTypes;
			}
		}
		
		public string DisabledTooltipKey {
			get {
				return disabledTooltipKey;
			}
		}

		public int Level {
			get { return level; }
		}

		public string SuccessDescriptionKey {
			get { return successDescriptionKey; }
		}
		
		public string AbortDescriptionKey {
			get { return abortDescriptionKey; }
		}
		
		public float RiskFactor {
			get { return riskFactor; }
		}

		public int ExperienceReward {
			get { return experienceReward; }
		}

		public MissionLocationType LocationType {
			get { return locationType; }
		}

		public bool ProvidesInfiltration {
			get { return providesInfiltration; }
		}
		
		/// <summary>
		/// The colony's owner is cast with as, so a colony owned by anything other than a
		/// MajorCivilization yields null, and ValidTarget rejects it.
		/// </summary>
		public bool CanPerformMission ( MajorCivilization agency, Colony target) {
			if (target == null)
			{
				return false;
			}

			if (!ValidTarget(agency, target.Owner as MajorCivilization))
			{
				return false;
			}

			return ValidEffect(agency, target);
		}

		public bool CanPerformMission( MajorCivilization agency, MajorCivilization targetCiv)
		{
			if (targetCiv == null)
			{
				return false;
			}
			
			if (!ValidTarget(agency, targetCiv))
			{
				return false;
			}

			return ValidEffect(agency, targetCiv);
		}

		public bool ValidTarget(MajorCivilization agency, MajorCivilization target)
		{
			if (target == null)
			{
				return false;
			}

			// Except for Self missions, targeting another civilization needs an existing
			// relationship with it. Self missions can skip this because any other target fails the
			// checks below anyway.
			if (this.Target != MissionTarget.Self && target != agency)
			{
				if (!agency.HasRelationshipWith(target))
				{
					return false;
				}
			}
			
			// If mission can target anything we're done here
			if (this.Target != MissionTarget.Everyone)
			{
				// If mission targets Self only allow targetting self and vice versa
				if (agency.ID == target.ID)
				{
				  	// A civilization targeting itself passes only Self missions here; Everyone
				  	// missions never reach this check.
				  	if (this.Target != MissionTarget.Self)
					{
						return false;
					}
				}
				else if (this.Target != MissionTarget.Others)
				{
					// Example: an Allies mission against a civilization at war with the agency
					// reaches the AtWarWith branch and fails because Target is not Enemies, and
					// against a neutral civilization it fails at the Neutrals check. Others
					// missions skip this whole branch and accept any other civilization with a
					// relationship.
					if (agency.diplomacy.AlliedWith(target))
					{
						if (this.Target != MissionTarget.Allies)
						{
							return false;
						}
					}
					else if (agency.diplomacy.AtWarWith(target))
					{
						if (this.Target != MissionTarget.Enemies)
						{
							return false;
						}
					}
					else if (this.Target != MissionTarget.Neutrals)
					{
						return false;
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Both ValidEffect overloads accept every pair, so CanPerformMission depends only on the
		/// null check and ValidTarget.
		/// </summary>
		public bool ValidEffect(MajorCivilization agency, Colony target)
		{
			return true;
		}
		
		public bool ValidEffect(MajorCivilization agency, MajorCivilization targetCiv)
		{
			return true;
		}

		public override void DeSerializeMappingEntry ( MappingEntry entry ) {
			// Keys and scalar values are cast straight to Scalar, so a non-scalar node throws
			// InvalidCastException, and the parse calls throw on malformed text.
			string scalarText = ((Scalar)entry.Key).Text;
			switch (scalarText) {
				// Skipped without a warning.
				case "key":
					// NOOP
					break;
				case "name":
					name = ((Scalar)entry.Value).Text;
					break;
				case "description":
					description = ((Scalar)entry.Value).Text;
					break;
				case "icon":
					icon = ((Scalar)entry.Value).Text;
					break;
				case "thumbnail":
					thumbnail = ((Scalar)entry.Value).Text;
					break;
				case "length":
					executionLength = int.Parse(((Scalar)entry.Value).Text);
					break;
				case "target":
					target = (MissionTarget)Enum.Parse(typeof(MissionTarget), ((Scalar)entry.Value).Text);
					break;
				case "isLocked":
					isLocked = bool.Parse(((Scalar)entry.Value).Text);
					break;
				case "effectsDuration":
					effectsDuration = int.Parse(((Scalar)entry.Value).Text);
					break;
				case "unlocks":
					// The foreach casts each list item to Mapping. Items without a non-empty
					// missionType are dropped, and the result replaces any earlier list.
					List<DataItem> unlockList = ((Sequence)entry.Value).Entries;
					List<string> unlocks = new List<string>();
					foreach (Mapping node in unlockList)
					{
						string missionType = null;

						MappingEntry missionTypeEntry = node.Entries.FirstOrDefault(e => e.Key.ToString() == "missionType");
						if (missionTypeEntry != null && missionTypeEntry.Value != null)
						{
							missionType = missionTypeEntry.Value.ToString();
						}

						if (missionType != null && missionType != string.Empty)
						{
							unlocks.Add(missionType);
						}

					}
					dependancies = unlocks.ToArray();
					break;
				case "disabledTooltipKey":
					disabledTooltipKey = ((Scalar)entry.Value).Text;
					break;
				case "level":
					level = int.Parse(((Scalar)entry.Value).Text);
					break;
				case "riskFactor":
					riskFactor = Utils.ParseFloat(((Scalar)entry.Value).Text);
					break;
				case "successDescriptionKey":
					successDescriptionKey = ((Scalar)entry.Value).Text;
					break;
				case "abortDescriptionKey":
					abortDescriptionKey = ((Scalar)entry.Value).Text;
					break;
				case "locationType":
					locationType = (MissionLocationType)Enum.Parse(typeof(MissionLocationType), ((Scalar)entry.Value).Text);
					break;
				case "effects":
					List<DataItem> effectList = ((Sequence)entry.Value).Entries;
					List<MissionEffect> effects = new List<MissionEffect>();
					foreach (Mapping effectMapping in effectList)
					{
						// MissionEffectCount marks "not found": an item without a missionEffect
						// entry keeps it and is dropped, while an unknown effect name makes
						// Enum.Parse throw.
						MissionEffect missionEffect = MissionEffect.MissionEffectCount;
						
						MappingEntry missionEffectEntry = null;
						
						missionEffectEntry = effectMapping.Entries.FirstOrDefault(e => e.Key.ToString() == "missionEffect");
						
						if (missionEffectEntry != null && missionEffectEntry.Value != null)
						{
							missionEffect = (MissionEffect)Enum.Parse(typeof(MissionEffect), ((Scalar)missionEffectEntry.Value).Text);
						}
						
						if (missionEffect != MissionEffect.MissionEffectCount)
						{
							effects.Add(missionEffect);
						}
					}
					this.effects = effects.ToArray();
					break;
				case "providesInfiltration":
					providesInfiltration = bool.Parse(((Scalar)entry.Value).Text);
					break;
				case "experienceReward":
					experienceReward = Utils.ParseInt(((Scalar)entry.Value).Text, 0);
					break;
				case "displayOrder":
					displayOrder = Utils.ParseInt(((Scalar)entry.Value).Text, 0);
					break;
				default:
					// An unrecognised key only logs a warning and leaves every field unchanged.
					Debug.LogWarning("Unknown property " + ((Scalar)entry.Key).Text + " in " + GetType().FullName);
					break;
			}
		}
	}
}
