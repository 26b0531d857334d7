/*
 * Holds pivot transforms for player, allied and enemy fleets.
 */
using UnityEngine;

public class StarSystemFleetPivots : MonoBehaviour {
	
	public Transform playerPivot;
	public Transform[] alliedPivots;
	public Transform[] enemyPivots;
	
    public virtual void Awake()
    {
    }
}
