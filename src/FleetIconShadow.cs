/*
 * Each frame keeps this object at its parent's position plus Offset, and shows its renderer only
 * while the parent renderer is enabled and the parent material's _TintColor alpha is above 0.5.
 */
using UnityEngine;

public class FleetIconShadow : MonoBehaviour {

    public Renderer parentRenderer;

    public Vector3 Offset = new Vector3();


    // Use this for initialization
	void Start () {

               
        GetComponent<Renderer>().enabled = false;

	}
	
	// Update is called once per frame
	void Update () {

        Transform transf = transform.parent;

        // The parent renderer is looked up once, on the first frame it is still unset.
        if (parentRenderer == null)
            parentRenderer = transf.GetComponent<Renderer>();

        transform.position = transf.position + Offset;

        if (parentRenderer.enabled == false)
            GetComponent<Renderer>().enabled = false;
        else
        {
            if (parentRenderer.material.GetColor("_TintColor").a > 0.5f)
                GetComponent<Renderer>().enabled = true;
                        else
                GetComponent<Renderer>().enabled = false;

        }


	}
}
