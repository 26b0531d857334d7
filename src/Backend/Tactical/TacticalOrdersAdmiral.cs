/*
 * Holds data for two admiral-level task-force orders. One carries a list of squadron IDs for
 * toggling; the other carries a flag choosing between autocast and manual casting. Both have only
 * a parameterless constructor and one taking the task force.
 */
using System.Collections.Generic;
using Backend.Fleets;
using GameCore.Utils;

namespace Backend.Tactical
{
    [GameData]
    public class TacticalOrderToggleAdmiral : TacticalAdmiralOrder
    {
        public List<int> squadronIDList;
		
        public TacticalOrderToggleAdmiral()
        {
        }

        public TacticalOrderToggleAdmiral(TaskForce taskForce) : base(taskForce)
        {
        }
    }
    
    [GameData]
    public class TacticalAdmiralOrderForceAutocast : TacticalAdmiralOrder
    {
        //false == autocast, true == manual
        public bool forceAutocast;

        public TacticalAdmiralOrderForceAutocast()
        {
        }

        public TacticalAdmiralOrderForceAutocast(TaskForce tf, bool forceAutocast) : base(tf)
        {
            this.forceAutocast = forceAutocast;
        }
    }
}
