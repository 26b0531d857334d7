/*
 * Reads emperor animation data from YAML mappings. DeSerializeMappingEntry takes the "steps"
 * sequence and passes each mapping to AnimationStep.DeSerializeMapping. That method fills one
 * step: an animator trigger, a delay, a text key and a list of sound names. The constants are the
 * keys that EmperorController passes to Has and Get to pick the animation for a vote, tally or
 * result.
 */
using System.Collections.Generic;
using Backend;
using UnityEngine;
using QiHe.Yaml.Grammar;

public class EmperorAnimations : SerializedData<EmperorAnimations> {
    #region Variables & Properties
    public AnimationStep[] steps;

    public class AnimationStep {
        public string trigger = string.Empty;
        public float delay;
        public string textKey = string.Empty;
        public string[] sounds;

        /// <summary>
        /// Only the four known keys are read and any other key is ignored. Casting a node of the
        /// wrong kind throws instead of being skipped.
        /// </summary>
        public void DeSerializeMapping(Mapping source) {
            if (source == null) {
                Debug.LogError("Unable to deserialize null mapping");
                return;
            }

            foreach (MappingEntry entry in source.Entries) {
                switch (((Scalar)entry.Key).Text) {
                    case "trigger":
                        trigger = ((Scalar)entry.Value).Text;
                        break;
                    case "delay":
                        delay = Utils.ParseFloat(((Scalar)entry.Value).Text);
                        break;
                    case "textKey":
                        textKey = ((Scalar)entry.Value).Text;
                        break;
                    // Each sequence entry is itself a mapping. Every value in it is collected
                    // regardless of its key, so the sound names keep their YAML order.
                    case "sounds": {
                            List<DataItem> soundList = ((Sequence)entry.Value).Entries;
                            List<string> soundCollection = new List<string>();
                            foreach (Mapping mapping in soundList) {
                                foreach (MappingEntry soundEntry in mapping.Entries) {
                                    string sound = ((Scalar)soundEntry.Value).Text;
                                    soundCollection.Add(sound);
                                }
                            }

                            sounds = soundCollection.ToArray();
                            break;
                        }
                }
            }
        }
    }

    public const string ABSTENTION_KEY = "voter_abstention";
    public const string SELF_KEY = "voter_self";
    public const string OTHER_KEY = "voter_generic";
    public const string VICTORY_KEY = "candidate_victory";
    public const string TIE_KEY = "candidate_tie";
    public const string DEFEAT_KEY = "candidate_defeat";
    public const string CANCEL_KEY = "candidate_cancel";
    #endregion

    #region Serialization Implementation

    public override void DeSerializeMappingEntry(MappingEntry entry) {
        switch (((Scalar)entry.Key).Text) {
            case "steps": {
                    List<DataItem> stepList = ((Sequence)entry.Value).Entries;
                    List<AnimationStep> stepCollection = new List<AnimationStep>();
                    // Steps keep their list order, so steps[0] is the first YAML entry.
                    // EmperorController reads steps[0] for both the trigger and the sounds.
                    foreach (Mapping mapping in stepList) {
                        AnimationStep step = new AnimationStep();
                        step.DeSerializeMapping(mapping);
                        stepCollection.Add(step);
                    };

                    // Replaces any earlier array instead of appending to it.
                    steps = stepCollection.ToArray();
                    break;
                }
        }
    }
    #endregion
}
