using Backend.Core;
using Backend.Civilizations;
using Backend.Galaxy;
using UnityEngine;

/// <summary>
/// Fleet icon controller for fleets teleporting
/// </summary>
public class FleetIconBHTraveller : MonoBehaviour, IMessageReceiver
{
    public FleetIconLookAt fleetIconLookAt;
    public FleetIconCommon fleetIconCommon;

    /// <summary>
    /// States advance in declaration order; SetupTeleportingState runs the entry work for a state
    /// once, and Update then polls that state each frame until it hands over.
    /// </summary>
    public enum TeleportingState { 
        NONE,
        MOVING_TO_ENTER,
        ENTERING,
        WAITING_FOR_EXIT, // in case this is the selected fleet (essentially holding the fleet move until camera move ended)
        EXITING,
        MOVING_TO_ORBIT
    }
    private TeleportingState teleportingState;
    private bool runningCameraTransition;
    
    private VisualFleet TrackedFleet { get { return fleetIconCommon.TrackedFleet; } }
    private FleetIconCommon Common { get { return fleetIconCommon; } }
    private Civilization Owner { get { return fleetIconCommon.Owner; } }

    public virtual void Initialize()
    {
        this.enabled = true;

        CheckConsistency();
        AssignName();
        RebuildPath();

        // Index 0 is taken as the entry hole and index 1 as the exit hole; every later state reads
        // these two nodes.
        nodeSrc = TrackedFleet.GetNextDestination(0);
        nodeDst = TrackedFleet.GetNextDestination(1);
    }

    private void RebuildPath()
    {
        // Clear the old course before the position check below, so the new path is built from
        // where the icon actually starts.
        Common.coursePath.Reset(true);

        // Set fleet to start of current travel edge if no edge has been set
        if(transform.position == Vector3.zero){
            transform.position = Common.Manager.GetOrbitingPosition(Common.Owner, TrackedFleet.TravelSource);
        }

        Common.coursePath.CreateFullPath(transform.position, Common.TrackedFleet); 

        Common.coursePath.GetPathSnapShot(Common.TrackedFleet.TravelPathIndex + Common.TrackedFleet.TravelProgressInitial);
    }

    float timer = 0f;
    private NavigationNode nodeSrc;
    private NavigationNode nodeDst;

    public void StartBlackHoleTravelAnimation()
    {
        var stage = GameStage.Ref.GetStage<StageGalaxyView>();
        var enterNode = stage.Get<NavNodeVisual>(nodeSrc.ID);
        var exitNode = stage.Get<NavNodeVisual>(nodeDst.ID);

        // The jump is only animated when one end is on screen; if neither is, the state stays NONE
        // and Update does nothing. With only the exit visible, the icon appears straight at the
        // exit.
        if(Utils.IsVisibleOnCamera(enterNode.transform.position))
        {
            SetupTeleportingState(TeleportingState.MOVING_TO_ENTER);
        }
        else if(Utils.IsVisibleOnCamera(exitNode.transform.position))
        {
            SetupTeleportingState(TeleportingState.MOVING_TO_ORBIT);
        }
    }

    /// <summary>
    /// Going to NONE places the icon in orbit at the exit and ends the animation, whatever state it
    /// was in.
    /// </summary>
    public void ForceFinalAnimPosition()
    {
        SetupTeleportingState(TeleportingState.NONE);
    }

    public virtual void Cleanup()
    {
        this.enabled = false;
    }
    
    public virtual void Update()
    {
        if(teleportingState != TeleportingState.NONE) 
        {
            UpdateTeleportStates();
        }
    }

    public void AssignName() {
        name = "FISS (" + Common.Owner.Name + ") moving to " + Common.TrackedFleet.TravelDest.DebugShortName();
    }

    private void CheckConsistency()
    {
        int count = fleetIconCommon.TrackedFleets.Count;
        // Either count only tags the name with "ERR" and logs; initialization still goes on.
        if (count == 0)
        {
            Debug.LogWarning("This icon is not tracking fleets at all? something wrong here!\n");
            name = "ERR " + name;
            return;
        }
        if (count > 1)
        {
            Debug.LogWarning("This icon is tracking more than 1 fleet when in transit. something wrong here!\n");
            name = "ERR " + name;
            return;
        }
    }

    void UpdateTeleportStates()
    {
        switch (teleportingState)
        {
            case TeleportingState.MOVING_TO_ENTER:
            {
                // [ANIM] move to black hole
                Vector3 position = Utils.Vec3ToInvVector3(nodeSrc.Position) * Universe.scale;
                // Fixed step of 0.1 units per frame, so speed depends on frame rate. Arrival is
                // "within 0.1", which MoveTowards always reaches.
                transform.position = Vector3.MoveTowards(transform.position, position, 0.1f);

                if(Vector3.Distance(transform.position, position) < 0.1f)
                {
                    SetupTeleportingState(TeleportingState.ENTERING);
                }
                break;
            }
            case TeleportingState.ENTERING:
            {
                // [ANIM] black hole happening
                if(!Common.IsPlayingAnimation("FleetIcon_Blackhole_Enter"))
                {
                    var stage = GameStage.Ref.GetStage<StageGalaxyView>();

                    // Only the local player's selected fleet waits for the camera; any other fleet
                    // exits at once.
                    if (Common.IsSelected && Common.Owner == Backend.Core.Client.GetLocalPlayerCivilization())
                    {
                        SetupTeleportingState(TeleportingState.WAITING_FOR_EXIT);
                    }
                    else
                    {
                        SetupTeleportingState(TeleportingState.EXITING);
                    }
                }
                else {
                    // fallback in case the enter animation does not finish in time
                    timer += Time.deltaTime;
                    // Timer counts only while the enter animation is still playing; after one
                    // second the fleet exits without waiting for the camera. It is reset when
                    // MOVING_TO_ORBIT starts.
                    if(timer > 1f)
                    {
                        SetupTeleportingState(TeleportingState.EXITING);
                    }
                }
                break;
            }
            case TeleportingState.WAITING_FOR_EXIT:
            {
                // waiting for camera if it is running (getting dest position sync with camera)
                if(!runningCameraTransition) 
                {
                    SetupTeleportingState(TeleportingState.EXITING);
                }
                break;
            }
            case TeleportingState.EXITING:
            {
                // EXITING lasts a single frame: its setup hides the ship, then it moves on here.
                SetupTeleportingState(TeleportingState.MOVING_TO_ORBIT);
                break;
            }
            case TeleportingState.MOVING_TO_ORBIT:
            {
                // Idle is started only after the exit animation ends, so the exit animation is
                // never cut short.
                if(!Common.IsPlayingAnimation("FleetIcon_Blackhole_Exit") && 
                    !Common.IsPlayingAnimation("Idle"))
                {
                    // [ANIM] doing 'exit out' animation & keeping ship idle
                    Common.PlayAnimation("Idle");
                }

                // [ANIM] moving to destination orbit position
                Vector3 position = Common.Manager.GetOrbitingPosition(Owner, nodeDst);
                transform.position = Vector3.MoveTowards(transform.position, position, 0.1f);

                // Orbit position is read again every frame, so the target follows if the orbit
                // slot changes.
                if(Vector3.Distance(transform.position, position) < 0.1f)
                {
                    // switch back to destination
                    SetupTeleportingState(TeleportingState.NONE);
                }
                break;
            }
        }
    }
    
    void SetupTeleportingState(TeleportingState newState) 
    {
        var stage = GameStage.Ref.GetStage<StageGalaxyView>();

        if(newState == TeleportingState.MOVING_TO_ENTER) 
        {
            // [ANIM] playing 'enter black hole' animation
            Vector3 position = Utils.Vec3ToInvVector3(nodeSrc.Position) * Universe.scale;
            // Turning off the look-at component stops its Update from overriding the forced facing
            // while the icon flies into the hole. It is turned back on in NONE.
            fleetIconLookAt.enabled = false;
            fleetIconLookAt.ForceLookAt(position);

            Common.PlayAnimation("FleetIcon_Blackhole_Enter");
            AudioManager.Ref.Play("FLEET_WORMHOLE", transform);
        }
        else if(newState == TeleportingState.ENTERING) 
        {
            // [ANIM] black hole effect when the fleet enters the black hole
            Vector3 position = (Utils.Vec3ToInvVector3(nodeSrc.Position) * stage.setup.scaleGalaxy);
            Common.ShowBlackHoleFX(position);
        }
        else if(newState == TeleportingState.WAITING_FOR_EXIT)
        {
            // [ANIM] hide ship here! stop animations

            // make sure ship is not visible and animation has finished
            fleetIconCommon.shipRenderer.enabled = false;
            
            // grab destination node position (where the blackhole will spit out the ship)
            Vector3 position = Utils.Vec3ToInvVector3(nodeDst.Position) * stage.setup.scaleGalaxy;

            // keep this flag on until camera ends its transition
            runningCameraTransition = true;
            stage.galaxyCameraController.StartTransitionTo(position, 0f, nodeDst, this);
        }
        else if(newState == TeleportingState.EXITING) 
        {
            // [ANIM] keep the ship hidden
            fleetIconCommon.shipRenderer.enabled = false;
        }
        else if(newState == TeleportingState.MOVING_TO_ORBIT) 
        {
            // [ANIM] deploy animation from the exit black hole

            // reset the enter fallback timer
            timer = 0f;
            
            // playing 'exit from black hole' animation
            fleetIconCommon.PlayAnimation("FleetIcon_Blackhole_Exit");

            // spawn position
            Vector3 lookAtPos = fleetIconCommon.Manager.GetOrbitingPosition(Owner, nodeDst);
            // The icon jumps straight to the exit hole and then flies outward to its orbit
            // position, which it faces.
            transform.position = Utils.Vec3ToInvVector3(nodeDst.Position) * Universe.scale;

            // turn the ship on
            fleetIconCommon.shipRenderer.enabled = true;
            
            fleetIconLookAt.ForceLookAt(lookAtPos);
            Common.ShowBlackHoleFX(transform.position);
            GameStage.Ref.GetStage<StageGalaxyView>().fleetIcons3D.RemoveFleetIconSelection();
        }
        else if(newState == TeleportingState.NONE) 
        {
            // finally snap the ship to the node pot!
            FleetIconOrbiter fleetIconOrbiter = this.GetComponent<FleetIconOrbiter>();
            FleetIconTraveller traveller = this.GetComponent<FleetIconTraveller>();
            FleetIconLookAt lookAt = this.GetComponent<FleetIconLookAt>();
            // Must be re-enabled here, since MOVING_TO_ENTER turned it off.
            lookAt.enabled = true;

            fleetIconOrbiter.PlaceInOrbit(nodeDst);
            traveller.Cleanup();
            
            Common.DispatchAnimEnded();
        }
        
        // State is stored last, so a state's setup code still sees the previous state.
        teleportingState = newState;
    }

    // waiting for the camera transition to end before moving
    public void OnMessage(Message message)
    {
        if (message.IsType<MessageCameraTransitionEnded>())
        {
            runningCameraTransition = false;
        }
    }
}
