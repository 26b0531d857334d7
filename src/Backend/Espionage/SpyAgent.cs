/*
 * Models one espionage agent owned by a major civilization: its level and experience, its travel
 * between empires and colonies, its infiltration flags and the Mission it currently works on.
 * Orders arrive through RunAction, which either attaches a mission where the agent stands or sends
 * it away through the two MoveTo overloads. OnTurn counts travel down, calls OnTargetReached on
 * arrival, awards experience, raises the level and recalls the agent when IsValidTarget fails. The
 * agent detaches itself from its Mission with RemoveAgent when it moves, sleeps, dies or is
 * deleted. The static balance values are shared by every agent and are loaded from a YAML mapping
 * by DeSerializeGlobalMapping.
 */
using System.Collections.Generic;
using System.Linq;
using Backend;
using Backend.Core;
using Backend.Galaxy;
using Backend.Settlements;
using Backend.Civilizations;

using UnityEngine;

using QiHe.Yaml.Grammar;

namespace Backend.Espionage
{
    /// <summary>
    /// Class representing a spy agent who do stuff while in the shadows.
    /// </summary>
    [GameDataAttribute]
    public class SpyAgent : ObjectBase, IActionHandler
    {
        #region BalanceVariables

        /// <summary>
        /// The table holds 26 localization keys. The constructor picks one by agentIndex modulo the
        /// array length, so index 27 gives the second key. The Name property appends the
        /// hexadecimal ID, so agents that share a key still show different names.
        /// </summary>
        public static string[] AGENT_NAMES = new string[]
        {
            "SPY_NAME_ALPHA",
            "SPY_NAME_BRAVO",
            "SPY_NAME_CHARLIE",
            "SPY_NAME_DELTA",
            "SPY_NAME_ECHO",
            "SPY_NAME_FOXTROT",
            "SPY_NAME_GOLF",
            "SPY_NAME_HOTEL",
            "SPY_NAME_INDIA",
            "SPY_NAME_JULIET",
            "SPY_NAME_KILO",
            "SPY_NAME_LIMA",
            "SPY_NAME_MIKE",
            "SPY_NAME_NOVEMBER",
            "SPY_NAME_OSCAR",
            "SPY_NAME_PAPA",
            "SPY_NAME_QUEBEC",
            "SPY_NAME_ROMEO",
            "SPY_NAME_SIERRA",
            "SPY_NAME_TANGO",
            "SPY_NAME_UNIFORM",
            "SPY_NAME_VICTOR",
            "SPY_NAME_WHISKEY",
            "SPY_NAME_X-RAY",
            "SPY_NAME_YANKEE",
            "SPY_NAME_ZULU"
        };

        /// <summary>
        /// The base speed of an agent during travel.
        /// </summary>
        public static float SPY_TRAVELLING_SPEED = 1.0f;

        /// <summary>
        /// The highest level attainable by a spy agent.
        /// </summary>
        public static int SPY_LEVEL_LIMIT = 1;

        /// <summary>
        /// Base value for leveling up. The arithmetic progression has this as its
        /// first element, and EXPERIENCE_FACTOR times the CURRENT level as the last.
        /// </summary>
        public static int BASE_LEVELING_EXPERIENCE = 1;

        /// <summary>
        /// Factor used in leveling up. This is the value by which we
        /// increment the arithmetic progression. It is multiplied by the
        /// CURRENT level to form the difference.
        /// </summary>
        public static float EXPERIENCE_FACTOR = 1f;

        /// <summary>
        /// Base value for maintenance cost.
        /// </summary>
        public static int BASE_MAINTENANCE_COST = 0;

        /// <summary>
        /// Factor used in leveling up. This is the value by which we
        /// increment the maintenance cost when the agent level goes up.
        /// </summary>
        public static float MAINTENANCE_FACTOR = 1f;

        #endregion

        #region Properties

        /// <summary>
        /// The character name for this agent.
        /// </summary>
        public string Name { get { return Localization.Get().GetText(name) + "-" + ((uint)this.ID).ToString("x"); } }

        /// <summary>
        /// The portrait of this character.
        /// </summary>
        public string PortraitKey { get { return portraitKey; } }

        /// <summary>
        /// The alegiance of this agent.
        /// </summary>
        public MajorCivilization Alegiance { get { return alegiance; } }

        /// <summary>
        /// Current level of the agent.
        /// </summary>
        public int AgentLevel { get { return agentLevel; } }

        /// <summary>
        /// Current accumulated experience of the agent.
        /// </summary>
        public int AgentExperience { get { return agentExperience; } }

        /// <summary>
        /// If this agent is currently a prisoner of war.
        /// </summary>
        public bool IsCaptive { get { return isCaptive; } }

        /// <summary>
        /// If this agent is currently in transit.
        /// </summary>
        public bool InTransit { get { return inTransit; } }

        /// <summary>
        /// Turns remaining for arrival.
        /// </summary>
        public int TravelETA { get { return travelETA; } }

        /// <summary>
        /// What turn the agent was sent to it's destination.
        /// </summary>
        public int TurnOfDeparture { get { return turnOfDeparture; } }

        /// <summary>
        /// The level up threshold for this agent.
        /// </summary>
        public int NextLvlExperience { get { return agentLevel < SPY_LEVEL_LIMIT ? (int)System.Math.Ceiling(BASE_LEVELING_EXPERIENCE + (agentLevel + 1) * EXPERIENCE_FACTOR) : -1; } }

        /// <summary>
        /// The progress for leveling up.
        /// </summary>
        public float LvlProgress { get { return agentExperience / (float)NextLvlExperience; } }

        /// <summary> If the agent is currently conducting a mission. </summary>
        public bool HasActiveMission { get { return currentAssignment != null && 
                (currentAssignment.MissionType != null) && 
                !currentAssignment.MissionType.Effects.Contains(MissionEffect.Hide); } }

        /// <summary>
        /// If this agent may receive orders from the spymaster.
        /// </summary>
        public bool AwaitsOrders { get { return !isCaptive && !inTransit && !HasActiveMission; } }

        /// <summary> If the agent is currently sleeping. </summary>
        public bool IsSleeping { get { return currentAssignment != null &&
                (currentAssignment.MissionType != null) &&
                currentAssignment.MissionType.Effects.Contains(MissionEffect.Hide); } }

        /// <summary> If the agent is currently sleeping or idle. </summary>
        public bool IsIdleOrSleeping { get { return (isSleeping || !HasActiveMission) && !isCaptive && !inTransit; } }

        /// <summary> If the agent is a new one, this unit was recruited/trained in the current turn. </summary>
        public bool IsNewAgent { get { return turnOfBirth == universe.turn; } }

        /// <summary> If the agent will receive infiltration bonus on his missions. </summary>
        public bool IsInfiltrated { get {
                // Each infiltration flag counts only while its matching target is set.
                // MoveTo(CelestialBody) clears the empire target but leaves empireInfiltrated
                // untouched, so for an agent sent to a colony only the colony flag can make this
                // true. The displayed name uses the ID cast to uint, so ID 255 shows as "ff" and
                // ID -1 as "ffffffff".
                return (currentColonyTarget != null && colonyInfiltrated) ||
                (currentEmpireTarget != null && empireInfiltrated);
            } }

        /// <summary> If the agent has infiltration on the empire he's targeting. </summary>
        public bool IsEmpireInfiltrated { get { return currentEmpireTarget != null && empireInfiltrated; } }

        /// <summary> If the agent has infiltration on the colony he's currently at. </summary>
        public bool IsColonyInfiltrated { get { return currentColonyTarget != null && colonyInfiltrated; } }

        /// <summary>
        /// The location is where the agent currently is. OnTargetReached copies the colony target
        /// into it, and MoveTo sets it to null when the agent leaves for an empire.
        /// </summary>
        public CelestialBody CurrentColonyLocation { get { return currentColonyLocation; } }
        /// <summary>
        /// The target is where the agent is headed, or where it works once it has arrived. Query
        /// methods such as GetLocationID and GetLocationOwner read the target before the location.
        /// </summary>
        public CelestialBody CurrentColonyTarget { get { return currentColonyTarget; } }

        /// <summary>
        /// The setter assigns the mission directly and does not call RemoveAgent on the previous
        /// mission, unlike MoveTo, SleepAgent and Delete.
        /// </summary>
        public Mission CurrentAssignment { get { return currentAssignment; } set { currentAssignment = value; } }

        #endregion

        #region Attributes

        /// <summary>
        /// Holds a localization key taken from AGENT_NAMES. The Name property turns it into the
        /// shown text.
        /// </summary>
        private string name = string.Empty;
        private string portraitKey = string.Empty;
        /// <summary>
        /// Stays at -1 until the full constructor sets it to the turn of recruitment. IsNewAgent
        /// compares it with universe.turn.
        /// </summary>
        private int turnOfBirth = -1;
        private MajorCivilization alegiance;
        /// <summary>
        /// Starts at 1 only by default, because the full constructor replaces it with the
        /// civilization's starting spy level. OnTurn raises it by at most one per turn, and
        /// OnCyberLinkAcquired can raise it further.
        /// </summary>
        private int agentLevel = 1;
        private int agentExperience;
        /// <summary>
        /// Holds -1 when the agent is not travelling. MoveTo stamps the current turn here, and
        /// GetStateProgress uses it to work out the elapsed part of a trip.
        /// </summary>
        private int turnOfDeparture = -1;
        /// <summary>
        /// Only the SleepAgent action sets this flag. MoveTo, Retreat and both mission-assignment
        /// paths clear it. GetAgentState reads the field itself, not the IsSleeping property.
        /// </summary>
        private bool isSleeping;
        /// <summary>
        /// Set by OnAgentCaptured and cleared only by Retreat. While it is set, CanReceiveOrders is
        /// false and OnTurn awards no experience.
        /// </summary>
        private bool isCaptive;
        private bool inTransit;
        /// <summary>
        /// Holds the turns left before arrival. OnTurn decrements it while inTransit is set, and it
        /// is read again for progress and ETA values.
        /// </summary>
        private int travelETA;

        private CelestialBody currentColonyLocation;
        private CelestialBody currentColonyTarget;
        /// <summary>
        /// Set by OnMissionSuccessfull when a colony-level infiltration mission succeeds. Travel to
        /// a new colony clears it, and every empire move clears it.
        /// </summary>
        private bool colonyInfiltrated = false;

        private MajorCivilization currentEmpireLocation;
        private MajorCivilization currentEmpireTarget;
        /// <summary>
        /// Set by OnMissionSuccessfull for empire-level infiltration. An empire move keeps it only
        /// when the agent heads back to the empire it is already in.
        /// </summary>
        private bool empireInfiltrated = false;

        /// <summary>
        /// The mission this agent works on, or null when it is unassigned, sleeping or travelling
        /// without one.
        /// </summary>
        private Mission currentAssignment;

        #endregion

        #region DataBaseFields

        //Stores a table with the default values on each field to save space on the database
        private static Dictionary<string, int> dbf;
#pragma warning restore 0414

        #endregion

        #region ConstructorsAndDeconstructors

        /// <summary>
        /// Leaves every field at its initializer value. No universe or allegiance is set.
        /// </summary>
        public SpyAgent() {}

        public SpyAgent(MajorCivilization alegiance, int agentIndex): base(alegiance.universe)
        {
            this.alegiance = alegiance;
            // Setting the empire location before AssignToEmpire makes MoveTo treat the home empire
            // as already reached. inTransit then comes out false and OnTargetReached runs at once
            // instead of starting a trip.
            currentEmpireLocation = alegiance;
            // The modulo wraps the index, so agents past the last key reuse names from the start
            // of the table.
            name = AGENT_NAMES[agentIndex % AGENT_NAMES.Length];
            // Portraits cycle through 15 files: agentIndex 17 gives 17 % 15 + 1 = 3, so the key is
            // "3.png".
            portraitKey = (agentIndex % 15 + 1) + ".png";
            turnOfBirth = alegiance.universe.turn;
            agentLevel = alegiance.GetStartingSpyLevel();
            // With the home empire as both location and target, OnTargetReached creates a Mission
            // on the home empire as soon as the empire passes IsValidTarget. The next line relies
            // on that mission existing.
            AssignToEmpire(alegiance);
            // Forces the new agent onto counter-espionage at home, whatever type OnTargetReached
            // chose.
            currentAssignment.SetMissionType(SerializedData<MissionType>.Get("counter_espionage"));
            Client.UCPDebugLog(alegiance.Name + " has a new trained agent.", "Espionage");
        }

        public override void Delete()
        {
            // Detaches the agent from its mission before the base deletion, so the mission does
            // not keep a deleted agent.
            if(currentAssignment != null)
            {
                currentAssignment.RemoveAgent(this);
            }

            base.Delete();
        }

        #endregion

        #region PropertyFunctions

        public void OnAgentCaptured()
        {
            // Only the flag changes here. The mission and location stay as they are until Retreat
            // clears the flag and sends the agent home.
            isCaptive = true;
        }

        internal override void OnTurn()
        {
            // The steps run in a fixed order: travel, then experience, then level, then validity.
            // An agent that arrives this turn is no longer in transit when experience is awarded,
            // so it can earn its mission reward in the same turn.
            base.OnTurn();
            if(inTransit)
            {
                // Arrival fires only on the exact step from 1 to 0. A trip set up with travelETA 3
                // arrives on the third OnTurn.
                travelETA--;
                if(travelETA == 0)
                {
                    OnTargetReached();
                }
            }

            // Experience is earned only by an agent that is at rest, free and holding a mission
            // with a type. Sleeping agents have their mission removed, so they earn nothing.
            if (!inTransit && !isCaptive && currentAssignment != null && currentAssignment.MissionType != null)
            {
                float experienceModifier = alegiance.GetSpyExperienceModifier();
                // The product is cast to int, which truncates toward zero: a reward of 3 with
                // modifier 1.5 gives 4.5, so 4 is added.
                agentExperience += (int)(currentAssignment.MissionType.ExperienceReward * experienceModifier);
            }

            if(agentLevel < SPY_LEVEL_LIMIT)
            {
                // NextLvlExperience uses the next level: with base 1, factor 1 and level 1 the
                // threshold is ceil(1 + 2 * 1) = 3. At or above SPY_LEVEL_LIMIT it returns -1,
                // which the guard above keeps out of this block.
                int NextLvl = NextLvlExperience;
                if (agentExperience >= NextLvl)
                {
                    // Surplus experience carries over, and at most one level is gained per turn.
                    // With 5 experience against a threshold of 3, the agent reaches level 2 with 2
                    // experience left.
                    agentExperience -= NextLvl;
                    agentLevel++;
                }
            }

            // Validity is checked only when the agent is not travelling. An agent with neither
            // target set also fails IsValidTarget and is recalled here.
            if(!inTransit && !IsValidTarget())
            {
                Recall();
            }
        }

        private void OnTargetReached()
        {
            // The agent arrives: the transit flag is cleared and the departure stamp is reset.
            inTransit = false;
            currentColonyLocation = currentColonyTarget;
            // When the agent arrives at a colony, the empire location keeps its old value. When
            // there is no colony location, as on an empire trip, it becomes the target empire.
            currentEmpireLocation = currentColonyLocation != null ? currentEmpireLocation : currentEmpireTarget;
            turnOfDeparture = -1;

            // The target is checked again on arrival, because it can have changed owner, revolted
            // or died during the trip. On failure the agent is sent home instead of starting a
            // mission.
            if(!IsValidTarget())
            {
                Recall();
            }
            else
            {
                if(currentColonyTarget != null)
                {
                    // An agent that travelled to a colony had colonyInfiltrated cleared in MoveTo,
                    // so an agent reaching a colony this way is given infiltrate_colony first.
                    if(!colonyInfiltrated)
                    {
                        if(currentAssignment == null)
                        {
                            // The mission targets the allegiance's known data for the colony, not
                            // the colony object itself.
                            currentAssignment = new Mission(Alegiance.GetKnownColony(currentColonyLocation),this);
                            
                        }
                        currentAssignment.SetMissionType(SerializedData<MissionType>.Get("infiltrate_colony"));
                    }

                    // Tells listeners that the spies on this planet changed. The colony branch
                    // assumes the location is a Planet.
                    universe.DispatchMessage(new MessageOnPlanetSpiesChanged(currentColonyLocation as Planet, Alegiance));

                    // IsValidTarget has just confirmed that the settlement is a Colony, so this
                    // cast gives a non-null value.
                    Colony colony = currentColonyLocation.Settlement as Colony;

                    if(currentAssignment != null)
                    {
                        colony.OnMissionBegun(currentAssignment);
                    }
                    // Reports the arrival to the owning civilization with the planet the agent
                    // reached.
                    Alegiance.OnAgentArrived(this, currentColonyLocation as Planet);
                }
                else if(currentEmpireTarget != null)
                {
                    if(currentAssignment == null)
                    {
                        // The mission is created before its type is chosen, so the type can be set
                        // on it in the next step.
                        currentAssignment = new Mission(currentEmpireLocation, this);
                    }
                    if(!empireInfiltrated)
                    {
                        // An agent arriving in its own empire defaults to counter_espionage. In a
                        // foreign empire it defaults to basic_intelligence. An already infiltrated
                        // agent keeps the mission type as it stands.
                        if(currentEmpireLocation == Alegiance)
                        {
                            currentAssignment.SetMissionType(SerializedData<MissionType>.Get("counter_espionage"));
                        }
                        else
                        {
                            currentAssignment.SetMissionType(SerializedData<MissionType>.Get("basic_intelligence"));
                        }                        
                    }
                    else if(currentAssignment == null)
                    {
                        currentAssignment = new Mission(currentEmpireLocation, this); 
                    }
                    // The target empire is told that the mission has begun, whether or not the
                    // type was changed above.
                    currentEmpireTarget.OnMissionBegun(currentAssignment);
                }
            }
        }

        /// <summary>
        /// Builds the order menu for this agent. Only the one empire whose ID matches
        /// GetInfiltratedEmpireID unlocks its full list. For example, with empire 7 infiltrated and
        /// three eligible colonies, one of them infiltrated, the list holds empire 7's
        /// non-infiltration empire missions, the colony missions for that one colony,
        /// infiltrate_colony for the other two, and basic_intelligence for every other eligible
        /// empire.
        /// </summary>
        public AvailableAssignment[] GetAvailableAssignments()
        {
            List<AvailableAssignment> options = new List<AvailableAssignment>();
            MissionType[] missions = SerializedData<MissionType>.ToArray();
            MissionType basicIntel = SerializedData<MissionType>.Get("basic_intelligence");
            MissionType infiltrateColony = SerializedData<MissionType>.Get("infiltrate_colony");
            // For each empire we have relations with, we add a basic espionage mission to
            // the list of options for basic intel / counter espionage and all colonies of that
            // empire for which we're not infiltrated
            IEnumerable<MajorCivilization> eligibleEmpires = Alegiance.GetEspionageEligibleEmpires();
            foreach(MajorCivilization empire in eligibleEmpires)
            {
                // Comparing IDs means no empire matches when the agent holds no infiltration,
                // since the method then returns -1.
                if(GetInfiltratedEmpireID() == empire.ID)
                {
                    foreach(MissionType mission in missions)
                    {
                        // Only empire-level types that give no infiltration are offered, because
                        // the agent already has it.
                        if(!mission.ProvidesInfiltration && mission.LocationType == MissionLocationType.Empire)
                        {
                            // Found a mission which we can do without infiltrating the empire first
                            options.Add(new AvailableAssignment(empire.ID, mission));
                        }
                    }
                    IEnumerable<KnownColonyData> eligibleColonies = Alegiance.GetEspionageEligibleColonies(empire);
                    foreach(KnownColonyData colony in eligibleColonies)
                    {
                        // Colony-level missions open up only for the single colony the agent is
                        // infiltrated in.
                        if(GetInfiltratedColonyID() == colony.ColonizedPlanet.ID)
                        {
                            foreach(MissionType mission in missions)
                            {
                                if(!mission.ProvidesInfiltration && mission.LocationType == MissionLocationType.Colony)
                                {
                                    options.Add(new AvailableAssignment(colony.ColonizedPlanet.ID, mission));
                                }
                            }
                        }
                        else
                        {
                            // Each other eligible colony of the infiltrated empire is offered only
                            // as an infiltration target.
                            options.Add(new AvailableAssignment(colony.ColonizedPlanet.ID, infiltrateColony));
                        }
                    }
                }
                else
                {
                    // Uninfiltrated empires offer basic_intelligence only.
                    options.Add(new AvailableAssignment(empire.ID, basicIntel));
                }
            }
            // The list is copied to an array, so callers get a fixed snapshot of the options.
            return options.ToArray();
        }

        private void Recall()
        {
            // The known planet data is refreshed before retreating, while currentColonyLocation
            // still points at the place being left. Retreat moves the agent away and clears that
            // location.
            var localPlanetData = Alegiance.GetKnownPlanetData(currentColonyLocation as Planet);
            if(localPlanetData != null)
            {
                localPlanetData.Refresh(); //Ensure agent data was reset and kill stalet game objects
                // Rebuilds the settlement view of the planet with the flag set to true.
                localPlanetData.RefreshSettlement(currentColonyLocation.Settlement, true);
            }
            // Clears capture and sleep, then sends the agent to its home empire.
            Retreat();
        }

        public bool IsValidTarget()
        {
            // The colony checks run in order, and each failure makes the target invalid.
            if(currentColonyTarget != null)
            {
                Colony colony = currentColonyTarget.Settlement as Colony;

                // The planet no longer holds a Colony, for example when the settlement is of
                // another kind or has gone.
                if(colony == null)
                {
                    return false;
                }

                KnownColonyData colonyData = Alegiance.GetKnownColony(currentColonyTarget);

                if(colonyData == null)
                {
                    return false;
                }

                // The known data must refer to the same Colony instance that is now on the planet.
                // Otherwise the agent's knowledge describes a different settlement.
                if(colonyData.ColonyBase != colony)
                {
                    return false;
                }

                // The owner the civilization knows about must still own the colony.
                if(colonyData.Owner != colony.Owner)
                {
                    return false;
                }

                // A colony that is revolting is invalid. So is a mission whose target's owner
                // differs from the colony's owner, or whose colony owner is dead.
                return !(colony.IsInRevolt || (currentAssignment != null && (colony.Owner != currentAssignment.target.Owner || 
                        !colony.Owner.IsAlive)));
            }
            else if(currentEmpireTarget != null)
            {
                // An empire target stays valid while it is alive and the allegiance has relations
                // with it. The agent's own empire is always accepted while it is alive.
                return currentEmpireTarget.IsAlive && (Alegiance.HasRelationshipWith(currentEmpireTarget) || currentEmpireTarget == Alegiance);
            }

            // An agent with neither a colony target nor an empire target is invalid, which makes
            // OnTurn send it home.
            return false;
        }

        /// <summary>
        /// The planet is chosen in this order: the spy center colony, then the capital, then the
        /// main colony. The result does not depend on which one is chosen, because GetETAToTarget
        /// uses only travelETA and SPY_TRAVELLING_SPEED.
        /// </summary>
        public int GetRetreatETA()
        {
            Colony safeColony = Alegiance.GetSpyCenterLocation();
            if(safeColony != null)
            {
                return GetETAToTarget(Alegiance.GetKnownPlanetData(safeColony.ColonizedPlanet));
            }
            else if(Alegiance.CapitalColony != null)
            {
                return GetETAToTarget(Alegiance.GetKnownPlanetData(Alegiance.CapitalColony.ColonizedPlanet));
            }
            else
            {
                return GetETAToTarget(Alegiance.GetKnownPlanetData(Alegiance.GetMainColony().ColonizedPlanet));
            }
        }

        /// <summary>
        /// The known data is refreshed first, then the planet's spy listeners are notified. Nothing
        /// is sent when the agent is not at a colony.
        /// </summary>
        public void RefreshLocalData()
        {
            KnownPlanetData localData = Alegiance.GetKnownPlanetData(currentColonyLocation as Planet);
            if(localData != null)
            {
                localData.Refresh();
            }
            if(currentColonyLocation != null)
            {
                universe.DispatchMessage(new MessageOnPlanetSpiesChanged(currentColonyLocation as Planet, Alegiance));
            }
        }

        public void Retreat()
        {
            // Both flags are cleared before the move, so the agent leaves free and awake.
            isSleeping = false;
            isCaptive = false;
            // GetRetreatTarget returns a MajorCivilization, so this calls the empire overload of
            // MoveTo. A retreating agent always heads for its home empire as a whole, never for a
            // specific planet.
            MoveTo(GetRetreatTarget());
        }

        public MajorCivilization GetRetreatTarget()
        {
            return Alegiance;
        }

        public bool CanReceiveOrders()
        {
            // Besides being free and at rest, the agent must not have been deleted.
            return !inTransit && !isCaptive && !IsDeleted();
        }

        public bool CanRetreat()
        {
            // Retreat is offered only when the agent is away from home, judged by the owner of its
            // target or location.
            return CanReceiveOrders() && (GetLocationOwner() != GetRetreatTarget());
        }

        public bool CanSleep()
        {
            // Sleep is offered only at a colony whose settlement belongs to the agent's own
            // empire. The SleepAgent action checks less: it also accepts an agent with no colony
            // location.
            return CanReceiveOrders() && !isSleeping && currentColonyLocation.GetSettlement() != null && (currentColonyLocation.GetSettlement().Owner == Alegiance);
        }

        /// <summary>
        /// Gets the ETA from agents' current location (either in transit or final)
        /// to the given target.
        /// </summary>
        /// <param name="targetPlanet">The destination.</param>
        /// <returns>Remaining time for arrival.</returns>
        public int GetETAToTarget(KnownPlanetData targetPlanet)
        {
            // The time is the remaining trip plus one hop rounded up: speed 1.0 with travelETA 0
            // gives 1, speed 2.5 gives 3, and travelETA 2 with speed 1.0 gives 3.
            return travelETA + (int)System.Math.Ceiling(SPY_TRAVELLING_SPEED);
        }

        public int GetETAToTarget(MajorCivilization targetEmpire)
        {
            // Uses the same formula as the planet overload, so an empire trip takes as long as a
            // planet trip.
            return travelETA + (int)System.Math.Ceiling(SPY_TRAVELLING_SPEED);
        }

        /// <summary>
        /// Returns the mainteinance cost of the current agent.
        /// </summary>
        /// <returns>Latinum/turn spent depending on agent level.</returns>
        public float GetMaintenanceCost()
        {
            // Level 1 costs only the base. With base 2, factor 0.5 and level 3 the cost is 2 + 2 *
            // 0.5 = 3.
            return BASE_MAINTENANCE_COST + (agentLevel - 1) * MAINTENANCE_FACTOR;
        }

        public static float GetFutureAgentUpkeep(MajorCivilization agency)
        {
            // Estimates the upkeep from the starting level times the factor, without subtracting
            // 1. For example, base 0, factor 1 and starting level 2 give 2.
            return BASE_MAINTENANCE_COST + agency.GetStartingSpyLevel() * MAINTENANCE_FACTOR;
        }

        #endregion

        #region PrivateFunctions

        private void MoveTo(CelestialBody target)
        {
            currentColonyTarget = target;
            // No trip is needed when the target colony equals the current one. The move then
            // completes immediately through OnTargetReached.
            inTransit = currentColonyTarget != currentColonyLocation;
            // Clearing the empire target makes the colony the only destination, so queries that
            // read targets first now report the colony.
            currentEmpireTarget = null;

            if(currentAssignment != null)
            {
                // The old mission is dropped before travelling, so the agent never works on a
                // mission while in transit.
                currentAssignment.RemoveAgent(this);
                currentAssignment = null;
            }
            
            if(inTransit)
            {
                // The trip length comes from GetETAToTarget, and any remaining travelETA is added
                // to it.
                travelETA = GetETAToTarget(Alegiance.GetKnownPlanetData(target as Planet));
                turnOfDeparture = universe.turn;
                // Moving to another colony drops colony infiltration, so infiltrate_colony is
                // required again on arrival.
                colonyInfiltrated = false;
            }
            else
            {
                OnTargetReached();
            }

            // Sleep is cleared after the arrival handling, so even an immediate arrival leaves the
            // agent awake.
            isSleeping = false;
            // The espionage view is refreshed only on a client, and only for the local player's
            // own agents.
            if(!universe.IsServer && Alegiance == Client.GetLocalPlayerCivilization())
            {
                universe.DispatchMessage(new MessageRefreshEspionage(ID));
            }
        }

        private void MoveTo(MajorCivilization targetEmpire)
        {
            currentEmpireTarget = targetEmpire;
            // Leaving a colony always counts as a trip, even inside the target empire. This test
            // runs before the colony fields are cleared below, so it still sees the old location.
            inTransit = currentEmpireTarget != currentEmpireLocation || currentColonyLocation != null;
            currentColonyTarget = null;
            // The colony location is cleared at departure, not at arrival, so during the trip the
            // agent reports the target empire as its location.
            currentColonyLocation = null;

            if(currentAssignment != null)
            {
                currentAssignment.RemoveAgent(this);
                currentAssignment = null;
            }

            if(inTransit)
            {
                // Infiltration survives only when the target is the empire the agent is already
                // in. For example, an agent at a colony in empire 7 that is sent to empire 7 keeps
                // its infiltration.
                empireInfiltrated = empireInfiltrated && targetEmpire.ID == currentEmpireLocation.ID;
                if(currentEmpireLocation != targetEmpire)
                {
                    // Heading to another empire leaves the agent in no empire until
                    // OnTargetReached sets the location again.
                    currentEmpireLocation = null;
                }
                
                
                travelETA = GetETAToTarget(targetEmpire);
                turnOfDeparture = universe.turn;
            }
            else
            {
                OnTargetReached();
            }

            isSleeping = false;
            // Every empire move drops colony infiltration, whether or not the agent travels.
            colonyInfiltrated = false;
            if(!universe.IsServer && Alegiance == Client.GetLocalPlayerCivilization())
            {
                universe.DispatchMessage(new MessageRefreshEspionage(ID));
            }
        }

        #endregion

        #region actionHandling

        /// <summary>
        /// Dispatches player orders. Each order first requires CanReceiveOrders, then logs an error
        /// and returns when the agent cannot take it.
        /// </summary>
        public void RunAction(GameAction action)
        {
            switch(action.actionType)
            {
                case ActionType.AssignMission:
                    if (!CanReceiveOrders())
                    {
                        Debug.LogError("You cannot give new orders to agents in transit! " + action.ToString() + " alegiance : " + alegiance.Name);
                        return;
                    }
                    ActionAssignMission missionTargeting = action as ActionAssignMission;
                    //Ex : If the target ID is different from the current location id do stuff, 
                    //     if not assign a mission on a target here.
                    ObjectBase target = universe.GetObject(missionTargeting.espionageTargetID);

                    // GetLocationID reads targets before locations. The first branch handles an
                    // order for somewhere else, and the second handles a mission at the spot the
                    // agent already holds.
                    if(GetLocationID() != missionTargeting.espionageTargetID)
                    {
                        if(target is MajorCivilization)
                        {
                            //Target is an empire
                            if(GetLocationOwner() != null && GetLocationOwner().ID == (target as MajorCivilization).ID)
                            {
                                //The agent is already within the target empire's territory, start the mission right away
                                currentColonyTarget = null;
                                // Inside the target empire the agent starts at once with no trip.
                                // The fields are set directly instead of through MoveTo, so
                                // empireInfiltrated is kept and no travel time is charged.
                                currentColonyLocation = null;
                                if(currentAssignment != null)
                                {
                                    currentAssignment.RemoveAgent(this);
                                    currentAssignment = null;
                                }
                                currentEmpireTarget = target as MajorCivilization;
                                currentEmpireLocation = target as MajorCivilization;
                                inTransit = false;
                                // A fresh mission is created after the old one is detached, and it
                                // gets the requested type straight away.
                                currentAssignment = new Mission(target as MajorCivilization, this);
                                currentAssignment.SetMissionType(missionTargeting.mission);
                                turnOfDeparture = -1;
                                isSleeping = false;
                                colonyInfiltrated = false;
                                // The empire is told that the mission has started, matching what
                                // OnTargetReached does on arrival.
                                currentEmpireLocation.OnMissionBegun(currentAssignment);
                                if(Alegiance.IsLocal(true))
                                {
                                    universe.DispatchMessage(new MessageRefreshEspionage(ID));
                                }
                            }
                            else
                            {
                                // The requested mission type is not stored on this path. On
                                // arrival OnTargetReached picks counter_espionage or
                                // basic_intelligence, unless the agent is already infiltrated.
                                AssignToEmpire(target as MajorCivilization);
                            }
                        }
                        else if(target is CelestialBody)
                        {
                            //Target is a planet
                            AssignToPlanet(target as Planet);
                        }
                        else
                        {
                            // The object is neither an empire nor a celestial body, so the order
                            // is dropped after logging its type.
                            Debug.LogError("Failed to assign spy mission, target is " + target.GetType().ToString());
                        }
                    }
                    else
                    {
                        // An existing mission is reused and only its type is swapped. A mission is
                        // created only when there is none.
                        if(currentAssignment == null)
                        {
                            if(missionTargeting.mission.LocationType == MissionLocationType.Empire)
                            {
                                currentAssignment = new Mission(target as MajorCivilization, this);
                            }
                            else
                            {
                                // Colony missions target the allegiance's known colony data for
                                // the planet.
                                currentAssignment = new Mission(Alegiance.GetKnownColony(target as CelestialBody), this);
                            }
                        }
                        if(currentAssignment != null)
                        {
                            currentAssignment.SetMissionType(missionTargeting.mission);
                        }
                        // Any new order wakes a sleeping agent.
                        isSleeping = false;

                        if(Alegiance.IsLocal(true))
                        {
                            universe.DispatchMessage(new MessageRefreshEspionage(ID));
                        }
                    }
                    break;
                case ActionType.RecallSpy:
                    if(!CanReceiveOrders())
                    {
                        Debug.LogError("Attempting to give orders to an agent that is not in condition of receiving them");
                        return;
                    }
                    Planet planetTarget = null;
                    // The planet is read before Retreat, because Retreat goes through MoveTo,
                    // which detaches the mission and sets currentAssignment to null.
                    if(currentAssignment != null) //En teoria siempre deberia de haber pero de l getro nunca se sabe
                    {
                        if(currentAssignment.target != null)
                        {
                            // The planet comes from the mission's target colony data, so it is the
                            // planet whose spy list the recall changes.
                            planetTarget = currentAssignment.target.ColonizedPlanet.PlanetBase;
                        }
                    }
                    Retreat();
                    if(!universe.IsServer && Alegiance == Client.GetLocalPlayerCivilization())
                    {
                        universe.DispatchMessage(new MessageRefreshEspionage(ID));
                    }
                    if(planetTarget != null)
                    {
                        // The planet's spy listeners are notified after the agent has left.
                        universe.DispatchMessage(new MessageOnPlanetSpiesChanged(planetTarget, Alegiance));                        
                    }
                    // The civilization's notifications are refreshed after the recall.
                    Alegiance.RefreshNotificationValidity();
                    break;
                case ActionType.SleepAgent:
                    if(!CanReceiveOrders())
                    {
                        Debug.LogError("Attempting to give orders to an agent that is not in condition of receiving them");
                        return;
                    }
                    // An agent can sleep only where the settlement is absent or owned by its own
                    // empire. An agent with no colony location passes this check.
                    if(currentColonyLocation != null && currentColonyLocation.GetSettlement() != null && currentColonyLocation.GetSettlement().Owner != Alegiance)
                    {
                        Debug.LogError("Cannot sleep an agent on enemy territory");
                        return;
                    }
                    if(currentAssignment != null)
                    {
                        // The mission is detached so a sleeping agent earns no experience and
                        // shows as not active.
                        currentAssignment.RemoveAgent(this);
                        currentAssignment = null;
                    }
                    // The mission is released and its reference cleared.
                    isSleeping = true;
                    if(!universe.IsServer && Alegiance == Client.GetLocalPlayerCivilization())
                    {
                        universe.DispatchMessage(new MessageRefreshEspionage(ID));
                        // An agent asleep in an empire (at home) has no planet whose spies changed.
                        if(currentColonyTarget != null)
                            universe.DispatchMessage(new MessageOnPlanetSpiesChanged(currentColonyTarget as Planet, Alegiance));
                    }
                    // The civilization's notifications are refreshed after the agent goes to
                    // sleep.
                    Alegiance.RefreshNotificationValidity();
                    break;
                default:
                    // The error names the agent by its localization key, not by the displayed
                    // Name.
                    Debug.LogError(StringEnrichment.Format("{0} received an action it cannot handle! : {1}", name, action.GetType().ToString()));
                    break;
            }
        }

        private void AssignToEmpire(MajorCivilization targetEmpire)
        {
            // MoveTo either starts the trip or arrives at once. In the immediate case
            // OnTargetReached has already created a mission.
            MoveTo(targetEmpire);
            // An agent returning to the empire it is infiltrated in gets a mission on that empire
            // straight away, even while still travelling.
            if(empireInfiltrated && currentAssignment == null)
            {
                currentAssignment = new Mission(targetEmpire, this);
            }
        }

        private void AssignToPlanet(Planet targetPlanet)
        {
            // The order is refused when the allegiance's known data shows no colony. Nothing about
            // the agent changes in that case.
            KnownPlanetData targetedPlanetKnowledge = Alegiance.GetKnownPlanetData(targetPlanet);
            if(targetedPlanetKnowledge.ColonyData == null)
            {
                Debug.LogError("The target planet is not colonized as far as you know!");
                return;                                
            }

            MoveTo(targetPlanet);
            // The target planet's spy listeners are notified when the agent departs as well as on
            // arrival.
            universe.DispatchMessage(new MessageOnPlanetSpiesChanged(targetPlanet, Alegiance));
        }

        /// <summary>
        /// Kills this agent (equivalent to losing it as a spy).
        /// </summary>
        public void KillAgent()
        {
            // The owner is notified first, while the agent's mission and location are still
            // intact. Then the mission is detached and the agent deleted.
            Alegiance.OnAgentKilled(this);
            if(currentAssignment != null)
            {
                currentAssignment.RemoveAgent(this);
            }            
            Delete();
        }

        #endregion

        #region GatheringOfOwnData

        public RaceType GetLocalAuthority()
        {
            // An assigned mission decides the authority. Otherwise the order is colony target,
            // empire target, colony location, empire location, and the first one set gives the
            // race.
            if(currentAssignment != null)
            {
                return currentAssignment.GetLocalAuthority();
            }
            else
            {
                if(currentColonyTarget != null && currentColonyTarget.GetSettlement() != null)
                {
                    return currentColonyTarget.GetSettlement() != null ? currentColonyTarget.GetSettlement().Owner.race : null;
                }
                else if(currentEmpireTarget != null)
                {
                    return currentEmpireTarget.race;
                }
                else if(currentColonyLocation != null && currentColonyLocation.GetSettlement() != null)
                {
                    return currentColonyLocation.GetSettlement().Owner.race;
                }
                else if(currentEmpireLocation != null)
                {
                    return currentEmpireLocation.race;
                }
                else
                {
                    //Not relevant, we are at the embassy and this check includes 
                    //forcibly relevant observers that cannot be seen here.
                    return null;
                }
            }
        }

        /// <summary>
        /// The state is chosen by precedence: transit, then captivity, then sleep, then whether a
        /// typed mission exists. An agent that is both captive and travelling reports InTransit.
        /// </summary>
        public SpyState GetAgentState()
        {
            if(inTransit)
            {
                return SpyState.InTransit;
            }

            if(isCaptive)
            {
                return SpyState.Captured;
            }

            if(isSleeping)
            {
                return SpyState.Sleeping;
            }

            if(currentAssignment == null || currentAssignment.MissionType == null)
            {
                return SpyState.Unassigned;
            }
            else if(currentAssignment != null && currentAssignment.MissionType != null) //The 3 states should have been covered above
            {
                return SpyState.Active;
            }

            return SpyState.Deceased;
        }

        /// <summary>
        /// Returns the remaining trip turns while travelling, 0 while sleeping, the mission's ETA
        /// when one exists, and -1 otherwise.
        /// </summary>
        public int GetStateETA()
        {
            if(inTransit)
            {
                return travelETA;
            }
            if(isSleeping)
            {
                return 0;
            }
            if(currentAssignment != null)
            {
                return currentAssignment.GetETA();
            }

            return -1;
        }

        public float GetStateProgress()
        {
            if(isCaptive)
            {
                return -1f;
            }
            if(inTransit)
            {
                // The total trip is the remaining turns plus the turns since departure. Departing
                // on turn 10 and checking on turn 12 with 3 turns left gives a total of 5 and a
                // progress of (5 - 3) / 5 = 0.4.
                float totalTime = travelETA + (universe.turn - turnOfDeparture);
                return (totalTime - travelETA) / totalTime; //Remainder time / total initial time
            }
            if(currentAssignment != null)
            {
                return currentAssignment.GetProgress();
            }

            return -1f;
        }

        public float GetStateNextProgress()
        {
            if(inTransit)
            {
                float totalTime = travelETA + (universe.turn - turnOfDeparture);
                // This is one turn ahead of GetStateProgress: in the same case (5 - 2) / 5 = 0.6.
                return (totalTime - (travelETA - 1)) / totalTime;
            }
            if(currentAssignment != null)
            {
                return currentAssignment.GetNextProgress();
            }

            return -1f;
        }

        public bool MayLooseProgress()
        {
            // An idle or sleeping agent has no progress to lose.
            if(IsIdleOrSleeping)
            {
                return false;
            }

            //Missions without length
            if(currentAssignment.MissionType.Length == 0)
            {
                // A mission of zero length completes without accumulating progress, so there is
                // nothing to lose.
                return false;
            }

            return true;
        }

        internal void RefreshMissionETA(float lengthModifier)
        {
            // Passes the modifier to the mission. Callers must ensure a mission is assigned.
            currentAssignment.RefreshLength(lengthModifier);
        }

        /// <summary>
        /// Gets the colony targeted by the agent's current mission.
        /// </summary>
        /// <returns>The target colony of the current mission, if any.</returns>
        public KnownColonyData GetTargetColony()
        {
            if(currentAssignment != null)
            {
                // Returns the mission's known colony data. An empire mission can give null here.
                return currentAssignment.target;
            }
            return null;
        }

        internal void OnMissionSuccessfull(MissionType missionType)
        {
            // Success sets an infiltration flag only for types that provide infiltration. The flag
            // chosen depends on the mission's location type.
            if(missionType.ProvidesInfiltration)
            {
                if(missionType.LocationType == MissionLocationType.Empire)
                {
                    empireInfiltrated = true;
                }
                else if(missionType.LocationType == MissionLocationType.Colony)
                {
                    colonyInfiltrated = true;
                }
            }
            // The rest of the method only builds a debug log line.
            string message = Alegiance.Name + " succeeded on spy mission " + Localization.Get().GetText(missionType.Name);
            if(currentEmpireTarget != null)
            {
                message += " vs " + currentEmpireTarget.Name;
            }
            if(currentColonyLocation != null)
            {
                message += " on " + currentColonyLocation.Name;
            }
            Client.UCPDebugLog(message, "Espionage");
        }

        /// <summary>
        /// Gets the current location name.
        /// </summary>
        /// <returns>Current location name.</returns>
        internal string GetLocationName()
        {
            // Targets are read before locations. An empire is named by its race, and a colony by
            // its body name.
            if(currentEmpireTarget != null)
            {
                return currentEmpireTarget.race.Name;
            }
            if(currentColonyTarget != null)
            {
                return currentColonyTarget.Name;
            }
            if(currentEmpireLocation != null)
            {
                return currentEmpireLocation.race.Name;
            }
            if(currentColonyLocation != null)
            {
                return currentColonyLocation.Name;
            }
            //Should not happen as long as ObjectBase.IsDeleted() is handled properly
            return "Wait... where am I?";
        }

        /// <summary>
        /// Gets the location the agent is infiltrated at (if any).
        /// </summary>
        /// <returns>Agents' infiltration location, or -1 if it's a fresh agent</returns>
        public int GetInfiltratedLocationID()
        {
            // The colony flag takes precedence. Unlike the two methods below, this one does not
            // check the location for null.
            if(colonyInfiltrated)
            {
                return currentColonyLocation.ID;
            }
            if(empireInfiltrated)
            {
                return currentEmpireLocation.ID;
            }
            return -1;
        }

        public int GetInfiltratedEmpireID()
        {
            // Returns -1 when the agent has no empire infiltration or is between empires.
            return empireInfiltrated && currentEmpireLocation != null ? currentEmpireLocation.ID : -1;
        }

        public int GetInfiltratedColonyID()
        {
            // Returns -1 when the agent has no colony infiltration or is not at a colony.
            return colonyInfiltrated && currentColonyLocation != null ? currentColonyLocation.ID : -1;
        }

        /// <summary>
        /// Gets the current target empire this agent was sent to infiltrate.
        /// </summary>
        /// <returns>The agents' current target, if any.</returns>
        public MajorCivilization GetTargetEmpire()
        {
            // Returns null when the agent is headed for or working at a colony.
            return currentEmpireTarget;
        }

        /// <summary>
        /// Gets the ID of the object (CelestialBody=>Planet probably) at the current destination or location.
        /// </summary>
        /// <returns>ID of the agent's current location or destination</returns>
        public int GetLocationID()
        {
            // The priority is empire target, colony target, empire location, colony location. A
            // new agent at home returns its own empire's ID.
            if(currentEmpireTarget != null)
            {
                return currentEmpireTarget.ID;
            }
            if(currentColonyTarget != null)
            {
                return currentColonyTarget.ID;
            }
            if(currentEmpireLocation != null)
            {
                return currentEmpireLocation.ID;
            }
            if(currentColonyLocation != null)
            {
                return currentColonyLocation.ID;
            }

            return -1;
        }

        public ObjectBase GetLocation()
        {
            // Uses the same priority as GetLocationID, so the object and the ID always agree.
            if(currentEmpireTarget != null)
            {
                return currentEmpireTarget;
            }
            if(currentColonyTarget != null)
            {
                return currentColonyTarget;
            }
            if(currentEmpireLocation != null)
            {
                return currentEmpireLocation;
            }
            if(currentColonyLocation != null)
            {
                return currentColonyLocation;
            }

            return null;
        }

        public MajorCivilization GetLocationOwner()
        {
            if(currentEmpireTarget != null)
            {
                return currentEmpireTarget;
            }
            if(currentColonyTarget != null)
            {
                // A colony resolves to its settlement's owner. The result is null when there is no
                // settlement or the owner is not a MajorCivilization.
                if(currentColonyTarget.Settlement != null) return currentColonyTarget.Settlement.Owner as MajorCivilization;
                return null;
            }
            if(currentEmpireLocation != null)
            {
                return currentEmpireLocation;
            }
            if(currentColonyLocation != null)
            {
                if(CurrentColonyLocation.Settlement != null) return currentColonyLocation.Settlement.Owner as MajorCivilization;
                return null;
            }

            return null;
        }

        public MissionType GetCurrentMission()
        {
            // Returns null for an unassigned agent, and also when the mission has no type yet.
            if(currentAssignment != null)
            {
                return currentAssignment.MissionType;
            }

            return null;
        }

        #endregion

        #region EspionageRangedValues

        public static float GetMissionRisk(SpyAgent agent, AvailableAssignment assignment)
        {
            float output = 0.0f;
            float securityRef = 0f;
            // The target is looked up by ID. Empire missions read the empire's security, and
            // colony missions read the allegiance's known security rating for the colony.
            ObjectBase target = agent.universe.GetObject(assignment.targetID);

            if(assignment.missionType.LocationType == MissionLocationType.Empire)
            {
                securityRef = (target as MajorCivilization).GetEmpireSecurity();
            }
            else
            {
                securityRef = agent.Alegiance.GetKnownColony(target as CelestialBody).SecurityRating;
            }

            // Risk equals RiskFactor * (1 + security - offensive * BASE_SECURITY_FACTOR). With
            // RiskFactor 0.5, security 0.2, offensive 2 and factor 0.1, this gives 0.5 * (1 + 0.2
            // - 0.2) = 0.5.
            output = assignment.missionType.RiskFactor * (1.0f + securityRef - agent.OffensiveRating() * Mission.BASE_SECURITY_FACTOR);
            // Strong agents against weak security would go negative, so the result is floored at
            // 0.
            return System.Math.Max(0.0f, output);
        }

        /// <summary>
        /// Value for attack and other espionage tasks
        /// </summary>
        /// <returns>Rating [0, +]</returns>
        public float OffensiveRating()
        {
            // The rating grows linearly with the agent's level, plus a flat bonus from the
            // civilization.
            return MajorCivilization.BASE_ESPIONAGE_RATING * agentLevel + Alegiance.GetOffensiveRating();
        }

        #endregion

        #region SpecificSpyModifiers

        public void OnCyberLinkAcquired()
        {
            // The achievement value is truncated to an int and used as a minimum level.
            int l = (int)Alegiance.GetAchievementValue("techachievement_cyber_security_link");
            // The level only goes up here and is not capped by SPY_LEVEL_LIMIT. Above the cap,
            // NextLvlExperience returns -1 and OnTurn stops levelling.
            if(agentLevel < l)
            {
                agentLevel = l;
            }
        }

        #endregion

        #region ConfiguringEspionage

        /// <summary>
        /// Each entry's key and value are cast to Scalar. The matching static field is overwritten
        /// and applies to every agent, existing or new.
        /// </summary>
        public static void DeSerializeGlobalMapping(Mapping source)
        {
            if(source == null)
            {
                Debug.LogError("Unable to deserialize null mapping");
                return;
            }
            foreach(MappingEntry mapEnt in source.Entries)
            {
                switch(((Scalar)mapEnt.Key).Text)
                {
                    case "SPY_TRAVELLING_SPEED":
                        SPY_TRAVELLING_SPEED = Utils.ParseFloat(((Scalar)mapEnt.Value).Text);
                        break;
                    case "SPY_LEVEL_LIMIT":
                        // A new level limit takes effect on each agent's next OnTurn check.
                        SPY_LEVEL_LIMIT = Utils.ParseInt(((Scalar)mapEnt.Value).Text, 0);
                        break;
                    case "BASE_LEVELING_EXPERIENCE":
                        BASE_LEVELING_EXPERIENCE = Utils.ParseInt(((Scalar)mapEnt.Value).Text, 0);
                        break;
                    case "EXPERIENCE_FACTOR":
                        EXPERIENCE_FACTOR = Utils.ParseFloat(((Scalar)mapEnt.Value).Text);
                        break;
                    case "BASE_MAINTENANCE_COST":
                        BASE_MAINTENANCE_COST = Utils.ParseInt(((Scalar)mapEnt.Value).Text, 0);
                        break;
                    case "MAINTENANCE_FACTOR":
                        MAINTENANCE_FACTOR = Utils.ParseFloat(((Scalar)mapEnt.Value).Text);
                        break;
                    default:
                        // Unknown keys are reported with the declaring type's full name and
                        // skipped. Loading continues with the remaining entries.
                        Debug.LogWarning("Unknown property " + ((Scalar)mapEnt.Key).Text + " in " + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.FullName);
                        break;
                }
            }
        }
        #endregion
    }
}
