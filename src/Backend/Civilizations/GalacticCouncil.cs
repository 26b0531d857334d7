/*
 * Runs the galactic council: it picks members, decides when an election may start, nominates two
 * candidates, collects one vote per member and turns a two-thirds majority into a diplomatic
 * victory. UpdateCouncil calls PrepareElection when enough turns have passed. PrepareElection
 * checks that the council is valid, counts the wait after all living majors have met, and
 * nominates candidates. An ActionCouncilStartElection passed to RunAction asks every member for a
 * vote. Each ActionCouncilVote goes through AnnounceVote, which records the vote and adjusts
 * dispositions and vote pacts. Once every member has voted, ProcessVotes counts the votes and
 * ranks the civilizations. The static tuning values come from DeSerializeGlobalMapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Backend.Core;
using Backend.Diplomacy;
using QiHe.Yaml.Grammar;
using UnityEngine;
using Random = System.Random;

namespace Backend.Civilizations
{
    //This class represents the galactic portion of the political structure of
    //the game. Orion, pirate, monster and Antaran civilizations are not members
    //of the council. An election is prepared when at least three living major
    //civilizations are members, all of them have met each other and the
    //election frequency has passed. A candidate's rating is the total
    //population x POPULATION_INCIDENCE_FACTOR + total approval x
    //DISPOSITION_INCIDENCE_FACTOR. The two highest are the candidates.

    [GameData]
    public class GalacticCouncil : ObjectBase, IActionHandler
    {
        /// <summary>
        /// PrepareElection returns false while the current turn is below this value. It defaults to
        /// zero. The quorum counter still advances before this check, so the contact delay can
        /// already be used up when this turn arrives.
        /// </summary>
        public static int EARLIEST_ALLOWED_COUNCIL;

        /// <summary>
        /// The number of PrepareElection calls, made after every living major has met every other,
        /// before it can return true. For example, with 5 the fifth such call is the first that can
        /// succeed.
        /// </summary>
        public static int DELAY_AFTER_LAST_CONTACT = 5;
        /// <summary>
        /// UpdateCouncil prepares an election only when more than this many turns have passed since
        /// lastVoteDate. With a vote on turn 40 and the default 20, the first new attempt is on
        /// turn 61.
        /// </summary>
        public static int ELECTION_FREQUENCY = 20;
        /// <summary>
        /// Multiplies total population in GetApprovalRating. With the default 0.1, a population of
        /// 250 adds 25 to the rating.
        /// </summary>
        public static float POPULATION_INCIDENCE_FACTOR = .1f;
        /// <summary>
        /// Multiplies total diplomatic approval in GetApprovalRating. With the default 1, an
        /// approval of 10 adds 10.
        /// </summary>
        public static float DISPOSITION_INCIDENCE_FACTOR = 1;
        /// <summary>
        /// A value of zero or less switches this off. Once it is positive and the turn reaches it,
        /// AreAllRacesKnown returns true whether or not the civilizations have met.
        /// </summary>
        public static int FORCE_FORMATION_TURN = -1;

        /// <summary>
        /// ProcessVotes fills in this snapshot of the most recent election.
        /// </summary>
        [GameData]
        public struct LastElection
        {
            /// <summary>
            /// Holds every major civilization, dead ones included; the dead ones are sorted to the
            /// end.
            /// </summary>
            public List<MajorCivilization> ranking;
            //The races are ranked from highest to lowest
            public int firstVotes;
            //The original vote counts
            public int secondVotes;
        }

        /// <summary>
        /// Stored per voter in electionResults. The vote's weight is fixed when the vote is cast,
        /// not when it is counted.
        /// </summary>
        [GameData]
        public struct Vote
        {
            /// <summary>
            /// A null choice is an abstention. ProcessVotes ignores it, and AnnounceVote treats it
            /// with the abstain reasons.
            /// </summary>
            public MajorCivilization choice;
            //which civ is selected
            public int voteValue; //how many votes the civ is worth
        }


        /// <summary>
        /// Filled by the constructor, pruned of dead members by IsValid and reduced by
        /// OnCivilizationDestroyed. An election ends once electionResults holds as many entries as
        /// this list.
        /// </summary>
        public List<Civilization> councilMembers = new List<Civilization>();
        //List of active races on the council.

        public GalacticCouncil.LastElection lastElection;
        //The most recent election results.

        public Dictionary<Civilization, Vote> electionResults = new Dictionary<Civilization, Vote>();

        /// <summary>
        /// Set only through NominateCandidates and cleared by ClearElection. AnnounceVote and the
        /// vote counting expect both candidates to be set.
        /// </summary>
        public MajorCivilization candidateA;
        //The candidate who will be voted on by the member races.

        public MajorCivilization candidateB;
        //See candidate A

        public int lastVoteDate = -1;
        // date the last vote was performed at

        public int turnFounded = -1;

        public GalacticCouncil()
        {
        }

        /// <summary>
        /// Members are every civilization in the universe at construction, minus the four excluded
        /// kinds.
        /// </summary>
        public GalacticCouncil(Universe universe) : base(universe)
        {
            councilMembers.AddRange(universe.Civilizations);
            // Walks backwards so that RemoveAt does not shift the entries that are still to be
            // checked.
            for(var i = councilMembers.Count - 1; i >= 0; i--)
            {
                if (councilMembers[i] is OrionCivilization 
                    || councilMembers[i] is PirateCivilization
                    || councilMembers[i] is MonsterCivilization
                    || councilMembers[i] is AntaranCivilization)
                {
                    councilMembers.RemoveAt(i);
                }

            }
        }

        /// <summary>
        /// Returns true when an election is ready to start. While lastVoteDate is -1 (no vote yet),
        /// every call tries to prepare one.
        /// </summary>
        public bool UpdateCouncil()
        {
            if (lastVoteDate == -1 || universe.turn - lastVoteDate > ELECTION_FREQUENCY)
            {
                return PrepareElection();
            }
            return false;
        }

        /// <summary>
        /// Only the server creates the start action and broadcasts it. Other machines reach the
        /// election through RunAction when the broadcast arrives.
        /// </summary>
        internal void ServerStartCouncil()
        {
            if (universe.IsServer)
            {
                Server.Get().RunAndBroadcast(new ActionCouncilStartElection(ID));
            }
        }

        //The council is valid while at least three living major civilizations are members
        public bool IsValid()
        {
            // Besides answering, this removes dead members from councilMembers, so calling it
            // changes the member list. Only members are counted, not every major in the universe.
            var major = 0;
            // Prune invalid council members and count the major civilizations
            for (var i = councilMembers.Count - 1; i >= 0; i--)
            {
                if (!councilMembers[i].IsAlive)
                {
                    councilMembers.RemoveAt(i);
                    continue;
                }
                if (councilMembers[i].IsMajorCivilization())
                {
                    major++;
                }
            }

            return major >= 3;
        }

        /// <summary>
        /// Operational means valid and either an election has been started (turnFounded set) or a
        /// vote has been held (lastVoteDate &gt;= 0).
        /// </summary>
        public bool IsGalacticCouncilOperational()
        {
            return IsValid() && (turnFounded >= 0 || !(lastVoteDate < 0));
        }

        /// <summary>
        /// The order matters. Validity is checked first, then the quorum counter advances, then the
        /// earliest-turn check runs. Candidates are nominated even when the method returns false
        /// because the delay has not yet passed.
        /// </summary>
        public bool PrepareElection()
        {
            if (!IsValid()) return false;

            if (AreAllRacesKnown())
            {
                timeSinceQuorum++;
            }

            if (EARLIEST_ALLOWED_COUNCIL > universe.turn)
            {
                return false;
            }

            NominateCandidates();
            return (timeSinceQuorum >= DELAY_AFTER_LAST_CONTACT &&
                   candidateA != null &&
                   candidateB != null);
        }

        /// <summary>
        /// Looks at all living major civilizations in the universe, not just council members. It
        /// tests each unordered pair once (j starts at i + 1) and returns true straight away when
        /// there are zero or one.
        /// </summary>
        private bool AreAllRacesKnown()
        {
            if (FORCE_FORMATION_TURN > 0 && universe.turn >= FORCE_FORMATION_TURN)
            {
                return true;
            }

            var majorCivilizations = universe.MajorCivilizations
                                             .Where(civ => civ.IsAlive)
                                             .ToArray();
            for (var i = 0; i < majorCivilizations.Length - 1; i++)
            {
                for (var j = i + 1; j < majorCivilizations.Length; j++)
                {
                    if (!majorCivilizations[i].HasRelationshipWith(majorCivilizations[j]))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Counts PrepareElection calls that found all living majors in contact. It is compared
        /// with DELAY_AFTER_LAST_CONTACT.
        /// </summary>
        public int timeSinceQuorum = 0;

        //The candidates are the two living major civilizations with the highest approval rating
        public List<MajorCivilization> GetCandidates()
        {
            // With two or fewer living majors this returns null, and NominateCandidates then
            // leaves the earlier candidates in place.
            if (universe.MajorCivilizations.Count(m => m.IsAlive) <= 2) return null;

            var candidates = new List<MajorCivilization>();
            // These locals hide the fields of the same name. The fields change only in
            // NominateCandidates.
            MajorCivilization candidateA = null;
            MajorCivilization candidateB = null;

            // A single pass keeps the two best ratings. For ratings 5, 8, 3, 6 in that order: A
            // becomes 5; 8 beats A, so B becomes 5 and A becomes 8; 3 changes nothing; 6 beats B,
            // so B becomes 6. The result is 8 and 6.
            foreach (var potentialCandidate in universe.MajorCivilizations.Where(m => m.IsAlive))
            {
                if (candidateA == null)
                {
                    candidateA = potentialCandidate;
                    continue;
                }

                // Only a strictly higher rating displaces a candidate, so on a tie the
                // civilization met first in the list keeps its place.
                if (GetApprovalRating(potentialCandidate) > GetApprovalRating(candidateA))
                {
                    candidateB = candidateA;
                    candidateA = potentialCandidate;
                    continue;
                }

                //Implied condition: candidate A was set.
                if (candidateB == null)
                {
                    candidateB = potentialCandidate;
                    continue;
                }
                if (GetApprovalRating(potentialCandidate) >
                    GetApprovalRating(candidateB))
                {
                    candidateB = potentialCandidate;
                }
            }
            candidates.Add(candidateA);
            candidates.Add(candidateB);
            return candidates;
        }

        /// <summary>
        /// Population 250 and approval 10 with the default factors give 10 + 25 = 35. The rating is
        /// recomputed on each comparison.
        /// </summary>
        private float GetApprovalRating(MajorCivilization potentialCandidate)
        {
            var populationApprovalBonus = potentialCandidate.GetTotalPopulation() * POPULATION_INCIDENCE_FACTOR;
            var dispositionApprovalBonus = potentialCandidate.diplomacy.GetTotalApproval() * DISPOSITION_INCIDENCE_FACTOR;
            return dispositionApprovalBonus + populationApprovalBonus;
        }

        /// <summary>
        /// Candidates are left unchanged when GetCandidates returns null, so stale values can
        /// remain.
        /// </summary>
        private void NominateCandidates()
        {
            var candidates = GetCandidates();
            if (candidates == null)
            {
                return;
            }
            this.candidateA = candidates[0];
            this.candidateB = candidates[1];
        }

        /// <summary>
        /// Dictionary.Add throws on a second vote from the same voter, so RunAction checks for
        /// duplicates first. The message is dispatched for every voter. Disposition and pact
        /// effects apply only to major voters.
        /// </summary>
        public void AnnounceVote(Civilization voter, MajorCivilization choice)
        {
            electionResults.Add(voter, new Vote { choice=choice, voteValue=GetMemberVotes(voter) });
            universe.DispatchMessage(new MessageGalacticCouncilVote());

            if (!voter.IsMajorCivilization()) return;

            // These are each candidate's relationship toward the voter. A disposition change here
            // alters how that candidate regards the voter.
            var relA = candidateA.GetRelationshipWith(voter);
            var relB = candidateB.GetRelationshipWith(voter);

            if (relA != null)
            {
                if (choice == null)
                {
                    if (relA.IsAllied)
                    {
                        relA.AffectDisposition(Relationship.DispositionChangeReason.GALACTIC_COUNCIL_ABSTAIN_ALLY);
                    }
                    else
                    {
                        relA.AffectDisposition(Relationship.DispositionChangeReason.GALACTIC_COUNCIL_ABSTAIN);
                    }
                }
                else if (choice.ID == candidateA.ID)
                {
                    if (relA.IsAllied)
                    {
                        relA.AffectDisposition(Relationship.DispositionChangeReason.GALACTIC_COUNCIL_FOR_ALLY);
                    }
                    else
                    {
                        relA.AffectDisposition(Relationship.DispositionChangeReason.GALACTIC_COUNCIL_FOR);
                    }
                }
                else if (choice.ID == candidateB.ID)
                {
                    if (relA.IsAllied)
                    {
                        relA.AffectDisposition(Relationship.DispositionChangeReason.GALACTIC_COUNCIL_AGAINST_ALLY);
                    }
                    else
                    {
                        relA.AffectDisposition(Relationship.DispositionChangeReason.GALACTIC_COUNCIL_AGAINST);
                    }
                }
            }

            if (relB != null)
            {
                if (choice == null)
                {
                    if (relB.IsAllied)
                    {
                        relB.AffectDisposition(Relationship.DispositionChangeReason.GALACTIC_COUNCIL_ABSTAIN_ALLY);
                    }
                    else
                    {
                        relB.AffectDisposition(Relationship.DispositionChangeReason.GALACTIC_COUNCIL_ABSTAIN);
                    }
                }
                else if (choice.ID == candidateA.ID && choice.ID != voter.ID)
                {
                    if (relB.IsAllied)
                    {
                        relB.AffectDisposition(Relationship.DispositionChangeReason.GALACTIC_COUNCIL_AGAINST_ALLY);
                    }
                    else
                    {
                        relB.AffectDisposition(Relationship.DispositionChangeReason.GALACTIC_COUNCIL_AGAINST);
                    }
                }
                else if (choice.ID == candidateB.ID && choice.ID != voter.ID)
                {
                    if (relB.IsAllied)
                    {
                        relB.AffectDisposition(Relationship.DispositionChangeReason.GALACTIC_COUNCIL_FOR_ALLY);
                    }
                    else
                    {
                        relB.AffectDisposition(Relationship.DispositionChangeReason.GALACTIC_COUNCIL_FOR);
                    }
                }
            }

            // A vote pact the voter holds with a candidate is honoured only by voting for that
            // candidate. Honouring it gives VOTE_PACT_HONORED and expires the pact on the voter's
            // side. Voting otherwise breaks the pact on the voter's relationship toward that
            // candidate.
            if (choice != null)
            {
                if (relA != null)
                {
                    var vote = relA.GetActiveDealItems<VotePact>(voter.ID).FirstOrDefault();
                    if (vote != null)
                    {
                        if (choice.ID == candidateA.ID)
                        {
                            relA.AffectDisposition(Relationship.DispositionChangeReason.VOTE_PACT_HONORED);
                            relA.GetInverseRelationship().ExpireDealItem(vote);
                        }
                        else
                        {
                            relA.GetInverseRelationship().BreakOwnerDealItem(typeof(VotePact), relA.target);
                        }
                    }
                }
                if (relB != null)
                {
                    var vote = relB.GetActiveDealItems<VotePact>(voter.ID).FirstOrDefault();
                    if (vote != null)
                    {
                        if (choice.ID == candidateB.ID)
                        {
                            relB.AffectDisposition(Relationship.DispositionChangeReason.VOTE_PACT_HONORED);
                            relB.GetInverseRelationship().ExpireDealItem(vote);
                        }
                        else
                        {
                            relB.GetInverseRelationship().BreakOwnerDealItem(typeof(VotePact), relB.target);
                        }
                    }
                }
            }
            else
            {
                if (relA != null)
                {
                    var vote = relA.GetActiveDealItems<VotePact>(voter.ID).FirstOrDefault();
                    if (vote != null)
                    {
                        relA.GetInverseRelationship().BreakOwnerDealItem(typeof(VotePact), relA.target);
                    }
                }
                if (relB != null)
                {
                    var vote = relB.GetActiveDealItems<VotePact>(voter.ID).FirstOrDefault();
                    if (vote != null)
                    {
                        relB.GetInverseRelationship().BreakOwnerDealItem(typeof(VotePact), relB.target);
                    }
                }
            }

            // After voting, every vote pact the voter made in any relationship (including ones
            // with non-candidates) expires. The loop runs over a copy of the relationships.
            foreach (var relationship in voter.diplomacy.relationships.Values.ToArray())
            {
                var votePact = relationship.GetActiveDealItems<VotePact>(-1)
                                           .FirstOrDefault(m => m.fromID == voter.ID);
                if (votePact != null)
                {
                    relationship.ExpireDealItem(votePact);
                }
            }

        }


        /// <summary>
        /// Returns the winner, or null when no candidate reaches two-thirds or the candidates are
        /// missing or identical. lastVoteDate is set only after those guards pass.
        /// </summary>
        public MajorCivilization ProcessVotes()
        {
            // Null checks
            if (candidateA == null)
            {
                Debug.LogError("Candidate A is null! - aborting vote");
                return null;
            }

            if (candidateB == null)
            {
                Debug.LogError("Candidate B is null! - aborting vote");
                return null;
            }

            if (candidateA == candidateB)
            {
                Debug.LogError(string.Format("Candidate A ({0}) is Candidate B ({1})! - aborting vote",
                    candidateA.Name, candidateB.Name));
                return null;
            }

            lastVoteDate = universe.turn;

            var voteCounts = new Dictionary<MajorCivilization, int> { { candidateA, 0 }, { candidateB, 0 } };

            int totalVotes = 0;
            // Count votes
            foreach (var civ in councilMembers)
            {
                totalVotes += GetMemberVotes(civ);
            }

            // Only votes for the two current candidates are counted. Each adds the weight recorded
            // when it was cast.
            foreach (var vote in electionResults.Values)
            {
                if (vote.choice != null && voteCounts.ContainsKey(vote.choice))
                {
                    voteCounts[vote.choice] += vote.voteValue;
                }
            }

            lastElection = new LastElection
            {
                ranking = new List<MajorCivilization>(),
            };
            lastElection.ranking.AddRange(universe.MajorCivilizations);
            // Living before dead, the two candidates before everyone else (the one with more votes
            // first), then the rest by total score, highest first. List.Sort is not stable, so the
            // order of entries that compare equal is not fixed.
            lastElection.ranking.Sort((A, B) =>
            {
                if (!A.IsAlive && !B.IsAlive)
                {
                    return 0;
                }
                if (!B.IsAlive)
                {
                    return -1;
                }
                if (!A.IsAlive)
                {
                    return 1;
                }

                // 1 - Between the two candidates, the one with more votes ranks higher
                if ((A == candidateA || A == candidateB) && (B == candidateA || B == candidateB))
                {
                    if (voteCounts[A] > voteCounts[B])
                    {
                        return -1;
                    }
                    if (voteCounts[A] < voteCounts[B])
                    {
                        return 1;
                    }
                    return 0;
                }
                // 2 - Candidates rank above everyone else
                if (A == candidateA || A == candidateB)
                {
                    return -1;
                }
                if (B == candidateA || B == candidateB)
                {
                    return 1;
                }
                // 3 - Score
                if (A.GetScore().GetTotalScore() > B.GetScore().GetTotalScore())
                {
                    return -1;
                }
                if (A.GetScore().GetTotalScore() < B.GetScore().GetTotalScore())
                {
                    return 1;
                }

                // 4 - Arbitrary
                return 0;
            });

            // Sort the candidates by votes so that they are correctly organized
            if (voteCounts[candidateA] > voteCounts[candidateB])
            {
                this.lastElection.firstVotes = voteCounts[candidateA];
                this.lastElection.secondVotes = voteCounts[candidateB];
            }
            else
            {
                this.lastElection.firstVotes = voteCounts[candidateB];
                this.lastElection.secondVotes = voteCounts[candidateA];
            }

            // The threshold is computed from the current members' populations, which can differ
            // from the weights recorded at voting time. Candidate A is tested first, so A wins if
            // both reach the threshold.
            int testValue = VotesNeededToWin();
            if (voteCounts[candidateA] >= testValue)
            {
                return candidateA;
            }
            if (voteCounts[candidateB] >= testValue)
            {
                return candidateB;
            }

            return null;
        }

        /// <summary>
        /// Population is cut to an integer, so 12.7 becomes 12 votes. Independent civilizations add
        /// a fixed base number of votes.
        /// </summary>
        public int GetMemberVotes(Civilization civ)
        {
            if (civ is IndependentCivilization)
            {
                return (int)civ.GetTotalPopulation() + IndependentCivilization.GALACTIC_COUNCIL_BASE_VOTES;
            }
            return (int)civ.GetTotalPopulation();
        }
        public int TotalVotes()
        {
            int voteCount = 0;
            foreach (var civ in councilMembers)
            {
                voteCount += GetMemberVotes(civ);
            }
            return voteCount;
        }
        /// <summary>
        /// Integer division rounds down: 100 total votes need 66, and 101 need 67 (202 / 3).
        /// </summary>
        public int VotesNeededToWin()
        {
            return TotalVotes() * 2 / 3;
        }

        /// <summary>
        /// A null action is ignored. Action types other than the two below do nothing.
        /// </summary>
        public void RunAction(GameAction action)
        {
            if (action == null) return;

            if (action is ActionCouncilStartElection)
            {
                // Records only the first election start, and IsGalacticCouncilOperational uses it.
                if (turnFounded < 0)
                {
                    turnFounded = universe.turn;
                }
                // Nominating again here refreshes the candidates to the current ratings before
                // anyone votes.
                NominateCandidates();
                // Ask the members for their votes in random order
                var params_ = councilMembers.ToList();
                // The shuffle uses the universe's random source for this council's ID, not
                // System.Random.
                params_.ShuffleWithGameRandom(universe.GetRandom(ID));
                foreach (var civ in params_)
                {
                    civ.RequestVote();
                }
            }
            else if (action is ActionCouncilVote)
            {
                var act = action as ActionCouncilVote;

                var voting_civ = universe.GetObject(act.voterID) as Civilization;
                // Each member votes only once
                if (electionResults.ContainsKey(voting_civ)) return;

                // A choiceID of -1 means an abstention and becomes a null choice.
                var chosen_civ = act.choiceID != -1 ? universe.GetObject(act.choiceID) as MajorCivilization : null;
                AnnounceVote(voting_civ, chosen_civ);

                // Once every current member has voted, the result is processed and announced even
                // with no winner. Only a winner triggers a diplomatic victory.
                if (electionResults.Count >= councilMembers.Count)
                {
                    var winner = ProcessVotes();
                    universe.DispatchMessage(new MessageCouncilElectionResult(winner));
                    if (winner != null)
                    {
                        universe.OnVictoryAchieved(winner, Universe.VictoryType.Diplomatic);
                    }
                    if (universe.IsServer)
                    {
                        Server.Get().SetState(ServerState.PostTurnComplete);
                    }
                }
            }
        }

        /// <summary>
        /// Emptying electionResults is needed before the next election, because RunAction ignores
        /// voters who are already recorded. lastElection, lastVoteDate and turnFounded are kept.
        /// </summary>
        public void ClearElection()
        {
            electionResults.Clear();
            candidateA = null;
            candidateB = null;
        }

        /// <summary>
        /// Copies recognised keys into the static tuning fields. Each value is parsed from its
        /// text, so a malformed number makes Int32.Parse throw. Unknown keys are logged and
        /// skipped.
        /// </summary>
        public static void DeSerializeGlobalMapping(Mapping source)
        {
            if (source == null)
            {
                Debug.LogError("Unable to deserialize null mapping");
                return;
            }

            foreach (var entry in source.Entries)
            {
                switch (((Scalar)entry.Key).Text)
                {
                    case "ELECTION_FREQUENCY":
                        ELECTION_FREQUENCY = Int32.Parse(entry.Value.ToString());
                        break;
                    case "POPULATION_INCIDENCE_FACTOR":
                        POPULATION_INCIDENCE_FACTOR = Utils.ParseFloat(entry.Value.ToString());
                        break;
                    case "DISPOSITION_INCIDENCE_FACTOR":
                        DISPOSITION_INCIDENCE_FACTOR = Utils.ParseFloat(entry.Value.ToString());
                        break;
                    case "EARLIEST_ALLOWED_COUNCIL":
                        EARLIEST_ALLOWED_COUNCIL = Int32.Parse(entry.Value.ToString());
                        break;
                    case "DELAY_AFTER_LAST_CONTACT":
                        DELAY_AFTER_LAST_CONTACT = Int32.Parse(entry.Value.ToString());
                        break;
                    case "FORCE_FORMATION_TURN":
                        FORCE_FORMATION_TURN = Int32.Parse(entry.Value.ToString());
                        break;

                    default: Debug.LogWarning("Unknown global property " + ((Scalar)entry.Key).Text + " in " + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.FullName); break;
                }
            }
        }

        /// <summary>
        /// Shrinking the member list lowers both the number of votes RunAction waits for and the
        /// total behind VotesNeededToWin.
        /// </summary>
        internal void OnCivilizationDestroyed(Civilization civilization)
        {
            councilMembers.Remove(civilization);
        }
    }
}
