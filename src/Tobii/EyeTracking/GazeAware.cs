namespace Tobii.EyeTracking
{
	using UnityEngine;

	/// <summary>
	/// A MonoBehaviour that enables you to "gaze aware" a GameObject containing 
	/// any graphical components (MeshFilter etc). The property HasGazeFocus will be true when the user is looking at this GameObject.
    /// </summary>
	[AddComponentMenu("Eye Tracking/Gaze Aware")]
	public class GazeAware : MonoBehaviour, IGazeFocusable
	{
        /// <summary>
        /// Because this is an explicit implementation, only calls through the interface can set
        /// HasGazeFocus.
        /// </summary>
        void IGazeFocusable.UpdateGazeFocus(bool hasFocus)
        {
            HasGazeFocus = hasFocus;
        }

		/// <summary>
		/// Gets a value indicating whether the user is currently looking at the object.
		/// </summary>
		/// <value><c>true</c> if the user is currently looking at this game object; otherwise, <c>false</c>.</value>
		public bool HasGazeFocus { get; private set; }
		
		/// <summary>
		/// Registration is paired with OnDisable, so only enabled components receive focus updates.
		/// </summary>
		private void OnEnable()
		{
			IGazeFocusInternal gazeFocusInternal = (IGazeFocusInternal)EyeTrackingHostStub.GetInstance().GazeFocus;
			gazeFocusInternal.RegisterFocusableComponent(this);
		}

		private void OnDisable()
		{
			// HasGazeFocus is not reset here and keeps its last value while the component is
			// disabled.
			IGazeFocusInternal gazeFocusInternal = (IGazeFocusInternal)EyeTrackingHostStub.GetInstance().GazeFocus;
			gazeFocusInternal.UnregisterFocusableComponent(this);
		}

        /// <summary>
        /// This satisfies the interface by forwarding to the component's own gameObject.
        /// </summary>
        GameObject IGazeFocusable.gameObject
        {
            get { return this.gameObject; }
        }
	}
}
