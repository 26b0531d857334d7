/*
 * Lays out a fleet's squadrons in rows at the start of a tactical battle. PhalanxDeploy and
 * StrongMidDeploy drop fighter bays, give every other squadron a line formation, and sort them
 * into groups by hull. GetDeployList deals each group round-robin into rows sized to the
 * battlefield. DeployOnBattlefield then places the rows in two passes. The first pass steps X
 * outward per row and alternates squadrons above and below the row's centre line in Z. The second
 * pass shifts shorter rows in Z relative to the longest one.
 */
using Backend.Fleets;
using GameCore.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Backend.Tactical
{
    [GameData]
    public class TacticalDeployment
    {
        /// <summary>
        /// Gap along X between consecutive rows. GetDeployList also adds it to each squadron's
        /// height when estimating how many rows a group needs.
        /// </summary>
        public const float ROW_OFFSET = 3f;
        /// <summary>
        /// Gap along Z between neighbouring squadrons in a row; also added to a row's recorded
        /// length for each squadron.
        /// </summary>
        public const float COLUMN_OFFSET = 4f;

        /// <summary>
        /// Extra X spacing added after a group led by a structure that does not deploy on centre.
        /// </summary>
        public const float EXTRA_OFFSET_FOR_DEFENSIVE = 7f;

        public Battlefield battlefield;

        /// <summary>
        /// Length used by GetDeployList to decide how many rows a group is split into; set from the
        /// battle size in the constructor.
        /// </summary>
        public float battlefieldRadio;
        public bool startDeployOnCenter = false;

        public TacticalDeployment(Battlefield battlefield)
        {
            this.battlefield = battlefield;

            // Large and Medium battles get their own radius; every other size falls back to the
            // small one.
            if (battlefield.battleSize == Battlefield.BattleSize.Large)
            {
                battlefieldRadio = Battlefield.TACTICAL_GRID_RADIO_BIG;
            }
            else if (battlefield.battleSize == Battlefield.BattleSize.Medium)
            {
                battlefieldRadio = Battlefield.TACTICAL_GRID_RADIO_MEDIUM;
            }
            else
            {
                battlefieldRadio = Battlefield.TACTICAL_GRID_RADIO_SMALL;
            }
        }

        /// <summary>
        /// Static, so it is shared by every instance; DeployOnBattlefield overwrites it with the Z
        /// of the first squadron placed, but only when deploying on the right side.
        /// </summary>
        public static float Z_GRID_OFFSET = 0;

        /// <summary>
        /// Precondition: the first row of the first group must hold a squadron, because its task
        /// force supplies the start offset. Groups are placed in list order, each row further from
        /// the start along X. The second loop must visit rows in the same order as the first so its
        /// index lines up with rowInfoList.
        /// </summary>
        private void DeployOnBattlefield(List<List<DeployRow>> deployList, bool deployOnLeftSide)
        {
            float sideFactor;

            // -1 mirrors every X step so the left side grows toward negative X and the right side
            // toward positive X.
            if (deployOnLeftSide)
            {
                sideFactor = -1;
            }
            else
            {
                sideFactor = 1;
            }

            var someTFSquad = deployList[0][0].squadronList[0];
            float? deployXStart = 0;
            if (!someTFSquad.taskforce.startDeployOnCenter)
            {
                // Unless the task force deploys on centre, X starts at its deploy offset. For
                // example, an offset of 10 on the left side gives -10.
                deployXStart += someTFSquad.taskforce.deployOffset.x * sideFactor;
            }

            var column = deployXStart.Value;
            var rowZStart = 0f;
            var rowZEnd = 0f;
            var newRow = true;
            var topCol = 0;
            var maxRowThickness = 0f; // Max thickness between each segment

            var maxRowLength = 0f; // Max row lenght processed by the system
            var maxTopSquadronPosZ = 0f;
            var rowInfoList = new List<RowInfo>();

            var forceDeployOnRight = !deployOnLeftSide;

            int formationRow = 0;
            int? lastCheckTopCol = null;

            bool firstRow = true;
            bool firstSquadInTFInFirstRow = true;

            foreach (var taskForceList in deployList)
            {
                foreach (var row in taskForceList)
                {
                    var currentRowLength = 0f;
                    float? currentTopRowSquadronPos = null;

                    var currentRowBoxes = new RowInfo();

                    foreach (var squadron in row.squadronList)
                    {
                        if (newRow)
                        {
                            // The first squadron of each row moves X by the widest squadron of the
                            // previous row plus ROW_OFFSET, so even the first row starts 3 beyond
                            // the start. From a start of 10 on the right, row one is at 13; if its
                            // widest box is 5, row two is at 21.
                            column += (maxRowThickness + ROW_OFFSET) * sideFactor;
                            rowZStart = 0;
                            rowZEnd = -COLUMN_OFFSET;
                            maxRowThickness = 0;
                            topCol = 0;
                            newRow = false;
                            forceDeployOnRight = !deployOnLeftSide;

                            formationRow = 0;
                            lastCheckTopCol = null;

                            firstRow = true;
                        }

                        var offsetZ = 0f;

                        // Even number of Ships
                        if (squadron.ships.Count % 2 == 0)
                        {
                            // The expression reduces to the box centre's y minus the lead ship's
                            // y. With an odd ship count it stays 0.
                            offsetZ = (squadron.formationBox.height - (squadron.formationBox.height - (squadron.formationBox.GetCenter().y - squadron.leadShip.position.y)));
                        }

                        // Odd slots are placed downward, so the correction is mirrored.
                        if (topCol % 2 != 0)
                            offsetZ = offsetZ * -1;

                        float newRowPos;
                        // Even slots stack upward from rowZStart (starting at 0) and odd slots
                        // stack downward from rowZEnd (starting at -4). With heights of 6, the
                        // first three squadrons land at Z 3, -7 and 13.
                        if (topCol % 2 == 0)   // Place squadron in even row
                        {
                            newRowPos = rowZStart + (squadron.formationBox.height / 2) - offsetZ;
                        }
                        else   // Place squadron in odd row
                        {
                            newRowPos = (rowZEnd - (squadron.formationBox.height / 2)) + offsetZ;
                        }

                        // This flag is never reset, so it applies only to the very first squadron
                        // of the whole call.
                        if (firstSquadInTFInFirstRow)
                        {
                            if (!deployOnLeftSide)
                            {
                                Z_GRID_OFFSET = newRowPos;
                            }
                            firstSquadInTFInFirstRow = false;
                        }

                        if (squadron.leadShip.blueprint.hull.isStructure && squadron.leadShip.blueprint.hull.deployOnCenter)
                        {
                            // Column is not restored afterwards, so later squadrons and rows
                            // continue from X 0.
                            column = 0f;
                        }

                        squadron.SetPosition(new Vec3(column, 0, newRowPos));

                        if (topCol % 2 == 0)
                        {
                            rowZStart += squadron.formationBox.height + COLUMN_OFFSET;
                        }
                        else
                        {
                            rowZEnd -= squadron.formationBox.height + COLUMN_OFFSET;
                        }

                        topCol++;

                        if (squadron.formationBoxWidth > maxRowThickness)
                        {
                            maxRowThickness = squadron.formationBox.width;
                        }

                        currentRowLength += squadron.formationBox.height + COLUMN_OFFSET;

                        // Tracks the highest formation box y in the row; the alignment pass uses
                        // it.
                        if (currentTopRowSquadronPos == null || currentTopRowSquadronPos < squadron.formationBox.pos.y)
                            currentTopRowSquadronPos = squadron.formationBox.pos.y;

                        if (firstRow)
                        {
                            // First squad in each row is always in the center
                            squadron.initialFlank = TacticalSquadron.Flank.Center;
                            firstRow = false;
                        }
                        else
                        {
                            // The toggle below runs after the Center squadron too. On the right
                            // side a row goes Center, Left, Right, Left, and on the left side it
                            // goes Center, Right, Left, Right.
                            squadron.initialFlank = (forceDeployOnRight) ? TacticalSquadron.Flank.Right : TacticalSquadron.Flank.Left;
                        }

                        squadron.squadronFromLineCenter = formationRow;

                        forceDeployOnRight = !forceDeployOnRight;

                        // We consider a new wing every two squadrons
                        if (!lastCheckTopCol.HasValue || lastCheckTopCol + 2 == topCol)
                        {
                            formationRow ++;
                            lastCheckTopCol = topCol;
                        }
                    }

                    newRow = true;

                    currentRowBoxes.rowLenght = currentRowLength;
                    // A row is never empty, because GetDeployList creates a row only when adding a
                    // squadron, so the cast always has a value.
                    currentRowBoxes.topBoxPos = (float)currentTopRowSquadronPos;

                    rowInfoList.Add(currentRowBoxes);

                    // Only a strictly longer row replaces the maximum, so on ties the first row's
                    // top position is kept.
                    if (currentRowLength > maxRowLength)
                    {
                        maxRowLength = currentRowLength;
                        maxTopSquadronPosZ = (float)currentTopRowSquadronPos;
                    }
                }

                // After a structure group, X gains a further gap before the next group. The gap is
                // the first task force's deploy offset for centre structures, or
                // EXTRA_OFFSET_FOR_DEFENSIVE otherwise.
                if (taskForceList.Count > 0 && taskForceList[0].squadronList.Count > 0
                    && taskForceList[0].squadronList[0].leadShip.blueprint.hull.isStructure)
                {
                    if (taskForceList[0].squadronList[0].leadShip.blueprint.hull.deployOnCenter)
                    {
                        column += someTFSquad.taskforce.deployOffset.x * sideFactor;
                    }
                    else
                    {
                        column += EXTRA_OFFSET_FOR_DEFENSIVE * sideFactor;
                    }
                }

                newRow = true;
            }

            someTFSquad.taskforce.maxRowLenght = maxRowLength;

            int processRow = 0;
            foreach (var taskForceList in deployList)
            {
                foreach (var row in taskForceList)
                {
                    var processRowInfo = rowInfoList[processRow];
                    processRow++;

                    // Rows exactly as long as the longest are left where the first pass put them.
                    if (processRowInfo.rowLenght == maxRowLength)
                        continue;

                    // Example: with a longest row of 30 whose top box is at 12, a row of length 20
                    // with top 8 gets offset 5 - 12 + 8 = 1, and each squadron's Z drops by 1.
                    var offset = (((maxRowLength - processRowInfo.rowLenght) / 2) - maxTopSquadronPosZ + processRowInfo.topBoxPos);

                    foreach (var squadron in row.squadronList)
                    {
                        // This reads back the lead ship's current position, which the first pass
                        // set through SetPosition.
                        var newPosZ = squadron.leadShip.position.z - offset;
                        squadron.SetPosition(new Vec3(squadron.leadShip.position.x, 0, newPosZ));
                    }
                }
            }
        }

        public void PhalanxDeploy(List<TacticalSquadron> squadronList, bool deployOnLeftSide)
        {
            // Groups are added to deployList in a fixed order: structures, warships, battleships,
            // freighters, then unarmed. That order sets how far from the start along X each group
            // lands.
            var unarmedCivilian = new List<TacticalSquadron>();
            var structureTF = new List<TacticalSquadron>();
            var freighterTF = new List<TacticalSquadron>();
            var battleshipTF = new List<TacticalSquadron>();
            var warshipTF = new List<TacticalSquadron>();

            foreach (var squadron in squadronList)
            {
                //Skip fighters
                if (squadron is TacticalFighterBay)
                    continue;

                // Each squadron is reset to a line formation at the origin before measuring, so
                // formationBox sizes are taken from that formation.
                squadron.CreateFormation(SerializedData<TacticalFormationType>.Get("formation_line"), true);
                squadron.SetPosition(Vec3.zero);

                var hull = squadron.leadShip.blueprint.hull;

                // The unarmed check comes first, so an unarmed structure goes with the civilians.
                if (hull.isUnarmed)
                {
                    unarmedCivilian.Add(squadron);
                    continue;
                }
                else if (hull.isStructure)
                {
                    structureTF.Add(squadron);

                    if (hull.deployOnCenter)
                    {
                        // This marks the squadron's task force, and DeployOnBattlefield reads that
                        // flag to start at X 0.
                        squadron.taskforce.startDeployOnCenter = true;
                    }

                    continue;
                }

                // Class 6 is checked before the >= 4 range, so it never lands in battleshipTF.
                if (hull.hullClass == 6)
                {
                    freighterTF.Add(squadron);
                }
                else if (hull.hullClass >= 4)
                {
                    battleshipTF.Add(squadron);
                }
                else
                {
                    warshipTF.Add(squadron);
                }
            }

            var deployList = new List<List<DeployRow>>();

            if (structureTF.Count > 0)
                deployList.Add(GetDeployList(structureTF));

            if (warshipTF.Count > 0)
                deployList.Add(GetDeployList(warshipTF));

            if (battleshipTF.Count > 0)
                deployList.Add(GetDeployList(battleshipTF));

            if (freighterTF.Count > 0)
                deployList.Add(GetDeployList(freighterTF));

            if (unarmedCivilian.Count > 0)
                deployList.Add(GetDeployList(unarmedCivilian));

            this.DeployOnBattlefield(deployList, deployOnLeftSide);
        }

        /// <summary>
        /// Uses three groups (structures, other armed hulls, unarmed) with no hull class split, and
        /// does not set the task force's centre flag.
        /// </summary>
        public void StrongMidDeploy(List<TacticalSquadron> squadronList, bool deployOnLeftSide)
        {
            var unarmedCivilian = new List<TacticalSquadron>();
            var structureTF = new List<TacticalSquadron>();
            var warshipTF = new List<TacticalSquadron>();

            foreach (var squadron in squadronList)
            {
                //Skip fighters
                if (squadron is TacticalFighterBay)
                    continue;

                squadron.CreateFormation(SerializedData<TacticalFormationType>.Get("formation_line"), true);
                squadron.SetPosition(Vec3.zero);

                var hull = squadron.leadShip.blueprint.hull;

                if (hull.isUnarmed)
                {
                    unarmedCivilian.Add(squadron);
                }
                else if (hull.isStructure)
                {
                    structureTF.Add(squadron);
                }
                else
                {
                    warshipTF.Add(squadron);
                }
            }

            var deployList = new List<List<DeployRow>>();

            if (structureTF.Count > 0)
                deployList.Add(GetDeployList(structureTF));

            if (warshipTF.Count > 0)
                deployList.Add(GetDeployList(warshipTF));

            if (unarmedCivilian.Count > 0)
                deployList.Add(GetDeployList(unarmedCivilian));

            this.DeployOnBattlefield(deployList, deployOnLeftSide);
        }

        /// <summary>
        /// Splits one group into rows. The squadrons are sorted by hull class in descending order
        /// and dealt round-robin, and the rows are then reordered with the fewest squadrons first.
        /// </summary>
        private List<DeployRow> GetDeployList(List<TacticalSquadron> squadronList)
        {
            float totalHeight = 0;
            foreach (var squadron in squadronList)
            {
                totalHeight += squadron.formationBox.height;
                totalHeight += TacticalDeployment.ROW_OFFSET;
            }

            // Example: three squadrons of height 7 give (7+3)*3 = 30; with a radius of 20 that
            // makes 2 rows.
            var totalRow = (int)Math.Ceiling(totalHeight / battlefieldRadio);

            var orderedList = squadronList.OrderByDescending(squadron => squadron.leadShip.blueprint.hull.hullClass);

            var deployObj = new List<DeployRow>();
            var currentRow = 0;
            foreach (var squadron in orderedList)
            {
                // Round-robin dealing: with five squadrons and two rows, row 0 gets the 1st, 3rd
                // and 5th squadrons and row 1 gets the 2nd and 4th.
                if (currentRow >= totalRow)
                {
                    currentRow = 0;
                }

                if (deployObj.Count <= currentRow)
                    deployObj.Add(new DeployRow());

                if (deployObj[currentRow].squadronList == null)
                    deployObj[currentRow].squadronList = new List<TacticalSquadron>();

                deployObj[currentRow].squadronList.Add(squadron);
                // Weight is hull class times ship count, used only to break ties between rows of
                // equal size.
                deployObj[currentRow].hullClassMass += squadron.leadShip.blueprint.hull.hullClass * squadron.ships.Count;

                currentRow++;
            }

            // Since earlier rows get at least as many squadrons, this moves the shorter rows
            // ahead. In the five-squadron example, the 2-squadron row comes before the 3-squadron
            // row.
            var orderedDeployObj = deployObj.OrderBy(row => row.squadronList.Count).ThenByDescending(row => row.hullClassMass);

            var result = new List<DeployRow>();
            result.AddRange(orderedDeployObj);
            return result;
        }
    }
}
