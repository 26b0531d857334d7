using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Backend.Core;
using BenTools.Mathematics;
using GameCore.Utils;
using UnityEngine;

/// <summary>
/// Shared helpers: data parsing and text for the simulation, conversions between the simulation's
/// Vec3 and the engine's vectors for the visuals. The galaxy lies in the simulation's x-y plane and
/// in the engine's x-z plane ("Inv" conversions swap y and z); tactical positions map one to one.
/// </summary>
public static class Utils
{
	/// <summary>
	/// Data numbers use '.' decimals whatever the machine's culture.
	/// </summary>
	public static float ParseFloat(this string text)
	{
		return float.Parse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
	}

	public static int ParseInt(string text, int defaultValue = 0)
	{
		int value;
		return int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
	}

	/// <summary>
	/// "#RRGGBB", "0xRRGGBB" or "RRGGBB".
	/// </summary>
	public static uint HexaToUint(string text)
	{
		text = text.Trim().TrimStart('#');
		if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
			text = text.Substring(2);
		return uint.Parse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
	}

	public static float ClampDecimals(float value, int decimals)
	{
		return (float)Math.Round(value, decimals);
	}

	public static string ToRoman(int number)
	{
		int[] values = { 1000, 900, 500, 400, 100, 90, 50, 40, 10, 9, 5, 4, 1 };
		string[] numerals = { "M", "CM", "D", "CD", "C", "XC", "L", "XL", "X", "IX", "V", "IV", "I" };
		var sb = new StringBuilder();
		for (int i = 0; i < values.Length; i++)
		{
			for (; number >= values[i]; number -= values[i])
				sb.Append(numerals[i]);
		}
		return sb.ToString();
	}

	public static string ToTitleCase(this string text)
	{
		return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(text);
	}

	/// <summary>
	/// "some_key name" gives "someKeyName" ("SomeKeyName" with upperFirst).
	/// </summary>
	public static string ToCamelCase(this string text, bool upperFirst)
	{
		var sb = new StringBuilder();
		foreach (string word in text.Split(new[] { '_', ' ', '-' }, StringSplitOptions.RemoveEmptyEntries))
		{
			bool upper = sb.Length > 0 || upperFirst;
			sb.Append(upper ? char.ToUpperInvariant(word[0]) : char.ToLowerInvariant(word[0]));
			sb.Append(word.Substring(1).ToLowerInvariant());
		}
		return sb.ToString();
	}

	/// <summary>
	/// Drops the deleted and null objects.
	/// </summary>
	public static void CleanupList<T>(ref List<T> list) where T : ObjectBase
	{
		list.RemoveAll(o => o == null || o.IsDeleted());
	}

	/// <summary>
	/// Picks one item at random, each weighted by its chance; default when nothing has a chance.
	/// </summary>
	public static T GetItemByChances<T>(IList<T> items, Func<T, float> chance)
	{
		float total = items.Sum(chance);
		float roll = UnityEngine.Random.value * total;
		foreach (T item in items)
		{
			float c = chance(item);
			if (c > 0 && roll <= c)
				return item;
			roll -= c;
		}
		return default(T);
	}

	/// <summary>
	/// The value standing at the enum's position in the list.
	/// </summary>
	public static object EnumToValue(Enum value, params object[] values)
	{
		return values[Convert.ToInt32(value)];
	}

	/// <summary>
	/// Copies the first length bytes of source to a new file target.
	/// </summary>
	public static void CopyFileBytes(string source, string target, int length)
	{
		byte[] buffer = new byte[length];
		using (var input = File.OpenRead(source))
		{
			int read = 0;
			while (read < length)
			{
				int n = input.Read(buffer, read, length - read);
				if (n <= 0)
					break;
				read += n;
			}
			length = read;
		}
		using (var output = File.Create(target))
			output.Write(buffer, 0, length);
	}

	public static Vector3 Vec3ToVector3(this Vec3 v)
	{
		return new Vector3(v.x, v.y, v.z);
	}

	public static Vec3 Vector3ToVec3(Vector3 v)
	{
		return new Vec3(v.x, v.y, v.z);
	}

	public static Vector3 Vec3ToInvVector3(Vec3 v)
	{
		return new Vector3(v.x, v.z, v.y);
	}

	public static Vec3 Vector3ToInvVec3(Vector3 v)
	{
		return new Vec3(v.x, v.z, v.y);
	}

	/// <summary>
	/// 0xRRGGBB to an opaque colour.
	/// </summary>
	public static Color IntToColor(this uint color)
	{
		return new Color(((color >> 16) & 0xFF) / 255f, ((color >> 8) & 0xFF) / 255f, (color & 0xFF) / 255f, 1f);
	}

	public static Vector3 DivideVector3(Vector3 a, Vector3 b)
	{
		return new Vector3(a.x / b.x, a.y / b.y, a.z / b.z);
	}

	public static Vector3 MultiplyVector3(Vector3 a, Vector3 b)
	{
		return new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
	}

	/// <summary>
	/// Where the ray meets the horizontal plane at the given height (the origin when it runs parallel).
	/// </summary>
	public static Vector3 GroundIntersect(Vector3 origin, Vector3 direction, float height = 0f)
	{
		if (direction.y == 0f)
			return origin;
		return origin + direction * ((height - origin.y) / direction.y);
	}

	public static Camera GetGameCamera()
	{
		return GameStage.Ref.gameCamera;
	}

	public static bool IsVisibleOnCamera(Transform transform)
	{
		return IsVisibleOnCamera(transform.position);
	}

	public static bool IsVisibleOnCamera(Vector3 position)
	{
		return IsVisibleOnCamera(position, new Rect(0f, 0f, 1f, 1f));
	}

	public static bool IsVisibleOnCamera(Vector3 position, Camera camera)
	{
		Rect viewportBounds = new Rect(0f, 0f, 1f, 1f);
		return IsVisibleOnCamera(position, ref viewportBounds, camera);
	}

	public static bool IsVisibleOnCamera(Vector3 position, Rect viewportBounds)
	{
		return IsVisibleOnCamera(position, ref viewportBounds, GetGameCamera());
	}

	/// <summary>
	/// viewportBounds holds the viewport's min (x, y) and max (width, height) corners.
	/// </summary>
	public static bool IsVisibleOnCamera(Vector3 position, ref Rect viewportBounds, Camera camera)
	{
		Vector3 v = camera.WorldToViewportPoint(position);
		return v.z > 0f && v.x >= viewportBounds.x && v.x <= viewportBounds.width && v.y >= viewportBounds.y && v.y <= viewportBounds.height;
	}

	/// <summary>
	/// Screen height relative to the 1080-pixel Flash stage.
	/// </summary>
	public static float SWFScaleY()
	{
		return Screen.height / 1080f;
	}

	public static Rect RectCrop(Rect rect, float left, float top, float right, float bottom)
	{
		return new Rect(rect.x + left, rect.y + top, rect.width - left - right, rect.height - top - bottom);
	}

	public static void ClampVector(ref Vector3 v, float min, float max)
	{
		v = new Vector3(Mathf.Clamp(v.x, min, max), Mathf.Clamp(v.y, min, max), Mathf.Clamp(v.z, min, max));
	}

	/// <summary>
	/// Per-axis interpolation, each axis with its own t.
	/// </summary>
	public static Vector3 Lerp(Vector3 a, Vector3 b, Vector3 t)
	{
		return new Vector3(Mathf.Lerp(a.x, b.x, t.x), Mathf.Lerp(a.y, b.y, t.y), Mathf.Lerp(a.z, b.z, t.z));
	}

	public static Vector3 LerpAngle(Vector3 a, Vector3 b, Vector3 t)
	{
		return new Vector3(Mathf.LerpAngle(a.x, b.x, t.x), Mathf.LerpAngle(a.y, b.y, t.y), Mathf.LerpAngle(a.z, b.z, t.z));
	}

	public static Vector3 CalculateBezierPoint(float t, Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3)
	{
		float u = 1f - t;
		return u * u * u * p0 + 3f * u * u * t * p1 + 3f * u * t * t * p2 + t * t * t * p3;
	}

	public static void GizmosDrawBezier(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, int segments)
	{
		Vector3 last = p0;
		for (int i = 1; i <= segments; i++)
		{
			Vector3 next = CalculateBezierPoint((float)i / segments, p0, p1, p2, p3);
			Gizmos.DrawLine(last, next);
			last = next;
		}
	}

	/// <summary>
	/// Centre of the bounds of all the object's renderers (its position when it has none).
	/// </summary>
	public static Vector3 FindGOCenter(GameObject go)
	{
		Renderer[] renderers = go.GetComponentsInChildren<Renderer>();
		if (renderers.Length == 0)
			return go.transform.position;
		Bounds bounds = renderers[0].bounds;
		foreach (Renderer r in renderers)
			bounds.Encapsulate(r.bounds);
		return bounds.center;
	}

	public static Vector3 VoronoiVectorToVector3(Vector v)
	{
		return new Vector3((float)v[0], 0f, (float)v[1]);
	}

	/// <summary>
	/// An infinite end is drawn 100 units from the fixed point along the edge's direction.
	/// </summary>
	public static Vector3 VoronoiEdgePointAToVector3(VoronoiEdge edge)
	{
		if (double.IsInfinity(edge.VVertexA[0]))
			return VoronoiVectorToVector3(edge.FixedPoint) - VoronoiVectorToVector3(edge.DirectionVector) * 100f;
		return VoronoiVectorToVector3(edge.VVertexA);
	}

	public static Vector3 VoronoiEdgePointBToVector3(VoronoiEdge edge)
	{
		if (double.IsInfinity(edge.VVertexB[0]))
			return VoronoiVectorToVector3(edge.FixedPoint) + VoronoiVectorToVector3(edge.DirectionVector) * 100f;
		return VoronoiVectorToVector3(edge.VVertexB);
	}
}
