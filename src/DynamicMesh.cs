/*
 * Buffers vertices, UVs, colors and triangle indices in lists, and copies the chosen ones into a
 * single Unity Mesh when Flush is called. The mesh is marked dynamic for frequent rewrites. Clear
 * empties both the mesh and the lists, and the list properties let callers fill or replace the
 * buffers directly.
 */
using System.Collections.Generic;
using UnityEngine;


public class DynamicMesh
{
    private Mesh mesh;
    private List<int> indices = new List<int>();
    private List<Vector3> vertices = new List<Vector3>();
    private List<Vector2> uvs = new List<Vector2>();
    private List<Color> colors = new List<Color>();

    public DynamicMesh()
    {
        mesh = new Mesh();
        mesh.MarkDynamic();
    }

    public void Clear()
    {
        mesh.Clear();
        indices.Clear();
        vertices.Clear();
        uvs.Clear();
        colors.Clear();
    }

    public  void Flush(DynamicMeshFlushFlags flags = DynamicMeshFlushFlags.All)
    {
        int flgs = (int)flags;

        if ((flgs & (int)DynamicMeshFlushFlags.Vertices) != 0)
            mesh.vertices = vertices.ToArray();

        if ((flgs & (int)DynamicMeshFlushFlags.UVs) != 0)
            mesh.uv = uvs.ToArray();

        if ((flgs & (int)DynamicMeshFlushFlags.Colors) != 0)
            mesh.colors = colors.ToArray();

        // Indices are set after the vertices so they refer to the fresh vertex array, and they
        // must stay within its count.
        if ((flgs & (int)DynamicMeshFlushFlags.Indices) != 0)
            mesh.SetTriangles(indices.ToArray(), 0);

        // Normals are recomputed on every flush, even when only colors or UVs changed.
        mesh.RecalculateNormals();
    }

    public Mesh Mesh { get { return mesh; } set { mesh = value; } }
    public List<int> Indices { get { return indices; } set { indices = value; } }
    public List<Vector3> Vertices { get { return vertices; } set { vertices = value; } }
    public List<Vector2> UVs { get { return uvs; } set { uvs = value; } }
    public List<Color> Colors { get { return colors; } set { colors = value; } }
}
