using System.Collections.Generic;
using UnityEngine;
using Backend.Civilizations;

// Note: This is also a wrapper for the tech that sets the shield
public class Shield : MonoBehaviour
{
	/// <summary>
	/// Order matters to callers passing ShieldType; None matches no case and leaves the material
	/// unchanged.
	/// </summary>
	public enum ShieldType
	{
		None,
		ShiledLigth,
		ShieldMedium,
		ShieldStrong
	}
	public PlanetViewVisualSettings setup;

	// Default shields, if any Civ doesn't have the tech
	Texture shieldLight; 	// Texture 1 is actually the ligth shield
	Texture shieldMedium;	// Texture 2 is actually the Medium shiled
	Texture shieldStrong;	// Texture 3 is the Strong shield

	struct Shields{
		public Texture2D light;
		public Texture2D medium;
		public Texture2D strong;
	}

	/// <summary>
	/// One texture set per civilization; registering the same civ twice throws from Dictionary.Add.
	/// </summary>
	Dictionary<Civilization,Shields> techData = new Dictionary<Civilization,Shields>();

	public void SetShields(Civilization civ, Texture2D light, Texture2D medium, Texture2D strong) 
	{
		Shields s;

		s.light = light;
		s.medium = medium;
		s.strong = strong;

		techData.Add(civ, s);
	}

	public void ActiveShield(Civilization civ, ShieldType type, bool isActive) 
	{

		// Renderer.enabled is re-set first because the shield may have been hidden; this throws if
		// no Renderer exists.
		if(GetComponent<Renderer>() != null && GetComponent<Renderer>().enabled == false)
			GetComponent<Renderer>().enabled = true;

		// Accessing .material creates a per-instance copy, so texture changes affect only this
		// shield.
		Material mat = GetComponent<Renderer>().material;

		Shields s;
		// A civ that was never registered gets an empty struct, so activating clears the texture
		// slot instead of showing a shield.
		techData.TryGetValue(civ, out s);

		if(mat == null)
		{
			Debug.LogError("Not material setted!!! on " + name);
			return;
		}

		// Each type owns its own shader slot, so light, medium and strong can be shown together.
		switch (type) 
		{
		case ShieldType.ShiledLigth:
			Texture shield1 = null;

			if(isActive)
				shield1 = s.light;

			mat.SetTexture("_MainTex", shield1);
			break;

		case ShieldType.ShieldMedium:
			Texture shield2 = null;

			if(isActive)
				shield2 = s.medium;

			mat.SetTexture("_ShieldA", shield2);
			break;

		case ShieldType.ShieldStrong:
			Texture shield3 = null;

			if(isActive)
				shield3 = s.strong;

			mat.SetTexture("_ShieldB", shield3);
			break;
		}
	}

	/// <summary>
	/// Uses the default textures read from the material in Start instead of per-civ ones.
	/// </summary>
	public void ActiveShield (ShieldType type, bool isActive)
	{
		// Note: This is not really necesary as there is nothing underneath the mesh or material (at least now), better save the draw call as most the planets will change the shield
		if(GetComponent<Renderer>() != null && GetComponent<Renderer>().enabled == false)
			GetComponent<Renderer>().enabled = true;

		Material mat = GetComponent<Renderer>().material;
		if(mat == null)
		{
			Debug.LogError("Not material setted!!! on " + name);
			return;
		}

		switch (type) 
		{
		case ShieldType.ShiledLigth:
			Texture shield1 = null;

			if(isActive)
				shield1 = shieldLight;  // We know the ligth shield is at texture spot 1

			mat.SetTexture("_MainTex", shield1);
			break;

		case ShieldType.ShieldMedium:
			Texture shield2 = null;

			if(isActive)
				shield2 = shieldMedium; // We know the medium shield is at texture spot 2

            mat.SetTexture("_ShieldA", shield2);
			break;

		case ShieldType.ShieldStrong:
			Texture shield3 = null;

			if(isActive)
				shield3 = shieldStrong; // We know the strong shield is at texture spot 3

            mat.SetTexture("_ShieldB", shield3);
			break;
		}
    }

	// Use this for initialization
	void Start () {

		// Without a renderer or material the defaults stay null, and activating a shield then
		// clears the slot.
		if(GetComponent<Renderer>() == null || GetComponent<Renderer>().material == null){
			return;
		}

		shieldLight = GetComponent<Renderer>().material.GetTexture("_MainTex");
		shieldMedium = GetComponent<Renderer>().material.GetTexture("_ShieldA");
		shieldStrong = GetComponent<Renderer>().material.GetTexture("_ShieldB");
	}
}
