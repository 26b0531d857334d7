/*
 * Builds a flat ribbon mesh that follows a polyline in the XZ plane, offset sideways from the
 * path, and shows it through this object's MeshFilter. Build can first resample the points at even
 * spacing through Reshape and GetTotalDistance. It then gets a sideways direction for each point
 * from GetNormal and emits one four-vertex quad per segment, with V running along the path length.
 * Each Build call destroys the previous mesh and makes a new one.
 */
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(MeshRenderer))]
[RequireComponent(typeof(MeshFilter))]
public class OutlineRenderer : MonoBehaviour
{
    Mesh mesh;

    /// <summary>
    /// Spacing used to resample the input path in Build; zero uses the points as given.
    /// </summary>
    public float reshapeDistance = 2.0f;
    /// <summary>
    /// When true, the sideways directions are negated, so the ribbon lies on the other side of the
    /// path.
    /// </summary>
    public bool innerGeneration = true;
    public float uvscale = 1.0f;


    public Material Material
    {
        get { return GetComponent<Renderer>().material; }
        set { GetComponent<Renderer>().material = value; }
    }

    public Material SharedMaterial
    {
        get { return GetComponent<Renderer>().sharedMaterial; }
        set { GetComponent<Renderer>().sharedMaterial = value; }
    }



    public void Awake()
    {
        if (GetComponent<MeshFilter>() == null)
            gameObject.AddComponent<MeshFilter>();

        if (GetComponent<MeshRenderer>() == null)
            gameObject.AddComponent<MeshRenderer>();


    }

    /// <summary>
    /// Drops points whose coordinates, truncated toward zero at tenths, match the last kept point;
    /// 0.12 and 0.19 both give 1, and -0.05 and 0.05 both give 0, so each pair counts as equal.
    /// </summary>
    List<Vector3> Remove(List<Vector3> inl)
    {
        List<Vector3> stripped = new List<Vector3>();
        Vector3 last = Vector3.zero;
        foreach (Vector3 v in inl)
        {
            if ((int)(v.x * 10.0f) == (int)(last.x * 10.0f) && (int)(v.y * 10.0f) == (int)(last.y * 10.0f) && (int)(v.z * 10.0f) == (int)(last.z * 10.0f))
            {
                continue;
            }

            stripped.Add(v);
            last = v;
        }
        return stripped;
    }

    /// <summary>
    /// start is the first segment that gets visible triangles; when Reshape runs, it is remapped
    /// from an input index to a resampled index.
    /// </summary>
    public void Build(List<Vector3> inPoints, float width, float offset, bool bLoop = true, int start = 0)
    {
        if (mesh != null) DestroyImmediate(mesh);

        mesh = new Mesh();

        if (GetComponent<MeshFilter>() == null) gameObject.AddComponent<MeshFilter>();

        if (GetComponent<MeshRenderer>() == null) gameObject.AddComponent<MeshRenderer>();

        GetComponent<MeshFilter>().mesh = mesh;

        mesh.MarkDynamic();

        List<Vector3> points = reshapeDistance == 0.0f ? inPoints : Reshape(inPoints, reshapeDistance, ref start);
        int points_count = points.Count;
        if (points_count == 0) return;

        // The strip loop runs points_count - 1 times, so 5 points give 4 segments open and 5
        // closed, the last wrapping back to point 0.
        if (bLoop) points_count += 1;

        Vector3[] normals = new Vector3[points.Count];

        for (int i = 0; i < points.Count; i++)
        {
            int prev = ((i + points.Count) - 1) % points.Count;
            int next = (i + 1) % points.Count;

            Vector3 a = points[prev];
            Vector3 b = points[i];
            Vector3 c = points[next];

            Vector3 normalForward = GetNormal(a, b);
            Vector3 normalBackward = GetNormal(b, c);

            if (i == 0 && !bLoop)
            {
                normals[i] = normalBackward;
            } else if (i == points.Count - 1 && !bLoop)
            {
                normals[i] = normalForward;
            } else {
                // Interior points average the two adjacent segment normals, so at a 90-degree
                // corner the unit result points diagonally and the ribbon narrows there.
                normals[i] = (normalForward + normalBackward).normalized;
            }
            normals[i] *= innerGeneration ? -1.0f : 1.0f;
        }

        List<Vector3> vertices = new List<Vector3>(points_count * 4);

        List<Vector3> vertexnormals = new List<Vector3>(points_count * 4);
        List<Vector2> uvs = new List<Vector2>(points_count * 4);
        List<int> triangles = new List<int>(points_count * 6);

        float lastuv_A = 0.0f;


        for (int i = 0; i < points_count - 1; i++)
        {
            int index1 = i % points.Count;
            int index2 = (i + 1) % points.Count;

            // The inner edge sits offset units against the normal, and the outer edge sits width
            // units further along it.
            Vector3 normal1 = -normals[index1] * offset;
            Vector3 normal2 = -normals[index2] * offset;
            Vector3 transformNormal1 = normals[index1] * width;
            Vector3 transformNormal2 = normals[index2] * width;



             // calc vertex position
            Vector3 a1 = normal1 + points[index1];
            Vector3 b1 = normal2 + points[index2];
            Vector3 c1 = a1 + transformNormal1;
            Vector3 d1 = b1 + transformNormal2;


            float uv_y = lastuv_A + (points[index2] - points[index1]).magnitude * uvscale;

            uvs.Add(new Vector2(0.0f, lastuv_A));
            vertices.Add(a1);
            vertexnormals.Add(Vector3.up);

            uvs.Add(new Vector2(0.0f, uv_y));
            vertices.Add(b1);
            vertexnormals.Add(Vector3.up);

            uvs.Add(new Vector2(1.0f, lastuv_A));
            vertices.Add(c1);
            vertexnormals.Add(Vector3.up);

            uvs.Add(new Vector2(1.0f, uv_y));
            vertices.Add(d1);
            vertexnormals.Add(Vector3.up);




            // Segments before start get every index multiplied by zero, so both triangles collapse
            // onto vertex 0; start 2 hides segments 0 and 1.
            int disable = (i >= start) ? 1 : 0;

            triangles.Add((i * 4 + 0) * disable);
            triangles.Add((i * 4 + 1) * disable);
            triangles.Add((i * 4 + 3) * disable);


            triangles.Add((i * 4 + 3) * disable);
            triangles.Add((i * 4 + 2) * disable);
            triangles.Add((i * 4 + 0) * disable);

            // advance
            lastuv_A = uv_y;
        }



        // Vertices are assigned before triangles so the triangle indices stay within the vertex
        // count.
        mesh.Clear();
        mesh.vertices = vertices.ToArray();
        mesh.uv = uvs.ToArray();
        mesh.triangles = triangles.ToArray();
        mesh.normals = vertexnormals.ToArray();
    }

    /// <summary>
    /// Rotates the direction from a to b by 90 degrees in XZ, ignoring y; a step along +X gives
    /// (0,0,-1), and a zero-length step gives the zero vector.
    /// </summary>
    Vector3 GetNormal(Vector3 a, Vector3 b)
    {
        float dx = b.x - a.x;
        float dz = b.z - a.z;

        return new Vector3(dz, 0, -dx).normalized;
    }

    float GetTotalDistance(List<Vector3> points, int start, out float startDistance)
    {
        startDistance = 0.0f;
        float total = 0.0f;
        for (int i = 0; i < points.Count - 1; ++i)
        {
            if( i == start)
            {
                startDistance = total;
            }
            total += Vector3.Distance(points[i], points[i + 1]);
        }
        return total;
    }


    /// <summary>
    /// Places a sample every distance units of arc length from the first point. Fewer than two
    /// points or zero length give an empty list and start -1.
    /// </summary>
    List<Vector3> Reshape(List<Vector3> points, float distance, ref int start)
    {
        List<Vector3> reshaped = new List<Vector3>();

        float startDistance = 0.0f;
        float total = GetTotalDistance(points, start, out startDistance);
        float current = 0.0f;

        start = -1;

        int i = 0;
        float soFar = 0.0f;
        while (current < total)
        {
            bool created = false;
            for (int j = i; j < points.Count - 1; j++)
            {
                float thisDistance = Vector3.Distance(points[j], points[j + 1]);
                if ((soFar + thisDistance) > current)
                {
                    reshaped.Add(Vector3.Lerp(points[j], points[j + 1], Mathf.Clamp01((current - soFar) / thisDistance)));
                    created = true;
                    i = j;
                    break;
                }
                soFar += thisDistance;
            }
            if (!created)
            {
                reshaped.Add(points[points.Count - 1]);
            }
            current += distance;

            // start becomes the sample whose next step passes startDistance; with distance 2 and
            // startDistance 5, samples sit at 0, 2 and 4, so start is 2.
            if( start == -1 && current > startDistance)
            {
                start = reshaped.Count - 1;
            }
        }

        return reshaped;
    }
}
