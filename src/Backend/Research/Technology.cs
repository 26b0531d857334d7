/*
 * Defines a research technology that is loaded from YAML mapping entries and registered as shared
 * static data. Parsing fills its cost, flags, grid position, prerequisite techs and unlocked tech
 * applications, which are split into general, per-race and per-branch lists. The query methods
 * combine these lists for a civilization or race, filtering by availability where a civilization
 * is given. The tech tree is walked through the requires lists, and cumulative cost and children
 * are computed on demand and cached on the instance. Research cost is scaled by the universe's
 * research speed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QiHe.Yaml.Grammar;

using Backend.Civilizations;
using Backend.Core;
using UnityEngine;

namespace Backend.Research
{
    [GameStaticData()]
    public class Technology : SerializedData<Technology>
    {
        public int iconIndexInUI = 0;
        protected string name = string.Empty;
        protected string description = string.Empty;
        /// <summary>
        /// Raw research cost from data; GetCost applies the universe research speed and the
        /// cumulative cost methods add up this field along the requires chain.
        /// </summary>
        public uint cost = 0;
        public bool isTechTreeRoot = false;
        public bool isStarting = false;
        /// <summary>
        /// Direct prerequisites, resolved to Technology instances while parsing; an empty list
        /// makes this a root for GetRootNodes and GetRootTech.
        /// </summary>
        public List<Technology> requires = new List<Technology>();
        /// <summary>
        /// Unlocks granted to every race, as opposed to unlocksPerRace, whose lists are only added
        /// for a civilization of the matching race.
        /// </summary>
        public List<TechApplication> unlocks = new List<TechApplication>();
        public Dictionary<RaceType, List<TechApplication>> unlocksPerRace = new Dictionary<RaceType, List<TechApplication>>();
        public string icon = string.Empty;
        /// <summary>
        /// Alternative unlock sets; the integer passed as selectedBranch to GetUnlocks and HasTag
        /// is an index into this list, in data order.
        /// </summary>
        public List<TechnologyBranch> branches = new List<TechnologyBranch>();

        /// <summary>
        /// A value of -1 means the cumulative cost has not been computed yet; GetAcumCost fills it
        /// on first use and never clears it.
        /// </summary>
        public int acumCost = -1;

        public string Name
        {
            get
            {
                // Resolves the stored key through Localization at each call, so the result follows
                // the current language; UnlocalizedName returns the raw key.
                return Localization.Get().GetText(this.name);
            }
        }

        public string UnlocalizedName
        {
            get
            {
                return this.name;
            }
        }

        public string Description
        {
            get
            {
                return Localization.Get().GetText(this.description);
            }
        }

        /// <summary>
        /// One selectable branch with its own general and per-race unlocks.
        /// </summary>
        public class TechnologyBranch
        {
            /// <summary>
            /// Has no initializer; the branches parser assigns an empty dictionary, so a branch
            /// constructed elsewhere leaves this null until set.
            /// </summary>
            public Dictionary<RaceType, List<TechApplication>> unlocksPerRace;
            public List<TechApplication> unlocks = new List<TechApplication>();
        }

        /// <summary>
        /// Handles one YAML key per call, and keys not listed in the switch are ignored.
        /// List-valued keys clear their lists first, so a repeated key replaces earlier entries
        /// instead of adding to them.
        /// </summary>
        public override void DeSerializeMappingEntry(MappingEntry entry)
        {
            // This local holds the YAML key and shadows the name field, which is why the field is
            // always reached through this.name below.
            var name = ((Scalar)entry.Key).Text;
            switch (name)
            {
                case "name":
                    this.name = ((Scalar)entry.Value).Text;
                    break;
                case "iconIndexInUI":
                    // int.Parse throws FormatException on non-numeric text, which stops parsing of
                    // this entry.
                    this.iconIndexInUI = int.Parse(((Scalar)entry.Value).Text);
                    break;
                case "description":
                    this.description = ((Scalar)entry.Value).Text;
                    break;
                case "cost":
                    this.cost = uint.Parse(((Scalar)entry.Value).Text);
                    break;
                case "isTechTreeRoot":
                    // bool.Parse accepts only "true" or "false", in any letter case, and throws on
                    // anything else such as "yes" or "1".
                    this.isTechTreeRoot = bool.Parse(((Scalar)entry.Value).Text);
                    break;
                case "isStarting":
                    this.isStarting = bool.Parse(((Scalar)entry.Value).Text);
                    break;
                case "isFutureTech":
                    this.isFutureTech = bool.Parse(((Scalar)entry.Value).Text);
                    break;
                case "isHiddenTech":
                    this.isHiddenTech = bool.Parse(((Scalar)entry.Value).Text);
                    break;
                case "x":
                    this.x = int.Parse(((Scalar)entry.Value).Text);
                    break;
                case "y":
                    this.y = int.Parse(((Scalar)entry.Value).Text);
                    break;
                case "requires":
                    this.requires.Clear();
                    List<DataItem> requisites = ((Sequence)entry.Value).Entries;
                    // Each sequence item is cast to Mapping by the foreach, so an item of another
                    // kind throws InvalidCastException.
                    foreach (Mapping requisitEntry in requisites)
                    {
                        Technology tech = default(Technology);
                        // Looks for the "technology" key inside the item; items without it, or
                        // whose name Technology.Get does not resolve, add nothing.
                        MappingEntry reqTechnologyEntry = requisitEntry.Entries.FirstOrDefault(e => e.Key.ToString() == "technology");
                        if (reqTechnologyEntry != null && reqTechnologyEntry.Value != null)
                        {
                            tech = Technology.Get(reqTechnologyEntry.Value.ToString());
                        }
                        if (tech != null)
                        {
                            this.requires.Add(tech);
                        }
                    }
                    break;
                case "unlocks":
                    // Both lists are cleared together, so an "unlocks" key that is not a sequence
                    // leaves this technology with no base unlocks at all.
                    this.unlocks.Clear();
                    this.unlocksPerRace.Clear();
                    if (entry.Value is Sequence)
                    {
                        List<DataItem> unlockLists = ((Sequence)entry.Value).Entries;
                        foreach (Mapping unlockEntry in unlockLists)
                        {
                            TechApplication application = default(TechApplication);
                            // Each item names one application and optionally a "race" sequence;
                            // applications that TechApplication.Get does not resolve are dropped.
                            MappingEntry applicationEntry = unlockEntry.Entries.FirstOrDefault(e => e.Key.ToString() == "application");
                            if(applicationEntry != null && applicationEntry.Value != null)
                            {
                                application = TechApplication.Get(applicationEntry.Value.ToString());
                            }
                            var raceEntry = unlockEntry.Entries.FirstOrDefault(e => e.Key.ToString() == "race");
                            List<RaceType> races = new List<RaceType>();
                            if (raceEntry != null && raceEntry.Value != null)
                            {
                                races = ((Sequence)raceEntry.Value).Entries.Select(r => RaceType.Get(r.ToString())).ToList();
                            }
                            if (application != null)
                            {
                                // With no race listed the application goes to the general list;
                                // otherwise it is added once under each listed race, e.g. race [A,
                                // B] puts it into both the A and B lists and not into the general
                                // list.
                                if (races.Count == 0)
                                {
                                    this.unlocks.Add(application);
                                }
                                else
                                {
                                    foreach (RaceType race in races)
                                    {
                                        // Creates the race's list on first use; a race listed
                                        // twice gets the same application added twice.
                                        if (!this.unlocksPerRace.ContainsKey(race))
                                        {
                                            this.unlocksPerRace.Add(race, new List<TechApplication>());
                                        }
                                        this.unlocksPerRace[race].Add(application);
                                    }
                                }
                            }
                        }
                    }
                    break;
                case "icon":
                    this.icon = ((Scalar)entry.Value).Text;
                    break;
                case "branches":
                    this.branches.Clear();
                    if (entry.Value is Sequence)
                    {
                        List<DataItem> branchLists = ((Sequence)entry.Value).Entries;
                        foreach (Mapping branchEntry in branchLists)
                        {
                            // The dictionary is created here for every branch, so branches built
                            // by this parser never have a null unlocksPerRace even when they list
                            // no per-race unlocks.
                            TechnologyBranch branch = new TechnologyBranch();
                            branch.unlocksPerRace = new Dictionary<RaceType,List<TechApplication>>();
                            MappingEntry branchUnlocksEntry = branchEntry.Entries.FirstOrDefault(e => e.Key.ToString() == "unlocks");
                            // The same application and race rules as the base "unlocks" key apply,
                            // but the results go into this branch's lists.
                            if (branchUnlocksEntry != null && branchUnlocksEntry.Value != null)
                            {
                                List<DataItem> unlockLists = ((Sequence)branchUnlocksEntry.Value).Entries;
                                foreach (Mapping unlockEntry in unlockLists)
                                {
                                    TechApplication application = default(TechApplication);
                                    MappingEntry applicationEntry = unlockEntry.Entries.FirstOrDefault(e => e.Key.ToString() == "application");
                                    if(applicationEntry != null && applicationEntry.Value != null)
                                    {
                                        application = TechApplication.Get(applicationEntry.Value.ToString());
                                    }
                                    var raceEntry = unlockEntry.Entries.FirstOrDefault(e => e.Key.ToString() == "race");
                                    List<RaceType> races = new List<RaceType>();
                                    if (raceEntry != null && raceEntry.Value != null)
                                    {
                                        races = ((Sequence)raceEntry.Value).Entries.Select(r => RaceType.Get(r.ToString())).ToList();
                                    }
                                    if (application != null)
                                    {
                                        if (races.Count == 0)
                                        {
                                            branch.unlocks.Add(application);
                                        }
                                        else
                                        {
                                            foreach(RaceType race in races)
                                            {
                                                if(!branch.unlocksPerRace.ContainsKey(race))
                                                {
                                                    branch.unlocksPerRace.Add(race, new List<TechApplication>());
                                                }
                                                branch.unlocksPerRace[race].Add(application);
                                            }
                                        }
                                    }
                                }
                            }
                            // A branch is appended even when its "unlocks" key is missing or
                            // empty, so branch indexes always match the order of the data items.
                            this.branches.Add(branch);
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Returns an array of all Technologies that have no required techs
        /// </summary>
        public static Technology[] GetRootNodes()
        {
            List<Technology> rootNodes = new List<Technology>();

            // Scans every registered technology, so the result reflects whatever has been loaded
            // at the time of the call.
            Technology[] allTechs = Technology.ToArray();
            foreach (Technology tech in allTechs)
            {
                if (tech.requires.Count == 0)
                {
                    rootNodes.Add(tech);
                }
            }
            return rootNodes.ToArray();
        }

        /// <summary>
        /// Returns the first root tech that starts this technology chain
        /// </summary>
        public Technology GetRootTech()
        {
            // Recursion stops only at a technology whose requires list is empty; the chain must
            // reach one.
            if (this.requires.Count == 0)
            {
                return this;
            }
            // Only the first prerequisite is followed, so for a tech with several prerequisites
            // the result depends on their order in data.
            return this.requires[0].GetRootTech();
        }

        /// <summary>
        /// Sums the cost of this technology and of all its requirements; it is expensive to query, so cache it first
        /// </summary>
        public uint CalculateAcumCost()
        {
            // Adds costs recursively without removing shared ancestors: if A costs 10, B (requires
            // A) costs 20, C (requires A) costs 30 and D (requires B and C) costs 40, D gives 40 +
            // (20 + 10) + (30 + 10) = 110, counting A twice.
            uint acum = this.cost;
            foreach (Technology required in this.requires)
            {
                acum = acum + required.CalculateAcumCost();
            }
            return acum;
        }

        public uint GetAcumCost()
        {
            // The negative sentinel triggers a single full recursive calculation; later calls
            // return the cached value even if costs or requirements change afterwards.
            if (this.acumCost < 0)
            {
                this.acumCost = (int)this.CalculateAcumCost();
            }
            return (uint)acumCost;
        }

        public bool HasTag(TechApplication.ApplicationTags highlightTag, Civilization forCiv, int selectedBranch)
        {
            // Checks only the unlocks the civilization can currently use: base unlocks plus those
            // of the chosen branch, each filtered by IsAvailable.
            TechApplication[] unlocks = this.GetUnlocks(forCiv, selectedBranch, true);
            foreach (TechApplication unlock in unlocks)
            {
                if (unlock != null && unlock.tags != null && unlock.tags.Contains(highlightTag))
                {
                    return true;
                }
            }
            return false;
        }

        public bool HasTagAllBranches(TechApplication.ApplicationTags highlightTag, RaceType forRace)
        {
            // Unlike HasTag, this collects every unlock for the race from the base lists and from
            // all branches, with no availability check, so it answers whether any branch could
            // ever carry the tag.
            List<TechApplication> localUnlocks = new List<TechApplication>();
            foreach (TechApplication unlock in this.unlocks)
            {
                localUnlocks.Add(unlock);
            }
            if (this.unlocksPerRace.ContainsKey(forRace))
            {
                foreach (TechApplication unlock in this.unlocksPerRace[forRace])
                {
                    localUnlocks.Add(unlock);
                }
            }
            if (this.branches.Count > 0)
            {
                for (int i = 0; i < this.branches.Count; i++)
                {
                    var branch = this.branches[i];
                    foreach (TechApplication unlock in branch.unlocks)
                    {
                        localUnlocks.Add(unlock);
                    }
                    if (branch.unlocksPerRace.ContainsKey(forRace))
                    {
                        foreach (TechApplication unlock in branch.unlocksPerRace[forRace])
                        {
                            localUnlocks.Add(unlock);
                        }
                    }
                }
            }

            // Null entries and unlocks without tags are skipped instead of throwing.
            foreach (TechApplication unlock in localUnlocks)
            {
                if (unlock != null && unlock.tags != null && unlock.tags.Contains(highlightTag))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the available unlocks of the selected branch, optionally together with the base unlocks.
        /// </summary>
        public TechApplication[] GetUnlocks(Civilization forCiv, int selectedBranch, bool includeBaseUnlocks = false, bool baseUnlocksLast = false)
        {
            var localUnlocks = new List<TechApplication>();
            // Base unlocks go either before or after the branch unlocks depending on
            // baseUnlocksLast, which only changes the order of the result.
            if (includeBaseUnlocks && !baseUnlocksLast)
            {
                localUnlocks.AddRange(GetBaseUnlocks(forCiv));
            }
            // An out-of-range index such as -1 skips the branch part, leaving only the base
            // unlocks if they were requested, or an empty array.
            if (selectedBranch >= 0 && selectedBranch < this.branches.Count)
            {
                foreach (TechApplication unlock in this.branches[selectedBranch].unlocks)
                {
                    if (unlock.IsAvailable(forCiv))
                    {
                        localUnlocks.Add(unlock);
                    }
                }
                // Per-race branch unlocks need a civilization to read its race from; with a null
                // civilization only the branch's general unlocks are considered.
                if (forCiv != null && this.branches[selectedBranch].unlocksPerRace.ContainsKey(forCiv.race))
                {
                    foreach (TechApplication unlock in this.branches[selectedBranch].unlocksPerRace[forCiv.race])
                    {
                        if (unlock.IsAvailable(forCiv))
                        {
                            localUnlocks.Add(unlock);
                        }
                    }
                }
            }
            if (includeBaseUnlocks && baseUnlocksLast)
            {
                localUnlocks.AddRange(GetBaseUnlocks(forCiv));
            }
            return localUnlocks.ToArray();
        }

        /// <summary>
        /// Returns the base unlocks for the civ
        /// </summary>
        public List<TechApplication> GetBaseUnlocks(Civilization forCiv)
        {
            // Keeps the general unlocks that pass IsAvailable for the civilization, then adds that
            // race's unlocks that pass the same check.
            var localUnlocks = new List<TechApplication>();
            foreach (TechApplication unlock in this.unlocks)
            {
                if (unlock.IsAvailable(forCiv))
                {
                    localUnlocks.Add(unlock);
                }
            }
            if (forCiv != null && this.unlocksPerRace.ContainsKey(forCiv.race))
            {
                foreach (TechApplication unlock in this.unlocksPerRace[forCiv.race])
                {
                    if (unlock.IsAvailable(forCiv))
                    {
                        localUnlocks.Add(unlock);
                    }
                }
            }
            return localUnlocks;
        }

        /// <summary>
        /// Returns true if the technology has branches
        /// </summary>
        public bool IsBranchedNode()
        {
            return this.branches.Count > 0;
        }

        /// <summary>
        /// Returns the unlocks of all branches and base unlocks
        /// </summary>
        public List<TechApplication> GetAllUnlocks(Civilization forCiv)
        {
            var localUnlocks = new List<TechApplication>();
            // Base unlocks come first, followed by each branch's available unlocks in index order;
            // an application shared by several branches appears once per branch.
            localUnlocks.AddRange(GetBaseUnlocks(forCiv));
            if(IsBranchedNode() == true)
            {
                for(int i=0;i<this.branches.Count;i++)
                {
                    localUnlocks.AddRange(GetUnlocks(forCiv, i, false));
                }
            }
            return localUnlocks;
        }

        public uint GetCost(Universe universe)
        {
            // Defaults to a multiplier of 1 when the universe has no research speed setting.
            var multiplier = 1f;
            if(universe.researchSpeed != null)
            {
                multiplier = universe.researchSpeed.multiplier;
            }
            // The scaled cost is truncated toward zero, e.g. cost 300 with multiplier 1.5 gives
            // 450, and cost 100 with multiplier 0.33 gives 33.
            return (uint)(this.cost * multiplier);
        }

        /// <summary>
        /// Cache for GetChildren, left null until first requested.
        /// </summary>
        protected List<Technology> children;
        public int x = 0;
        public int y = 0;

        public bool isFutureTech = false;
        public bool isHiddenTech = false;

        public List<Technology> GetChildren()
        {
            // Built once by scanning all registered techs for those that list this one as a
            // prerequisite; techs registered later are not picked up.
            if (this.children == null)
            {
                this.children = new List<Technology>();
                foreach(Technology tech in Technology.ToArray())
                {
                    if (tech.requires.Contains(this))
                    {
                        this.children.Add(tech);
                    }
                }
            }
            return children;
        }

        // Pseudo-techs: Orion Archeology
        public const string ORION_ARCHAEOLOGY = "technode_orion_reward";
    }
}
