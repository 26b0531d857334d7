// Stand-in for the Tobii eye tracking SDK's library part (no eye tracker on this machine): only the members the game
// calls. The gaze is never tracked, no user is present, every gaze point is invalid, nothing ever gets gaze focus.
// The game's own part of the namespace (GazeTracking, UserPresence, GazeAware...) is in src/Tobii/EyeTracking/.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace Tobii.EyeTracking
{
	public static class EyeTracking
	{
		public static GazePoint GetGazePoint() { return GazePoint.Invalid; }
		public static GazeTracking GetGazeTrackingStatus() { return new GazeTracking(GazeTrackingStatus.Unknown); }
		public static UserPresence GetUserPresence() { return new UserPresence(UserPresenceStatus.Unknown); }
	}

	public enum GazeTrackingStatus { Unknown, GazeTracked }

	public enum UserPresenceStatus { Unknown, Present }

	public sealed class GazePoint
	{
		static readonly Vector2 NoPoint = new Vector2(float.NaN, float.NaN);

		GazePoint() { }

		public static GazePoint Invalid { get { return new GazePoint(); } }

		public bool IsValid { get { return false; } }
		public Vector2 Screen { get { return NoPoint; } }
		public Vector2 Viewport { get { return NoPoint; } }
		public Vector2 GUI { get { return NoPoint; } }
	}

	public interface IGazeFocusable
	{
		void UpdateGazeFocus(bool hasFocus);
		GameObject gameObject { get; }
	}

	public interface IGazeFocusInternal
	{
		void RegisterFocusableComponent(IGazeFocusable gazeFocusableComponent);
		void UnregisterFocusableComponent(IGazeFocusable gazeFocusableComponent);
	}

	public class CleanUI : MonoBehaviour
	{
		static readonly ReadOnlyCollection<CleanUI> None = new ReadOnlyCollection<CleanUI>(new List<CleanUI>());

		public bool HasFocus;
		public bool IsInfiniteScreenDeadZone;

		public static ReadOnlyCollection<CleanUI> GetCleanUIElements() { return None; }
	}
}
