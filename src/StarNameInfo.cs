/*
 * Shows a star's upper-cased name tinted in a race colour and a row of coloured planet dots under
 * a horizontal layout group; Alpha fades the whole widget through its CanvasGroup.
 */
using System;
using System.Collections.Generic;
using Velnoto;
using UnityEngine;
using UnityEngine.UI;

public class StarNameInfo : MonoBehaviour
{
	public Image tintable;

	public Image tintableOver;

	public Text starLabel;

	public HorizontalLayoutGroup horizontalLayout;

	public CanvasGroup entireGroup;

	public Sprite planetDotSprite;

	public float iconScale = 0.5f;

	private List<Image> images = new List<Image>();

	public float Alpha
	{
		get
		{
			return this.entireGroup.alpha;
		}
		set
		{
			this.entireGroup.alpha = value;
		}
	}

	public void SetupTitle(string starName, Color raceColor)
	{
		this.tintable.color = raceColor;
		this.starLabel.text = starName.ToUpper();
		this.starLabel.color = raceColor;
	}

	public void SetupPlanets(List<Color> planetColors)
	{
		int index = 0;
		// Dots are rebuilt only when the count changes: 3 dots and 3 colours reuse the dots, while
		// 3 dots and 4 colours destroy all of them and create 4. A null planetDotSprite creates
		// none, so the colour loop then does nothing.
		if (this.images.Count != planetColors.Count)
		{
			this.Clear();
			for (index = 0; index < planetColors.Count; index++)
			{
				this.Add(this.planetDotSprite);
			}
		}
		index = 0;
		foreach (Image image in this.images)
		{
			image.color = planetColors[index];
			index++;
		}
	}

	private void Add(Sprite spriteToAdd)
	{
		if (spriteToAdd != null)
		{
			this.images.Add(this.CreateImageIcon(spriteToAdd));
		}
	}

	private void RemoveLast()
	{
		if (this.images.Count > 0)
		{
			Image image = this.images[this.images.Count - 1];
			this.images.Remove(image);
			UnityEngine.Object.Destroy(image.gameObject);
		}
	}

	private void Clear()
	{
		for (int i = this.images.Count; i > 0; i--)
		{
			this.RemoveLast();
		}
	}

	private Image CreateImageIcon(Sprite spriteToAdd)
	{
		// Creating the object with a RectTransform makes it a UI object; SetParent with false
		// keeps its local values, and the scale multiplies the sprite's native size.
		GameObject gameObject = new GameObject(spriteToAdd.name, new Type[]
		{
			typeof(RectTransform)
		});
		Image image = gameObject.AddComponent<Image>();
		gameObject.transform.SetParent(this.horizontalLayout.transform, false);
		gameObject.transform.localPosition = Vector3.zero;
		gameObject.transform.localScale = Vector3.one * this.iconScale;
		image.sprite = spriteToAdd;
		image.SetNativeSize();
		return image;
	}
}
