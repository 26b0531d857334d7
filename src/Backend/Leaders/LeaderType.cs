/*
 * Holds a static leader definition read from YAML: text keys, portrait path, race key,
 * disposition, post, starting experience, cost, salary and a list of bonuses with values per
 * level. Name, Title and Lore pass their stored keys through Localization on every read, and Race
 * looks its key up in RaceType data each time. DeSerializeMappingEntry builds the bonus list
 * itself and hands every other key to the base. HandleParsing turns the disposition and post
 * strings into enums and defers other fields to the base. The bonus helpers scan the list in
 * order.
 */
using Backend.Civilizations;
using Backend.Core;
using QiHe.Yaml.Grammar;
using System.Collections.Generic;

namespace Backend.Leaders
{
    [GameStaticData]
    public class LeaderType : SerializedData<LeaderType>
    {
        private string name;
        private string title;
        private string lore;
        private string portrait;
        private string race;
        private Leader.DispositionType disposition;
        private int experience;
        private float cost;
        private float salary;
        private Leader.PostType post;

        private List<Bonus> bonuses = new List<Bonus>();
        public string NameID => this.name;
        public string Name => Localization.Get().GetText(this.name);
        public string TitleID => this.title;
        public string Title => Localization.Get().GetText(this.title);
        public string LoreID => this.lore;
        public string Lore => Localization.Get().GetText(this.lore);
        public string PortraitPath => this.portrait;
        public RaceType Race => SerializedData<RaceType>.Get(this.race);
        public Leader.DispositionType Disposition => this.disposition;
        public Leader.PostType Post => this.post;
        public int InitialExperience => this.experience;
        public float Cost => this.cost;
        public float Salary => this.salary;

        /// <summary>
        /// Yields keys in list order and skips bonuses whose type is null, so a position here need
        /// not match the raw index used by GetBonusByIndex.
        /// </summary>
        public IEnumerable<string> AllBonuses
        {
            get
            {
                foreach (Bonus bonus in bonuses)
                {
                    if (bonus.type != null)
                    {
                        yield return bonus.type.key;
                    }
                }
                yield break;
            }
        }

        internal bool HasBonus(string bonusKey)
        {
            foreach (Bonus bonus in this.bonuses)
            {
                if ((bonus.type != null) && (bonus.type.key == bonusKey))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the first bonus whose type key matches, or null when none matches, including
        /// when the list is empty.
        /// </summary>
        internal Bonus GetBonusByKey(string bonusKey)
        {
            foreach (Bonus bonus in this.bonuses)
            {
                if ((bonus.type != null) && (bonus.type.key == bonusKey))
                {
                    return bonus;
                }
            }
            return null;
        }

        /// <summary>
        /// Counts every entry, null-typed ones included, so the index is the raw list position. A
        /// negative or too-large index gives null.
        /// </summary>
        internal Bonus GetBonusByIndex(int bonusIndex)
        {
            int index = 0;
            foreach (Bonus bonus in this.bonuses)
            {
                if (index == bonusIndex)
                {
                    return bonus;
                }
                index++;
            }
            return null;
        }

        /// <summary>
        /// Returns the position of the first match. With no match the loop runs to the end and
        /// returns the list count (3 for a three-entry list), not -1. Passing that count to
        /// GetBonusByIndex gives null.
        /// </summary>
        internal int GetBonusIndex(string bonusID)
        {
            int index = 0;
            foreach (Bonus bonus in this.bonuses)
            {
                if ((bonus.type != null) && (bonus.type.key == bonusID))
                {
                    break;
                }
                index++;
            }
            return index;
        }

        public override void DeSerializeMappingEntry(MappingEntry entry)
        {
            switch (((Scalar) entry.Key).Text)
            {
                case "bonuses":
                    // Clearing first means a later "bonuses" key replaces the list instead of
                    // appending to it.
                    this.bonuses.Clear();
                    foreach (Mapping bonusMapping in ((Sequence) entry.Value).Entries)
                    {
                        // The bonus is added before its fields are read, so an entry without a
                        // "type" key stays in the list with a null type.
                        Bonus item = new Bonus();
                        this.bonuses.Add(item);
                        foreach (MappingEntry current in bonusMapping.Entries)
                        {
                            switch (((Scalar) current.Key).Text)
                            {
                                case "type":
                                    string typeKey = ((Scalar) current.Value).Text;
                                    item.type = SerializedData<LeaderBonus>.Get(typeKey);
                                    break;
                                case "levels":
                                    // Each level is a mapping and only its "value" entries are
                                    // parsed. When each level has one value, levelValues[i] is the
                                    // i-th level's value in file order.
                                    foreach (Mapping levelMapping in ((Sequence) current.Value).Entries)
                                    {
                                        foreach (MappingEntry levelEntry in levelMapping.Entries)
                                        {
                                            if (((Scalar) levelEntry.Key).Text == "value")
                                            {
                                                string valueText = ((Scalar) levelEntry.Value).Text;
                                                float z = Utils.ParseFloat(valueText);
                                                item.levelValues.Add(z);
                                            }
                                        }
                                    }
                                    break;
                            }
                        }
                    }
                    break;
                default:
                    base.DeSerializeMappingEntry(entry);
                    break;
            }
        }

        public override object HandleParsing(MappingEntry entry, string varName, string varValue)
        {
            // A null value sets nothing.
            if (varValue == null)
            {
                return null;
            }
            // Lowercasing makes the matches case-insensitive, so "Loyal" and "LOYAL" both give
            // Loyal.
            string str = varValue.ToLower();
            if (varName == "disposition")
            {
                if (str.Equals("rebel"))
                {
                    this.disposition = Leader.DispositionType.Rebel;
                }
                else if (str.Equals("loyal"))
                {
                    this.disposition = Leader.DispositionType.Loyal;
                }
                else if (str.Equals("neutral"))
                {
                    this.disposition = Leader.DispositionType.Neutral;
                }
                else
                {
                    // Any disposition string not matched above becomes Antisocial.
                    this.disposition = Leader.DispositionType.Antisocial;
                }
                return null;
            }
            // Unlike disposition, an unknown post string leaves the current value unchanged.
            if (varName == "post")
            {
                if (str.Equals("colony"))
                {
                    this.post = Leader.PostType.Colony;
                }
                else if (str.Equals("ship"))
                {
                    this.post = Leader.PostType.Ship;
                }
                return null;
            }
            return base.HandleParsing(entry, varName, varValue);
        }

        /// <summary>
        /// Pairs a bonus type with its values per level, in the order DeSerializeMappingEntry read
        /// them.
        /// </summary>
        public class Bonus
        {
            public LeaderBonus type;
            public List<float> levelValues = new List<float>();
        }
    }
}
