/*
 * Builds and starts a tactical battle from a quick-battle action and a scenario design.
 * StartScenario finds both civilizations by name and destroys the attacker's ships orbiting the
 * battle planet. It then creates one fleet per scenario faction, giving left-side factions to the
 * attacker and the rest to the enemy. Finally it puts a new Battlefield on the universe and
 * dispatches a tactical combat message. CreateFleet and CreateShipBlueprint turn squadron and ship
 * design keys into ships; each blueprint joins the shared base design's modules with the requested
 * design's modules and weapons.
 */
using Backend.Core;
using Backend.Galaxy;
using Backend.Fleets;
using Backend.Settlements;
using Backend.Civilizations;
using System.Collections.Generic;
using UnityEngine;
using Backend.Leaders;

namespace Backend.Tactical
{
    public class TacticalScenarioDebug
    {
        public Universe universe;

        const string BASE_SHIP_KEY = "tactical_default";

        public TacticalScenarioDebug(Universe universe){
            this.universe = universe;
        }

        public static int hackIndex = -1;
        public void StartScenario(ActionTacticalQuickBattle aqb)
        {
            // Matches on Name exactly. Find returns null when no civilization has that name.
            Civilization attackerCiv = universe.civilizations.Find(delegate                                    (Civilization c)
            {
                return c.Name == aqb.attackerCiv;
            });
 
            Civilization enemyCiv = universe.civilizations.Find(delegate             (Civilization c)
            {
                return c.Name == aqb.enemyCiv;
            });

            Colony battleColony = universe.GetObject(aqb.battleColony) as Colony;

            // Every attacker ship orbiting the planet is removed before the scenario's ships are
            // added.
            if (battleColony.ColonizedPlanet != null)
            {

                List<Fleet> fleets = battleColony.ColonizedPlanet.GetOrbitingFleets(attackerCiv, false, null);

                foreach (Fleet f in fleets)
                {
                    // Runs backwards so that removing a ship from f.Ships during the loop does not
                    // shift the indices still to be visited.
                    for (int e = f.Ships.Count - 1; e >= 0; e--)
                    {
                        f.DestroyShip(f.Ships[e], attackerCiv, Fleet.DestroyReason.LostInCombat, true, null);
                    }
                }
            }

            List<Fleet> attackerFleets = new List<Fleet>();
            List<Fleet> defenderFleets = new List<Fleet>();

            TacticalScenarioDesign scenarioDesign = SerializedData<TacticalScenarioDesign>.Get(aqb.scenario);

            foreach(TacticalScenarioDesign.Faction faction in scenarioDesign.factionList)
            {
                // leftSide picks the attacker and attackerShipModelIdx when true, and the enemy
                // and defenderShipModelIdx otherwise.
                Civilization faction_civ =  (faction.leftSide) ? attackerCiv : enemyCiv ;
                Fleet faction_fleet = this.CreateFleet(faction.squadronList, faction_civ, battleColony, (faction.leftSide) ? aqb.attackerShipModelIdx : aqb.defenderShipModelIdx);

                if(faction.leftSide){
                    attackerFleets.Add(faction_fleet);
                }else{
                    defenderFleets.Add(faction_fleet);
                }
            }


            NavigationNode navNode = battleColony.ColonizedPlanet;

            // Takes isSimulatedBattle and seedOffset from the action. The null argument and the
            // three literal flags are the same for every scenario battle.
            universe.battlefield = new Battlefield(universe, attackerFleets, defenderFleets, null, navNode, aqb.isSimulatedBattle, false, false, true, aqb.seedOffset);
            universe.DispatchMessage(new MessageOnTacticalCombat(attackerCiv.ID, enemyCiv.ID, aqb.isSimulatedBattle));

        }

        /// <summary>
        /// Each ship goes through FleetHelper into an orbiting fleet of the owner at the colony's
        /// planet. retFleet holds the fleet of the last ship added, so with no squadrons, or only
        /// zero quantities, the result is null.
        /// </summary>
        public Fleet CreateFleet(List<TacticalScenarioDesign.Squadron> squadrons, Civilization owner, Colony battleColony, int shipModelIdx){
            Fleet retFleet = null;

            foreach(TacticalScenarioDesign.Squadron sq in squadrons){
                // One blueprint is built per squadron and shared by all of that squadron's ships.
                ShipBlueprint newShipBlueprint = CreateShipBlueprint(sq.shipKey, owner, shipModelIdx);
                for(int idx = 0; idx < sq.quantity;idx++)
                {
                    retFleet = FleetHelper.AddShipToOrbitingFleet(owner, battleColony.ColonizedPlanet, newShipBlueprint, null).GetFleet();
                }
            }

            return retFleet;
        }

        /// <summary>
        /// Starts the module list with every module of the "tactical_default" design, then appends
        /// the requested design's modules. Hull, profile and name come from the requested design.
        /// </summary>
        public ShipBlueprint CreateShipBlueprint(string blueprintKey, Civilization owner, int shipModelIdx)
        {
            List<ShipModule> moduleList = new List<ShipModule>();
            List<WeaponSlot> weaponSlotsList = new List<WeaponSlot>();

            TacticalShipDesign bsTactSD = SerializedData<TacticalShipDesign>.Get(BASE_SHIP_KEY);
            foreach(ShipModule module in bsTactSD.modules)
            {
                moduleList.Add(module);
            }

            TacticalShipDesign tactSD = SerializedData<TacticalShipDesign>.Get(blueprintKey);
            
            // A null module list or weapon list on the requested design is skipped.
            if(tactSD.modules != null){
                foreach(ShipModule module in tactSD.modules)
                {
                    moduleList.Add(module);
                }
            }

            ShipHullType hullType = SerializedData<ShipHullType>.Get(tactSD.hull);

            if (tactSD.weaponList != null){
                foreach(TacticalShipDesign.Weapon weaponDesign in tactSD.weaponList)
                {
                    WeaponSlot weaponSlot = new WeaponSlot();
                    weaponSlot.facing = weaponDesign.facing;
                    weaponSlot.module = SerializedData<ShipModule>.Get(weaponDesign.module);
                    weaponSlot.count = weaponDesign.quantity;
                    
                    
                    // Every modifier is enabled before CalculateFactors runs, so the computed
                    // factors include all of them.
                    for(int modInx = 0;modInx<weaponDesign.modifierKeys.Count;modInx++)
                    {
                        weaponSlot.enabledMods.Add(SerializedData<ShipModuleModType>.Get(weaponDesign.modifierKeys[modInx]));
                    }
                    weaponSlot.CalculateFactors();

                    weaponSlotsList.Add(weaponSlot);
                }
            }

            // The old-style weapon slot list is passed empty. The weapons built above are appended
            // after construction.
            ShipBlueprint newBlueprint = new ShipBlueprint(null, hullType, moduleList, new List<ShipBlueprintTemplate.OldWeaponSlotTemplate>(), this.universe, owner, tactSD.profile);
            newBlueprint.name = tactSD.name;
            newBlueprint.weapons.AddRange(weaponSlotsList);

            return newBlueprint;

        }

    }

}
