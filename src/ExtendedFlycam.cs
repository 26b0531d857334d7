/*
 * Drives a free-flying camera for inspecting the ships in Ships. It gives mouse look with pitch
 * limited to ±90 degrees, movement along the camera's own axes, and hotkeys that isolate one ship,
 * restore all ships, and toggle the crosshair, the Text object and the background. Start locks and
 * hides the cursor and moves each ship's thruster children under its renderer container, so hiding
 * that container also hides the thrusters. All input is read in Update every frame.
 */
using UnityEngine;


public class ExtendedFlycam : MonoBehaviour
{
    public GameObject[] Ships;

    public float cameraSensitivity = 90;
    public float climbSpeed = 4;
    public float normalMoveSpeed = 10;
    public float slowMoveFactor = 0.25f;
    public float fastMoveFactor = 3;

    private float rotationX = 0.0f;
    private float rotationY = 0.0f;

    private bool ShowTarget = true;
    private bool showBackground = true;


    public Texture2D Target;
    public GameObject Text;
    public GameObject Background;

    void OnGUI()
    {

        if (ShowTarget)
        {

            // The 64-pixel crosshair is offset by half its size so its center sits at the screen
            // center.
            GUI.DrawTexture(new Rect(Screen.width / 2 - 32, Screen.height / 2 - 32, 64, 64), Target, ScaleMode.ScaleToFit);
        }
    }


    void Start()
    {
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
        foreach (GameObject Ship in Ships)
        {
            // Only the visual script is switched off; its rendererContainer is still read here and
            // when hiding or showing ships.
            Ship.GetComponent<TacticalShipVisual>().enabled = false;
            Ship.gameObject.layer = LayerMask.NameToLayer("Tactical Ships");
            // Thrusters are found by exact name among direct children, and a missing one is
            // skipped.
            if (Ship.transform.FindChild("Thrusters_Off") != null)
            {
                GameObject Thrusters_Off = Ship.transform.FindChild("Thrusters_Off").gameObject;
                Thrusters_Off.transform.SetParent(Ship.GetComponent<TacticalShipVisual>().rendererContainer.transform);
            }

            if (Ship.transform.FindChild("Thrusters_On") != null)
            {
                GameObject Thrusters_On = Ship.transform.FindChild("Thrusters_On").gameObject;
                Thrusters_On.transform.SetParent(Ship.GetComponent<TacticalShipVisual>().rendererContainer.transform);
            }
        }
    }

    void Update()
    {
        rotationX += Input.GetAxis("Mouse X") * cameraSensitivity * Time.deltaTime;
        rotationY += Input.GetAxis("Mouse Y") * cameraSensitivity * Time.deltaTime;
        // Clamping pitch to ±90 degrees keeps the view from flipping past vertical.
        rotationY = Mathf.Clamp(rotationY, -90, 90);

        // Yaw turns around world up first, and pitch is then applied in that yawed frame, so the
        // camera never rolls.
        transform.localRotation = Quaternion.AngleAxis(rotationX, Vector3.up);
        transform.localRotation *= Quaternion.AngleAxis(rotationY, Vector3.left);

        // Shift multiplies speed by fastMoveFactor (10 × 3 = 30 units per second at full axis) and
        // Control by slowMoveFactor (10 × 0.25 = 2.5); Shift wins when both are held.
        if ((Input.GetKey(KeyCode.LeftShift)) || (Input.GetKey(KeyCode.RightShift)))
        {
            transform.position += transform.forward * (normalMoveSpeed * fastMoveFactor) * Input.GetAxis("Vertical") * Time.deltaTime;
            transform.position += transform.right * (normalMoveSpeed * fastMoveFactor) * Input.GetAxis("Horizontal") * Time.deltaTime;
        }
        else if ((Input.GetKey(KeyCode.LeftControl)) || (Input.GetKey(KeyCode.RightControl)))
        {
            transform.position += transform.forward * (normalMoveSpeed * slowMoveFactor) * Input.GetAxis("Vertical") * Time.deltaTime;
            transform.position += transform.right * (normalMoveSpeed * slowMoveFactor) * Input.GetAxis("Horizontal") * Time.deltaTime;
        }
        else
        {
            transform.position += transform.forward * normalMoveSpeed * Input.GetAxis("Vertical") * Time.deltaTime;
            transform.position += transform.right * normalMoveSpeed * Input.GetAxis("Horizontal") * Time.deltaTime;
        }

        // Q and E climb along the camera's own up axis at climbSpeed, with no Shift or Control
        // factor.
        if (Input.GetKey(KeyCode.Q)) { transform.position += transform.up * climbSpeed * Time.deltaTime; }
        if (Input.GetKey(KeyCode.E)) { transform.position -= transform.up * climbSpeed * Time.deltaTime; }

        if (Input.GetKeyDown(KeyCode.End))
        {
            Cursor.lockState = (Cursor.lockState == CursorLockMode.Locked) ? CursorLockMode.None : CursorLockMode.Locked;
        }

        // While F is held, a ray is cast along the camera's forward axis every frame. The hit
        // collider's grandparent is taken as the ship and must carry TacticalShipVisual.
        if (Input.GetKey(KeyCode.F))
        {
            RaycastHit hit;
            Vector3 fwd = transform.TransformDirection(Vector3.forward);
            if (Physics.Raycast(transform.position, fwd, out hit))
            {
                print(hit.collider.name);
                HideShips(hit.collider.transform.parent.parent.gameObject);
            }
        }

        // G is read with GetKey, so the ships are re-shown every frame while it is held.
        if (Input.GetKey(KeyCode.G))
        {
            ShowShips();
        }

        // H toggles on release, hiding or showing the crosshair and the Text object together.
        if (Input.GetKeyUp(KeyCode.H))
        {
            if (ShowTarget)
            {
                Text.SetActive(false);
                ShowTarget = false;
            }
            else
            {
                Text.SetActive(true);
                ShowTarget = true;
            }
        }

        // J also switches the camera's clear flags: solid color while the background object is
        // hidden, skybox while it is shown.
        if (Input.GetKeyUp(KeyCode.J))
        {
            if (showBackground)
            {
                Background.SetActive(false);
                showBackground = false;
                GetComponent<Camera>().clearFlags = CameraClearFlags.SolidColor;
            }
            else
            {
                Background.SetActive(true);
                showBackground = true;
                GetComponent<Camera>().clearFlags = CameraClearFlags.Skybox;
            }
        }
    }

    /// <summary>
    /// Hides every listed ship's renderer container, then re-enables only the hit ship's, even if
    /// that ship is not in Ships.
    /// </summary>
    void HideShips(GameObject IsoShip)
    {
        foreach (GameObject Ship in Ships)
        {
            Ship.GetComponent<TacticalShipVisual>().rendererContainer.gameObject.SetActive(false);
        }
        IsoShip.GetComponent<TacticalShipVisual>().rendererContainer.gameObject.SetActive(true);
    }
    void ShowShips()
    {
        foreach (GameObject Ship in Ships)
        {
            Ship.GetComponent<TacticalShipVisual>().rendererContainer.gameObject.SetActive(true);
        }
    }
}
