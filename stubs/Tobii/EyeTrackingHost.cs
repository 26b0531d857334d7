// Stand-in for the Tobii eye tracking SDK's hosts (no eye tracker on this machine): GetInstance gives the host that
// stands in when no tracker is connected; gaze focus registrations are accepted and never focused, screen bounds
// and display size are unknown. EyeTrackingHost, the host of a connected tracker, is never created.
using UnityEngine;

namespace Tobii.EyeTracking
{
	public class EyeTrackingHostStub
	{
		static readonly EyeTrackingHostStub instance = new EyeTrackingHostStub();

		internal EyeTrackingHostStub() { }

		public static EyeTrackingHostStub GetInstance() { return instance; }

		public IGazeFocusInternal GazeFocus { get { return NoGazeFocus.Instance; } }
		public EngineStateValue<Rect> ScreenBounds { get { return new EngineStateValue<Rect>(); } }
		public EngineStateValue<Vector2> DisplaySize { get { return new EngineStateValue<Vector2>(); } }

		sealed class NoGazeFocus : IGazeFocusInternal
		{
			internal static readonly NoGazeFocus Instance = new NoGazeFocus();

			public void RegisterFocusableComponent(IGazeFocusable gazeFocusableComponent) { }
			public void UnregisterFocusableComponent(IGazeFocusable gazeFocusableComponent) { }
		}
	}

	public sealed class EyeTrackingHost : EyeTrackingHostStub
	{
		EyeTrackingHost() { }

		public GameViewInfo GetGameViewInfo() { return new GameViewInfo(); }
	}

	public struct GameViewInfo
	{
		public Vector2 Position;
		public Vector2 PixelsPerDesktopPixel;

		public Vector2 DisplaySpaceToUnityScreenSpace(float x, float y) { return new Vector2(); }
	}

	// A value the tracker's engine reports; without a tracker it is never valid.
	public struct EngineStateValue<T>
	{
		public bool IsValid { get { return false; } }
		public T Value { get { return default(T); } }
	}
}

namespace Tobii.EyeX.Framework
{
	public enum FixationDataEventType { Unknown }

	public interface ITimestamped { }
}
