/*
 * Drives two Scaleform screens: the research tree and the popup for renaming a star system.
 * SWFTechTree reads the local civilization's research state and writes it into the shared
 * FlashString buffer as nested structs, then passes the finished string to a Flash method through
 * CallSWFMethod. Most methods clear that buffer before or after each call, because every
 * serialization appends to the same buffer. A full rebuild runs when the screen opens and on each
 * MessageRefreshResearch for the local civilization, while hover, search, tag and queue actions
 * resend only paths, highlights or connections. SWFPopupRenameSystem waits briefly after each edit
 * before checking the typed name against the other stars.
 */
using System.Collections.Generic;
using System.Linq;
using Backend;
using Backend.Civilizations;
using Backend.Research;
using UnityEngine;
using Backend.Core;
using System;
using Scaleform;

public class SWFTechTree : SWFMovie
{
    /// <summary>
    /// Search record for one technology, holding its key, its lower-cased name and the lower-cased
    /// localized names of everything it unlocks, so typed text can be matched against any of them.
    /// </summary>
    private struct TechNames
    {
        public string nodeKey;
        public string nodeName;
        public string[] applicationNames;

        public TechNames(Technology node, Civilization forCiv)
        {
            // The key is kept as it is, because it is what goes back to Flash to identify the
            // node.
            nodeKey = node.key;
            nodeName = node.Name.ToLower();

            // Base unlocks come first and every branch's unlocks are added after them, so a search
            // also finds a branched node through any of its branches.
            List<TechApplication> unlocks = node.GetBaseUnlocks(forCiv);
            for (int branchIndex = 0; branchIndex < node.branches.Count; ++branchIndex)
                unlocks.AddRange(node.GetUnlocks(forCiv, branchIndex, false, false));

            // Null unlocks are dropped before localizing so that GetName is never called on null.
            // Names are lower-cased here once so each search only has to lower-case the query.
            applicationNames = unlocks.Where(a => a != null).Select(n => Localization.Get().GetText(n.GetName()).ToLower()).ToArray();
        }

        // Matches separated 'key words' to allow "propulsion" to match 'Warp Propulsion'
        
        public bool Contains(string text)
        {
            // Only the query is lower-cased here, because the stored names were lower-cased when
            // the record was built.
            text = text.ToLower();
            if (nodeName.Contains(text)) return true;
            for (int applicationNameIndex = 0; applicationNameIndex < applicationNames.Length; ++applicationNameIndex)
                if (applicationNames[applicationNameIndex].Contains(text)) return true;

            return false;
        }

        // matches any substring of a-z characters in succession. " Warp prop" matches "Warp" not "mass", but "Warp Propulsion Unlocked" would match.

        public string GetMatchText(string text)
        {
            // Leading spaces are trimmed but trailing ones are kept. For example, " warp" becomes
            // "warp", while "warp " still has to match a name that contains "warp " with its
            // space.
            text = text.ToLower().TrimStart(' ');

            // The node's own name wins over its unlocks. If both contain the query, the node name
            // is returned and the unlocks are never checked.
            if (nodeName.Contains(text)) return nodeName;
            for (int applicationNameIndex = 0; applicationNameIndex < applicationNames.Length; ++applicationNameIndex)
                if (applicationNames[applicationNameIndex].Contains(text)) return applicationNames[applicationNameIndex];

            // An empty string means no match, and OnSearchTextChange tests for exactly that value.
            return string.Empty;
        }
    };	

    /// <summary>
    /// One line between a parent tech and a child tech in tree coordinates, with the state that
    /// Flash uses for its look.
    /// </summary>
    private struct Connection
    {
        public int sourceX;
        public int sourceY;
        public int destinationX;
        public int destinationY;
        public ConnectionState state;

        /// <summary>
        /// The numeric values are sent to Flash as ints and also set the sort order of connections,
        /// from Locked (0) to Highlight (4).
        /// </summary>
        public enum ConnectionState
        {
            Locked = 0,
            Available = 1,
            Queued = 2,
            Researched = 3,
            Highlight = 4,
        }
    }

    // private members

    private Technology militaryRecommendation;
    /// <summary>
    /// The recommendation fields are refreshed at the start of each SendTechTree, and SerializeNode
    /// compares every tech against them by reference.
    /// </summary>
    private Technology productionRecommendation;
    private Technology scientificRecommendation;
    private Technology socialRecommendation;
    /// <summary>
    /// Set from Flash through ShowingResults. While it is true, CONFIRM does not close the screen,
    /// so the key can choose a search result instead.
    /// </summary>
    private bool isAutoCompleteOpen;
    /// <summary>
    /// Becomes true when a match starts and is passed to LoadTechTrees once, then reset. Later
    /// refreshes therefore send false until the next match.
    /// </summary>
    private bool regenerateTechTree;

    // public interface

    public SWFTechTree(string swfPath) : base(swfPath, Scaleform.ScaleModeType.SM_NoScale)
    {
    }

    // SWFMovie

    public override void OnAdded(UIState byState)
    {
        // The screen only receives research refreshes while it is added, and OnRemoved undoes the
        // registration with the same arguments.
        Client.Get().RegisterMessageObserver<MessageRefreshResearch>(this, -1);
    }
    
    public override void OnRemoved(UIState byState)
    {
        Client.Get().UnregisterMessageObserver<MessageRefreshResearch>(this, -1);
    }
    public override void OnMatchInitialized()
    {
        // This only flags the regeneration. The flag takes effect at the next SendTechTree.
        regenerateTechTree = true;
    }

    // SWFTechTree

    public void SendTechTree()
    {
        // Rebuilds the whole tree. For each root it sends one struct of nodes and then one struct
        // of connections, followed by one bool. It then sends the queued research path as a
        // separate SetPath call.
        Civilization civilization = Client.GetUniverse().GetLocalPlayerCivilization();
        Technology[] rootNodes = Technology.GetRootNodes();
        Technology[] allTechs;
        SerializedData<Technology>.ToArray(out allTechs);
        // Hidden techs are removed up front, so they produce neither nodes nor outgoing
        // connections below.
        allTechs = allTechs.Where(t => !t.isHiddenTech).ToArray();

        // Stays empty when nothing is queued, so no connection can be marked Queued in that case.
        List<Technology> queuedResearch = new List<Technology>();
        if (Client.GetLocalPlayerCivilization().research.FutureResearch != null)
        {
            queuedResearch = Client.GetLocalPlayerCivilization().research.GetRequiredTechnologies(Client.GetLocalPlayerCivilization().research.FutureResearch);
        }
        // These must be assigned before the node loop, because SerializeNode reads all four while
        // writing each tech's recommendation slots.
        militaryRecommendation = AI.Advisor.GetResercheableRecommendation(civilization, AI.Advisor.ADVISOR_TYPE.MILITARY);
        productionRecommendation = AI.Advisor.GetResercheableRecommendation(civilization, AI.Advisor.ADVISOR_TYPE.ECONOMIC);
        scientificRecommendation = AI.Advisor.GetResercheableRecommendation(civilization, AI.Advisor.ADVISOR_TYPE.SCIENTIFIC);
        socialRecommendation = AI.Advisor.GetResercheableRecommendation(civilization, AI.Advisor.ADVISOR_TYPE.SOCIAL);

        FlashString.Clear();

        foreach (Technology rootNode in rootNodes)
        {
            FlashString.PushStruct();

            for (int techIndex = 0; techIndex < allTechs.Length; techIndex++)
            {
                // A tech belongs to this root's group when its root tech has the same key. The
                // root itself is skipped, so it is never sent as a node.
                if (allTechs[techIndex].GetRootTech().key == rootNode.key && allTechs[techIndex].key != rootNode.key)
                    SerializeNode(allTechs[techIndex]);
            }

            FlashString.PopStruct();

            List<Connection> connections = new List<Connection>();
            for (int techIndex = 0; techIndex < allTechs.Length; techIndex++)
            {
                if (allTechs[techIndex].GetRootTech().key == rootNode.key && allTechs[techIndex].key != rootNode.key)
                {
                    for (int kidIndex = 0; kidIndex < allTechs[techIndex].GetChildren().Count; kidIndex++)
                    {
                        // An edge counts as queued only when both the parent and the child lie on
                        // the path to the future research target. An edge that leaves the path is
                        // left alone.
                        connections.Add(ProcessConnection(allTechs[techIndex], kidIndex, queuedResearch.Contains(allTechs[techIndex]) && queuedResearch.Contains(allTechs[techIndex].GetChildren()[kidIndex]), false));
                    }
                }
            }

            // order the connections by state
            connections = connections.OrderBy(connection => connection.state).ToList();

            FlashString.PushStruct();

            for (int index = 0; index < connections.Count; index++)
            {
                SerializeConnection(connections[index]);
            }

            FlashString.PopStruct();
        }

        // True while something is being researched or when nothing can be researched. Otherwise
        // false, meaning a choice is still open.
        FlashString.Append(civilization.research.CurrentResearch != null || civilization.research.GetResearchableTechnologies().Count == 0);

        CallSWFMethod("LoadTechTrees", FlashString.ToString(), regenerateTechTree);
        // Reset right after the call, so only the first load after OnMatchInitialized asks Flash
        // to regenerate.
        regenerateTechTree = false;

        if (Client.GetLocalPlayerCivilization().research.FutureResearch != null)
        {
            // Sends the keys of every tech needed to reach the queued target, in the order
            // GetRequiredTechnologies returns them.
            List<Technology> futureResearch = Client.GetLocalPlayerCivilization().research.GetRequiredTechnologies(Client.GetLocalPlayerCivilization().research.FutureResearch);

            FlashString.Clear();
            foreach (Technology research in futureResearch)
            {
                FlashString.Append(research.key);
            }

            CallSWFMethod("SetPath", FlashString.ToString());
        }
        else
        {
            // An empty SetPath tells Flash there is no queued path.
            FlashString.Clear();
            CallSWFMethod("SetPath",FlashString.ToString());
            FlashString.Clear();
        }
    }

    /// <summary>
    /// Writes one node struct with fields [0] to [8], then an unlocks struct, [9] cost and [10]
    /// branched flag, then a branch-state struct (or an empty string), and finally a struct of
    /// recommendation slots.
    /// </summary>
    private void SerializeNode(Technology tech)
    {
        ResearchComponent research = Client.GetLocalPlayerCivilization().research;
        bool nodeBranched = tech.IsBranchedNode();
        float progress = Client.GetLocalPlayerCivilization().GetTechProjectedProgress(tech);
        string eta = Client.GetLocalPlayerCivilization().GetTechResearchETA(tech).ToString();

        // A future tech sends a projected progress of -1 and an ETA of "0" in place of the
        // computed values.
        if (tech.isFutureTech)
        {
            progress = -1;
            eta = "0";
        }
        
        //Technology Data
        FlashString.PushStruct();
        FlashString.Append(tech.key);                                  // [0] TechKeyText (string)
        FlashString.Append(tech.UnlocalizedName);                      // [1] TechNameText (string)
        FlashString.Append((int)research.GetTechState(tech));          // [2] TechStateStr (int)
        FlashString.Append(tech.x);                                    // [3] OffsetX (int)
        FlashString.Append(tech.y);                                    // [4] OffsetY (int)
        FlashString.Append(research.GetTechCurrentProgress(tech));     // [5] TechProgress (float)
        FlashString.Append(progress);                                  // [6] ProjectedTechProgress (float)
        FlashString.Append(eta);                                       // [7] NodeEstimatedTotalTurns (string)
        FlashString.Append(tech.icon);                                 // [8] NodeIconName (string)
        
        //Unlocks
        FlashString.PushStruct();
        // A non-branched node sends a flat list of unlock icons. When it unlocks nothing, it sends
        // one empty string, so the list is never empty.
        if (!nodeBranched)
        {
            // Branch -1 is passed here, which the non-branched path uses to ask for the node's
            // unlocks.
            TechApplication[] unlocks = tech.GetUnlocks(Client.GetLocalPlayerCivilization(), -1, true, false);
            if (unlocks.Length > 0)
            {
                for (int unlockIndex = 0; unlockIndex < unlocks.Length; unlockIndex++)
                    FlashString.Append(unlocks[unlockIndex].icon);
            }
            else
                FlashString.Append(string.Empty);
        }
        else
        {
            //first the base unlocks
            List<TechApplication> baseUnlocks = tech.GetBaseUnlocks(Client.GetLocalPlayerCivilization());
            // Each entry is a triple (isBase, icon, isLastInGroup). With 3 base unlocks, the last
            // flags are false, false, true, which marks where each group ends.
            for (int unlockIndex = 0; unlockIndex < baseUnlocks.Count; unlockIndex++)
            {
                FlashString.PushStruct();
                FlashString.Append(true);
                FlashString.Append(baseUnlocks[unlockIndex].icon);
                FlashString.Append(unlockIndex == baseUnlocks.Count - 1);
                FlashString.PopStruct();
            }

            //then each branch's unlocks
            for (int branchIndex = 0; branchIndex < tech.branches.Count; branchIndex++)
            {
                TechApplication[] branchUnlocks = tech.GetUnlocks(Client.GetLocalPlayerCivilization(), branchIndex, false, false);
                for (int unlockIndex = 0; unlockIndex < branchUnlocks.Length; unlockIndex++)
                {
                    FlashString.PushStruct();
                    // Branch unlocks send false as the first field, and the last-in-group flag
                    // restarts for every branch.
                    FlashString.Append(false);
                    FlashString.Append(branchUnlocks[unlockIndex].icon);
                    FlashString.Append(unlockIndex == branchUnlocks.Length - 1);
                    FlashString.PopStruct();
                }
            }
        }
        // Both the branched and the non-branched lists end with this empty string.
        FlashString.Append(string.Empty);
        FlashString.PopStruct();
        
        FlashString.Append(tech.GetCost(Client.GetUniverse()));        // [9] Cost (int)
        FlashString.Append(nodeBranched);                              // [10] Branched (bool)
        
        //Branches
        if (nodeBranched)
        {
            FlashString.PushStruct();

            // Each base unlock gets one entry, always with the same value: whether the tech itself
            // is completed. One IsBranchKnown flag per branch follows these entries.
            List<TechApplication> unlocks = tech.GetBaseUnlocks(Client.GetLocalPlayerCivilization());
            for (int unlockIndex = 0; unlockIndex < unlocks.Count; ++unlockIndex)
                FlashString.Append(research.completedResearch.Contains(tech));

            for (int branchIndex = 0; branchIndex < tech.branches.Count; ++branchIndex)
            {
                FlashString.Append(research.IsBranchKnown(tech, branchIndex));
            }
            FlashString.Append(string.Empty);
            FlashString.PopStruct();
        }
        else
        {
            // A non-branched node sends an empty string here, so the fields that follow stay in
            // the same position.
            FlashString.Append(string.Empty);
        }
        
        //Recommendations
        List<int> recommendations = new List<int>();

        // There are four fixed slots, in the order military, production, scientific, social. A
        // slot holds its own index when this tech is that advisor's pick and -1 otherwise. The
        // scientific pick, for example, gives [-1, -1, 2, -1].
        recommendations.Add(tech == militaryRecommendation ? 0 : -1);
        recommendations.Add(tech == productionRecommendation ? 1 : -1);
        recommendations.Add(tech == scientificRecommendation ? 2 : -1);
        recommendations.Add(tech == socialRecommendation ? 3 : -1);

        FlashString.PushStruct();
        for (int recIndex = 0; recIndex < recommendations.Count; recIndex++)
            FlashString.Append(recommendations[recIndex]);
        FlashString.Append(string.Empty);
        FlashString.PopStruct();
        FlashString.PopStruct();
    }

    /// <summary>
    /// Builds the connection from a source tech to its child at destinationIndex. The state is
    /// chosen by priority: a completed child beats a preview, which beats queued, which beats
    /// available or locked.
    /// </summary>
    private Connection ProcessConnection(Technology source, int destinationIndex, bool queuedTech, bool isPreview)
    {
        Technology destination = source.GetChildren()[destinationIndex];
        ResearchComponent research = Client.GetLocalPlayerCivilization().research;
        Connection connection = new Connection();

        connection.sourceX = source.x;
        connection.sourceY = source.y;
        connection.destinationX = destination.x;
        connection.destinationY = destination.y;

        TechState destinationState = research.GetTechState(destination);
        // A completed child always shows as Researched, even when the edge is on a highlighted or
        // queued path.
        if (destinationState == TechState.STATE_COMPLETED)
        {
            connection.state = Connection.ConnectionState.Researched;
        }
        else if (isPreview)
        {
            connection.state = Connection.ConnectionState.Highlight;
        }
        else if (queuedTech)
        {
            connection.state = Connection.ConnectionState.Queued;
        }
        else if (destinationState == TechState.STATE_NORMAL || destinationState == TechState.STATE_RESEARCHING)
        {
            connection.state = Connection.ConnectionState.Available;
        }
        else if (destinationState == TechState.STATE_LOCKED)
        {
            connection.state = Connection.ConnectionState.Locked;
        }
        return connection;
    }

    private void SerializeConnection(Connection connection)
    {
        // Five ints per connection: source x and y, destination x and y, then the state as its
        // enum value.
        FlashString.PushStruct();
        FlashString.Append(connection.sourceX);          // [0] SourceX (int)
        FlashString.Append(connection.sourceY);          // [1] SourceY (int)
        FlashString.Append(connection.destinationX);     // [2] DestinationX (int)
        FlashString.Append(connection.destinationY);     // [3] DestinationY (int)
        FlashString.Append((int)connection.state);       // [4] ConnectionState (int)
        FlashString.PopStruct();
    }
    
    /// <summary>
    /// Ignored while the local player is on automatic play. Otherwise it notifies the research
    /// stage and sends a research action with branch -1 for the clicked key.
    /// </summary>
    public void OnTechInvestigate(string area)
    {
        if (!Client.GetLocalPlayer().automaticPlay)
        {
            GameStage.Ref.GetStage<StageResearchView>().OnTechStartToInvestigate(area, false);
            Technology destination = SerializedData<Technology>.Get(area);
            int branchIndex = -1;
            Client.Send(new ActionResearch(destination, branchIndex, Client.GetLocalCivilizationID(), false));

            // To trigger re-evaluation of state in flash
            FlashString.Clear();
            CallSWFMethod("SetPath", FlashString.ToString());
            FlashString.Clear();
        }
    }

    /// <summary>
    /// Sends a research action for a specific branch. If the tech is still locked, the path to it
    /// is queued and shown; otherwise only an empty SetPath is sent to refresh Flash.
    /// </summary>
    public void SelectBranch(string key, int branchIndex)
    {
        if (!Client.GetLocalPlayer().automaticPlay)
        {
            Technology destination = SerializedData<Technology>.Get(key);
            GameStage.Ref.GetStage<StageResearchView>().OnTechStartToInvestigate(false);
            Client.Send(new ActionResearch(destination, branchIndex, Client.GetLocalCivilizationID(), false));
            ResearchComponent research = Client.GetLocalPlayerCivilization().research;
            if (research.GetTechState(destination) == TechState.STATE_LOCKED)
            {
                QueuePath(destination);
            }
            else
            {
                // To trigger re-evaluation of state in flash
                FlashString.Clear();
                CallSWFMethod("SetPath", FlashString.ToString());
                FlashString.Clear();
            }
        }
    }

    // Message Observer Interface

    public override void OnMessage(Message message)
    {
        // A refresh for another civilization only logs a warning, so the tree always shows the
        // local player's research.
        if (message.IsType<MessageRefreshResearch>())
        {
            if ((message as MessageRefreshResearch).civID == Client.GetUniverse().GetLocalPlayerCivilizationID())
            {
                // send new tech tree to flash //
                SendTechTree();
            }
            else    // hotseat player change //
            {
                Debug.LogWarning("recieved a MessageRefreshResearch from other civ");
            }

        }
    }

    /// <summary>
    /// Sends a research action for the key with branch -1, then shows the path to it and recolors
    /// the connections.
    /// </summary>
    public void GetTechPath(string key)
    {
        Technology destination = SerializedData<Technology>.Get(key);
        int branchIndex = -1;
        Client.Send(new ActionResearch(destination, branchIndex, Client.GetLocalPlayerCivilization().ID, false));
        QueuePath(destination);
    }

    public void QueuePath(Technology futureTech)
    {
        // Sends the path keys first and clears the buffer before the connections go into it.
        List<Technology> queuedResearch = Client.GetLocalPlayerCivilization().research.GetRequiredTechnologies(futureTech);
        FlashString.Clear();
        foreach (Technology research in queuedResearch)
        {
            FlashString.Append(research.key);
        }
        CallSWFMethod("SetPath", FlashString.ToString());
        FlashString.Clear();

        Technology[] allTechs;
        SerializedData<Technology>.ToArray(out allTechs);

        List<Connection> connections = new List<Connection>();

        for (int techIndex = 0; techIndex < allTechs.Length; techIndex++)
        {
            // Edges that start at a tree root are skipped, matching the root exclusion in
            // SendTechTree.
            if (allTechs[techIndex].isTechTreeRoot) continue;
            for (int kidIndex = 0; kidIndex < allTechs[techIndex].GetChildren().Count; kidIndex++)
            {
               connections.Add(ProcessConnection(allTechs[techIndex], kidIndex, queuedResearch.Contains(allTechs[techIndex])  && queuedResearch.Contains(allTechs[techIndex].GetChildren()[kidIndex]), false));
            }
        }

        // order the connections by state
        connections = connections.OrderBy(connection => connection.state).ToList();
        for (int index = 0; index < connections.Count; index++)
        {
            SerializeConnection(connections[index]);
        }
        // Unlike SendTechTree, the connections are sent as one flat sequence without a per-root
        // wrapper struct.
        CallSWFMethod("UpdateConnections", FlashString.ToString());
        FlashString.Clear();
    }
    public void OnScreenOpen()
    {
        CallSWFMethod("OnScreenOpen", new object[0]);
        SendTechTree();
    }

    public void OnBackClicked()
    {
        UIManager.Get().GetCurrentState().OnEscape();
    }

    /// <summary>
    /// An empty key highlights nothing: it sends an empty path, and no edge can then be in preview.
    /// </summary>
    public void HighlightPath(string key)
    {
        List<Technology> technologyPath = null;
        if (key != string.Empty)
        {
            technologyPath = Client.GetLocalPlayerCivilization().research.GetRequiredTechnologies(SerializedData<Technology>.Get(key));
        }
        else
        {
            technologyPath = new List<Technology>();
        }

        // Stays null when nothing is queued, and the Queued test below checks for null first.
        List<Technology> queuedResearch = null;
        if (Client.GetLocalPlayerCivilization().research.FutureResearch != null)
        {
            queuedResearch = Client.GetLocalPlayerCivilization().research.GetRequiredTechnologies(Client.GetLocalPlayerCivilization().research.FutureResearch);
        }

        FlashString.Clear();
        foreach (Technology research in technologyPath)
        {
            FlashString.Append(research.key);
        }

        CallSWFMethod("HighlightPath", FlashString.ToString());
        FlashString.Clear();

        Technology[] allTechs;
        SerializedData<Technology>.ToArray(out allTechs);

        List<Connection> connections = new List<Connection>();
        for (int techIndex = 0; techIndex < allTechs.Length; techIndex++)
        {
            if (allTechs[techIndex].isTechTreeRoot) continue;
            for (int kidIndex = 0; kidIndex < allTechs[techIndex].GetChildren().Count; kidIndex++)
            {
                // Each edge gets two flags. Preview is set when both ends are on the hovered path
                // and queued when both ends are on the queued path. ProcessConnection then ranks
                // preview above queued.
                connections.Add(ProcessConnection(allTechs[techIndex], kidIndex, queuedResearch != null && queuedResearch.Contains(allTechs[techIndex]) && queuedResearch.Contains(allTechs[techIndex].GetChildren()[kidIndex]), technologyPath.Contains(allTechs[techIndex]) && technologyPath.Contains(allTechs[techIndex].GetChildren()[kidIndex])));
            }
        }

        // order the connections by state
        connections = connections.OrderBy(connection => connection.state).ToList();
        for (int index = 0; index < connections.Count; index++)
        {
            SerializeConnection(connections[index]);
        }
        CallSWFMethod("UpdateConnections", FlashString.ToString());
        FlashString.Clear();
    }

    /// <summary>
    /// The index from Flash is one lower than the matching ApplicationTags value, so 0 from Flash
    /// becomes tag 1.
    /// </summary>
    public void OnHighlightTag(int tagID)
    {
        tagID += 1;
        TechApplication.ApplicationTags tag = (TechApplication.ApplicationTags)tagID;
        Civilization localCiv = Client.GetLocalPlayerCivilization();

        Technology[] nodes;
        SerializedData<Technology>.ToArray(out nodes);

        List<Technology> matches = new List<Technology>();

        for (int nodeIndex = 0; nodeIndex < nodes.Length; ++nodeIndex)
        {
            // The selected branch is used only for non-branched nodes. A branched node is tested
            // against each branch in turn.
            int selectedBranch = Client.GetLocalPlayerCivilization().research.GetSelectedBranch(nodes[nodeIndex]);
            if (nodes[nodeIndex].IsBranchedNode())
            {
                for (int branchIndex = 0; branchIndex < nodes[nodeIndex].branches.Count; ++branchIndex)
                {
                    // A branched node is added once for each branch that carries the tag, so with
                    // two such branches its key is sent twice.
                    if (nodes[nodeIndex].HasTag(tag, localCiv, branchIndex))
                        matches.Add(nodes[nodeIndex]);
                }
            }
            else
            {
                if (nodes[nodeIndex].HasTag(tag, localCiv, selectedBranch))
                    matches.Add(nodes[nodeIndex]);
            }
        }

        for (int index = 0; index < matches.Count; ++index)
            FlashString.Append(matches[index].key);

        CallSWFMethod("HighlightTaggedNodes", FlashString.ToString());
        FlashString.Clear();
    }

    /// <summary>
    /// All search records are rebuilt on every text change. Each match sends a pair of node key and
    /// the matched lower-cased name, and the list ends with an empty string.
    /// </summary>
    public void OnSearchTextChange(string text)
    {
        FlashString.Clear();
        Civilization localCiv = Client.GetLocalPlayerCivilization();

        Technology[] nodes;
        SerializedData<Technology>.ToArray(out nodes);

        List<TechNames> names = new List<TechNames>(nodes.Length);
        foreach (Technology node in nodes)
        {
            // Hidden techs and tree roots are not searchable, the same techs SendTechTree leaves
            // out of the node lists.
            if (!node.isHiddenTech && !node.isTechTreeRoot)
                names.Add(new TechNames(node, localCiv));
        }

        foreach (TechNames technode in names)
        {
            string matchText = technode.GetMatchText(text);
            if (matchText != string.Empty)
            {
                FlashString.PushStruct();
                FlashString.Append(technode.nodeKey);
                FlashString.Append(matchText);
                FlashString.PopStruct();
            }
        }

        FlashString.Append(string.Empty);

        CallSWFMethod("HighlightMatchingNodes", FlashString.ToString());
        FlashString.Clear();
    }

    public void OnFocusNode(string techKey)
    {
        // Unknown keys are ignored, so Flash is only asked to center on a node that exists.
        if (SerializedData<Technology>.Has(techKey))
        {
            FlashString.Clear();
            FlashString.Append(techKey);
            CallSWFMethod("CenterOnNode", FlashString.ToString());
            FlashString.Clear();
        }
    }

    public void OnDoneClicked()
    {
        GameStage.Ref.GetStage<StageResearchView>().End();
    }

    public override void OnShowTooltip(string tooltip, params object[] additionalData)
    {
        UIManager.Get().ShowTooltip(TooltipGenerator.Get().GetTooltip(tooltip, Client.GetUniverse().GetLocalPlayerCivilization(), additionalData), this, -1.0f);
    }

    public void OnRecomendationMouseOver(int index)
    {
        GameStage.Ref.GetStage<StageResearchView>().OnRecomendationMouseOver(index);
    }
    public void onRecomendationMouseOut(int index)
    {
        GameStage.Ref.GetStage<StageResearchView>().OnRecomendationMouseOut(index);
    }

    public void ShowingResults(bool value)
    {
        isAutoCompleteOpen = value;
    }

    /// <summary>
    /// Handles per-frame input. Back and confirm are only read while the movie accepts mouse
    /// events. Scrolling comes from the horizontal camera axis, or from edge panning when that axis
    /// is idle.
    /// </summary>
    public override void OnUpdate()
    {
        base.OnUpdate();
        if (AcceptMouseEvents() != SWFMouseButton.NONE)
        {
            // The back event is marked handled before the screen closes, so no other listener acts
            // on it.
            if (Visible && VelnotoGame.Get().IsHumanPlayersTurn && GameInput.Get().OnUCPEvent("SWFTechTree::OnUpdate"))
            {
                GameInput.Get().setUCPEventHandled();
                OnBackClicked();
                return;
            }
            else if (GameInput.Get().GetActionDown("CONFIRM"))
            {
                if (isAutoCompleteOpen == false)
                {
                    OnDoneClicked();
                }
            }
        }

        float yAxis = GameInput.Get().GetAxisWithoutBlockers("CAMERA_MOVE_HORIZONTAL");

        if (yAxis == 0.0f)
        {
            // Edge panning only runs in fullscreen with the CameraBorderPan setting on. Otherwise
            // an idle axis ends the frame without scrolling.
            if (!Screen.fullScreen || !UserSettings.GetSettings(UserSettings.Type.Gameplay).GetBool("CameraBorderPan", false))
                return;

            Vector3 mousePos = GameInput.Get().GetInputPosition();
            // The border is a 10-pixel band on each side. On a screen 1920 wide, x at 5 scrolls -1
            // and x at 1915 scrolls +1.
            if (mousePos.x <= 10.0f)
            {
                yAxis = -1.0f;
            }
            else if (mousePos.x >= Screen.width - 10.0f)
            {
                yAxis = 1.0f;
            }
            else
                return;
        }

        CallSWFMethod("ScrollTechTree", yAxis);
    }
}

/// <summary>
/// Popup for renaming a planet's system. Each edit starts a short delay before the name is checked
/// against every other star, and OK sends a rename action for the home star.
/// </summary>
public class SWFPopupRenameSystem : SWFMovie
{
    /// <summary>
    /// Seconds of quiet after the last keystroke before the name is checked.
    /// </summary>
    const float DELAY = 0.2f;
    
    Dictionary<string, ButtonData> callbackDictionary;
    string newSystemName = string.Empty;
    float timer = 0;
    public Backend.Galaxy.Planet planetData;

    public SWFPopupRenameSystem(string swfPath) : base(swfPath, Scaleform.ScaleModeType.SM_NoScale)
    {
        // A high priority and always-on-top keep the popup above other movies.
        Priority = 9999;
        AlwaysOnTop = true;
    }

    protected override void SetIsOnline()
    {
        // Flash is always told the popup is offline.
        CallSWFMethod("SetOnline", false);
    }

    public void OnInputFocused(bool focus)
    {
        // Game keyboard input is disabled while the text field has focus, so typing does not
        // trigger game shortcuts.
        GameInput.Get().DisableKeyboard(focus);
    }

    public void Fill(Backend.Galaxy.Planet planet)
    {
        // The name is reset, so OK before any typing sends an empty name.
        newSystemName = string.Empty;
        planetData = planet;

        CallSWFMethod("SetData", Localization.Format("FE_RENAME_SYSTEM", planetData.homeStar.Name), planetData.Name);
    }

    public void OnInputChanged(string newName)
    {
        newSystemName = newName;
        // Each change restarts the countdown. Keystrokes 0.1 s apart keep pushing the check back
        // until 0.2 s pass without one.
        timer = DELAY;
    }

    public override void OnUpdate()
    {
        base.OnUpdate();
        if(timer > 0)
        {
            // UpdateNames fires once, on the frame the timer crosses zero, and not again until the
            // next change.
            timer -= Time.deltaTime;
            if(timer <= 0)
            {
                UpdateNames();
            }
        }
    }
    
    public void UpdateNames()
    {
        List<Backend.Galaxy.Star> stars = Backend.Core.Client.GetUniverse().Stars;
        // Both sides are trimmed and lower-cased, so "  Sol " and "sol" count as the same name.
        string normalizedName = newSystemName.TrimStart().TrimEnd().ToLower();
        // The planet's own home star is excluded, so keeping the current name never counts as
        // taken.
        bool isNameTaken = stars.Where(s => s != planetData.homeStar && s.Name.TrimStart().TrimEnd().ToLower() == normalizedName).ToList().Count > 0;
        
        // The typed name is formatted with the suffix pattern for this planet's index to preview
        // the planet name, along with whether the name is taken.
        CallSWFMethod("UpdateNames", Localization.Format(Backend.Galaxy.Planet.planetSuffixes[planetData.planetIndex], newSystemName), isNameTaken);
    }

    public void OnCancelClicked()
    {
        UIManager.Get().GetCurrentState().OnEscape();
    }

    public void OnOKClicked()
    {
        // Sends the last text received from Flash, whether or not UpdateNames has run or found the
        // name taken.
        Backend.Core.Client.Send(new Backend.Fleets.ActionRenameSystem(newSystemName, planetData.homeStar.ID));
        UIManager.Get().GetCurrentState().OnEscape();
    }

    public void OnClickOutside()
    {
        UIManager.Get().GetCurrentState().OnEscape();
    }
}
