/*
 * Runs a comet random event in which the target colony gathers military power until it reaches the
 * template's militaryPowerNeeded. Each call to ApplyAttributes on a launched event adds the
 * colony's orbital defense plus its defending fleets' firepower to a running total. It cuts ttl to
 * 1 once the goal is met and sets the universe's shared next-available turn. The progress
 * properties, ETA and the GNN event choice are all derived from that total. OnFailed destroys the
 * target colony's planet.
 */
using Backend.Core;
using Backend.Settlements;
using Backend.Civilizations;
using System;
using Backend.Galaxy;

namespace Backend.RandomEvents
{
    [GameData]
    public class CometEvent : RandomEventBase
    {
        public int militaryPowerObtained = 0;

        public CometEvent()
        {
        }

        public CometEvent(Universe localUniverse, RandomEvent template, Civilization civ, Colony colony)
            : base(localUniverse, template, civ, colony)
        {
            this.notificationTTL = RandomEvent.notificationCooldown + 1;
            this.launchEndGNN = true;
            this.militaryPowerObtained = 0;
        }

        public override void ApplyAttributes()
        {
            Client.UCPDebugLog("CometEvent::ApplyAttributes()", "RandomEvent");
            if(this.launched){
                // The float power is truncated before it is added, so 37.8 adds 37.
                this.militaryPowerObtained += (int)this.GetTotalMilitaryPower();
                if(this.militaryPowerObtained >= int.Parse(this.templateEvent.attributes["militaryPowerNeeded"])){
                    // Once the goal is met, ttl is cut to 1. For example, with 100 needed and a
                    // total of 95, a gain of 10 gives 105 and sets it.
                    this.ttl = 1;
                }
                // The cooldown counts from the next turn: turn 40 with cooldown 10 gives 51.
                universe.supernovaNextTurnAvailable = universe.turn+1+int.Parse(this.templateEvent.attributes["cooldown"] );
            }
            
        }

        public override void OnFailed()
        {
            this.targetColony.ColonizedPlanet.DestroyPlanet();
        }

        /// <summary>
        /// Goes negative once the total passes the goal (120 of 100 gives -20). CheckGNNEventName
        /// treats anything at or below 0 as success.
        /// </summary>
        public int RemainingPoints => int.Parse(this.templateEvent.attributes["militaryPowerNeeded"]) - this.militaryPowerObtained;
        /// <summary>
        /// Power is a float, so the division is not integer division. The result is rounded up, has
        /// 1 added, and is at least 1. For example, 50 remaining at power 20 gives ceil(2.5) + 1 =
        /// 4.
        /// </summary>
        public int ETA => Math.Max(1, (int)Math.Ceiling((double)(this.RemainingPoints / this.GetTotalMilitaryPower())) +1);


        /// <summary>
        /// A raw ratio that can pass 1, unlike ProjectedProgress.
        /// </summary>
        public float Progress => this.militaryPowerObtained / Utils.ParseFloat(this.templateEvent.attributes["militaryPowerNeeded"]);

        /// <summary>
        /// Adds one more round of current power and caps the result at 1. For example, 60 plus 30
        /// of 100 gives 0.9.
        /// </summary>
        public float ProjectedProgress => Math.Min(1f, ( this.militaryPowerObtained + this.GetTotalMilitaryPower() ) / Utils.ParseFloat(this.templateEvent.attributes["militaryPowerNeeded"]));


        public float GetTotalMilitaryPower()
        {
            float planetaryDefense = this.targetColony.GetOrbitalDefenseRating();
            planetaryDefense += Fleets.FleetCombatHelper.GetFleetsMilitaryFirepower(this.targetColony.GetDefendingFleets(),false);
            return planetaryDefense;
        }

        /// <summary>
        /// extraData is refreshed on every call. The progress event is chosen when notificationTTL
        /// reaches 0 while ttl is nonzero. Once ttl is at or below 0 and launchEndGNN is set, the
        /// remaining points decide between failure and success.
        /// </summary>
        public override void CheckGNNEventName(ref string eventName)
        {
            this.extraData = this.RemainingPoints.ToString();
            if(this.launched == true){
                if(this.notificationTTL == 0 && this.ttl != 0){
                    eventName = this.templateEvent.gnnEventProgress;
                }else if(this.ttl <= 0 && this.launchEndGNN == true){
                    if(this.RemainingPoints > 0){
                        eventName = this.templateEvent.gnnEventFailure;
                    }else{
                        eventName = this.templateEvent.gnnEventSuccess;
                    }
                }
            }
        }

        /// <summary>
        /// Maps three GNN event keys to their own sound types. Any other key falls back to the
        /// discovered sound.
        /// </summary>
        public override string GetNotificationTypeName(string gnnEvent)
        {
            string soundTypeId;
            soundTypeId = "notification_gnn_comet_discovered";
            if (gnnEvent == "gnn_event_comet_partially_destroyed")
            {
              soundTypeId = "notification_gnn_comet_partially_destroyed";
            }else if (gnnEvent == "gnn_event_comet_success")
            {
              soundTypeId = "notification_gnn_comet_success";
            }else if (gnnEvent == "gnn_event_comet_failure")
            {
              soundTypeId = "notification_gnn_comet_failure";
            }

            return soundTypeId;
        }
    }
}
