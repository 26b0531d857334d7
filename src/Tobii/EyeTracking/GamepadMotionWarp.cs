using UnityEngine;
using SDL2Wrapper;

namespace Tobii.EyeTracking
{
    /// <summary>
    /// Gamepad cursor aid for eye tracking. When the stick starts moving the cursor while the user
    /// looks far from it, the cursor jumps to the gaze point; close to the gaze point the stick
    /// moves it slower, for fine aiming. GameInput enables it only while a gamepad is in use.
    /// </summary>
    public class GamepadMotionWarp : MonoBehaviour
    {
        public float warpDistance = 300f;
        public float slowRadius = 150f;
        public float minSpeedMultiplier = 0.4f;

        private bool stickWasIdle = true;

        public float SpeedMultiplier { get; private set; }

        /// <summary>
        /// True for the frame in which the cursor jumped.
        /// </summary>
        public bool JustWarped { get; private set; }

        void Awake()
        {
            SpeedMultiplier = 1f;
        }

        void Update()
        {
            JustWarped = false;
            SpeedMultiplier = 1f;

            Vector2 stick = new Vector2(GameInput.Get().GetAxisWithoutBlockers("MOVE_HORIZONTAL"), GameInput.Get().GetAxisWithoutBlockers("MOVE_VERTICAL"));
            bool stickIdle = stick == Vector2.zero;
            bool starting = stickWasIdle && !stickIdle;
            stickWasIdle = stickIdle;

            GazePoint gaze = EyeTracking.GetGazePoint();
            if (!gaze.IsValid || !EyeTracking.GetGazeTrackingStatus().IsTrackingEyeGaze)
                return;

            float distance = Vector2.Distance(Input.mousePosition, gaze.Screen);
            if (starting && distance > warpDistance)
            {
                Vector2 display = gaze.CalculateDisplayCoordinates();
                SDL.SDL_WarpMouseGlobal((int)display.x, (int)display.y);
                JustWarped = true;
            }
            else if (distance < slowRadius)
            {
                SpeedMultiplier = Mathf.Lerp(minSpeedMultiplier, 1f, distance / slowRadius);
            }
        }
    }
}
