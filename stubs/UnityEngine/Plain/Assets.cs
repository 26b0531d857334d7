// Stand-in for the engine's render assets: textures, sprites, materials, shaders, meshes, fonts
// (plain placeholders: they hold their values; nothing is uploaded or drawn).
using System.Collections.Generic;

namespace UnityEngine
{
	public enum TextureWrapMode { Repeat }

	public enum FilterMode { Point }

	public class Texture : Object
	{
		public int width { get; set; }
		public int height { get; set; }
		public TextureWrapMode wrapMode;
		public FilterMode filterMode;
	}

	public class Texture2D : Texture
	{
		static Texture2D white;

		public Texture2D(int width, int height)
		{
			this.width = width;
			this.height = height;
		}

		public static Texture2D whiteTexture { get { return white ?? (white = new Texture2D(4, 4)); } }

		/// <summary>
		/// Stores nothing, unlike Unity, which writes the pixel for Apply to upload.
		/// </summary>
		public void SetPixel(int x, int y, Color color) { }

		public void Apply() { }
	}

	public class RenderTexture : Texture
	{
		public RenderTexture(int width, int height, int depth)
		{
			this.width = width;
			this.height = height;
		}

		/// <summary>
		/// Always makes a new texture, unlike Unity's pooled temporaries; ReleaseTemporary does
		/// nothing.
		/// </summary>
		public static RenderTexture GetTemporary(int width, int height, int depthBuffer) { return new RenderTexture(width, height, depthBuffer); }

		public static void ReleaseTemporary(RenderTexture temp) { }

		public void MarkRestoreExpected() { }
	}

	public class MovieTexture : Texture
	{
		public bool loop;
		public AudioClip audioClip;
		public bool isPlaying { get; private set; }
		public float duration { get { return 0f; } }
		public void Play() { isPlaying = true; }
		public void Pause() { isPlaying = false; }
		public void Stop() { isPlaying = false; }
	}

	public class Sprite : Object
	{
		public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) { return new Sprite(); }
	}

	public class Shader : Object
	{
		static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();

		/// <summary>
		/// Never gives null: an unknown name gets a new cached shader, unlike Unity, which returns
		/// null when the shader is not found.
		/// </summary>
		public static Shader Find(string name)
		{
			Shader shader;
			if (!shaders.TryGetValue(name, out shader))
				shaders[name] = shader = new Shader { name = name };
			return shader;
		}

		public static void SetGlobalFloat(string name, float value) { }

		public static void SetGlobalVector(string name, Vector4 value) { }
	}

	public class Material : Object
	{
		readonly Dictionary<string, object> values;
		public Shader shader;

		public Material(Shader shader)
		{
			this.shader = shader;
			values = new Dictionary<string, object>();
		}

		public Material(Material source)
		{
			shader = source.shader;
			values = new Dictionary<string, object>(source.values);
			name = source.name;
		}

		T Get<T>(string name)
		{
			object value;
			return values.TryGetValue(name, out value) ? (T)value : default(T);
		}

		public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
		public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }

		/// <summary>
		/// Always true here, unlike Unity, which is true only for properties the material's shader
		/// declares.
		/// </summary>
		public bool HasProperty(string name) { return true; }
		public void SetFloat(string name, float value) { values[name] = value; }
		public float GetFloat(string name) { return Get<float>(name); }
		public void SetInt(string name, int value) { values[name] = (float)value; }
		public int GetInt(string name) { return (int)Get<float>(name); }
		public void SetColor(string name, Color value) { values[name] = value; }
		public Color GetColor(string name) { return Get<Color>(name); }
		public void SetVector(string name, Vector4 value) { values[name] = value; }
		public void SetMatrix(string name, Matrix4x4 value) { values[name] = value; }
		public void SetTexture(string name, Texture value) { values[name] = value; }
		public Texture GetTexture(string name) { return Get<Texture>(name); }
		public void SetTextureScale(string name, Vector2 value) { values[name + "_ST.scale"] = value; }
		public void SetTextureOffset(string name, Vector2 value) { values[name + "_ST.offset"] = value; }
		public bool SetPass(int pass) { return true; }

		public void CopyPropertiesFromMaterial(Material source)
		{
			foreach (KeyValuePair<string, object> pair in source.values)
				values[pair.Key] = pair.Value;
		}
	}

	public class Mesh : Object
	{
		public Vector3[] vertices = new Vector3[0];
		public Vector3[] normals = new Vector3[0];
		public Vector2[] uv = new Vector2[0];
		public Vector2[] uv2 = new Vector2[0];
		public Color[] colors = new Color[0];
		public int[] triangles = new int[0];
		public Bounds bounds;

		public void Clear()
		{
			vertices = new Vector3[0];
			normals = new Vector3[0];
			uv = new Vector2[0];
			uv2 = new Vector2[0];
			colors = new Color[0];
			triangles = new int[0];
		}

		public void SetTriangles(int[] triangles, int submesh) { this.triangles = triangles; }

		public void RecalculateBounds()
		{
			if (vertices.Length == 0) { bounds = new Bounds(); return; }
			Bounds b = new Bounds(vertices[0], Vector3.zero);
			foreach (Vector3 v in vertices)
				b.Encapsulate(v);
			bounds = b;
		}

		/// <summary>
		/// Does nothing, unlike Unity, which rebuilds normals from the triangles; normals keep
		/// whatever was assigned.
		/// </summary>
		public void RecalculateNormals() { }
		public void Optimize() { }
		public void MarkDynamic() { }
	}

	public class Font : Object { }
}
