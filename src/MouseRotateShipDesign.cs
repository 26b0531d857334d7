/*
 * Orbits a camera around a target object so the player can inspect a ship design. Yaw and pitch
 * come from a left-button mouse drag or, when the last controller used is a joystick, from the
 * camera movement axes. Each frame Update turns the accumulated angles into a rotation and eases
 * the distance and field of view toward values chosen by matching the ship's name against hull
 * model lists. It then places the camera behind the target. ChangeShip supplies the ship, and
 * Update does nothing until one is set.
 */
using Backend.Fleets;
using Rewired;
using UnityEngine;

public class MouseRotateShipDesign : MonoBehaviour {

    public Camera camera;
    public GameObject target;
    public GameObject ship;
    public bool mouseEnabled = true;
    private float wantedDistance;
    public float baseDistance = 0.25f;
    public float distanceMultiplier = 2.8f;
    public float distanceDamping = 3f;
    public float zoomOutLimit = 8f;
    public float xPos = 209f;   // Ship rotation in relation with the world
    public float yPos = 18f;    // Ship rotation in relation with the world
    public float speedFactor = 0.1f;
    private float wantedFOV;
    private float currentDistance;
    private Vector3 mousePosition;
    private Bounds shipBounds;
    /// <summary>
    /// Orbit distance and field of view for each hull class. Update copies the pair whose class
    /// word appears in the matching hull key.
    /// </summary>
    public float frigate = 2f;
    public float frigateFOV = 20f;
    public float destroyer = 2.2f;
    public float destroyerFOV = 25f;
    public float cruiser = 2.5f;
    public float cruiserFOV = 30f;
    public float battleship = 3f;
    public float battleshipFOV = 35f;
    public float titan = 5f;
    public float titanFOV = 40f;
    public float doomstar = 8f;
    public float doomstarFOV = 50f;
    ShipHullModel[] hullModels;

    /// <summary>
    /// Starts from the frigate values, so the first frames ease from there. wantedDistance and
    /// wantedFOV stay zero until Update finds a matching hull.
    /// </summary>
    void Start() {
        camera.transform.LookAt(target.transform);
        mousePosition = Input.mousePosition;
        hullModels = SerializedData<ShipHullModel>.ToArray();
        camera.fieldOfView = frigateFOV;
        currentDistance = frigate;

    }

    public void SetStartPos() {
        baseDistance = 1.5f;
        xPos = 221f;
        yPos = 38f;
    }

    void Update() {
        if (ship == null) {
            return;
        }
        if (GameInput.Get().lastControllerType == ControllerType.Joystick){
            float axisX = GameInput.Get().GetMovement("CAMERA_MOVE_HORIZONTAL");
            float axisY = GameInput.Get().GetMovement("CAMERA_MOVE_VERTICAL");
            if (axisX != 0 || axisY != 0) {
                // Shifts a copy of the cursor by the stick axes so the mouse delta math can be
                // reused. The resulting delta is the negated axis, so with speedFactor 0.1 an
                // axisX of 1 lowers xPos by 0.5 each frame.
                Vector3 mousePos = Input.mousePosition;
                mousePos.x += axisX;
                mousePos.y += axisY;
                Vector3 deltaPos = Input.mousePosition - mousePos;
                deltaPos *= speedFactor * 5;
                xPos += deltaPos.x;
                yPos += -deltaPos.y;
            }
        } else {
            if (mouseEnabled && Input.GetMouseButton(0)) {
                // Scales the drag since the last frame to degrees: moving 50 pixels right adds 5
                // to the yaw, and moving up lowers the pitch.
                Vector3 deltaPos = Input.mousePosition - mousePosition;
                deltaPos *= speedFactor;
                xPos += deltaPos.x;
                yPos += -deltaPos.y;
            }
        }

        // Recorded every frame, even without a drag, so that a new drag does not jump.
        mousePosition = Input.mousePosition;
        Quaternion rotation = Quaternion.Euler(yPos, xPos, 0);
        // Closes distanceDamping * deltaTime of the gap each frame, so at 50 fps with damping 3
        // the distance moves 6 percent of the way.
        currentDistance += (wantedDistance - currentDistance) * distanceDamping * Time.deltaTime;
        // Rotating Vector3.back by the orbit places the camera behind the target along its own
        // forward axis, which keeps the target centred.
        Vector3 relUp = rotation * Vector3.back;
        Vector3 position = (target.transform.position + (relUp * currentDistance));
        camera.fieldOfView = Mathf.Lerp(camera.fieldOfView, wantedFOV, Time.deltaTime * distanceDamping);
        camera.transform.rotation = rotation;
        camera.transform.position = position;

        // A later matching hull overwrites an earlier one. A name that matches nothing keeps the
        // previous targets.
        foreach (ShipHullModel hull in hullModels) {
            foreach (var mod in hull.models) {
                if (ship.name.Contains(mod) && hull.key.Contains("frigate")) {
                    wantedDistance = frigate;
                } else if (ship.name.Contains(mod) && hull.key.Contains("destroyer")) {
                    wantedDistance = destroyer;
                } else if (ship.name.Contains(mod) && hull.key.Contains("cruiser")) {
                    wantedDistance = cruiser;
                } else if (ship.name.Contains(mod) && hull.key.Contains("battleship")) {
                    wantedDistance = battleship;
                } else if (ship.name.Contains(mod) && hull.key.Contains("titan")) {
                    wantedDistance = titan;
                } else if (ship.name.Contains(mod) && hull.key.Contains("doomstar")) {
                    wantedDistance = doomstar;
                }

                if (ship.name.Contains(mod) && hull.key.Contains("frigate")) {
                    wantedFOV = frigateFOV;
                } else if (ship.name.Contains(mod) && hull.key.Contains("destroyer")) {
                    wantedFOV = destroyerFOV;
                } else if (ship.name.Contains(mod) && hull.key.Contains("cruiser")) {
                    wantedFOV = cruiserFOV;
                } else if (ship.name.Contains(mod) && hull.key.Contains("battleship")) {
                    wantedFOV = battleshipFOV;
                } else if (ship.name.Contains(mod) && hull.key.Contains("titan")) {
                    wantedFOV = titanFOV;
                } else if (ship.name.Contains(mod) && hull.key.Contains("doomstar")) {
                    wantedFOV = doomstarFOV;
                }
            }
        }
    }

    /** Changes the ship to a new one and modifies the bounds of the ship. */
    public void ChangeShip(GameObject ship) {
        this.ship = ship;
        if (ship != null) {
            // Starts as a zero-size box at the ship's pivot and grows to enclose every mesh
            // renderer under the renderer container.
            shipBounds = new Bounds();
            shipBounds.center = ship.transform.position;
            MeshRenderer[] mrs = ship.GetComponent<TacticalShipVisual>().rendererContainer.GetComponentsInChildren<MeshRenderer>();
            foreach (MeshRenderer mr in mrs) {
                shipBounds.Encapsulate(mr.bounds);
            }
        }
    }
}
