// Stand-in for the engine's global render settings and immediate drawing calls: Graphics, GL, Gizmos,
// QualitySettings, RenderSettings, GeometryUtility (plain placeholders: settings are held, nothing is drawn; the quality
// level is kept between starts).
using UnityEngine.Rendering;

namespace UnityEngine
{
	public enum ShadowProjection { CloseFit, StableFit }

	public enum FogMode { ExponentialSquared = 3 }

	public static class Graphics
	{
		public static void Blit(Texture source, RenderTexture dest) { }
		public static void Blit(Texture source, RenderTexture dest, Material mat) { }
		public static void BlitMultiTap(Texture source, RenderTexture dest, Material mat, params Vector2[] offsets) { }
	}

	public static class GL
	{
		public const int QUADS = 7;
		public static void PushMatrix() { }
		public static void PopMatrix() { }
		public static void LoadOrtho() { }
		public static void Begin(int mode) { }
		public static void End() { }
		public static void TexCoord2(float x, float y) { }
		public static void Vertex3(float x, float y, float z) { }
	}

	public static class Gizmos
	{
		public static Color color = Color.white;
		public static Matrix4x4 matrix = Matrix4x4.identity;
		public static void DrawLine(Vector3 from, Vector3 to) { }
		public static void DrawWireSphere(Vector3 center, float radius) { }
		public static void DrawWireCube(Vector3 center, Vector3 size) { }
		public static void DrawFrustum(Vector3 center, float fov, float maxRange, float minRange, float aspect) { }
		public static void DrawWireMesh(Mesh mesh, int submeshIndex, Vector3 position, Quaternion rotation) { }
	}

	public static class QualitySettings
	{
		public static int vSyncCount = 1;
		public static int antiAliasing;
		public static ShadowProjection shadowProjection = ShadowProjection.StableFit;
		/// <summary>
		/// Fixed six names, unlike Unity, where the names come from the project's quality settings.
		/// </summary>
		public static readonly string[] names = { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" };
		static int level = 3;

		public static int GetQualityLevel() { return level; }
		/// <summary>
		/// Only stores the index and ignores applyExpensiveChanges, unlike Unity, which also
		/// applies that level's settings such as vSyncCount and antiAliasing.
		/// </summary>
		public static void SetQualityLevel(int index, bool applyExpensiveChanges) { level = index; }

		// Kept between starts as the player keeps it (with the display mode, in PlayerPrefs).
		internal static void Restore() { level = PlayerPrefs.GetInt("UnityGraphicsQuality", 3); }
		internal static void Keep() { PlayerPrefs.SetInt("UnityGraphicsQuality", level); }
	}

	public static class RenderSettings
	{
		public static Material skybox;
		public static bool fog;
		public static FogMode fogMode = FogMode.ExponentialSquared;
		public static Color fogColor;
		public static float fogDensity;
		public static float fogStartDistance;
		public static float fogEndDistance = 300f;
		public static AmbientMode ambientMode;
		public static Color ambientLight;
		public static Color ambientSkyColor;
		public static Color ambientEquatorColor;
		public static Color ambientGroundColor;
		public static float haloStrength;
		public static float flareFadeSpeed;
	}

	public static class GeometryUtility
	{
		// The six frustum planes (left, right, bottom, top, near, far), normals pointing inwards.
		public static Plane[] CalculateFrustumPlanes(Camera camera)
		{
			float n = camera.nearClipPlane, f = camera.farClipPlane;
			Vector3[] c = new Vector3[8];
			for (int i = 0; i < 8; i++)
				c[i] = camera.ViewportToWorldPoint(new Vector3(i & 1, (i >> 1) & 1, (i & 4) == 0 ? n : f));
			Vector3 inside = camera.ViewportToWorldPoint(new Vector3(0.5f, 0.5f, (n + f) * 0.5f));
			return new[]
			{
				Side(c[0], c[2], c[4], inside), Side(c[1], c[3], c[5], inside),
				Side(c[0], c[1], c[4], inside), Side(c[2], c[3], c[6], inside),
				Side(c[0], c[1], c[2], inside), Side(c[4], c[5], c[6], inside)
			};
		}

		static Plane Side(Vector3 a, Vector3 b, Vector3 c, Vector3 inside)
		{
			Vector3 normal = Vector3.Cross(b - a, c - a).normalized;
			return new Plane(Vector3.Dot(normal, inside - a) < 0f ? -normal : normal, a);
		}
	}
}
