/*
 * Represents a ship made of a root and its children: the root keeps the child list, and a
 * destroyed child is replaced by ships of another blueprint instead of simply dying. The root
 * constructor registers the root with the battlefield in a no-processing state and seeds one child
 * on the same base ship. A child's OnDestroyed passes control to the root's OnSplit, which spawns
 * replacements, drops the child and finishes its destruction through the base path. When no
 * children remain, the root itself is removed.
 */
using Backend.Fleets;
using System;
using System.Collections.Generic;
using UnityEngine;
namespace Backend.Tactical
{
    [Serializable]
    [GameData]
    public class TacticalAmoeba : TacticalShip
    {
        /// <summary>
        /// Set only on children; the root leaves it null.
        /// </summary>
        public TacticalAmoeba root;

        /// <summary>
        /// The children the root still tracks; when it empties, OnSplit removes the root from the
        /// battlefield.
        /// </summary>
        public List<TacticalAmoeba> childs;
        public bool isRoot;
        public bool alreadySplitted;
        public TacticalAmoeba()
        {

        }
        /// <summary>
        /// Builds a child through the base constructor and links it back to its root.
        /// </summary>
        public TacticalAmoeba(TacticalAmoeba root, Battlefield battlefield, TaskForce ownerForce, Ship baseShip) : base(battlefield, ownerForce, baseShip)
        {
            this.root = root;
        }
        /// <summary>
        /// Builds the root: it does not call the base constructor with arguments, so it sets the
        /// fields, reports itself and joins its side's ship list by hand.
        /// </summary>
        public TacticalAmoeba(Battlefield battlefield, TaskForce ownerForce, Ship baseShip)
        {
            if (battlefield == null)
                Debug.LogException(new ArgumentNullException("battlefield", "A TacticalObjectBase instanciation was attempted without a battlefield!"));

            this.battlefield = battlefield;
            this.battlefield.ReportObject(this);

            this.ownerForce = ownerForce;
            this.baseShip = baseShip;
            physicsType = PhysicsType.None;

            if (baseShip != null)
                AssignBaseBlueprint(baseShip.blueprint);

            attackersHistory = new TacticalShip[5];

            battlefield.ships[(int)ownerForce.side].Add(this);

            AssignState(State.NoProcessAtAll);

            ownerSquadron = new TacticalSquadron();
            ownerSquadron.Delete();

            childs = new List<TacticalAmoeba>();
            var tac = new TacticalAmoeba(this, battlefield, ownerForce, baseShip);
            childs.Add(tac);
            isRoot = true;
        }
        void OnSplit(TacticalAmoeba target)
        {
            if (alreadySplitted)
                return;

            if(target.blueprint.hull.spawnCount > 0)
            {
                var count = target.blueprint.hull.spawnCount;
                // The replacement blueprint is found by hull key among the owner's known
                // blueprints; if none matches, nothing spawns, but the child is still removed
                // below.
                var bluePrint = owner.knownBlueprints.Find(b => b.hull.key == target.blueprint.hull.spawnOnDeath);
                if (bluePrint != null)
                {
                    // With spawnCount 3, the destroyed child becomes three new children at its
                    // position, each in its own new squadron, so childs grows by two.
                    for(int a = 0; a < count; a++)
                    {
                        var newAmoeba = new TacticalAmoeba(this, battlefield, ownerForce, null);
                        newAmoeba.AssignBaseBlueprint(bluePrint);
                        newAmoeba.position = target.position;
                        var sq = ownerForce.CreateSquadron();
                        sq.AddShip(newAmoeba, true);
                        battlefield.PushMessage(new MessageTacticalSquadronAction(newAmoeba.ID, sq.ID, -1, MessageTacticalSquadronAction.ActionType.CreateWithShip), true);
                        childs.Add(newAmoeba);
                    }
                }
                else
                {
                    Debug.LogError("could not find blueprint with hull: " + target.blueprint.hull.spawnOnDeath);
                }
            }

            childs.Remove(target);
            // The flag must be set before OnDestroyed so that call takes the base path instead of
            // re-entering OnSplit.
            target.alreadySplitted = true;
            target.OnDestroyed();
            if (childs.Count == 0)
                battlefield.ObliterateShips(new List<TacticalShip> { this });
        }

        public override void OnDestroyed()
        {
            // The root, and children that were already split, go straight to base destruction.
            if(root != null && !isRoot && !alreadySplitted)
                root.OnSplit(this);
            else
                base.OnDestroyed();
        }
    }
}
