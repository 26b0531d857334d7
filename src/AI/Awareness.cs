using System;
using System.Linq;
using System.Collections.Generic;

using Logger = Backend.Core.Client;

using Backend;
using Backend.Utils;
using Backend.Defines;
using Backend.Civilizations;
using Backend.Fleets;
using Backend.Galaxy;

namespace AI {

    public class Awareness {

        AIPlayer             ai;                  // parent AIPlayer host
        Civilization         civ;                 // parent AIPlayer->Civilization convenience var

        public List<Star>    contestedSystems;    // computes alongside ClaimFutureStep
        public List<Colony>  borderColonies;      // updated each turn for planners
        public List<Star>    borderPlusOneSystems;// updated each turn for planners
        public List<Colony>  capital;             // cached at most once, used in contesting systems
        public UCPGraph      universeGraph;       // graph from vanilla

        public Star          siphonTarget;
        public MajorCivilization siphonTarg;

        public int           lastVoteTurn;        // track up-to-date decisions, concept taken from vanilla
        public MajorCivilization lastVote;

        private Dictionary<string, List<TradeDemandInfo>> relationshipTradeDemandEntries;

        public Awareness( AIPlayer ai, bool preInit = false ) {

            this.ai = ai;
            this.civ = ai.civilization;

            contestedSystems     = new List<Star>();
            borderColonies       = new List<Colony>();
            borderPlusOneSystems = new List<Star>();
            capital              = new List<Colony>();

            if( preInit )
                return;

            universeGraph = new UCPGraph( ai.civilization );

            SetupRelationsAuxData();
        }

        public void Run() {

            Logger.UCPTimerWrapper( () => {
                UpdateContestedSystems();
            }, civ.Name + "::Awareness::Run::TaskUpdateContestedSystems", "BasicTimings" );
        }

        public void ClearDistanceToEmpireCache() {
            universeGraph.ClearCache();
        }

        public void UpdateContestedSystems() {
#if TIMING
            Stopwatch sw = new Stopwatch();
            sw.Start();
#endif
            PrintAIStats();

            List<Colony> foreignColonies  = civ.GetKnownColonies(null).Where(x => x.owner != civ as Civilization).ToList();
            List<Colony> friendlyColonies = civ.GetAllColonies();

            List<Star> futureTiles = civ.ClaimFutureStep();

            this.contestedSystems.Clear();
            this.borderColonies.Clear();
            this.borderPlusOneSystems.Clear();
            for( int i = 0; i < futureTiles.Count; ++ i ) {

                List<Colony> parentColonies = friendlyColonies.Where(x => x.OrbitalDistanceTo( futureTiles[i]) == 1 ).ToList();
                if( parentColonies.Count > 0 )
                    this.borderColonies.AddRange( parentColonies );

                List<Colony> closeForeignColonies = foreignColonies.Where(x => x.OrbitalDistanceTo( futureTiles[i]) <= 2 ).ToList();                
                if( closeForeignColonies.Count > 0 ) {
                    
                    this.contestedSystems.Add( futureTiles[i] );
                    this.borderPlusOneSystems.AddRange( civ.StarsInSystemDistance(futureTiles[i], 2).Where(x => x.PlanetsWithin(1).Where(y => y.IsColonizable).Count() > 0) );
                    
                }
            }

#if TIMING
            long ms = sw.ElapsedMilliseconds; sw.Stop();
            Logger.UCPCovertLogger.Instance.LogExecutionTime( Logger.UCPCovertLogger.LogType.BasicTiming, this.civ.Name + "::Awareness::Run::FF_DistanceCheck", ms);
#endif
        }

        private void SetupRelationsAuxData() {
            Options.TradeOptions tradeOptions = Program.GetInstance().optionsPreGame.tradeOptions;
            relationshipTradeDemandEntries = tradeOptions.GetAllTradeDemandEntries();
        }

        public void PrintAIStats() {
#if !UCP_OPTIMIZED
            Logger.UCPTimerWrapper( () => {
                Logger.Log( "AI STATS " + civ.Name + ":"
                    + "(Strategic Problems)="      + ai.strategicPlanner.problems.Count
                    + "(DiploCivil Tasks)="        + ai.diplomacyPlanner.taskForce.Count
                    + "(ColonyPlanner Tasks)="     + ai.colonyPlanner.taskForce.Count
                    + "(Exploration Tasks)="       + ai.expansionPlanner.exploreTasks.Count
                    + "(Expansion Tasks)="         + ai.expansionPlanner.expansionTasks.Count
                    + "(Invasion Tasks)="          + ai.expansionPlanner.invasionTasks.Count
                    + "(IND/FLEETS Assignments)="  + ai.fleetMan.bestMoveValues.Count
                    + "(R/E Tasks)="               + ai.economyManager.SectionTasks.Count
                );
            }, "Strategic::Tasks::Count" );
#endif
        }
    }
}
