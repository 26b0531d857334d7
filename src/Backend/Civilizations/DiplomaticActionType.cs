/*
 * Defines the game-data actions a civilization issues for credit demands and donations, planet
 * flags, replies to requests, tech sharing and blueprint upgrades. Each constructor passes an
 * ActionType and an ID to the GameAction base and copies the other participants' IDs or objects
 * into public fields. Several actions override GetTelemetryClientEvent, which turns the stored IDs
 * back into civilizations through the Universe. That method returns null unless the game has a
 * local player (ID above 0) and the civilization being reported is the local one. Otherwise it
 * fills an event with the game ID, race, AI flag and turn, plus fields for that action.
 */
using QiHe.Yaml.Grammar;
using static Telemetry;
using Backend.Core;
using Backend.Fleets;
using Backend.Research;
using Backend.Settlements;
using System.Collections.Generic;

namespace Backend.Civilizations
{
    /// <summary>
    /// Holds a credit demand with its amount, the civilization that is to give and the accepted or
    /// rejected result, which the caller supplies at construction.
    /// </summary>
    [GameData]
    public class ActionDemandCredits : GameAction
    {
        /// <summary>
        /// Kept as a float but written to telemetry through an int cast, which truncates, so a
        /// demand of 49.9 is logged as 49.
        /// </summary>
        public float demandingAmount;
        public int giverID;
        public bool isAccepted;
        /// <summary>
        /// Leaves every field at its default (0 and false); only the four-argument constructor
        /// fills them.
        /// </summary>
        public ActionDemandCredits()
        {

        }

        /// <summary>
        /// The source civilization's ID goes to the base action, while the target civilization's ID
        /// is stored as giverID.
        /// </summary>
        public ActionDemandCredits(Civilization source, Civilization target, float amount, bool isDemandAccepted) : base(ActionType.DemandCredits, source.ID)
        {
            this.giverID = target.ID;
            this.demandingAmount = amount;
            this.isAccepted = isDemandAccepted;

        }

        public override TelemetryEvent GetTelemetryClientEvent(Backend.Core.Universe universe)
        {
            // The civilization found through the base action's targetID is reported as the player,
            // and the event is only built when a local player exists and that civilization is the
            // local one.
            Civilization targetedCiv = universe.GetCivilizationByID(this.targetID);
            if (universe.GetLocalPlayerID() <= 0 || targetedCiv.ID != universe.GetLocalCivID())
            {
                return null;
            }
            TelemetryEvent telemetryEvent = Telemetry.CreateTelemetryEvent("DemandCredits");
            if (telemetryEvent == null)
            {
                return null;
            }
            telemetryEvent.Add("game_id", Backend.Core.Client.Get().GetGameID());
            // Custom races report their stereotype in place of their own key.
            string value = targetedCiv.race.key;
            if (targetedCiv.race.isCustom)
            {
                value = targetedCiv.race.stereotype;
            }
            telemetryEvent.Add("player_race_key", value);
            telemetryEvent.Add("is_custom_race", targetedCiv.race.isCustom);
            telemetryEvent.Add("is_artificial_intelligence", targetedCiv.IsAIControlled());
            telemetryEvent.Add("turn_number", universe.turn);
            // The giver's race key is written as it is, without the custom-race substitution used
            // for the player.
            Civilization giverCiv = universe.GetCivilizationByID(this.giverID);
            telemetryEvent.Add("target_race_key", giverCiv.race.key);
            telemetryEvent.Add("demanded_amount", (int)this.demandingAmount);
            telemetryEvent.Add("demand_accepted", this.isAccepted);
            return telemetryEvent;
        }
    }

    [GameData]
	public class ActionDonateCredits : GameAction
	{
		public float donationAmount;

		public int receiverID;

		public ActionDonateCredits()
		{
		}

		/// <summary>
		/// The base action gets the source civilization's ID, and the target civilization's ID
		/// becomes receiverID.
		/// </summary>
		public ActionDonateCredits(Civilization source, Civilization target, float amount) : base(ActionType.DonateCredits, source.ID)
		{

            this.receiverID = target.ID;
            this.donationAmount = amount;

		}

        public override TelemetryEvent GetTelemetryClientEvent(Backend.Core.Universe universe)
        {
            // Gated like the demand event: there must be a local player and the targetID
            // civilization must be the local one.
            Civilization targetedCiv = universe.GetCivilizationByID(this.targetID);
            if (universe.GetLocalPlayerID() <= 0 || targetedCiv.ID != universe.GetLocalCivID())
            {
                return null;
            }
            TelemetryEvent telemetryEvent = Telemetry.CreateTelemetryEvent("DemandCredits");
            if (telemetryEvent == null)
            {
                return null;
            }
            telemetryEvent.Add("game_id", Backend.Core.Client.Get().GetGameID());
            string value = targetedCiv.race.key;
            if (targetedCiv.race.isCustom)
            {
                value = targetedCiv.race.stereotype;
            }
            telemetryEvent.Add("player_race_key", value);
            telemetryEvent.Add("is_custom_race", targetedCiv.race.isCustom);
            telemetryEvent.Add("is_artificial_intelligence", targetedCiv.IsAIControlled());
            telemetryEvent.Add("turn_number", universe.turn);
            // The receiver's race key is reported without the custom-race substitution used for
            // the player.
            Civilization receiverCiv = universe.GetCivilizationByID(this.receiverID);
            telemetryEvent.Add("target_race_key", receiverCiv.race.key);
            // The int cast truncates, so a donation of 20.7 is logged as 20.
            telemetryEvent.Add("donation_amount", (int)this.donationAmount);
            return telemetryEvent;
        }
    }

	/// <summary>
	/// planetID starts at -1 until the constructor sets it, and the constructor also marks the
	/// action immediate.
	/// </summary>
	[GameData]
	public class ActionFlagPlanet : GameAction
	{
		public int planetID = -1;

		public ActionFlagPlanet()
		{
		}

		public ActionFlagPlanet(int civID, int planetID) : base(ActionType.FlagPlanet, civID)
		{
			this.planetID = planetID;
			this.immediate = true;
		}
	}	

	/// <summary>
	/// Carries the yes or no answer to the request identified by requestID; the base action
	/// receives the independent civilization's ID.
	/// </summary>
	[GameData]
	public class ActionIndependentRequestResponce : GameAction
	{
		public bool wasAccepted;

		public int requestID;

		public ActionIndependentRequestResponce()
		{
		}

		public ActionIndependentRequestResponce(int independentCivilizationID, int requestID, bool wasAccepted) : base(ActionType.IndependentRequestResponce, independentCivilizationID)
		{
			this.requestID = requestID;
			this.wasAccepted = wasAccepted;
		}
	}

	/// <summary>
	/// Unlike the other actions it stores the TechApplication object itself, not its ID, and
	/// telemetry reads its key directly.
	/// </summary>
	[GameData(order = 2)]
	public class ActionShareTechApplication : GameAction
	{
		public int receiverID;

		public TechApplication techAppToShare;

		public ActionShareTechApplication()
		{
		}

		public ActionShareTechApplication(Civilization source, Civilization target, TechApplication techAppToShare) : base(ActionType.ShareTechApplication, source.ID)
		{

			this.receiverID = target.ID;
			this.techAppToShare = techAppToShare;
		}

        public override TelemetryEvent GetTelemetryClientEvent(Backend.Core.Universe universe)
        {
            // Compares the raw targetID with the local civilization before any lookup, so
            // non-local actions exit without touching the Universe.
            if (universe.GetLocalPlayerID() <= 0 || targetID != universe.GetLocalCivID())
            {
                return null;
            }
            TelemetryEvent telemetryEvent = Telemetry.CreateTelemetryEvent("ShareTechApplication");
            if (telemetryEvent == null)
            {
                return null;
            }
            // targetID must resolve to a MajorCivilization, because the as-cast yields null
            // otherwise and reading race on the next line would throw.
            MajorCivilization majorCivilization = universe.GetCivilizationByID(this.targetID) as MajorCivilization;
            telemetryEvent.Add("game_id", Backend.Core.Client.Get().GetGameID());
            string value = majorCivilization.race.key;
            if (majorCivilization.race.isCustom)
            {
                value = majorCivilization.race.stereotype;
            }
            telemetryEvent.Add("player_race_key", value);
            telemetryEvent.Add("is_custom_race", majorCivilization.race.isCustom);
            telemetryEvent.Add("is_artificial_intelligence", majorCivilization.IsAIControlled());
            telemetryEvent.Add("turn_number", universe.turn);
            Civilization receiverCiv = universe.GetCivilizationByID(this.receiverID);
            telemetryEvent.Add("to_share_race_key", receiverCiv.race.key);
            // Logs the key of the shared TechApplication, while to_share_race_key names the
            // receiving civilization.
            telemetryEvent.Add("techApplication_key", techAppToShare.key);
            return telemetryEvent;
        }
    }

	[GameData]
	public class ActionUnflagPlanet : GameAction
	{
		public int planetID = -1;

		public ActionUnflagPlanet()
		{
		}

		public ActionUnflagPlanet(int civID, int planetID) : base(ActionType.UnflagPlanet, civID)
		{
			this.planetID = planetID;
			this.immediate = true;
		}
	}

	/// <summary>
	/// civID repeats the source ID passed to the base action, and blueprintID -1 stands for no
	/// single blueprint.
	/// </summary>
	[GameData]
	public class ActionUpgradeBlueprint : GameAction
	{
		public int blueprintID;

		public int civID;

		public ActionUpgradeBlueprint()
		{
		}

		public ActionUpgradeBlueprint(Civilization source, ShipBlueprint blueprint) : base(ActionType.UpgradeBlueprint, source.ID)
		{

			this.civID = source.ID;
			// A null blueprint is stored as -1, which GetTelemetryClientEvent reports as
			// allBlueprints = true.
			if (blueprint != null)
			{
				this.blueprintID = blueprint.ID;
			}
			else
			{
				this.blueprintID = -1;
			}
		}

        public override TelemetryEvent GetTelemetryClientEvent(Backend.Core.Universe universe)
        {
            TelemetryEvent result;
            // Gated on civID rather than targetID: there must be a local player and the upgrading
            // civilization must be the local one.
            if (universe.GetLocalPlayerID() <= 0 || civID != universe.GetLocalCivID())
            {
                result = null;
            }
            else
            {
                TelemetryEvent telemetryEvent = Telemetry.CreateTelemetryEvent("UpgradeShipBlueprint");
                if (telemetryEvent == null)
                {
                    result = null;
                }
                else
                {
                    // civID must resolve to a MajorCivilization, because the as-cast gives null
                    // otherwise and the race read would fail.
                    MajorCivilization majorCivilization = universe.GetCivilizationByID(this.civID) as MajorCivilization;
                    telemetryEvent.Add("game_id", Backend.Core.Client.Get().GetGameID());
                    string value = majorCivilization.race.key;
                    if (majorCivilization.race.isCustom)
                    {
                        value = majorCivilization.race.stereotype;
                    }
                    telemetryEvent.Add("player_race_key", value);
                    telemetryEvent.Add("is_custom_race", majorCivilization.race.isCustom);
                    telemetryEvent.Add("is_artificial_intelligence", majorCivilization.IsAIControlled());
                    telemetryEvent.Add("turn_number", universe.turn);
                    // The -1 branch still writes every key, using "none" and empty maps, so both
                    // kinds of event carry the same field set.
                    if (this.blueprintID == -1)
                    {
                        telemetryEvent.Add("allBlueprints", true);
                        telemetryEvent.Add("old_blueprint_name", "none");
                        telemetryEvent.Add("new_blueprint_name", "none");
                        telemetryEvent.Add("hull_key", "none");
                        telemetryEvent.Add("modules_upgraded", new Dictionary<string, string>());
                        telemetryEvent.Add("old_weapon_composition", new Dictionary<string, int>());
                        telemetryEvent.Add("new_weapon_composition", new Dictionary<string, int>());
                    }
                    else
                    {
                        telemetryEvent.Add("allBlueprints", false);
                        // blueprintID must name a ShipBlueprint in the Universe; any other object
                        // makes the cast null and GetName would throw.
                        ShipBlueprint shipBlueprint = universe.GetObject(this.blueprintID) as ShipBlueprint;
                        telemetryEvent.Add("old_blueprint_name", shipBlueprint.GetName());
                        telemetryEvent.Add("new_blueprint_name", shipBlueprint.GetUpgradedName());
                        telemetryEvent.Add("hull_key", shipBlueprint.hull.key);
                        telemetryEvent.Add("modules_upgraded", this.CreateModuleMap(shipBlueprint));
                        // Weapon compositions are only filled when the blueprint's weaponUpgrades
                        // reports a change, and empty maps are sent otherwise.
                        if (shipBlueprint.weaponUpgrades.hasChanged)
                        {
                            telemetryEvent.Add("old_weapon_composition", this.CreateWeaponMap(shipBlueprint.weaponUpgrades.oldWeapons));
                            telemetryEvent.Add("new_weapon_composition", this.CreateWeaponMap(shipBlueprint.weaponUpgrades.newWeapons));
                        }
                        else
                        {
                            telemetryEvent.Add("old_weapon_composition", new Dictionary<string, int>());
                            telemetryEvent.Add("new_weapon_composition", new Dictionary<string, int>());
                        }
                    }
                    result = telemetryEvent;
                }
            }
            return result;
        }

        /// <summary>
        /// Maps each replaced module key to its new module key and skips upgrades that have no
        /// previous module. The first upgrade for a key wins, so upgrades A→B then A→C give {A: B}.
        /// </summary>
        private Dictionary<string, string> CreateModuleMap(ShipBlueprint blueprint)
        {
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            for (int i = 0; i < blueprint.upgrades.Count; i++)
            {
                if (blueprint.upgrades[i].previousModule != null)
                {
                    if (!dictionary.ContainsKey(blueprint.upgrades[i].previousModule.key))
                    {
                        dictionary.Add(blueprint.upgrades[i].previousModule.key, blueprint.upgrades[i].newModule.key);
                    }
                }
            }
            return dictionary;
        }

        /// <summary>
        /// Sums slot counts per module key, so slots (a, 2), (a, 1) and (b, 4) give {a: 3, b: 4}.
        /// </summary>
        private Dictionary<string, int> CreateWeaponMap(List<WeaponSlot> weapons)
        {
            Dictionary<string, int> dictionary = new Dictionary<string, int>();
            for (int i = 0; i < weapons.Count; i++)
            {
                if (dictionary.ContainsKey(weapons[i].module.key))
                {
                    dictionary[weapons[i].module.key] += weapons[i].count;
                }
                else
                {
                    dictionary.Add(weapons[i].module.key, weapons[i].count);
                }
            }
            return dictionary;
        }
    }
}
