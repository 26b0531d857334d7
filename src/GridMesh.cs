/*
 * Builds one dynamic mesh of flat quads, one per cell of a grid in the XZ plane, so callers can
 * recolour, raise and shrink individual cells. Initialize allocates the vertex, colour and index
 * arrays and records each cell centre. SetQuadColor and SetQuadScale only edit these arrays, and
 * Flush copies them to the mesh. Changes therefore appear only after Flush, and none of the
 * methods work before Initialize.
 */
using UnityEngine;

[RequireComponent(typeof(MeshRenderer))]
[RequireComponent(typeof(MeshFilter))]
public class GridMesh : MonoBehaviour
{
    Mesh mesh;
    Vector3[] vertex;
    Vector2[] uvs;
    Color[] colors;
    int[] indices;

    Vector3[] centers;

    int cellTotal;
    float cellFullSize;
    /// <summary>
    /// Half of cellSize alone, so separation leaves gaps between quads.
    /// </summary>
    float cellHalfSize;

    public void Initialize(int cellCountX, int cellCountY, float cellSize, float separation = 0f)
    {
        mesh = new Mesh();
        mesh.MarkDynamic();

        //Init cell data
        cellTotal = cellCountX * cellCountY;
        cellFullSize = cellSize + separation;
        cellHalfSize = cellSize / 2f;

        vertex = new Vector3[cellTotal * 4];
        uvs = new Vector2[cellTotal * 4];
        colors = new Color[cellTotal * 4];
        indices = new int[cellTotal * 6];

        centers = new Vector3[cellTotal];

        //Initialize cells vertices
        int i = 0;
        for (int y = 0; y < cellCountY; y++)
        {
            for (int x = 0; x < cellCountX; x++)
            {
                // i advances by 4 per cell, so i >> 2 is the cell index. With cellSize 1 and
                // separation 0.2, cell x = 2 is centred at 2.5 + 0.4 = 2.9.
                centers[i >> 2] = new Vector3((x + 0.5f) * cellSize + x * separation, 0f, (y + 0.5f) * cellSize + y * separation);
                SetQuadScale(i >> 2, 0f, 1f);
                uvs[i] = new Vector2(0, 0);
                uvs[i + 1] = new Vector2(1, 0);
                uvs[i + 2] = new Vector2(0, 1);
                uvs[i + 3] = new Vector2(1, 1);
                colors[i] = Color.white;
                colors[i + 1] = Color.white;
                colors[i + 2] = Color.white;
                colors[i + 3] = Color.white;
                i += 4;
            }
        }

        //Initialize cells (indices)
        i = 0;
        for (int t = 0; t < cellTotal; t++)
        {
            // Each cell's four vertices run top-left, top-right, bottom-left, bottom-right;
            // triangles (0,1,2) and (2,1,3) cover the quad.
            int baseIndex = t * 4;
            indices[i++] = baseIndex;
            indices[i++] = baseIndex + 1;
            indices[i++] = baseIndex + 2;
            indices[i++] = baseIndex + 2;
            indices[i++] = baseIndex + 1;
            indices[i++] = baseIndex + 3;
        }

        mesh.vertices = vertex;
        mesh.uv = uvs;
        mesh.colors = colors;
        mesh.triangles = indices;
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        // No Optimize here: it may reorder the vertices, and Flush uploads them in this order.

        GetComponent<MeshFilter>().sharedMesh = mesh;
    }

    public void SetQuadColor(int index, Color color)
    {
        // Cell index times 4 is the cell's first vertex.
        index <<= 2;
        colors[index + 0] = color;
        colors[index + 1] = color;
        colors[index + 2] = color;
        colors[index + 3] = color;
    }

    public void SetQuadScale(int index, float offset, float scale)
    {
        // offset lifts the quad along y; scale grows or shrinks it about its centre, with 0
        // collapsing it to a point.
        Vector3 center = centers[index] + new Vector3(0, offset, 0);
        index <<= 2;
        vertex[index + 0] = center + new Vector3(-cellHalfSize, 0f, cellHalfSize) * scale;
        vertex[index + 1] = center + new Vector3(cellHalfSize, 0f, cellHalfSize) * scale;
        vertex[index + 2] = center + new Vector3(-cellHalfSize, 0f, -cellHalfSize) * scale;
        vertex[index + 3] = center + new Vector3(cellHalfSize, 0f, -cellHalfSize) * scale;
    }

    public void Flush()
    {
        mesh.colors = colors;
        mesh.vertices = vertex;
    }
  
}
