/*
 * Runs timed random events turn by turn and reports them as GNN messages and notifications.
 * ProcessEvent is the per-turn driver: it calls the ApplyAttributes hook, pushes back the next
 * possible random-event turn of the affected civilizations, counts down ttl and notificationTTL,
 * and asks MakeCustomGNNLaunch to report the event, returning true once the event is over.
 * MakeCustomGNNLaunch builds a GNN context from the targeted star, colony or civilization, lets
 * CheckGNNEventName choose the start, progress or end event key, dispatches the message and
 * appends notifications. SupernovaEvent and PlagueEvent add research-point goals that can end an
 * event early.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Backend.Core;
using Backend.Galaxy;
using Backend.Notifications;
using Backend.Fleets;
using Backend.Civilizations;
using Backend.Settlements;
using UnityEngine;

namespace Backend.RandomEvents
{
    /// <summary>
    /// Base event with no effects of its own; subclasses add them through the ApplyAttributes,
    /// OnFailed and CheckGNNEventName hooks.
    /// </summary>
    [GameDataAttribute]
	public class RandomEventBase : ObjectBase
	{
        /// <summary>
        /// Keys looked up in templateEvent.attributes; their values are strings and are parsed
        /// where they are used.
        /// </summary>
        protected const string CURE_ICON = "cureIcon";
        protected const string CURE_NAME = "cureName";
        protected const string RESEARCH_POINTS_NEEDED = "researchPointsNeeded";

        /// <summary>
        /// Only one of targetStar and targetCiv is set by the constructors, and that choice decides
        /// who is delayed, who receives the message and where the notification points.
        /// </summary>
        public Star targetStar = null;
        public Civilization targetCiv = null;
        public Colony targetColony = null;
        public RandomEvent templateEvent;
        
        /// <summary>
        /// Turns left, taken from the template's duration; ProcessEvent decrements it and the event
        /// ends on the call that brings it to 0.
        /// </summary>
        public int ttl;
        public bool launched = false;
        public bool launchEndGNN = false;
        public int randomChance;
        public int ocurrenceChance;
        public string extraData = string.Empty;
        /// <summary>
        /// Turns until the next full GNN report; at -1, the base default, it never counts down and
        /// so never triggers the periodic report.
        /// </summary>
        public int notificationTTL = -1;
        public string ucpName = string.Empty;

        /// <summary>
        /// When set, otherCiv adds its race to the GNN context and also receives the notification;
        /// navNode, when set, replaces the main colony as the place the notification points to.
        /// </summary>
        public Civilization otherCiv = null;
        public NavigationNode navNode = null;

        public RandomEventBase()
        {
        }

        /// <summary>
        /// Civilization-targeted event; targetCiv must not be null, since ProcessEvent and the GNN
        /// code dereference it whenever targetStar is null.
        /// </summary>
        public RandomEventBase(Universe localUniverse, RandomEvent template, Civilization targetCiv, Colony targetColony = null) : base(localUniverse)
        {
            extraData       = string.Empty;
            ucpName         = string.Empty;
            notificationTTL = -1;
            templateEvent   = template;
            ttl             = templateEvent.duration;
            this.targetCiv    = targetCiv;
            this.targetColony = targetColony;
            otherCiv        = null;
        }

        public RandomEventBase(Universe localUniverse, RandomEvent template, Star targetStar) : base(localUniverse)
        {
            extraData       = string.Empty;
            ucpName         = string.Empty;
            notificationTTL = -1;
            templateEvent   = template;
            ttl             = templateEvent.duration;
            this.targetStar = targetStar;
        }

        /// <summary>
        /// Returns true when the event should be removed, either because ttl reached 0 or because
        /// its target no longer stands. Example with a duration of 3: the calls leave ttl at 2, 1
        /// and then 0, so only the third call returns true.
        /// </summary>
        public bool ProcessEvent()
        {
                // The hook runs before ttl is decremented, so a subclass that sets ttl to 1 here
                // ends the event on this same call.
                ApplyAttributes();

                // Every civilization at the target star, or else the target civilization, is kept
                // from receiving another random event for RANDOM_EVENT_PERIODICITY turns.
                if (targetStar != null)
                {
                    foreach (Civilization objCiv in targetStar.GetCivilizations())
                    objCiv.nextPossibleRandomEventTurn = universe.turn + MajorCivilization.RANDOM_EVENT_PERIODICITY;
                }
                else
                {
                    targetCiv.nextPossibleRandomEventTurn = universe.turn + MajorCivilization.RANDOM_EVENT_PERIODICITY;
                }

                ttl--;            

                // A positive count is decremented, so a subclass that starts it at cooldown + 1 is
                // at cooldown after the first turn.
                if (notificationTTL > 0)
                {
                    notificationTTL--;
                }
                // These early returns end the event without any GNN report and without setting
                // launched.
                if ((this is SupernovaEvent) && targetStar != null && !targetStar.GetColonies().Any())
                {
                    return true;
                }
                else if (targetColony != null && targetColony.IsDeleted())
                {
                    return true;
                }
                else if (targetCiv != null && !targetCiv.IsAlive)
                {
                    return true;
                }
                else
                {
                    // The report is sent before launched is set, so on the first processed turn
                    // MakeCustomGNNLaunch sees launched as false and sends the full start message.
                    if (templateEvent != null)
                    {
                        MakeCustomGNNLaunch(templateEvent.gnnEvent);
                    }
                }

                if (!launched)
                {
                    launched = true;
                }

                // The report above has already seen notificationTTL at 0 and sent a full message;
                // the countdown restarts only while the event still has turns left.
                if (notificationTTL == 0 && ttl != 0)
                {
                    notificationTTL = RandomEvent.notificationCooldown;
                }

                return this.ttl == 0;
            }

        public virtual void ApplyAttributes()
        {
        }

        public virtual void OnFailed()
        {
        }

        public virtual string GetNotificationTypeName(string gnnEvent)
        {
            GNNEvent gnnEvent1 = SerializedData<GNNEvent>.Get(gnnEvent);

            return gnnEvent1.notificationTypeName;
        }

        /// <summary>
        /// Acts only for the hyperspace flux start key, appending a scripted notification to every
        /// major civilization.
        /// </summary>
        private void sendNotifications(string gnnEventKey)
        {
            if (gnnEventKey == "gnn_event_hyperspace_flux_start")
            {
                string notificationType = "notification_gnn_hyperspace_flux_start";
                {
                    foreach (Civilization majorCivilization in universe.MajorCivilizations.Cast<Civilization>())
                    {
                        majorCivilization.AppendNotification(new NotificationScripted(SerializedData<NotificationType>.Get(notificationType)), -1);
                    }
                }
            }
        }

        /// <summary>
        /// Reports only when the event is flagged to always notify or the local player's
        /// civilization is involved. A full message goes out on the first turn, on the final turn
        /// or when notificationTTL has counted down to 0; on other turns only sendNotifications
        /// runs.
        /// </summary>
        public void MakeCustomGNNLaunch(string gnnEventKey)
        {
            // If GNN is always active or local player is here
            if (!SerializedData<GNNEvent>.Has(gnnEventKey))
            {
                string errorMessage = "[RandomEventBase] GNN Event: {0} do not exist in GNNEvent.yaml. Please check it!";
                errorMessage = StringEnrichment.Format(errorMessage, gnnEventKey);
                Client.LogError(errorMessage);
            }
            else
            {
                GNNEvent gnnEvent = SerializedData<GNNEvent>.Get(gnnEventKey);

                // Sets the flag on the GNNEvent object returned by Get, so the check below lets
                // this event through for any player.
                if (gnnEventKey == "gnn_event_hyperspace_flux_start") { gnnEvent.allwaysNotifyGNN = true; }

                if (gnnEvent.allwaysNotifyGNN || (targetStar != null && (targetStar.GetCivilizations().Contains(Client.GetLocalPlayerCivilization())))
                    || (targetCiv != null && targetCiv == Client.GetLocalPlayerCivilization()))
                {
                    // If not at the first turn of existance add GNN
                    if (launched && ttl != 0 && notificationTTL != 0)
                    {
                        // Between full reports nothing is dispatched; sendNotifications does
                        // nothing for keys other than the hyperspace flux start.
                        sendNotifications(gnnEventKey);
                    }
                    else
                    {
                        MessageGNNEvent message = null;
                        NavigationNode notificationLocation = null;
                        List<int> eventReceivers = new List<int>();

                        // GNNEvent Context Creation
                        GNNEvent.GNNEventContext gnnContext = new GNNEvent.GNNEventContext();
                        gnnContext.SetUCPNameKey(ucpName);

                        // With no star, a targeted colony supplies location, race and planet
                        // names; otherwise the target civilization's main colony does, if it has a
                        // placement.
                        if (targetStar == null)
                        {
                            if (targetColony != null)
                            {
                                notificationLocation = targetColony.Placement;
                                gnnContext.SetRaceType(targetColony.Owner.race);
                                gnnContext.SetColonyNameKey(targetColony.ColonizedPlanet.GetNameKey());
                                gnnContext.SetColonyNameSuffixKey(targetColony.ColonizedPlanet.GetNameSuffixKey());
                            }
                            else if (targetCiv.GetMainColony().Placement != null)
                            {
                                // navNode takes precedence over the main colony's placement as the
                                // notification location.
                                if (navNode != null) {
                                    notificationLocation = navNode;
                                }
                                else {
                                    notificationLocation = targetCiv.GetMainColony().Placement;
                                }
                                gnnContext.SetRaceType(targetCiv.race);
                                gnnContext.SetColonyNameKey(targetCiv.GetMainColony().ColonizedPlanet.GetNameKey());
                                gnnContext.SetColonyNameSuffixKey(targetCiv.GetMainColony().ColonizedPlanet.GetNameSuffixKey());

                                if (otherCiv != null)
                                {
                                    gnnContext.SetOtherRaceType(otherCiv.race);
                                }
                            }

                            // The target civilization is the only receiver here, even when a
                            // colony was targeted.
                            eventReceivers.Add(targetCiv.ID);
                        }
                        else
                        {
                            RaceType raceType;
                            Civilization civ;

                            IEnumerable<Civilization> civsInStar = targetStar.GetCivilizations();

                            // raceType is the first civilization's race in both branches; only the
                            // civilization used to look up the colony name changes, preferring the
                            // local player.
                            if (civsInStar.Contains(Client.GetLocalPlayerCivilization()))
                            {
                                raceType = civsInStar.First().race;
                                civ = Client.GetLocalPlayerCivilization();
                            }
                            else
                            {
                                raceType = civsInStar.First().race;
                                civ = civsInStar.First();
                            }

                            string colonyName = string.Empty;
                            string colonySuffixName = string.Empty;

                            // Each colony owned by that civilization overwrites the names, so the
                            // last one in the star's list wins; with none, the names stay empty.
                            foreach (Colony colony in targetStar.GetColonies().ToArray<Colony>())
                            {
                                if (civ == colony.Owner)
                                {
                                    colonyName = colony.ColonizedPlanet.GetNameKey();
                                    colonySuffixName = colony.ColonizedPlanet.GetNameSuffixKey();
                                }
                            }

                            gnnContext.SetRaceType(raceType);
                            gnnContext.SetColonyNameKey(colonyName);
                            gnnContext.SetColonyNameSuffixKey(colonySuffixName);
                            gnnContext.SetStarNameKey(targetStar.GetNameKey());

                            // Every civilization at the star receives the message, and the star
                            // itself is the notification location.
                            eventReceivers.AddRange(targetStar.GetCivilizations().Select(m => m.ID));
                            notificationLocation = targetStar;
                        }

                        // Starts from the template's main event key; CheckGNNEventName may replace
                        // it with a progress, end, success or failure key, and that replaced key
                        // also selects the notification type below.
                        string gnnEventName = templateEvent.gnnEvent;
                        CheckGNNEventName(ref gnnEventName);

                        message = new MessageGNNEvent(eventReceivers, new GNNEvent.GNNEventData(gnnEventName, templateEvent.gnnEventTypeName, gnnContext));

                        if (gnnEventKey == "gnn_event_hyperspace_flux_start") { message.alwaysNotifyGNN = true; }

                        // Dispatching the message
                        DispatchMessage(message);

                        // Notification Launch
                        string notificationTypeName = GetNotificationTypeName(gnnEventName);

                        // An empty notification type name skips notifications while the message is
                        // still dispatched.
                        if (notificationTypeName != string.Empty)
                        {
                            NotificationGNNEvent notificationGnn = new NotificationGNNEvent(notificationLocation, SerializedData<NotificationType>.Get(notificationTypeName), gnnContext);

                            // For all civ
                            if (message.alwaysNotifyGNN)
                            {
                                IEnumerable<Civilization> civs = universe.MajorCivilizations.Cast<Civilization>();
                                foreach (Civilization civZ in civs)
                                {
                                    civZ.AppendNotification(notificationGnn, -2);
                                }
                            }
                            // Star exclusive
                            else if (targetStar != null)
                            {
                                IEnumerable<Civilization> civs = targetStar.GetCivilizations();
                                foreach (Civilization civ in civs)
                                {
                                    civ.AppendNotification(notificationGnn, -2);
                                }
                            }
                            // Only the target civilization and the other civilization are notified
                            else
                            {
                                // The receiver is read back from the message, built above from
                                // targetCiv.ID.
                                Civilization targetCivilization = universe.GetCivilizationByID(message.GetTargetCivilizationID());
                                targetCivilization.AppendNotification(notificationGnn, -2);

                                if (otherCiv != null)
                                {
                                    otherCiv.AppendNotification(notificationGnn, -2);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The message is dispatched and gnn.triggered set only when this universe is not the
        /// server.
        /// </summary>
        private void DispatchMessage(MessageGNNEvent messageGNNEvent)
        {
            if (!universe.IsServer)
            {
                universe.gnn.triggered = true;
                universe.DispatchMessage(messageGNNEvent);
            }
        }

        private void LaunchNotification(Civilization civilization, NavigationNode contextNode, string notificationTypeName)
        {
        }

        /// <summary>
        /// On the final turn of an event with launchEndGNN set, the end key replaces the start key.
        /// </summary>
        public virtual void CheckGNNEventName(ref string eventName)
        {
            if (this.ttl == 0 && launchEndGNN)
            {
                eventName = templateEvent.gnnEventEnd;
            }
        }
    }
    /// <summary>
    /// Star event won when the research points gathered at the star reach the template's goal, and
    /// lost when turnsToConversion runs out first.
    /// </summary>
    [GameDataAttribute]
    public class SupernovaEvent : RandomEventBase
    {
        private const string TURNS_TO_CONVERSION = "turnToConversion";
        private const string COOLDOWN = "cooldown";

        public int rpObtained;
        public string icon;
        public string cureName;
        public int turnsToConversion;
        public float modifier = 1.0f;
        public int turnsToApply = 1;

        public SupernovaEvent()
        {
        }

        public SupernovaEvent(Universe localUniverse, RandomEvent template, Star star) : base (localUniverse, template, star)
        {
            // Starting at cooldown + 1 makes the first periodic progress report come cooldown + 1
            // turns after the event starts.
            notificationTTL = RandomEvent.notificationCooldown + 1;

            launchEndGNN = true;

            icon = templateEvent.attributes[CURE_ICON];
            cureName = templateEvent.attributes[CURE_NAME];
            turnsToConversion = int.Parse(templateEvent.attributes[TURNS_TO_CONVERSION]);
        }

        /// <summary>
        /// Both exits set ttl to 1, so the decrement in ProcessEvent brings it to 0 and the event
        /// ends on this turn.
        /// </summary>
        public override void ApplyAttributes()
        {
            if (rpObtained >= int.Parse(templateEvent.attributes[RESEARCH_POINTS_NEEDED]))
            {
                ttl = 1;
            }

            turnsToConversion--;
            if (turnsToConversion == 0)
                ttl = 1;

            // turnsToApply starts at 1, so InitialTurn stays true through the first call and turns
            // false after the second.
            turnsToApply--;

            // launched is set at the end of the first ProcessEvent call, so from the second turn
            // on, each call moves the next supernova availability to turn + 1 + cooldown.
            if (launched)
            {
                universe.supernovaNextTurnAvailable = universe.turn + 1 + int.Parse(templateEvent.attributes[COOLDOWN]);
            }
        }

        /// <summary>
        /// Turns the target star into a supernova.
        /// </summary>
        public override void OnFailed()
        {
            targetStar.DoSupernova();
        }

        public int RemainingPoints { get { return int.Parse(templateEvent.attributes[RESEARCH_POINTS_NEEDED]) - rpObtained; } }
        /// <summary>
        /// The division is done in float because the research total is a float. Example: 100 points
        /// remaining at 30 per turn gives 3.33, rounded up to 4, plus 1 gives 5; the result is
        /// never below 1.
        /// </summary>
        public int ETA { get { return Math.Max(1, (int)Math.Ceiling(RemainingPoints / GetTotalResearchPoints()) + 1); } }
        /// <summary>
        /// Fraction of the goal reached, such as 50 of 200 giving 0.25; ProjectedProgress adds one
        /// more turn of the star's research and caps the result at 1.
        /// </summary>
        public float Progress { get { return rpObtained / Utils.ParseFloat(templateEvent.attributes[RESEARCH_POINTS_NEEDED]); } }
        public float ProjectedProgress { get { return Math.Min(1.0f, (rpObtained + GetTotalResearchPoints()) / Utils.ParseFloat(templateEvent.attributes[RESEARCH_POINTS_NEEDED])); } }

        public bool InitialTurn { get { return turnsToApply >= 0; } }

        public float GetTotalResearchPoints()
        {
            float total = 0.0f;
            foreach (Colony colony in targetStar.GetColonies())
            {
                total += colony.GetResearchPoints();
            }

            return total;
        }

        /// <summary>
        /// extraData is refreshed with the remaining points every time the name is checked.
        /// </summary>
        public override void CheckGNNEventName(ref string eventName)
        {
            extraData = RemainingPoints.ToString();

            if (launched)
            {
                if (notificationTTL == 0 && ttl != 0)
                {
                    eventName = templateEvent.gnnEventProgress;
                }
                else
                {
                    // When the event ends with turnsToConversion at or below 0 the failure key is
                    // used, even if the research goal was also met; otherwise the success key is
                    // used.
                    if (ttl <= 0 && launchEndGNN)
                    {
                        if (turnsToConversion <= 0)
                        {
                            eventName = templateEvent.gnnEventFailure;
                        }
                        else
                        {
                            eventName = templateEvent.gnnEventSuccess;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Colony event carrying a food output modifier, ended early when research points reach the
    /// template's goal.
    /// </summary>
    [GameDataAttribute]
    public class PlagueEvent : RandomEventBase
    {
        private const string FOOD_OUTPUT_MODIFIER = "foodOutputModifier";

        public int rpObtained;
        public string icon;
        public string cureName;
        public float modifier = 1.0f;
        public int turnsToApply = 1;

        public PlagueEvent()
        {
        }

        public PlagueEvent(Universe localUniverse, RandomEvent template, Civilization civ, Colony colony) : base(localUniverse, template, civ, colony)
        {
            // The modifier is only parsed and stored here; this class applies it nowhere.
            modifier = Utils.ParseFloat(templateEvent.attributes[FOOD_OUTPUT_MODIFIER]);

            notificationTTL = RandomEvent.notificationCooldown + 1;

            launchEndGNN = true;

            icon = templateEvent.attributes[CURE_ICON];
            cureName = templateEvent.attributes[CURE_NAME];
        }

        /// <summary>
        /// As in SupernovaEvent, setting ttl to 1 ends the event on this turn once the goal is
        /// reached.
        /// </summary>
        public override void ApplyAttributes()
        {
            if (rpObtained >= int.Parse(templateEvent.attributes[RESEARCH_POINTS_NEEDED]))
            {
                ttl = 1;
            }

            turnsToApply--;
        }

        public int RemainingPoints { get { return int.Parse(templateEvent.attributes[RESEARCH_POINTS_NEEDED]) - rpObtained; } }
        /// <summary>
        /// Returns 0 while the colony produces no research, instead of dividing by zero; otherwise
        /// it rounds remaining / per-turn up, adds 1 and keeps the result at 1 or more.
        /// </summary>
        public int ETA { get { return targetColony.GetResearchPoints() > 0 ? Math.Max(1, (int)Math.Ceiling(RemainingPoints / targetColony.GetResearchPoints()) + 1) : 0; } }
        public float Progress { get { return rpObtained / Utils.ParseFloat(templateEvent.attributes[RESEARCH_POINTS_NEEDED]); } }
        public float ProjectedProgress { get { return Math.Min(1.0f, (rpObtained + targetColony.GetResearchPoints()) / Utils.ParseFloat(templateEvent.attributes[RESEARCH_POINTS_NEEDED])); } }

        public bool InitialTurn { get { return turnsToApply >= 0; } }

        /// <summary>
        /// Unlike the base hook, the end key is chosen whenever ttl reaches 0, whatever
        /// launchEndGNN holds; on other turns the progress key is used only when the notification
        /// countdown is at 0.
        /// </summary>
        public override void CheckGNNEventName(ref string eventName)
        {
            extraData = RemainingPoints.ToString();

            if (launched)
            {
                if (ttl == 0)
                {
                    eventName = templateEvent.gnnEventEnd;
                }
                else
                {
                    if (notificationTTL == 0)
                    {
                        eventName = templateEvent.gnnEventProgress;
                    }
                }
            }
        }
    }
}
