/*
 * Draws three materials as debug quads over the left side of the screen after the camera renders.
 * Holding Left Shift with R switches the overlay on and off, and nothing is drawn unless all three
 * materials are set.
 */
using UnityEngine;

public class DebugTacticalRT : MonoBehaviour 
{
	public Material RT_A;
	public Material RT_B;
	public Material RT_C;


	private bool activeRT = false;

	void  OnPostRender ()
	{
		if(Input.GetKey(KeyCode.R) && Input.GetKey(KeyCode.LeftShift))
		{
			activeRT = !activeRT;
		}		
		
		if (!activeRT || RT_A == null || RT_B == null || RT_C == null)
		{
			return;
		}
		
		GL.PushMatrix ();
		// LoadOrtho maps 0..1 to the screen from the bottom-left, so each quad spans 1% to 30% of
		// the width. RT_A sits lowest at 10–30% of the height, RT_B at 35–55% and RT_C at 60–80%.
		GL.LoadOrtho ();
		RT_A.SetPass (0);
		GL.Begin (GL.QUADS);
		GL.TexCoord2( 0, 0); GL.Vertex3(0.01f, 0.1f, 0 );
		GL.TexCoord2( 0, 1 ); GL.Vertex3( 0.01f, 0.3f, 0);
		GL.TexCoord2( 1, 1 ); GL.Vertex3( 0.3f, 0.3f, 0 );
		GL.TexCoord2( 1, 0 ); GL.Vertex3( 0.3f, 0.1f, 0 );
		GL.End ();
		GL.PopMatrix ();
		
		GL.PushMatrix ();
		GL.LoadOrtho ();
		RT_B.SetPass (0);
		GL.Begin (GL.QUADS);
		GL.TexCoord2( 0, 0); GL.Vertex3(0.01f, 0.35f, 0 );
		GL.TexCoord2( 0, 1 ); GL.Vertex3( 0.01f, 0.55f, 0 );
		GL.TexCoord2( 1, 1 ); GL.Vertex3( 0.3f, 0.55f, 0 );
		GL.TexCoord2( 1, 0 ); GL.Vertex3( 0.3f, 0.35f, 0 );
		GL.End ();
		GL.PopMatrix ();

		GL.PushMatrix ();
		GL.LoadOrtho ();
		RT_C.SetPass (0);
		GL.Begin (GL.QUADS);
		GL.TexCoord2( 0, 0); GL.Vertex3(0.01f, 0.6f, 0 );
		GL.TexCoord2( 0, 1 ); GL.Vertex3( 0.01f, 0.8f, 0 );
		GL.TexCoord2( 1, 1 ); GL.Vertex3( 0.3f, 0.8f, 0 );
		GL.TexCoord2( 1, 0 ); GL.Vertex3( 0.3f, 0.6f, 0 );
		GL.End ();
		GL.PopMatrix ();
	}
}
