/*
 * Animates a blur shader's _Size toward size on Show and toward 0 on Hide at 20 units per second
 * (deltaTime / 0.05), so the default size 2 takes 0.1 seconds. The layer deactivates on the first
 * update after the value reaches 0.
 */
using UnityEngine;
using UnityEngine.UI;

public class UIWGLoginBlurLayer : UILayer
{
	public float size = 2f;

	private Material blurMaterial;

	private float shaderSizeValue;

	private float target;

	private bool onHide;

	protected override void OnAwake()
	{
		blurMaterial = base.transform.FindChild("Blur Image").GetComponent<Image>().material;
		target = size;
	}

	public void Show()
	{
		SetActive(true);
		shaderSizeValue = 0f;
		onHide = false;
		target = size;
		PlayAnimation("Enter", null);
	}

	public void Hide()
	{
		onHide = true;
		target = 0f;
	}

	public override void OnUpdate()
	{
		if (shaderSizeValue <= 0f && onHide)
		{
			onHide = false;
			SetActive(false);
		}
		shaderSizeValue = Mathf.MoveTowards(shaderSizeValue, target, Time.deltaTime / 0.05f);
		blurMaterial.SetFloat("_Size", shaderSizeValue);
	}
}
