/*
 * Holds one tech-achievement entry loaded as static game data: a numeric value, an icon, an
 * auto-upgrade flag and localization keys for its name and description. The getters translate
 * those keys on each call rather than storing translated text. The string constants give code
 * fixed identifiers for particular achievements.
 */
namespace Backend.Civilizations
{
    [GameStaticData]
    public class TechAchievement : SerializedData<TechAchievement>
    {
        /// <summary>
        /// These are localization keys. The name is read through Localization.GetText and the
        /// description through StringEnrichment.GetLoc, so the two keys are resolved by different
        /// services.
        /// </summary>
        protected string name;
        protected string description;
        public float value;
        public string icon;
        public bool forceAutoUpgrade;

        /// <summary>
        /// Looks the key up on every call instead of caching the result.
        /// </summary>
        public string GetName()
        {
            return Localization.Get().GetText(this.name);
        }

        /// <summary>
        /// Uses StringEnrichment.GetLoc rather than the plain text lookup used for the name, so the
        /// description key goes through that service's processing.
        /// </summary>
        public string GetDescription()
        {
            return StringEnrichment.Get().GetLoc(this.description);
        }

        public string GetIcon()
        {
            return this.icon;
        }

        /// <summary>
        /// Identifiers of individual achievement entries, all sharing the techachievement_ prefix.
        /// Code can refer to a specific achievement through these instead of repeating the literal
        /// string.
        /// </summary>
        public const string DEEP_SCANNER = "techachievement_deep_scanner";
        public const string SPACE_SCANNER = "techachievement_space_scanner";
        public const string NEUTRON_SCANNER = "techachievement_neutron_scanner";
        public const string TACHYON_SCANNER = "techachievement_tachyon_scanner";
        public const string HYPERSPACE_SENSORS = "techachievement_hyperspace_sensors";
        public const string HYPERSPACE_COMMUNICATIONS = "techachievement_hyperspace_communications";
        public const string SUBSPACE_COMMUNICATIONS = "techachievement_subspace_communications";
        public const string TACHYON_COMMUNICATIONS = "techachievement_tachyon_communications";
        public const string TROOP_PODS = "techachievement_troop_pods";
        public const string HEIGHTENED_INTELLIGENCE = "techachievement_heightened_intelligence";
        public const string MICROLITE_CONSTRUCTION = "techachievement_microlite_construction";
        public const string ADVANCED_NAVIGATION = "techachievement_advanced_navigation";
        public const string ADVANCED_CITY_PLANNING = "techachievement_advanced_city_planning";
        public const string VIRTUAL_REALITY_NETWORK = "techachievement_virtual_reality_network";
        public const string MEGAFLUXERS = "techachievement_megafluxers";
        public const string MICROBIOTICS = "techachievement_microbiotics";
        public const string UNIVERSAL_ANTIDOTE = "techachievement_universal_antidote";
        public const string XENO_DIPLOMACY = "techachievement_xeno_diplomacy";
        public const string NEURAL_SCANNER = "techachievement_neural_scanner";
        public const string CYBER_SECURITY_LINK = "techachievement_cyber_security_link";
        public const string TELEPATHIC_TRAINING = "techachievement_telepathic_training";
        public const string PSIONICS = "techachievement_psionics";
        public const string STEALTH_SUIT = "techachievement_stealth_suit";
        public const string INTERPLANETARY_ADMINISTRATION = "techachievement_interplanetary_administration";
        public const string BIOMORPHIC_FUNGI = "techachievement_biomorphic_fungi";
        public const string ADVANCED_DAMAGE_CONTROL = "techachievement_advanced_damage_control";
        public const string OMNITRON = "techachievement_omnitron";
        public const string SURVIVAL_PODS = "techachievement_survival_pods";
    }
}
