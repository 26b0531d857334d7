// Stand-in for the engine's UnityEngine.Rendering enums (plain placeholder values).
namespace UnityEngine.Rendering
{
	public enum ShadowCastingMode { Off, On }

	public enum ReflectionProbeUsage { Off, BlendProbes }

	public enum AmbientMode { Trilight = 1, Flat = 3 }
}
