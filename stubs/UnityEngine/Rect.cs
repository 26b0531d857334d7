// Stand-in for the engine (UnityEngine): Rect (x, y is the minimum corner).
using System;

namespace UnityEngine
{
	/// <summary>
	/// Stores x, y, width and height. Unlike Unity's Rect, it lacks ==, position, size, min, max,
	/// Overlaps, zero, MinMaxRect and a Contains(Vector3) without the flag.
	/// </summary>
	[Serializable]
	public struct Rect
	{
		public Rect(float x, float y, float width, float height)
		{
			this.x = x;
			this.y = y;
			this.width = width;
			this.height = height;
		}

		public Rect(Vector2 position, Vector2 size) : this(position.x, position.y, size.x, size.y) { }
		public Rect(Rect source) : this(source.x, source.y, source.width, source.height) { }

		public float x { get; set; }
		public float y { get; set; }
		public float width { get; set; }
		public float height { get; set; }

		public Vector2 center
		{
			get { return new Vector2(x + width / 2f, y + height / 2f); }
			set { x = value.x - width / 2f; y = value.y - height / 2f; }
		}

		public float xMin
		{
			get { return x; }
			set { float old = xMax; x = value; width = old - x; }
		}

		public float yMin
		{
			get { return y; }
			set { float old = yMax; y = value; height = old - y; }
		}

		public float xMax { get { return width + x; } set { width = value - x; } }
		public float yMax { get { return height + y; } set { height = value - y; } }

		public bool Contains(Vector2 point)
		{
			return point.x >= xMin && point.x < xMax && point.y >= yMin && point.y < yMax;
		}

		// allowInverse: a negative width or height spans from x (y) down to xMax (yMax).
		public bool Contains(Vector3 point, bool allowInverse)
		{
			if (!allowInverse) return Contains(point);
			bool inX = width < 0f ? point.x <= xMin && point.x > xMax : point.x >= xMin && point.x < xMax;
			bool inY = height < 0f ? point.y <= yMin && point.y > yMax : point.y >= yMin && point.y < yMax;
			return inX && inY;
		}

		public override string ToString() { return string.Format("(x:{0:F2}, y:{1:F2}, width:{2:F2}, height:{3:F2})", x, y, width, height); }
	}
}
