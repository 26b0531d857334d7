/*
 * A UILayer that logs on initialisation and has a logging test method.
 */
using UnityEngine;

public class UITest : UILayer {

	public void TestCall () {
        Debug.Log("Anda!");
	}

	public override void OnInit ()
    {
        Debug.Log("Init");
	}
}
