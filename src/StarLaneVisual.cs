using Backend.Core;

using System;
using System.Collections.Generic;
using UnityEngine;


/// <summary>
/// Class that creates the line of hyper lanes in a galaxy view.
/// </summary>
public class StarLaneVisual : MonoBehaviour
{

	#region Members

	private List<UnconnectLine.ConnectionPair> pairs = new List<UnconnectLine.ConnectionPair>();
	private List<WarpNodeLine> starLanes = new List<WarpNodeLine>();

	#endregion Members


	public void Build(IEnumerable<UnconnectLine.ConnectionPair> newPairs, float visualScale)
	{
		// Pairs are appended, and the loop goes over every pair, so a second call makes new lanes
		// for earlier pairs again and the indexes of starLanes and pairs drift apart.
		this.pairs.AddRange(newPairs);

		for (int i = 0; i < this.pairs.Count; i++)
		{
			var source = Utils.Vec3ToInvVector3(this.pairs[i].src.position) * visualScale;
			var destination = Utils.Vec3ToInvVector3(this.pairs[i].dst.position) * visualScale;

			// create the star lane prefab as a child of this object
			starLanes.Add(Unity3dExt.InstantiateChild<WarpNodeLine>(this,
				AssetManager.Get().Resource<GameObject>("ContentPrefabs/Galaxy/WarpNodeLine.prefab")));

			// initializes the warp node line
			starLanes[i].Initialize(source, destination, this.pairs[i].linkType == Backend.Galaxy.LinkType.Advanced);

			// stores the positon...
			starLanes[i].transform.position = source;
			// Lanes start hidden and appear only when Reveal is called for their pair.
			starLanes[i].gameObject.SetActive(false);	// set up the object so he isnt visible

		}
	}

	/// <summary>
	/// Reveals a node when it's been found by a civilization fleet
	/// </summary>
	/// <param name="connectionPair"></param>
	internal void Reveal(UnconnectLine.ConnectionPair connectionPair)
	{
		try
		{
			// IndexOf gives -1 for an unknown pair; the indexer then throws and the catch ignores
			// the call.
			starLanes[this.pairs.IndexOf(connectionPair)].gameObject.SetActive(true);
		}
		catch (Exception)
		{
		}
	}

	/// <summary>
	/// Hides the lane of a connection pair again.
	/// </summary>
	/// <param name="connectionPair"></param>
	internal void Hide(UnconnectLine.ConnectionPair connectionPair)
	{
		try
		{
			starLanes[this.pairs.IndexOf(connectionPair)].gameObject.SetActive(false);
		}
		catch (Exception)
		{

		}
	}
}
