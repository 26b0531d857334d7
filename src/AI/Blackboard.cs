using System;
using System.Collections.Generic;

using Backend;
using Backend.Core;
using Backend.Civilizations;
using Backend.Diplomacy;
using Backend.Fleets;
using Backend.Galaxy;
using Backend.Research;
using Backend.Settlements;

namespace AI
{
	// the Blackboard holds human readable information about the state of the AI player

	[GameDataAttribute]
	public class Blackboard
	{
		public List<MajorCivilization> Threats = new List<MajorCivilization>();													// Known civs who pose some kind of threat
		public List<MajorCivilization> TargetOffensiveAllies = new List<MajorCivilization>();								// Civilizations we would like to sign treaties with
		public List<MajorCivilization> TargetDefensiveAllies = new List<MajorCivilization>();								// Civilizations we would like to sign treaties with
		public List<MajorCivilization> TargetShareCharts = new List<MajorCivilization>();									// Civilizations we would like to sign treaties with
		public List<MajorCivilization> TargetOpenBorders = new List<MajorCivilization>();									// Civilizations we would like to sign treaties with
		public List<MajorCivilization> TargetTradeTreaties = new List<MajorCivilization>();									// Civilizations we would like to sign treaties with
		public List<MajorCivilization> TargetResearchTreaties = new List<MajorCivilization>();								// Civilizations we would like to sign treaties with
		public List<MajorCivilization> TargetVoteForMe = new List<MajorCivilization>();										// Civilizations we would like to sign treaties with
		public List<MajorCivilization> TargetTechAppTrade = new List<MajorCivilization>();									// Civilizations we would like to sign treaties with
		public List<MajorCivilization> TargetTradeSpies = new List<MajorCivilization>();									// Civilizations we would like to sign treaties with
		public List<MajorCivilization> TargetDemandSpies = new List<MajorCivilization>();									// Civilizations we would like to sign treaties with
		/// <summary>
		/// Keyed by any Civilization, so minor or independent civs can appear here as well as major
		/// ones.
		/// </summary>
		public Dictionary<Civilization, EngageStatus> engageStatus = new Dictionary<Civilization, EngageStatus>();			// Access this dictionary to find out the engagement status of a particular civilization
		public Dictionary<Civilization, float> warPotential = new Dictionary<Civilization, float>();						// Based on each civilizations diplomatic posture potential and various requests.
		public List<MajorCivilization> TargetEnemies = new List<MajorCivilization>();										// Civilizations we would like to destroy
		public List<Star> TargetLocalWarEngage = new List<Star>();													// Stars we would like to engage their warfleets and/or diplomats
		public List<Star> TargetLocalWarBombard = new List<Star>();													// Stars we would like to bombard
		public List<Star> TargetLocalWarInvade = new List<Star>();													// Stars we would like to invade
		public List<TechApplication> TargetTechApp = new List<TechApplication>();									// Tech Apps that our AI wants
		public Dictionary<ShipBlueprint, int> RequiredArmy = new Dictionary<ShipBlueprint, int>();					// Ships required for the army
		public List<MajorCivilization> TargetImproveRelationship = new List<MajorCivilization>();							// Civilizations to improve relations with
		public List<IndependentCivilization> TargetIndependentCivilizationEnemies = new List<IndependentCivilization>();	// IndependentCivilizations we would like to destroy
		public List<IndependentCivilization> TargetIndependentCivilizationAllies = new List<IndependentCivilization>();	// IndependentCivilizations we would like to ally with

		/// <summary>
		/// Keyed per major civ; a civ missing from the dictionary has no factor recorded yet.
		/// </summary>
		public Dictionary<MajorCivilization, float> WarPossibilityFactor = new Dictionary<MajorCivilization, float>();	// See CivEngagementPlan
		public List<MajorCivilization> HoldWarDeclaration = new List<MajorCivilization>();							// Holds this entry in the WarDeclarationPlanner

		/// <summary>
		/// Shared with the PlanetologistPlan, which reads this list to choose what to colonize.
		/// </summary>
		public List<PlanetEntry> PlanetsToColonize = new List<PlanetEntry>();										// The BlackBoard list of planets for the PlanetologistPlan to colonize
		public Dictionary<ColonyEntry, ProductionPriority> ColoniesToMigrate = new Dictionary<ColonyEntry, ProductionPriority>();	// List of AIColonies to Migrate
		public DefenseLevel defenseLevel;												// Our current defense priority level

		/// <summary>
		/// These target lists are rebuilt by the tactical AI and read by other plans, so entries
		/// may refer to objects from an earlier turn.
		/// </summary>
		public List<EngageTarget> engageTargets = new List<EngageTarget>();             // Possible targets to engage
		public List<Destination> exploreTargets = new List<Destination>();              // Possible targets to explore
        public List<Colony> InvadeTargets = new List<Colony>();                         // Possible targets to invade
        public TechApplication.ApplicationTags ResearchPriority;						// Current Research Priorities
		/// <summary>
		/// Counts of wanted fleets or hulls; zero means none are requested.
		/// </summary>
		public int ScoutsWanted;														// Number of scouting fleets that our AI wants
		public int WorkersWanted;														// Number of worker fleets that our AI wants
		public int TroopTransportsWanted;												// Number of troop transport hulls that our AI wants
		public bool InvasionHold;														// Set if the tactical AI needs to hold invasions
		public NavigationNode EvacuateNode;												// Node to evacuate colonies to
		/// <summary>
		/// Holds a turn number, compared against the universe turn to decide when troop transports
		/// should be rush built.
		/// </summary>
		public int TroopTransportsRushBuildTurn;										// Turn that a rush build of troop transports is desired
		/// <summary>
		/// Multiplies the value the AI sees in star systems and planets, so 1 leaves values
		/// unchanged and larger numbers make acquisition more attractive.
		/// </summary>
		public float OpportunityFocus;                                                  // Modifier the AI applies to the value it sees of acquiring different star systems and planets
		public bool AvoidAllConflicts;													// Makes the AI avoid all conflicts

		public bool TryToControlGMF;													// Try to control the GMF or not
		public Universe.VictoryType TargetVictoryCondition;								// Target victory type the AI will go for

		public void RequestTechApplication(TechApplication techApp)
		{
			// Duplicate requests are ignored, so each tech app appears once no matter how many
			// plans ask for it; order of first request is kept.
			if (!this.TargetTechApp.Contains(techApp))
			{
				this.TargetTechApp.Add(techApp);
			}
		}
	}
}
