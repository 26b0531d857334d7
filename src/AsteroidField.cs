/*
 * Builds one combined mesh for a ring of asteroids. Initialize sizes the vertex, normal, UV, color
 * and index arrays as the AsteroidData template counts times numberOfAsteroids. It spaces the
 * asteroids evenly around a circle of radius radio with random jitter, and AddNewAsteorid copies a
 * transformed template into each asteroid's slice of the arrays. The filled arrays become a new
 * mesh on meshFilter, and setting regenerate makes Update rebuild everything on the next frame.
 */
using UnityEngine;

public class AsteroidField : MonoBehaviour
{
    public GalaxyVisualSettings setup;
    public MeshRenderer meshRenderer;
    public MeshFilter meshFilter;

    Vector3[] vertex;
    Vector3[] normals;
    Vector2[] uvs;
    Color[] angles;
    int[] indexes;

    public bool regenerate = false;
    public float radio = 1.0f;
    public float minScale = 1;
    public float maxScale = 1;
    public float heightVariance = 1;
    public float heightVariance2 = 1;

    [Range(10, 250)]
    public int numberOfAsteroids = 10;


    public float colliderRatio = 1.0f;
    public float colliderWidth = 0.17f;

    public void Initialize()
    {
        int numberOfVertices = numberOfAsteroids * (AsteroidData.vertex.Length);
        vertex = new Vector3[numberOfVertices];
        normals = new Vector3[numberOfVertices];
        uvs = new Vector2[numberOfVertices];
        angles = new Color[numberOfVertices];
        indexes = new int[numberOfAsteroids*(AsteroidData.indexes.Length)];

        // Angular step between asteroids: with 10 asteroids it is 2π/10 ≈ 0.628 radians, so the
        // ring closes after exactly numberOfAsteroids steps.
        float gap = (Mathf.PI * 2 / numberOfAsteroids);
        float alfa = 0;
        for (int i = 0; i < numberOfAsteroids; i++)
        {
            float scale = Random.Range(minScale, maxScale) * setup.scalePlanets;
            float variance = Random.Range(-heightVariance, heightVariance);
            float variance2 = Random.Range(-heightVariance2, heightVariance2);
            // The jitter is added to the x and z coordinates of the circle point, so y stays 0 and
            // the ring stays flat.
            Vector3 pos = new Vector3(radio * Mathf.Cos(alfa) + variance, 0, radio * Mathf.Sin(alfa) + variance2);
            alfa += gap;
            AddNewAsteorid(pos, scale, i);
        }


        // This check runs after the arrays are filled, so missing components leave fresh arrays
        // but no mesh.
        if (meshRenderer == null || meshFilter == null)
        {
            Debug.LogError("Mehs renderer and filter components not defined!!!");
            return;
        }

        Mesh asteroidMesh = new Mesh();
        asteroidMesh.name = "Asteroids";
        asteroidMesh.vertices = vertex;
        asteroidMesh.normals = normals;
        asteroidMesh.colors = angles;
        asteroidMesh.uv = uvs;
        asteroidMesh.triangles = indexes;
        asteroidMesh.Optimize();
        meshFilter.mesh = asteroidMesh;

        meshRenderer.transform.localPosition = transform.parent.position - transform.position;
    }

    public void Update()
    {
        if (regenerate)
        {
            regenerate = false;
            Initialize();
        }
    }

    void AddNewAsteorid(Vector3 pos, float scale, int i)
    {
        float angleX = Random.Range(0.9f, 1.1f);
        float angleY = Random.Range(0.9f, 1.1f);
        float angleZ = Random.Range(0f, 1f);
        if (angleZ == 0.5)
            angleZ += 0.1f;

        Matrix4x4 mtx = Matrix4x4.TRS(pos, Quaternion.Euler(angleX, angleY, angleZ), new Vector3(scale, scale, scale));
        // Start of this asteroid's vertex block; with a 30-vertex template, asteroid 2 writes
        // vertices 60 to 89.
        int correction = i * AsteroidData.vertex.Length;
        for (int h = 0; h < AsteroidData.vertex.Length; h++)
        {
            vertex[correction + h] = mtx.MultiplyPoint3x4(AsteroidData.vertex[h]);
            // Normals carry the asteroid's center rather than a surface direction, and colors
            // carry its three random angles, so every vertex of one asteroid shares both values.
            normals[correction + h] = pos;
            angles[correction + h] = new Color(angleX, angleY, angleZ);
            uvs[correction + h] = AsteroidData.uvs[h];
        }

        int correction2 = i * AsteroidData.indexes.Length;
        for (int h = 0; h < AsteroidData.indexes.Length; h++)
        {
            // Template indices are shifted down by one and then offset into this asteroid's block;
            // with the numbers above, template index 1 of asteroid 2 becomes 60.
            indexes[correction2 + h] = AsteroidData.indexes[h] - 1 + correction;
        }
    }
}
