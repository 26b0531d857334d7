/*
 * Static game data for a minor civilization class, loaded from YAML: a localized name key, an icon
 * index and an ordered list of investment levels, each with a cost and a list of typed bonuses.
 * DeSerializeMappingEntry fills these fields, and the lookups then index the level list by
 * position, so level 0 is the first entry of the YAML sequence. Each lookup treats a level at or
 * past the end of the list as empty and returns 0, an empty string or no bonuses.
 */
using System.Collections.Generic;
using QiHe.Yaml.Grammar;

namespace Backend.Civilizations
{
    [GameStaticData]
	public class MinorCivClass : SerializedData<MinorCivClass> 
	{
        /// <summary>
        /// Bonus type strings for lookups such as GetBonusValue; they match only if the YAML bonus
        /// type text is identical.
        /// </summary>
        public static string BONUS_CREDITS = "system_colonies_credits";
        public static string BONUS_RESEARCH = "system_colonies_research";
        public static string BONUS_FOOD = "system_colonies_food";


        public string Name
        {
            // The stored key is translated on every read, so the text follows the current
            // language.
            get { return Localization.Get().GetText(name); }
        }
        public int Icon
        {
            get { return iconIdx; }
        }

        public int InvestmentsCount
        {
            get { return investments.Count; }
        }


        /// <summary>
        /// One investment level: its cost and the bonuses it grants, in YAML order.
        /// </summary>
        private class InvestLevel
        {
            public float cost;
            public List<Bonus> bonuses = new List<Bonus>();
        }

        public struct Bonus
        {
            public string type;
            public float value;
        }

        private string name;
        private int iconIdx;
        private List<InvestLevel> investments = new List<InvestLevel>();



        public float GetInvestmentCost(int level)
        {
            // Only the upper bound is checked; a level at or past the count gives a cost of 0.
            if (level >= investments.Count)
                return 0;
            return investments[level].cost;
        }


        /// <summary>
        /// Scans the level's bonuses in order and returns the first whose type matches, so with two
        /// bonuses of one type, for example values 2 then 5, the result is 2; no match gives 0.
        /// </summary>
        internal float GetBonusValue(int level, string bonusType)
        {
            if (level >= investments.Count)
                return 0;
            foreach (Bonus bonus in investments[level].bonuses)
            {
                if (bonus.type == bonusType)
                    return bonus.value;
            }
            return 0;
        }

        /// <summary>
        /// Lazily yields the level's bonuses; a level past the end yields an empty sequence.
        /// </summary>
        public IEnumerable<Bonus> GetBonuses(int investLevel)
        {
            if (investLevel >= investments.Count)
                yield break;

            foreach (Bonus bonus in investments[investLevel].bonuses)
                yield return bonus;
        }

        public override void DeSerializeMappingEntry(MappingEntry entry)
        {
            // Keys and values are cast to Scalar, Sequence or Mapping, so YAML of another shape
            // throws InvalidCastException.
            switch (((Scalar)entry.Key).Text)
            {
                case "name":
                    name = ((Scalar)entry.Value).Text;
                    break;
                case "icon_idx":
                    // int.Parse throws on text that is not an integer, whereas cost and value use
                    // TryParse.
                    iconIdx = int.Parse(((Scalar)entry.Value).Text);
                    break;
                case "investments":
                    // Clearing first means a repeated investments key replaces the earlier levels
                    // instead of appending.
                    investments.Clear();
                    foreach (Mapping m in ((Sequence)entry.Value).Entries)
                    {
                        InvestLevel investlevel = new InvestLevel();
                        foreach (MappingEntry emap in m.Entries)
                        {
                            switch (((Scalar)emap.Key).Text)
                            {
                                case "cost":                                  
                                    // If parsing fails, TryParse sets the cost to 0.
                                    float.TryParse(((Scalar)emap.Value).Text, out investlevel.cost);
                                    break;
                                case "bonuses":                                    
                                    foreach (Mapping m2 in ((Sequence)emap.Value).Entries)
                                    {
                                        // A bonus without a type entry keeps a null type, and one
                                        // without a value keeps 0.
                                        Bonus bonus = new Bonus();
                                        foreach (MappingEntry emap2 in m2.Entries)
                                        {
                                            switch (((Scalar)emap2.Key).Text)
                                            {
                                                case "type":                                                                                                       
                                                    bonus.type = ((Scalar)emap2.Value).Text;
                                                    break;
                                                case "value":                                                                                                       
                                                    float.TryParse(((Scalar)emap2.Value).Text, out bonus.value);
                                                    break;
                                            }
                                        }
                                        investlevel.bonuses.Add(bonus);
                                    }
                                    break;
                            }
                        }

                        investments.Add(investlevel);
                    }
                    break;
                // Unknown keys go to the base class.
                default:
                    base.DeSerializeMappingEntry(entry);
                    break;
            }
        }

        /// <summary>
        /// The first listed bonus of the level supplies the default type; a missing level or an
        /// empty bonus list gives an empty string.
        /// </summary>
        internal string GetDefaultBonusType(int investLevel)
        {
            if (investLevel >= investments.Count)
                return string.Empty;
            if (investments[investLevel].bonuses.Count == 0)
                return string.Empty;
            return investments[investLevel].bonuses[0].type;
        }
    }
}
