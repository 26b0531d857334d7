using UnityEngine;
using System.Drawing;

/// <summary>
/// Immediate-mode GUI line drawing; it must be called from OnGUI, because it uses GUI.matrix and
/// GUI.DrawTexture.
/// </summary>
public class Drawing
{
	public static Texture2D lineTex;
	
	// Draws a line in screen space between two 3D points.
	public static void DrawLine(Camera cam, Vector3 pointA, Vector3 pointB)
	{
		DrawLine(cam, pointA, pointB, GUI.contentColor, 1.0F);
	}
	
	// Draws a line in screen space between two 3D points.
	public static void DrawLine(Camera cam, Vector3 pointA, Vector3 pointB, UnityEngine.Color color)
	{
		DrawLine(cam, pointA, pointB, color, 1.0F);
	}
	
	// Draws a line in screen space between two 3D points.
	public static void DrawLine(Camera cam, Vector3 pointA, Vector3 pointB, float width)
	{
		DrawLine(cam, pointA, pointB, GUI.contentColor, width);
	}
	
	
	// Draws a line in screen space between two 3D points.
	public static void DrawLine(Camera cam, Vector3 pointA, Vector3 pointB, UnityEngine.Color color, float width)
	{
		// GUI space has y pointing down while screen space has y pointing up, hence the flip: y
		// 100 on a 1080 screen becomes 980.
		Vector2 cPointA = new Vector2();
		cPointA.x = cam.WorldToScreenPoint(pointA).x;
		cPointA.y = Screen.height-cam.WorldToScreenPoint(pointA).y;
		
		Vector2 cPointB = new Vector2();
		cPointB.x = cam.WorldToScreenPoint(pointB).x;
		cPointB.y = Screen.height-cam.WorldToScreenPoint(pointB).y;
		
		DrawLine(cPointA, cPointB, color, width);
	}
	
	// Draws a line in screen space.
	public static void DrawLine(Rect rect)
	{
		DrawLine(rect, GUI.contentColor, 1.0F);
	}
	
	// Draws a line in screen space.
	public static void DrawLine(Rect rect, UnityEngine.Color color)
	{
		DrawLine(rect, color, 1.0F);
	}
	
	// Draws a line in screen space.
	public static void DrawLine(Rect rect, float width)
	{
		DrawLine(rect, GUI.contentColor, width);
		
	}
	
	// Draws a line in screen space.
	public static void DrawLine(Rect rect, UnityEngine.Color color, float width)
	{
		DrawLine(new Vector2(rect.x,rect.y), new Vector2(rect.x+rect.width,rect.y+rect.height), color, width);
	}

	// Draws a line in screen space.
	public static void DrawLine(Vector2 pointA, Vector2 pointB)
	{
		DrawLine(pointA, pointB, GUI.contentColor, 1.0F);
	}
	
	// Draws a line in screen space.
	public static void DrawLine(Vector2 pointA, Vector2 pointB, UnityEngine.Color color)
	{
		DrawLine(pointA, pointB, color, 1.0F);
	}
	
	// Draws a line in screen space.
	public static void DrawLine(Vector2 pointA, Vector2 pointB, float width)
	{
		DrawLine(pointA, pointB, GUI.contentColor, width);
	}
	
	
	// Draws a line in screen space.
	public static void DrawLine(Vector2 pointA, Vector2 pointB, UnityEngine.Color color, float width)
	{
		// Round off the points
		pointA.x = (int)pointA.x;
		pointA.y = (int)pointA.y;
		pointB.x = (int)pointB.x;
		pointB.y = (int)pointB.y;
		
		// Create a lineTexture if one doesn't already exist.
		if (!lineTex)
		{
			lineTex = new Texture2D(1,1);
		}
		
		// Save the current GUI matrix, then rotate it. 
		UnityEngine.Color savedColor = GUI.color;
		GUI.color = color;
		Matrix4x4 savedMatrix = GUI.matrix;
		
		// The angle is in degrees because RotateAroundPivot expects degrees. A horizontal line
		// gives 0 and a line straight down in GUI space gives 90.
		float angle = Mathf.Atan2(pointB.y - pointA.y, pointB.x - pointA.x) * 180 / Mathf.PI;
		float length = (pointA-pointB).magnitude;
		
		GUIUtility.RotateAroundPivot(angle, pointA); // Rotate the line so that it points to pointB.
		// The line is a 1x1 texture stretched to length by width and rotated about pointA; its
		// thickness grows downward from the line rather than being centred on it.
		GUI.DrawTexture(new Rect(pointA.x,pointA.y,length, width), lineTex); // Draw the line.
		
		// The matrix and colour are restored so later GUI calls aren't drawn rotated or tinted.
		GUI.matrix = savedMatrix; // Restore the original GUI matrix.
		GUI.color = savedColor; // Reset GUI color.		
	}
}
