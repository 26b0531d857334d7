namespace Tobii.EyeTracking
{
	using Tobii.EyeX.Framework;

	/// <summary>
	/// Represents a the location of a fixation and the time when it ocurred.
	/// </summary>
	public sealed class FixationPoint : ITimestamped
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="FixationPoint"/> class.
		/// </summary>
		/// <param name="gazePoint">The gaze location in normalized coordinates.</param>
		/// <param name="eventType">The type of fixation event.</param>
		/// <param name="timestamp">The time when the fixation ocurred. Not available when fixation started event.</param>
		/// <param name="frameTimestamp">The time when the fixation should be rendered.</param>
		public FixationPoint(
			GazePoint gazePoint, 
			FixationDataEventType eventType, 
			double timestamp,
			float frameTimestamp)
		{
			// Values are stored as given without validation, including NaN.
			this.GazePoint = gazePoint;
			this.Timestamp = timestamp;
			this.EventType = eventType;
			// All properties have private setters, so a point never changes after construction.
			this.FrameTimestamp = frameTimestamp;
		}

		/// <summary>
		/// Gets the fixation point with invalid coordinates and timestamp.
		/// </summary>
		/// <value>The fixation point with invalid coordinates and timestamp.</value>
		public static FixationPoint Invalid
		{
			get
			{
				// A new instance is built on every access, so test IsValid rather than comparing
				// against Invalid by reference.
				return new FixationPoint(Tobii.EyeTracking.GazePoint.Invalid, FixationDataEventType.Unknown, double.NaN, float.NaN);
			}
		}

		/// <summary>
		/// Gets the fixation gaze location in normalized coordinates (or Invalid if not known).
		/// </summary>
		/// <value>The fixation gaze location in normalized coordinates.</value>
		public GazePoint GazePoint { get; private set; }
		
		/// <summary>
		/// Gets the fixation timestamp in seconds on Unity's timeline (or NaN if not known).
		/// </summary>
		/// <value>The fixation timestamp in seconds on Unity's timeline.</value>
		public double Timestamp { get; private set; }
		
		/// <summary>
		/// Gets the frame timestamp associated with the fixation point.
		/// </summary>
		/// <value>The frame timestamp associated with the gaze point.</value>
		public float FrameTimestamp { get; private set; }

		/// <summary>
		/// Gets the fixation event type (or Unknown if not known).
		/// </summary>
		/// <value>The fixation event type.</value>
		public FixationDataEventType EventType { get; private set; }

		/// <summary>
		/// Gets a value indicating whether the gaze point coordinates and timestamp are within valid bounds.
		/// </summary>
		/// <value><c>true</c> if the object is valid; otherwise, <c>false</c>.</value>
		public bool IsValid
		{
			get
			{
				// Only the gaze point decides validity. With a valid gaze point, a NaN Timestamp
				// still leaves IsValid true.
				return this.GazePoint.IsValid;
			}
		}
	}
}
