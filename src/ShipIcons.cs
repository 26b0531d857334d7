/*
 * Holds the background, border and rank images of a ship icon; Start and Update do nothing.
 */
using UnityEngine;
using UnityEngine.UI;

public class ShipIcons : MonoBehaviour
{
	public Image background;

	public Image border;

	public Image rank;

	private void Start()
	{
	}

	private void Update()
	{
	}
}
