/*
 * Animates two filled images toward targets, backBarImage toward backValue and topBarImage toward
 * fillValue, moving at most one bar per frame. With independentBars off, backValue tracks
 * fillValue: a drop snaps the top bar down and a rise snaps the back bar up, and the other bar
 * eases after. Update also syncs etaText with labelText and labelVisible.
 */
using System;
using Velnoto;
using UnityEngine;
using UnityEngine.UI;

namespace Velnoto.UI
{
	public class ProgressBar : MonoBehaviour
	{
		public Image topBarImage;

		public Image backBarImage;

		[Range(0f, 1f)]
		public float backValue;

		[Range(0f, 1f)]
		public float fillValue;

		public Text etaText;

		public string labelText;

		public bool labelVisible = true;

		public bool independentBars;

		public float fillAnimSpeed = 20f;

		private void Start()
		{
			if (this.topBarImage)
			{
				this.topBarImage.fillAmount = this.fillValue;
			}
			if (this.backBarImage)
			{
				this.backBarImage.fillAmount = this.backValue;
			}
		}

		private void Update()
		{
			// The step is speed times the square of the frame time, e.g. 20 × (1/60)² ≈ 0.0056 of
			// the bar per frame at 60 fps.
			float delta = this.fillAnimSpeed * Time.deltaTime * Time.deltaTime;
			if (this.independentBars)
			{
				this.HandleIndependentBars(delta);
			}
			else
			{
				if (this.fillValue < this.backBarImage.fillAmount)
				{
					this.topBarImage.fillAmount = this.fillValue;
				}
				else
				{
					this.backBarImage.fillAmount = this.fillValue;
				}
				this.backValue = this.fillValue;
				this.HandleIndependentBars(delta);
			}
			if (this.etaText != null && this.etaText.text != this.labelText)
			{
				this.etaText.text = this.labelText;
			}
			if (this.labelVisible && this.etaText != null && !this.etaText.gameObject.activeSelf)
			{
				this.etaText.gameObject.SetActive(true);
			}
			if (!this.labelVisible && this.etaText != null && this.etaText.gameObject.activeSelf)
			{
				this.etaText.gameObject.SetActive(false);
			}
		}

		/// <summary>
		/// Checks run in a fixed order and only the first matching branch acts: back bar rising,
		/// top falling, top rising, then back falling, snapping to the target when within one step.
		/// For example, with delta 0.1, both bars at 0.5 and both targets 0.3, the top goes to 0.4
		/// and then 0.3, and after that the back bar goes to 0.4 and then 0.3.
		/// </summary>
		private void HandleIndependentBars(float delta)
		{
			if (this.backBarImage.fillAmount < this.backValue - delta)
			{
				this.backBarImage.fillAmount += delta;
			}
			else if (this.backBarImage.fillAmount < this.backValue)
			{
				this.backBarImage.fillAmount = this.backValue;
			}
			else if (this.topBarImage.fillAmount > this.fillValue + delta)
			{
				this.topBarImage.fillAmount -= delta;
			}
			else if (this.topBarImage.fillAmount > this.fillValue)
			{
				this.topBarImage.fillAmount = this.fillValue;
			}
			else if (this.topBarImage.fillAmount < this.fillValue - delta)
			{
				this.topBarImage.fillAmount += delta;
			}
			else if (this.topBarImage.fillAmount < this.fillValue)
			{
				this.topBarImage.fillAmount = this.fillValue;
				// Once the top bar reaches a fill above backValue, backValue is raised to match.
				if (this.fillValue > this.backValue)
				{
					this.backValue = this.fillValue;
				}
			}
			else if (this.backBarImage.fillAmount > this.backValue + delta)
			{
				this.backBarImage.fillAmount -= delta;
			}
			else if (this.backBarImage.fillAmount > this.backValue)
			{
				this.backBarImage.fillAmount = this.backValue;
			}
		}
	}
}
