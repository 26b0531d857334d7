// Stand-in for the Vectrosity line library (nothing is drawn): only the members the game calls. A line keeps its
// points (MakeCircle and Resize change them), its flags and its own GameObject (RectTransform and MeshRenderer);
// Draw, Draw3D and the colours have no effect.
using System.Collections.Generic;
using UnityEngine;

namespace Vectrosity
{
	public enum LineType { Continuous, Discrete }

	public class VectorLine
	{
		public static Canvas canvas { get; private set; }

		public List<Vector2> points2 { get; private set; }
		public List<Vector3> points3 { get; private set; }
		public RectTransform rectTransform { get; private set; }
		public bool active { get; set; } = true;
		public int layer { get; set; }

		/// <summary>
		/// The texture, width and line type are dropped in this stub, while the library keeps them
		/// on the line.
		/// </summary>
		public VectorLine(string name, List<Vector2> points, Texture texture, float width, LineType lineType) : this(name)
		{
			points2 = points;
		}

		public VectorLine(string name, List<Vector3> points, Texture texture, float width, LineType lineType) : this(name)
		{
			points3 = points;
		}

		VectorLine(string name)
		{
			rectTransform = new GameObject(name, typeof(RectTransform), typeof(MeshRenderer)).GetComponent<RectTransform>();
		}

		public static void SetupVectorCanvas()
		{
			canvas = new GameObject("VectorCanvas", typeof(Canvas)).GetComponent<Canvas>();
		}

		/// <summary>
		/// Ignores the camera, while the library's SetCamera3D sets the camera used to draw 3D
		/// lines.
		/// </summary>
		public static void SetCamera3D(Camera camera) { }

		public static void Destroy(ref VectorLine line)
		{
			if (line == null)
				return;
			Object.Destroy(line.rectTransform.gameObject);
			line = null;
		}

		public void Draw() { }
		public void Draw3D() { }
		public void SetColor(Color color) { }
		public void SetColors(List<Color32> colors) { }

		public void Resize(int newCount)
		{
			if (points3 != null)
				Resize(points3, newCount);
			else
				Resize(points2, newCount);
		}

		static void Resize<T>(List<T> points, int newCount)
		{
			if (points.Count > newCount)
				points.RemoveRange(newCount, points.Count - newCount);
			while (points.Count < newCount)
				points.Add(default(T));
		}

		public void MakeCircle(Vector3 origin, Vector3 upVector, float radius, int segments)
		{
			Vector3 up = upVector.normalized;
			Vector3 side = Vector3.Cross(up, Mathf.Abs(up.y) < 0.99f ? Vector3.up : Vector3.right).normalized;
			Vector3 forward = Vector3.Cross(up, side);
			points3.Clear();
			for (int i = 0; i <= segments; i++)
			{
				float angle = 2f * Mathf.PI * i / segments;
				points3.Add(origin + (side * Mathf.Cos(angle) + forward * Mathf.Sin(angle)) * radius);
			}
		}
	}
}
