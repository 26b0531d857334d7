/*
 * Weighted random picker over string items. Weights are turned into cumulative bounds ending at 1
 * and stored in chances, parallel to items. RollChance draws one number and returns the first item
 * whose bound exceeds it. RemoveItem rebuilds the bounds from the remaining per-item chances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ChanceRoulette
{
	public List <float> chances;	//list of progress points from 0 to 1
	public List <string> items;	//list of items whose chance is denamidid with values in chances list

	public ChanceRoulette(ChanceRoulette copyFrom)
	{
		this.chances = new List<float>(copyFrom.chances);
		this.items = new List<string>(copyFrom.items);
	}

	public ChanceRoulette(Dictionary <string, float> chancePerItem)
	{
		BuildFromDictionary(chancePerItem);
	}

	private void BuildFromDictionary(Dictionary <string, float> chancePerItem)
	{
		Dictionary <string, float> chancePerItem1 = new Dictionary<string, float>();


		foreach (string k in chancePerItem.Keys)
		{
			// Zero weights are dropped, so those items can never be rolled. If every weight is
			// zero, both lists end up empty and RollChance logs an error and returns null.
			if (chancePerItem[k] != 0)
				chancePerItem1.Add(k, chancePerItem[k]);
		}

		this.items = chancePerItem1.Keys.ToList();
		this.chances = new List<float>(chancePerItem1.Count);

		float total = 0;
		foreach (float val in chancePerItem1.Values)
		{
			total += val;
		}

		for (int i = 0; i < items.Count; ++i)
		{
			// Example: {a: 1, b: 3} gives a total of 4 and bounds [0.25, 1.0], so a roll of 0.1
			// picks a and a roll of 0.5 picks b.
			chances.Add((i > 0 ? chances[i-1] : 0) + chancePerItem1[items[i]]/total);
		}
	}

	/// <summary>
	/// Returns the cumulative bounds, not the per-item chances.
	/// </summary>
	public Dictionary<string, float> GetRouletteData()
	{
		Dictionary <string, float> chancePerItem = new Dictionary<string, float>();

		for (int i = 0; i < items.Count; ++i)
		{
			chancePerItem.Add(items[i], chances[i]);
		}

		return chancePerItem;
	}

	public float GetChanceForItem(string item)
	{
		for (int i = 0; i < items.Count; ++i)
		{
			if (item.ToString() == items[i].ToString())
			{
				return (i > 0 ? chances[i]-chances[i-1] : chances[i]);
			}
		}

		return 0;
	}

	public string RollChance(GameRandom rng)
	{
		float p = (float)rng.NextDouble();

		for (int i = 0; i < items.Count; ++i)
		{
			if (p < chances[i])
			{
				return items[i];
			}
		}

		Debug.LogError("Chance roulette could not find an item with a chance value less than " + p);
		return null;
	}

	internal void RemoveItem(string v)
	{
		// v must be in items. Its chance is read before removal because GetChanceForItem needs the
		// neighbouring bounds. The remaining items are renormalised, so removing a from [0.25,
		// 1.0] leaves b at 1.0.
		int indexToRemove = items.IndexOf(v);
		Dictionary <string, float> remainingChances = new Dictionary<string, float>();
		for (int i = 0; i < items.Count; ++i)
		{
			if (i != indexToRemove)
				remainingChances.Add(items[i], GetChanceForItem(items[i]));
		}
		items.RemoveAt(indexToRemove);
		chances.RemoveAt(indexToRemove);

		BuildFromDictionary(remainingChances);
	}
}
