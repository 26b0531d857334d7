/*
 * Models a leader, whose tunable values are loaded from a YAML mapping into static fields. A
 * leader tracks its owner, its hiring state, its experience and rank, the upgrade level of each
 * bonus, and its travel to a colony or ship post. A leader is either in the universe pool with no
 * owner, held by a civilization (owner set, not hired, with a hold timer running), or hired. A
 * hired leader can be assigned to an IAssignment post; travel counts down through DoTravelStep,
 * which notifies the post on arrival, and Recall starts a return countdown. Crossing the next rank
 * threshold grants a bonus point, which UpgradeBonus spends.
 */
using QiHe.Yaml.Grammar;
using System;
using System.Collections.Generic;
using System.Linq;
using Backend.Civilizations;
using Backend.Galaxy;
using Backend.Core;
using Backend.Fleets;
using Backend.Settlements;

namespace Backend.Leaders
{
    [GameData]
    public class Leader : ObjectBase
    {
        /// <summary>
        /// These public static fields are set by DeSerializeGlobalMapping, which assigns any YAML
        /// key to the static field with the same name through reflection. Renaming a field
        /// therefore changes which key sets it.
        /// </summary>
        public static int TURNS_TO_FIRST_MIN;
        public static int TURNS_TO_FIRST_MAX;
        public static int TURNS_TO_NEXT_MIN;
        public static int TURNS_TO_NEXT_MAX;
        /// <summary>
        /// Used by TurnsLeftToLeave to measure how long a held leader stays before it leaves.
        /// </summary>
        public static int MAX_HOLD_TURNS;
        /// <summary>
        /// GetCost multiplies the salary by this ratio to get the hiring price.
        /// </summary>
        public static float SALARIES_TO_HIRE_RATIO;

        public static int MATCH_MAX_COUNT_MIN;
        public static int MATCH_MAX_COUNT_MAX;

        public static float MATCH_MAX_STARS_CANCEL_FACTOR;
        public static float MATCH_MAX_CIVS_CANCEL_FACTOR;

        public static int MATCH_MAX_STARS_MAX;
        public static int MATCH_MAX_CIVS_MAX;

        public static float LEADERS_DISPOSITION_LOYALISTS;
        public static float LEADERS_DISPOSITION_REBELS;

        public static int TRAVEL_TURNS;
        public static int RECALL_TURNS;

        /// <summary>
        /// Loaded from a sequence rather than a scalar. GetActionInfo looks entries up in it by id.
        /// </summary>
        public static List<ActionInfo> LEADERS_ACTIONS;

        /// <summary>
        /// DeSerializeRanksMapping keeps both rank lists sorted by ascending minExperience. Level
        /// and the next-rank lookups are positions in these lists, so that order matters.
        /// </summary>
        public static List<RankInfo> COLONY_RANKS;
        public static List<RankInfo> SHIP_RANKS;

        public static int LEADERS_XP_PER_TURN;
        public static int LEADERS_XP_PER_TURN_HIRED;
        public static int LEADERS_XP_PER_TURN_ASSIGNED_COLONY;
        public static int LEADERS_XP_PER_TURN_ASSIGNED_SHIP;

        public static int LEADERS_XP_EXPLORE_ANOMALY;
        public static int LEADERS_XP_DISCOVER_PLANET;
        public static int LEADERS_XP_BATTLE_PARTICIPATION;
        public static int LEADERS_XP_CONTACT_CIVILIZATION;
        public static int LEADERS_XP_KILL_MONSTER;
        public static int LEADERS_XP_KILL_ORION_GUARDIAN;

        public static float XP_SYSTEM_POPULATION_FACTOR;

        public static uint MINIMAP_COLOR_COLONY;
        public static uint MINIMAP_COLOR_FLEET;

        /// <summary>
        /// Name is looked up through Localization on every access and is not cached.
        /// </summary>
        public struct ActionInfo
        {
            public string id;
            public string nameID;
            public string icon;

            public string Name
            {
                get
                {
                    return Localization.Get().GetText(nameID);
                }
            }
        }

        public struct RankInfo
        {
            public string id;
            public string nameID;
            public int minExperience;
            public string icon;

            public string Name
            {
                get
                {
                    return Localization.Get().GetText(nameID);
                }
            }
        }

        public enum DispositionType
        {
            Loyal,
            Rebel,
            Neutral,
            Antisocial
        }

        /// <summary>
        /// A post a leader can hold. Assign and Recall call OnLeaderTravelling and OnLeaderRemoved,
        /// and DoTravelStep calls OnLeaderReached. Implementations must also derive from
        /// ObjectBase, because Assign casts the post to ObjectBase to store it.
        /// </summary>
        public interface IAssignment
        {
            int GetID();
            PostType GetPostType();
            NavigationNode GetNode();
            Leader GetAssignedLeader();
            bool CanLeaderBeAssigned(Leader leaderToAssign);
            bool CanLeaderBeReassigned();
            void OnLeaderTravelling(Leader reachedLeader);
            void OnLeaderReached(Leader reachedLeader);
            void OnLeaderRemoved();
        }

        public enum PostType
        {
            Colony,
            Ship
        }

        /// <summary>
        /// Checked by IsValidToApplyBonus. AtHired bonuses apply whenever the leader is hired,
        /// AtTravelling bonuses only while it travels to an assigned post, and AtPost bonuses only
        /// once it has arrived.
        /// </summary>
        public enum WhenToApply
        {
            AtHired,
            AtTravelling,
            AtPost
        }

        public Leader()
        { }

        /// <summary>
        /// A new leader starts with no owner and the type's initial experience. Its bonus-level
        /// dictionary starts empty, which every lookup reads as level 0.
        /// </summary>
        internal Leader(Universe localUniverse, LeaderType type)
            : base(localUniverse)
        {
            this.type = type;
            this.owner = null;
            this.experience = type.InitialExperience;
            RankInfo r = GetRankInfoByExperience(this.Ranks, this.experience);
        }

        // SERIALIZED
        private LeaderType type;
        private Civilization owner;
        private float experience;
        private Dictionary<string, int> bonusLevels = new Dictionary<string, int>();
        /// <summary>
        /// Holds one bit per civilization index and is set on dismissal. CanContactCivilization
        /// refuses any civilization whose bit is set.
        /// </summary>
        private BitField unavailable;
        private bool hired;
        /// <summary>
        /// The turn the leader was held, which is the start of the TurnsLeftToLeave countdown.
        /// Hiring resets it to 0.
        /// </summary>
        private int holdStartTurn;
        /// <summary>
        /// Counts down to 0 while the leader travels to a post. Recall also sets it, with no post,
        /// so IsTravelling stays true while the leader returns.
        /// </summary>
        private int turnsToArriveAssignment;
        /// <summary>
        /// Stored as ObjectBase and exposed through PostAssigned as an IAssignment. It is null when
        /// the leader has no post.
        /// </summary>
        private ObjectBase assignment;
        /// <summary>
        /// Incremented when the leader reaches the next rank and decremented by UpgradeBonus.
        /// </summary>
        private int bonusPoints;
        public int RANDOM_SELECTION;

        public int BonusPoints
        {
            get { return bonusPoints; }
        }

        public bool Valid { get { return type != null; } }
        public string Name { get { return type.Name; } }
        public string Title { get { return type.Title; } }
        public string Lore { get { return type.Lore; } }
        public string Portrait { get { return type.PortraitPath; } }
        public string TypeKey { get { return type.key; } }
        public Civilization Owner { get { return owner; } }
        public RaceType Race { get { return type.Race; } }
        public DispositionType Disposition { get { return type.Disposition; } }
        public PostType PostTypeAllowed { get { return type.Post; } }
        public IAssignment PostAssigned { get { return (IAssignment)assignment; } }
        public bool HasPostAssigned { get { return assignment != null; } }
        public float TurnsToArrive { get { return turnsToArriveAssignment; } }
        public bool IsTravelling { get { return turnsToArriveAssignment > 0; } }
        /// <summary>
        /// The index of the current rank in Ranks. For example, with ranks at 0, 100 and 300 and
        /// 150 experience, the rank at 100 is current and Level is 1.
        /// </summary>
        public int Level { get { return this.Ranks.IndexOf(GetRankInfoByExperience(this.Ranks, experience)); } }
        public float Experience { get { return this.experience; } }
        /// <summary>
        /// OnHold and Hired both require an owner, and the hired flag separates the two states.
        /// </summary>
        public bool OnHold { get { return owner != null && !hired; } }
        public bool Hired { get { return owner != null && hired; } }
        /// <summary>
        /// For example, a leader held at turn 10 with MAX_HOLD_TURNS of 5 has 2 turns left at turn
        /// 13. The result is clamped so it is never below 0.
        /// </summary>
        public int TurnsLeftToLeave { get { return Math.Max(holdStartTurn + MAX_HOLD_TURNS - universe.turn, 0); } }
        public bool CanBeAssigned { get { return Hired; } }
        public IEnumerable<string> AllBonuses { get { return type.AllBonuses; } }

        public bool HasBonus(string bonusKey)
        {
            return type.HasBonus(bonusKey);
        }

        public bool HasApplicableBonus(string bonusKey)
        {
            // True only when the type has the bonus and the bonus applies in the leader's current
            // hired and travel state.
            return IsValidToApplyBonus(type.GetBonusByKey(bonusKey));
        }

        public float GetBonusValue(string bonusKey)
        {
            // Returns the value at the leader's current level for that bonus, whether or not it
            // applies right now. It returns 0 when the type lacks the bonus.
            return GetBonusValue(type.GetBonusByKey(bonusKey), 0f);
        }

        public float GetBonusValue(string bonusKey, int level)
        {
            // Returns the value at an explicit level, clamped to the highest defined level.
            return GetBonusValue(type.GetBonusByKey(bonusKey), level, 0f);
        }

        public bool CanBonusBeUpgraded(string bonusKey)
        {
            return CanBonusBeUpgraded(type.GetBonusByKey(bonusKey));
        }

        public List<RankInfo> Ranks
        {
            get
            {
                // Colony leaders use COLONY_RANKS and ship leaders use SHIP_RANKS, so
                // PostTypeAllowed decides every rank lookup.
                return (PostTypeAllowed == PostType.Colony) ? COLONY_RANKS : SHIP_RANKS;
            }
        }

        internal override void PostInit()
        {
            base.PostInit();
        }

        /// <summary>
        /// Sums, over all bonuses, the current-level value times SalaryCostFactor divided by 10.
        /// The bonus named by increasedBonus is counted one level higher, still clamped to its last
        /// level. The civilization's percent reduction is then applied and the result rounded. For
        /// example, level 1 with values [5, 10] and a factor of 3 gives 10*3/10 = 3, and a 20
        /// percent reduction makes 2.4, which rounds to 2.
        /// </summary>
        public float GetSalary(Civilization civ, string increasedBonus = "")
        {
            float cost = 0;
            foreach (var bonusKey in AllBonuses)
            {
                var bonus = type.GetBonusByKey(bonusKey);

                // A bonus with no level values adds nothing to the salary.
                if (bonus.levelValues.Count == 0)
                    continue;

                int level = 0;
                // TryGetValue leaves the level at 0 for a bonus that was never upgraded.
                bonusLevels.TryGetValue(bonus.type.key, out level);

                if (bonusKey == increasedBonus)
                {
                    ++level;
                }

                if (level >= bonus.levelValues.Count)
                {
                    level = bonus.levelValues.Count - 1;
                }

                cost += bonus.levelValues[level] * bonus.type.SalaryCostFactor / 10f;
            }

            float reduction = 0;
            if (civ != null)
                reduction = civ.GetGeneralLeaderBonusValue(LeaderBonus.TYPE_LEADERS_SALARY, 0f) / 100;

            // Math.Round with no rounding mode rounds halves to even, so 2.5 becomes 2.
            return (float)Math.Round(cost * (1 - reduction), 0);
        }

        /// <summary>
        /// The hiring price is the already reduced and rounded salary times SALARIES_TO_HIRE_RATIO,
        /// reduced again by the civilization's cost bonus and rounded. For example, a salary of 10,
        /// a ratio of 5 and 10 percent off give 45.
        /// </summary>
        public float GetCost(Civilization civ)
        {
            float cost = GetSalary(civ) * SALARIES_TO_HIRE_RATIO;

            float reduction = 0;
            if (civ != null)
                reduction = civ.GetGeneralLeaderBonusValue(LeaderBonus.TYPE_LEADERS_COST, 0f) / 100;

            return (float)Math.Round(cost * (1 - reduction), 0);
        }

        public RankInfo GetCurrentRankInfo()
        {
            return GetRankInfoByExperience(this.Ranks, this.experience);
        }

        public float GetCurrentLevelProgress()
        {
            RankInfo current = GetRankInfoByExperience(this.Ranks, this.experience);
            RankInfo next = GetRankInfoByLevel(this.Ranks, this.Ranks.IndexOf(current) + 1);

            // At the top rank there is no next rank, so the lookup returns a default with an
            // empty id. The equal case only arises when two ranks share a threshold
            // or no rank exists, and returning 1 there avoids a division by zero.
            if (String.IsNullOrEmpty(next.id) || next.minExperience == current.minExperience)
                return 1;

            // The fraction of the way from the current threshold to the next. For example,
            // thresholds of 100 and 300 with 150 experience give (150-100)/(300-100) = 0.25.
            return (experience - current.minExperience) / (next.minExperience - current.minExperience);
        }

        /// <summary>
        /// A leader that is not hired, including one that is only held, never gets a bonus applied.
        /// The travel and post checks then follow the bonus's WhenToApply value.
        /// </summary>
        private bool IsValidToApplyBonus(LeaderType.Bonus bonus)
        {
            if (bonus == null)
                return false;

            if (!Hired)
                return false;

            if (bonus.type.WhenToApply == WhenToApply.AtTravelling)
            {
                if (!IsTravelling || !HasPostAssigned)
                    return false;
            }

            if (bonus.type.WhenToApply == WhenToApply.AtPost)
            {
                if (IsTravelling || !HasPostAssigned)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Callers get defaultValue when the bonus is missing or not active in the current state;
        /// otherwise they get the value at the leader's current level.
        /// </summary>
        public float GetApplicableBonusValue(string bonusKey, float defaultValue)
        {
            LeaderType.Bonus bonus = type.GetBonusByKey(bonusKey);

            if (!IsValidToApplyBonus(bonus))
                return defaultValue;

            return GetBonusValue(bonus, defaultValue);
        }

        private float GetBonusValue(LeaderType.Bonus bonus, float defaultValue)
        {
            // Also guards against a bonus whose type is null, because the level lookup below reads
            // bonus.type.key.
            if (bonus == null || bonus.type == null)
                return defaultValue;

            if (bonus.levelValues.Count == 0)
                return defaultValue;

            int level = 0;
            bonusLevels.TryGetValue(bonus.type.key, out level);

            return GetBonusValue(bonus, level, defaultValue);
        }

        private float GetBonusValue(LeaderType.Bonus bonus, int level, float defaultValue)
        {
            if (bonus == null)
                return defaultValue;

            if (bonus.levelValues.Count == 0)
                return defaultValue;

            // For example, with three values, a request for level 5 reads index 2.
            if (level >= bonus.levelValues.Count)
                level = bonus.levelValues.Count - 1;

            return bonus.levelValues[level];
        }

        /// <summary>
        /// A bonus can be upgraded while its stored level is below the last index, so three values
        /// allow the levels 0, 1 and 2.
        /// </summary>
        private bool CanBonusBeUpgraded(LeaderType.Bonus bonus)
        {
            if (bonus == null)
                return false;

            if (bonus.levelValues.Count == 0)
                return false;

            int level = 0;
            bonusLevels.TryGetValue(bonus.type.key, out level);

            return level < bonus.levelValues.Count - 1;
        }

        public int GetCurrentBonusLevel(string bonusKey)
        {
            int result = 0;
            bonusLevels.TryGetValue(bonusKey, out result);
            return result;
        }

        public string GetBonusName(string bonusID)
        {
            var bonus = type.GetBonusByKey(bonusID);
            if (bonus == null)
                return string.Empty;

            return bonus.type.Name;
        }

        public int GetBonusIndex(string bonusID)
        {
            return type.GetBonusIndex(bonusID);
        }

        /// <summary>
        /// A travelling leader gains nothing. The gain is scaled by the owner's experience bonus
        /// percentage, so 10 experience with a bonus of 50 adds 15. Only the next rank's threshold
        /// is checked, so one gain that crosses several thresholds grants one bonus point.
        /// </summary>
        internal void ProvideExperience(float deltaExperience)
        {
            if (IsTravelling)
                return;

            RankInfo oldRank = GetRankInfoByExperience(this.Ranks, experience);
            experience += deltaExperience * (1f + ((owner != null) ? (owner.GetGeneralLeaderBonusValue(LeaderBonus.TYPE_LEADERS_EXPERIENCE, 0f) / 100f) : 0f));
            RankInfo newRank = GetRankInfoByLevel(this.Ranks, this.Ranks.IndexOf(oldRank) + 1);

            // An empty id for the next rank means the leader is already at the top rank.
            if (!String.IsNullOrEmpty(newRank.id) && oldRank.id != newRank.id && experience >= newRank.minExperience)
            {
                bonusPoints++;

                // A hired leader keeps the point for its owner to spend, and the level-up message
                // is dispatched only on a non-server client during that player's turn. A leader
                // that is not hired spends the point at once through AutoLevelUp.
                if (Hired)
                {
                    if ((!universe.IsServer) && (Client.Get().IsPlayerTurn()))
                        universe.DispatchMessage(new MessageOnLeaderLevelUp(this, oldRank, newRank));
                }
                else
                    AutoLevelUp();
            }
        }

        /// <summary>
        /// Each call advances the countdown by one. When it reaches 0 with a post assigned, the
        /// post is told the leader has arrived. After a recall there is no post, so the countdown
        /// simply ends.
        /// </summary>
        internal void DoTravelStep()
        {
            if (turnsToArriveAssignment <= 0)
                return;

            --turnsToArriveAssignment;

            if (turnsToArriveAssignment == 0 && this.PostAssigned != null)
                this.PostAssigned.OnLeaderReached(this);
        }

        /// <summary>
        /// Collects every bonus that can still be upgraded and upgrades one of them. When several
        /// qualify, the choice is random through universe.GetRandom(0). Nothing happens when none
        /// qualify.
        /// </summary>
        public void AutoLevelUp()
        {
            string bonusKey = string.Empty;

            var keysList = new List<string>();
            foreach (var key in this.AllBonuses)
            {
                if (CanBonusBeUpgraded(key))
                    keysList.Add(key);
            }

            if (keysList.Count > 1)
            {
                bonusKey = keysList[universe.GetRandom(0).Next(keysList.Count)];
            }
            else if (keysList.Count == 1)
            {
                bonusKey = keysList[0];
            }

            if (keysList.Count >= 1)
                UpgradeBonus(GetBonusIndex(bonusKey));
        }

        /// <summary>
        /// A null assignment recalls the leader if it has a post. A leader that has a post and is
        /// travelling to it cannot be reassigned and gets a warning. A leader returning from a
        /// recall has no post, so it can be sent out at once, which restarts the countdown at
        /// TRAVEL_TURNS.
        /// </summary>
        internal void Assign(Leader.IAssignment newAssignment)
        {
            if (newAssignment == null)
            {
                if (HasPostAssigned)
                    Recall();
            }
            else if (newAssignment.CanLeaderBeAssigned(this))
            {
                if (HasPostAssigned)
                {
                    if (!IsTravelling)
                    {
                        // The old post must be notified before the field is replaced, because
                        // PostAssigned reads the assignment field.
                        this.PostAssigned.OnLeaderRemoved();
                        this.assignment = (ObjectBase)newAssignment;
                        this.turnsToArriveAssignment = TRAVEL_TURNS;
                        this.PostAssigned.OnLeaderTravelling(this);

                        universe.DispatchMessage(new MessageOnLeaderEvent(this, MessageOnLeaderEvent.Type.Reassigned));
                    }
                    else
                        universe.ReportWarning("You can't reassign a leader if it's travelling!");
                }
                else
                {
                    this.assignment = (ObjectBase)newAssignment;
                    this.turnsToArriveAssignment = TRAVEL_TURNS;
                    this.PostAssigned.OnLeaderTravelling(this);

                    universe.DispatchMessage(new MessageOnLeaderEvent(this, MessageOnLeaderEvent.Type.Reassigned));
                }
            }
            else
                universe.ReportWarning("Can't assign this leader to this assignment.");
        }

        internal void Recall()
        {
            // Guards against a recall when the leader has no post, and only logs a warning.
            if (this.PostAssigned == null)
            {
                Client.LogWarning("Leader.Recall(): PostAssigned is null, this should never happen.");
                return;
            }

            // The post is notified before the assignment is cleared. The RECALL_TURNS countdown
            // keeps IsTravelling true, which blocks experience gains while the leader returns.
            this.PostAssigned.OnLeaderRemoved();
            this.turnsToArriveAssignment = RECALL_TURNS;
            this.assignment = null;

            universe.DispatchMessage(new MessageOnLeaderEvent(this, MessageOnLeaderEvent.Type.Recalled));
        }

        /// <summary>
        /// Does nothing when the bonus is missing or already at its top level. Otherwise it raises
        /// the bonus's level by one and decrements bonusPoints. The event message is dispatched
        /// only for a leader that has an owner.
        /// </summary>
        internal void UpgradeBonus(int bonusIndex)
        {
            LeaderType.Bonus bonus = type.GetBonusByIndex(bonusIndex);

            if (!CanBonusBeUpgraded(bonus))
                return;

            int currentLevel = GetCurrentBonusLevel(bonus.type.key);
            bonusLevels[bonus.type.key] = currentLevel + 1;
            bonusPoints--;

            if (this.Owner != null)
                universe.DispatchMessage(new MessageOnLeaderEvent(this, MessageOnLeaderEvent.Type.BonusLevelUp));
        }

        /// <summary>
        /// Clears ownership and the hired flag, and leaves the assignment and the unavailable bits
        /// as they are.
        /// </summary>
        internal void OnArriveToUniversePool()
        {
            hired = false;
            owner = null;
        }

        /// <summary>
        /// Hiring clears the hold timer. A leader whose type has the app discovery bonus
        /// gives the civilization an application.
        /// </summary>
        internal void OnHiredByCivilization(Civilization civ)
        {
            owner = civ;
            hired = true;
            holdStartTurn = 0;
            if (HasBonus(LeaderBonus.TYPE_TECH_APP_DISCOVERY))
            {
                civ.GiftApplicationFromLeader();
            }
        }

        /// <summary>
        /// Detaches the leader from its post before clearing the reference. It then marks this
        /// civilization in the unavailable bits, so CanContactCivilization refuses that
        /// civilization from then on.
        /// </summary>
        internal void OnDismissedByCivilization(Civilization civ)
        {
            owner = null;
            hired = false;
            if (HasPostAssigned)
                PostAssigned.OnLeaderRemoved();
            assignment = null;
            unavailable.Set(civ.index);
        }

        /// <summary>
        /// Sets the owner without hiring the leader and starts the TurnsLeftToLeave countdown at
        /// the current turn.
        /// </summary>
        internal void OnHoldedByCivilization(Civilization civ)
        {
            owner = civ;
            hired = false;
            holdStartTurn = universe.turn;
        }

        internal bool CanContactCivilization(Civilization civ)
        {
            return !unavailable.Get(civ.index);
        }

        /// <summary>
        /// Sets only the owner and leaves the hired flag and the hold turn unchanged.
        /// </summary>
        internal void OnContactingCivilization(Civilization civ)
        {
            owner = civ;
        }

        /// <summary>
        /// Returns true at the first of the civilization's colonies that has an assigned leader. A
        /// false result with hasColonies set to true means colonies exist but none of them has a
        /// leader.
        /// </summary>
        public static bool HasColonyLeadersInSystem(Star star, Civilization civ, out bool hasColonies)
        {
            hasColonies = false;

            foreach (var colony in star.GetColonies(civ))
            {
                hasColonies = true;

                if (colony.HasAssignedLeader())
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Works the same way, but tests whether the given leader could be assigned to each colony.
        /// </summary>
        public static bool HasAssignableColonyInSystem(Star star, Civilization civ, Leader leader, out bool hasColonies)
        {
            hasColonies = false;

            foreach (var colony in star.GetColonies(civ))
            {
                hasColonies = true;

                if (colony.CanLeaderBeAssigned(leader))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Skips deleted fleets and fleets owned by other civilizations, compared by ID, and
        /// returns true at the first owned fleet that has an assigned leader.
        /// </summary>
        public static bool HasShipLeadersInSystem(Star star, Civilization civ, out bool hasShips)
        {
            hasShips = false;

            foreach (var fleet in star.GetAllFleets())
            {
                if (fleet.deleted)
                    continue;

                if (fleet.owner.ID != civ.ID)
                    continue;

                hasShips = true;

                if (FleetHelper.GetAssignedLeaders(fleet).Count > 0)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Returns a default ActionInfo, with null fields, when no actions are loaded or no entry
        /// has that id.
        /// </summary>
        public static ActionInfo GetActionInfo(string id)
        {
            if (LEADERS_ACTIONS == null || LEADERS_ACTIONS.Count == 0)
                return new ActionInfo();

            foreach (ActionInfo a in LEADERS_ACTIONS)
            {
                if (a.id == id)
                {
                    return a;
                }
            }

            return new ActionInfo();
        }

        /// <summary>
        /// Picks the rank with the highest threshold that experience still reaches. The result
        /// starts as a default rank with minExperience 0, so experience below every threshold
        /// yields that default with an empty id.
        /// </summary>
        public static RankInfo GetRankInfoByExperience(List<RankInfo> ranks, float experience)
        {
            if (LEADERS_ACTIONS == null || LEADERS_ACTIONS.Count == 0)
                return new RankInfo();

            var result = new RankInfo();
            foreach (RankInfo r in ranks)
            {
                if (experience >= r.minExperience && result.minExperience <= r.minExperience)
                    result = r;
            }
            return result;
        }

        /// <summary>
        /// Looks a rank up by its position. A level out of range yields a default rank with an
        /// empty id, which callers use to detect the top rank.
        /// </summary>
        public static RankInfo GetRankInfoByLevel(List<RankInfo> ranks, int level)
        {
            if (LEADERS_ACTIONS == null || LEADERS_ACTIONS.Count == 0)
                return new RankInfo();

            foreach (RankInfo r in ranks)
            {
                if (level == ranks.IndexOf(r))
                    return r;
            }

            return new RankInfo();
        }

        /// <summary>
        /// Three known keys hold sequences. Any other key sets the static field of the same name,
        /// converting the scalar text with the invariant culture so decimals always use a dot. An
        /// unknown key only logs a warning.
        /// </summary>
        public static void DeSerializeGlobalMapping(Mapping source)
        {
            foreach (MappingEntry entry in source.Entries)
            {
                string key = ((Scalar)entry.Key).Text;
                switch (key)
                {
                    case "LEADERS_ACTIONS":
                        LEADERS_ACTIONS = DeSerializeActionsMapping((Sequence)entry.Value);
                        break;
                    case "COLONY_RANKS":
                        COLONY_RANKS = DeSerializeRanksMapping((Sequence)entry.Value);
                        break;
                    case "SHIP_RANKS":
                        SHIP_RANKS = DeSerializeRanksMapping((Sequence)entry.Value);
                        break;
                    default:
                        var field = typeof(Leader).GetField(key);
                        if (field == null)
                            UnityEngine.Debug.LogWarning("Unknown property " + key + " in " + typeof(Leader).FullName);
                        else
                            field.SetValue(null, Convert.ChangeType(((Scalar)entry.Value).Text, field.FieldType, System.Globalization.CultureInfo.InvariantCulture));
                        break;
                }
            }
        }

        /// <summary>
        /// Keys other than id, name and icon are ignored, and missing keys leave their fields null.
        /// </summary>
        public static List<ActionInfo> DeSerializeActionsMapping(Sequence sourceSequence)
        {
            if (sourceSequence == null)
                return null;

            List<ActionInfo> result = new List<ActionInfo>();

            foreach (Mapping map in sourceSequence.Entries)
            {
                ActionInfo a = new ActionInfo();

                foreach (MappingEntry ent in map.Entries)
                {
                    switch (((Scalar)ent.Key).Text)
                    {
                        case "id":
                            a.id = ((Scalar)ent.Value).Text;
                            break;

                        case "name":
                            a.nameID = ((Scalar)ent.Value).Text;
                            break;

                        case "icon":
                            a.icon = ((Scalar)ent.Value).Text;
                            break;
                    }
                }

                result.Add(a);
            }

            return result;
        }

        public static List<RankInfo> DeSerializeRanksMapping(Sequence sourceSequence)
        {
            if (sourceSequence == null)
                return null;

            List<RankInfo> result = new List<RankInfo>();

            foreach (Mapping map in sourceSequence.Entries)
            {
                RankInfo rank = new RankInfo();

                foreach (MappingEntry ent in map.Entries)
                {
                    switch (((Scalar)ent.Key).Text)
                    {
                        case "id":
                            rank.id = ((Scalar)ent.Value).Text;
                            break;
                        case "name":
                            rank.nameID = ((Scalar)ent.Value).Text;
                            break;
                        case "minExperience":
                            // The minExperience value must be integer text, because Int32.Parse
                            // throws on anything else.
                            rank.minExperience = Int32.Parse(((Scalar)ent.Value).Text);
                            break;
                        case "icon":
                            rank.icon = ((Scalar)ent.Value).Text;
                            break;
                    }
                }

                if (result.Count == 0)
                {
                    result.Add(rank);
                }
                else
                {
                    // maintain list ordered from lower to higher min experience
                    int idx = result.FindIndex(r => rank.minExperience < r.minExperience);
                    // FindIndex finds the first rank with a strictly larger threshold, so ranks
                    // with equal thresholds keep their file order. For example, 150 inserted into
                    // [0, 100, 300] goes in at index 2.
                    if (idx < 0)
                        result.Add(rank);
                    else
                        result.Insert(idx, rank);
                }
            }

            return result;
        }

        public override string ToString()
        {
            return base.ToString() + " (" + TypeKey + ")";
        }

        /// <summary>
        /// Builds a one-line summary of the name, level, post state, bonus points, and each bonus's
        /// name, current level and current value.
        /// </summary>
        public string ucpLeaderDebug()
        {
            string bonusToString = Name + ", L";
            bonusToString += this.Level;
            bonusToString += (this.HasPostAssigned) ? ", assigned, BP=" : ", unassigned, BP=";
            bonusToString += this.bonusPoints;
            foreach (var key in this.AllBonuses)
            {
                float value;
                int l;

                bonusToString = bonusToString + ", " + this.GetBonusName(key);
                value = this.GetBonusValue(key);
                l = this.GetCurrentBonusLevel(key);
                bonusToString = bonusToString + "(L" + l + ")";
                bonusToString = bonusToString + "=" + value;
            }
            return bonusToString;
        }

        internal void KillLeader()
        {
            UnityEngine.Debug.Log("Triggering unimplemented kill leader function");
        }
    }
}
