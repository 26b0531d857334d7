/*
 * Defines messages sent when a fleet changes status, moves, teleports, reaches a node or is
 * destroyed. Each copies the fleet data a receiver needs into its own fields, usually a
 * FleetMoveData, and adds the IDs of the nodes or fleets concerned to targets. MessageOnFleetMoved
 * describes the current jump from lastPathNodeIndex to the next path node. The teleport and
 * reaching messages describe arrival at a given destination instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Backend.Core;
using Backend.Fleets;
using Backend.Galaxy;

public class MessageOnFleetStatusChanged : MessageOnFleetChanged
{
    public Backend.Fleets.Fleet destFleet;
	public Backend.Fleets.FleetStatus status;

	public MessageOnFleetStatusChanged( Backend.Fleets.Fleet fleet ) : base( fleet ) 
	{ 
        this.destFleet = fleet;
        // The status is read at construction, so later changes to the fleet do not show in this
        // message.
        this.status = fleet.GetStatus(); 
        if ( fleet.orbiting != null )
            this.targets.Add( fleet.orbiting.ID ); 
    }
}

public class MessageOnFleetMoved : MessageOnFleetChanged
{
    public FleetMoveData moveData;
    
    public MessageOnFleetMoved( Backend.Fleets.Fleet fleet, BitField srcVisibility ) : base( fleet )
    {
        this.moveData.fleetID = fleet.ID;

        this.moveData.travelPathIndex = fleet.lastPathNodeIndex;
        // The path is copied into a new list so later edits to the fleet's path do not change the
        // message.
        this.moveData.travelPath      = new List<NavigationNode>( fleet.travelPath);
        // The fleet must have a path node after lastPathNodeIndex, or the index+1 lookups throw.
        this.moveData.nodeSrc         = fleet.travelPath[fleet.lastPathNodeIndex];
        this.moveData.nodeDst         = fleet.travelPath[fleet.lastPathNodeIndex + 1];
        this.moveData.progressFinal   = fleet.currentJumpProgress;
        this.moveData.progressInitial = fleet.previousJumpProgress;
        this.moveData.eta             = fleet.GetRemainingETA();
        this.moveData.visibilitySrc   = srcVisibility;
        this.moveData.visibilityDst   = fleet.visible;
        // The FTL and black hole flags are decided from the same two nodes as nodeSrc and nodeDst.
        this.moveData.useFTLEngines   = Fleet.IsInterstellarTravel(this.moveData.travelPath[this.moveData.travelPathIndex], this.moveData.travelPath[this.moveData.travelPathIndex + 1]); 
        this.moveData.isBlackHoleTravel = Fleet.IsBlackHoleTravel(this.moveData.travelPath[this.moveData.travelPathIndex], this.moveData.travelPath[this.moveData.travelPathIndex + 1]);
        // Linear interpolation along the jump: a source at (0,0,0), a destination at (10,0,0) and
        // progressFinal 0.3 give (3,0,0).
        this.moveData.destPos = this.moveData.nodeSrc.Position + (this.moveData.nodeDst.Position - this.moveData.nodeSrc.Position) *
            this.moveData.progressFinal;
    }
}

public class MessageOnFleetTeleport : MessageOnFleetChanged
{
    public FleetMoveData moveData;

    public MessageOnFleetTeleport( Backend.Fleets.Fleet fleet, NavigationNode dest) : base( fleet ) 
    {
        // A teleport uses dest as both ends with zero progress and zero ETA, so no jump is
        // recorded as in progress.
        this.moveData.fleetID = this.FocusedFleetID;

        this.moveData.travelPathIndex = fleet.lastPathNodeIndex;
        // GetRange over the full count copies the whole path.
        this.moveData.travelPath      = fleet.travelPath.GetRange(0, fleet.travelPath.Count);
        this.moveData.nodeSrc         = dest;
        this.moveData.nodeDst         = dest;
        this.moveData.estimatedPath   = fleet.EstimateTravelTimes(this.moveData.travelPath);
        this.moveData.progressFinal   = 0f;
        this.moveData.progressInitial = 0f;
        this.moveData.eta             = 0;
        this.moveData.useFTLEngines   = false;
        this.moveData.isBlackHoleTravel = false;
        
        this.targets.Add( dest.ID ); 
    }
}

public class MessageOnFleetReaching : MessageOnFleetChanged
{
    public FleetMoveData moveData;
    
    public MessageOnFleetReaching( Backend.Fleets.Fleet fleet, NavigationNode dest, BitField dstVisibility ) : base( fleet ) 
    {
        this.moveData.fleetID = this.FocusedFleetID;

        this.moveData.travelPathIndex = fleet.lastPathNodeIndex;
        this.moveData.travelPath      = fleet.travelPath.GetRange(0, fleet.travelPath.Count);
        // The source is the fleet's last departed node, and progressFinal of 1 marks the jump as
        // complete.
        this.moveData.nodeSrc         = this.FocusedFleet.LastDepartedNode;
        this.moveData.nodeDst         = dest;
        this.moveData.estimatedPath   = fleet.EstimateTravelTimes(this.moveData.travelPath);
        this.moveData.progressFinal   = 1f;
        this.moveData.progressInitial = fleet.previousJumpProgress;
        this.moveData.eta             = this.FocusedFleet.GetRemainingETA();
        this.moveData.visibilitySrc   = fleet.visible;
        this.moveData.visibilityDst   = dstVisibility;
        this.moveData.useFTLEngines   = fleet.IsUsingFTLEngines;
        this.moveData.isBlackHoleTravel = Fleet.IsBlackHoleTravel(fleet.LastDepartedNode, dest);
        
        this.targets.Add( dest.ID ); 
    }
}

public class MessageOnFleetDestroyed : MessageOnFleetChanged
{
    public Fleet.DestroyReason reason;

    /// <summary>
    /// targets receives every involved fleet's ID followed by the orbited node's ID; duplicates are
    /// not removed.
    /// </summary>
    public MessageOnFleetDestroyed(Backend.Fleets.Fleet fleet, Backend.Fleets.Fleet.DestroyReason reason, List<Backend.Fleets.Fleet> involvedFleets = null ) : base( fleet ) 
    { 
        if ( involvedFleets != null )
        {
            for (int i = 0; i < involvedFleets.Count; i++)
            {
                this.targets.Add( involvedFleets[i].ID );
            }
        }
        if ( fleet.orbiting != null )
            this.targets.Add( fleet.orbiting.ID ); 

        
        this.reason = reason;
    }
}
