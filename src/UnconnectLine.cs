/*
 * Draws every ConnectionPair as one quad in a single shared mesh, with each line hidden until it
 * is revealed. Init must run first to create the mesh, and Build must run before the other calls,
 * since they read the pairs and arrays it fills. Build writes the vertices, UVs, colors and a full
 * index table, but uploads the all-zero actives array as triangles. Reveal copies one pair's six
 * indices from index into actives, and Hide zeroes them again; either way the whole array is
 * re-assigned to the mesh. In camera mode, Update fades the line tint with the camera zoom.
 */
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
	/// <summary>
	/// Per-pair vertex layout: source+side, source-side, destination+side, destination-side.
	/// </summary>
	private const int kQuadSize = 4;
	/// <summary>
	/// Two triangles per quad, (0,2,1) and (2,3,1), offset by the pair's first vertex.
	/// </summary>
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

		public bool Equals(ConnectionPair other)
		{
			// Matches by node ID in either direction, so A→B equals B→A; List.IndexOf in
			// StarLaneVisual relies on this through IEquatable.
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
	/// <summary>
	/// Triangle indices actually uploaded; a hidden pair's six slots are all 0, forming zero-area
	/// triangles on vertex 0 that draw nothing.
	/// </summary>
	private int[] actives;

	/// <summary>
	/// When set, Build uses each node's Root position and Update fades the tint by zoom.
	/// </summary>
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
			// i equals pairs.Count when nothing matched, and then the mesh is left unchanged;
			// exceptions, such as calls made before Build, are swallowed.
			if (i != this.pairs.Count)
			{
				int firstIndex = i * kIdxQuadSize;
				this.actives[firstIndex] = this.index[firstIndex];
				this.actives[firstIndex + 1] = this.index[firstIndex + 1];
				this.actives[firstIndex + 2] = this.index[firstIndex + 2];
				this.actives[firstIndex + 3] = this.index[firstIndex + 3];
				this.actives[firstIndex + 4] = this.index[firstIndex + 4];
				this.actives[firstIndex + 5] = this.index[firstIndex + 5];
				// Mesh.triangles copies the array it is given, so the changed array must be
				// assigned again.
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
				int firstIndex = i * kIdxQuadSize;
				this.actives[firstIndex] = 0;
				this.actives[firstIndex + 1] = 0;
				this.actives[firstIndex + 2] = 0;
				this.actives[firstIndex + 3] = 0;
				this.actives[firstIndex + 4] = 0;
				this.actives[firstIndex + 5] = 0;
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
		// The stored pair may run opposite to the argument, so the colors are swapped. For
		// example, with stored B→A, argument A→B and src red, red goes to vertices 2 and 3, which
		// sit at A.
		if (connectionPair.src.ID != pair.src.ID)
		{
			Color color = src;
			src = dst;
			dst = color;
		}
		int firstVertex = kQuadSize * i;
		this.colors[firstVertex] = src;
		this.colors[firstVertex + 1] = src;
		this.colors[firstVertex + 2] = dst;
		this.colors[firstVertex + 3] = dst;
		this.lines.colors = this.colors;
	}

	public void Build(List<ConnectionPair> pairs)
	{
		int vertexCount = kQuadSize * pairs.Count;
		Vector3[] vertices = new Vector3[vertexCount];
		this.colors = new Color[vertexCount];
		Vector2[] uvs = new Vector2[vertexCount];
		this.index = new int[kIdxQuadSize * pairs.Count];
		this.actives = new int[kIdxQuadSize * pairs.Count];
		int i = 0;
		while (i < vertices.Length)
		{
			// Four vertices per pair, so i = 8 belongs to pair 2.
			int pairIndex = i / kQuadSize;
			UnconnectLine.ConnectionPair connectionPair = pairs[pairIndex];
			Vector3 destinationPosition = Utils.Vec3ToInvVector3(connectionPair.dst.Position) * Backend.Core.Universe.scale;
			Vector3 sourcePosition = Utils.Vec3ToInvVector3(connectionPair.src.Position) * Backend.Core.Universe.scale;

			if (isCamera)
			{
				destinationPosition = Utils.Vec3ToInvVector3(connectionPair.dst.Root.Position) * Backend.Core.Universe.scale;
				sourcePosition = Utils.Vec3ToInvVector3(connectionPair.src.Root.Position) * Backend.Core.Universe.scale;
			}

			Vector3 normalized = (destinationPosition - sourcePosition).normalized;
			// Perpendicular in the XZ plane: direction (1,0,0) gives (0,0,1) times width, so the
			// quad is 2×width across.
			Vector3 sideOffset = new Vector3(-normalized.z, normalized.y, normalized.x);
			sideOffset *= this.width;
			float advancedFactor = 0f;
			// Advanced links are three times wider and sample the texture's right half, since u is
			// offset by 0.5.
			if ((connectionPair.src as Warpgate).linkType == LinkType.Advanced)
			{
				advancedFactor = 1f;
				sideOffset *= 3f;
			}
			Vector2 uvOffset = new Vector2(0.5f, 0f) * advancedFactor;
			vertices[i] = sourcePosition + sideOffset;
			uvs[i] = Vector2.zero + uvOffset;
			this.colors[i] = Color.white;
			vertices[i + 1] = sourcePosition - sideOffset;
			uvs[i + 1] = new Vector2(0.5f, 0f) + uvOffset;
			this.colors[i + 1] = Color.white;
			vertices[i + 2] = destinationPosition + sideOffset;
			// v runs from 0 at the source to texRepeat at the destination, tiling the texture
			// along the lane.
			uvs[i + 2] = new Vector2(0f, this.texRepeat) + uvOffset;
			this.colors[i + 2] = Color.white;
			vertices[i + 3] = destinationPosition - sideOffset;
			uvs[i + 3] = new Vector2(0.5f, this.texRepeat) + uvOffset;
			this.colors[i + 3] = Color.white;
			i += kQuadSize;
		}
		int baseVertex = 0;
		i = 0;
		while (i < this.index.Length)
		{
			// For pair 1, baseVertex is 4, giving 4,6,5,6,7,5.
			this.index[i] = 0 + baseVertex;
			this.index[i + 1] = 2 + baseVertex;
			this.index[i + 2] = 1 + baseVertex;
			this.index[i + 3] = 2 + baseVertex;
			this.index[i + 4] = 3 + baseVertex;
			this.index[i + 5] = 1 + baseVertex;
			baseVertex += kQuadSize;
			i += kIdxQuadSize;
		}
		this.lines.vertices = vertices;
		this.lines.uv = uvs;
		// actives is still all zeros here, so every line starts hidden until Reveal.
		this.lines.triangles = this.actives;
		this.lines.colors = this.colors;
		// Keeps the caller's list itself, so later changes to it shift which quad each index
		// refers to.
		this.pairs = pairs;
	}

	private void Update()
	{
		GalaxyCamera galaxyCameraController = GameStage.Ref.GetStage<StageGalaxyView>().galaxyCameraController;
		if (isCamera && galaxyCameraController != null)
		{
			var material = this.gameObject.GetComponent<MeshRenderer>().material;
			var color = material.GetColor("_TintColor");
			// Alpha is zoom minus 0.5, clamped to 0..1: zoom 0.5 or less is invisible, 0.8 gives
			// 0.3, and 1.5 or more is opaque.
			color.a = Mathf.Clamp01(galaxyCameraController.zoom - 0.5f);
			material.SetColor("_TintColor", color);
		}
	}
}
