/*
 * Box that draws a slider from 0 to 5 along its bottom edge, shows the value rounded to two places
 * in its title, and calls onChangeValueCallback whenever the value differs from the last one seen.
 */
using UnityEngine;

namespace DUI
{
    public class DUISlider : DUIBox
    {
        private float currentSliderValue;
        private float lastSliderValue;

        public System.Action<float> onChangeValueCallback;

        public DUISlider(Rect rect, string title, float defaultValue) : base(rect, title)
        {
            currentSliderValue = defaultValue;
        }

        public override void Draw()
        {
            base.Draw();
   
            float sliderHeight = 5.0f;
            float space = (GetWidth() / 2);
            float sliderY = GetHeight() - sliderHeight;

            currentSliderValue = GUI.HorizontalSlider(new Rect(space, sliderY, GetWidth(), sliderHeight), currentSliderValue, 0.0f, 5.0f);

            SetTitle("Delay Time: " + System.Math.Round(currentSliderValue, 2));

            // lastSliderValue starts at 0, so a non-zero default value fires the callback on the
            // first Draw.
            if (currentSliderValue != lastSliderValue)
            {
                lastSliderValue = currentSliderValue;

                if (onChangeValueCallback != null)
                {
                    onChangeValueCallback(currentSliderValue);
                }
            }          
        }
    }
}
