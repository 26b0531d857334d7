/*
 * Lazily created singleton component: the first read of Instance, or a read after the component
 * was destroyed (Unity's == null treats that as null), builds a new GameObject and attaches it.
 */
using UnityEngine;

public class DebugResearchManagementGUI : MonoBehaviour
{
    private static DebugResearchManagementGUI _instance;

    public static DebugResearchManagementGUI Instance
    {
        get
        {
            if (_instance == null)
            {
                GameObject holder = new GameObject();
                _instance = holder.AddComponent<DebugResearchManagementGUI>();
            }
            return _instance;
        }
    }

    private void Start()
    {
    }
}
