/*
 * Base MonoBehaviour for DUI scenes: Unity's Awake, OnEnable and OnDisable are forwarded to
 * overridable hooks. Start creates the root DUINode before calling OnStart. OnStartGUI runs once,
 * on the first DrawScene call, and subclasses build their controls there. Update drives
 * UpdateScene, which updates the node only while the UI is shown. The add, get and remove helpers
 * all forward to that node, so they depend on Start having created it.
 */
using UnityEngine;

public abstract class DUIScene : MonoBehaviour
{		
	DUI.DUINode node;
	private bool GUIstarted = false;
	bool showUI = true;

    void Awake()
    {
        OnAwake();
    }

    void OnEnable()
    {
        OnEnabled();
    }

    void OnDisable()
    {
        OnDisabled();
    }

    protected virtual void OnAwake()
    {

    }

    protected virtual void OnEnabled()
    {
        
    }

    protected virtual void OnDisabled()
    {

    }

    protected virtual void OnStart()
    {}

    protected abstract void OnStartGUI();

    void Start()
    {
        if(node == null)
        {
            node = new DUI.DUINode();
        }
        OnStart();
    }

	void Update()
    {
        UpdateScene();        
    }

    public virtual void UpdateScene()
    {
        // Inputs are read even while the UI is hidden, so Space can bring it back.
        if (showUI) 
        {
            node.Update();
        }
        
        UpdateInputs();
    }

    public virtual void UpdateInputs()
    {
        if(Input.GetKeyDown(KeyCode.Space))
        {
            showUI = !showUI;
            // Hiding the UI locks and hides the cursor, and showing it frees the cursor again.
            Cursor.lockState = showUI ? CursorLockMode.None : CursorLockMode.Locked;
            Cursor.visible = showUI;
        }
    }

    public virtual void DrawScene()
    {
        if (!GUIstarted)
        {
            OnStartGUI();
            GUIstarted = true;
        }
        if (!showUI)
        {
            return;
        }
        node.Draw();  
    }
    
    public int AddChild(DUI.DUIObject newUIObject)
    {
        return node.AddChild(newUIObject, -1);
    }

    public int AddChild(DUI.DUIObject newUIObject, string name)
    {
        return node.AddChild(newUIObject, name);
    }

    public DUI.DUIObject GetChildByName(string name)
    {
        return GetChildByName<DUI.DUIObject>(name);
    }

    public T GetChildByName<T>(string name) where T:DUI.DUIObject
    {
        // The name is turned into its hashed tag ID, and that ID is searched for in the node.
        var tagID = DUI.DUIObject.GetHashedName(name);
        return node.GetChildByTagID<T>(tagID);
    }

    public DUI.DUIObject GetChildByTagID(int tagID)
    {
        return GetChildByTagID<DUI.DUIObject>(tagID);
    }

    public T GetChildByTagID<T>(int tagID) where T:DUI.DUIObject
    {
        return node.GetChildByTagID<T>(tagID);
    }

    public void RemoveChild(string name)
    {
        node.RemoveChild(name);
    }

    public void RemoveAllChilds()
    {
        node.RemoveAllChilds();
    }

    public bool isGUIStarted()
    {
        return GUIstarted;
    }

    public bool isShowUI()
    {
        return showUI;
    }

    public Vector2 ConvertToDUICoordinates(Vector2 screenPoint)
    {
        return node.ConvertToDUICoordinates(screenPoint);
    }

}
