// Stand-in for the engine's renderer components, lights and particle systems
// (plain placeholders: they hold their values; nothing is drawn or simulated).
using UnityEngine.Rendering;

namespace UnityEngine
{
	public enum ParticleSystemSimulationSpace { Local, World }

	public class Renderer : Component
	{
		Material[] shared = new Material[0];
		public bool enabled = true;
		public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
		public bool receiveShadows = true;
		public bool useLightProbes = true;
		public ReflectionProbeUsage reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;
		public Bounds bounds;

		public Material sharedMaterial
		{
			get { return shared.Length > 0 ? shared[0] : null; }
			set { if (shared.Length > 0) shared[0] = value; else shared = new[] { value }; }
		}

		public Material material
		{
			// Hands back the shared material itself, making one if none is set, unlike Unity,
			// which gives the renderer its own copy on first access.
			get { return sharedMaterial ?? (sharedMaterial = new Material((Shader)null)); }
			set { sharedMaterial = value; }
		}

		public Material[] materials { get { return shared; } set { shared = value; } }
	}

	public class MeshRenderer : Renderer { }

	public class SkinnedMeshRenderer : Renderer { }

	public class ParticleSystemRenderer : Renderer
	{
		public float maxParticleSize = 0.5f;
	}

	public class LineRenderer : Renderer
	{
		public void SetVertexCount(int count) { }
		public void SetPosition(int index, Vector3 position) { }
		public void SetWidth(float start, float end) { }
		public void SetColors(Color start, Color end) { }
	}

	public class TrailRenderer : Renderer
	{
		public float time = 5f;
	}

	public class MeshFilter : Component
	{
		public Mesh sharedMesh;
		public Mesh mesh
		{
			// Returns the shared mesh itself, unlike Unity, which copies it for this filter on
			// first access.
			get { return sharedMesh ?? (sharedMesh = new Mesh()); }
			set { sharedMesh = value; }
		}
	}

	public class TextMesh : Component
	{
		public string text;
		public Color color = Color.white;
	}

	public class Light : Behaviour
	{
		public Color color = Color.white;
		public float intensity = 1f;
		public float range = 10f;
	}

	public class LensFlare : Behaviour
	{
		public float brightness = 1f;
	}

	public class ParticleSystem : Component
	{
		public float duration = 5f;
		public float startDelay;
		public float startSpeed = 5f;
		public float startSize = 1f;
		public float startLifetime = 5f;
		public float emissionRate = 10f;
		public ParticleSystemSimulationSpace simulationSpace;
		public bool isPlaying { get; private set; }

		public void Play() { isPlaying = true; }
		public void Stop() { isPlaying = false; }
		public void Simulate(float t, bool withChildren, bool restart) { }
		// Nothing is simulated, so no particle is ever alive.
		public bool IsAlive() { return false; }
	}
}
