/*
 * Counts Value down by Speed per second from its start and writes it to the material's
 * _BlankSelectionFactor, when the material has it, until Value is no longer positive; the last
 * write can fall slightly below zero.
 */
using UnityEngine;

public class TacticalCinematicFader : MonoBehaviour {

    public float Value = 1.5f;
    public float Speed = 1.0f;
	
	
	// Use this for initialization
	void Start () {
	
	}
	
	// Update is called once per frame
	void Update () {

        if (Value > 0.0f)
        {
            Value -= 1.0f * Time.deltaTime * Speed;

            if (GetComponent<Renderer>().material.HasProperty("_BlankSelectionFactor"))
            {
                GetComponent<Renderer>().material.SetFloat("_BlankSelectionFactor", Value);
            }

        }
	}
}
