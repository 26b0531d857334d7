using Backend.Core;
using Backend.Galaxy;
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A child class that contains the line between the nodes missing from the spynetwork.
/// </summary>
public class UnconnectLine : MonoBehaviour
{
	private const int kQuadSize = 4;
	private const int kIdxQuadSize = 6;

	public struct ConnectionPair : IEquatable<ConnectionPair>
	{
		public NavigationNode src;
		public NavigationNode dst;
		public LinkType linkType;

		public ConnectionPair(NavigationNode source, NavigationNode destination, LinkType linkType)
		{
			this.src = source;
			this.dst = destination;
			this.linkType = linkType;
		}

		/// <summary>
		/// Direction does not matter: A to B equals B to A.
		/// </summary>
		public bool Equals(ConnectionPair other)
		{
			return (this.src.ID == other.src.ID && this.dst.ID == other.dst.ID) ||
				(this.src.ID == other.dst.ID && this.dst.ID == other.src.ID);
		}
	}

	public float width = 0.01f;
	public float texRepeat = 1.0f;

	private List<ConnectionPair> pairs;
	private Mesh lines;
	private Color[] colors;
	private int[] index;
	private int[] actives;

	private bool isCamera;

	public void Init(bool useCamera)
	{
		MeshFilter meshFilter = gameObject.AddComponent<MeshFilter>();
		if (meshFilter == null)
		{
			Debug.LogError("Ops!!! Something whent wrong creating unconnect mesh filter on start!!!. Returning:" + gameObject.name);
			return;
		}

		lines = new Mesh();
		lines.name = "UnconnectLines";
		meshFilter.mesh = lines;
		isCamera = useCamera;
	}

	/// <summary>
	/// Set the triangles visible so a line is displayed
	/// </summary>
	/// <param name="pair"></param>
	public void Reveal(ConnectionPair pair)
	{
		try
		{
			int i = 0;
			for (; i < this.pairs.Count; i++)
			{
				ConnectionPair other = this.pairs[i];
				if (other.Equals(pair))
				{
					break;
				}
			}
			if (i != this.pairs.Count)
			{
				// Each pair owns 6 triangle indexes (2 triangles); copying them from index makes
				// that quad drawn.
				int num = i * kIdxQuadSize;
				this.actives[num] = this.index[num];
				this.actives[num + 1] = this.index[num + 1];
				this.actives[num + 2] = this.index[num + 2];
				this.actives[num + 3] = this.index[num + 3];
				this.actives[num + 4] = this.index[num + 4];
				this.actives[num + 5] = this.index[num + 5];
				this.lines.triangles = this.actives;
			}
		}
		catch (Exception)
		{
		}
	}

	/// <summary>
	/// Normally leaves the item unseen
	/// </summary>
	/// <param name="pair">Pair.</param>

	public void Hide(ConnectionPair pair)
	{
		try
		{
			int i = 0;
			for (; i < this.pairs.Count; i++)
			{
				ConnectionPair other = this.pairs[i];
				if (other.Equals(pair))
				{
					break;
				}
			}
			if (i != this.pairs.Count)
			{
				int num = i * kIdxQuadSize;
				// Setting all six indexes to 0 collapses both triangles onto vertex 0, which hides
				// the quad without changing the array length.
				this.actives[num] = 0;
				this.actives[num + 1] = 0;
				this.actives[num + 2] = 0;
				this.actives[num + 3] = 0;
				this.actives[num + 4] = 0;
				this.actives[num + 5] = 0;
				this.lines.triangles = this.actives;
			}
		}
		catch (Exception)
		{
		}
	}

	/// <summary>
	/// Sets the node visual color to the vector between nodes
	/// </summary>
	/// <param name="pair">Pair.</param>
	/// <param name="src">Source.</param>
	/// <param name="dst">Destination.</param>
	public void SetNodeColor(ConnectionPair pair, Color src, Color dst)
	{
		ConnectionPair connectionPair = new ConnectionPair(null, null, LinkType.Basic);
		int i = 0;
		for (; i < this.pairs.Count; i++)
		{
			connectionPair = this.pairs[i];
			if (connectionPair.Equals(pair))
			{
				break;
			}
		}
		if (i >= this.pairs.Count)
		{
			return;
		}
		// The pair was found in reverse order, so the colors are swapped to keep src at the stored
		// source end.
		if (connectionPair.src.ID != pair.src.ID)
		{
			Color color = src;
			src = dst;
			dst = color;
		}
		// Vertices 0 and 1 of each quad are at the source and 2 and 3 at the destination.
		int num = kQuadSize * i;
		this.colors[num] = src;
		this.colors[num + 1] = src;
		this.colors[num + 2] = dst;
		this.colors[num + 3] = dst;
		this.lines.colors = this.colors;
	}

	public void Build(List<ConnectionPair> pairs)
	{
		int num = kQuadSize * pairs.Count;
		Vector3[] array = new Vector3[num];
		this.colors = new Color[num];
		Vector2[] array2 = new Vector2[num];
		this.index = new int[kIdxQuadSize * pairs.Count];
		this.actives = new int[kIdxQuadSize * pairs.Count];
		int i = 0;
		while (i < array.Length)
		{
			int num2 = i / kQuadSize;
			UnconnectLine.ConnectionPair connectionPair = pairs[num2];
			Vector3 vector = Utils.Vec3ToInvVector3(connectionPair.dst.Position) * Backend.Core.Universe.scale;
			Vector3 vector2 = Utils.Vec3ToInvVector3(connectionPair.src.Position) * Backend.Core.Universe.scale;

			if (isCamera)
			{
				vector = Utils.Vec3ToInvVector3(connectionPair.dst.Root.Position) * Backend.Core.Universe.scale;
				vector2 = Utils.Vec3ToInvVector3(connectionPair.src.Root.Position) * Backend.Core.Universe.scale;
			}

			Vector3 normalized = (vector - vector2).normalized;
			// Perpendicular to the lane in the XZ plane, scaled by width, which gives the
			// half-width offset of the quad.
			Vector3 vector3 = new Vector3(-normalized.z, normalized.y, normalized.x);
			vector3 *= this.width;
			float num3 = 0f;
			// Assumes every source node is a Warpgate; any other node type gives null here and
			// throws.
			if ((connectionPair.src as Warpgate).linkType == LinkType.Advanced)
			{
				num3 = 1f;
				vector3 *= 3f;
			}
			// Advanced lanes are three times wider and use the right half of the texture (u offset
			// 0.5).
			Vector2 vector4 = new Vector2(0.5f, 0f) * num3;
			array[i] = vector2 + vector3;
			array2[i] = Vector2.zero + vector4;
			this.colors[i] = Color.white;
			array[i + 1] = vector2 - vector3;
			array2[i + 1] = new Vector2(0.5f, 0f) + vector4;
			this.colors[i + 1] = Color.white;
			array[i + 2] = vector + vector3;
			array2[i + 2] = new Vector2(0f, this.texRepeat) + vector4;
			this.colors[i + 2] = Color.white;
			array[i + 3] = vector - vector3;
			array2[i + 3] = new Vector2(0.5f, this.texRepeat) + vector4;
			this.colors[i + 3] = Color.white;
			i += kQuadSize;
		}
		int num4 = 0;
		i = 0;
		while (i < this.index.Length)
		{
			this.index[i] = 0 + num4;
			this.index[i + 1] = 2 + num4;
			this.index[i + 2] = 1 + num4;
			this.index[i + 3] = 2 + num4;
			this.index[i + 4] = 3 + num4;
			this.index[i + 5] = 1 + num4;
			num4 += kQuadSize;
			i += kIdxQuadSize;
		}
		this.lines.vertices = array;
		this.lines.uv = array2;
		// Triangles start from actives, which is all zeros, so every line is hidden until Reveal
		// is called.
		this.lines.triangles = this.actives;
		this.lines.colors = this.colors;
		this.pairs = pairs;
	}

	private void Update()
	{
		GalaxyCamera galaxyCameraController = GameStage.Ref.GetStage<StageGalaxyView>().galaxyCameraController;
		if (isCamera && galaxyCameraController != null)
		{
			var material = this.gameObject.GetComponent<MeshRenderer>().material;
			var color = material.GetColor("_TintColor");
			// Camera lines fade in above zoom 0.5 and are fully opaque at zoom 1.5 and above.
			color.a = Mathf.Clamp01(galaxyCameraController.zoom - 0.5f);
			material.SetColor("_TintColor", color);
		}
	}
}
