/*
 * Holds audience event definitions read from YAML and turns an event, tone type and context into
 * localized dialog and description lines. DeSerializeMappingEntry fills each event's description
 * keys and its per-type entries (animator and mood states, text keys, sound, music, sound
 * effects), stored under the type name. DeSerializeGlobalMapping sets the sounds path that all
 * events share. Building an AudienceEventData first swaps a type the event lacks for one it
 * defines and reads that type's animator state. It then has its TextContext format the dialog
 * first and the description second. Each text lookup picks a key by substring match on the context
 * name, localizes and formats it, falls back to the DEFAULT context when the result is empty, and
 * strips the first bracketed span.
 */
using System;
using Backend.Core;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using QiHe.Yaml.Grammar;

namespace Backend.Diplomacy
{
    [GameStaticData]
    public class AudienceEvent : SerializedData<AudienceEvent>
    {
        /// <summary>
        /// Carries the speaking race's file and localized names and the other races' names into
        /// formatting, and keeps the keys and localized strings that formatting produces. The
        /// localized dialog and description stay empty until FormatContext runs, unless the setters
        /// are called directly.
        /// </summary>
        public class TextContext
        {
            private string raceFileName = string.Empty;
            private string localizatedName = string.Empty;
            private string dialogKey = string.Empty;
            private string descriptionKey = string.Empty;

            /// <summary>
            /// These arrays stay null unless a non-null array is passed to the constructor or a
            /// setter; MakeDescriptionText checks the localized names for null before joining them.
            /// </summary>
            private string[] othersRaceFileName = null;
            private string[] othersLocalizatedRaceName = null;
            private string[] othersRaceKey = null;
            private string countContext = string.Empty;
            private string localizatedDialog = string.Empty;
            private string localizatedDescription = string.Empty;

            public TextContext(string raceFileName, string localizatedName, string[] othersRaceKey = null, string[] othersRaceFileName = null, string[] otherRacesLocalizatedName = null)
            {
                this.raceFileName = raceFileName;
                this.localizatedName = localizatedName;

                if (othersRaceKey != null)
                    this.othersRaceKey = othersRaceKey;

                if (othersRaceFileName != null)
                    this.othersRaceFileName = othersRaceFileName;

                if (otherRacesLocalizatedName != null)
                    this.othersLocalizatedRaceName = otherRacesLocalizatedName;
            }

            /// <summary>
            /// The dialog is built first because the description step reads the finished dialog
            /// text for its empty-text warning.
            /// </summary>
            public void FormatContext(EventKey eventKey, TypeKey typeKey, ContextKey contextKey)
            {
                MakeDialogText(eventKey, typeKey, contextKey);      
                MakeDescriptionText(eventKey, typeKey, contextKey);                 
            }

            /// <summary>
            /// Looks up the event by its lower-case name and the type entry by its upper-case name,
            /// then picks the text key for the context. It fills that key with the upper-case race
            /// file name, localizes it, and formats the text with the race file name and the other
            /// races' localized names. Nothing is set when the event is unknown.
            /// </summary>
            private void MakeDialogText(EventKey eventKey, TypeKey typeKey, ContextKey contextKey)
            {
                // Events are looked up by lower-case name, while type entries are keyed by the
                // upper-case enum name, which matches how DeSerializeMappingEntry stores them.
                string newEventKey = eventKey.ToString().ToLower();
                string newTypeKey = typeKey.ToString().ToUpper();
                var newContextKey = contextKey.ToString();
                var audience = AudienceEvent.Get(newEventKey);
                if (audience == null)
                {
                    return;
                }
                // GetByType returns null when the event has no entry under this name. Beforehand,
                // AudienceEventData swaps a missing type for HOSTILE, FRIENDLY or NEUTRAL when the
                // event defines one of them.
                var audienceDataType = audience.GetByType(newTypeKey);

                var raceFileName = this.GetRaceFileName();

                // A type with no text keys leaves the dialog key and localized dialog as they
                // were, which is empty on a fresh context.
                if (audienceDataType.textKeys.Count > 0)
                {
                    
                    // The chosen text key is a pattern; formatting it with the upper-case race
                    // file name gives the real localization key, which is stored as the dialog key
                    // and then localized.
                    var dialogKey = StringEnrichment.Format(audienceDataType.GetTextByIdentifykey(newContextKey), raceFileName.ToUpper());
                    this.SetDialogKey(dialogKey);
                    var dialogText = Localization.Get().GetText(dialogKey);
                       dialogText = StringEnrichment.Format(dialogText, raceFileName, this.GetLocalizatedOthersRaceName());
                  

                    // An empty localized text falls back to the DEFAULT entry of this type. The
                    // fallback key is localized and formatted the same way as the first lookup.
                    // The warning is skipped when the context already was DEFAULT.
                    if (dialogText == string.Empty)
                    {
                        if (newContextKey != ContextKey.DEFAULT.ToString())
                        {
                            Debug.LogWarning("[AudienceEvent] Key: " + dialogKey + " is empty!!! use DEFAULT key..");
                        }

                        // Send default key for all, sample DEFAULT_HEO
                        var defaultDialogKey = StringEnrichment.Format(audienceDataType.GetTextByIdentifykey(ContextKey.DEFAULT.ToString()), raceFileName.ToUpper());
                        dialogText = StringEnrichment.Format(Localization.Get().GetText(defaultDialogKey), raceFileName, this.GetLocalizatedOthersRaceName());
                    }
                    // Only the first bracketed span is cut and the ends are trimmed; see
                    // RemoveFromLine.
                    dialogText = RemoveFromLine(dialogText, "[", "]");
                    this.SetLocalizatedDialog(dialogText);
                }
            }

            /// <summary>
            /// Chooses a description key from the event's list by context and localizes it. It then
            /// formats the text with the localized race name and the joined other race names, and
            /// falls back to the DEFAULT description when the result is empty. The whole step is
            /// skipped, leaving the description empty, when the event is unknown or has no
            /// description keys.
            /// </summary>
            private void MakeDescriptionText(EventKey eventKey, TypeKey typeKey, ContextKey contextKey)
            {
                string newEventKey = eventKey.ToString().ToLower();
                var newContextKey = contextKey.ToString();
                var audience = AudienceEvent.Get(newEventKey);

                if (audience == null)
                {
                    return;
                }

                // Read only for the warning text below; it holds what MakeDialogText produced,
                // since FormatContext runs that step first.
                var dialogText = this.GetLocalizatedDialog();
                var raceName = this.GetLocalizatedRaceName();
                var raceNameOthers = this.GetLocalizatedOthersRaceName();

                // A description key that is already set replaces the context as the lookup
                // identifier, in upper case. On a fresh TextContext it is empty, so the context
                // name is used.
                if (this.GetDescriptionKey() != string.Empty)
                    newContextKey = this.GetDescriptionKey().ToUpper();

                if (audience.GetDescriptionKeys().Count > 0)
                {                    
                    // Gives the first description key containing the identifier, or null when none
                    // does, in which case the else branch tries the DEFAULT entry.
                    var descriptionText = audience.GetDescriptionTextByIdentifykey(newContextKey);                   
                    if (!String.IsNullOrEmpty(descriptionText))
                    {
                        // The matched pattern, formatted with the race file name, becomes the
                        // stored description key that is localized below. If neither lookup yields
                        // text, the key keeps its previous value.
                        var description = StringEnrichment.Format(descriptionText, this.raceFileName);
                        this.SetDescriptionKey(description);
                    }
                    else
                    {
                        var descriptionTextDefault = StringEnrichment.Format(audience.GetDescriptionTextByIdentifykey(ContextKey.DEFAULT.ToString()), this.raceFileName);
                        if (!String.IsNullOrEmpty(descriptionTextDefault))
                        {
                            this.SetDescriptionKey(descriptionTextDefault);
                        }
                    }

                    var resources = Localization.Get().GetText(this.descriptionKey);
                    string othersRace = string.Empty;
                    // Joining rule: two or more names each get a leading space, so ["A", "B"]
                    // gives " A B". A single name is used alone as "A", and null or an empty array
                    // leaves an empty string.
                    if (raceNameOthers != null)
                    {
                        if (raceNameOthers.Length > 0)
                        {
                            if (raceNameOthers.Length > 1)
                            {
                                for (int i = 0; i < raceNameOthers.Length; i++)
                                {
                                    othersRace += " " + raceNameOthers[i];
                                }
                            }
                            else if (raceNameOthers.Length == 1)
                            {
                                othersRace = raceNameOthers.FirstOrDefault();
                            }
                        }
                    }

                    // The localized race name and the joined other names fill the description's
                    // slots.
                    resources = StringEnrichment.Format(resources, raceName, othersRace);

                    // An empty or null result retries with the DEFAULT description key, localized
                    // and formatted with the same names. The warning quotes the dialog text and is
                    // skipped when the identifier already was DEFAULT.
                    if (resources == String.Empty || resources == null)
                    {
                        if (newContextKey != ContextKey.DEFAULT.ToString())
                        {
                            Debug.LogWarning("[AudienceEvent] Key: " + dialogText + " is empty! load DEFAULT key..");
                        }

                        var descriptionDefault = audience.GetDescriptionTextByIdentifykey(ContextKey.DEFAULT.ToString());
                        var resource = Localization.Get().GetText(descriptionDefault);
                        resources = StringEnrichment.Format(resource, localizatedName, othersRace);
                    }
                    // A null result becomes an empty string before the brackets are stripped.
                    if (resources == null || resources == String.Empty)
                    {
                        resources = string.Empty;
                    }
                    resources = RemoveFromLine(resources, "[", "]");
                    this.SetLocalizatedDescription(resources);
                }
            }

            /// <summary>
            /// Removes the span from the first start marker through the first end marker, both
            /// included, then trims both ends. Example: "[tag] Hello" gives index1 0 and index2 4,
            /// so 5 characters go and "Hello" remains. Inner spaces are not collapsed, so "Hi [x]
            /// there" becomes "Hi  there". If either marker is missing, only the trim applies.
            /// </summary>
            public static string RemoveFromLine(string line, string start, string end)
            {
                string value = line;
                int index1 = value.IndexOf(start);
                int index2 = value.IndexOf(end);
                if (index1 != -1 && index2 != -1)
                {
                    value = value.Remove(index1, (index2 - index1) + 1);
                }
                return value.Trim();
            }

            /// <summary>
            /// MakeDialogText stores here the formatted localization key it looked up.
            /// </summary>
            public void SetDialogKey(string dialogKey)
            {
                this.dialogKey = dialogKey;
            }

            public string GetDialogKey()
            {
                return this.dialogKey;
            }

            /// <summary>
            /// MakeDescriptionText treats a non-empty value as its lookup identifier and overwrites
            /// it with the key it picks.
            /// </summary>
            public void SetDescriptionKey(string descriptionKey)
            {
                this.descriptionKey = descriptionKey;
            }

            public string GetDescriptionKey()
            {
                return this.descriptionKey;
            }       

            public void SetLocalizatedDialog(string localizatedDialog)
            {
                this.localizatedDialog = localizatedDialog;                
            }

            public string GetLocalizatedDialog()
            {
                return this.localizatedDialog;
            }

            /// <summary>
            /// Private, so the localized description can only be written by MakeDescriptionText.
            /// </summary>
            void SetLocalizatedDescription(string localizatedDescription)
            {
                this.localizatedDescription = localizatedDescription;
            }

            public string GetLocalizatedDescription()
            {
                return this.localizatedDescription;
            }

            /// <summary>
            /// Sets the race file name used to build keys and format text; the localized race name
            /// is fixed by the constructor.
            /// </summary>
            public void SetRaceName(string raceName)
            {
                this.raceFileName = raceName;
            }

            public string GetRaceFileName()
            {
                return this.raceFileName;
            }

            public string GetLocalizatedRaceName()
            {
                return this.localizatedName;
            }

            public void SetOthersRacesKey(string[] othersRaceKey)
            {
                this.othersRaceKey = othersRaceKey;
            }

            public string[] GetOthersRaceKey()
            {
                return this.othersRaceKey;
            }

            public void SetOthersRacesFileName(string[] othersRaceFileName)
            {
                this.othersRaceFileName = othersRaceFileName;
            }
            public void SetOthersRacesLocalizatedName(string[] othersLocalizatedRaceName)
            {
                this.othersLocalizatedRaceName = othersLocalizatedRaceName;
            }
            public string[] GetOthersRacesFileName()
            {
                return this.othersRaceFileName;
            }

            public string[] GetLocalizatedOthersRaceName()
            {
                return this.othersLocalizatedRaceName;
            }

            public void SetCountContext(string countContext)
            {
                this.countContext = countContext;
            }

            public string GetCountContext()
            {
                return this.countContext;
            }
        }

        /// <summary>
        /// Binds one audience's event, type, context and TextContext. The constructor checks the
        /// type against the event's definitions before formatting, so the text and the animation
        /// state both follow the same, possibly changed, type.
        /// </summary>
        public class AudienceEventData
        {
            EventKey eventKey;
            TypeKey typeKey = TypeKey.FRIENDLY;
            ContextKey contextKey;
            TextContext textContext;
            string animationStateName = string.Empty;

            public AudienceEventData(EventKey _eventKey, TypeKey _typeKey, ContextKey _contextKey, TextContext textContext)
            {
                this.eventKey = _eventKey;
                this.typeKey = _typeKey;
                this.contextKey = _contextKey;
                this.textContext = textContext;

                // Must run before FormatContext because it may replace typeKey, and formatting
                // reads the field, not the constructor argument.
                ValidateEventTypeOrChange();

                this.textContext.FormatContext(this.eventKey, this.typeKey, this.contextKey);
            }

            /// <summary>
            /// When the event has no entry for the requested type, tries HOSTILE, FRIENDLY and
            /// NEUTRAL in that order, skips the requested one, and takes the first the event
            /// defines. Example: AFRAID is requested for an event with FRIENDLY and NEUTRAL
            /// entries; HOSTILE is absent, so FRIENDLY is chosen. The animator state is then read
            /// from the chosen entry. An unknown event keeps the type and leaves the animation
            /// state empty.
            /// </summary>
            void ValidateEventTypeOrChange()
            {
                string newEventKey = eventKey.ToString().ToLower();
                string typeName = typeKey.ToString().ToUpper();
                var audience = AudienceEvent.Get(newEventKey);
                if (audience == null)
                {
                    return;
                }

                var listTypes = audience.GetTypes().Keys.ToArray();

                if (!listTypes.Contains(typeName))
                {
                    string[] listOfDiplomacyTypes = { TypeKey.HOSTILE.ToString(), TypeKey.FRIENDLY.ToString(), TypeKey.NEUTRAL.ToString() };
                    listOfDiplomacyTypes = listOfDiplomacyTypes.Where(m => m != typeName).ToArray();

                    for (int i = 0; i < listOfDiplomacyTypes.Length; i++)
                    {
                        if (listTypes.Contains(listOfDiplomacyTypes[i]))
                        {
                            typeKey = (TypeKey)Enum.Parse(typeof(TypeKey), listOfDiplomacyTypes[i].ToUpper());
                            typeName = typeKey.ToString().ToUpper();
                            break;
                        }
                    }
                }
                this.animationStateName = AudienceEvent.Get(newEventKey).GetByType(typeName).animatorState;
            }

            public EventKey GetEventKey()
            {
                return this.eventKey;
            }

            public TypeKey GetTypeKey()
            {
                return this.typeKey;
            }

            public ContextKey GetContextKey()
            {
                return this.contextKey;
            }

            /// <summary>
            /// When a client exists, the race file name is passed through Client.ShieldResource
            /// with true; otherwise the raw name from the text context is returned.
            /// </summary>
            public string GetRaceFileName()
            {
                return (Core.Client.Get() != null) ? Core.Client.Get().ShieldResource( this.textContext.GetRaceFileName(), true) : this.textContext.GetRaceFileName();
            }

            public TextContext GetTextContext()
            {
                return this.textContext;
            }

            public string GetAnimationStateName()
            {
                return this.animationStateName;
            }
        }

        /// <summary>
        /// One tone variant of an event as read from YAML: animator and mood states, memory
        /// trigger, text keys, sound, music and sound effects. Each variant is stored in its
        /// event's dictionary under its type name.
        /// </summary>
        public class AudienceEventType
        {
            /// <summary>
            /// A sound effect cue; when the YAML item omits them, the key and parameter stay empty
            /// and the delay stays 0.
            /// </summary>
            public class SFX
            {
                public string sfxKey = string.Empty;
                public string sfxParameter = string.Empty;
                public float sfxDelay = 0f;

                public SFX(string sfxKey, string sfxParameter = "", float sfxDelay = 0)
                {
                    this.sfxKey = sfxKey;
                    this.sfxParameter = sfxParameter;
                    this.sfxDelay = sfxDelay;
                }
            }

            public EventKey eventKey;
            /// <summary>
            /// FRIENDLY is kept when a YAML entry has no type field, and it then also becomes the
            /// dictionary key.
            /// </summary>
            public TypeKey typeKey = TypeKey.FRIENDLY;
            public string animatorState = string.Empty;
            public string triggerMoodState = string.Empty;
            public int memoryTriggerID;
            public bool falseMoodState;
            public List<string> textKeys = new List<string>();
            public string soundFile = string.Empty;
            public bool forceToRestart = false;
            string backgroundMusicKey = string.Empty;
            string ambientMusicKey = string.Empty;
            public SFX[] sfx;

            public AudienceEventType()
            {

            }

            public List<string> GetTextKeys()
            {
                return this.textKeys;
            }

            /// <summary>
            /// Cancel events (AUDIENCE_CANCEL, AUDIENCE_SPECIAL_CANCEL) return an empty key. With
            /// several keys, the last one containing the identifier wins because the loop doesn't
            /// stop at a match; a single key is returned whatever the identifier. With no match the
            /// first key is used, and with no keys a "Missing string Key" text naming the event and
            /// type is returned. Example: with keys X_DEFAULT and X_GIFT, identifier GIFT gives
            /// X_GIFT and identifier SPY gives X_DEFAULT.
            /// </summary>
            public string GetTextByIdentifykey(string identifyKey)
            {
                var textKeyFound = string.Empty;

                if (this.eventKey == EventKey.AUDIENCE_CANCEL || this.eventKey == EventKey.AUDIENCE_SPECIAL_CANCEL)
                    return textKeyFound;

                if (this.textKeys.Count > 1)
                {
                    for (int i = 0; i < this.textKeys.Count; i++)
                    {
                        if (this.textKeys[i].Contains(identifyKey))
                        {
                            textKeyFound = this.textKeys[i];
                        }
                    }
                }
                else
                if (this.textKeys.Count == 1)
                {
                    textKeyFound = this.textKeys[0];
                }

                if (textKeyFound == string.Empty)
                {
                    textKeyFound = (this.textKeys.Count > 0) ? this.textKeys[0] : "Missing string Key : [" + this.eventKey.ToString() + "] [" + this.typeKey.ToString() + "]";
                }
                return textKeyFound;
            }

            public void SetBackgroundMusicKey(string backgroundMusicKey)
            {
                this.backgroundMusicKey = backgroundMusicKey;
            }
            public string GetBackgroundMusicKey()
            {
                return this.backgroundMusicKey;
            }

            public void SetAmbientMusicKey(string ambientMusicKey)
            {
                this.ambientMusicKey = ambientMusicKey;
            }
            public string GetAmbienceMusicKey()
            {
                return this.ambientMusicKey;
            }
        }

        /// <summary>
        /// Type entries keyed by the upper-case TypeKey name; the types section of
        /// DeSerializeMappingEntry clears this dictionary before refilling it.
        /// </summary>
        private Dictionary<string, AudienceEventType> audienceEvenTypes = new Dictionary<string, AudienceEventType>();
        /// <summary>
        /// Description key patterns in YAML order; lookups take the first one containing the
        /// identifier.
        /// </summary>
        public List<string> descriptionKeys = new List<string>();
        /// <summary>
        /// Holds the raw text of the YAML action field, as is priority below.
        /// </summary>
        public string actionTrigger = string.Empty;
        public string priority = string.Empty;
        public bool showInMultiplayer = false;

        /// <summary>
        /// Shared by all events and set by DeSerializeGlobalMapping.
        /// </summary>
        public static string AUDIENCE_SOUNDS_PATH = string.Empty;

        public AudienceEvent()
        {

        }

        /// <summary>
        /// Returns null for a type name with no entry; the dictionary's default comparer makes
        /// names case-sensitive.
        /// </summary>
        public AudienceEventType GetByType(string type)
        {   
            if (this.audienceEvenTypes.ContainsKey(type))
                return this.audienceEvenTypes[type];

            return null;
        }

        /// <summary>
        /// Copies the entries into a new array in the dictionary's enumeration order.
        /// </summary>
        public AudienceEventType[] TypesToArray()
        {
            var eventTypes = new AudienceEventType[this.audienceEvenTypes.Values.Count];
            this.audienceEvenTypes.Values.CopyTo(eventTypes, 0);
            return eventTypes;
        }

        /// <summary>
        /// Returns the live dictionary, not a copy, so changes made through it affect this event.
        /// </summary>
        public Dictionary <string, AudienceEventType> GetTypes ()
        {
            return this.audienceEvenTypes;
        }

        /// <summary>
        /// Returns an empty string for the audience_cancel event or when there are no description
        /// keys. Otherwise it returns the first key containing the identifier, or null when none
        /// does. key is the event's name, the same value upper-cased into EventKey during
        /// deserialization.
        /// </summary>
        public string GetDescriptionTextByIdentifykey(string identifyKey)
        {
            if ( key == "audience_cancel" || this.descriptionKeys == null || this.descriptionKeys.Count() <= 0 )
                return string.Empty;

            return this.descriptionKeys.FirstOrDefault(m => m.Contains(identifyKey));
        }

        public List<string> GetDescriptionKeys()
        {
            return this.descriptionKeys;
        }

        /// <summary>
        /// Maps the five tones from HATE to UNEASE to HOSTILE, the five from RELAXED to HARMONY to
        /// FRIENDLY, and THREATENED to AFRAID. Any other tone logs an error and falls back to
        /// FRIENDLY.
        /// </summary>
        public static TypeKey GetTypeKey(Relationship.DiplomaticTone tone)
        {
            switch (tone)
            {
                case Relationship.DiplomaticTone.HATE:
                case Relationship.DiplomaticTone.HOSTILE:
                case Relationship.DiplomaticTone.TENSE:
                case Relationship.DiplomaticTone.GUARDED:
                case Relationship.DiplomaticTone.UNEASE:
                    return TypeKey.HOSTILE;
                case Relationship.DiplomaticTone.RELAXED:
                case Relationship.DiplomaticTone.CALM:
                case Relationship.DiplomaticTone.AFFABLE:
                case Relationship.DiplomaticTone.FRIENDLY:
                case Relationship.DiplomaticTone.HARMONY:
                    return TypeKey.FRIENDLY;
                case Relationship.DiplomaticTone.THREATENED:
                    return TypeKey.AFRAID;
            }
            Core.Client.LogError("NOT HANDLED!");
            return TypeKey.FRIENDLY;
        }

        /// <summary>
        /// A context selects text by its name appearing inside a text or description key; DEFAULT
        /// is the fallback when the selected text comes out empty.
        /// </summary>
        public enum ContextKey
        {
            DEFAULT,
            GIFT,
            HONOR,
            ATTACKED,
            BETRAYED,
            DESTROYER,
            OATHBREAKER,
            DECLARATION,
            ATTACK,
            PACT,
            DEMAND,
            OFFENSE,
            DEFENSE,
            RENEWAL,
            FORGIVING,
            FINE,
            UPDATE,
            PEACE,
            SPY,
            COLONIZE,
            BIOWEAPONS,
            CLAIM,
            INDISPOSED,
            SURVIVAL,
            HADBETRAYED,
            HADACCEPTED,
            HADREJECTED,
            HANGUP,
            FLEET,
            ENEMIES,
            GRUDGE_1,
            GRUDGE_2,
            GRUDGE_3,
            VINDICTIVE,
        }

        /// <summary>
        /// Each event's YAML key, upper-cased, is parsed into one of these while types are read, so
        /// an unmatched key makes Enum.Parse throw; event lookups use the lower-case form.
        /// </summary>
        public enum EventKey
        {
            // Common Events
            AUDIENCE_INTRODUCTION,
            AUDIENCE_HELLO,
            AUDIENCE_PROPOSE_DEAL,
            AUDIENCE_ACCEPT,
            AUDIENCE_DECLINE,
            AUDIENCE_HONOR,
            AUDIENCE_BETRAY,
            AUDIENCE_REACT_TO_ATTACK,
            AUDIENCE_REACT_TO_ATTACK_EXTERNAL,
            AUDIENCE_REMINDER,
            AUDIENCE_WARNING,
            AUDIENCE_WAR_DECLARATION,
            AUDIENCE_PEACE,
            AUDIENCE_REACT_TO_PROPOSAL_ACCEPT,
            AUDIENCE_REACT_TO_PROPOSAL_DECLINE,
            AUDIENCE_PRAISE,
            AUDIENCE_REACT_TO_BETRAYAL,
            AUDIENCE_MAKE_OFFER,
            AUDIENCE_NO_OFFER,
            AUDIENCE_END_SESSION,
            AUDIENCE_HEAR_OFFER,
            AUDIENCE_THREATEN,
            AUDIENCE_DEFEAT,
            AUDIENCE_CONSIDER,
            AUDIENCE_CANCEL,
            AUDIENCE_SPECIAL_CANCEL,
            AUDIENCE_IDLE,

            ANTARAN_AUDIENCE_INTRODUCTION,
            ANTARAN_THREAT_1,
            ANTARAN_THREAT_2,
            ANTARAN_THREAT_3,
            ANTARAN_VICTORY_1,
            ANTARAN_VICTORY_2,
            ANTARAN_VICTORY_3,
            ANTARAN_DEFEAT_1,
            ANTARAN_DEFEAT_2,
            ANTARAN_DEFEAT_3,
            ANTARAN_EXTRACTION_STEP_1,
            ANTARAN_EXTRACTION_STEP_2,
            ANTARAN_EXTRACTION_STEP_3,
            ANTARAN_PORTAL_BUILT,
            ANTARAN_PLAYER_DEFEATED,    // Player defeated in combat
            ANTARAN_ANTARAN_DEFEATED,
            ANTARAN_CANCEL,
        }

        /// <summary>
        /// These names key each event's type dictionary; YAML type values are upper-cased and
        /// parsed into them, so an unknown name makes Enum.Parse throw.
        /// </summary>
        public enum TypeKey
        {
            NEUTRAL,
            FRIENDLY,
            HOSTILE,
            AFRAID,
            MEMORY,
            FRIENDLY_2,
            HOSTILE_2,
            AFRAID_2,
            OPPORTUNITY,
            ENVY,
            MEMORY_HAS_DEALS,
            MEMORY_DEAL_HISTORY,
            MEMORY_WAS_ATTACKED,
            MEMORY_REVENGE,
            MEMORY_GRUDGE,
            MEMORY_APOLOGIES,
            MEMORY_FORGIVING,
            MEMORY_RENEWAL,
            MEMORY_GUARDED,
            MEMORY_GLAD,
            MEMORY_REBUKED,
            MEMORY_REPEAT,
            MEMORY_WAS_BETRAYED,
            MEMORY_HAD_BETRAYED,
            MEMORY_OATHBREAKER,
            MEMORY_HAD_ACCEPTED,
            MEMORY_HAD_REJECTED,
            MEMORY_HANG_UP,
            MEMORY_POSITIVE,
            MEMORY_NEGATIVE,
            MEMORY_CANCEL,
            SPECIAL_CANCEL,
            THREAT,
        }

        static Dictionary<string, int> audienceEventKeys;
        static Dictionary<string, int> audienceTypeKeys;
        static Dictionary<string, int> audienceContextKeys;
        static Dictionary<string, int> audienceConvectionKeys;
        static Dictionary<string, int> audiencePersonalityKeys;
        static Dictionary<string, int> audienceBackgroundKeys;

        /// <summary>
        /// Reads one top-level field of an event's YAML mapping and ignores unknown field names.
        /// Sequence items are cast to Mapping, so each item must be a mapping. The descriptionKeys
        /// and types fields clear their collections first, so repeating a field replaces its
        /// entries rather than appending to them.
        /// </summary>
        public override void DeSerializeMappingEntry(MappingEntry entry)
        {
            switch (((Scalar)entry.Key).Text)
            {
                case "descriptionKeys":
                    this.descriptionKeys.Clear();
                    var dkEntries = ((Sequence)entry.Value).Entries;
                    // Only textKey fields are kept, and an item with several textKey fields adds
                    // each of them.
                    foreach (Mapping dkEntry in dkEntries)
                    {
                        string description = string.Empty;
                        foreach (MappingEntry mapEntry in dkEntry.Entries)
                        {
                            switch (((Scalar)mapEntry.Key).Text)
                            {
                                case "textKey": 
                                    description = ((Scalar)mapEntry.Value).Text;
                                    this.descriptionKeys.Add(description);
                                    break;
                            }
                        }
                    }
                    break;
                case "action":
                    this.actionTrigger = ((Scalar)entry.Value).Text;
                    break;
                case "priority":
                    this.priority = ((Scalar)entry.Value).Text;
                    break;
                case "showInMultiplayer":
                    // Boolean.Parse accepts only true or false, ignoring case, and throws on
                    // anything else.
                    this.showInMultiplayer = Boolean.Parse(((Scalar)entry.Value).Text);
                    break;
                case "types":
                    audienceEvenTypes.Clear();
                    var tpsEntries = ((Sequence)entry.Value).Entries;
                    foreach (Mapping tpEntry in tpsEntries)
                    {
                        var audienceEvenType = new AudienceEventType();
                        // Every type entry takes the event's own key as its EventKey, which
                        // GetTextByIdentifykey checks for cancel events.
                        audienceEvenType.eventKey = (EventKey)Enum.Parse(typeof(EventKey), this.key.ToUpper());

                        foreach (MappingEntry mapEntry in tpEntry.Entries)
                        {
                            switch (((Scalar)mapEntry.Key).Text)
                            {
                                case "type":
                                    string typeKey = ((Scalar)mapEntry.Value).Text.ToUpper();
                                    audienceEvenType.typeKey = (TypeKey)Enum.Parse(typeof(TypeKey), typeKey);
                                    break;
                                case "animatorState":
                                    audienceEvenType.animatorState = ((Scalar)mapEntry.Value).Text;
                                    break;
                                case "moodState":
                                    audienceEvenType.triggerMoodState = ((Scalar)mapEntry.Value).Text;
                                    break;
                                case "memoryTriggerID":
                                    audienceEvenType.memoryTriggerID = int.Parse(((Scalar)mapEntry.Value).Text);
                                    break;
                                case "falseMoodState":
                                    audienceEvenType.falseMoodState = Boolean.Parse(((Scalar)mapEntry.Value).Text);
                                    break;
                                case "sound":
                                    audienceEvenType.soundFile = ((Scalar)mapEntry.Value).Text;
                                    break;
                                case "forceToRestart":
                                    audienceEvenType.forceToRestart = bool.Parse(((Scalar)mapEntry.Value).Text);
                                    break;
                                case "textKeys":
                                    var tkEntries = ((Sequence)mapEntry.Value).Entries;
                                    foreach (Mapping mapEntries in tkEntries)
                                    {
                                        foreach (MappingEntry mentry in mapEntries.Entries)
                                        {
                                            switch (((Scalar)mentry.Key).Text)
                                            {
                                                case "textKey":
                                                    var textKey = ((Scalar)mentry.Value).Text;
                                                    audienceEvenType.textKeys.Add(textKey) ;
                                                    break;
                                            }
                                        }
                                    }
                                    break;
                                case "backgroundMusic":
                                    var bm = ((Scalar)mapEntry.Value).Text;
                                    audienceEvenType.SetBackgroundMusicKey(bm);
                                    break;
                                case "ambientMusic":
                                    var am = ((Scalar)mapEntry.Value).Text;
                                    audienceEvenType.SetAmbientMusicKey(am);
                                    break;
                                case "sfx":
                                    var sEntries = ((Sequence)mapEntry.Value).Entries;
                                    var listSfx = new List<AudienceEventType.SFX>();

                                    foreach (Mapping sEntry in sEntries)
                                    {
                                        string sfxKey = string.Empty;
                                        string sfxParameter = string.Empty;
                                        float sfxDelay = 0;

                                        foreach (MappingEntry amentry in sEntry.Entries)
                                        {
                                            switch (((Scalar)amentry.Key).Text)
                                            {
                                                case "sfx_key":
                                                    var sfxKeys = ((Scalar)amentry.Value).Text;
                                                    sfxKey = sfxKeys;
                                                    break;
                                                case "parameter":
                                                    sfxParameter = ((Scalar)amentry.Value).Text;
                                                    break;
                                                case "delay":
                                                    sfxDelay = Utils.ParseFloat(((Scalar)amentry.Value).Text);
                                                    break;
                                            }
                                        }
                                        // Fields missing from an sfx item keep the empty key,
                                        // empty parameter and 0 delay set above.
                                        var sfx = new AudienceEventType.SFX(sfxKey, sfxParameter, sfxDelay);
                                        listSfx.Add(sfx);
                                    }
                                    audienceEvenType.sfx = listSfx.ToArray();
                                    break;
                            }
                        }
                        // Stored under the type's enum name; Dictionary.Add throws if two entries
                        // of one event share a type.
                        this.audienceEvenTypes.Add (audienceEvenType.typeKey.ToString(), audienceEvenType);
                    }
                    break;
            }
        }

        /// <summary>
        /// Reads the global section, taking only AUDIENCE_SOUNDS_PATH and ignoring other keys. A
        /// null mapping logs an error and changes nothing.
        /// </summary>
        public static void DeSerializeGlobalMapping(Mapping source)
        {
            if (source == null)
            {                
                Debug.LogError("Unable to deserialize null mapping");
                return;
            }

            foreach (MappingEntry entry in source.Entries)
            {
                switch (((Scalar)entry.Key).Text)
                {
                    case "AUDIENCE_SOUNDS_PATH":
                        AUDIENCE_SOUNDS_PATH = ((Scalar)entry.Value).Text;
                        break;
                }
            }
        }
    }    
}
