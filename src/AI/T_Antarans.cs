/*
 * Steers production toward the Antaran victory. When the planner's chosen victory is Antarans, Run
 * acts on the turn's Start iteration and asks the production manager for a high-priority Antaran
 * portal structure, but only if the civilization knows the structure and has not built it yet.
 * OnBegin caches the civilization as a MajorCivilization for Run to use. The static deserializer
 * accepts no tuning keys.
 */
using UnityEngine;
using System.Linq;


using Backend;
using Backend.Fleets;
using Backend.Core;
using Backend.Settlements;
using Backend.Civilizations;
using Backend.Leaders;
using QiHe.Yaml.Grammar;

namespace AI
{
    [GameData]
    public class T_Antarans : Task
    {
        public MajorCivilization myCiv;

        #region Task Methods

        /// <summary>
        /// Run reads myCiv, so this cast must happen before Run; a civilization that is not a
        /// MajorCivilization leaves it null.
        /// </summary>
        public override void OnBegin()
        {
            myCiv = planner.player.civilization as MajorCivilization;
        }

        /// <summary>
        /// Acts only in the first iteration of the turn, and only once the Antaran victory is chosen.
        /// </summary>
        public override void Run()
        {
            if (planner.player.state != Backend.AI.AIState.Start)
            {
                return;
            }

            // MAIN target condition is Antaran
            if (planner.player.blackboard.TargetVictoryCondition != Universe.VictoryType.Antarans)
                return;

            // Build the Antaran portal
            var antaranportal = SerializedData<ColonyStructureType>.Get(AntaranCivilization.ANTARAN_PORTAL_STRUCTURE_KEY);
            // Both checks are needed: the structure must be known before it can be requested, and
            // once it is built no further request is made.
            if (myCiv.knownStructures.Contains(antaranportal) && !myCiv.HasBuiltStructure(antaranportal.key))
            {
                if (planner.player.proMan.Request(antaranportal, ProductionTag.Invasion, ProductionPriority.High))
                {
                     
                }
            }
        }

        public override void OnEnd()
        {

        }

        public override string ToString()
        {
            return "Antarans";
        }
        #endregion

        #region Serialization
        public static void DeSerializeGlobalMapping(Mapping source)
        {
            if (source == null)
            {
                Client.LogError("Unable to deserialize null mapping");
                return;
            }

            // No keys are recognised, so every entry is reported as unknown and nothing is
            // changed.
            foreach (MappingEntry entry in source.Entries)
            {
                switch (((Scalar)entry.Key).Text)
                {
                    default:
                        Client.LogError("Unknown field " + ((Scalar)entry.Key).Text);
                        break;
                }//end switch
            }//end foreach
        }

        #endregion
    }
}
