/*
 * Builds the espionage target picker: FillTargetList serializes candidate colonies, a galaxy
 * minimap and the selected empire into one nested FlashString payload and sends it to the movie's
 * SetData. Flash callbacks then keep the colony list and the minimap in sync through
 * focusedColonyID. OnLocationSelected maps a colony to its star, and OnMiniMapStarClicked maps a
 * star back to a colony. OnSelectLocationClicked hands the chosen ID to UIStateEspionage and
 * closes the popup. FlashString is a shared builder, so every PushStruct must be matched by a
 * PopStruct before ToString is called.
 */
using Backend.Civilizations;
using Backend.Core;
using Backend.Espionage;
using Backend.Galaxy;
using Backend.Settlements;
using GameCore.Utils;
using Scaleform;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class SWFLocationSelectionPopup : SWFMovie
{
    /// <summary>
    /// Colony last chosen in the list or on the minimap; -1 means nothing is chosen yet.
    /// </summary>
    private int focusedColonyID = -1;

    public SWFLocationSelectionPopup(string swfPath)
        : base(swfPath, ScaleModeType.SM_ShowAll)
    {
        AlwaysOnTop = true;
    }

    public override void OnAdded(UIState byState)
    {
        base.OnAdded(byState);
        // Reset on every show, so a confirm without a new pick passes -1 rather than a target from
        // an earlier opening.
        this.focusedColonyID = -1;
    }

    public override void OnRemoved(UIState byState)
    {
        base.OnRemoved(byState);
    }

    public void FillTargetList(KnownColonyData[] colonies)
    {
        // Empire and agent both come from the espionage state, which must have a selected agent
        // before this is called.
        MajorCivilization currentEmpire = UIManager.Get().GetState<UIStateEspionage>(0, string.Empty).SelectedEmpire;
        CelestialBody agentLoc = UIManager.Get().GetState<UIStateEspionage>(0, string.Empty).SelectedAgent.GetLocation() as CelestialBody;

        // Clears whatever an earlier serialization left in the shared builder; the payload is
        // three top-level structs: colonies, map, empire.
        FlashString.Clear();

        FlashString.PushStruct();
        foreach (KnownColonyData col in colonies)
        {
            // A colony on the body where the agent already stands is not offered; if the agent is
            // not on a CelestialBody, every colony is listed.
            if (agentLoc == null || agentLoc.ID != col.ColonizedPlanet.ID) // don't add agentLoc to possible targets.
            {
                this.FillColonyData(col);
            }
        }
        // Appends an empty entry after the last colony, as the other list builders in this file
        // do, which also keeps the struct non-empty when every colony was skipped.
        FlashString.Append(string.Empty);
        FlashString.PopStruct();

        FlashString.PushStruct();
        this.FillGalaxyMap();
        FlashString.PopStruct();

        FlashString.PushStruct();
        this.FillEmpireData(currentEmpire);
        FlashString.PopStruct();

        this.CallSWFMethod("SetData", FlashString.ToString());
    }

    /// <summary>
    /// Writes one colony record. Display strings come first, then the icons of active missions as a
    /// nested list, then raw numbers, then a final flag.
    /// </summary>
    private void FillColonyData(KnownColonyData targetColony)
    {
        FlashString.PushStruct();

        {
            FlashString.Append(targetColony.ID);
            FlashString.Append(targetColony.ColonizedPlanet.Biome.icon);
            FlashString.Append(false);

            FlashString.Append(targetColony.ColonizedPlanet.Name);
            // Shown as "current/estimated max", for example "3/8".
            FlashString.Append(targetColony.CurrentPopulation + "/" + targetColony.ColonizedPlanet.EstimateMaxPopulation());
            FlashString.Append(targetColony.CreditOutput);
            FlashString.Append("" + this.GetSecurityLevel(targetColony.SecurityRating));
            FlashString.Append(targetColony.Morale * 100 + "%");
            // Pollution as a whole percentage of the planet size's pollution capacity, rounded
            // down by FloorToInt.
            FlashString.Append(Mathf.FloorToInt(targetColony.ColonizedPlanet.Pollution / targetColony.ColonizedPlanet.Size.pollutionCapacity * 100) + "%");

            FlashString.PushStruct();
            // Missions without a MissionType are skipped because their icon is read from it.
            foreach (Mission actM in targetColony.ActiveMissions.Where(mission => mission.MissionType != null))
            {
                FlashString.Append(actM.MissionType.Icon);
            }
            FlashString.Append(string.Empty);
            FlashString.PopStruct();

            // Raw values follow the formatted strings, so the Flash side gets both display text
            // and numbers.
            FlashString.Append(targetColony.CurrentPopulation);
            FlashString.Append(targetColony.Morale);
            FlashString.Append(targetColony.ColonizedPlanet.Pollution);
            FlashString.Append(targetColony.SecurityRating);

            // True when the local civilization reports no activity at this planet, and false when
            // it does.
            FlashString.Append((Client.GetLocalPlayerCivilization() as MajorCivilization).GetActivityAtUCP(targetColony.ColonizedPlanet.PlanetBase) ? false : true);
        }
        FlashString.PopStruct();
    }

    /// <summary>
    /// Writes the universe size, then every star, then the lanes between explored stars, each list
    /// ending in an empty entry.
    /// </summary>
    private void FillGalaxyMap()
    {
        Star[] starsInUniverse = Client.GetUniverse().Stars.ToArray();
        MajorCivilization localMajorCiv = Client.GetLocalPlayerCivilization() as MajorCivilization;
        MajorCivilization targetCiv = UIManager.Get().GetState<UIStateEspionage>(0, string.Empty).SelectedEmpire;

        FlashString.Append(Client.GetUniverse().sizeX);
        FlashString.Append(Client.GetUniverse().sizeY);

        // star objects
        FlashString.PushStruct();

        foreach (Star star in starsInUniverse)
        {
            this.SerializeStarData(star, localMajorCiv, targetCiv);
        }

        FlashString.Append(string.Empty);
        FlashString.PopStruct();

        // node Arcs
        Star[] exploredStars = localMajorCiv.ExploredStars.ToArray();
        // Each lane is a pair of stars. It is stored once, whichever end it was found from.
        List<Star[]> lanes = new List<Star[]>();

        foreach (Star s in exploredStars)
        {
            // Neighbours are not filtered by exploration, so a lane can lead from an explored star
            // to an unexplored one.
            Star[] s_nei = s.GetNaturalInterstellarConnections().ToArray();

            for (int i = 0; i < s_nei.Length; ++i)
            {
                // Links where both ends are black holes are left off the map.
                if (s.IsBlackHole() && s_nei[i].IsBlackHole())
                {
                    continue;
                }
                // Checks both orders, so if A is visited first and adds A–B, a later visit to B
                // finds it and does not add B–A.
                if (!lanes.Exists(lane => (lane[0] == s && lane[1] == s_nei[i]) || (lane[0] == s_nei[i] && lane[1] == s)))
                {
                    lanes.Add(new Star[] { s, s_nei[i] });
                }
            }
        }

        // nodes
        FlashString.PushStruct();

        foreach (Star[] lane in lanes)
        {
            this.SerializeLaneData(lane[0], lane[1]);
        }

        FlashString.Append(string.Empty);
        FlashString.PopStruct();
    }

    /// <summary>
    /// Writes a star's position, then a nested struct holding its ID, a colour and two flags:
    /// viewer owns a colony here, and target owns a colony here.
    /// </summary>
    private void SerializeStarData(Star star, MajorCivilization mapViewer, MajorCivilization targetEmpire)
    {
        FlashString.PushStruct();
        {
            bool isEmpireComposition;
            bool isTarget;

            FlashString.Append(star.Position.x);
            FlashString.Append(star.Position.y);

            FlashString.PushStruct();
            {
                FlashString.Append(star.ID);

                // if star not known -> don't bother to check below.
                if (mapViewer.IsStarKnown(star))
                {
                    isEmpireComposition = star.GetColonies(mapViewer).ToArray().Length > 0;
                    isTarget = star.GetColonies(targetEmpire).ToArray().Length > 0;
                    // Target colour wins over the viewer's own when both have colonies at the same
                    // star.
                    if (isTarget)
                    {
                        FlashString.Append(targetEmpire.race.color);
                    }
                    else if (isEmpireComposition)
                    {
                        FlashString.Append(mapViewer.race.color);
                    }
                    else
                    {
                        FlashString.Append(0);
                    }

                    FlashString.Append(isEmpireComposition);
                    FlashString.Append(isTarget);
                }
                else
                {
                    // color is set to 0 => see as black.
                    FlashString.Append(0);

                    // Unknown stars report no ownership, so the map shows nothing the viewer has
                    // not discovered.
                    FlashString.Append(false);
                    FlashString.Append(false);
                }
            }
            FlashString.PopStruct();
        }
        FlashString.PopStruct();
    }

    /// <summary>
    /// Each endpoint is written as its own x/y struct, taken from the node's Root position.
    /// </summary>
    private void SerializeLaneData(NavigationNode nodeA, NavigationNode nodeB)
    {
        FlashString.PushStruct();
        {
            FlashString.PushStruct();
            FlashString.Append(nodeA.Root.Position.x);
            FlashString.Append(nodeA.Root.Position.y);
            FlashString.PopStruct();

            FlashString.PushStruct();
            FlashString.Append(nodeB.Root.Position.x);
            FlashString.Append(nodeB.Root.Position.y);
            FlashString.PopStruct();
        }
        FlashString.PopStruct();
    }

    private void FillEmpireData(MajorCivilization targetEmpire)
    {
        FlashString.Append(targetEmpire.race.logo);
        FlashString.Append(targetEmpire.Name);
        FlashString.Append(targetEmpire.race.color);
    }

    public void OpenPopup()
    {
        this.CallSWFMethod("Open");
    }

    public void OnLocationSelected(int colonyID)
    {
        // save colony id 
        this.focusedColonyID = colonyID;

        // select on map 
        int starID = UIManager.Get().GetState<UIStateEspionage>(0, string.Empty).LocalCiv.GetKnownSettlements().ToList().Find(colony => colony.ID == colonyID).knownNode.NodeBase.Root.ID;
        this.CallSWFMethod("SelectStar", starID);
    }

    public void OnMiniMapStarClicked(int starID)
    {
        // Reverse of OnLocationSelected: takes the first known settlement that is a Colony at the
        // clicked star.
        int colonyID = UIManager.Get().GetState<UIStateEspionage>(0, string.Empty).LocalCiv.GetKnownSettlements().ToList().Find(colony => colony.SettlementBase is Colony && colony.knownNode.NodeBase.Root.ID == starID).ID;
        this.focusedColonyID = colonyID;

        // select in flash map
        this.CallSWFMethod("SelectLocation", colonyID);
    }

    public void OnSelectLocationClicked()
    {
        // add colony to overlay list
        UIManager.Get().GetState<UIStateEspionage>(0, string.Empty).OnColonySelected(this.focusedColonyID);

        // close popup
        this.CallSWFMethod("Close");
    }

    public void OnBtnBackClicked()
    {
        UIManager.Get().GetCurrentState().OnEscape();
    }

    /// <summary>
    /// Buckets a rating into levels 0–5. Exactly 0 gives 0, 0.1 gives 1, 0.5 gives 3, and anything
    /// 0.8 or above gives 5. Negative values fall into level 1.
    /// </summary>
    public int GetSecurityLevel(float securityRating)
    {
        if (securityRating == 0f)
        {
            return 0;
        }
        if (securityRating < 0.2f)
        {
            return 1;
        }
        if (securityRating < 0.4f)
        {
            return 2;
        }
        if (securityRating < 0.6f)
        {
            return 3;
        }
        if (securityRating < 0.8f)
        {
            return 4;
        }
        return 5;
    }

    public override void OnUpdate()
    {
        base.OnUpdate();

        // Only while visible and taking mouse input, and only on the human player's turn, is the
        // UCP event consumed and treated as Back; marking it handled stops other handlers from
        // acting on it.
        if (this.AcceptMouseEvents() != SWFMouseButton.NONE && this.Visible)
        {
            if (VelnotoGame.Get().IsHumanPlayersTurn && GameInput.Get().OnUCPEvent("SWFLocationSelectionPopup::OnUpdate"))
            {
                GameInput.Get().setUCPEventHandled();
                this.OnBtnBackClicked();
            }
        }
    }
}
