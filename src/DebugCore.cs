using UnityEngine;

public class DebugCore : MonoBehaviour {
	/// <summary>
	/// Serialized references only; this component has no behaviour yet.
	/// </summary>
	[SerializeField] private GameObject MainMenu;
	[SerializeField] private GameObject Council;
	[SerializeField] private GameObject Orion;

	// Use this for initialization
	void Start () {
	
	}
	
	// Update is called once per frame
	void Update () {
	
	}
}
