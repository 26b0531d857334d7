/*
 * Explosion(Index) instantiates the Index-th Explosions prefab at the matching ExplosionsPos point
 * and parents it there.
 */
using UnityEngine;

public class OrionFXs : MonoBehaviour 
{
    public SkinnedMeshRenderer OrionMesh;

    public Transform[] ExplosionsPos;
    public GameObject[] Explosions;

    public Mesh[] ReplaceMeshes;

	// Use this for initialization
	void Start () {
	
	}
	
	// Update is called once per frame
	void Update () {
	
	}

    /// <summary>
    /// Explosions and ExplosionsPos are paired by index, so both need an entry at Index.
    /// </summary>
    public void Explosion(int Index)
    {
        GameObject OJ = Instantiate(Explosions[Index],
                                    ExplosionsPos[Index].position, Quaternion.identity)
                                    as GameObject;
        OJ.transform.parent = ExplosionsPos[Index].transform;
    }
}
