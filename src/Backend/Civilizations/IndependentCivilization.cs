using System.Collections.Generic;
using System.Linq;
using Backend.Core;
using Backend.Galaxy;
using Backend.Settlements;
using QiHe.Yaml.Grammar;

namespace Backend.Civilizations
{
    /// <summary>
    /// A minor civilization living on one home system. The major civilization with the strongest
    /// presence in that system (a colony there, plus one point per structure family the minor
    /// civilization cares about, ColonyStructureType.influencesMinorCivs) is its protector:
    /// it alone may invest, and it gets the minor class bonuses of the current invest level.
    /// A civilization that claims the system's territory without being the protector, or attacks
    /// the minor civilization, is hated and can never become its protector.
    /// </summary>
    [GameData]
    public class IndependentCivilization : Civilization
    {
        public static string TYPE = "IndependentCivilization";
        public static int GALACTIC_COUNCIL_BASE_VOTES = 1;
        public static Dictionary<string, Bonus> BONUSES = new Dictionary<string, Bonus>();

        /// <summary>
        /// Texts of a bonus type ("{0}" takes the bonus value): now, and at the next level.
        /// </summary>
        public class Bonus
        {
            public string descKey;
            public string nextKey;

            public string Desc { get { return Localization.Get().GetText(descKey); } }
            public string Next { get { return Localization.Get().GetText(nextKey); } }
        }

        public int currentInvestLevel;
        public MajorCivilization protector;
        public List<Civilization> hatedCivilizations = new List<Civilization>();
        /// <summary>
        /// Per major civilization: a blockade notice was sent and not seen yet.
        /// </summary>
        [System.NonSerialized]
        public Dictionary<MajorCivilization, bool> blockingNotifications = new Dictionary<MajorCivilization, bool>();

        public IndependentCivilization() { }

        public IndependentCivilization(string raceKey, Universe localUniverse, GameRandom randomizer, AdvancedGalaxySettings settings)
            : base(null, raceKey, localUniverse, randomizer)
        {
        }

        public MinorCivClass Class
        {
            get { return SerializedData<MinorCivClass>.Get(race.classType); }
        }

        public int CurrentInvestLevel
        {
            get { return currentInvestLevel; }
        }

        public override bool IsMajorCivilization() { return false; }

        public override bool HasRelationshipWith(Civilization target) { return false; }

        public override bool HasMinorRelationshipWith(Civilization target) { return target is MajorCivilization && target.HasMinorRelationshipWith(this); }

        public override void ContactCivilization(Civilization newContact, IPositionScanner contactedBy, IPositionDetectable detected) { }

        /// <summary>
        /// GALACTIC_COUNCIL_BASE_VOTES and BONUSES (a sequence of { type, desc, next }).
        /// </summary>
        public static void DeSerializeGlobalMapping(Mapping source)
        {
            foreach (MappingEntry entry in source.Entries)
            {
                switch (entry.Key.ToString())
                {
                    case "GALACTIC_COUNCIL_BASE_VOTES":
                        GALACTIC_COUNCIL_BASE_VOTES = Utils.ParseInt(entry.Value.ToString());
                        break;
                    case "BONUSES":
                        BONUSES.Clear();
                        foreach (Mapping m in ((Sequence)entry.Value).Entries)
                        {
                            var values = m.Entries.ToDictionary(e => e.Key.ToString(), e => e.Value.ToString());
                            BONUSES[values["type"]] = new Bonus { descKey = values["desc"], nextKey = values["next"] };
                        }
                        break;
                }
            }
        }

        public MajorCivilization GetProtector()
        {
            return protector;
        }

        public bool IsProtector(MajorCivilization civ)
        {
            return civ != null && protector == civ;
        }

        public bool IsHatedCivilization(Civilization civ)
        {
            return hatedCivilizations.Contains(civ);
        }

        public bool HasMoreInvestLevels()
        {
            return currentInvestLevel + 1 < Class.InvestmentsCount;
        }

        public bool CanInvest(Civilization civ)
        {
            return IsProtector(civ as MajorCivilization) && HasMoreInvestLevels();
        }

        /// <summary>
        /// Price of the next invest level.
        /// </summary>
        public float GetInvestRequiredCredits()
        {
            return HasMoreInvestLevels() ? Class.GetInvestmentCost(currentInvestLevel + 1) : 0;
        }

        public float GetBonusValue(string bonusType)
        {
            return Class.GetBonusValue(currentInvestLevel, bonusType);
        }

        /// <summary>
        /// What the minor economy adds to its protector's.
        /// </summary>
        public float GetMinorGDP()
        {
            return colonies.Sum(c => c.GetCreditOutput(false));
        }

        public override void RunAction(GameAction action)
        {
            if (action.actionType != ActionType.MinorCivInvest)
            {
                base.RunAction(action);
                return;
            }
            MajorCivilization investor = universe.MajorCivilizations.FirstOrDefault(m => m.playerID == action.senderPlayerID);
            float cost = GetInvestRequiredCredits();
            if (investor == null || !CanInvest(investor) || investor.billionCredits < cost)
                return;
            investor.billionCredits -= cost;
            currentInvestLevel++;
            universe.DispatchMessage(new MessageRefreshEmpire(investor.ID));
        }

        /// <summary>
        /// Also tells the protector, once until it has looked, that the capital is blockaded.
        /// </summary>
        internal override void OnTurn()
        {
            base.OnTurn();
            ReevaluateProtector();
            bool pending;
            if (protector != null && CapitalColony != null && CapitalColony.IsBlockaded && !(blockingNotifications.TryGetValue(protector, out pending) && pending))
            {
                blockingNotifications[protector] = true;
                protector.AppendNotification(new Notifications.NotificationIndependentPlanetBlocked(this));
            }
        }

        /// <summary>
        /// Votes for its protector when it stands for election, else abstains.
        /// </summary>
        public override void RequestVote()
        {
            GalacticCouncil council = universe.galacticCouncil;
            if (universe.IsServer)
                Server.Get().RunAndBroadcast(new ActionCouncilVote(this, protector == council.candidateA || protector == council.candidateB ? protector : null, council));
        }

        public void OnTerritoryClaimed(Civilization claimer)
        {
            if (claimer != protector && !hatedCivilizations.Contains(claimer))
                hatedCivilizations.Add(claimer);
            ReevaluateProtector();
        }

        public override void OnSettlementAttacked(Civilization attacker)
        {
            base.OnSettlementAttacked(attacker);
            if (attacker.IsMajorCivilization() && !hatedCivilizations.Contains(attacker))
                hatedCivilizations.Add(attacker);
        }

        /// <summary>
        /// Gives the protectorate to the major civilization with the most points in the home
        /// system (a colony there is required); on a tie the current protector keeps it. A change
        /// resets the invest level.
        /// </summary>
        public void ReevaluateProtector()
        {
            if (CapitalColony == null)
                return;
            Star star = CapitalColony.Placement.GetStar();
            MajorCivilization best = protector;
            int bestPoints = best != null && HasValidColony(star, best) && !IsHatedCivilization(best) ? ProtectorPoints(star, best) : 0;
            foreach (MajorCivilization civ in universe.LiveMajorCivs)
            {
                if (IsHatedCivilization(civ) || !HasValidColony(star, civ))
                    continue;
                int points = ProtectorPoints(star, civ);
                if (points > bestPoints)
                {
                    best = civ;
                    bestPoints = points;
                }
            }
            if (bestPoints == 0)
                best = null;
            if (best == protector)
                return;
            MajorCivilization previous = protector;
            protector = best;
            currentInvestLevel = 0;
            if (previous != null)
                previous.OnRemovingProtectorState(this);
            if (best != null)
                best.OnBecomingProtectorState(this);
        }

        private static int ProtectorPoints(Star star, MajorCivilization civ)
        {
            return 1 + CollectMinorCivsInterestedStructures(star, civ).Count;
        }

        public static void ReevaluateProtectorate(Star star)
        {
            foreach (IndependentCivilization ic in star.GetCivilizations().OfType<IndependentCivilization>().ToList())
                ic.ReevaluateProtector();
        }

        /// <summary>
        /// The structure families minor civilizations care about, in data order.
        /// </summary>
        public static List<string> CollectAllowedStructureFamilies()
        {
            return SerializedData<ColonyStructureType>.ToArray().Select(s => s.influencesMinorCivs).Where(f => !string.IsNullOrEmpty(f)).Distinct().ToList();
        }

        /// <summary>
        /// The families of which the civilization has a built structure in the system.
        /// </summary>
        public static List<string> CollectMinorCivsInterestedStructures(Star star, Civilization civ)
        {
            IEnumerable<Settlement> settlements = star.GetColonies(civ).Cast<Settlement>().Concat(star.GetDevelopments(civ).Cast<Settlement>());
            return settlements.SelectMany(s => s.structures).Select(s => s.influencesMinorCivs).Where(f => !string.IsNullOrEmpty(f)).Distinct().ToList();
        }

        public static bool HasValidColony(Star star, Civilization civ)
        {
            return star.GetColonies(civ).Any(c => !c.IsInRevolt);
        }

        public static string GetStructureFamilyName(string family)
        {
            return Localization.Get().GetText(family);
        }
    }
}
