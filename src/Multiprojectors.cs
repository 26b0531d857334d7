/*
 * Builds matrices that map this object's local space into a frame set by another transform, and
 * writes them to this object's renderer material. Update rebuilds one pair each frame from the
 * object made in Start and sends the same pair to slots A to D. HitEffectProject builds a pair
 * from any transform, scaled by time, for the one slot named by layer. Start must run before
 * Update, which reads go's transform.
 */
using UnityEngine;

public class Multiprojectors : MonoBehaviour
{
    public Camera cam;
    public Matrix4x4 originalProjection;
    Matrix4x4 projMat = new Matrix4x4();
    Matrix4x4 projClip = new Matrix4x4();

    public GameObject go;
    public GameObject goB;

    public void Start()
    {
        go = new GameObject();
        cam = go.AddComponent<Camera>();
    }

	void Update ()
    {
        Matrix4x4 proj = new Matrix4x4();
        proj.SetColumn(0, go.transform.right);
        proj.SetColumn(1, go.transform.up);
        proj.SetColumn(2, go.transform.forward);
        // The origin sits half a unit behind the transform along forward. The clip matrix below
        // puts it half a unit ahead.
        proj.SetColumn(3, go.transform.position - go.transform.forward * 0.5f);
        proj.m33 = 1;
        // These scale only the x part of the right column and the y part of the up column, not
        // whole axes.
        proj.m00 *= 2;
        proj.m11 *= 2;
        Matrix4x4 projection = proj.inverse * transform.localToWorldMatrix;

        // This local shadows the field. Its columns put forward first, so its x measures depth
        // along forward.
        Matrix4x4 projClip = new Matrix4x4();
        projClip.SetColumn(0, go.transform.forward);
        projClip.SetColumn(1, go.transform.up);
        projClip.SetColumn(2, go.transform.right);
        projClip.SetColumn(3, go.transform.position + go.transform.forward * 0.5f);
        projClip.m33 = 1;
        projClip.m00 *= 2;
        projClip.m11 *= 2;
        Matrix4x4 projectionClip = projClip.inverse * transform.localToWorldMatrix;


        // This shifts the projected x and y after inversion: a point on the axis maps to 0.51
        // instead of 0.
        projection.m03 += 0.51f;
        projection.m13 += 0.51f;
        projectionClip.m03 += 5f / 10f;
        projectionClip.m13 += 5f / 10f;

        GetComponent<Renderer>().material.SetMatrix("_ProjA", projection);
        GetComponent<Renderer>().material.SetMatrix("_ProjAClip", projectionClip);

        GetComponent<Renderer>().material.SetMatrix("_ProjB", projection);
        GetComponent<Renderer>().material.SetMatrix("_ProjBClip", projectionClip);

        GetComponent<Renderer>().material.SetMatrix("_ProjC", projection);
        GetComponent<Renderer>().material.SetMatrix("_ProjCClip", projectionClip);

        GetComponent<Renderer>().material.SetMatrix("_ProjD", projection);
        GetComponent<Renderer>().material.SetMatrix("_ProjDClip", projectionClip);
    }

    public void HitEffectProject(Transform trans, string layer , float time)
    {
        // A time of 0 gives a scale of 1, and a time of 1 gives 2, the factor Update uses.
        float x = time + 1;

        // The fields are reused across calls. SetColumn rewrites each column before the multiply,
        // so the scaling does not pile up.
        projMat.SetColumn(0, trans.right);
        projMat.SetColumn(1, trans.up);
        projMat.SetColumn(2, trans.forward);
        projMat.SetColumn(3, trans.position - trans.forward * 0.5f);
        projMat.m33 = 1;
        projMat.m00 *= x;
        projMat.m11 *= x;
        Matrix4x4 projection = projMat.inverse * transform.localToWorldMatrix;

        projClip.SetColumn(0, trans.forward);
        projClip.SetColumn(1, trans.up);
        projClip.SetColumn(2, trans.right);
        projClip.SetColumn(3, trans.position + trans.forward * 0.5f);
        projClip.m33 = 1;
        projClip.m00 *= x;
        projClip.m11 *= x;
        Matrix4x4 projectionClip = projClip.inverse * transform.localToWorldMatrix;

        projection.m03 += 5f / 10f;
        projection.m13 += 5f / 10f;
        projectionClip.m03 += 5f / 10f;
        projectionClip.m13 += 5f / 10f;

        // For example, a layer of "A" writes "_ProjA" and "_ProjAClip".
        GetComponent<Renderer>().material.SetMatrix("_Proj" + layer, projection);
        GetComponent<Renderer>().material.SetMatrix("_Proj" + layer + "Clip", projectionClip);
    }
}
