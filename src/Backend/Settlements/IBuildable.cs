/*
 * Contract for anything a colony can build, giving its name, icon, description, type and
 * identifier strings, working status and stats, and its costs: production cost for a universe,
 * buyout and scrap values for a colony, upkeep and maintenance.
 */
using System.Collections.Generic;

using UnityEngine;

namespace Backend.Settlements {
    [GameDataAttribute]
    public interface IBuildable {
        string GetName ();
        float GetProductionCost ( Core.Universe universe );
        float GetUpkeepValue ();
        string GetIcon ( string ownerName, string type );
        string GetIdentifierAsString ();
        string GetTypeAsString ();
        float GetBuyoutCost ( Colony colony );
        float GetScrapValue ( Colony colony );
        float GetMaintenanceCost ();
        bool CanBuy ();
        string GetDescription ();
        int GetStructureType ( int index = 0 );
        bool GetWorkingStatus ();

        List<string> GetStats ();
        /// <summary>
        /// This overload takes a positives flag that selects which stats to list.
        /// </summary>
        List<string> GetStats ( bool positives );
    }
}
