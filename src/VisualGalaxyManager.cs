/*
 * Keeps the client's visual copy of the galaxy: a dictionary of VisualNodeData keyed by node ID,
 * built from what the local player's civilization knows about each star and its child nodes, and
 * kept in step as backend messages arrive. Build walks the stars and adds each star before its
 * children, so a child can find its parent VisualStarData by root ID. Rebuild clears and rebuilds,
 * but only when the synchronizator has no pending messages. Node-change messages enter through
 * DeriveNodeChangedMessage and are routed by message family to handlers that refresh the matching
 * visual node and then report to the single mainObserver. RefreshVisibility and RefreshNodesOnTurn
 * resync tracked nodes with known data, and an inspector flag toggles an IMGUI debug screen
 * listing the tracked nodes.
 */
using UnityEngine;
using System.Collections.Generic;
using Backend;
using Backend.Core;
using Backend.Civilizations;
using Backend.Galaxy;
using Galaxy;

/// <summary>
/// Owns the visualNodes dictionary, and node adds and removes go through AddVisualNode and
/// RemoveVisualNode so that mainObserver hears of them. Unity drives it through Awake and Update.
/// </summary>
public class VisualGalaxyManager : MonoBehaviour
{
	#region Inspector Fields
	/// <summary>
	/// Enable/Disable the laucher to see the VisualGalaxyManager internal
	/// status.
	/// </summary>
	public bool debugShowTrackingScreen;
	
	/// <summary>
	/// Button to rebuild the GalaxyTracker from scratch.
	/// </summary>
	public bool debugRebuildFromBackend;
	
	/// <summary>
	/// Flag to set that the manager is slower and show the progression.
	/// </summary>
	public bool debugRunStepByStep;

	/// <summary>
	/// Button to advance a single messange on the tracker (when on step by step mode).
	/// </summary>
	public bool debugRunNextMessage;
	#endregion
	
	#region Debug fields
	/// <summary>
	/// Records whether the debug UI state is currently pushed, so Update can compare it with
	/// debugShowTrackingScreen and act only when the two differ.
	/// </summary>
	private bool showingDebugTrackingScreen;
	/// <summary>
	/// Scroll offset of the node list in the debug screen, kept between frames because
	/// GUILayout.BeginScrollView returns the updated value.
	/// </summary>
	private Vector2 debugScrollPos;
	/// <summary>
	/// Text and color of the last processed message, drawn in the second row of the debug screen.
	/// </summary>
	private string debugLastExecutedMessage = string.Empty;
	private Color debugLastMessageColor = Color.white;
	#endregion
	
	/// <summary>
	/// Warnings raised by this manager go through this reporter, and its Warning result decides
	/// whether several guards below return early. Awake binds it to this component.
	/// </summary>
	private Reporter report = new Reporter( string.Empty ); 

	#region Registered object and supporting interface
	/// <summary>
	/// The main observer is who makes use of the Visual Galaxy Manager to give
	/// the aesthetic for the game.
	/// </summary>
	public IGalaxyManagerListener mainObserver;
	#endregion

	#region Visual Node management
	/// <summary>
	/// List of visual nodes currently registered (KnownNodeData and VisualNodeData
	/// to Nodes).
	/// </summary>
	private Dictionary< int, VisualNodeData > visualNodes = 
		new Dictionary< int, VisualNodeData >();
	
	/// <summary>
	/// Retrieve all the visual nodes.
	/// </summary>
	public IEnumerable< VisualNodeData > VisualNodes {
		// Returns the dictionary's live value collection, so it reflects later adds and removes.
		// Enumerating it while nodes are added or removed throws.
		get { return visualNodes.Values; }
	}
	
	public int VisualNodesCount {
		get { return visualNodes.Count; } 
	}
	#endregion
	
	// List of messages enqueued for debug screen.
	private List< MessageOnNodeChanged > enqueuedMessages = new List< MessageOnNodeChanged >();

	#region MonoBehaviour Impelementation
	/// <summary>
	/// Binds the reporter to this component when Unity loads it.
	/// </summary>
	private void Awake()
	{
		report.SetObject( this );
	}

	/// <summary>
	/// Polls inspector flags each frame. debugRebuildFromBackend is cleared before Rebuild runs, so
	/// one click rebuilds once. The tracking screen then opens or closes only when
	/// debugShowTrackingScreen differs from showingDebugTrackingScreen.
	/// </summary>
	private void Update()
	{
		if ( debugRebuildFromBackend )
		{
			debugRebuildFromBackend = false;
			Rebuild();
		}
		
		// Tracking screen show / hide.
		if ( ( debugShowTrackingScreen ) &&
			( !showingDebugTrackingScreen ) )
		{
			// Pushing a named UI state and clearing it gives the debug screen an empty layer.
			// Mouse input is disabled while the screen is open so clicks do not reach the game.
			showingDebugTrackingScreen = true;
			UIManager.Get().PushState( new UIState( "DebugVisualGalaxyManager" ) );
			UIManager.Get().GetCurrentState().Clear();
			
			GameInput.Get().DisableMouseInput(true);
		}
		else if ( ( !debugShowTrackingScreen ) &&
			( showingDebugTrackingScreen ) )
		{
			// Pops the same state name pushed above and re-enables mouse input, undoing both steps
			// of the opening branch.
			showingDebugTrackingScreen = false;
			UIManager.Get().PopState( "DebugVisualGalaxyManager", true );
			GameInput.Get().DisableMouseInput(false);
		}
	}
	#endregion
	
	#region Main Operations

	/// <summary>
	/// Gets the node specified by the id with a specific type; Checking
	/// null references.
	/// </summary>
	/// <returns>The found node.</returns>
	/// <param name="id">The identificator.</param>
	/// <typeparam name="T">The type to cast.</typeparam>
	public T GetSafe< T >( int id ) 
		where T : VisualNodeData
	{
		// Warns when the ID is absent or the stored node is another type. If Reporter.Warning
		// returns false, execution falls through to the 'as' cast, which still yields null in both
		// cases. The caller therefore gets a node of type T or null.
		VisualNodeData nodeFound = null;
		if ( !visualNodes.TryGetValue( id, out nodeFound ) )
		{
			if ( report.Warning( "Unable to find VisualNode (" + typeof(T) +
				") with id " + id ) )
				return null;
		}
		else if ( ! ( nodeFound is T ) )
		{
			if ( report.Warning( "A VisualNode with that ID (" + id + 
				") was found. But isn't of type " + typeof(T) +
				". Instead is of type " + nodeFound.GetType() + "." ) )
				return null;
		}
		return nodeFound as T;
	}
	
	/// <summary>
	/// Gets the node specified by the id with a specific type.
	/// </summary>
	/// <returns>The found node.</returns>
	/// <param name="id">The identificator.</param>
	/// <typeparam name="T">The type to cast.</typeparam>
	public T Get< T >( int id ) 
		where T : VisualNodeData
	{
		// Same lookup as GetSafe, except that a missing ID returns null without a warning; only a
		// type mismatch warns. The handlers below use this form because an untracked node is a
		// normal case for them.
		VisualNodeData nodeFound = null;
		if ( !visualNodes.TryGetValue( id, out nodeFound ) )
		{
			return null;
		}
		else if ( ! ( nodeFound is T ) )
		{
			if ( report.Warning( "A VisualNode with that ID (" + id + 
				") was found. But isn't of type " + typeof(T) +
				". Instead is of type " + nodeFound.GetType() + "." ) )
				return null;
		}
		return nodeFound as T;
	}

	/// <summary>
	/// Refuses a rebuild with a warning while the synchronizator still holds pending messages.
	/// </summary>
	private bool SafeCheckForRebuild()
	{
		if ( VelnotoGame.Get().synchronizator.HasPendingMessages() )
		{
			report.Warning("Unable to rebuild galaxy. There are pending messages in the synchronizator.");
			return false;
		}
		return true;
	}

	/// <summary>
	/// Obtains all registered nodes from the specified type. If the type is
	/// a generic VisualNodeData, all nodes will be sended.
	/// </summary>
	/// <returns>The all.</returns>
	/// <typeparam name="T">The 1st type parameter.</typeparam>
	public List< T > GetAll< T >()
		where T : VisualNodeData
	{
		// Builds a new list on each call, so callers may change it freely. The 'is' test also
		// admits subclasses, so GetAll<VisualNodeData>() returns every node, in dictionary
		// enumeration order.
		List< T > list = new List<T>();
		foreach( KeyValuePair< int, VisualNodeData > element in visualNodes )
		{
			if ( element.Value is T )
				list.Add( element.Value as T );
		}
		return list;
	}
	#endregion
	#region Initial Build and Rebuild
	/// <summary>
	/// Rebuild this instance from scratch.
	/// </summary>
	public void Rebuild()
	{
		// ClearAll runs before Build because AddVisualNode does not accept an ID that is already
		// tracked.
		if ( ! SafeCheckForRebuild() )
			return;
		ClearAll();
		Build();
	}

	/// <summary>
	/// Forces a up-to-date check on all nodes visibility status.
	/// </summary>
	public void RefreshVisibility()
	{
		// Pairs each backend star, and then each of its children, with its tracked visual node and
		// the local civilization's known data; either may be null. The star is handled before its
		// children, so a child added here can resolve its parent star.
		Civilization local = Client.GetUniverse().GetLocalPlayerCivilization();
		List< Star > AllStars = Client.GetUniverse().Stars;
		
		bool isOmniscientAwareness = local.IsOmniscient();
		
		foreach ( Star star in AllStars )
		{
			VisualNodeData starTracked = Get< VisualNodeData >( star.ID );
			KnownNodeData knownStar = local.Get< KnownNodeData >( star.ID );

			// Omniscient civilizations refresh from the backend source and add anything missing.
			// Others go through RefreshVisualNodeVisibility, which may add or remove nodes.
			if ( isOmniscientAwareness )
			{
				RefreshOmniscientVisibility( star, starTracked );
			}
			else
			{			
				RefreshVisualNodeVisibility( star, starTracked, knownStar );
			}
			
			foreach( NavigationNode node in star.Childs )
			{
				VisualNodeData nodeTracked = Get< VisualNodeData >( node.ID );
				KnownNodeData nodeDataKnown = local.Get< KnownNodeData >( node.ID );
			
				if ( isOmniscientAwareness )
				{
					nodeTracked = RefreshOmniscientVisibility( node, nodeTracked );
				}
				else
				{
					RefreshVisualNodeVisibility( node, nodeTracked, nodeDataKnown );
				}
			}
		}
	}
	
	/// <summary>
	/// Refreshs the visibility of a visual node when we aren't on omniscient
	/// view and taking account for known and visual node states.
	/// </summary>
	/// <param name="node">Node information.</param>
	/// <param name="visualNode">Visual node information.</param>
	/// <param name="nodeData">Known info about the node.</param>
	private void RefreshVisualNodeVisibility( NavigationNode node, 
		VisualNodeData visualNode,
		KnownNodeData nodeData )
	{
		// Updating old node information
		if ( visualNode != null )
		{
			// Update known info and send message of discovering
			if ( nodeData != null )
			{
				// Node tracked and known: the node is refreshed from the known data and the
				// observer is told that its visibility may have changed.
				visualNode.RefreshFromKnownData( nodeData ); 
					
				if ( mainObserver != null )
					mainObserver.OnNodeVisibilityChanged(visualNode);
			}
			// As not known, we notify about that
			else
			{
				// Node tracked but no longer known: the observer is told, and the node is dropped
				// through RemoveVisualNode, which also unparents it.
				if ( mainObserver != null )
					mainObserver.OnNodeUndiscovered(visualNode);
					
				// Remove it from tracking
				RemoveVisualNode( node.ID );					
			}
		}
		// Now we aren't tracking it.
		else
		{
			// We check if in the real universe is known data...
			if ( nodeData != null )
			{
				// Data found, we have to track it and register on our system.
				VisualNodeData added = AddKnownVisualNode( nodeData );
				// AddKnownVisualNode returns null for an unsupported node type, in which case
				// nothing is announced.
				if ( added != null )
				{
					if ( mainObserver != null )
					{
						mainObserver.OnNodeDiscovered(added);
						mainObserver.OnNodeVisibilityChanged(added);
					}
				}
			}
		}
	}
	
	/// <summary>
	/// Refreshs the visibility on omniscient view; This really means that
	/// every node is updated and created if never tracked.
	/// </summary>
	/// <returns>The tracked visual node.</returns>
	/// <param name="node">The node.</param>
	/// <param name="visualNode">Visual node.</param>
	private VisualNodeData RefreshOmniscientVisibility( NavigationNode node, VisualNodeData visualNode )
	{
		// Updating item of tracking...
		if ( visualNode != null )
		{
			// The omniscient view reads straight from the backend node rather than from the
			// civilization's known data.
			visualNode.RefreshFromSource();
			
			if ( mainObserver != null )
				mainObserver.OnNodeVisibilityChanged(visualNode);
		}
		// Unable to tracking the object...
		else
		{
			// We add it to the tracking...
			visualNode = AddOmniscientVisualNode( node );
			// An untracked node is created from the backend node and announced as discovered, then
			// as visibility-changed.
			if ( mainObserver != null )
			{
				mainObserver.OnNodeDiscovered(visualNode);
				mainObserver.OnNodeVisibilityChanged(visualNode);
			}
		}
		return visualNode;
	}

	/// <summary>
	/// Clears all registered nodes.
	/// </summary>
	public void ClearAll()
	{
		// Copies the keys first because RemoveVisualNode removes entries from visualNodes, and
		// changing a Dictionary while enumerating it throws InvalidOperationException. Each
		// removal notifies the observer.
		List< int > allIds = new List<int>( visualNodes.Keys );
		foreach( int id in allIds )
		{
			RemoveVisualNode( id );
		}
	}
	
	/// <summary>
	/// GalaxyTracker initial build up phase.
	/// </summary>
	public void Build()
	{
		Civilization local = Client.GetLocalPlayerCivilization();
		List< Star > AllStars = Client.GetUniverse().Stars;
		
		// With this flag fixed at false, only the known-data branch runs, so each star must be
		// known to the local civilization.
		bool isOmniscientAwareness = false;
		
		foreach ( Star star in AllStars )
		{
			if ( isOmniscientAwareness )
			{
				AddVisualNode( new VisualStarData( star ) );
			}
			else
			{
				// A known star is added before its children, so AddKnownVisualNode can resolve
				// their parent VisualStarData by root ID.
				KnownStarData knownStar = local.Get< KnownStarData >( star.ID );
				if ( knownStar != null )
				{
					VisualStarData starDataInfo = new VisualStarData( knownStar );
					AddVisualNode( starDataInfo );
					// The observer gets discovered, then detected if the star is visible, then
					// explored if it is explored, in that order.
					if ( starDataInfo != null )
					{
						if ( mainObserver != null )
							mainObserver.OnNodeDiscovered(starDataInfo);
						if ( ( starDataInfo != null ) &&
							( mainObserver != null ) &&
							( starDataInfo.IsVisible() ) )
							mainObserver.OnNodeDetected(starDataInfo);
						if ( ( starDataInfo.IsExplored() ) &&
							( mainObserver != null ) )
							mainObserver.OnNodeExplored(starDataInfo);
					}
				}
				else
				{
					// An unknown star skips its whole child loop through continue, so none of its
					// children are tracked either.
					report.Warning( "The star " + star.ToString() + " is unknown for the client civilization. Never must happen this." );
					continue;
				}
			}

			
			foreach( NavigationNode node in star.Childs )
			{
				
				VisualNodeData nodeData = null;

				if ( isOmniscientAwareness )
				{
					nodeData = AddOmniscientVisualNode( node );
				}
				else
				{
					// Children unknown to the player are left out; GetKnownNode returning null is
					// the normal case for them.
					KnownNodeData knownNode = local.GetKnownNode( node.ID );
					if ( knownNode != null )
					{
						nodeData = AddKnownVisualNode( knownNode );
					}
					// else Players doesn't known this node.
				}			
				
				// Same notification order as for stars: discovered, then detected when visible,
				// then explored when explored.
				if ( nodeData != null )
				{
					if ( mainObserver != null )
						mainObserver.OnNodeDiscovered(nodeData);
					if ( ( nodeData != null ) &&
						( mainObserver != null ) &&
						( nodeData.IsVisible() ) )
						mainObserver.OnNodeDetected( nodeData );
					if ( ( nodeData != null ) &&
						( mainObserver != null ) &&
						( nodeData.IsExplored() ) )
						mainObserver.OnNodeExplored( nodeData );
				}
			}			
		}
	}
	
	/// <summary>
	/// Reapplies each tracked star's name from the backend. Untracked stars are skipped, and no
	/// observer call is made.
	/// </summary>
	public void RefreshStarNames()
	{
		List< Star > AllStars = Client.GetUniverse().Stars;
		foreach ( Star star in AllStars )
		{
			VisualStarData star_internal = Get< VisualStarData >( star.ID );
			if ( star_internal != null )
			{
				star_internal.RefreshNameFromSource();
			}
		}
	}

	#endregion
	#region Visual Node Manager
	/// <summary>
	/// Chooses the visual class from the known data: KnownStarData gives a star, KnownPlanetData
	/// gives a planet, and a known node whose backend node is a Warpgate gives a warpgate. Any
	/// other type warns and returns null without adding anything. For non-stars, the parent star is
	/// looked up first through the backend node's root ID, so that star must already be tracked or
	/// the child gets a null parent.
	/// </summary>
	private VisualNodeData AddKnownVisualNode( KnownNodeData knownData )
	{
		VisualStarData parentStar = null;
		if ( ! ( knownData is KnownStarData ) )
		{
			parentStar = Get< VisualStarData >( knownData.NodeBase.Root.ID );
		}
		
		VisualNodeData new_ = null;
		if ( knownData is KnownStarData )
		{
			new_ = new VisualStarData( knownData as KnownStarData );
		}
		else if ( knownData is KnownPlanetData )
		{
			new_ = new VisualPlanetData( knownData as KnownPlanetData, parentStar );
		}
		else if ( knownData.NodeBase is Warpgate )
		{
			new_ = new VisualWarpgateData( knownData, parentStar );
		}
		else
		{
			report.Warning("unknown node type " + knownData.GetType().Name + "(" + knownData.Name + ")" );
			return null;
		}
		AddVisualNode( new_ );
		return new_;
	}

	/// <summary>
	/// Mirrors AddKnownVisualNode, but takes the type from the backend NavigationNode itself: Star,
	/// Planet or Warpgate. Other types warn and return null.
	/// </summary>
	private VisualNodeData AddOmniscientVisualNode( NavigationNode node )
	{
		VisualStarData parentStar = null;
		if ( ! ( node is Star ) )
		{
			parentStar = Get< VisualStarData >( node.Root.ID );
		}
		
		VisualNodeData new_ = null;
		if ( node is Star ) 
		{
			new_ = new VisualStarData( node as Star );
		}
		else if ( node is Planet )
		{
			new_ = new VisualPlanetData( node as Planet, parentStar );
		}
		else if ( node is Warpgate )
		{
			new_ = new VisualWarpgateData( node as Warpgate, parentStar );
		}
		else
		{
			report.Warning("unknown node type " + node.GetType().Name + "(" + node.Name + ")" );
			return null;
		}
		AddVisualNode( new_ );
		return new_;
	}
	
	/// <summary>
	/// Adds the node.
	/// </summary>
	/// <param name="nodeToAdd">Node to add.</param>
	protected void AddVisualNode( VisualNodeData nodeToAdd )
	{
		// Each node that gets added is keyed by its ID and already triggers OnNodeDiscovered on
		// the observer here.
		if ( nodeToAdd == null )
		{
			if ( report.Warning("Trying to add a null node." ) )
				return;
		}
		
		// One node per ID; an ID already tracked raises a warning.
		if ( visualNodes.ContainsKey( nodeToAdd.ID ) )
		{
			if ( report.Warning("Trying to add a visual node and is already tracked." ) )
				return;
		}
		
		if ( nodeToAdd != null )
		{
			visualNodes.Add( nodeToAdd.ID, nodeToAdd );
			
			// And now, send message of notifying the new discovery.
			if ( mainObserver != null )
				mainObserver.OnNodeDiscovered( nodeToAdd );
		}
	}
	
	/// <summary>
	/// Removes the visual node specified by id; Notifying listeners when
	/// removing.
	/// </summary>
	/// <param name="id">Identifier.</param>
	protected void RemoveVisualNode( int id )
	{
		// The observer is told before the node is unparented and removed, so during
		// OnNodeUndiscovered the node still holds its parent and is still in the dictionary.
		VisualNodeData element;
		if ( ! visualNodes.TryGetValue( id, out element ) )
		{
			if ( report.Warning("Trying to remove a never registered KnownNodeData (" + id + ")" ) )
				return;
		}
		
		if ( mainObserver != null )
			mainObserver.OnNodeUndiscovered( element );
		
		element.SetParent( null );
		visualNodes.Remove( id );
	}
	
	/// <summary>
	/// Per-turn resync of already tracked nodes only; it adds and removes nothing. With
	/// isOmniscientForced fixed at false, only visible nodes are refreshed from the local
	/// civilization's known data, and hidden ones keep their last known state.
	/// </summary>
	public void RefreshNodesOnTurn()
	{
		Civilization localCivilization = Client.GetLocalPlayerCivilization();
		bool isOmniscientForced = false;
		foreach ( KeyValuePair< int, VisualNodeData > element in visualNodes )
		{
			if ( isOmniscientForced )
			{
				element.Value.RefreshFromSource();
			}
			else if ( element.Value.IsVisible() )
			{
				element.Value.RefreshFromKnownData( localCivilization.Get< KnownNodeData >( element.Key ) );
			}
		}
	}
	#endregion
	#region Message management
	/// <summary>
	/// Public entry for backend node messages; each message is handled at once rather than queued.
	/// </summary>
	public void DeriveNodeChangedMessage( MessageOnNodeChanged msg )
	{
		RunSingleMessage(msg);
	}
	
	/// <summary>
	/// Routes by message family in this order: settlement, then planet, then detection, then
	/// everything else to HandleNodeChangedMessages. Detection messages are skipped only when
	/// isOmniscientForced is set, and here it is false.
	/// </summary>
	private void RunSingleMessage( MessageOnNodeChanged msg )
	{
		bool isOmniscientForced = false;

		if ( msg.IsType< MessageOnSettlementChanged >() )
		{
			// This kind of messages are generados desde la colonia directmente...
			HandleSettlementChangedMessages( msg as MessageOnSettlementChanged );
		}
		else if ( msg.IsType< MessageOnPlanetChanged >() )
		{
			HandlePlanetChangedMessages( msg as MessageOnPlanetChanged );
		}
		else if ( msg.IsType< MessageOnNodeDetection >() )
		{
			if ( ! isOmniscientForced )
				HandleNodeDetectionMessages( msg as MessageOnNodeDetection );
		}
		else
		{
			HandleNodeChangedMessages( msg );
		}
	}

	/// <summary>
	/// A Discovered message adds a node from its last known info unless the ID is already tracked.
	/// Explored and plain detection messages update an existing node from lastKnownInfo and notify
	/// the observer. Anomalies are ignored in both of those branches, and untracked nodes only
	/// warn.
	/// </summary>
	private void HandleNodeDetectionMessages( MessageOnNodeDetection messageOnNodeDetection )
	{		
		if ( messageOnNodeDetection.IsType< MessageOnNodeDiscovered >() )
		{
			MessageOnNodeDiscovered discovered = 
				messageOnNodeDetection as MessageOnNodeDiscovered;
			
			if ( visualNodes.ContainsKey( discovered.NodeChanged.ID ) == false )
			{
				AddKnownVisualNode( discovered.lastKnownInfo );
			}
			else
			{
				report.Warning( "Discovering an already known node " + discovered.NodeChanged.ToString() ); 
			}
		}
		else if ( messageOnNodeDetection.IsType< MessageOnNodeExplored >() )
		{
			MessageOnNodeExplored explored = 
				messageOnNodeDetection as MessageOnNodeExplored;
				
			if ( explored.NodeChanged is Anomaly )
				return;
			
			VisualNodeData nodeInfo = Get< VisualNodeData >( explored.NodeChanged.ID );
			if ( nodeInfo != null )
			{
				// A mismatch only warns; the node is still refreshed and reported as explored.
				if ( ! explored.lastKnownInfo.IsExplored() )
				{
					report.Warning( "Node explored by event but the last known info say is not explored. Maybe refresh missing. " + 
						                   explored.lastKnownInfo.ToString() );
				}
				nodeInfo.RefreshFromKnownData( explored.lastKnownInfo );
				
				if ( mainObserver != null )
					mainObserver.OnNodeExplored( nodeInfo );
			}
			else
			{
				report.Warning( "Seems that the node explored by event is not tracked by the system. " + 
					                   explored.lastKnownInfo.ToString() );
			}
		}
		else if ( ( messageOnNodeDetection.IsType< MessageOnNodeDetection >() ) ||
				  ( messageOnNodeDetection.IsType< MessageOnPlanetIntel >() ) )
		{
			MessageOnNodeDetection detection = 
				messageOnNodeDetection;
				
			if ( detection.NodeChanged is Anomaly )
				return;
			
			VisualNodeData nodeInfo = Get< VisualNodeData >( detection.NodeChanged.ID );
			if ( nodeInfo != null )
			{
				nodeInfo.RefreshFromKnownData( detection.lastKnownInfo );
				
				// Send now message...
				if ( mainObserver != null )
				{
					// Visibility in the last known info picks the event: visible gives
					// OnNodeDetected, otherwise OnNodeDetectionLost.
					if ( detection.lastKnownInfo.IsVisible() )
						mainObserver.OnNodeDetected( nodeInfo );
					else
						mainObserver.OnNodeDetectionLost( nodeInfo );
				}
			}
			else
			{
				report.Warning( "Seems that the node detected by event is not tracked by the system. " + 
					                   detection.lastKnownInfo.ToString() );
			}
		}
	}
	
	/// <summary>
	/// Ignores untracked nodes, and ignores nodes that are not visible now unless the local
	/// civilization is omniscient; no observer call is made in those cases. Any message that passes
	/// these checks reaches OnNodeChanged, including types with no branch below.
	/// </summary>
	private void HandleNodeChangedMessages( MessageOnNodeChanged msgNodechanged )
	{
		// Regenerate privates node info and send global message.
		VisualNodeData thisNode = Get< VisualNodeData >( msgNodechanged.NodeChanged.ID );
		if ( thisNode == null )
			return;
		
		if ( ( !thisNode.IsVisible() ) &&
			( ! Client.GetLocalPlayerCivilization().IsOmniscient() ) )
		{
			return;
		}

		if ( msgNodechanged.IsType< MessageOnSettlementCreated >() )
		{
			MessageOnSettlementCreated msgSettlementCreated = 
				msgNodechanged as MessageOnSettlementCreated;
			
			// Settlement creation and destruction apply only when the node's content is revealed;
			// otherwise the handler returns before notifying.
			if ( ! thisNode.IsContentRevealed() )
				return;
			
			if ( thisNode.HasSettlement() )
			{
				if ( report.Warning( "This node " + msgSettlementCreated.NodeChanged + " already has a settlement. Unable to create Settlement there." ) )
					return;
			}
			thisNode.RefreshFromKnownSettlementData( msgSettlementCreated.KnownInfo );
		}
		else if ( msgNodechanged.IsType< MessageOnSettlementDestroyed >() )
		{
			MessageOnSettlementDestroyed msgSettlementDestroyed =
				msgNodechanged as MessageOnSettlementDestroyed;
			
			if ( ! thisNode.IsContentRevealed() )
				return;

			if ( ! thisNode.HasSettlement() )
			{
				if ( report.Warning( "This node " + msgSettlementDestroyed.navigationNode + " doesn't have a settlement. Unable to destroy it." ) )
					return;
			}
			thisNode.RefreshFromKnownSettlementData( null );
		}
		else if ( msgNodechanged.IsType< MessageOnNodeBlockChanged >() )
		{
			MessageOnNodeBlockChanged msgBlockageChanged =
				msgNodechanged as MessageOnNodeBlockChanged;

			thisNode.ChangeBlockState( msgBlockageChanged.Blocker );
		}
		else if ( msgNodechanged.IsType<MessageOnStarRenamed>() )
		{
			( thisNode as VisualStarData ).ChangeName( ( msgNodechanged as MessageOnStarRenamed ).name );
		}
		
		if ( mainObserver != null )
			mainObserver.OnNodeChanged( thisNode, msgNodechanged );
	}
	
	/// <summary>
	/// PlanetDestroyed updates the biome even on a node that is not visible, while biome and spy
	/// changes need visibility or omniscience. OnPlanetChanged is called for every tracked node,
	/// including unhandled types that only warn.
	/// </summary>
	private void HandlePlanetChangedMessages( MessageOnPlanetChanged messageOnPlanetChanged )
	{
		VisualNodeData nodeChanged = Get< VisualNodeData >(messageOnPlanetChanged.NodeChanged.ID);
		if ( nodeChanged == null )
			return;
		
		// Messages that can affect unknown nodes.
		if ( messageOnPlanetChanged.IsType< MessageOnPlanetDestroyed >() )
		{
			MessageOnPlanetDestroyed specificMessage = 
				messageOnPlanetChanged.Cast< MessageOnPlanetDestroyed >();
			VisualPlanetData planetData = nodeChanged as VisualPlanetData;
			planetData.ChangeBiome( specificMessage.NewBiome );
		}
		// Messages that can only affect known data.
		else if ( nodeChanged.IsVisible() || Client.GetLocalPlayerCivilization().IsOmniscient() )
		{
			if ( messageOnPlanetChanged.IsType< MessageOnPlanetBiomeChanged >() )
			{
				MessageOnPlanetBiomeChanged specificMessage = 
					messageOnPlanetChanged.Cast< MessageOnPlanetBiomeChanged >();
				VisualPlanetData planetData = nodeChanged as VisualPlanetData;
				planetData.ChangeBiome( specificMessage.NewBiome );
			}
			else if ( messageOnPlanetChanged.IsType< MessageOnPlanetSpiesChanged >() )
			{
				MessageOnPlanetSpiesChanged specificMessage =
					messageOnPlanetChanged.Cast< MessageOnPlanetSpiesChanged >();
				VisualPlanetData planetData = nodeChanged as VisualPlanetData;
				// The spy is cast with 'as', so a civilization that is not a MajorCivilization
				// arrives as null.
				planetData.ChangeSpy( specificMessage.Spy as MajorCivilization );
			}
			else
			{
				report.Warning( "Message never handled by VisualGalaxyManager: " + messageOnPlanetChanged );
			}
		}
		
		if ( mainObserver != null )
			mainObserver.OnPlanetChanged( nodeChanged, messageOnPlanetChanged );
	}

	/// <summary>
	/// Returns without notifying for untracked nodes and for nodes without a settlement. Revolt
	/// status is refreshed under wider conditions than the other messages, which need visibility or
	/// omniscience. An unrecognised message type warns and returns before the observer call, unlike
	/// the planet handler.
	/// </summary>
	private void HandleSettlementChangedMessages( MessageOnSettlementChanged messageOnSettlementChanged )
	{
		VisualNodeData nodeChanged = Get< VisualNodeData >(messageOnSettlementChanged.NodeChanged.ID);
		if ( nodeChanged == null )
			return;
		if ( ! nodeChanged.HasSettlement() )
			return;
		
		// Checking for specific messages on settlements (the ones that can be sended
		// even in unknown nodes.
		if ( messageOnSettlementChanged.IsType< MessageColonyRevoltStatus >() )
		{
			MessageColonyRevoltStatus msg = messageOnSettlementChanged.Cast<MessageColonyRevoltStatus>();
			// Outstanding case, here we must to force some things. This can pass:
			// 1. By the base "isVisible" flag.
			// 2. If we receive a message of our own civilization.
			// 3. If we are omniscient view.
			if ( ( nodeChanged.IsVisible() ) ||
				 ( msg.dataSample.DataOwner.ID == Client.GetLocalCivilizationID() ) ||
				 ( Client.GetLocalPlayerCivilization().IsOmniscient() ) )
			{
				(nodeChanged.Settlement as VisualColonyData).RefreshFromSource();
			}
		}
		// Specific messages that can only react to known data.
		else if ( ( nodeChanged.IsVisible() ) ||
				  ( Client.GetLocalPlayerCivilization().IsOmniscient() ) )
		{
			// General messages for known data.
			if ( messageOnSettlementChanged.IsType< MessageOnSettlementOwnerChanged >() )
			{
				MessageOnSettlementOwnerChanged ownerChanged = 
					messageOnSettlementChanged.Cast< MessageOnSettlementOwnerChanged >();
				nodeChanged.Settlement.ChangeOwner( ownerChanged.NewOwner );
			}
			else if ( messageOnSettlementChanged.IsType< MessageOnColonyProductionQueueChanged >() )
			{
				// Production queue and economy changes both lead to the same ChangeProduction call
				// on the colony.
				VisualColonyData colonyChanged = ( nodeChanged.Settlement as VisualColonyData );
				colonyChanged.ChangeProduction();
			}
			else if ( messageOnSettlementChanged.IsType< MessageOnColonyEconomyChanged >() )
			{
				VisualColonyData colonyChanged = ( nodeChanged.Settlement as VisualColonyData );
				colonyChanged.ChangeProduction();
			}
			else if ( messageOnSettlementChanged.IsType< MessageOnColonyBlockaded >() )
			{
				MessageOnColonyBlockaded blockadeMessage = 
					messageOnSettlementChanged.Cast<MessageOnColonyBlockaded>();
				VisualColonyData colonyChanged = ( nodeChanged.Settlement as VisualColonyData );
				colonyChanged.ChangeBlockadedStatus( blockadeMessage.currentBlockader );
			}
			else if ( messageOnSettlementChanged.IsType< MessageOnColonyEventState >() )
			{
				// Here we have not manage this event. So it doesn't perform anything.
				// But is registered to show the received message.
			} else if ( messageOnSettlementChanged.IsType< MessageOnBuildStatusChanged >() ) {
				MessageOnBuildStatusChanged specificMessage
					= messageOnSettlementChanged.Cast<MessageOnBuildStatusChanged>();
				VisualDevelopData development = ( nodeChanged.Settlement as VisualDevelopData );
				// Each build status maps to one construction call on the development. A status
				// with no branch changes nothing, but the observer is still told.
				if ( specificMessage.status == MessageOnBuildStatusChanged.BuildStatus.CONSTRUCTION_FINISHED ) {
					development.ConstructionCompleted();
				} else if ( specificMessage.status == MessageOnBuildStatusChanged.BuildStatus.WORKER_CANCELED ) {
					development.ConstructionStopped();
				} else if ( specificMessage.status == MessageOnBuildStatusChanged.BuildStatus.CONTINUE_STRUCTURE ) {
					development.ConstructionResume( specificMessage.eta, specificMessage.nextProgress );
				} else if ( specificMessage.status == MessageOnBuildStatusChanged.BuildStatus.UPGRADE_STRUCTURE ) {
					development.ConstructionUpgrade( specificMessage.structToUpgrade, specificMessage.eta, specificMessage.nextProgress );
				}
			} else if ( messageOnSettlementChanged.IsType< MessageOnStructureDestroyed >() ) {
				MessageOnStructureDestroyed specificMessage
					= messageOnSettlementChanged.Cast<MessageOnStructureDestroyed>();
				nodeChanged.Settlement.RemoveStructure( specificMessage.structure );
			}
			else {
				report.Warning( "Message never handled by VisualGalaxyManager: " + messageOnSettlementChanged );
				return;
			}
		}

		// Now call the observer with all the data for help to deriving.
		if ( mainObserver != null )
			mainObserver.OnSettlementChanged( nodeChanged, messageOnSettlementChanged );
	}
	#endregion
	#region Commands Handling
	#endregion
	
	#region Sanity checks
	
	/// <summary>
	/// Indexes visualNodes directly by each colony's planet ID, so every such planet must be
	/// tracked; a missing one throws KeyNotFoundException. No observer calls are made.
	/// </summary>
	internal void RefreshEmpireColonies(List<KnownColonyData> affectedColonies) {
		foreach ( KnownColonyData col in affectedColonies )
		{
			visualNodes[ col.ColonizedPlanet.ID ].RefreshFromKnownSettlementData( col );
		}
	}

    /// <summary>
    /// Logs only when check is true, prefixing the message with the universe turn, and returns
    /// check unchanged so the call can sit inside an if. Example: check true on turn 12 logs "T12:
    /// " followed by the message.
    /// </summary>
    public bool LogWarning(bool check, string messageOnSucceed)
    {
        if (check)
            Debug.LogWarning( "T" + Client.GetUniverse().turn + ": " +
                              messageOnSucceed );
        return check;
    }

    public void VisibilitySafeChecks_UltraBrutalForce()
    {
    }
    
    /// <summary>
    /// Compares one backend node with its visual node and known data, returning quietly when they
    /// agree and otherwise logging a report. With isOmniscientForced false, the known-data branch
    /// applies: a node unknown to both sides, or with equal content, is silent, and a node known on
    /// one side only warns.
    /// </summary>
    private void VisibilitySafeChecks_UltraBrutalForce_Compare( NavigationNode node, VisualNodeData nodeToCompare, KnownNodeData knownData )
    {
        string discrepanceReport = string.Empty;

        bool isOmniscientForced = false;
        
        if ( isOmniscientForced )
        {
            if ( ( nodeToCompare == null ) &&
                 ( report.Warning( 
                 	"GalaxySafeCheck Report: We are with omniscience debug but still the node is Unknown! " 
                 		+ node.ToString() ) ) )
            {
                return;
            }
            else if ( nodeToCompare.HasSameContent( node, ref discrepanceReport ) )
            {
                return;
            }
        }
        else
        {
            if ( knownData == null )
            {
                if ( nodeToCompare != null )
                    report.Warning( "GalaxySafeCheck Report: Backend doesn't known the node (" +
                                    node + ") but is known by the frontend.");
    
                return;
            }
            else if ( ( nodeToCompare == null ) &&
                      ( report.Warning( "GalaxySafeCheck Report: Backend know the node (" + node + ") but is doesn't known by the frontend." ) ) )
            {
                return;
            }
            else if ( nodeToCompare.HasSameContent( knownData, ref discrepanceReport ) )
            {
                return;
            }
        }
        // The report names the visual node's type and the backend node's type, each with the node
        // name, followed by the discrepancies that HasSameContent wrote.
        string report_ = "GalaxySafeCheck Report: Some differences where found between\n";
        report_ += "      " + nodeToCompare.GetType().Name + "(" + node.Name + ")   and ";
        report_ += "      " + node.GetType().Name + "(" + node.Name + ")\n";
        this.report.Warning( report_ + discrepanceReport + "\n" );
    }
    #endregion

    #region Debug drawing methods
    /// <summary>
    /// Uses IMGUI calls, so it must run inside OnGUI. The panel is inset 40 px on every side: on a
    /// 1920x1080 screen the area is x 40, y 40, width 1840, height 1000. The X button clears
    /// debugShowTrackingScreen, and the next Update pops the UI state.
    /// </summary>
    private void DrawOnGUIDebugScreen()
	{
		Rect area = new Rect( 40, 40, Screen.width - 80, Screen.height - 80 ); 
	
		GUI.color = Color.green;
		GUI.Box( area, "VISUAL GALAXY MANAGER" );
		
		// Hide button.
		if ( GUI.Button( new Rect( area.x + area.width - 30, area.y + 6, 24, 24), "X" ) )
			debugShowTrackingScreen = false;
		
		// Step by step and process messages
		GUI.color = Color.white;
		
		GUILayout.BeginArea( new Rect( area.x + 6, area.y + 6, 240, 24 ) );
		GUILayout.BeginHorizontal();
		// The toggle writes debugRunStepByStep back each frame, and the >> button is true only on
		// the frame it is clicked.
		debugRunStepByStep = GUILayout.Toggle( debugRunStepByStep, "Step by Step" );
		
		GUILayout.Label( "Enqueued (" + enqueuedMessages.Count + ")" );
		debugRunNextMessage = GUILayout.Button( ">>" );
			
		GUILayout.EndHorizontal();
		GUILayout.EndArea();
		
		// Last processed message.
		GUILayout.BeginArea( new Rect( area.x + 6, area.y + 30, area.width - 12, 24 ) );
			GUI.color = debugLastMessageColor;
			GUILayout.BeginHorizontal();
				GUILayout.Space( 30 );
				GUILayout.Label( debugLastExecutedMessage );
			GUILayout.EndHorizontal();
		GUILayout.EndArea();

		// Header information.
		GUILayout.BeginArea( Utils.RectCrop( area, 10, 56, 10, 10 ) );
			GUILayout.BeginHorizontal();
					GUI.color = Color.white;
			GUILayout.Label( "NODE TYPE", GUILayout.Width( 110 ) );
			GUILayout.Label( "NAME", GUILayout.Width( 110 ) );
			GUILayout.Label( "EXPLORED", GUILayout.Width( 90 ) );
			GUILayout.Label( "VISIBLE", GUILayout.Width( 90 ) );
			GUILayout.EndHorizontal();
		GUILayout.EndArea();
		
		GUILayout.BeginArea( Utils.RectCrop( area, 10, 80, 10, 10 ) );
			debugScrollPos = GUILayout.BeginScrollView( debugScrollPos );
		
		// One row per tracked node, in dictionary order, inside the scroll view.
		foreach ( KeyValuePair< int, VisualNodeData > visualElement in visualNodes )
		{
			DrawOnGUIDebugSingleNode( visualElement.Value );
		}
		GUILayout.EndScrollView();
		GUILayout.EndArea();
	}
	
	/// <summary>
	/// Draws type, short name and the explored and visible flags; stars get extra columns after the
	/// separator.
	/// </summary>
	private void DrawOnGUIDebugSingleNode( VisualNodeData node )
	{
		GUI.color = Color.gray;
		
		GUILayout.BeginHorizontal();
		
		GUILayout.Label( node.SourceType.Name , GUILayout.Width( 110 ) );
		GUILayout.Label( node.ShortName , GUILayout.Width( 110 ) );
		GUILayout.Label( ( node.IsExplored() ) ? ("Yes") : ("No") , GUILayout.Width( 90 ) );
		GUILayout.Label( ( node.IsVisible() ) ? ("Yes") : ("No") , GUILayout.Width( 90 ) );
		GUILayout.Label( "|" , GUILayout.Width( 10 ) );
		
		if ( node is VisualStarData )
		{
			DrawOnGUIDebugStarData( node as VisualStarData );
		}
		GUILayout.EndHorizontal();
	}
	
	private void DrawOnGUIDebugStarData( VisualStarData starData )
	{
		Civilization dominant = starData.GetDominantCivilization();
		// Text color is the dominant civilization's race color, or gray when there is no dominant
		// civilization.
		GUI.color = ( dominant == null ) ? Color.gray : Utils.IntToColor( dominant.race.color );
		{
				GUILayout.Label( starData.Type.LocalizedName, GUILayout.Width( 120 ) );
				GUILayout.Label( "Planets: " + starData.ChildsCount, GUILayout.Width( 100 ) );
				GUILayout.Label( "Dominant: " + ( dominant == null ? "None" : dominant.Name ), GUILayout.Width( 160 ) );
		}
	}
	#endregion
}
