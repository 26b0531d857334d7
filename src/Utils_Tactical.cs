/*
 * Static math helpers: easing, clamping, projecting rays onto a height plane, segment-circle tests
 * and angle conversion.
 */
using UnityEngine;

public class Utils_Tactical 
{

	/// <summary>
	/// Unlike ActionCamera's Damp, factor is used as given, so callers include deltaTime; a factor
	/// of 1 or more snaps to target.
	/// </summary>
	public static void Damp(ref float curr, float target, float factor)
	{
		curr = curr + (target - curr) * Mathf.Min(1, factor);
	}

	public static void Damp(ref Vector3 curr, Vector3 target, float factor)
	{
		curr = curr + (target - curr) * Mathf.Min(1, factor);
	}

	public static void ClampVector(ref Vector3 vec, float min, float max)
	{
		vec.x = Mathf.Clamp(vec.x, min, max);
		vec.y = Mathf.Clamp(vec.y, min, max);
		vec.z = Mathf.Clamp(vec.z, min, max);
	}

	/// <summary>
	/// Point on the ray where y equals heightOffset; direction.y must be nonzero.
	/// </summary>
	public static Vector3 GroundIntersect(Vector3 origin, Vector3 direction, float heightOffset)
	{
		return direction * ((heightOffset - origin.y) / direction.y) + origin;
	}

	
	public static bool IntersectLineCircle(Vector2 location, float radius, Vector2 lineFrom, Vector2 lineTo)
	{
		Vector2 cir = location - lineFrom;
		Vector2 hor = lineTo - lineFrom;
		float t;
		float r2;
		
		t = Vector2.Dot(hor, hor);
		
		// r is the closest point's fraction along the segment, clamped to its ends before the
		// squared distance is compared with radius².
		float r = Vector2.Dot(cir, hor)/ t;
		
		if(r < 0.0f)
		{
			r = 0.0f;
		}
		else if(r > 1.0f)
		{
			r = 1.0f;
		}
		
		Vector2 dist = hor * r + lineFrom -location;
		
		r2 = Vector2.Dot(dist, dist);
		
		return r2 <= radius * radius;
	}


	
	public static Vector3 ProjectToWorld(Vector3 screen)
	{
		Ray res = Camera.main.ScreenPointToRay(screen);
		return GroundIntersect(res.origin, res.direction, 0);
	}

	public static float GetAngleDeg(float x, float y)
	{
		
		float ret = Mathf.Atan2(y, x)* Mathf.Rad2Deg;
		// Maps Atan2's range to [0, 360): (0, −1) gives 270.
		return ret < 0.0f ? ret + 360.0f : ret;
	}

	public static float GetVectorsAngle(Vector3 v1, Vector3 v2) {

		// With v2 along +x from v1 this gives 450; along +z it gives 360.
		return 360.0f - Mathf.Atan2(v2.z - v1.z, v2.x - v1.x) * Mathf.Rad2Deg + 90.0f;
		
		
	}

}
