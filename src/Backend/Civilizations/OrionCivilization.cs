/*
 * Models the Orion guardian as a non-major civilization. It has no relationships, no contact
 * handling, zero upkeep and one blueprint built in the main constructor. When its fleet is
 * destroyed, it runs the base handling and then notifies the fleet. It rewards and credits the
 * destroyer, and records who killed it, on which turn and whether an AI did it. The getters read
 * that state.
 */
using System.Collections.Generic;
using UnityEngine;

using Backend.Achievements;
using Backend.AI;
using Backend.Civilizations;
using Backend.Core;
using Backend.Fleets;
using Backend.Galaxy;

namespace Backend.Civilizations
{
    [GameDataAttribute]
    public class OrionCivilization : Civilization
    {
        public static string TYPE = "OrionCivilization";

        public static readonly string RACE_KEY = "race_orions";
        public static readonly string RACE_BLUEPRINT = "design_orion_guardian";

        /// <summary>
        /// Only the main constructor fills this. After the parameterless constructor it is null,
        /// and so is knownBlueprints.
        /// </summary>
        public List<ShipBlueprint> blueprints;
        private Civilization guardianKiller;
        private bool guardianKilledByAI;
        /// <summary>
        /// -1 means the guardian has not been destroyed.
        /// </summary>
        private int guardianKilledTurn = -1;

        public OrionCivilization() { }

        public OrionCivilization(Player player, Universe localUniverse, GameRandom randomizer)
            : base(player, RACE_KEY, localUniverse, randomizer)
        {
            blueprints = new List<ShipBlueprint>();
            //Initialize blueprints
            blueprints.Add(ShipBlueprintTemplate.CreateBlueprint(universe, SerializedData<ShipBlueprintTemplate>.Get(RACE_BLUEPRINT), this));
        }

        public override bool IsMajorCivilization() { return false; }

        public override bool HasRelationshipWith(Civilization target) { return false; }

        public override bool HasMinorRelationshipWith(Civilization target) { return false; }

        public override void ContactCivilization(Civilization newContact, IPositionScanner contactedBy, IPositionDetectable detected) { }

        override public List<ShipBlueprint> knownBlueprints
        {
            get
            {
                return blueprints;
            }
        }

        public override float CalculateUpKeep()
        {
            return 0;
        }

        /// <summary>
        /// The base handler runs before the guardian-specific steps. The reward and achievement
        /// apply only when the destroyer is known.
        /// </summary>
        public override void OnFleetDestroyed(Fleet destroyedFleet, Civilization destroyedBy)
        {
            Debug.Log("Orion guardian has been destroyed by " + (destroyedBy != null ? destroyedBy.Name : "unknown") + "!");

            base.OnFleetDestroyed(destroyedFleet, destroyedBy);

            destroyedFleet.OnGuardianKilled();
            if (destroyedBy != null)
            { 
                destroyedBy.Reward(RaceType.RewardTypeEnum.TECH, 1, -1, "technode_orion_reward");

                destroyedBy.OnAchievementEvent(AchievementEventType.DEFEAT_ORION, 1);
            }

            // Killer and turn are stored even when destroyedBy is null. In that case the turn is
            // set but IsGuardianKilled still returns false.
            this.guardianKiller = destroyedBy;
            this.guardianKilledTurn = universe.turn;

            // Track whether the guardian was killed by an AI player
            if (guardianKiller != null && guardianKiller.IsAIControlled())
            {
                // Only ever set to true here; no code path clears it.
                this.guardianKilledByAI = true;
            }
        }

        public bool IsGuardianKilled()
        {
            // Needs both a known killer and a recorded turn. A kill with an unknown destroyer on
            // turn 40 sets the turn to 40 but still reports false.
            return guardianKiller != null && guardianKilledTurn != -1;
        }

        public Civilization GetGuardianKiller()
        {
            return guardianKiller;
        }

        public int GetGuardianKilledTurn()
        {
            return guardianKilledTurn;
        }

        public bool IsGuardianKilledByAIPlayer()
        {
            return guardianKilledByAI;
        }
    }
}
