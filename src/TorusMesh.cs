using UnityEngine;

public class TorusMesh
{
    public TorusMesh()
    {
    }

    /// <summary>
    /// radius1 is the ring radius around the Y axis and radius2 is the tube radius. With the
    /// defaults there are 25 x 19 = 475 vertices. The last row and column repeat the first
    /// positions, so the seam can carry UV 1 instead of 0.
    /// </summary>
    public static Mesh GetMesh(float radius1, float radius2, int nbRadSeg = 24, int nbSides = 18)
    {

        //Create the mesh object
        Mesh torusMesh = new Mesh();

        //Create an array of points based on the radius parameters
        Vector3[] torusVertices = new Vector3[(nbRadSeg + 1) * (nbSides + 1)];

        float _2pi = Mathf.PI * 2f;

        //Loops to determine and insert the vertices
        for (int seg = 0; seg <= nbRadSeg; seg++)
        {
            //close the loop on the last one
            int currentSeg = seg == nbRadSeg ? 0 : seg;

            float t1 = (float)currentSeg / nbRadSeg * _2pi;

            //Create a vertex in the circle(but at height 0) thats on the
            //radius distance from the center
            Vector3 c1vertex = new Vector3(Mathf.Cos(t1) * radius1, 0, Mathf.Sin(t1) * radius1);

            for (int side = 0; side <= nbSides; side++)
            {
                //close the loop on the last one
                int currentSide = side == nbSides ? 0 : side;

                float t2 = ((float)currentSide / nbSides) * _2pi;

                //we're creating a circle around that vertice of radius1 by
                //rotating around it
                Vector3 c2vertex = new Vector3(Mathf.Sin(t2) * radius2, Mathf.Cos(t2) * radius2, 0);
                // Rotating by minus t1 about up turns the tube circle's X axis toward c1vertex's
                // direction.
                Quaternion rotation = Quaternion.AngleAxis(-t1 * Mathf.Rad2Deg, Vector3.up);
                Vector3 torusVertex = rotation * c2vertex;

                torusVertices[side + seg * (nbSides + 1)] = c1vertex + torusVertex;
            }
        }

        Vector3[] normales = new Vector3[torusVertices.Length];


        for (int seg = 0; seg <= nbRadSeg; seg++)
        {

            int currentSeg = seg == nbRadSeg ? 0 : seg;

            float t1 = (float)currentSeg / nbRadSeg * _2pi;

            Vector3 c1 = new Vector3(Mathf.Cos(t1) * radius1, 0, Mathf.Sin(t1) * radius1);

            for (int side = 0; side <= nbSides; side++)
            {
                // Each normal points from the tube centre out through the vertex.
                normales[side + seg * (nbSides + 1)] = (torusVertices[side + seg * (nbSides + 1)] - c1).normalized;
            }
        }



        //Now for the uvs
        //number of uvs = x * y

        Vector2[] uvs = new Vector2[torusVertices.Length];
        for (int seg = 0; seg <= nbRadSeg; seg++)
        {
            for (int side = 0; side <= nbSides; side++)
            {
                // U runs around the ring and V around the tube, each from 0 to 1.
                uvs[side + seg * (nbSides + 1)] = new Vector2((float)seg / nbRadSeg, (float)side / nbSides);
            }
        }


        //create the triangle array
        //nbtriangles = (segments * sides ) * 2
        //where 2 is for the number of triangles per quad
        int nbfaces = torusVertices.Length;
        // The array is sized from the vertex count, not the quad count. With the defaults it has
        // 2850 slots, the loops write 25 x 18 quads x 6 = 2700, and the rest stay 0.
        int nbTriangles = nbfaces * 2;
        int nbIndexes = nbTriangles * 3;

        int[] triangles = new int[nbIndexes];


        int i = 0;//this is going to be the triangle array index


        for (int seg = 0; seg <= nbRadSeg; seg++)
        {
            for (int side = 0; side <= nbSides - 1; side++)
            {
                int a = side + seg * (nbSides + 1);
                // On the last row, b wraps back to row 0.
                int b = side + (seg < nbRadSeg ? (seg + 1) * (nbSides + 1) : 0);
                //b + 1 can't overflow, there's an extra padding on each
                //ring.
                if (i < triangles.Length - 6)//prevent indexoverflow. Shouldn't happen, just for safety
                {
                    triangles[i++] = a;
                    triangles[i++] = b;
                    triangles[i++] = b + 1;

                    triangles[i++] = a;
                    triangles[i++] = b + 1;
                    triangles[i++] = a + 1;
                }
            }
        }


        torusMesh.vertices = torusVertices;
        torusMesh.normals = normales;
        torusMesh.uv = uvs;
        torusMesh.triangles = triangles;

        torusMesh.RecalculateBounds();
        torusMesh.Optimize();

        return torusMesh;
    }
}
