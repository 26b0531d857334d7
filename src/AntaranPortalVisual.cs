/*
 * Navigation-node visual for an Antaran spawn portal, whose GameObject takes the portal's name
 * whenever its ID is assigned.
 */
using Backend.Core;
using Backend.Galaxy;
using UnityEngine;

public class AntaranPortalVisual : NavNodeVisual
{
	public GameObject antaranPortalVisual;

	private ID<AntaranSpawnPortal> antaranPortalData;

	public ID<AntaranSpawnPortal> AntaranPortalData
	{
		get
		{
			return antaranPortalData;
		}
		set
		{
			antaranPortalData = value;
			// Renaming happens on every assignment, so reassigning the ID keeps the object name in
			// step.
			name = antaranPortalData.obj.Name;
		}
	}
}
